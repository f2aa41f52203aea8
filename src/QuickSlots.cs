/*
 * Keeps four item slots, each holding an item id, draws them as an on-screen bar, and sends a use
 * request to the server when Ctrl and a digit key 1–4 are pressed in the world. Update shows the
 * bar only while an owned, named character is in the world, and loads that character's slots from
 * PlayerPrefs whenever the name changes. Assign saves after every change. Refresh redraws names
 * and counts from ClientInventory, and it runs again each time the inventory changes. Other
 * classes reach the bar through static methods that act on the one live instance, and these do
 * nothing or return -1 before Start has run or on a server launch.
 */
using System.Collections;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Four one-press item slots at the bottom of the screen, WoW-style, with
/// which-key hints so players discover them without a manual. The player
/// picks the item they want carried into a slot from the bag; pressing the
/// slot key then uses it. What's in a slot is remembered per character on
/// this device.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class QuickSlots : MonoBehaviour
{
    public const int SlotCount = 4;
    /// <summary>
    /// Set in Start and cleared in OnDestroy; every static method goes through it, so on a server
    /// launch they all stay inert.
    /// </summary>
    private static QuickSlots _instance;
    private static readonly Key[] SlotKeys = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4 };
    /// <summary>
    /// Item id per slot, null when the slot is empty; Save writes them in this order.
    /// </summary>
    private readonly string[] _items = new string[SlotCount];
    private readonly Label[] _names = new Label[SlotCount];
    private readonly Label[] _counts = new Label[SlotCount];
    private readonly VisualElement[] _slots = new VisualElement[SlotCount];
    private VisualElement _bar, _help;
    /// <summary>
    /// Character whose slots are held in _items; it is null until the first Load, and Save writes
    /// nothing while it is null.
    /// </summary>
    private string _loadedFor;
    private bool _helpHidden;

    private void Start()
    {
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }
        _instance = this;
        var root = GetComponent<UIDocument>().rootVisualElement;
        _bar = root.Q<VisualElement>("quickslot-bar");
        _help = root.Q<VisualElement>("controls-help");
        for (var i = 0; i < SlotCount; i++)
        {
            _slots[i] = root.Q<VisualElement>($"quickslot-{i + 1}");
            _names[i] = _slots[i].Q<Label>(className: "quickslot-name");
            _counts[i] = _slots[i].Q<Label>(className: "quickslot-count");
        }
        _helpHidden = PlayerPrefs.GetInt("controls.hidden", 0) == 1;
        ClientInventory.Changed += Refresh;
        StartCoroutine(RunTestHooks());
    }

    /// <summary>Test-build hook (-autoquick SLOT KEY SECONDS): once ready,
    /// assigns KEY to SLOT, then fires the slot as if its key had been
    /// pressed.</summary>
    private IEnumerator RunTestHooks()
    {
        var args = System.Environment.GetCommandLineArgs();
        var i = System.Array.IndexOf(args, "-autoquick");
        // Expects the item id, then a 1-based slot, then seconds in invariant culture: "-autoquick
        // herbal_tea 2 5" assigns slot index 1 and uses it five real seconds later; a missing or
        // unparsable value ends the hook.
        if (i < 0 || i + 3 >= args.Length
            || !int.TryParse(args[i + 2], out var slot) || slot < 1 || slot > SlotCount
            || !float.TryParse(args[i + 3], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var at)) yield break;
        yield return new WaitUntil(() => CharacterScreen.InWorld && LocalCharacterName() != null);
        // One more frame lets Update call Load for this character, which would otherwise overwrite
        // the assignment made next.
        yield return null;
        Assign(slot - 1, args[i + 1]);
        yield return new WaitForSecondsRealtime(at);
        Debug.Log($"[QuickSlots] Test press {slot}");
        // Calls Use directly, so the Ctrl, chat and bag checks in Update don't apply.
        Use(slot - 1);
    }

    private void OnDestroy()
    {
        ClientInventory.Changed -= Refresh;
        if (_instance == this) _instance = null;
    }

    /// <summary>Puts an item in a slot, taking it out of any other.</summary>
    public static void Assign(int slot, string itemId)
    {
        if (_instance == null || slot < 0 || slot >= SlotCount) return;
        // Clearing matching ids first keeps an item in at most one slot; passing null as itemId
        // just empties the target slot.
        for (var i = 0; i < SlotCount; i++)
            if (_instance._items[i] == itemId) _instance._items[i] = null;
        _instance._items[slot] = itemId;
        _instance.Save();
        _instance.Refresh();
        Debug.Log($"[QuickSlots] Slot {slot + 1} = {itemId}");
    }

    /// <summary>
    /// No range check, so slot must be 0 to 3.
    /// </summary>
    public static Key KeyFor(int slot) => SlotKeys[slot];

    /// <summary>Which slot a screen position is over, or -1.</summary>
    public static int SlotAt(Vector2 position)
    {
        if (_instance == null) return -1;
        for (var i = 0; i < SlotCount; i++)
            if (_instance._slots[i] != null && _instance._slots[i].worldBound.Contains(position))
                return i;
        return -1;
    }

    public static int SlotOf(string itemId)
    {
        if (_instance == null) return -1;
        for (var i = 0; i < SlotCount; i++) if (_instance._items[i] == itemId) return i;
        return -1;
    }

    private void Update()
    {
        var inWorld = CharacterScreen.InWorld && LocalCharacterName() != null;
        _bar.style.display = inWorld ? DisplayStyle.Flex : DisplayStyle.None;
        _help.style.display = inWorld && !_helpHidden ? DisplayStyle.Flex : DisplayStyle.None;
        if (!inWorld) return;

        var name = LocalCharacterName();
        if (name != _loadedFor) Load(name);

        var keyboard = Keyboard.current;
        if (keyboard == null || ChatBox.IsTyping || EscapeMenu.IsOpen) return;
        if (keyboard.hKey.wasPressedThisFrame)
        {
            _helpHidden = !_helpHidden;
            PlayerPrefs.SetInt("controls.hidden", _helpHidden ? 1 : 0);
        }
        // While the bag reports hovering a usable item, no slot fires this frame.
        if (BagPanel.IsHoveringUsable) return;
        // Slots fire only with Ctrl held; a bare digit press does nothing here.
        if (!keyboard.ctrlKey.isPressed) return;
        for (var i = 0; i < SlotCount; i++)
            if (keyboard[SlotKeys[i]].wasPressedThisFrame) Use(i);
    }

    private void Use(int slot)
    {
        var item = _items[slot];
        var nm = InstanceFinder.NetworkManager;
        // Nothing is sent for an empty slot or before the client has started; the 150 ms pressed
        // style is added only after the broadcast goes out.
        if (string.IsNullOrEmpty(item) || nm == null || !nm.ClientManager.Started) return;
        nm.ClientManager.Broadcast(new UseItemBroadcast { ItemId = item });
        _slots[slot].AddToClassList("quickslot--pressed");
        _slots[slot].schedule.Execute(() => _slots[slot].RemoveFromClassList("quickslot--pressed"))
            .StartingIn(150);
    }

    private void Refresh()
    {
        for (var i = 0; i < SlotCount; i++)
        {
            var item = _items[i];
            var empty = string.IsNullOrEmpty(item);
            var count = empty ? 0 : ClientInventory.Count(item);
            _names[i].text = empty ? "" : ShortName(item);
            _counts[i].text = empty ? "" : $"×{count}";
            // A slot whose item has run out keeps its name and shows ×0, but it still gets the
            // empty style.
            _slots[i].EnableInClassList("quickslot--empty", empty || count == 0);
        }
    }

    private static string ShortName(string itemId)
    {
        return ItemCatalog.TryGet(itemId, out var item) ? item.Name : itemId;
    }

    private static string LocalCharacterName()
    {
        // Returns the first owned identity with a non-empty name; null keeps the bar hidden and
        // stops key handling.
        foreach (var identity in PlayerIdentity.Active)
            if (identity != null && identity.IsOwner && !string.IsNullOrEmpty(identity.DisplayName))
                return identity.DisplayName;
        return null;
    }

    private void Load(string character)
    {
        _loadedFor = character;
        // A missing key yields one empty part; positions past the saved list, and ids ItemCatalog
        // doesn't know, load as empty slots.
        var parts = PlayerPrefs.GetString("quickslots." + character, "").Split(',');
        for (var i = 0; i < SlotCount; i++)
            _items[i] = i < parts.Length && ItemCatalog.TryGet(parts[i], out _) ? parts[i] : null;
        Refresh();
    }

    private void Save()
    {
        if (_loadedFor != null)
            PlayerPrefs.SetString("quickslots." + _loadedFor, string.Join(",", _items));
    }
}
