using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

/// <summary>
/// The client's eyes on its own world. A minimap always on in the corner, and M for the whole map:
/// the current area photographed once by a top-down orthographic camera into a texture, with
/// everything that matters about it drawn over top (you, your party, monsters, villagers, the
/// things a player can walk up to and interact with).
///
/// Added as a component on the existing UI Document rather than a document of its own.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class MapSystem : MonoBehaviour
{
    public static bool IsOpen { get; private set; }

    /// <summary>Whether an Escape press this frame belongs to the map - see <see cref="EscapeMenu"/>.</summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    private readonly Dictionary<string, Texture> _maps = new Dictionary<string, Texture>();

    private VisualElement _mini, _miniImage, _miniDots, _miniArrow;
    private readonly List<VisualElement> _miniPool = new List<VisualElement>();

    private VisualElement _full, _fullImage, _fullDots, _fullArrow;
    private readonly List<VisualElement> _fullPool = new List<VisualElement>();
    private Label _zone, _coords, _fullTitle;

    enum Kind { Party, Player, Monster, Villager, Gather, Waystone, Door, Station }

    private const float MiniSize = 190f, MiniRadiusMetres = 32f;
    private const float FullSize = 620f;
    private const int TextureSize = 1024;

    private float _nextMarkers;
    private Area _area;
    private static int _closedFrame = -1;

    //  --------------------
    //  Set-up
    //  --------------------

    private void Start()
    {
        // A dedicated server has no screen to draw a map on.
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        _mini = El("minimap", root);
        VisualElement frame = El("minimap-frame", _mini);
        _miniImage = El("minimap-image", frame);
        _miniDots = El("minimap-dots", frame);
        _miniArrow = Arrow(frame);
        _zone = new Label { pickingMode = PickingMode.Ignore };
        _zone.AddToClassList("minimap-zone");
        _coords = new Label { pickingMode = PickingMode.Ignore };
        _coords.AddToClassList("minimap-coords");
        _mini.Add(_zone);
        _mini.Add(_coords);
        Label hint = new Label("M  map") { pickingMode = PickingMode.Ignore };
        hint.AddToClassList("minimap-hint");
        _mini.Add(hint);

        _full = El("map-panel", root);
        _fullTitle = new Label { pickingMode = PickingMode.Ignore };
        _fullTitle.AddToClassList("map-title");
        _full.Add(_fullTitle);
        VisualElement fullFrame = El("map-frame", _full);
        _fullImage = El("map-image", fullFrame);
        _fullDots = El("map-dots", fullFrame);
        _fullArrow = Arrow(fullFrame);

        // A legend for the dots, and a hint on how to close the full map.
        VisualElement legend = El("map-legend", _full);
        foreach ((Kind kind, string name) in new[]
        {
            (Kind.Party, "Party"), (Kind.Player, "Players"), (Kind.Monster, "Monsters"),
            (Kind.Villager, "Villagers"), (Kind.Gather, "Gathering"), (Kind.Waystone, "Waystones"),
            (Kind.Door, "Dungeons"), (Kind.Station, "Crafting"),
        })
        {
            VisualElement item = El("map-legend-item", legend);
            VisualElement dot = El("map-dot", item);
            dot.AddToClassList("map-dot--" + kind.ToString().ToLowerInvariant());
            // Legend dots are laid out in the flow beside their text, unlike map dots, which are
            // placed by left and top.
            dot.style.position = Position.Relative;
            Label text = new Label(name) { pickingMode = PickingMode.Ignore };
            text.AddToClassList("map-legend-text");
            item.Add(text);
        }
        Label exit = new Label("M or Esc to close") { pickingMode = PickingMode.Ignore };
        exit.AddToClassList("map-hint");
        _full.Add(exit);

        // Both start hidden until there is a world to show them in.
        _full.style.display = DisplayStyle.None;
        _mini.style.display = DisplayStyle.None;

        // `-automap [seconds]` opens the full map that many seconds after arriving in the world,
        // without a keypress.
        string[] args = Environment.GetCommandLineArgs();
        // The flag is used only when it is followed by a number, parsed with the invariant culture
        // so a decimal point reads the same in every locale. Otherwise it is ignored.
        int index = Array.IndexOf(args, "-automap");
        if (index >= 0 && index + 1 < args.Length && float
            .TryParse(args[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
        {
            StartCoroutine(OpenLater(seconds));
        }
    }

    private IEnumerator OpenLater(float seconds)
    {
        // The countdown starts only once the player is in the world, and it runs in real time.
        yield return new WaitUntil(() => CharacterScreen.InWorld && Me() != null);
        yield return new WaitForSecondsRealtime(seconds);
        SetOpen(true);
    }

    private static VisualElement El(string cls, VisualElement parent)
    {
        VisualElement e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.AddToClassList(cls);
        parent.Add(e);
        return e;
    }

    private static VisualElement Arrow(VisualElement parent) => El("map-arrow", parent);

    private void SetOpen(bool open)
    {
        // Records the frame the map closed on, so an Escape that closed it still counts as the
        // map's this frame and does not also reach the system menu.
        if (!open && IsOpen) _closedFrame = Time.frameCount;
        IsOpen = open;
        _full.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Repaint the markers immediately rather than at the next throttle tick.
        if (open) { _full.BringToFront(); _nextMarkers = 0f; }
    }

    //  --------------------
    //  Per frame
    //  --------------------

    private void Update()
    {
        Transform me = Me();
        bool inWorld = CharacterScreen.InWorld && me != null;
        // The minimap is shown only while there is a local player in the world. Leaving the world
        // also closes the full map.
        _mini.style.display = inWorld ? DisplayStyle.Flex : DisplayStyle.None;
        if (!inWorld)
        {
            if (IsOpen) SetOpen(false);
            return;
        }

        Keyboard keyboard = Keyboard.current;
        // M and Escape are ignored while chat has the keyboard.
        if (keyboard != null && !ChatBox.IsTyping)
        {
            if (keyboard.mKey.wasPressedThisFrame) SetOpen(!IsOpen);
            else if (IsOpen && keyboard.escapeKey.wasPressedThisFrame) SetOpen(false);
        }

        Area area = AreaAt(me.position);
        // The photograph and titles change only when the area id changes, not every frame.
        if (area.Id != _area.Id)
        {
            _area = area;
            Texture image = MapOf(area);
            _miniImage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(image as RenderTexture));
            _fullImage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(image as RenderTexture));
            _zone.text = area.Name;
            _fullTitle.text = area.Name;
        }

        // The minimap: the whole area's photograph at a fixed pixels-per-metre scale, shifted so
        // that the player sits at the centre of the frame.
        float span = area.Half * 2f;
        // 2.96875 is MiniSize / (2 × MiniRadiusMetres) = 190 / 64 pixels per metre, so the 190 px
        // frame spans 64 m, 32 m either side of the player. The Meadow (Half 68) becomes a 136 ×
        // 2.96875 ≈ 404 px image.
        float scale = 2.96875f;
        float imageSize = span * scale;
        Vector3 offset = me.position - area.Centre;
        _miniImage.style.width = _miniImage.style.height = imageSize;
        _miniImage.style.left = MiniSize * 0.5f - (offset.x + area.Half) * scale;
        // Screen y grows downward while world z grows north, so z is subtracted from Half here
        // rather than added to it as x is.
        _miniImage.style.top = MiniSize * 0.5f - (area.Half - offset.z) * scale;
        float heading = me.eulerAngles.y;
        _miniArrow.style.rotate = new StyleRotate(new Rotate(heading));
        _coords.text = $"{Mathf.RoundToInt(offset.x)}, {Mathf.RoundToInt(offset.z)}";

        // The full map: the whole area fitted to the panel.
        float fittedScale = FullSize / span;
        _fullArrow.style.left = (offset.x + area.Half) * fittedScale - 7f;
        _fullArrow.style.top = (area.Half - offset.z) * fittedScale - 9f;
        _fullArrow.style.rotate = new StyleRotate(new Rotate(heading));

        if (Time.unscaledTime >= _nextMarkers)
        {
            // Unscaled time keeps markers refreshing even when the game's time scale is zero.
            _nextMarkers = Time.unscaledTime + 0.15f;
            DrawMarkers(me, area, scale, fittedScale);
        }
    }

    /// <summary>Who's running around where, drawn from the same sets the nameplates use.</summary>
    private void DrawMarkers(Transform me, Area area, float ppm, float fppm)
    {
        int mini = 0, full = 0;
        void Mark(Vector3 position, Kind kind)
        {
            Vector3 local = position - area.Centre;
            // Only what lies inside the mapped area.
            if (Mathf.Abs(local.x) > area.Half || Mathf.Abs(local.z) > area.Half) return;
            Vector3 offset = position - me.position;
            Vector2 flat = new Vector2(offset.x, offset.z);
            // Only markers within 32 × 0.94 = 30.08 m of the player get a minimap dot.
            if (flat.magnitude <= MiniRadiusMetres * 0.94f)
            {
                Place(_miniPool, _miniDots, mini++, MiniSize * 0.5f + offset.x * ppm, MiniSize * 0.5f - offset.z * ppm, kind);
            }
            if (IsOpen)
            {
                Place(_fullPool, _fullDots, full++, (local.x + area.Half) * fppm, (area.Half - local.z) * fppm, kind);
            }
        }

        foreach (Interactable node in Interactable.All)
        {
            // Destroyed or inactive interactables are skipped, as are gathering spots that are not
            // currently available.
            if (node == null || !node.isActiveAndEnabled) continue;
            Kind? kind = node switch
            {
                QuestNpc => Kind.Villager,
                GatherNode gather => gather.Available ? Kind.Gather : (Kind?)null,
                ResourceNode resource => resource.Available ? Kind.Gather : (Kind?)null,
                Waystone => Kind.Waystone,
                DungeonPortal => Kind.Door,
                CraftingStation => Kind.Station,
                _ => null,
            };
            if (kind != null) Mark(node.transform.position, kind.Value);
        }
        foreach (Monster mob in Monster.Spawned)
            if (mob != null && !mob.Health.IsDead) Mark(mob.transform.position, Kind.Monster);
        foreach (PlayerIdentity player in PlayerIdentity.Active)
            if (player != null && !player.IsOwner)
                Mark(player.transform.position, PartyClient.Contains(player.DisplayName) ? Kind.Party : Kind.Player);

        Hide(_miniPool, mini);
        // While the full map is closed every full-map dot is hidden, including any left from when
        // it was last open.
        Hide(_fullPool, IsOpen ? full : 0);
        // Dots added to the pool this pass land after the arrows in the tree, so the arrows are
        // raised again to stay drawn on top.
        _miniArrow.BringToFront();
        _fullArrow.BringToFront();
    }

    /// <summary>Pooled rather than recreated: re-adding every dot to the tree on every marker
    /// refresh would allocate for nothing.</summary>
    private static void Place(List<VisualElement> pool, VisualElement parent, int index, float x, float y, Kind kind)
    {
        while (pool.Count <= index)
        {
            VisualElement e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.AddToClassList("map-dot");
            parent.Add(e);
            pool.Add(e);
        }
        VisualElement dot = pool[index];
        // A pooled dot may have carried a different kind last refresh, so every kind class is
        // switched and only the current one is left on.
        foreach (Kind k in Enum.GetValues(typeof(Kind)))
            dot.EnableInClassList("map-dot--" + k.ToString().ToLowerInvariant(), k == kind);
        dot.style.display = DisplayStyle.Flex;
        dot.style.left = x - 4f;
        dot.style.top = y - 4f;
    }

    private static void Hide(List<VisualElement> pool, int from)
        => pool.GetRange(from, pool.Count - from).ForEach(e => e.style.display = DisplayStyle.None);

    // The local player's transform: the owned identity among the active ones.
    private static Transform Me()
    {
        foreach (PlayerIdentity player in PlayerIdentity.Active)
            if (player != null && player.IsOwner) return player.transform;
        return null;
    }

    //  --------------------
    //  What to map
    //  --------------------

    private struct Area
    {
        public string Id, Name;
        public Vector3 Centre;
        public float Half;
    }

    private static readonly Area Meadow = new Area { Id = "meadow", Name = "The Meadow", Centre = Vector3.zero, Half = 68f };

    private static Area AreaAt(Vector3 position)
    {
        // Interiors are checked before dungeons, and the Meadow is the fallback. An interior's
        // rectangle becomes a square from its larger half-extent plus 1.5 m of margin.
        if (InteriorCatalog.TryGetAt(position, out InteriorCatalog.Interior interior))
            return new Area { Id = interior.Id, Name = interior.Name, Centre = interior.Centre, Half = Mathf.Max(interior.Half.x, interior.Half.y) + 1.5f };
        if (DungeonCatalog.TryGetAt(position, out DungeonCatalog.Dungeon dungeon))
            // A personal dungeon is the homestead, mapped a little tighter.
            return new Area { Id = dungeon.Id, Name = dungeon.Personal ? "Your Homestead" : dungeon.Name, Centre = dungeon.Centre, Half = dungeon.Personal ? 24f : 28f };
        return Meadow;
    }

    //  --------------------
    //  Photographing an area
    //  --------------------

    // One photograph per area, taken the first time anyone wants it and kept.
    private Texture MapOf(Area area)
    {
        // Photographs are keyed by area id, so each area is rendered once for the life of this
        // component.
        if (_maps.TryGetValue(area.Id, out Texture kept)) return kept;

        RenderTexture target = new RenderTexture(TextureSize, TextureSize, 24) { name = "Map " + area.Id };
        GameObject rig = new GameObject("Map Camera");
        Camera camera = rig.AddComponent<Camera>();
        // A disabled camera renders only when asked to below, never on its own each frame.
        camera.enabled = false;
        camera.orthographic = true;
        // With an aspect of 1, an orthographic size equal to Half makes the square shot cover
        // exactly the area's extent on both axes.
        camera.orthographicSize = area.Half;
        camera.aspect = 1f;
        camera.nearClipPlane = 1f;
        // The camera sits 150 m up, so a far plane of 400 m reaches 250 m below the area's centre
        // height.
        camera.farClipPlane = 400f;
        // Straight top-down, cleared to a grass colour rather than the skybox.
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.32f, 0.42f, 0.24f);
        camera.cullingMask = ~LayerMask.GetMask("UI");
        // 150 m above the area's centre, looking straight down.
        camera.transform.SetPositionAndRotation(area.Centre + Vector3.up * 150f, Quaternion.Euler(90f, 0f, 0f));
        camera.targetTexture = target;

        // The sun's own direction, colour, and strength, captured so they can be restored after
        // the fixed overhead light used for the photograph.
        Light daylight = null;
        // If several directional lights exist, the last one found is the one adjusted and
        // restored.
        foreach (Light candidate in FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (candidate.type == LightType.Directional) daylight = candidate;
        Quaternion sunRotation = daylight != null ? daylight.transform.rotation : Quaternion.identity;
        Color sunColour = daylight != null ? daylight.color : Color.white;
        float sunIntensity = daylight != null ? daylight.intensity : 1f;
        bool restoreFog = RenderSettings.fog;
        Color restoreAmbientSky = RenderSettings.ambientSkyColor;
        Color restoreAmbientEquator = RenderSettings.ambientEquatorColor;
        Color restoreAmbientGround = RenderSettings.ambientGroundColor;

        // Players and monsters are marked with dots, so they are kept out of the photograph.
        List<Renderer> hidden = new List<Renderer>();
        // Only renderers that were enabled are collected, so the restore step does not switch on
        // ones that were already off.
        foreach (PlayerIdentity player in PlayerIdentity.Active) HideIn(player, hidden);
        foreach (Monster monster in Monster.Spawned) HideIn(monster, hidden);
        // Ceilings are hidden for the shot alone so the rooms beneath them show.
        foreach (Renderer ceiling in RoomCeiling.All)
            if (ceiling != null && ceiling.enabled) { ceiling.enabled = false; hidden.Add(ceiling); }

        // The finally block puts the sun, ambient light, fog and hidden renderers back even if
        // rendering throws, so the live scene is never left in photograph lighting.
        try
        {
            if (daylight != null)
            {
                daylight.transform.rotation = Quaternion.Euler(65f, 150f, 0f);
                daylight.color = new Color(1f, 0.96f, 0.88f);
                daylight.intensity = 1.2f;
            }
            RenderSettings.fog = false;
            RenderSettings.ambientSkyColor = new Color(0.62f, 0.69f, 0.8f);
            RenderSettings.ambientEquatorColor = new Color(0.55f, 0.56f, 0.47f);
            RenderSettings.ambientGroundColor = new Color(0.3f, 0.34f, 0.22f);

            RenderPipeline.StandardRequest request = new RenderPipeline.StandardRequest { destination = target };
            // Uses a render request when the active pipeline supports one, and otherwise renders
            // the camera directly.
            if (RenderPipeline.SupportsRenderRequest(camera, request))
                RenderPipeline.SubmitRenderRequest(camera, request);
            else
                camera.Render();
        }
        finally
        {
            if (daylight != null)
            {
                daylight.transform.rotation = sunRotation;
                daylight.color = sunColour;
                daylight.intensity = sunIntensity;
            }
            RenderSettings.fog = restoreFog;
            RenderSettings.ambientSkyColor = restoreAmbientSky;
            RenderSettings.ambientEquatorColor = restoreAmbientEquator;
            RenderSettings.ambientGroundColor = restoreAmbientGround;
            foreach (Renderer renderer in hidden) if (renderer != null) renderer.enabled = true;
            // The target is detached before the rig is destroyed, so the texture survives as the
            // cached map.
            camera.targetTexture = null;
            Destroy(rig);
        }

        Debug.Log($"[Map] Photographed {area.Name} ({area.Half * 2f:0} m across)");
        _maps[area.Id] = target;
        return target;
    }

    private static void HideIn(Component owner, List<Renderer> hidden)
    {
        if (owner == null) return;
        foreach (Renderer renderer in owner.GetComponentsInChildren<Renderer>())
            if (renderer.enabled) { renderer.enabled = false; hidden.Add(renderer); }
    }
}
