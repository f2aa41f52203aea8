/*
 * Runs the ability hotbar on a UI Toolkit document. Start builds seven slot elements inside
 * "ability-bar", wires their click, drag, right-click and hover callbacks, builds the tooltip, and
 * looks up the elements stacked above the bar. Each Update hides everything unless the local
 * player is in the world. Otherwise it rebuilds the slot contents through RefreshLayout when the
 * talent and character key changes, reads the digit keys, and then refreshes the slot states, cast
 * bar, buff line and refusal text. A static instance lets SlotAt hit-test slots for other code,
 * and HotbarLayout.Changed forces a rebuild by clearing the cached layout key.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The ability hotbar: seven slots on keys 1-7. Press the key, or click the slot, to use the ability;
/// drag a slot to move it, right-click to clear it. Each slot shows its cooldown sweep, recast timer
/// and combo state. Also drives the cast bar, the active buffs with their time left, the reason the
/// last press was refused, the combat warning and the ability tooltips.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class AbilityBar : MonoBehaviour
{
    public const int SlotCount = 7;
    const int RowSize = 7;
    /// <summary>
    /// Indexed by slot, as SlotKeys is, so both need SlotCount entries.
    /// </summary>
    static readonly string[] KeyLabels = { "1", "2", "3", "4", "5", "6", "7" };
    static readonly Key[] SlotKeys =
    {
        Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4,
        Key.Digit5, Key.Digit6, Key.Digit7
    };

    /// <summary>
    /// Set in Start and cleared in OnDestroy only by the same component, so SlotAt answers -1
    /// whenever no bar is live.
    /// </summary>
    static AbilityBar _instance;
    // What sits above the bar, bottom-up, with its bottom offset: each extra row of slots pushes
    // it up by one row's height.
    const float RowHeight = 70f;
    /// <summary>
    /// Matched by index to _above, which Start fills in this same order. Base offsets already
    /// include one row, and RefreshLayout adds (rows - 1) * RowHeight: with one row, the cast bar
    /// sits at 124 + 70 = 194.
    /// </summary>
    static readonly (string Name, float Bottom)[] Above =
    {
        ("ability-buffs", 98f + RowHeight), ("cast-bar", 124f + RowHeight),
        ("ability-refusal", 152f + RowHeight), ("interact-message", 184f + RowHeight),
        ("dialogue-root", 240f + RowHeight),
    };

    /// <summary>
    /// May hold null where a named element is missing; RefreshLayout skips those entries.
    /// </summary>
    readonly List<VisualElement> _above = new List<VisualElement>();
    /// <summary>
    /// Starts at -1 so the first RefreshLayout always applies the offsets above.
    /// </summary>
    int _rows = -1;
    VisualElement _bar, _cast, _castFill;
    Label _castName, _refusal, _buffs, _warning;
    /// <summary>
    /// These arrays run in parallel by slot index; _ids holds each slot's ability id, or null for
    /// an empty slot.
    /// </summary>
    readonly VisualElement[] _slots = new VisualElement[SlotCount];
    readonly Label[] _names = new Label[SlotCount];
    readonly VisualElement[] _sweeps = new VisualElement[SlotCount];
    readonly Label[] _timers = new Label[SlotCount];
    readonly string[] _ids = new string[SlotCount];
    /// <summary>
    /// The slot whose tooltip is showing, or -1 when it is hidden.
    /// </summary>
    int _tipSlot = -1;
    VisualElement _tip;
    Label _tipName, _tipKind, _tipEffect, _tipDescription;
    readonly StringBuilder _buffText = new StringBuilder();
    float _warningUntil;
    /// <summary>
    /// Null means the layout must be rebuilt on the next Update.
    /// </summary>
    string _layoutKey;
    /// <summary>
    /// Drag state: _pressSlot is the slot left-pressed and not yet released or dragged (-1
    /// otherwise), _pressAt is where that press began, and _dragFromSlot suppresses the click that
    /// follows a drag.
    /// </summary>
    int _pressSlot = -1;
    VisualElement _doc;
    Vector2 _pressAt;
    bool _dragFromSlot;

    /// <summary>Which slot the panel point is over, or -1.</summary>
    public static int SlotAt(Vector2 panelPosition)
    {
        if (_instance == null)
        {
            return -1;
        }
        for (int i = 0; i < SlotCount; i++)
        {
            // worldBound is in panel coordinates, matching panelPosition; the null check covers
            // calls made before Start has built the slots.
            if (_instance._slots[i] != null && _instance._slots[i].worldBound.Contains(panelPosition))
            {
                return i;
            }
        }
        return -1;
    }

    void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            // Disabling the component keeps Update from ever running on a server launch, where
            // none of the fields are set.
            enabled = false;
            return;
        }
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        _instance = this;
        _doc = root;
        HotbarLayout.Changed += OnLayoutChanged;
        _bar = root.Q<VisualElement>("ability-bar");
        _cast = root.Q<VisualElement>("cast-bar");
        _castFill = root.Q<VisualElement>("cast-bar-fill");
        _castName = root.Q<Label>("cast-bar-name");
        _refusal = root.Q<Label>("ability-refusal");
        _buffs = root.Q<Label>("ability-buffs");
        _warning = root.Q<Label>("combat-warning");
        _warning.text = "";
        Monster.OnClientWarning += ShowWarning;

        for (int slot = 0; slot < SlotCount; slot++)
        {
            // The for variable is shared across iterations, so each closure below needs its own
            // copy.
            int index = slot;
            VisualElement slotElement = new VisualElement { name = $"ability-{slot + 1}" };
            slotElement.AddToClassList("ability-slot");
            // The children ignore picking, so pointer events land on the slot element itself.
            VisualElement sweep = new VisualElement { pickingMode = PickingMode.Ignore };
            sweep.AddToClassList("ability-sweep");
            Label key = new Label(KeyLabels[slot]) { pickingMode = PickingMode.Ignore };
            key.AddToClassList("ability-key");
            Label name = new Label { pickingMode = PickingMode.Ignore };
            name.AddToClassList("ability-name");
            Label timer = new Label { pickingMode = PickingMode.Ignore };
            timer.AddToClassList("ability-timer");
            // Children draw in add order, so the sweep covers the name and the key and timer stay
            // on top.
            slotElement.Add(name);
            slotElement.Add(sweep);
            slotElement.Add(key);
            slotElement.Add(timer);
            // Click uses the ability; pressing and moving a little drags it somewhere else.
            // Right button clears the slot.
            slotElement.RegisterCallback<ClickEvent>(_ =>
                {
                    if (!_dragFromSlot)
                    {
                        Press(index);
                    }
                    _dragFromSlot = false;
                });
            slotElement.RegisterCallback<PointerDownEvent>(e =>
                {
                    // A right press clears the slot and stops the event, so it starts no drag.
                    if (e.button == (int)MouseButton.RightMouse)
                    {
                        HotbarLayout.Clear(index);
                        e.StopPropagation();
                        return;
                    }
                    if (e.button != (int)MouseButton.LeftMouse)
                    {
                        return;
                    }
                    _pressAt = e.position;
                    _pressSlot = index;
                    // A drag released elsewhere fires no click here, so the flag is reset on each
                    // new press too.
                    _dragFromSlot = false;
                });
            slotElement.RegisterCallback<PointerMoveEvent>(e =>
                {
                    // A drag starts only from the slot pressed here, when no drag is already
                    // running, the slot holds an ability and the pointer has moved more than 10
                    // panel units.
                    if (_pressSlot != index || AbilityDrag.Active || _ids[index] == null || ((Vector2)e.position - _pressAt).magnitude <= 10f)
                    {
                        return;
                    }
                    _dragFromSlot = true;
                    AbilityDrag.Begin(_doc, _ids[index], e.position, index);
                    // Clearing the press keeps later moves from starting the drag again.
                    _pressSlot = -1;
                });
            slotElement.RegisterCallback<PointerUpEvent>(_ => _pressSlot = -1);
            slotElement.RegisterCallback<PointerEnterEvent>(_ => ShowTooltip(index, true));
            slotElement.RegisterCallback<PointerLeaveEvent>(_ => ShowTooltip(index, false));
            _bar.Add(slotElement);
            _slots[slot] = slotElement;
            _names[slot] = name;
            _sweeps[slot] = sweep;
            _timers[slot] = timer;
        }
        BuildTooltip(root);
        // Keeps _above aligned by index with Above.
        foreach ((string name, _) in Above)
        {
            _above.Add(root.Q<VisualElement>(name));
        }
        // -autoabilitytip <slot>@<seconds>
        string[] args = System.Environment.GetCommandLineArgs();
        int tipArg = System.Array.IndexOf(args, "-autoabilitytip");
        if (tipArg >= 0 && tipArg + 1 < args.Length)
        {
            string[] parts = args[tipArg + 1].Split('@');
            if (parts.Length == 2 && int.TryParse(parts[0], out int tipSlot)
                && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float delay)
                && tipSlot >= 1 && tipSlot <= SlotCount)
            {
                _bar.schedule.Execute(() => ShowTooltip(tipSlot - 1, true)).StartingIn((long)(delay * 1000));
            }
        }
        // Stays hidden until Update finds the player in the world.
        _bar.style.display = DisplayStyle.None;
        _cast.style.display = DisplayStyle.None;
        _refusal.text = "";
    }

    void OnDestroy()
    {
        // The static events would otherwise keep calling into a destroyed component.
        Monster.OnClientWarning -= ShowWarning;
        HotbarLayout.Changed -= OnLayoutChanged;
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>The hotbar layout changed: it is rebuilt on the next update.</summary>
    void OnLayoutChanged()
    {
        // A null key never equals a built key, so the next RefreshLayout rebuilds.
        _layoutKey = null;
    }

    void ShowWarning(string text)
    {
        _warning.text = text;
        // Uses unscaled time, so a changed time scale does not stretch the 3 s, and each new
        // warning restarts the window.
        _warningUntil = Time.unscaledTime + 3f;
    }

    void Update()
    {
        // The warning is timed out here even when the bar itself is hidden.
        if (_warning != null && _warning.text.Length > 0 && Time.unscaledTime > _warningUntil)
        {
            _warning.text = "";
        }
        PlayerAbilities abilities = PlayerAbilities.Local;
        bool inWorld = CharacterScreen.InWorld && abilities != null;
        _bar.style.display = inWorld ? DisplayStyle.Flex : DisplayStyle.None;
        if (!inWorld)
        {
            _cast.style.display = DisplayStyle.None;
            return;
        }
        // The layout is refreshed before the keys are read, so a press uses this frame's slot ids.
        RefreshLayout(abilities);
        ReadKeys();

        for (int slot = 0; slot < SlotCount; slot++)
        {
            bool filled = AbilityCatalog.TryGet(_ids[slot], out AbilityCatalog.Ability ability);
            _slots[slot].EnableInClassList("ability-slot--empty", !filled);
            if (!filled)
            {
                _sweeps[slot].style.height = Length.Percent(0);
                _timers[slot].text = "";
                continue;
            }
            (float left, float total) = abilities.CooldownOf(ability);
            // The sweep height is the fraction of cooldown left: 3 s left of 12 gives 25%. A total
            // of zero gives 0, with no division.
            _sweeps[slot].style.height = Length.Percent(total > 0 ? Mathf.Clamp01(left / total) * 100f : 0);
            float recast = abilities.RecastLeft(ability);
            // Up to 0.05 s left shows nothing. Under 3 s shows one decimal (2.34 gives "2.3"), and
            // longer times round up (7.2 gives "8").
            _timers[slot].text = recast <= 0.05f ? "" : recast < 3 ? recast.ToString("0.0") : Mathf.CeilToInt(recast).ToString();
            _slots[slot].EnableInClassList("ability-slot--recast", recast > 0.05f);
            // Enemy-targeted abilities are marked unusable while no monster is aimed at, but a
            // press still goes through.
            bool noTarget = ability.Target == AbilityTarget.Enemy && TargetingClient.AimMonster == null;
            _slots[slot].EnableInClassList("ability-slot--unusable", noTarget);
            // A combo follow-up lights up while its opener was the last ability used.
            bool followsRight = ability.ComboFrom != null && ability.ComboFrom == abilities.ComboLast
                && Time.time < abilities.ComboUntil;
            _slots[slot].EnableInClassList("ability-slot--combo", followsRight);
        }

        // A zero CastLength counts as not casting, which keeps the division below safe from zero.
        bool casting = abilities.IsCasting && abilities.CastLength > 0;
        _cast.style.display = casting ? DisplayStyle.Flex : DisplayStyle.None;
        if (casting)
        {
            // With a 2 s cast started 0.5 s ago, t is 0.25, the fill is 25% and the text shows the
            // name and "1.5".
            float t = Mathf.Clamp01((Time.time - abilities.CastStartedAt) / abilities.CastLength);
            _castFill.style.width = Length.Percent(t * 100f);
            _castName.text = $"{abilities.CastingName}  {Mathf.Max(0f, abilities.CastLength * (1f - t)):0.0}";
        }

        _buffText.Clear();
        foreach (KeyValuePair<string, float> buff in abilities.Buffs)
        {
            // Each buff value is an expiry time on Time.time; expired entries are skipped, and 4.2
            // s left shows as "5s".
            float left = buff.Value - Time.time;
            if (left > 0)
            {
                _buffText.Append(_buffText.Length > 0 ? "   " : "").Append(buff.Key).Append(' ')
                         .Append(Mathf.CeilToInt(left)).Append('s');
            }
        }
        _buffs.text = _buffText.ToString();
        // The reason the last press was refused, shown briefly.
        bool fresh = Time.unscaledTime - abilities.LastRefusalAt < 1.6f;
        _refusal.text = fresh ? abilities.LastRefusal : "";
    }

    void ReadKeys()
    {
        Keyboard keyboard = Keyboard.current;
        // No hotkeys fire while chat is typing or one of these panels is open.
        if (keyboard == null || ChatBox.IsTyping || EscapeMenu.IsOpen || TalentPanel.IsOpen || QuestClient.IsOpen)
        {
            return;
        }
        if (keyboard.ctrlKey.isPressed || BagPanel.IsHoveringUsable)
        {
            return;
        }
        for (int slot = 0; slot < SlotCount; slot++)
        {
            // Several digits pressed in the same frame each fire, in slot order.
            if (keyboard[SlotKeys[slot]].wasPressedThisFrame)
            {
                Press(slot);
            }
        }
    }

    void Press(int slot)
    {
        // Pressing an empty slot, or pressing with no local player, does nothing.
        if (PlayerAbilities.Local == null || string.IsNullOrEmpty(_ids[slot]))
        {
            return;
        }
        PlayerAbilities.Local.Press(_ids[slot]);
        _slots[slot].AddToClassList("ability-slot--pressed");
        // The pressed class flashes for 120 ms as feedback.
        _slots[slot].schedule.Execute(() => _slots[slot].RemoveFromClassList("ability-slot--pressed")).StartingIn(120);
    }

    /// <summary>Refills the slots when the talents or the character change, and shows only the rows in use.</summary>
    void RefreshLayout(PlayerAbilities abilities)
    {
        // Talents stay null when there is no PlayerProgress or its client state has not arrived,
        // which gives the "basics" key.
        int[] talents = abilities.TryGetComponent(out PlayerProgress progress) && progress.HasClientState
            ? progress.ClientTalents : null;
        // A change in either the talents or the character triggers a rebuild. Talents {1, 3} on
        // a character named "Hero" give "1,3|Hero"; with no client state yet, the key is
        // "basics|Hero". Every player object has the same name, so the character's is used.
        string character = abilities.TryGetComponent(out PlayerIdentity identity) ? identity.DisplayName : "?";
        string key = (talents != null ? string.Join(",", talents) : "basics") + "|" + character;
        if (key == _layoutKey)
        {
            return;
        }
        _layoutKey = key;
        HotbarLayout.Sync(character, Talents.KnownAbilities(talents));
        // If Sync raises HotbarLayout.Changed, OnLayoutChanged nulls the key; setting it again
        // afterwards keeps that from forcing another rebuild next frame.
        _layoutKey = key;
        for (int slot = 0; slot < SlotCount; slot++)
        {
            // Slot ids come only from HotbarLayout, and a slot whose id is not in the catalog gets
            // an empty name.
            string have = HotbarLayout.At(slot);
            _ids[slot] = have;
            _names[slot].text = have != null && AbilityCatalog.TryGet(have, out AbilityCatalog.Ability ability)
                ? ability.Name : "";
        }
        int rows = 1;
        // Slots from index RowSize on make up the second row, shown only when more than one row is
        // in use.
        for (int slot = RowSize; slot < SlotCount; slot++)
        {
            _slots[slot].style.display = rows > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // Offsets are rewritten only when the row count changes; with two rows, the cast bar would
        // move to 194 + 70 = 264.
        if (rows != _rows)
        {
            _rows = rows;
            for (int i = 0; i < _above.Count; i++)
            {
                if (_above[i] != null)
                {
                    _above[i].style.bottom = Above[i].Bottom + (rows - 1) * RowHeight;
                }
            }
        }
    }

    void BuildTooltip(VisualElement doc)
    {
        // Ignoring picking keeps the tooltip from taking the pointer and firing leave events on
        // the slot under it.
        _tip = new VisualElement { name = "ability-tooltip", pickingMode = PickingMode.Ignore };
        _tip.AddToClassList("item-tooltip");
        _tip.AddToClassList("ability-tooltip");
        _tipName = new Label { pickingMode = PickingMode.Ignore };
        _tipName.AddToClassList("item-tooltip-name");
        _tipKind = new Label { pickingMode = PickingMode.Ignore };
        _tipKind.AddToClassList("item-tooltip-kind");
        _tipEffect = new Label { pickingMode = PickingMode.Ignore };
        _tipEffect.AddToClassList("item-tooltip-effect");
        _tipDescription = new Label { pickingMode = PickingMode.Ignore };
        _tipDescription.AddToClassList("item-tooltip-description");
        _tip.Add(_tipName);
        _tip.Add(_tipKind);
        _tip.Add(_tipEffect);
        _tip.Add(_tipDescription);
        _tip.style.display = DisplayStyle.None;
        // Added to the document root rather than the bar, and hidden until a slot is hovered.
        doc.Add(_tip);
    }

    void ShowTooltip(int slot, bool show)
    {
        // Leaving a slot always hides the tooltip. Entering an empty slot hides it only if that
        // slot owned it.
        if (!show || !AbilityCatalog.TryGet(_ids[slot], out AbilityCatalog.Ability ability))
        {
            if (_tipSlot == slot || !show)
            {
                _tip.style.display = DisplayStyle.None;
                _tipSlot = -1;
            }
            return;
        }
        _tipSlot = slot;
        _tipName.text = ability.Name;
        _tipKind.text = Describe(ability);
        _tipEffect.text = Effects(ability);
        // The effect line is hidden when Effects finds nothing to list.
        _tipEffect.style.display = _tipEffect.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        _tipDescription.text = ability.Description;
        _tip.style.display = DisplayStyle.Flex;
        _tip.BringToFront();
        Rect slotBounds = _slots[slot].worldBound;
        _tip.style.left = slotBounds.xMax;
        _tip.style.top = slotBounds.yMin - 10;
        // Shifting by -100% both ways puts the tooltip's bottom-right corner at the slot's right
        // edge, 10 units above its top.
        _tip.style.translate = new Translate(Length.Percent(-100), Length.Percent(-100));
    }

    static string Describe(AbilityCatalog.Ability a)
    {
        // Any kind other than Weaponskill or Spell reads as "Off the global cooldown". A range of 2.4
        // m or less reads "Melee".
        string kind = a.Kind == AbilityKind.Weaponskill ? "Weaponskill" : a.Kind == AbilityKind.Spell ? "Spell" : "Off the global cooldown";
        // A 1.5 s cast reads "1.5 s cast", and 2 s reads "2 s cast".
        string cast = a.CastSeconds > 0 ? $"{a.CastSeconds:0.#} s cast" : "Instant";
        string range = a.Target == AbilityTarget.Self ? a.HealRadius > 0 ? $"Around you, {a.HealRadius:0} m" : "Self"
                       : a.Range <= AbilityCatalog.MeleeRange ? "Melee" : $"{a.Range:0} m";
        // Tree abilities name their tree, found by its enum value in Trees.Names, and their rank;
        // abilities with no tree read "Everyone".
        string learned = a.Tree is Tree tree ? $" · {Trees.Names[(int)tree]} {a.Rank}" : " · Everyone";
        return $"{kind} · {cast} · {range}{learned}";
    }

    static string Effects(AbilityCatalog.Ability a)
    {
        var lines = new List<string>();
        if (a.Damage > 0)
        {
            // A combo follow-up whose opener is in the catalog also lists its combo damage after
            // the opener's name.
            lines.Add(a.ComboFrom != null && AbilityCatalog.TryGet(a.ComboFrom, out var first) ? $"{a.Damage} damage, {a.ComboDamage} after {first.Name}" : $"{a.Damage} damage");
        }
        if (a.Heal > 0)
        {
            lines.Add($"Heals {a.Heal}");
        }
        if (a.HealPerTick > 0)
        {
            lines.Add($"Heals {a.HealPerTick} every 2 s for {a.OverTimeSeconds:0} s");
        }
        if (a.StunSeconds > 0)
        {
            lines.Add($"Stuns for {a.StunSeconds:0.#} s (not bosses)");
        }
        if (a.Taunt)
        {
            lines.Add("Taunts: the target turns on you");
        }
        if (a.Hits > 1)
        {
            lines.Add($"Hits {a.Hits} times");
        }
        if (a.AreaRadius > 0)
        {
            lines.Add($"Also hits everything within {a.AreaRadius:0} m of the target");
        }
        if (a.DotDamage > 0)
        {
            lines.Add($"Then {a.DotDamage} damage every 2 s for {a.DotSeconds:0} s");
        }
        if (a.HealRadius > 0)
        {
            lines.Add($"Heals you and every friend within {a.HealRadius:0} m");
        }
        if (a.DamageBuffMultiplier > 1)
        {
            // A multiplier of 1.25 reads "25% more damage".
            lines.Add($"{(a.DamageBuffMultiplier - 1) * 100:0}% more damage for {a.BuffSeconds:0} s");
        }
        if (a.SpeedBuffMultiplier > 1)
        {
            lines.Add($"{(a.SpeedBuffMultiplier - 1) * 100:0}% faster for {a.BuffSeconds:0} s");
        }
        if (a.SlowSeconds > 0)
        {
            // A multiplier of 0.6 reads "Slows to 60% speed".
            lines.Add($"Slows to {a.SlowMultiplier * 100:0}% speed for {a.SlowSeconds:0} s");
        }
        if (a.BuffSeconds > 0 && a.DamageTakenMultiplier < 1)
        {
            // A multiplier of 0.7 reads "30% less damage taken". An ally-targeted ability notes
            // that it applies to the friendly target.
            lines.Add($"{(1 - a.DamageTakenMultiplier) * 100:0}% less damage taken for {a.BuffSeconds:0} s{(a.Target == AbilityTarget.Ally ? " (your friendly target)" : "")}");
        }
        if (a.ManaCost > 0)
        {
            lines.Add($"{a.ManaCost} mana");
        }
        if (a.RecastSeconds > 0)
        {
            lines.Add($"{a.RecastSeconds:0} s recast");
        }
        // Returns an empty string when no line applies, which ShowTooltip uses to hide the effect
        // label.
        return string.Join("\n", lines);
    }
}
