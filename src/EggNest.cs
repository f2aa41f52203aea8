using UnityEngine;

/// <summary>
/// The hen's nest: eggs waiting to be taken, one model per egg sitting in it.
///
/// The eggs themselves exist only on the server, which counts them out in FarmManager, so
/// collecting is one tap that takes everything waiting.
/// </summary>
public class EggNest : Interactable
{
    [Tooltip("Egg models in the nest, shown one per egg waiting.")]
    [SerializeField] GameObject[] _eggs = System.Array.Empty<GameObject>();

    public void SetEggs(GameObject[] eggs)
    {
        _eggs = eggs;
    }

    /// <summary>
    /// Reads the latest farm broadcast cached on the client; 0 when there is no state yet or no hen
    /// at home.
    /// </summary>
    int Waiting
    {
        get
        {
            return FarmPlot.TryGetState(out FarmStateBroadcast state, out _) && state.HenHome
                ? state.Eggs
                : 0;
        }
    }

    public override string Label
    {
        get
        {
            // With no state received yet, this shows the empty nest, the same as with no hen.
            if (!FarmPlot.TryGetState(out FarmStateBroadcast state, out _) || !state.HenHome)
            {
                return "Empty nest";
            }

            return state.Eggs == 0
                ? "Pip's nest"
                : "Pip's nest (" + state.Eggs + (state.Eggs == 1 ? " egg" : " eggs") + ")";
        }
    }

    public override string Verb => Waiting > 0 ? "Collect" : "Look in";

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        // The nest never counts eggs itself; the server does all of it.
        return FarmManager.Instance != null ? FarmManager.Instance.CollectEggs(player) : "";
    }

    void Update()
    {
        // Shows as many egg models as there are eggs waiting; a server build has nothing to show.
        if (MeadowServer.IsServerLaunch)
        {
            return;
        }

        int waiting = Waiting;
        for (int i = 0; i < _eggs.Length; i++)
        {
            // Only toggles models whose state changes, so an unchanged nest does no work each
            // frame. Models beyond the egg count are hidden, and null slots are skipped.
            if (_eggs[i] != null && _eggs[i].activeSelf != (i < waiting))
            {
                _eggs[i].SetActive(i < waiting);
            }
        }
    }
}
