/*
 * Builds the client's talent window and the always-on HUD buttons, then drives both from Update
 * each frame. Opening the window copies the owner's server talents into a saved snapshot and a
 * working copy. Clicks change only the working copy: Add and Remove test a cloned trial through
 * Talents.IsValid before keeping it, and Rebuild redraws every column from the result. Learn sends
 * a copy to the server, and OnState replaces both arrays once different server state arrives.
 * Escape ownership is shared with other screens through static state.
 */
using System.Collections;
using System.Globalization;

using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

// The talent tree window. There are no classes: a character grows into whatever its owner does,
// spending "Talents" points across four trees, each with five tiers. The points spent are
// saved server side when you hit Learn, and taking points back out is only allowed while
// standing in the hamlet.
[RequireComponent(typeof(UIDocument))]
public class TalentPanel : MonoBehaviour
{
	VisualElement _doc;      // the UIDocument's root, where this panel and the HUD buttons live
	VisualElement _root;
	VisualElement _columns;
	VisualElement _tutorial; // first-look card: null until it has been shown once
	VisualElement _buttons;
	Label _points;
	Label _detail;
	Label _hint;
	Button _learn;
	Button _reset;
	Button _talentButton;
	Label _badge;

	int[] _pending;    // the player's points in their unsaved allocation
	int[] _learned;    // the server state, captured when the window opened or last arrived
	/// <summary>
	/// Comma-joined form of _learned, for example "0,2,1", compared as a string against _pending
	/// and against incoming server state.
	/// </summary>
	string _learnedKey;

	/// <summary>
	/// Frame number of the last Escape or other close of an open window. It starts at -1, which no
	/// Time.frameCount value matches.
	/// </summary>
	static int _closedFrame = -1;

	public static bool IsOpen { get; private set; }

	// True if the talents window owned this Escape keypress this frame: it is open, or it was just
	// closed by an Escape (which also happens in the same update that processes the key press). The
	// character screen needs to know, since it shares the Escape key.
	public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

	void Start()
	{
		// On a server launch the component disables itself, so Update never runs and no UI is
		// built.
		if (MeadowServer.IsServerLaunch)
		{
			enabled = false;
			return;
		}
		_doc = GetComponent<UIDocument>().rootVisualElement;
		BuildPanel();
		BuildButtons();
		// OnDestroy removes this handler again.
		PlayerProgress.OnOwnerStateChanged += OnState;

		// Smoke testing only: -autotalents <delay seconds> opens the window by itself.
		string[] args = System.Environment.GetCommandLineArgs();
		// Each flag reads the next argument. float.Parse uses the invariant culture, so "1.5"
		// means one and a half seconds whatever the machine locale is.
		int i = System.Array.IndexOf(args, "-autotalents");
		if (i >= 0 && i + 1 < args.Length)
			StartCoroutine(OpenLater(float.Parse(args[i + 1], CultureInfo.InvariantCulture)));
		int j = System.Array.IndexOf(args, "-autolearn");
		if (j >= 0 && j + 1 < args.Length)
			StartCoroutine(LearnLater(args[j + 1]));
	}

	void OnDestroy()
	{
		PlayerProgress.OnOwnerStateChanged -= OnState;
	}

	IEnumerator OpenLater(float seconds)
	{
		// Waits for the owner's progress state to arrive, because SetOpen refuses to open without
		// it.
		yield return new WaitUntil(() => Progress() != null && Progress().HasClientState);
		yield return new WaitForSecondsRealtime(seconds);
		SetOpen(true);
	}

	// Smoke testing only: -autolearn ids[@delay seconds] saves those node ids one rank each.
	IEnumerator LearnLater(string arg)
	{
		// "a,b@3" gives the ids "a,b" and a 3 second delay; with no "@" the delay is 2 seconds.
		string[] parts = arg.Split('@');
		yield return new WaitUntil(() => Progress() != null && Progress().HasClientState);
		yield return new WaitForSecondsRealtime(parts.Length > 1
			? float.Parse(parts[1], CultureInfo.InvariantCulture) : 2f);
		// Works on a clone so the server-side array is not touched. Each listed id adds one rank,
		// capped at MaxRank; unknown ids give index -1 and are skipped; repeated ids add one rank
		// per mention.
		int[] t = (int[])Progress().ClientTalents.Clone();
		foreach (string node in parts[0].Split(','))
		{
			int index = System.Array.FindIndex(Talents.All, x => x.Id == node);
			if (index >= 0) t[index] = Mathf.Min(Talents.All[index].MaxRank, t[index] + 1);
		}
		Debug.Log("[Progress] Test learn " + parts[0]);
		Progress().RequestSaveTalents(t);
	}

	/// <summary>
	/// Returns the first locally owned identity's progress, or null before any such player exists.
	/// Every caller checks for null or defaults the level to 1.
	/// </summary>
	static PlayerProgress Progress()
	{
		foreach (PlayerIdentity identity in PlayerIdentity.Active)
			if (identity != null && identity.IsOwner)
				return identity.GetComponent<PlayerProgress>();
		return null;
	}

	// ----- the panel -----

	void BuildPanel()
	{
		_root = new VisualElement { name = "talent-panel" };
		_root.AddToClassList("talent-panel");

		VisualElement header = new VisualElement();
		header.AddToClassList("talent-header");
		Label title = new Label("Talents");
		title.AddToClassList("talent-title");
		_points = new Label();
		_points.AddToClassList("talent-points");
		header.Add(title);
		header.Add(_points);
		VisualElement spacer = new VisualElement();
		// The spacer takes up the header's free space, separating the title and points from the
		// buttons.
		spacer.style.flexGrow = 1;
		header.Add(spacer);
		_learn = new Button(Learn) { text = "Learn" };
		_learn.AddToClassList("login-button");
		_learn.AddToClassList("login-button--primary");
		_learn.AddToClassList("talent-button");
		_reset = new Button(ResetAll) { text = "Re-weave all" };
		_reset.AddToClassList("login-button");
		_reset.AddToClassList("talent-button");
		// Undo drops unsaved edits by re-cloning the snapshot; cloning keeps later edits to
		// _pending from changing _learned.
		Button undo = new Button(() => { _pending = (int[])_learned.Clone(); Rebuild(); }) { text = "Undo" };
		undo.AddToClassList("login-button");
		undo.AddToClassList("talent-button");
		Button close = new Button(() => SetOpen(false)) { text = "Close (G)" };
		close.AddToClassList("login-button");
		close.AddToClassList("talent-button");
		header.Add(_learn);
		header.Add(undo);
		header.Add(_reset);
		header.Add(close);
		_root.Add(header);

		_columns = new VisualElement();
		_columns.AddToClassList("talent-columns");
		_root.Add(_columns);

		_detail = new Label("Click a talent to add a rank, right-click to take one off, then Learn.");
		_detail.AddToClassList("talent-detail");
		_root.Add(_detail);
		_hint = new Label();
		_hint.AddToClassList("talent-hint");
		_root.Add(_hint);

		// Starts hidden; SetOpen switches the display.
		_root.style.display = DisplayStyle.None;
		_doc.Add(_root);
	}

	// Always-on buttons for the talent window and the spell book.
	void BuildButtons()
	{
		// The container ignores picking so clicks in the gaps between buttons reach whatever lies
		// beneath. The badge ignores picking too, so clicks on it count for the talent button.
		_buttons = new VisualElement { name = "talent-buttons", pickingMode = PickingMode.Ignore };
		_buttons.AddToClassList("talent-hud-buttons");
		_talentButton = new Button(() => SetOpen(!IsOpen)) { text = "Talents  G" };
		_talentButton.AddToClassList("talent-hud-button");
		_badge = new Label { pickingMode = PickingMode.Ignore };
		_badge.AddToClassList("talent-hud-badge");
		_talentButton.Add(_badge);
		Button spells = new Button(() => SpellBook.Toggle()) { text = "Spells  K" };
		spells.AddToClassList("talent-hud-button");
		_buttons.Add(_talentButton);
		_buttons.Add(spells);
		_doc.Add(_buttons);
	}

	void Update()
	{
		PlayerProgress progress = Progress();
		// Outside the world, or with no local player, the HUD buttons hide and an open window
		// closes.
		bool inWorld = CharacterScreen.InWorld && progress != null;
		_buttons.style.display = inWorld ? DisplayStyle.Flex : DisplayStyle.None;
		if (!inWorld)
		{
			if (IsOpen) SetOpen(false);
			return;
		}
		// Talents unlock at level 2: below that the button is hidden and G is ignored.
		bool unlocked = progress.Level >= 2;
		_talentButton.style.display = unlocked ? DisplayStyle.Flex : DisplayStyle.None;
		// The little badge announces that there are points waiting.
		int spare = progress.HasClientState ? progress.ClientPointsLeft : 0;
		_badge.text = spare > 0 ? spare.ToString() : "";
		_badge.style.display = spare > 0 ? DisplayStyle.Flex : DisplayStyle.None;
		_talentButton.EnableInClassList("talent-hud-button--glow", spare > 0);

		Keyboard keyboard = Keyboard.current;
		// Keys are ignored while chat has focus, so typing a "g" does not toggle the window.
		if (keyboard != null && !ChatBox.IsTyping)
		{
			// G is checked first; if G and Escape land in the same frame, only the toggle happens.
			if (keyboard.gKey.wasPressedThisFrame && unlocked)
				SetOpen(!IsOpen);
			else if (IsOpen && keyboard.escapeKey.wasPressedThisFrame)
				SetOpen(false);
		}
		// The re-weave button is re-checked every frame while open, because the player can walk in
		// or out of the hamlet.
		if (IsOpen) _reset.SetEnabled(InHamlet());
	}

	// Taking points back out (a re-weave) is only ever allowed here.
	static bool InHamlet()
	{
		// The hamlet is any point outside every dungeon and interior within 30 units of the
		// origin, measured on x and z only. For example, (20, 50, 20) is about 28.3 units away and
		// counts, whatever its height.
		foreach (PlayerIdentity identity in PlayerIdentity.Active)
			if (identity != null && identity.IsOwner)
				return !DungeonCatalog.TryGetAt(identity.transform.position, out _)
					&& !InteriorCatalog.TryGetAt(identity.transform.position, out _)
					&& new Vector2(identity.transform.position.x, identity.transform.position.z).magnitude <= 30f;
		return false;
	}

	void SetOpen(bool open)
	{
		PlayerProgress progress = Progress();
		// Opening needs server state and silently does nothing without it; closing always goes
		// through.
		if (open && (progress == null || !progress.HasClientState)) return;
		// The frame is recorded only when an open window actually closes, so OwnsEscapeThisFrame
		// stays true for the rest of that frame.
		if (!open && IsOpen) _closedFrame = Time.frameCount;
		IsOpen = open;
		_root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
		if (!open) return;
		_root.BringToFront();
		// Each opening takes a fresh snapshot, discarding unsaved edits from an earlier opening.
		_learned = (int[])progress.ClientTalents.Clone();
		_learnedKey = string.Join(",", _learned);
		_pending = (int[])_learned.Clone();
		Rebuild();
		MaybeTutorial(progress);
	}

	void OnState(PlayerProgress progress)
	{
		// Updates are ignored while closed, because the next SetOpen reads the latest state
		// anyway. An identical state keeps the pending edits; a different one, such as after a
		// successful Learn, replaces both arrays.
		if (!IsOpen || progress.ClientTalents == null) return;
		string key = string.Join(",", progress.ClientTalents);
		if (key == _learnedKey) return;
		_learned = (int[])progress.ClientTalents.Clone();
		_learnedKey = key;
		_pending = (int[])_learned.Clone();
		Rebuild();
	}

	// ----- building -----

	void Rebuild()
	{
		PlayerProgress progress = Progress();
		// The level defaults to 1 when there is no local player.
		int level = progress != null ? progress.Level : 1;
		int points = Talents.PointsAtLevel(level);
		int left = points - Talents.Spent(_pending);
		_points.text = $"{left} point{(left == 1 ? "" : "s")} to spend  ·  {Talents.Spent(_pending)} spent  ·  {Talents.TitleFor(_pending)}";

		// Learn is enabled only when the pending allocation differs from the saved one and passes
		// validation for the current level.
		bool changed = string.Join(",", _pending) != _learnedKey;
		_learn.SetEnabled(changed && Talents.IsValid(_pending, level, out _));
		_hint.text = InHamlet()
			? "You're in the hamlet: taking points back out is free here."
			: "New points can be spent anywhere. Taking points back out (a re-weave) is free in the hamlet.";

		// Every rebuild clears and re-creates all node elements, so their old callbacks go with
		// them.
		_columns.Clear();
		for (int tree = 0; tree < Talents.TreeCount; tree++)
			_columns.Add(Column((TalentTree)tree));
	}

	VisualElement Column(TalentTree tree)
	{
		VisualElement column = new VisualElement();
		column.AddToClassList("talent-column");
		column.AddToClassList($"talent-column--{tree.ToString().ToLowerInvariant()}");
		Label name = new Label(Talents.TreeNames[(int)tree]);
		name.AddToClassList("talent-tree-name");
		Label role = new Label($"{Talents.TreeRoles[(int)tree]}  ·  {Talents.SpentIn(_pending, tree, int.MaxValue)} points");
		role.AddToClassList("talent-tree-role");
		column.Add(name);
		column.Add(role);

		for (int tier = 1; tier <= Talents.Tiers; tier++)
		{
			// A locked tier's label shows the points it needs from TierNeeds[tier]; the last tier
			// is labelled Capstone once open.
			bool open = Talents.TierOpen(_pending, tree, tier);
			VisualElement tierRow = new VisualElement();
			tierRow.AddToClassList("talent-tier");
			tierRow.EnableInClassList("talent-tier--locked", !open);
			Label tierLabel = new Label(open
				? (tier == Talents.Tiers ? "Capstone" : $"Tier {tier}")
				: $"Tier {tier} · {Talents.TierNeeds[tier]} in {Talents.TreeNames[(int)tree]}");
			tierLabel.AddToClassList("talent-tier-label");
			tierRow.Add(tierLabel);

			VisualElement row = new VisualElement();
			row.AddToClassList("talent-nodes");
			// Every node is scanned for each tier, so a row lists its nodes in the order of
			// Talents.All.
			for (int i = 0; i < Talents.All.Length; i++)
			{
				Talents.Node node = Talents.All[i];
				if (node.Tree != tree || node.Tier != tier) continue;
				row.Add(NodeButton(i, open));
			}
			tierRow.Add(row);
			column.Add(tierRow);
		}
		return column;
	}

	VisualElement NodeButton(int index, bool tierOpen)
	{
		Talents.Node node = Talents.All[index];
		int rank = _pending[index];
		VisualElement button = new VisualElement();
		button.AddToClassList("talent-node");
		button.EnableInClassList("talent-node--ability", node.Ability != null);
		button.EnableInClassList("talent-node--capstone", node.Capstone);
		// The locked style applies only to unranked nodes, so ranks kept in a tier that has since
		// closed still show normally.
		button.EnableInClassList("talent-node--locked", !tierOpen && rank == 0);
		button.EnableInClassList("talent-node--learned", _learned[index] > 0);
		// Pending marks any difference from the saved rank, in either direction.
		button.EnableInClassList("talent-node--pending", rank != _learned[index]);
		button.EnableInClassList("talent-node--maxed", rank >= node.MaxRank);

		Label name = new Label(node.Name) { pickingMode = PickingMode.Ignore };
		name.AddToClassList("talent-node-name");
		Label ranks = new Label($"{rank}/{node.MaxRank}") { pickingMode = PickingMode.Ignore };
		ranks.AddToClassList("talent-node-rank");
		button.Add(name);
		button.Add(ranks);

		button.RegisterCallback<PointerEnterEvent>(_ => _detail.text = Describe(node));
		button.RegisterCallback<PointerDownEvent>(e =>
		{
			// Button 0 (left) adds a rank, button 1 (right) removes one, and other buttons do
			// nothing. Stopping propagation keeps the press from reaching parent elements.
			if (e.button == 0) Add(index);
			else if (e.button == 1) Remove(index);
			e.StopPropagation();
		});
		return button;
	}

	static string Describe(Talents.Node node)
	{
		// For example, a passive with MaxRank 3 reads "Passive, up to 3 ranks".
		string kind = node.Ability != null ? "Ability" : node.MaxRank > 1 ? $"Passive, up to {node.MaxRank} ranks" : "Passive";
		string text = $"{node.Name} ({Talents.TreeNames[(int)node.Tree]} · {kind}): {node.Blurb}";
		if (node.Ability != null && AbilityCatalog.TryGet(node.Ability, out AbilityCatalog.Ability ability))
			text += "  " + ability.Description;
		return text;
	}

	void Add(int index)
	{
		PlayerProgress progress = Progress();
		int level = progress != null ? progress.Level : 1;
		Talents.Node node = Talents.All[index];
		// Clicks on a maxed node are ignored. Otherwise a cloned trial is validated; on failure
		// the reason is shown and _pending stays unchanged.
		if (_pending[index] >= node.MaxRank) return;
		int[] trial = (int[])_pending.Clone();
		trial[index]++;
		if (!Talents.IsValid(trial, level, out string reason))
		{
			_detail.text = reason;
			return;
		}
		_pending = trial;
		Rebuild();
	}

	void Remove(int index)
	{
		if (_pending[index] <= 0) return;
		// Points you learned are only handed back in the hamlet; unsaved ones are always free.
		if (_pending[index] <= _learned[index] && !InHamlet())
		{
			_detail.text = "Taking learned points back out is free, but only in the hamlet.";
			return;
		}
		int[] trial = (int[])_pending.Clone();
		trial[index]--;
		PlayerProgress progress = Progress();
		// The validator's own reason is replaced by a fixed tier-order message.
		if (!Talents.IsValid(trial, progress != null ? progress.Level : 1, out string reason))
		{
			_detail.text = "Take points out of the higher tiers first.";
			return;
		}
		_pending = trial;
		Rebuild();
	}

	void ResetAll()
	{
		// Guards the click as well as the disabled button, since the player may have left the
		// hamlet since the last frame.
		if (!InHamlet()) return;
		// A fresh array is all zeros, one entry per node.
		_pending = new int[Talents.NodeCount];
		Rebuild();
		_detail.text = "Every point is back. Spend them how you like, then Learn.";
	}

	void Learn()
	{
		// _learned is not changed here; it updates when the server's new state reaches OnState.
		// With no local player nothing is sent.
		Progress()?.RequestSaveTalents((int[])_pending.Clone());
	}

	// ----- first look -----

	// Shown once per character: there are no classes, so the first time someone opens the talents
	// they are shown what the trees are for.
	void MaybeTutorial(PlayerProgress progress)
	{
		// The flag is keyed by display name, or "?" when there is no identity, so characters with
		// the same name share it.
		string key = "talents.tutorial." + (progress.TryGetComponent(out PlayerIdentity id) ? id.DisplayName : "?");
		// The flag is set before the card is built, so closing right away still counts as seen; if
		// PlayerPrefs throws, the tutorial is skipped.
		try
		{
			if (PlayerPrefs.GetInt(key, 0) == 1) return;
			PlayerPrefs.SetInt(key, 1);
		}
		catch { return; }

		// Removes any earlier card before building a new one.
		_tutorial?.RemoveFromHierarchy();
		_tutorial = new VisualElement();
		_tutorial.AddToClassList("talent-tutorial");
		Label heading = new Label("Your first talents");
		heading.AddToClassList("talent-tutorial-title");
		Label text = new Label("There are no classes in the meadow: you grow into whatever you like. "
			+ "Spend points in any of the four trees and mix them freely. Each tree opens deeper tiers "
			+ "as you put points in, and ends in a capstone.");
		text.AddToClassList("talent-tutorial-text");
		_tutorial.Add(heading);
		_tutorial.Add(text);

		VisualElement cards = new VisualElement();
		cards.AddToClassList("talent-tutorial-cards");
		for (int tree = 0; tree < Talents.TreeCount; tree++)
		{
			VisualElement card = new VisualElement();
			card.AddToClassList("talent-tutorial-card");
			card.AddToClassList($"talent-column--{((TalentTree)tree).ToString().ToLowerInvariant()}");
			Label name = new Label(Talents.TreeNames[tree]);
			name.AddToClassList("talent-tree-name");
			Label role = new Label(Talents.TreeRoles[tree]);
			role.AddToClassList("talent-tree-role");
			Label focus = new Label(Talents.TreeFocus[tree]);
			focus.AddToClassList("talent-tutorial-text");
			card.Add(name);
			card.Add(role);
			card.Add(focus);
			cards.Add(card);
		}
		_tutorial.Add(cards);
		heading = new Label("Abilities you learn go in your spell book (K): drag them onto your hotbar's "
			+ "7 slots. Your title follows where your points gather.");
		heading.AddToClassList("talent-tutorial-text");
		_tutorial.Add(heading);
		Button ok = new Button(() => _tutorial.RemoveFromHierarchy()) { text = "Got it" };
		ok.AddToClassList("login-button");
		ok.AddToClassList("login-button--primary");
		ok.AddToClassList("talent-tutorial-ok");
		_tutorial.Add(ok);
		// Added last to the panel, so it draws over the columns until "Got it" removes it.
		_root.Add(_tutorial);
	}
}
