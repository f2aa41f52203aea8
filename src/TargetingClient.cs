/*
 * Each frame on a client, Update finds the locally owned player and drops a hard target that has
 * been destroyed, has died or is too far away. It then recomputes the soft target from a cone
 * ahead, reads Tab, Escape and click input, and refreshes the target frame and hover card.
 * LateUpdate then projects rings around the hard and soft targets into panel space, and the ring
 * layer's paint callback strokes them. Other code reads the targets through static properties and
 * drains right-click intents through ConsumeAttackRequest and ConsumeUseRequest. The Tab and
 * Shift+Tab orderings are stored in PlayerPrefs and can be overridden by command-line hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The whole targeting picture, on every client:
///
///   Hard target — the single thing the player has selected. Clicking lands it
///   (a monster, another player, a villager, anything interactable), Tab and
///   Shift+Tab cycle through the live monsters on screen by the chosen priority,
///   Escape clears it, and a monster attacking you becomes it when nothing else
///   alive is selected.
///
///   Soft target — whatever your facing points at: the best candidate in a cone
///   ahead, monsters first, then interactables, then other players.
///
/// Also owns the readouts: the top-center target frame, the hover card under
/// the cursor, and the rings drawn under the targeted feet.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class TargetingClient : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs keys under which each cycling priority is stored as the integer value of its
    /// enum member.
    /// </summary>
    private const string TabPref = "targeting.tab";
    private const string ShiftTabPref = "targeting.shifttab";

    /// <summary>
    /// One-shot requests set by a right-click in ReadInput and cleared only by the Consume methods,
    /// so a request stays pending across frames until something reads it.
    /// </summary>
    private static bool _attackRequested;
    private static Interactable _useRequested;
    private static TargetingClient _instance;
    /// <summary>
    /// Frame on which Escape last cleared the hard target; -1 never equals a frame count, so
    /// OwnsEscapeThisFrame starts false.
    /// </summary>
    private static int _clearedFrame = -1;

    /// <summary>
    /// Hover card elements, created in code by BuildHoverCard rather than looked up from the
    /// document.
    /// </summary>
    private VisualElement _hover;
    private Label _hoverName;
    private Label _hoverSub;
    private VisualElement _hoverHp;
    private VisualElement _hoverHpFill;
    private Label _hoverHpText;
    private VisualElement _hoverMp;
    private VisualElement _hoverMpFill;
    private Label _hoverMpText;
    /// <summary>
    /// Full-panel overlay whose paint callback draws the rings from the point lists rebuilt in
    /// LateUpdate.
    /// </summary>
    private VisualElement _ringLayer;
    /// <summary>
    /// Target frame elements, looked up by name from the UIDocument in Start.
    /// </summary>
    private VisualElement _frame;
    private Label _frameName;
    private Label _frameSub;
    private VisualElement _frameBar;
    private VisualElement _frameBarFill;
    private VisualElement _frameCast;
    private VisualElement _frameCastFill;
    private Label _frameCastName;
    private Label _frameCastTime;
    private Button _tabButton;
    private Button _shiftTabButton;
    /// <summary>
    /// Panel used to convert screen and world positions into panel coordinates for the hover card
    /// and rings.
    /// </summary>
    private IPanel _panel;
    private Color _ringColor;

    /// <summary>
    /// Monsters count for the soft target within _softRange plus their own Radius, interactables
    /// within _softInteractRange and players within _softRange, and each must lie within
    /// _softConeDegrees of the camera-yaw direction.
    /// </summary>
    [SerializeField] private float _softRange = 12f;
    [SerializeField] private float _softInteractRange = 5f;
    [SerializeField] private float _softConeDegrees = 35f;
    /// <summary>
    /// _cycleRange is a horizontal distance for Tab candidates. _dropRange drops a hard target
    /// beyond that horizontal distance and, in PickAtScreen, caps the camera depth at which a click
    /// can land.
    /// </summary>
    [SerializeField] private float _cycleRange = 35f;
    [SerializeField] private float _dropRange = 50f;
    [Tooltip("Screen pixels: how close a click must land to a target's chest.")]
    [SerializeField] private float _clickPixels = 60f;

    /// <summary>
    /// Scratch lists that are cleared and refilled in place: _cycle on every Cycle call and the
    /// ring lists on every LateUpdate.
    /// </summary>
    private readonly List<Monster> _cycle = new List<Monster>();
    private readonly List<Vector2> _ringPoints = new List<Vector2>();
    private readonly List<Vector2> _softRingPoints = new List<Vector2>();

    /// <summary>The hard target — what clicks and right-click actions act on.</summary>
    public static MonoBehaviour Hard { get; private set; }

    /// <summary>The soft target — whatever the player's facing points at right now.</summary>
    public static MonoBehaviour Soft { get; private set; }

    /// <summary>
    /// The monster combat aims at: the hard target if it is a live monster,
    /// otherwise the soft target if that is one.
    /// </summary>
    public static Monster AimMonster
    {
        // A dead hard monster falls through to the soft target, so combat can aim at a live
        // monster straight ahead even while a corpse is still selected.
        get
        {
            Monster hard = Hard as Monster;
            if (hard != null && IsAlive(hard)) return hard;
            Monster soft = Soft as Monster;
            if (soft != null && IsAlive(soft)) return soft;
            return null;
        }
    }

    /// <summary>True on the frame Escape was spent clearing the target.</summary>
    public static bool OwnsEscapeThisFrame => _clearedFrame == Time.frameCount;

    /// <summary>
    /// These defaults apply until Start loads the saved values.
    /// </summary>
    public static TargetPriority TabPriority { get; private set; } = TargetPriority.Nearest;
    public static TargetPriority ShiftTabPriority { get; private set; } = TargetPriority.LowestHealth;

    /// <summary>
    /// Returns true at most once per right-click on a monster, because the flag is reset as it is
    /// read.
    /// </summary>
    public static bool ConsumeAttackRequest()
    {
        bool requested = _attackRequested;
        _attackRequested = false;
        return requested;
    }

    /// <summary>
    /// Hands out the right-clicked interactable once and then forgets it.
    /// </summary>
    public static Interactable ConsumeUseRequest()
    {
        Interactable requested = _useRequested;
        _useRequested = null;
        return requested;
    }

    private void Start()
    {
        // On a server launch the component disables itself before registering, so Update and
        // LateUpdate never run there.
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }
        _instance = this;

        // Loaded before the buttons are wired up so their first labels show the saved choice.
        TabPriority = LoadPriority(TabPref, TargetPriority.Nearest);
        ShiftTabPriority = LoadPriority(ShiftTabPref, TargetPriority.LowestHealth);

        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        _panel = root.panel;

        _frame = root.Q<VisualElement>("target-frame");
        _frameName = root.Q<Label>("target-name");
        _frameSub = root.Q<Label>("target-sub");
        _frameBar = root.Q<VisualElement>("target-bar");
        _frameBarFill = root.Q<VisualElement>("target-bar-fill");
        _frameCast = root.Q<VisualElement>("target-cast");
        _frameCastFill = root.Q<VisualElement>("target-cast-fill");
        _frameCastName = root.Q<Label>("target-cast-name");
        _frameCastTime = root.Q<Label>("target-cast-time");
        _tabButton = root.Q<Button>("escape-tab-button");
        _shiftTabButton = root.Q<Button>("escape-shifttab-button");
        // Each button click advances that key's priority to the next enum value, wrapping at the
        // end, and saves it.
        _tabButton.clicked += () => SetPriority(TabPref, Next(TabPriority), false);
        _shiftTabButton.clicked += () => SetPriority(ShiftTabPref, Next(ShiftTabPriority), true);
        RefreshPriorityButtons();

        BuildHoverCard(root);

        // The layer ignores picking so clicks pass through it, and zero offsets on all four edges
        // stretch it over its parent.
        _ringLayer = new VisualElement { name = "target-ring-layer", pickingMode = PickingMode.Ignore };
        _ringLayer.style.position = Position.Absolute;
        _ringLayer.style.left = _ringLayer.style.top = _ringLayer.style.right = _ringLayer.style.bottom = 0;
        _ringLayer.generateVisualContent += DrawRings;
        VisualElement nameplates = root.Q<VisualElement>("nameplate-layer");
        // The layer is inserted just before the nameplate layer among its siblings, and earlier
        // siblings draw first, so the rings sit beneath the nameplates.
        nameplates.parent.Insert(nameplates.parent.IndexOf(nameplates), _ringLayer);

        // Runs last so that a priority override can relabel buttons that already exist.
        RunTestHooks();
    }

    private void OnDestroy()
    {
        // Clears the registration only if it still points at this component.
        if (_instance == this) _instance = null;
        // Clearing the static targets stops them from holding objects after this component is
        // gone.
        Soft = null;
        Hard = null;
    }

    // -targetpriority <tab>,<shifttab> sets both from the command line (names as in the
    // enum); -autotab 2,6 / -autoshifttab 3 fire a cycle that many seconds after the character
    // stands in the world.
    private void RunTestHooks()
    {
        string[] args = Environment.GetCommandLineArgs();

        // The override is not written to PlayerPrefs, so it lasts only for this run; both names
        // must parse or neither priority changes.
        int argIndex = Array.IndexOf(args, "-targetpriority");
        if (argIndex >= 0 && argIndex + 1 < args.Length)
        {
            string[] parts = args[argIndex + 1].Split(',');
            if (parts.Length == 2
                && Enum.TryParse(parts[0], out TargetPriority tabParsed)
                && Enum.TryParse(parts[1], out TargetPriority shiftParsed))
            {
                TabPriority = tabParsed;
                ShiftTabPriority = shiftParsed;
                RefreshPriorityButtons();
            }
        }

        // Each comma-separated number schedules its own coroutine, so "-autotab 2,6" fires two Tab
        // cycles. Entries that don't parse are skipped, and invariant culture makes "2.5" parse in
        // any locale.
        foreach ((string flag, bool shift) in new[] { ("-autotab", false), ("-autoshifttab", true) })
        {
            int i = Array.IndexOf(args, flag);
            if (i < 0 || i + 1 >= args.Length) continue;
            foreach (string part in args[i + 1].Split(','))
            {
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    StartCoroutine(CycleLater(seconds, shift));
            }
        }
    }

    private IEnumerator CycleLater(float seconds, bool shift)
    {
        // The delay counts from the moment the character is in the world and runs in real time, so
        // timeScale does not stretch it. The priority is read when the cycle fires, not when it
        // was scheduled.
        yield return new WaitUntil(() => CharacterScreen.InWorld);
        yield return new WaitForSecondsRealtime(seconds);
        Cycle(shift ? ShiftTabPriority : TabPriority);
    }

    private void Update()
    {
        PlayerIdentity me = LocalPlayer();
        // Outside the world both targets and the camera focus are cleared; UpdateFrame then hides
        // the frame because Hard is null.
        if (me == null || !CharacterScreen.InWorld)
        {
            Soft = null;
            Hard = null;
            MeadowCamera.FocusTarget = null;
            UpdateFrame();
            if (_hover != null) _hover.style.display = DisplayStyle.None;
            return;
        }

        // Stale targets are dropped before input is read, so a click on this frame is not undone
        // until next frame's check.
        DropStaleTarget(me);
        Soft = FindSoft(me);
        ReadInput(me);

        Monster hardMonster = Hard as Monster;
        // The camera focuses only on a live monster hard target; players and interactables leave
        // the focus empty.
        MeadowCamera.FocusTarget = hardMonster != null && IsAlive(hardMonster) ? hardMonster.transform : null;

        UpdateFrame();
        UpdateHover(me);
    }

    private void LateUpdate()
    {
        Camera cam = Camera.main;
        // Both lists are emptied every frame, so no ring draws when there is no camera or the
        // player is not in the world.
        _ringPoints.Clear();
        _softRingPoints.Clear();
        if (cam != null && CharacterScreen.InWorld)
        {
            if (Hard != null)
            {
                BuildRing(Hard, cam, _ringPoints);
                _ringColor = RingColor(Hard);
            }
            // The soft ring is skipped when the soft target is also the hard target, so the same
            // feet never get two rings.
            if (Soft != null && Soft != Hard)
                BuildRing(Soft, cam, _softRingPoints);
        }
        // Requests a repaint so DrawRings picks up the points built above.
        _ringLayer?.MarkDirtyRepaint();
    }

    private void ReadInput(PlayerIdentity me)
    {
        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        // While the escape menu or talent panel is open, or chat is being typed, all keys and
        // clicks here are ignored.
        bool blocked = EscapeMenu.IsOpen || ChatBox.IsTyping || TalentPanel.IsOpen;

        if (keyboard != null && !blocked)
        {
            if (keyboard.tabKey.wasPressedThisFrame)
                Cycle(keyboard.shiftKey.isPressed ? ShiftTabPriority : TabPriority);

            // Escape clears the hard target only if none of the listed panels claimed the press
            // this frame. The frame is then recorded so other readers can tell the press was
            // spent.
            if (keyboard.escapeKey.wasPressedThisFrame && Hard != null
                && !ChatBox.OwnsEscapeThisFrame
                && !CraftingPanel.OwnsEscapeThisFrame && !BagPanel.OwnsEscapeThisFrame
                && !StoragePanel.OwnsEscapeThisFrame && !TalentPanel.OwnsEscapeThisFrame
                && !TravelPanel.OwnsEscapeThisFrame
                && !DungeonFinderPanel.OwnsEscapeThisFrame
                && !QuestClient.OwnsEscapeThisFrame)
            {
                SetHard(null);
                _clearedFrame = Time.frameCount;
            }
        }

        if (mouse != null && !blocked)
        {
            if (MeadowCamera.LeftClickedThisFrame || MeadowCamera.RightClickedThisFrame)
            {
                // A click that lands on nothing leaves the current hard target in place rather
                // than clearing it.
                MonoBehaviour picked = PickAtScreen(MeadowCamera.ClickPosition, me);
                if (picked != null) SetHard(picked);

                // A right-click is a request to act on what it landed on: strike a
                // monster, use an interactable.
                if (MeadowCamera.RightClickedThisFrame && picked is Monster)
                    _attackRequested = true;
                if (MeadowCamera.RightClickedThisFrame && picked is Interactable interactable)
                    _useRequested = interactable;
            }
        }
    }

    /// <summary>
    /// A monster attacked the local player — it becomes the hard target unless
    /// something else that is still alive is already selected.
    /// </summary>
    public static void OnAttackedBy(Monster monster)
    {
        // A null or dead attacker is ignored.
        if (monster == null || !IsAlive(monster)) return;
        // An existing player, interactable or live monster target is kept; only an empty selection
        // or a dead monster is replaced by the attacker.
        if (Hard != null)
        {
            Monster current = Hard as Monster;
            if (current == null || IsAlive(current)) return;
        }
        SetHard(monster);
    }

    /// <summary>
    /// Test hook: points the hard target at something directly, the way a click would.
    /// </summary>
    public static void TestTarget(MonoBehaviour target)
    {
        SetHard(target);
    }

    private static void SetHard(MonoBehaviour target)
    {
        // Reassigning the same target does nothing, so repeated calls don't spam the log.
        if (Hard == target) return;
        Hard = target;
        Debug.Log(target != null ? "[Targeting] Target: " + NameOf(target) : "[Targeting] Target cleared");
    }

    private void Cycle(TargetPriority priority)
    {
        PlayerIdentity me = LocalPlayer();
        Camera cam = Camera.main;
        if (me == null || cam == null) return;

        // Candidates are live monsters within _cycleRange horizontally whose mid-height point is
        // in front of the camera and inside the viewport with a 5% margin on every side.
        _cycle.Clear();
        foreach (Monster monster in Monster.Spawned)
        {
            if (!IsAlive(monster)) continue;
            if (Flat(monster.transform.position - me.transform.position).magnitude > _cycleRange) continue;
            Vector3 viewport = cam.WorldToViewportPoint(monster.transform.position + Vector3.up * monster.NameHeight * 0.5f);
            if (viewport.z > 0f && viewport.x > -0.05f && viewport.x < 1.05f && viewport.y > -0.05f && viewport.y < 1.05f)
                _cycle.Add(monster);
        }
        if (_cycle.Count == 0) return;

        Vector3 origin = me.transform.position;
        // The priority comparison decides first, and nearer horizontal distance breaks ties;
        // Nearest compares equal, so it sorts by distance alone.
        _cycle.Sort((a, b) =>
        {
            int order = Compare(priority, a, b);
            if (order != 0) return order;
            return Flat(a.transform.position - origin).sqrMagnitude
                .CompareTo(Flat(b.transform.position - origin).sqrMagnitude);
        });

        // Picks the monster after the current one in the fresh order, wrapping around. With three
        // candidates and the current one at index 2, (2+1)%3 selects index 0; a current target not
        // in the list gives index -1 and selects the first. The list is re-sorted on every press,
        // so health changes can reorder it between presses.
        Monster current = Hard as Monster;
        int index = current != null ? _cycle.IndexOf(current) : -1;
        SetHard(_cycle[(index + 1) % _cycle.Count]);
    }

    /// <summary>
    /// A negative result puts a before b. LowestHealth sorts by ascending health fraction,
    /// HighestHealth by descending, and CasterFirst puts casters first because false sorts before
    /// true and the operands are swapped.
    /// </summary>
    private static int Compare(TargetPriority priority, Monster a, Monster b)
    {
        switch (priority)
        {
            case TargetPriority.LowestHealth:
                return a.Health.Fraction.CompareTo(b.Health.Fraction);
            case TargetPriority.HighestHealth:
                return b.Health.Fraction.CompareTo(a.Health.Fraction);
            case TargetPriority.CasterFirst:
                return b.IsCaster.CompareTo(a.IsCaster);
            default:
                return 0;
        }
    }

    private MonoBehaviour FindSoft(PlayerIdentity me)
    {
        Vector3 origin = me.transform.position;
        // The cone axis comes from the camera yaw, not from the character's transform.
        Vector3 forward = Quaternion.Euler(0f, MeadowCamera.Yaw, 0f) * Vector3.forward;
        // Comparing cosines avoids an arccosine per candidate; a direction is inside the cone when
        // its dot with forward is at least this value.
        float cosCone = Mathf.Cos(_softConeDegrees * Mathf.Deg2Rad);
        MonoBehaviour best = null;
        float bestScore = float.MaxValue;

        void Consider(MonoBehaviour candidate, Vector3 position, float range, float bias)
        {
            Vector3 offset = Flat(position - origin);
            float distance = offset.magnitude;
            // Candidates almost exactly on the player are skipped, which also keeps the division
            // below away from zero.
            if (distance > range || distance < 0.01f) return;
            float dot = Vector3.Dot(forward, offset / distance);
            if (dot < cosCone) return;
            // Lower scores win: angle off-axis counts four times as much as normalised distance,
            // plus the kind bias. A monster of radius 0 dead ahead at 6 of 12 units scores
            // 0+0.5-0.3=0.2, while a player in the same spot scores 0.7, so the monster wins.
            float score = (1f - dot) * 4f + distance / range + bias;
            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        foreach (Monster monster in Monster.Spawned)
        {
            if (IsAlive(monster))
                Consider(monster, monster.transform.position, _softRange + monster.Radius, -0.3f);
        }
        // Only interactables that report Available can become the soft target.
        foreach (Interactable interactable in Interactable.All)
        {
            if (interactable != null && interactable.Available)
                Consider(interactable, interactable.transform.position, _softInteractRange, 0f);
        }
        foreach (PlayerIdentity player in PlayerIdentity.Active)
        {
            if (player != null && player != me)
                Consider(player, player.transform.position, _softRange, 0.2f);
        }
        return best;
    }

    private MonoBehaviour PickAtScreen(Vector2 screen, PlayerIdentity me)
    {
        Camera cam = Camera.main;
        if (cam == null) return null;

        MonoBehaviour best = null;
        // Starting the best distance at _clickPixels means nothing farther than that from the
        // cursor can be picked.
        float bestPixels = _clickPixels;

        void Consider(MonoBehaviour candidate, Vector3 feet, float height)
        {
            // Each figure is a vertical segment from its feet up to a height, projected to screen;
            // the click's distance to the nearest point on that segment decides the pick.
            Vector3 bottom = cam.WorldToScreenPoint(feet);
            Vector3 top = cam.WorldToScreenPoint(feet + Vector3.up * height);
            // z is depth along the camera view, so anything behind the camera or deeper than
            // _dropRange is skipped.
            if (bottom.z <= 0f || bottom.z > _dropRange || top.z <= 0f) return;
            float pixels = DistanceToSegment(screen, bottom, top);
            if (pixels < bestPixels)
            {
                bestPixels = pixels;
                best = candidate;
            }
        }

        foreach (Monster monster in Monster.Spawned)
        {
            if (IsAlive(monster))
                Consider(monster, monster.transform.position, monster.NameHeight * 0.85f);
        }
        foreach (Interactable interactable in Interactable.All)
        {
            if (interactable == null) continue;
            // Interactables are not filtered by Available here, so unavailable ones can still be
            // clicked and hovered. Quest NPCs use their name height and all others a fixed 1.2
            // units.
            float height = interactable is QuestNpc npc ? npc.NameHeight * 0.85f : 1.2f;
            Consider(interactable, interactable.transform.position, height);
        }
        foreach (PlayerIdentity player in PlayerIdentity.Active)
        {
            if (player != null && player != me)
                Consider(player, player.transform.position + Vector3.down, 1.9f);
        }
        return best;
    }

    private void DropStaleTarget(PlayerIdentity me)
    {
        if (Hard == null) return;
        bool stale = true;
        // The Unity bool check is false for a destroyed object, so a destroyed target stays stale.
        // A dead monster also stays stale; anything else is dropped only when it is beyond
        // _dropRange horizontally.
        if (Hard && Hard.isActiveAndEnabled)
        {
            Monster monster = Hard as Monster;
            if (monster == null || IsAlive(monster))
                stale = Flat(Hard.transform.position - me.transform.position).magnitude > _dropRange;
        }
        if (stale) SetHard(null);
    }

    private void UpdateFrame()
    {
        if (_frame == null) return;
        MonoBehaviour target = Hard;
        _frame.style.display = target != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (target == null) return;

        _frameName.text = NameOf(target);
        // Monsters get the hostile class and players and quest NPCs the friendly one; plain
        // interactables get neither.
        _frame.EnableInClassList("target-frame--hostile", target is Monster);
        _frame.EnableInClassList("target-frame--friendly", target is PlayerIdentity || target is QuestNpc);

        Health health = null;
        switch (target)
        {
            case Monster monster:
                // For example "Lv 5 · Caster", followed by "  ›  " and the monster's TargetName
                // when that is not empty.
                _frameSub.text = string.Format("Lv {0} · {1}", monster.Level, monster.IsCaster ? "Caster" : "Monster")
                    + (string.IsNullOrEmpty(monster.TargetName) ? "" : "  ›  " + monster.TargetName);
                health = monster.Health;
                break;
            case PlayerIdentity player:
                // A player without PlayerProgress shows just "Player"; a missing Health component
                // leaves health null and hides the bar.
                _frameSub.text = player.TryGetComponent(out PlayerProgress progress)
                    ? string.Format("Lv {0} · {1}", progress.Level, progress.Title)
                    : "Player";
                health = player.GetComponent<Health>();
                break;
            // This case comes before the Interactable case, because a QuestNpc would otherwise
            // match that broader one.
            case QuestNpc _:
                _frameSub.text = "Villager · right-click to talk when close";
                break;
            case Interactable interactable:
                _frameSub.text = interactable.Available
                    ? interactable.Verb + " · R or right-click when close"
                    : "Not ready yet";
                break;
        }

        _frameBar.style.display = health != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (health != null)
            _frameBarFill.style.width = Length.Percent(health.Fraction * 100f);

        Monster caster = target as Monster;
        // The cast bar shows only for a live monster that is casting.
        bool casting = caster != null && caster.IsCasting && !caster.Health.IsDead;
        _frameCast.style.display = casting ? DisplayStyle.Flex : DisplayStyle.None;
        if (casting)
        {
            // Elapsed time over cast length, with the length floored at 0.01 to avoid dividing by
            // zero. A 2-second cast started 0.5 s ago gives 0.25, a 25% fill and "1.5" seconds
            // left.
            float progress = Mathf.Clamp01((Time.time - caster.CastStartedAt) / Mathf.Max(0.01f, caster.CastLength));
            _frameCastFill.style.width = Length.Percent(progress * 100f);
            _frameCastName.text = caster.CastName;
            _frameCastTime.text = string.Format("{0:0.0}", Mathf.Max(0f, caster.CastLength * (1f - progress)));
            _frameCast.EnableInClassList("target-cast--special", caster.CastIsSpecial);
        }
    }

    private void BuildHoverCard(VisualElement root)
    {
        // The card is built hidden and added last to the root. Each HoverBar call appends its bar,
        // so the order is name, sub, HP, MP.
        _hover = new VisualElement { name = "hover-card", pickingMode = PickingMode.Ignore };
        _hover.AddToClassList("hover-card");
        _hoverName = new Label { pickingMode = PickingMode.Ignore };
        _hoverName.AddToClassList("hover-card-name");
        _hoverSub = new Label { pickingMode = PickingMode.Ignore };
        _hoverSub.AddToClassList("hover-card-sub");
        _hover.Add(_hoverName);
        _hover.Add(_hoverSub);
        (_hoverHp, _hoverHpFill, _hoverHpText) = HoverBar("hover-card-hp");
        (_hoverMp, _hoverMpFill, _hoverMpText) = HoverBar("hover-card-mp");
        _hover.style.display = DisplayStyle.None;
        root.Add(_hover);
    }

    /// <summary>
    /// Returns all three parts, because ShowBar needs the bar to hide, the fill to size and the
    /// label to write.
    /// </summary>
    private (VisualElement bar, VisualElement fill, Label text) HoverBar(string kind)
    {
        VisualElement bar = new VisualElement { pickingMode = PickingMode.Ignore };
        bar.AddToClassList("hover-card-bar");
        bar.AddToClassList(kind);
        VisualElement fill = new VisualElement { pickingMode = PickingMode.Ignore };
        fill.AddToClassList("hover-card-fill");
        Label text = new Label { pickingMode = PickingMode.Ignore };
        text.AddToClassList("hover-card-bar-text");
        bar.Add(fill);
        bar.Add(text);
        _hover.Add(bar);
        return (bar, fill, text);
    }

    private void UpdateHover(PlayerIdentity me)
    {
        if (_hover == null) return;

        Mouse mouse = Mouse.current;
        MonoBehaviour target = null;
        // No hover card while the camera is dragging, the pointer is over UI or the escape menu is
        // open.
        if (mouse != null && !MeadowCamera.IsDragging && !MeadowCamera.PointerOverUi() && !EscapeMenu.IsOpen)
            target = PickAtScreen(mouse.position.ReadValue(), me);
        if (target == null)
        {
            _hover.style.display = DisplayStyle.None;
            return;
        }

        Health health = null;
        Mana mana = null;
        string sub;
        Color nameColor;
        switch (target)
        {
            case Monster monster:
                sub = string.Format("Lv {0} · {1}", monster.Level,
                        monster.IsBoss ? "Boss" : monster.IsCaster ? "Caster" : "Monster")
                    + (string.IsNullOrEmpty(monster.TargetName) ? "" : "  ›  " + monster.TargetName);
                health = monster.Health;
                nameColor = new Color(1f, 0.6f, 0.5f);
                break;
            case PlayerIdentity player:
                sub = player.TryGetComponent(out PlayerProgress progress)
                    ? string.Format("Lv {0} · {1}", progress.Level, progress.Title)
                    : "Player";
                health = player.GetComponent<Health>();
                mana = player.GetComponent<Mana>();
                // Names of players in the party are tinted green; everyone else is white.
                nameColor = PartyClient.Contains(player.DisplayName) ? new Color(0.6f, 1f, 0.55f) : Color.white;
                break;
            case QuestNpc npc:
                // Only the NPC whose Id matches QuestClient.MarkerNpc gets a quest line, worded by
                // whether it is a hand-in.
                sub = npc.Id == QuestClient.MarkerNpc
                    ? (QuestClient.MarkerTurnIn ? "Villager · ready to hand in" : "Villager · has something for you")
                    : "Villager";
                nameColor = new Color(1f, 0.95f, 0.7f);
                break;
            case Interactable interactable:
                sub = interactable.Verb + " · R or right-click";
                nameColor = new Color(1f, 0.85f, 0.4f);
                break;
            // Any other kind of object hides the card.
            default:
                _hover.style.display = DisplayStyle.None;
                return;
        }

        _hover.style.display = DisplayStyle.Flex;
        _hoverName.text = NameOf(target);
        _hoverName.style.color = nameColor;
        _hoverSub.text = sub;
        // A dead target's HP bar reads "Knocked out" in place of the numbers.
        ShowBar(_hoverHp, _hoverHpFill, _hoverHpText, health != null,
            health != null ? health.Fraction : 0f,
            health != null ? (health.IsDead ? "Knocked out" : string.Format("HP {0} / {1}", health.Current, health.Max)) : "");
        ShowBar(_hoverMp, _hoverMpFill, _hoverMpText, mana != null,
            mana != null ? mana.Fraction : 0f,
            mana != null ? string.Format("MP {0} / {1}", mana.Current, mana.Max) : "");

        Vector2 cursor = mouse.position.ReadValue();
        // The pointer's y is flipped to count from the top before it is converted to panel
        // coordinates.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(_panel, new Vector2(cursor.x, Screen.height - cursor.y));
        // Before the card's first layout its size is not usable, so a 220 × 90 estimate stands in
        // for it.
        float width = _hover.layout.width > 1f ? _hover.layout.width : 220f;
        float height = _hover.layout.height > 1f ? _hover.layout.height : 90f;
        Rect bounds = _panel.visualTree.layout;
        // The card sits 18,20 from the cursor but is pulled back to keep 8 units clear of the
        // right and bottom edges. On a 1920-wide panel a 220-wide card's left edge is capped at
        // 1692. The left and top edges are not clamped.
        _hover.style.left = Mathf.Min(panelPos.x + 18f, bounds.width - width - 8f);
        _hover.style.top = Mathf.Min(panelPos.y + 20f, bounds.height - height - 8f);
        _hover.BringToFront();
    }

    private static void ShowBar(VisualElement bar, VisualElement fill, Label text, bool show, float fraction, string label)
    {
        bar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return;
        // The fraction is clamped so the fill never exceeds or undercuts its bar.
        fill.style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
        text.text = label;
    }

    private void BuildRing(MonoBehaviour target, Camera cam, List<Vector2> points)
    {
        // Ring radius is the monster's radius plus 0.35, 0.7 for players, or 0.8 for anything
        // else.
        float radius = target is Monster monster ? monster.Radius + 0.35f
            : target is PlayerIdentity ? 0.7f : 0.8f;
        Vector3 center = target.transform.position;
        // The ring is always drawn at world height 0.05, whatever the target's own height.
        center.y = 0.05f;
        // 41 points at steps of 9 degrees; the last point repeats the first and closes the loop.
        for (int i = 0; i <= 40; i++)
        {
            float angle = i * Mathf.PI * 2f / 40f;
            Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // If any point is behind the camera, the whole ring is discarded rather than drawn in
            // part.
            if (cam.WorldToViewportPoint(point).z <= 0f)
            {
                points.Clear();
                return;
            }
            points.Add(RuntimePanelUtils.CameraTransformWorldToPanel(_panel, point, cam));
        }
    }

    private void DrawRings(MeshGenerationContext context)
    {
        Painter2D painter = context.painter2D;
        painter.lineJoin = LineJoin.Round;
        // The soft ring is drawn first so the hard ring paints over it. The Count > 1 guards also
        // keep Stroke from reading an empty list.
        if (_softRingPoints.Count > 1)
            Stroke(painter, _softRingPoints, new Color(1f, 1f, 1f, 0.45f), 2f);
        if (_ringPoints.Count > 1)
        {
            // A wide dark stroke under a narrower coloured one gives the hard ring an outline.
            Stroke(painter, _ringPoints, new Color(0f, 0f, 0f, 0.35f), 7f);
            Stroke(painter, _ringPoints, _ringColor, 3.5f);
        }
    }

    /// <summary>
    /// Requires at least one point, since it reads points[0] unconditionally.
    /// </summary>
    private static void Stroke(Painter2D painter, List<Vector2> points, Color color, float width)
    {
        painter.strokeColor = color;
        painter.lineWidth = width;
        painter.BeginPath();
        painter.MoveTo(points[0]);
        for (int i = 1; i < points.Count; i++)
            painter.LineTo(points[i]);
        painter.ClosePath();
        painter.Stroke();
    }

    private static Color RingColor(MonoBehaviour target)
    {
        if (target is Monster) return new Color(1f, 0.35f, 0.25f);
        if (target is PlayerIdentity) return new Color(0.45f, 0.9f, 0.45f);
        return new Color(1f, 0.85f, 0.4f);
    }

    private void SetPriority(string pref, TargetPriority priority, bool shift)
    {
        // The new value takes effect in memory even when saving fails, because the failure is only
        // logged.
        if (shift) ShiftTabPriority = priority;
        else TabPriority = priority;
        try
        {
            PlayerPrefs.SetInt(pref, (int)priority);
            PlayerPrefs.Save();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[Targeting] Couldn't save the setting: " + e.Message);
        }
        RefreshPriorityButtons();
    }

    private void RefreshPriorityButtons()
    {
        if (_tabButton != null) _tabButton.text = "Tab targets: " + Describe(TabPriority);
        if (_shiftTabButton != null) _shiftTabButton.text = "Shift+Tab targets: " + Describe(ShiftTabPriority);
    }

    public static string Describe(TargetPriority priority)
    {
        switch (priority)
        {
            case TargetPriority.LowestHealth: return "lowest health";
            case TargetPriority.HighestHealth: return "highest health";
            case TargetPriority.CasterFirst: return "casters first";
            default: return "nearest";
        }
    }

    private static TargetPriority Next(TargetPriority priority)
    {
        // Counts on the enum values running from 0 to N-1 without gaps; the last value wraps to 0.
        return (TargetPriority)(((int)priority + 1) % Enum.GetValues(typeof(TargetPriority)).Length);
    }

    private static TargetPriority LoadPriority(string pref, TargetPriority fallback)
    {
        int stored = PlayerPrefs.GetInt(pref, (int)fallback);
        // A stored integer that is not a defined priority falls back to the default.
        return Enum.IsDefined(typeof(TargetPriority), stored) ? (TargetPriority)stored : fallback;
    }

    /// <summary>
    /// Returns the first active player this client owns, or null when there is none.
    /// </summary>
    private static PlayerIdentity LocalPlayer()
    {
        foreach (PlayerIdentity player in PlayerIdentity.Active)
        {
            if (player != null && player.IsOwner) return player;
        }
        return null;
    }

    private static bool IsAlive(Monster monster)
    {
        // A null monster or one without Health counts as not alive.
        return monster != null && monster.Health != null && !monster.Health.IsDead;
    }

    private static string NameOf(MonoBehaviour target)
    {
        switch (target)
        {
            case Monster monster: return monster.DisplayName;
            case PlayerIdentity player: return player.DisplayName;
            case Interactable interactable: return interactable.Label;
            // Unknown types fall back to the GameObject's name, and null gives an empty string.
            default: return target != null ? target.name : "";
        }
    }

    private static Vector3 Flat(Vector3 v)
    {
        // Drops height so every distance measured with it is horizontal.
        return new Vector3(v.x, 0f, v.z);
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // A segment shorter than about 0.1 px is treated as its start point; otherwise p is
        // projected onto it and clamped to its ends. For a=(0,0), b=(0,100) and p=(30,50), t=0.5
        // and the distance is 30.
        float t = ab.sqrMagnitude > 0.01f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector2.Distance(p, a + ab * t);
    }
}
