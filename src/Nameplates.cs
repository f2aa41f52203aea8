/*
 * Keeps a floating label over each player, quest NPC, player chicken, caged hen and monster, drawn
 * on a UI Toolkit layer. Each LateUpdate walks those collections, fetches or lazily builds a plate
 * through GetPlate keyed by the owning component, positions and styles it with Place, and records
 * the owner in _seen. Afterwards any plate whose owner was destroyed or not visited that frame is
 * taken out of the layer. Chat lines reach OnPlayerSaid, which stores bubble text and an expiry
 * that Place later honours. Start must run first to find the layer and panel; on a server launch
 * the component switches itself off.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Start reads rootVisualElement from the UIDocument, so the document has to be on the same object.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class Nameplates : MonoBehaviour
{
    // Name tints: your own gold, anyone in your party green, everyone else white.
    private static readonly Color OwnNameColor = new(1f, 0.9f, 0.4f);
    /// <summary>
    /// Monsters get this tint, quest NPCs the villager tint, and both player chickens and caged
    /// hens the hen tint.
    /// </summary>
    private static readonly Color MonsterNameColor = new(1f, 0.72f, 0.6f);
    private static readonly Color PartyNameColor = new(0.6f, 1f, 0.55f);
    private static readonly Color VillagerNameColor = new(1f, 0.95f, 0.7f);
    private static readonly Color HenNameColor = new(1f, 0.85f, 0.75f);

    /// <summary>
    /// Distances are measured from the camera to the plate's anchor point; between these two values
    /// opacity falls linearly, e.g. at 36.5 InverseLerp gives 0.5 and the plate is half faded.
    /// </summary>
    [SerializeField] private float _fadeStartDistance = 28f;
    [SerializeField] private float _hideDistance = 45f;
    [Tooltip("Opacity while hidden behind a building or tree.")]
    [SerializeField] private float _occludedOpacity = 0.25f;
    /// <summary>
    /// Base time only: OnPlayerSaid adds 0.04 s per character, so a 50-character line stays up for
    /// 6 + 2 = 8 seconds.
    /// </summary>
    [SerializeField] private float _bubbleSeconds = 6f;
    /// <summary>
    /// Turned into a mask once in Start; a mask of 0 turns the occlusion check off.
    /// </summary>
    [SerializeField] private string _blockerLayer = "Blocker";

    /// <summary>
    /// One per tracked owner; Root holds the bubble, quest mark, name and health bar.
    /// </summary>
    private class Plate
    {
        public VisualElement Root;
        public Label Bubble, Quest, Name;
        public VisualElement Bar, BarFill;
        /// <summary>
        /// Compared with Time.unscaledTime; the default of 0 means a new plate shows no bubble.
        /// </summary>
        public float BubbleUntil;
    }

    private VisualElement _layer;
    private IPanel _panel;
    private int _blockerMask;
    /// <summary>
    /// Keyed by the owning component, so each owner has one plate; destroyed keys compare equal to
    /// null under Unity's object equality, which the pruning pass relies on.
    /// </summary>
    private readonly Dictionary<MonoBehaviour, Plate> _plates = new();
    // Reused every LateUpdate: a new one of these a frame is steady garbage.
    private readonly HashSet<MonoBehaviour> _seen = new();
    /// <summary>
    /// Keys are gathered here first because removing from _plates while enumerating its Keys would
    /// throw.
    /// </summary>
    private readonly List<MonoBehaviour> _stale = new();

    private void Start()
    {
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }
        var root = GetComponent<UIDocument>().rootVisualElement;
        _layer = root.Q<VisualElement>("nameplate-layer");
        _panel = root.panel;
        _blockerMask = LayerMask.GetMask(_blockerLayer);
        ChatBox.OnPlayerSaid += OnPlayerSaid;
    }

    private void OnDestroy() => ChatBox.OnPlayerSaid -= OnPlayerSaid;

    /// <summary>
    /// Gives the bubble to the first active player whose DisplayName equals the sender; if none
    /// matches the line is dropped. GetPlate may build the plate here before LateUpdate has placed
    /// it.
    /// </summary>
    private void OnPlayerSaid(string sender, string text)
    {
        foreach (var identity in PlayerIdentity.Active)
        {
            if (identity == null || identity.DisplayName != sender) continue;
            var plate = GetPlate(identity);
            plate.Bubble.text = text;
            plate.BubbleUntil = Time.unscaledTime + _bubbleSeconds + text.Length * 0.04f;
            return;
        }
    }

    private void LateUpdate()
    {
        var cam = Camera.main;
        bool showing = cam != null && CharacterScreen.InWorld;
        // Hiding the whole layer leaves every plate and its bubble timer intact for when the world
        // view returns.
        _layer.style.display = showing ? DisplayStyle.Flex : DisplayStyle.None;
        if (!showing) return;

        // Rebuilt each frame; only owners added below survive the pruning pass.
        _seen.Clear();
        foreach (var identity in PlayerIdentity.Active)
        {
            if (identity == null || string.IsNullOrEmpty(identity.DisplayName)) continue;
            string label = identity.TryGetComponent<PlayerProgress>(out var prog) ? $"{identity.DisplayName} · {prog.Title}" : identity.DisplayName;
            // Tint priority is own character first, then party membership, then white; a missing
            // Health component yields null, which hides the bar in Place.
            Place(GetPlate(identity), identity.transform, identity.NameHeight, label,
                  identity.IsOwner ? OwnNameColor :
                  PartyClient.Contains(identity.DisplayName) ? PartyNameColor : Color.white,
                  identity.GetComponent<Health>(), cam, identity == TargetingClient.Hard);
            _seen.Add(identity);
        }

        // NPCs: a "!" hangs above the one your quest marker points to, a "?" once it's ready to turn in.
        foreach (var npc in QuestNpc.All)
        {
            if (npc == null) continue;
            var plate = GetPlate(npc);
            Place(plate, npc.transform, npc.NameHeight, npc.Label, VillagerNameColor, null, cam, npc == TargetingClient.Hard);
            // The quest mark is shown or hidden every frame, so it clears as soon as the marker
            // moves to another NPC.
            bool marked = npc.Id == QuestClient.MarkerNpc;
            plate.Quest.style.display = marked ? DisplayStyle.Flex : DisplayStyle.None;
            if (marked)
            {
                plate.Quest.text = QuestClient.MarkerTurnIn ? "?" : "!";
                // Your own quest never sits behind a building.
                if (plate.Root.style.display == DisplayStyle.Flex)
                    plate.Root.style.opacity = Mathf.Max(plate.Root.resolvedStyle.opacity, 0.95f);
            }
            _seen.Add(npc);
        }

        foreach (var chicken in PlayerChicken.Active)
        {
            if (chicken == null || chicken.Hen == null) continue;
            // Hens are anchored to the hen itself at a fixed 0.75 height, with no health bar and
            // no targeting.
            Place(GetPlate(chicken), chicken.Hen, 0.75f, chicken.Label, HenNameColor, null, cam, false);
            _seen.Add(chicken);
        }

        foreach (var cage in ChickenCage.All)
        {
            // Cages without a hen or a name get no plate, so an existing one is pruned below.
            if (cage == null || cage.CagedHen == null || string.IsNullOrEmpty(cage.HenName)) continue;
            Place(GetPlate(cage), cage.CagedHen, 0.75f, cage.HenName, HenNameColor, null, cam, false);
            _seen.Add(cage);
        }

        foreach (var monster in Monster.Spawned)
        {
            if (monster == null) continue;
            Place(GetPlate(monster), monster.transform, monster.NameHeight, monster.DisplayName, MonsterNameColor, monster.Health, cam, monster == TargetingClient.Hard);
            _seen.Add(monster);
        }

        // A key is stale when its owner was destroyed or none of the loops above visited it this
        // frame.
        _stale.Clear();
        foreach (var key in _plates.Keys)
            if (key == null || !_seen.Contains(key)) _stale.Add(key);
        foreach (var key in _stale)
        {
            _plates[key].Root.RemoveFromHierarchy();
            _plates.Remove(key);
        }
    }

    /// <summary>
    /// Builds the element tree once per owner and registers it in _plates; later calls return the
    /// same plate.
    /// </summary>
    private Plate GetPlate(MonoBehaviour owner)
    {
        if (_plates.TryGetValue(owner, out var existing)) return existing;

        var plate = new Plate
        {
            Root = new VisualElement(),
            Bubble = new Label(),
            Quest = new Label(),
            Name = new Label(),
            Bar = new VisualElement(),
            BarFill = new VisualElement(),
        };
        plate.Root.AddToClassList("nameplate");
        plate.Bubble.AddToClassList("nameplate-bubble");
        plate.Name.AddToClassList("nameplate-name");
        plate.Quest.AddToClassList("nameplate-quest");
        plate.Quest.pickingMode = PickingMode.Ignore;
        plate.Quest.style.display = DisplayStyle.None;
        plate.Bar.AddToClassList("nameplate-bar");
        plate.BarFill.AddToClassList("nameplate-bar-fill");
        // Chosen from the owner's type at creation, so only monsters get the monster fill style.
        if (owner is Monster) plate.BarFill.AddToClassList("nameplate-bar-fill--monster");
        // Plates never take the pointer, so clicks go through to the world behind them.
        plate.Root.pickingMode = plate.Bubble.pickingMode = plate.Name.pickingMode =
            plate.Bar.pickingMode = plate.BarFill.pickingMode = PickingMode.Ignore;
        // Children go into Root in this order, which sets bubble, quest mark, name and bar order
        // in the layout.
        plate.Bar.Add(plate.BarFill);
        plate.Root.Add(plate.Bubble);
        plate.Root.Add(plate.Quest);
        plate.Root.Add(plate.Name);
        plate.Root.Add(plate.Bar);
        _layer.Add(plate.Root);
        _plates[owner] = plate;
        return plate;
    }

    /// <summary>
    /// Shows or hides the plate, moves it to the projected anchor point, then sets opacity, name,
    /// bar and bubble.
    /// </summary>
    private void Place(Plate plate, Transform target, float height, string label, Color color, Health health, Camera cam, bool targeted)
    {
        // Set on every call so a plate loses the targeted style as soon as its owner stops being
        // the target.
        plate.Root.EnableInClassList("nameplate--targeted", targeted);

        var worldPoint = target.position + Vector3.up * height;
        var onScreen = cam.WorldToViewportPoint(worldPoint);
        float dist = Vector3.Distance(cam.transform.position, worldPoint);
        // A viewport z of zero or less means the point is behind the camera, where the projected x
        // and y would be meaningless.
        if (onScreen.z <= 0 || dist > _hideDistance)
        {
            plate.Root.style.display = DisplayStyle.None;
            return;
        }

        plate.Root.style.display = DisplayStyle.Flex;
        var local = RuntimePanelUtils.CameraTransformWorldToPanel(_panel, worldPoint, cam);
        plate.Root.style.left = local.x;
        plate.Root.style.top = local.y;

        // Fades out between the fade-start and hide distances.
        float fade = 1f - Mathf.InverseLerp(_fadeStartDistance, _hideDistance, dist);
        // Behind a building or a tree the plate shows faintly instead of in full view.
        if (_blockerMask != 0 && Physics.Linecast(cam.transform.position, worldPoint, _blockerMask, QueryTriggerInteraction.Ignore))
            fade *= _occludedOpacity;
        if (targeted) fade = Mathf.Max(fade, 0.9f);   // never lose sight of what you're about to attack
        plate.Root.style.opacity = fade;

        if (plate.Name.text != label) plate.Name.text = label;
        plate.Name.style.color = color;

        // The bar needs a positive Max and shows only while hurt or targeted; e.g. a Fraction of
        // 0.4 sets the fill to 40%.
        bool showBar = health != null && health.Max > 0 && (health.Current < health.Max || targeted);
        plate.Bar.style.display = showBar ? DisplayStyle.Flex : DisplayStyle.None;
        if (showBar) plate.BarFill.style.width = Length.Percent(health.Fraction * 100f);

        // After expiry the bubble is only hidden; its text stays until the next chat line replaces
        // it.
        bool bubbling = Time.unscaledTime < plate.BubbleUntil;
        plate.Bubble.style.display = bubbling ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
