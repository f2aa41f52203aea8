using System.Collections.Generic;
using UnityEngine;

/// <summary>A cage holding a hen; opening it is handed to the quest
/// manager.</summary>
public class ChickenCage : Interactable
{
    /// <summary>
    /// Every enabled cage registers here and leaves on disable, so All lists only live cages.
    /// </summary>
    static readonly List<ChickenCage> Cages = new List<ChickenCage>();

    [Tooltip("The hen shown inside; hidden on your screen once yours is home (she's following you by then).")]
    [SerializeField] GameObject _cagedHen;

    public static IReadOnlyList<ChickenCage> All => Cages;

    /// <summary>Where to look for a hen, on screen — null once she's off
    /// following her owner instead.</summary>
    public Transform CagedHen =>
        _cagedHen != null && _cagedHen.activeInHierarchy ? _cagedHen.transform : null;

    protected override void OnEnable()
    {
        base.OnEnable();
        if (!Cages.Contains(this)) Cages.Add(this);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Cages.Remove(this);
    }

    public void SetCagedHen(GameObject hen)
    {
        _cagedHen = hen;
    }

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        return QuestManager.Instance != null
            ? QuestManager.Instance.OpenCage(player)
            : "";
    }

    public string HenName { get; private set; } = "";

    /// <summary>
    /// Runs per client only; a dedicated server never hides the hen.
    /// </summary>
    void Update()
    {
        if (_cagedHen == null || MeadowServer.IsServerLaunch) return;
        bool followingMe = false;
        foreach (var player in PlayerIdentity.Active)
            if (player != null && player.IsOwner)
            {
                // If several entries report IsOwner, the last one seen decides.
                followingMe = player.ChickenHome;
                HenName = player.ChickenName;
            }
        // The caged hen shows only until your own one is home.
        if (_cagedHen.activeSelf == followingMe) _cagedHen.SetActive(!followingMe);
    }
}
