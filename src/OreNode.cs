using UnityEngine;

/// <summary>Harvestable ore node. A player entering its trigger volume
/// depletes it, then it respawns after respawnTime seconds.</summary>
public class OreNode : MonoBehaviour
{
    [SerializeField] private int respawnTime = 10;
    private ResourceState currentState;

    // The visible ore model. If set to this node's own object, its renderers
    // are hidden instead of deactivating the object.
    public GameObject oreVisual;

    private void Start()
    {
        currentState = ResourceState.Available;
        // Start forces the visible state, in case the scene saved the visual hidden.
        RespawnOreNode();
    }

    private void OnTriggerEnter(Collider other)
    {
        // Only a trigger entry while Available depletes the node. A second entry during cooldown
        // does nothing.
        if (other.CompareTag("Player") && currentState == ResourceState.Available)
        {
            currentState = ResourceState.Depleted;
            SetVisualVisible(false);
            // Invoke is in seconds and takes the int as a float. Disabling the component does not
            // cancel it.
            Invoke(nameof(RespawnOreNode), respawnTime);
        }
    }

    private void RespawnOreNode()
    {
        currentState = ResourceState.Available;
        SetVisualVisible(true);
    }

    private void SetVisualVisible(bool visible)
    {
        if (oreVisual == gameObject)
        {
            // Only renderers are hidden, so the trigger collider stays active and OnTriggerEnter
            // keeps working.
            foreach (Renderer rend in GetComponentsInChildren<Renderer>())
            {
                rend.enabled = visible;
            }
        }
        else
        {
            // If oreVisual is unassigned, this throws.
            oreVisual.SetActive(visible);
        }
    }
}
