/*
 * A client-only UI Toolkit window lists the items the player carries, filtered by tab and ordered
 * by a chosen sort, with a row for each worn gear slot above the list. Start registers one live
 * instance, builds the fixed skeleton once, and subscribes Refresh to the inventory and storage
 * change events. Refresh rebuilds the gear rows, the tab and sort buttons and the item rows from
 * scratch, but only while the window is open. Row callbacks track hover, show tooltips and start a
 * press-then-move drag, whose release is caught on the whole document and assigns the item to a
 * belt slot. Use, Equip and Unequip send network broadcasts instead of changing the inventory
 * locally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using FishNet;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The bag window (I): what you carry, sorted into tabs, with worn gear on top,
/// tooltips on hover, and usable items that drag (or hotkey) onto the belt.
/// Everything rides ClientInventory's Changed + RefreshIfOpen.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class BagPanel : MonoBehaviour
{
	/// <summary>
	/// Positions line up with TabNames, and Start clamps a saved int into this range before casting
	/// it.
	/// </summary>
	private enum Tab
	{
		All,
		Materials,
		Food,
		Gear,
		Keepsakes
	}

	/// <summary>
	/// Positions line up with SortNames, so the Count button reads "Most"; saved values are clamped
	/// the same way.
	/// </summary>
	private enum Sort
	{
		Kind,
		Name,
		Count
	}

	/// <summary>
	/// The order must match Tab, because RefreshTabs and the -autobagtab argument both turn a
	/// position in this array into a Tab by casting.
	/// </summary>
	private static readonly string[] TabNames = { "All", "Materials", "Food", "Gear", "Keepsakes" };
	private static readonly string[] SortNames = { "Kind", "Name", "Most" };

	public static bool IsOpen { get; private set; }

	/// A press has to travel this far before it is a drag: plain clicks — the
	/// row's own Use/Equip button among them — must never become one.
	private const float DragThreshold = 6f;

	/// The item under the pointer right now (set by its own row) — the target
	/// of a belt key press.
	private static string _hovered;
	/// Frame stamps: the assign chord and Escape each want exactly one owner.
	private static int _assignedFrame = -1;
	/// <summary>
	/// The frame on which the panel last closed; OwnsEscapeThisFrame stays true for that one frame.
	/// </summary>
	private static int _closedFrame = -1;

	/// <summary>
	/// The single live panel that the static entry points reach; it is null before Start, on a
	/// server launch and after this instance is destroyed.
	/// </summary>
	private static BagPanel _instance;

	/// <summary>
	/// The document root: the drag ghost is attached here and the drag's release is heard here.
	/// </summary>
	private VisualElement _doc;
	private VisualElement _root;
	private Label _summary;
	private VisualElement _gear;
	private VisualElement _tabs;
	private VisualElement _sorts;
	private ScrollView _list;
	private Label _empty;
	private VisualElement _tooltip;
	private Label _tipName;
	private Label _tipKind;
	private Label _tipEffect;
	private Label _tipDescription;
	private Label _tipExtra;

	private Tab _tab;
	private Sort _sort;

	// Belt drag: the item the gesture pressed (rows live as long as a Refresh,
	// so a name is the stable handle) and where the press began.
	private string _pressedItem;
	private Vector2 _pressedAt;
	/// <summary>
	/// Non-null only from the moment a press passes the threshold until EndDrag runs; its presence
	/// is what separates a drag from a plain press.
	/// </summary>
	private Label _dragGhost;

	/// <summary>
	/// Also true for the rest of a frame in which a belt key assigned an item, because Refresh
	/// clears _hovered during that assignment.
	/// </summary>
	public static bool IsHoveringUsable => IsOpen && (_hovered != null || _assignedFrame == Time.frameCount);
	/// <summary>
	/// Stays true for the frame the panel closed, so the Escape press that closed it is not reused
	/// elsewhere in that frame.
	/// </summary>
	public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

	/// The seam ClientInventory calls when a bag block arrives.
	public static void RefreshIfOpen()
	{
		// Does nothing without a live instance, and Refresh itself returns at once while the panel
		// is closed.
		if (_instance != null) _instance.Refresh();
	}

	public static void Open()
	{
		if (_instance != null) _instance.SetOpen(true);
	}

	private void Start()
	{
		// A server launch never sets _instance, so every static entry point does nothing there.
		if (MeadowServer.IsServerLaunch)
		{
			enabled = false;
			return;
		}
		_instance = this;
		_doc = GetComponent<UIDocument>().rootVisualElement;
		_root = _doc.Q<VisualElement>("bag-root");
		_tooltip = _doc.Q<VisualElement>("item-tooltip");
		_tipName = _doc.Q<Label>("item-tooltip-name");
		_tipKind = _doc.Q<Label>("item-tooltip-kind");
		_tipEffect = _doc.Q<Label>("item-tooltip-effect");
		_tipDescription = _doc.Q<Label>("item-tooltip-description");
		_tipExtra = new Label { name = "item-tooltip-extra" };
		_tipExtra.AddToClassList("item-tooltip-extra");
		_tooltip.Add(_tipExtra);
		_tooltip.style.display = DisplayStyle.None;

		// An out-of-range stored int is clamped to the nearest tab, so a stored 9 gives Keepsakes.
		_tab = (Tab)Mathf.Clamp(PlayerPrefs.GetInt("bag.tab", 0), 0, TabNames.Length - 1);
		_sort = (Sort)Mathf.Clamp(PlayerPrefs.GetInt("bag.sort", 0), 0, SortNames.Length - 1);
		// Build needs _root and _doc to be found first, because it creates the containers and
		// labels that Refresh writes into.
		Build();

		_root.style.display = DisplayStyle.None;     // visibility lives in IsOpen
		// Subscribed once here and removed in OnDestroy; both events run the same full rebuild.
		ClientInventory.Changed += Refresh;
		ClientStorage.Changed += Refresh;
		string[] args = Environment.GetCommandLineArgs();
		int tab = Array.IndexOf(args, "-autobagtab");
		// The argument only takes effect when the next argument exactly matches a tab name. It
		// runs after the saved tab is loaded, so it overrides that tab without writing it back.
		if (tab >= 0 && tab + 1 < args.Length && Array.IndexOf(TabNames, args[tab + 1]) >= 0)
			_tab = (Tab)Array.IndexOf(TabNames, args[tab + 1]);
		if (Array.IndexOf(args, "-autobag") >= 0) StartCoroutine(OpenWhenInWorld());
		int equip = Array.IndexOf(args, "-autoequip");
		// Needs an item id and then a delay in invariant-culture float form, as in an id followed
		// by 2.5; if the delay does not parse, no coroutine starts.
		if (equip >= 0 && equip + 2 < args.Length
			&& float.TryParse(args[equip + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float delay))
			StartCoroutine(EquipLater(args[equip + 1], delay));
		int use = Array.IndexOf(args, "-autouse");
		if (use >= 0 && use + 2 < args.Length
			&& float.TryParse(args[use + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float useDelay))
			StartCoroutine(UseLater(args[use + 1], useDelay));
	}

	private IEnumerator EquipLater(string itemId, float seconds)
	{
		// Equip sends nothing until the network client has started, so the world wait comes first.
		yield return new WaitUntil(() => CharacterScreen.InWorld);
		// Uses realtime seconds, so Time.timeScale does not stretch the delay.
		yield return new WaitForSecondsRealtime(seconds);
		Debug.Log("[Inventory] Test equip " + itemId);
		Equip(itemId);
	}

	private IEnumerator UseLater(string itemId, float seconds)
	{
		yield return new WaitUntil(() => CharacterScreen.InWorld);
		yield return new WaitForSecondsRealtime(seconds);
		Debug.Log("[Inventory] Test use " + itemId);
		Use(itemId);
	}

	private IEnumerator OpenWhenInWorld()
	{
		yield return new WaitUntil(() => CharacterScreen.InWorld);
		SetOpen(true);
		string[] args = Environment.GetCommandLineArgs();
		int i = Array.IndexOf(args, "-autotooltip");
		if (i >= 0 && i + 1 < args.Length)
		{
			yield return new WaitForSecondsRealtime(1f);
			// Places the tooltip as if the pointer sat 160 units below the panel's top-left
			// corner; MoveTooltip then adds its own offsets.
			Vector2 at = _root.worldBound.position + new Vector2(0, 160);
			ShowTooltip(args[i + 1], at);
		}
	}

	private void OnDestroy()
	{
		// Clears the flag so that other panels stop deferring to a destroyed bag.
		IsOpen = false;
		ClientInventory.Changed -= Refresh;
		ClientStorage.Changed -= Refresh;
		// Only the registered instance clears the handle, so destroying a second copy leaves the
		// live panel reachable.
		if (_instance == this) _instance = null;
	}

	// ---- building ---------------------------------------------------------

	private void Build()
	{
		// Build runs once, from Start; clearing first leaves only the elements created below.
		_root.Clear();
		_root.RemoveFromClassList("login-panel");   // its scrim fullscreen-blocks clicks
		_root.RemoveFromClassList("side-panel");    // a 12rem column is not a window
		_root.AddToClassList("bag-panel");          // watercolor cards from the stylesheet

		// Header: title, summary, the close button.
		var header = new VisualElement();
		header.AddToClassList("talent-header");
		var title = new Label("Bag");
		title.AddToClassList("talent-title");
		_summary = new Label();
		_summary.AddToClassList("talent-points");
		header.Add(title);
		header.Add(_summary);
		var sp = new VisualElement();
		sp.style.flexGrow = 1;
		header.Add(sp);
		// Closing goes through SetOpen, which also stamps _closedFrame, hides the tooltip and ends
		// any drag.
		var close = new Button(() => SetOpen(false)) { text = "Close (I)" };
		close.AddToClassList("login-button");
		close.AddToClassList("talent-button");
		header.Add(close);
		_root.Add(header);

		var wearingHead = new Label("WORN");
		wearingHead.AddToClassList("prof-group");
		_root.Add(wearingHead);
		_gear = new VisualElement();
		_root.Add(_gear);

		_tabs = new VisualElement();
		_tabs.AddToClassList("bag-tabs");
		_root.Add(_tabs);
		_sorts = new VisualElement();
		_sorts.AddToClassList("bag-sorts");
		_root.Add(_sorts);

		_list = new ScrollView();
		_list.AddToClassList("bag-list");
		_root.Add(_list);
		_empty = new Label("Nothing here yet. Gather flowers, ore and logs with R.");
		_empty.AddToClassList("prof-empty");
		_root.Add(_empty);

		var hint = new Label("Drag food or a potion onto your belt (Ctrl+1-4), or hover it and press 1-4.");
		hint.AddToClassList("prof-entry-sub");
		hint.AddToClassList("bag-hint");
		_root.Add(hint);

		// Moves ride the panel; the release is caught on the whole document,
		// so a drop over the belt outside this window still ends the drag.
		_root.RegisterCallback<PointerMoveEvent>(OnPointerMove);
		// With TrickleDown on the document root, this handler gets the release before any element
		// under the pointer does; OnPointerUp then stops propagation if a drag was in progress.
		_doc.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
	}

	// ---- lifecycle --------------------------------------------------------

	private void Update()
	{
		// Leaving the world forces the panel shut on every frame; SetOpen(false) returns at once
		// when it is already closed.
		if (!CharacterScreen.InWorld) { SetOpen(false); return; }
		var kb = Keyboard.current;
		// While chat is being typed or the escape menu is open, every key here is ignored,
		// including I.
		if (kb == null || ChatBox.IsTyping || EscapeMenu.IsOpen) return;

		// The belt accelerator: over a usable row, a slot's key assigns it.
		if (IsHoveringUsable)
			for (int slot = 0; slot < QuickSlots.SlotCount; slot++)
				if (kb[QuickSlots.KeyFor(slot)].wasPressedThisFrame)
				{
					QuickSlots.Assign(slot, _hovered);
					// Stamping the frame keeps IsHoveringUsable true for the rest of this frame
					// after Refresh clears _hovered, so other readers still see the key as taken.
					_assignedFrame = Time.frameCount;
					Refresh();
				}

		if (kb.iKey.wasPressedThisFrame) SetOpen(!IsOpen);
		else if (IsOpen && kb.escapeKey.wasPressedThisFrame && !StoragePanel.IsOpen) SetOpen(false);
	}

	private void SetOpen(bool open)
	{
		// A call with the current state does nothing, which is what lets Update call
		// SetOpen(false) on every frame outside the world.
		if (open == IsOpen) return;
		if (!open)
		{
			// Escape CONSUMES the keypress (_closedFrame): left to bubble, the
			// same keydown would open the escape menu this very frame.
			_closedFrame = Time.frameCount;
			_hovered = null;
			_tooltip.style.display = DisplayStyle.None;
			EndDrag();
		}
		IsOpen = open;
		_root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
		// Raising the root and then the tooltip keeps the tooltip drawn above the panel.
		if (open) { _root.BringToFront(); _tooltip.BringToFront(); }
		// Must come after IsOpen is set, because Refresh returns at once while the panel is
		// closed; opening is what fills the rows.
		Refresh();
	}

	// ---- tooltips ---------------------------------------------------------

	private void ShowTooltip(string itemId, Vector2 pointer)
	{
		// An unknown id shows nothing and leaves any earlier tooltip as it was.
		if (!ItemCatalog.TryGet(itemId, out var item)) return;
		_tipName.text = item.Name;
		// Gear shows its kind and slot joined by a middle dot; other items show only the kind
		// label.
		_tipKind.text = item.IsGear ? $"{ItemCatalog.KindLabel(item.Kind)} · {item.Slot}" : ItemCatalog.KindLabel(item.Kind);
		string effect = ItemCatalog.EffectLine(itemId);
		_tipEffect.text = effect;
		// An empty effect line is hidden so it does not leave a blank gap.
		_tipEffect.style.display = string.IsNullOrEmpty(effect) ? DisplayStyle.None : DisplayStyle.Flex;
		_tipDescription.text = item.Description;
		_tipExtra.text = ExtraLine(item);
		_tipExtra.style.display = string.IsNullOrEmpty(_tipExtra.text) ? DisplayStyle.None : DisplayStyle.Flex;
		_tooltip.EnableInClassList("item-tooltip--usable", item.IsUsable);
		_tooltip.style.display = DisplayStyle.Flex;
		_tooltip.BringToFront();
		MoveTooltip(pointer);
	}

	/// How many you carry, where it lands on the belt, what you gain or lose:
	/// the answers a bare "what is it" card leaves to chat.
	private static string ExtraLine(ItemCatalog.Item item)
	{
		var lines = new List<string>();
		int held = ClientInventory.Count(item.Id);
		int stored = ClientStorage.Count(item.Id);
		// For example, 3 carried and 5 stored give "You carry 3 · 5 in your chest"; the stored
		// count is added only once ClientStorage reports Known.
		string carried = held > 0 ? $"You carry {held}" : "None in your bag";
		if (ClientStorage.Known && stored > 0) carried += $" · {stored} in your chest";
		lines.Add(carried);

		int slot = QuickSlots.SlotOf(item.Id);
		// Slots are zero-based, so slot 0 prints as Ctrl+1.
		if (slot >= 0) lines.Add($"On your belt: Ctrl+{slot + 1}");

		if (item.IsGear)
		{
			// A missing entry for the slot reads as empty. If this item is the one worn, or the
			// worn id is not in the catalog, no comparison line is added.
			if (!ClientInventory.Equipped.TryGetValue(item.Slot, out string worn))
				lines.Add("Your " + item.Slot.ToString().ToLowerInvariant() + " slot is empty.");
			else if (worn != item.Id && ItemCatalog.TryGet(worn, out var current))
				lines.Add($"Wearing now: {current.Name} ({current.Stats.Describe()})");
		}
		if (item.Kind == ItemKind.KeyItem)
			lines.Add("A story item: it stays in your bag.");
		// The carried line is always present, so the result is never empty and the extra label
		// always shows.
		return string.Join("\n", lines);
	}

	private void MoveTooltip(Vector2 pointer)
	{
		// Puts the card's corner 16 units left of the pointer and 12 units below it.
		_tooltip.style.left = pointer.x - 16f;
		_tooltip.style.top = pointer.y + 12f;
	}

	private void HideTooltip() { _tooltip.style.display = DisplayStyle.None; }

	// ---- dragging an item --------------------------------------------------
	// A usable row's press becomes a belt drag once it travels past the
	// threshold; releasing over a belt slot assigns the item there.

	private void OnPointerMove(PointerMoveEvent e)
	{
		if (_dragGhost != null)
		{
			// Once a ghost exists, a move only makes it follow the pointer, offset 50 units left
			// and 18 units up.
			_dragGhost.style.left = e.position.x - 50f;
			_dragGhost.style.top = e.position.y - 18f;
			return;
		}
		// Compares squared distances to avoid a square root. With a threshold of 6, a move of 4
		// right and 4 down (32 < 36) stays a press, while 5 and 5 (50) starts the drag.
		if (_pressedItem == null || ((Vector2)e.position - _pressedAt).sqrMagnitude < DragThreshold * DragThreshold) return;
		// If the item has left the catalog, the press stays recorded but never becomes a drag.
		if (!ItemCatalog.TryGet(_pressedItem, out var item)) return;
		HideTooltip();                              // the tooltip under a ghost answered nothing
		// Ignore picking stops the ghost, which sits under the pointer, from taking the move and
		// release events.
		_dragGhost = new Label(item.Name) { pickingMode = PickingMode.Ignore };
		_dragGhost.AddToClassList("ability-drag");   // the verb's card, iridescent
		_doc.Add(_dragGhost);
		_dragGhost.style.left = e.position.x - 50f;
		_dragGhost.style.top = e.position.y - 18f;
	}

	private void OnPointerUp(PointerUpEvent e)
	{
		if (_dragGhost != null)
		{
			// SlotAt gives a negative value when the release is off the belt, and then nothing is
			// assigned.
			int slot = QuickSlots.SlotAt(e.position);
			if (slot >= 0) { QuickSlots.Assign(slot, _pressedItem); Refresh(); }
			e.StopPropagation();                     // one gesture, one owner
		}
		// Runs on every release, so a press that never became a drag is forgotten here too.
		EndDrag();
	}

	private void EndDrag()
	{
		_pressedItem = null;
		_dragGhost?.RemoveFromHierarchy();
		_dragGhost = null;
	}

	// ---- what sits in the bag --------------------------------------------

	private static void Use(string itemId)
	{
		var nm = InstanceFinder.NetworkManager;
		// Sends only when a network manager exists and its client has started; otherwise the
		// request is dropped without notice.
		if (nm != null && nm.ClientManager.Started) nm.ClientManager.Broadcast(new UseItemBroadcast { ItemId = itemId });
	}

	private static void Equip(string itemId)
	{
		var nm = InstanceFinder.NetworkManager;
		if (nm != null && nm.ClientManager.Started) nm.ClientManager.Broadcast(new EquipBroadcast { ItemId = itemId });
	}

	private static void Unequip(GearSlot slot)
	{
		var nm = InstanceFinder.NetworkManager;
		// The slot is sent over the wire as its integer value.
		if (nm != null && nm.ClientManager.Started) nm.ClientManager.Broadcast(new UnequipBroadcast { Slot = (int)slot });
	}

	/// <summary>
	/// Kinds that match no tab case still appear under All, which is the default.
	/// </summary>
	private static bool InTab(ItemCatalog.Item item, Tab tab)
	{
		switch (tab)
		{
			case Tab.Materials: return item.Kind == ItemKind.Reagent || item.Kind == ItemKind.MonsterPart;
			case Tab.Food: return item.Kind == ItemKind.Consumable;
			case Tab.Gear: return item.IsGear;
			case Tab.Keepsakes: return item.Kind == ItemKind.Crafted || item.Kind == ItemKind.KeyItem;
			default: return true;
		}
	}

	// ---- rendering --------------------------------------------------------

	private void RefreshGear()
	{
		_gear.Clear();
		// Always shows these four slots in this fixed order, each with a row whether or not
		// something is worn there.
		foreach (GearSlot slot in new[] { GearSlot.Weapon, GearSlot.Head, GearSlot.Body, GearSlot.Trinket })
		{
			var row = new VisualElement();
			row.AddToClassList("bag-gear-row");
			var slotLabel = new Label(slot.ToString());
			slotLabel.AddToClassList("bag-gear-slot");
			row.Add(slotLabel);
			bool has = ClientInventory.Equipped.TryGetValue(slot, out string id);
			var worn = new Label(has ? ItemCatalog.DisplayName(id, 1) : "nothing");
			worn.AddToClassList("bag-gear-item");
			worn.EnableInClassList("bag-gear-item--empty", !has);
			row.Add(worn);
			if (has)
			{
				// Copies the values for the lambdas so each row keeps its own id and slot.
				string tipId = id;
				row.RegisterCallback<PointerEnterEvent>(e => ShowTooltip(tipId, e.position));
				row.RegisterCallback<PointerMoveEvent>(e => MoveTooltip(e.position));
				row.RegisterCallback<PointerLeaveEvent>(e => HideTooltip());
                GearSlot s = slot;
                var un = new Button(() => Unequip(s)) { text = "Unequip" };
                un.AddToClassList("login-button");
                un.AddToClassList("bag-small-button");
                row.Add(un);
            }
            _gear.Add(row);
        }
    }

	private void RefreshTabs()
	{
		_tabs.Clear();
        for (int i = 0; i < TabNames.Length; i++)
		{
			// Counts the catalog items in this tab that the player carries; two kinds of food give
			// the label "Food 2", and with none the label is bare.
			int n = 0;
			foreach (var item in ItemCatalog.All)
				if (InTab(item, (Tab)i) && ClientInventory.Count(item.Id) > 0) n++;
			Tab tab = (Tab)i;
			// Each button saves its choice to PlayerPrefs and rebuilds the panel; Refresh
			// recreates these buttons, so the highlighted state follows _tab.
			var push = new Button(() => { _tab = tab; PlayerPrefs.SetInt("bag.tab", (int)tab); Refresh(); })
			{
				text = n > 0 ? TabNames[i] + " " + n : TabNames[i]
			};
			push.AddToClassList("bag-tab");
			push.EnableInClassList("bag-tab--on", tab == _tab);
			_tabs.Add(push);
		}
		_sorts.Clear();
		var label = new Label("Sort");
		label.AddToClassList("bag-sort-label");
		_sorts.Add(label);
		for (int i = 0; i < SortNames.Length; i++)
		{
			Sort sort = (Sort)i;
			var push = new Button(() => { _sort = sort; PlayerPrefs.SetInt("bag.sort", (int)sort); Refresh(); })
			{
				text = SortNames[i]
			};
			push.AddToClassList("bag-sort");
			push.EnableInClassList("bag-sort--on", sort == _sort);
			_sorts.Add(push);
		}
	}

	private List<ItemCatalog.Item> Shown()
	{
		var shown = new List<ItemCatalog.Item>();
		foreach (var item in ItemCatalog.All)
			if (ClientInventory.Count(item.Id) > 0 && InTab(item, _tab)) shown.Add(item);
		shown.Sort((a, b) =>
		{
			// Count sorts in descending order by swapping a and b, Kind sorts by KindOrder, and
			// Name returns 0 here. Every tie then falls to a case-insensitive ordinal name
			// comparison, so two consumables under Kind are ordered by name.
			int order = _sort == Sort.Count
				? ClientInventory.Count(b.Id).CompareTo(ClientInventory.Count(a.Id))
				: _sort == Sort.Kind
					? KindOrder(a).CompareTo(KindOrder(b))
					: 0;                             // Name falls through to it below
			return order != 0 ? order : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
		});
		return shown;
	}

	/// <summary>
	/// Lower numbers list first under the Kind sort; any kind not named here, KeyItem among them,
	/// shares the last place.
	/// </summary>
	private static int KindOrder(ItemCatalog.Item item)
	{
		switch (item.Kind)
		{
			case ItemKind.Consumable: return 0;      // what you do something with first
			case ItemKind.Gear: return 1;
			case ItemKind.Reagent: return 2;
			case ItemKind.MonsterPart: return 3;
			case ItemKind.Crafted: return 4;
			default: return 5;
		}
	}

	private void Refresh()
	{
		if (!IsOpen) return;
		// Counts distinct entries and sums their quantities, so 3 of one item and 2 of another
		// give "5 items · 2 kinds".
		int kinds = 0, total = 0;
		foreach (var pair in ClientInventory.Items)
		{
			kinds++;
			total += pair.Value;
		}
		_summary.text = kinds == 0 ? "empty" : $"{total} item{(total == 1 ? "" : "s")} · {kinds} kind{(kinds == 1 ? "" : "s")}";
		RefreshGear();
		RefreshTabs();
		_list.Clear();
		// The rows are about to be replaced, so a pointer left over an old row no longer counts as
		// hovering.
		_hovered = null;
		// With the storage window open, rows offer Store instead of Equip or Use.
		bool storing = StoragePanel.IsOpen;
		foreach (var item in Shown())
		{
			int count = ClientInventory.Count(item.Id);
			var row = new VisualElement();
			row.AddToClassList("bag-row");
			string itemId = item.Id;                // lambdas must not capture the loop variable
			// Every row shows a tooltip on hover; usable rows add more handlers below for hover
			// tracking and pressing.
			row.RegisterCallback<PointerEnterEvent>(e => ShowTooltip(itemId, e.position));
			row.RegisterCallback<PointerMoveEvent>(e => MoveTooltip(e.position));
			row.RegisterCallback<PointerLeaveEvent>(e => HideTooltip());

			var name = new Label(count == 1 ? item.Name : item.PluralName) { pickingMode = PickingMode.Ignore };
			name.AddToClassList("bag-row-name");
			var kind = new Label(ItemCatalog.KindLabel(item.Kind)) { pickingMode = PickingMode.Ignore };
			kind.AddToClassList("bag-row-kind");
			var left = new VisualElement { pickingMode = PickingMode.Ignore };
			left.AddToClassList("bag-row-left");
			left.Add(name);
			left.Add(kind);
			row.Add(left);

			if (item.IsUsable)
			{
				// The whole row grabs for the belt; the press records the item,
				// the move stages the ghost, the belt keys still work on hover.
				row.AddToClassList("bag-row--usable");
				row.RegisterCallback<PointerEnterEvent>(e => _hovered = itemId);
				// Clears the hover only if it still points at this item, so a late leave event
				// does not wipe a newer hover.
				row.RegisterCallback<PointerLeaveEvent>(e => { if (_hovered == itemId) _hovered = null; });
				row.RegisterCallback<PointerDownEvent>(e =>
				{
					// Only the primary button records a press; the drag itself starts later, in
					// OnPointerMove.
					if (e.button == 0) { _pressedItem = itemId; _pressedAt = e.position; }
				});
				// Which belt slot this item already sits in, at a glance.
				int slot = QuickSlots.SlotOf(itemId);
				if (slot >= 0)
				{
					var badge = new Label($"Ctrl+{slot + 1}") { pickingMode = PickingMode.Ignore };
					badge.AddToClassList("bag-slot-badge");
					row.Add(badge);
				}
			}

			// Key items never get a Store button. With storage closed, gear gets Equip and other
			// usable items get Use, and no row gets both.
			if (storing && item.Kind != ItemKind.KeyItem)
			{
				// Shift is read at click time: held, it stores the whole carried count; otherwise
				// it stores one.
				var stow = new Button(() => StoragePanel.Store(itemId, StoragePanel.ShiftHeld ? ClientInventory.Count(itemId) : 1))
				{
					text = "Store"
				};
				stow.tooltip = "Click: one. Shift+click: all of them.";
				stow.AddToClassList("login-button");
				stow.AddToClassList("bag-small-button");
				row.Add(stow);
			}
			else if (item.IsGear)
			{
				var equip = new Button(() => Equip(itemId)) { text = "Equip" };
				equip.AddToClassList("login-button");
				equip.AddToClassList("bag-small-button");
				row.Add(equip);
			}
			else if (item.IsUsable)
			{
				var use = new Button(() => Use(itemId)) { text = "Use" };
				use.AddToClassList("login-button");
				use.AddToClassList("bag-small-button");
				row.Add(use);
			}

			var countLabel = new Label("×" + count) { pickingMode = PickingMode.Ignore };
			countLabel.AddToClassList("bag-row-count");
			row.Add(countLabel);
			_list.Add(row);
		}
		// Shows the empty message when no rows were added.
		_empty.style.display = _list.childCount == 0 ? DisplayStyle.Flex : DisplayStyle.None;
		// When the bag holds items but this tab shows none, the message names the tab, such as "No
		// food in your bag."; otherwise it falls back to the gathering hint.
		if (_list.childCount == 0 && _tab != Tab.All && ClientInventory.Items.Count > 0)
			_empty.text = "No " + TabNames[(int)_tab].ToLowerInvariant() + " in your bag.";
		else
			_empty.text = "Nothing here yet. Gather flowers, ore and logs with R.";
	}
}
