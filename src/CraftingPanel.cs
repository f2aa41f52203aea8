/*
 * Shows the recipes of one station the server has opened, marks each input by what ClientInventory
 * holds, and sends a CraftBroadcast when Craft is pressed, leaving the outcome to the server.
 * InteractionClient.OnStationOpened calls Open. ClientInventory.Changed calls Refresh while the
 * panel is open. Update closes the panel on Escape, on a lost station, on leaving the world, or on
 * walking out of reach. IsOpen and the close frame are static so other UI can read them without a
 * reference.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// What you see of a workbench or cooking pot: its recipes, whether your inventory holds what
/// each takes, Craft. Opens when the server heard E (InteractionClient says so), closes on
/// Escape, walking away, or a new connection starting. All decisions happen on the server.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class CraftingPanel : MonoBehaviour
{
    /// <summary>
    /// The panel closes past the station's Range plus this value, so a 2.5 m station closes beyond
    /// 4.0 m of horizontal distance.
    /// </summary>
    [Tooltip("Walking this much further than the station's range closes the panel.")]
    [SerializeField] private float _closeSlack = 1.5f;

    /// <summary>
    /// Holds the frame of the last Close. Starting at -1 matches no real frame, so
    /// OwnsEscapeThisFrame is false until the first close.
    /// </summary>
    private static int _closedFrame = -1;

    public static bool IsOpen { get; private set; }

    /// <summary>True while the panel is open or just closed this frame, so EscapeMenu yields.</summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    private FishNet.Managing.NetworkManager _networkManager;
    private VisualElement _root;
    private Label _title;
    private VisualElement _list;
    private CraftingStation _station;

    private void Start()
    {
        // A server launch has no panel to show. OnDestroy still runs, but the null manager makes
        // it skip the connection unsubscribe.
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = FishNet.InstanceFinder.NetworkManager;
        VisualElement tree = GetComponent<UIDocument>().rootVisualElement;
        _root = tree.Q<VisualElement>("craft-root");
        _title = tree.Q<Label>("craft-title");
        _list = tree.Q<VisualElement>("craft-list");
        tree.Q<Button>("craft-close-button").clicked += Close;
        // Stays hidden until the server's answer to a use calls Open.
        _root.style.display = DisplayStyle.None;

        InteractionClient.OnStationOpened += Open;
        ClientInventory.Changed += Refresh;
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;

        StartCoroutine(RunTestHooks());
    }

    private void OnDestroy()
    {
        IsOpen = false;
        InteractionClient.OnStationOpened -= Open;
        ClientInventory.Changed -= Refresh;
        if (_networkManager != null)
        {
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
        }
    }

    /// <summary>
    /// -autocraft recipe1,recipe2: once the server has opened a station, press Craft for
    /// each listed recipe, one second apart.
    /// </summary>
    private System.Collections.IEnumerator RunTestHooks()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(args, "-autocraft");
        // With no flag, or a flag that is the last argument, the hook ends without waiting.
        if (i < 0 || i + 1 >= args.Length)
        {
            yield break;
        }

        // Presses start after the first open. Craft ignores any press made after the panel has
        // closed, because _station is then null.
        yield return new WaitUntil(() => IsOpen);
        foreach (string recipe in args[i + 1].Split(','))
        {
            yield return new WaitForSecondsRealtime(1f);
            Debug.Log($"[Crafting] Test press Craft {recipe}");
            Craft(recipe);
        }
    }

    private void Update()
    {
        if (!IsOpen)
        {
            return;
        }

        // Close records this frame, so Escape pressed here still counts as the panel's and
        // EscapeMenu yields for the rest of the frame.
        if (Keyboard.current is { escapeKey: { wasPressedThisFrame: true } })
        {
            Close();
            return;
        }

        // Unity's null check also catches a station that was destroyed while the panel was open.
        if (_station == null || !CharacterScreen.InWorld || !InReach())
        {
            Close();
        }
    }

    private bool InReach()
    {
        // Only the first owned player is measured. If there is none, the loop falls through and
        // the panel closes.
        foreach (PlayerIdentity player in PlayerIdentity.Active)
        {
            if (player == null || !player.IsOwner)
            {
                continue;
            }
            Vector3 delta = _station.transform.position - player.transform.position;
            // Height is ignored, so stairs or slopes near the station don't close the panel.
            delta.y = 0f;
            return delta.magnitude <= _station.Range + _closeSlack;
        }
        return false;
    }

    private void Open(CraftingStation station)
    {
        _station = station;
        IsOpen = true;
        _title.text = station.Label;
        _root.style.display = DisplayStyle.Flex;
        _root.BringToFront();
        // Refresh must come after IsOpen and _station are set, or it returns without building
        // rows.
        Refresh();
    }

    private void Close()
    {
        // The guard makes repeated closes harmless and keeps _closedFrame from moving.
        if (!IsOpen)
        {
            return;
        }
        IsOpen = false;
        _closedFrame = Time.frameCount;
        _station = null;
        _root.style.display = DisplayStyle.None;
    }

    private void Refresh()
    {
        if (!IsOpen || _station == null)
        {
            return;
        }

        // Every row is rebuilt on each refresh rather than patched.
        _list.Clear();
        foreach (RecipeCatalog.Recipe recipe in RecipeCatalog.ForStation(_station.Station))
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("craft-row");

            VisualElement text = new VisualElement();
            text.AddToClassList("craft-row-text");
            Label name = new Label(ItemCatalog.DisplayName(recipe.Output.ItemId, recipe.Output.Quantity));
            name.AddToClassList("craft-row-name");

            bool canAfford = true;
            var needs = new System.Text.StringBuilder();
            foreach (ItemAmount input in recipe.Inputs)
            {
                int have = ClientInventory.Count(input.ItemId);
                // One short input disables the button; having 3 of 5 shows "3/5" in red. A recipe
                // with no inputs stays affordable.
                canAfford &= have >= input.Quantity;
                if (needs.Length > 0)
                {
                    needs.Append("   ");
                }
                string color = have >= input.Quantity ? "#5B7A3A" : "#9A4A30";
                needs.Append($"<color={color}>{ItemCatalog.DisplayName(input.ItemId, input.Quantity)} {have}/{input.Quantity}</color>");
            }
            Label needsLabel = new Label(needs.ToString());
            needsLabel.enableRichText = true;
            needsLabel.AddToClassList("craft-row-needs");

            text.Add(name);
            text.Add(needsLabel);

            // Each button captures its own recipe id.
            string recipeId = recipe.Id;
            Button button = new Button(() => Craft(recipeId));
            button.text = "Craft";
            button.AddToClassList("login-button");
            button.AddToClassList("craft-button");
            // A disabled button only blocks the click here; the server still checks the request.
            button.SetEnabled(canAfford);

            row.Add(text);
            row.Add(button);
            _list.Add(row);
        }
    }

    private void Craft(string recipeId)
    {
        // Presses made while the client is not started are dropped, not queued.
        if (_station != null && _networkManager.ClientManager.Started)
        {
            _networkManager.ClientManager.Broadcast(new CraftBroadcast
            {
                StationId = _station.Id,
                RecipeId = recipeId,
            });
        }
    }

    private void OnClientConnectionState(FishNet.Transporting.ClientConnectionStateArgs args)
    {
        // A new connection closes any panel left open from the previous session.
        if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting)
        {
            Close();
        }
    }
}
