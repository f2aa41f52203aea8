/*
 * Builds a UI Toolkit panel listing every ability, with one section for the basics and one per
 * talent tree, shown and hidden by K, Escape, the Close button or the static Toggle. The static
 * _instance lets Toggle reach the live panel, and the static IsOpen and _closedFrame let other
 * panels ask whether the book holds Escape. The list is rebuilt on each open and whenever the
 * owning player's known talents change, detected by comparing a comma-joined key. Rows for known
 * abilities start a hotbar drag through AbilityDrag, and locked rows say where they are learned.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The spell book (K): every ability in one place — the basic ones everyone has
/// and those of each talent tree — with what it costs and does. Anything you know
/// can be dragged onto the hotbar (1-7); a locked ability says where in the
/// talents (G) it is learned.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class SpellBook : MonoBehaviour
{
    /// <summary>
    /// Only used in the stats text of abilities with no recast of their own that sit on the global
    /// cooldown; with 2.5 and the "0.#" format it reads "2.5 s global cooldown".
    /// </summary>
    private const float GlobalCooldownSeconds = 2.5f;

    private static SpellBook _instance;
    /// <summary>
    /// Starts at -1, which Time.frameCount never equals, so OwnsEscapeThisFrame rests only on
    /// IsOpen until the book has been closed once.
    /// </summary>
    private static int _closedFrame = -1;

    private VisualElement _doc;
    private VisualElement _root;
    private ScrollView _list;
    /// <summary>
    /// Comma-joined talent list the rows were last built from, or "" when there is none.
    /// </summary>
    private string _shownKey;

    public static bool IsOpen { get; private set; }

    /// <summary>True if the spell book owns Escape this frame — open, or
    /// closed one frame ago.</summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    /// <summary>
    /// Does nothing before Start has run, or on a server launch, because _instance is still null
    /// then.
    /// </summary>
    public static void Toggle()
    {
        if (_instance != null)
        {
            _instance.SetOpen(!IsOpen);
        }
    }

    private void Start()
    {
        // A server launch shows no UI, so the component turns itself off and never builds the
        // panel or sets _instance.
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _instance = this;
        _doc = GetComponent<UIDocument>().rootVisualElement;

        _root = new VisualElement { name = "spellbook" };
        _root.AddToClassList("spellbook");

        VisualElement header = new VisualElement();
        header.AddToClassList("talent-header");
        Label title = new Label("Spell book");
        title.AddToClassList("talent-title");
        Label hint = new Label("Drag an ability onto your hotbar (1-7). Right-click a slot to clear it.");
        hint.AddToClassList("talent-points");
        header.Add(title);
        header.Add(hint);

        VisualElement spacer = new VisualElement();
        spacer.style.flexGrow = 1;
        header.Add(spacer);

        Button close = new Button(() => SetOpen(false)) { text = "Close (K)" };
        close.AddToClassList("login-button");
        close.AddToClassList("talent-button");
        header.Add(close);
        _root.Add(header);

        _list = new ScrollView();
        _list.AddToClassList("spellbook-list");
        _root.Add(_list);
        // Hidden until SetOpen(true) switches it to Flex.
        _root.style.display = DisplayStyle.None;

        _doc.Add(_root);

        // -autospellbook [seconds] opens the book for screenshots.
        string[] args = System.Environment.GetCommandLineArgs();
        int at = System.Array.IndexOf(args, "-autospellbook");
        if (at >= 0)
        {
            // Invariant culture makes "1.5" read the same under any system locale. Without a
            // number after the flag the book opens as soon as it can.
            StartCoroutine(OpenLater(at + 1 < args.Length && float.TryParse(args[at + 1], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float seconds) ? seconds : 0f));
        }
    }

    private System.Collections.IEnumerator OpenLater(float seconds)
    {
        // Waits for the world and the client's talent state, so the first Rebuild already sees
        // what the player knows.
        yield return new WaitUntil(() => CharacterScreen.InWorld && KnownTalents() != null);
        yield return new WaitForSecondsRealtime(seconds);
        SetOpen(true);
    }

    private void OnDestroy()
    {
        // Clears the static only if it still points here, so a newer instance stays registered.
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>What you know, whichever character this is; null on a fresh login.</summary>
    private static int[] KnownTalents()
    {
        // Returns the talents of the first owned player whose client state has arrived.
        foreach (PlayerIdentity player in PlayerIdentity.Active)
        {
            if (player != null && player.IsOwner && player.TryGetComponent(out PlayerProgress progress) && progress.HasClientState)
            {
                return progress.ClientTalents;
            }
        }
        return null;
    }

    private void Update()
    {
        // Leaving the world closes the book, so it does not stay up over the character screen.
        if (!CharacterScreen.InWorld)
        {
            if (IsOpen)
            {
                SetOpen(false);
            }
            return;
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && !ChatBox.IsTyping)
        {
            // K is checked before Escape, so pressing both in one frame only toggles.
            if (keyboard.kKey.wasPressedThisFrame)
            {
                SetOpen(!IsOpen);
            }
            else if (IsOpen && keyboard.escapeKey.wasPressedThisFrame)
            {
                SetOpen(false);
            }
        }

        // Learning a new ability while it's open should show up without a reopen.
        if (IsOpen)
        {
            int[] talents = KnownTalents();
            // Talents 3 and 7 give "3,7"; learning 9 gives "3,7,9", which no longer matches
            // _shownKey and forces a Rebuild. A null list and an empty one both give "".
            if ((talents != null ? string.Join(",", talents) : "") != _shownKey)
            {
                Rebuild();
            }
        }
    }

    private void SetOpen(bool open)
    {
        if (!open && IsOpen)
        {
            // Remembers the closing frame so OwnsEscapeThisFrame stays true for the rest of that
            // frame.
            _closedFrame = Time.frameCount;
        }
        IsOpen = open;
        _root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            _root.BringToFront();
            Rebuild();
        }
    }

    private void Rebuild()
    {
        int[] talents = KnownTalents();
        _shownKey = talents != null ? string.Join(",", talents) : "";
        // The whole list is thrown away and rebuilt from scratch each time.
        _list.Clear();

        Section("Everyone's", null, talents);
        for (int tree = 0; tree < Talents.TreeCount; tree++)
        {
            // Assumes tree indexes 0 to TreeCount-1 map directly onto TalentTree values and
            // TreeNames.
            Section(Talents.TreeNames[tree], (TalentTree)tree, talents);
        }
    }

    private void Section(string heading, TalentTree? tree, int[] talents)
    {
        Label label = new Label(heading.ToUpperInvariant());
        label.AddToClassList("prof-group");
        _list.Add(label);

        // A null tree marks the basic section, whose abilities are always shown as known and have
        // no talent node.
        if (tree == null)
        {
            foreach (string abilityId in Talents.Basics)
            {
                Row(abilityId, true, null, talents);
            }
            return;
        }

        foreach (Talents.Node node in Talents.All)
        {
            if (node.Tree == tree && node.Ability != null)
            {
                // Talent nodes that grant no ability are left out of the book.
                Row(node.Ability, Talents.Knows(talents, node.Ability), node, talents);
            }
        }
    }

    /// <summary>One ability, with its kind, cast, cooldown, cost and description.</summary>
    private void Row(string abilityId, bool known, Talents.Node node, int[] talents)
    {
        if (!AbilityCatalog.TryGet(abilityId, out AbilityCatalog.Ability ability))
        {
            // An id missing from AbilityCatalog gives no row at all.
            return;
        }

        VisualElement row = new VisualElement();
        row.AddToClassList("spell-row");
        row.EnableInClassList("spell-row--locked", !known);

        VisualElement left = new VisualElement();
        left.AddToClassList("prof-entry-left");
        // Children ignore picking so pointer events land on the row itself.
        left.pickingMode = PickingMode.Ignore; // the whole row is the drag target

        Label name = new Label(ability.Name) { pickingMode = PickingMode.Ignore };
        name.AddToClassList("prof-entry-name");

        string kind = ability.Kind == AbilityKind.Spell ? "Spell" : ability.Kind == AbilityKind.Weaponskill ? "Weaponskill" : "Instant";
        string cast = ability.CastSeconds > 0f ? $"{ability.CastSeconds:0.#} s cast" : "instant";
        // A recast of 8 reads "8 s cooldown"; with no recast, an OnGcd ability reads the global
        // cooldown and anything else "no cooldown". The "0" format rounds recasts to whole
        // seconds.
        string cooldown = ability.RecastSeconds > 0f
            ? $"{ability.RecastSeconds:0} s cooldown"
            : (ability.OnGcd ? $"{GlobalCooldownSeconds:0.#} s global cooldown" : "no cooldown");
        string cost = ability.ManaCost > 0 ? $" · {ability.ManaCost} mana" : "";

        Label stats = new Label($"{kind} · {cast} · {cooldown}{cost}") { pickingMode = PickingMode.Ignore };
        stats.AddToClassList("spell-stats");

        // Only locked rows read node, and those always come from a tree section, where node is
        // set.
        Label detail = new Label(known
            ? ability.Description
            : $"Learn it in {Talents.TreeNames[(int)node.Tree]} talents, tier {node.Tier} (G).") { pickingMode = PickingMode.Ignore };
        detail.AddToClassList("prof-entry-sub");

        left.Add(name);
        left.Add(stats);
        left.Add(detail);
        row.Add(left);

        Label mark = new Label(known ? "drag" : "locked") { pickingMode = PickingMode.Ignore };
        mark.AddToClassList("prof-entry-mark");
        mark.EnableInClassList("prof-entry-mark--found", known);
        row.Add(mark);

        if (known)
        {
            // Only known rows get a handler, and only the left button (0) starts a drag.
            row.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button == 0)
                {
                    AbilityDrag.Begin(_doc, abilityId, e.position);
                }
            });
        }

        _list.Add(row);
    }
}
