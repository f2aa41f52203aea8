/*
 * Builds a UI Toolkit panel in Start that stays hidden until P toggles it; Escape or the Close
 * button hides it again. Opening it reloads the character's saved set of found item ids from
 * PlayerPrefs and then rebuilds both columns from scratch. Inventory changes and owner progress
 * events also trigger a full rebuild, but only while the panel is open. The left column groups
 * Professions.All under headers, and clicking a row selects that profession. The right column
 * shows the selected profession's gathering log and its recipes, and a recipe's button sends a
 * craft request to the server.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using FishNet;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// Everything a character knows how to do, in one place. Every profession levels
/// on its own. The left column lists the professions with their level and progress.
/// The right column shows the selected one's gathering log and recipes.
[RequireComponent(typeof(UIDocument))]
public class ProfessionsPanel : MonoBehaviour
{
    // Item ids this character has found, saved under a key per character name.
    readonly HashSet<string> _found = new HashSet<string>();

    /// Whether the panel is showing.
    public static bool IsOpen { get; private set; }

    /// The frame Escape closed this panel on.
    static int _closedFrame = -1;
    /// <summary>
    /// True while the panel is open and for the rest of the frame it closed on, whatever closed it,
    /// so Escape checks that run later in that frame can tell the key was already used here.
    /// </summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    VisualElement _root;
    VisualElement _list;
    VisualElement _detail;
    /// <summary>
    /// Index into Professions.All. It is set only from a row's loop index or from the clamped value
    /// in OpenLater, so Rebuild can index with it directly.
    /// </summary>
    int _selected;
    /// <summary>
    /// PlayerPrefs key for the current owner's found set, or null when no owned identity exists.
    /// LoadFound compares against it to skip reloading.
    /// </summary>
    string _foundKey;

    void Start()
    {
        // On a server launch the component disables itself before any UI exists, so Update never
        // runs and _root stays null.
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }

        var rootHost = GetComponent<UIDocument>().rootVisualElement;
        _root = new VisualElement { name = "prof-panel" };
        _root.AddToClassList("prof-panel");

        var header = new VisualElement();
        header.AddToClassList("prof-header");
        var title = new Label("Professions");
        title.AddToClassList("prof-title");
        var sub = new Label("Every profession levels on its own, just by doing it.");
        sub.AddToClassList("prof-sub");
        header.Add(title); header.Add(sub);
        var close = new Button(() => SetOpen(false)) { text = "Close (P)" };
        close.AddToClassList("login-button"); close.AddToClassList("prof-close");
        header.Add(close);
        _root.Add(header);

        var body = new VisualElement();
        body.AddToClassList("prof-body");
        _list = new ScrollView(); _list.AddToClassList("prof-list");
        _detail = new ScrollView(); _detail.AddToClassList("prof-detail");
        body.Add(_list); body.Add(_detail);
        _root.Add(body);

        _root.style.display = DisplayStyle.None;
        rootHost.Add(_root);

        // Both handlers are removed in OnDestroy, so the static events don't keep calling a
        // destroyed panel.
        ClientInventory.Changed += OnInventoryChanged;
        PlayerProgress.OnOwnerStateChanged += OnProgress;

        // Screenshot hook.
        var cmd = System.Environment.GetCommandLineArgs();
        // For example, "-autoprofessions 2@5" opens profession 2 five real-time seconds after
        // entering the world. Without "@" the delay is 3 seconds.
        int idx = System.Array.IndexOf(cmd, "-autoprofessions");
        if (idx >= 0 && idx + 1 < cmd.Length)
        {
            var a = cmd[idx + 1].Split('@');
            StartCoroutine(OpenLater(int.Parse(a[0]),
                a.Length > 1 ? float.Parse(a[1], CultureInfo.InvariantCulture) : 3f));
        }
    }

    IEnumerator OpenLater(int index, float seconds)
    {
        // Waits for an owned identity, so LoadFound has a character name to build its key from.
        yield return new WaitUntil(() => CharacterScreen.InWorld && Me() != null);
        yield return new WaitForSecondsRealtime(seconds);
        // Clamping keeps Rebuild in range; with ten professions, an index of 99 becomes 9.
        _selected = Mathf.Clamp(index, 0, Professions.All.Length - 1);
        SetOpen(true);
    }

    void OnDestroy()
    {
        ClientInventory.Changed -= OnInventoryChanged;
        PlayerProgress.OnOwnerStateChanged -= OnProgress;
    }

    void Update()
    {
        // Leaving the world force-closes the panel and skips all key handling.
        if (!CharacterScreen.InWorld) { if (IsOpen) SetOpen(false); return; }
        var kb = Keyboard.current;
        // While chat has focus, P and Escape are ignored, so typing a "p" doesn't toggle the
        // panel.
        if (kb == null || ChatBox.IsTyping) return;
        // The return means a frame with both P and Escape only toggles once.
        if (kb.pKey.wasPressedThisFrame) { SetOpen(!IsOpen); return; }
        if (IsOpen && kb.escapeKey.wasPressedThisFrame) SetOpen(false);
    }

    void SetOpen(bool open)
    {
        // Only an open-to-closed transition records the frame, so closing an already closed panel
        // doesn't extend the Escape claim.
        if (!open && IsOpen) _closedFrame = Time.frameCount;
        IsOpen = open;
        _root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // LoadFound runs before Rebuild so the log marks use the current character's set.
        if (open) { _root.BringToFront(); LoadFound(); Rebuild(); }
    }

    void OnProgress(PlayerProgress progress)
    {
        // Only repaints while the panel is open.
        if (IsOpen) Rebuild();
    }

    void OnInventoryChanged()
    {
        // Finding a drop is learning it.
        LoadFound();
        // HashSet.Add returns true only for a new id, and |= keeps changed true, so the save below
        // runs only when something new was found.
        bool changed = false;
        foreach (var kv in ClientInventory.Items)
            if (kv.Value > 0) changed |= _found.Add(kv.Key);
        // Saving needs a character key. The set is stored as one comma-joined string, and any
        // PlayerPrefs exception is swallowed so a failed save doesn't stop the repaint.
        if (changed && _foundKey != null)
        {
            try { PlayerPrefs.SetString(_foundKey, string.Join(",", _found)); }
            catch (System.Exception) { }
        }
        if (IsOpen) Rebuild();
    }

    void LoadFound()
    {
        var me = Me();
        // The key is built from the display name, so two characters with the same name share one
        // found set.
        string key = me != null ? "found." + me.DisplayName : null;
        // If the character hasn't changed, the set in memory is kept; a new character clears it
        // and reads its own key.
        if (key == _foundKey) return;
        _foundKey = key;
        _found.Clear();
        if (key == null) return;
        // Empty pieces are skipped, so a missing or empty stored string gives an empty set.
        foreach (var t in PlayerPrefs.GetString(key, "").Split(','))
            if (t.Length > 0) _found.Add(t);
    }

    static PlayerIdentity Me()
    {
        foreach (var id in PlayerIdentity.Active)
            if (id != null && id.IsOwner) return id;
        return null;
    }

    /// The owner's xp in a skill, looked up by the skill's name.
    static int XpOf(PlayerProgress progress, string skill)
    {
        if (progress == null) return 0;
        // The names and xp values are parallel arrays. Stopping at the shorter length avoids
        // indexing past either one, and a skill that isn't listed gives 0.
        for (int i = 0; i < progress.ClientSkills.Length && i < progress.ClientSkillXp.Length; i++)
            if (progress.ClientSkills[i] == skill) return progress.ClientSkillXp[i];
        return 0;
    }

    // ------------------------------------------------------------------ UI

    void Rebuild()
    {
        var me = Me();
        var progress = me != null ? me.GetComponent<PlayerProgress>() : null;

        _list.Clear();
        string group = null;
        for (int i = 0; i < Professions.All.Length; i++)
        {
            var prof = Professions.All[i];
            // A header is added whenever Group differs from the previous row's, so professions in
            // the same group must sit next to each other; a group split in two gets two headers.
            if (prof.Group != group)
            {
                group = prof.Group;
                var header = new Label(group.ToUpperInvariant());
                header.AddToClassList("prof-group");
                _list.Add(header);
            }
            // Copies the loop variable so each row's click lambda captures its own index.
            int index = i;
            int xp = XpOf(progress, prof.Skill);
            var row = new Button(() => { _selected = index; Rebuild(); }) { text = "" };
            row.AddToClassList("prof-row");
            row.EnableInClassList("prof-row--selected", i == _selected);
            row.EnableInClassList("prof-row--soon", prof.ComingSoon);

            var top = new VisualElement();
            top.AddToClassList("prof-row-top");
            var name = new Label(LifeSkills.Name(prof.Skill));
            name.AddToClassList("prof-row-name");
            var level = new Label(prof.ComingSoon ? "soon" : $"Lv {LifeSkills.LevelFor(xp)}");
            level.AddToClassList("prof-row-level");
            top.Add(name); top.Add(level);
            row.Add(top);

            var bar = new VisualElement();
            bar.AddToClassList("prof-bar");
            var fill = new VisualElement();
            fill.AddToClassList("prof-bar-fill");
            // progress within the current level
            fill.style.width = Length.Percent(xp % 100);
            bar.Add(fill);
            row.Add(bar);

            _list.Add(row);
        }

        // The detail column always follows _selected, so a row click repaints both columns.
        BuildDetail(Professions.All[_selected], XpOf(progress, Professions.All[_selected].Skill), me);
    }

    void BuildDetail(Professions.Profession prof, int xp, PlayerIdentity me)
    {
        _detail.Clear();

        var name = new Label(LifeSkills.Name(prof.Skill));
        name.AddToClassList("prof-detail-name");
        _detail.Add(name);
        var level = new Label(prof.ComingSoon
            ? "Coming soon"
            : $"Level {LifeSkills.LevelFor(xp)} · {xp % 100} / 100 XP to the next level");
        level.AddToClassList("prof-detail-level");
        _detail.Add(level);
        var blurb = new Label(prof.Blurb);
        blurb.AddToClassList("prof-detail-blurb");
        _detail.Add(blurb);

        if (prof.ComingSoon)
        {
            var soon = new Label("Nothing to do here yet; it's on its way.");
            soon.AddToClassList("prof-empty");
            _detail.Add(soon);
            return;
        }

        if (prof.Log != null)
        {
            var head = new Label("Gathering log");
            head.AddToClassList("prof-section");
            _detail.Add(head);
            foreach (var src in prof.Log)
            {
                // An item counts as found if it was saved earlier or is held right now, so a fresh
                // pickup shows even before it is saved.
                bool found = _found.Contains(src.ItemId) || ClientInventory.Count(src.ItemId) > 0;
                var entry = new VisualElement();
                entry.AddToClassList("prof-entry");
                var left = new VisualElement();
                left.AddToClassList("prof-entry-left");
                var nm = new Label(found ? src.Name : "???");
                nm.AddToClassList("prof-entry-name");
                var sub = new Label(found ? "Gives " + ItemCatalog.DisplayName(src.ItemId, 2).ToLowerInvariant() + " · " + src.Where
                                          : "Not found yet · " + src.Where);
                sub.AddToClassList("prof-entry-sub");
                left.Add(nm); left.Add(sub);
                entry.Add(left);
                var mark = new Label(found ? "Found" : "Not yet");
                mark.AddToClassList("prof-entry-mark");
                mark.EnableInClassList("prof-entry-mark--found", found);
                entry.Add(mark);
                _detail.Add(entry);
            }
        }

        if (prof.Crafts)
        {
            var head = new Label("Recipes");
            head.AddToClassList("prof-section");
            _detail.Add(head);
            // Lists only recipes whose skill matches this profession.
            foreach (var recipe in System.Linq.Enumerable.Where(RecipeCatalog.All,
                         r => RecipeCatalog.SkillOf(r) == prof.Skill))
            {
                // Only the right station for this recipe can make it.
                var station = NearStation(recipe.Station, me);
                // Every input must be held in at least its quantity; a recipe with no inputs
                // counts as affordable.
                bool affordable = System.Linq.Enumerable.All(recipe.Inputs, input => ClientInventory.Count(input.ItemId) >= input.Quantity);

                var entry = new VisualElement();
                entry.AddToClassList("prof-entry");
                var left = new VisualElement();
                left.AddToClassList("prof-entry-left");
                var nm = new Label(ItemCatalog.DisplayName(recipe.Output.ItemId, recipe.Output.Quantity));
                nm.AddToClassList("prof-entry-name");
                left.Add(nm);
                var needs = new VisualElement();
                needs.AddToClassList("prof-needs");
                foreach (var input in recipe.Inputs)
                {
                    int have = ClientInventory.Count(input.ItemId);
                    var chip = new Label($"{ItemCatalog.DisplayName(input.ItemId, input.Quantity)} {have}/{input.Quantity}");
                    chip.AddToClassList("prof-need");
                    chip.EnableInClassList("prof-need--ok", have >= input.Quantity);
                    needs.Add(chip);
                }
                left.Add(needs);
                entry.Add(left);
                // The station is captured when the panel is rebuilt. The button is disabled
                // without a nearby station or enough inputs, and in that case its label names the
                // station kind needed.
                var go = new Button(() => Craft(station, recipe)) {
                    text = station != null ? "Craft" : StationName(recipe.Station)
                };
                go.AddToClassList("login-button"); go.AddToClassList("prof-craft");
                go.SetEnabled(station != null && affordable);
                entry.Add(go);
                _detail.Add(entry);
            }
        }
    }

    /// <summary>
    /// Any kind other than anvil or cooking_pot is labelled as a crafting table.
    /// </summary>
    static string StationName(string station) => station == "anvil" ? "At an anvil"
        : station == "cooking_pot" ? "At a cooking pot" : "At a crafting table";

    /// The first standing station of the right kind inside reach, or null.
    static CraftingStation NearStation(string kind, PlayerIdentity me)
    {
        if (me == null) return null;
        foreach (var i in Interactable.All)
        {
            if (i is not CraftingStation s || s.Station != kind || !s.isActiveAndEnabled) continue;
            // Reach is the station's Range plus one unit of slack, and the first match in
            // Interactable.All order wins.
            if (Vector3.Distance(s.transform.position, me.transform.position) <= s.Range + 1f) return s;
        }
        return null;
    }

    /// Ask the server to run the recipe.
    void Craft(CraftingStation station, RecipeCatalog.Recipe recipe)
    {
        // Only the station and recipe ids are sent, over the reliable channel; any crafting result
        // comes from the server.
        if (station == null) return;
        InstanceFinder.ClientManager.Broadcast(
            new CraftBroadcast { StationId = station.Id, RecipeId = recipe.Id }, Channel.Reliable);
    }
}
