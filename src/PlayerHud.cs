/*
 * Drives the local player's HUD: health, stamina and mana bars, XP bar, name and colour swatch, a
 * location, clock and ping line, and a bag summary. Start looks up the named elements, hides the
 * HUD, seeds an empty bag and registers for inventory broadcasts and client connection changes.
 * Update refreshes the bars every frame through UpdateHealth, and every _refreshSeconds decides
 * visibility and fills in the XP bar and text lines. Inventory broadcasts pass through ShowBag
 * into ClientInventory before the bag label is built from it; OnDestroy undoes the subscriptions.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class PlayerHud : MonoBehaviour
{
    /// <summary>
    /// Measured in unscaled time, and only for the text lines; the bars update every frame.
    /// </summary>
    [Tooltip("How often the text refreshes, in seconds.")]
    [SerializeField] private float _refreshSeconds = 0.5f;

    private NetworkManager _networkManager;
    private VisualElement _root, _swatch;
    private Label _name, _info, _bag;
    private VisualElement _healthFill, _staminaBar, _staminaFill, _manaFill;
    private Label _healthText;
    private VisualElement _xpBar, _xpFill;
    private Label _xpText;
    /// <summary>
    /// Starts at 0, so the first Update refreshes at once.
    /// </summary>
    private float _nextRefresh;

    private void Start()
    {
        // Returning here leaves _networkManager null, which OnDestroy checks before unregistering.
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }
        _networkManager = InstanceFinder.NetworkManager;

        var root = GetComponent<UIDocument>().rootVisualElement;
        _root = root.Q<VisualElement>("hud-root");
        _swatch = root.Q<VisualElement>("hud-swatch");
        _name = root.Q<Label>("hud-name");
        _info = root.Q<Label>("hud-info");
        _bag = root.Q<Label>("hud-bag");
        _healthFill = root.Q<VisualElement>("hud-health-fill");
        _healthText = root.Q<Label>("hud-health-text");
        _staminaBar = root.Q<VisualElement>("hud-stamina");
        _staminaFill = root.Q<VisualElement>("hud-stamina-fill");
        _manaFill = root.Q<VisualElement>("hud-mana-fill");
        _xpBar = root.Q<VisualElement>("xp-bar");
        _xpFill = root.Q<VisualElement>("xp-bar-fill");
        _xpText = root.Q<Label>("xp-bar-text");
        PlayerDodge.OnOutOfStamina += FlashStamina;
        // Stays hidden until Update finds an owned player in the world.
        _root.style.display = DisplayStyle.None;
        // Empty arrays clear ClientInventory and hide the bag label.
        ShowBag(new string[0], new int[0]);

        _networkManager.ClientManager.RegisterBroadcast<InventoryBroadcast>(OnInventory);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
    }

    /// <summary>
    /// Full bar and "max level" when XpToNext is 0 or less or the level cap is reached, which also
    /// keeps the division from hitting zero; otherwise e.g. 150 of 600 gives a 25% fill.
    /// </summary>
    private void UpdateXp(PlayerIdentity me)
    {
        if (_xpBar == null || !me.TryGetComponent<PlayerProgress>(out var prog))
            return;
        bool maxed = prog.ClientXpToNext <= 0 || prog.Level >= Trees.MaxLevel;
        float fraction = maxed ? 1f : Mathf.Clamp01(prog.ClientXp / (float)prog.ClientXpToNext);
        _xpFill.style.width = Length.Percent(fraction * 100f);
        _xpText.text = maxed
            ? $"Level {prog.Level} · max level"
            : $"Level {prog.Level} · {prog.ClientXp:N0} / {prog.ClientXpToNext:N0} XP";
    }

    /// <summary>
    /// Uses the first owned identity that has Health; stamina and mana bars update only when those
    /// components are present.
    /// </summary>
    private void UpdateHealth()
    {
        foreach (var identity in PlayerIdentity.Active)
        {
            if (identity == null || !identity.IsOwner) continue;
            if (!identity.TryGetComponent<Health>(out var health)) continue;
            _healthFill.style.width = Length.Percent(health.Fraction * 100f);
            // Green above 30% health, red at or below it.
            _healthFill.style.unityBackgroundImageTintColor = health.Fraction > 0.3f
                ? new Color(0.59f, 1f, 0.47f)       // the heart-bar green
                : new Color(1f, 0.4f, 0.3f);
            _healthText.text = health.IsDead ? "Knocked out" : $"{health.Current} / {health.Max}";
            if (identity.TryGetComponent<Stamina>(out var stamina))
                _staminaFill.style.width = Length.Percent(stamina.Fraction * 100f);
            if (identity.TryGetComponent<Mana>(out var mana))
                _manaFill.style.width = Length.Percent(mana.Fraction * 100f);
            return;
        }
    }

    // Out of stamina: the bar flashes briefly.
    private void FlashStamina()
    {
        _staminaBar.AddToClassList("hud-stamina--empty");
        // The element's own scheduler removes the class after 250 ms.
        _staminaBar.schedule.Execute(() => _staminaBar.RemoveFromClassList("hud-stamina--empty")).StartingIn(250);
    }

    private void OnDestroy()
    {
        PlayerDodge.OnOutOfStamina -= FlashStamina;
        if (_networkManager == null) return;
        _networkManager.ClientManager.UnregisterBroadcast<InventoryBroadcast>(OnInventory);
        _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
    }

    private void OnInventory(InventoryBroadcast inventory, FishNet.Transporting.Channel channel)
    {
        ShowBag(inventory.ItemIds, inventory.Quantities, inventory.EquippedSlots, inventory.EquippedItems);
    }

    /// <summary>
    /// ClientInventory is set first and the label is read back from it; e.g. 3 apples and 1 sword
    /// give "Bag: 4 items", and a single item drops the plural "s".
    /// </summary>
    private void ShowBag(string[] ids, int[] quantities, int[] equippedSlots = null, string[] equippedItems = null)
    {
        ClientInventory.Set(ids, quantities, equippedSlots, equippedItems);

        int kinds = ClientInventory.Items.Count;
        int totalCount = 0;
        foreach (int q in ClientInventory.Items.Values) totalCount += q;
        _bag.text = kinds > 0 ? $"Bag: {totalCount} item{(totalCount == 1 ? "" : "s")} · I to open" : string.Empty;
        _bag.style.display = kinds > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        if (kinds > 0)
        {
            // The item list is logged only when the bag is not empty.
            var sb = new System.Text.StringBuilder();
            foreach (var entry in ClientInventory.Items)
                sb.Append(sb.Length > 0 ? ", " : "").Append(ItemCatalog.DisplayName(entry.Key, entry.Value)).Append(" ×").Append(entry.Value);
            Debug.Log($"[Inventory] {sb}");
        }
    }

    // A connection that is starting begins with an empty bag.
    private void OnClientConnectionState(FishNet.Transporting.ClientConnectionStateArgs args)
    {
        // Only the Starting state resets the bag; other connection states leave it as is.
        if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting)
            ShowBag(new string[0], new int[0]);
    }

    private void Update()
    {
        UpdateHealth();
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + _refreshSeconds;

        // The loop does not break, so the last owned identity in the list is used.
        PlayerIdentity me = null;
        foreach (var identity in PlayerIdentity.Active)
            if (identity != null && identity.IsOwner) me = identity;

        bool inWorld = CharacterScreen.InWorld && me != null;    // the roster stays up behind the title screen otherwise
        _root.style.display = inWorld ? DisplayStyle.Flex : DisplayStyle.None;
        // The XP bar is toggled on its own and may be absent, hence the null check.
        if (_xpBar != null) _xpBar.style.display = inWorld ? DisplayStyle.Flex : DisplayStyle.None;
        if (!inWorld) return;

        UpdateXp(me);
        _name.text = me.TryGetComponent<PlayerProgress>(out var prog)
            ? $"{me.DisplayName} · Lv {prog.Level} {prog.Title}"
            : me.DisplayName;
        _swatch.style.backgroundColor = CharacterOptions.ColorAt(me.ColorIndex);

        int players = PlayerIdentity.Active.Count;
        long ping = _networkManager.TimeManager.RoundTripTime;
        // An interior name wins, then a dungeon ("At home" when personal), otherwise the player
        // count.
        string where = InteriorCatalog.TryGetAt(me.transform.position, out var interior)
            ? interior.Name
            : DungeonCatalog.TryGetAt(me.transform.position, out var dungeon)
                ? dungeon.Personal ? "At home" : $"In the {dungeon.Name}"
                : $"{players} in the meadow";
        _info.text = $"{where} · {DayNightCycle.Clock} · {ping} ms";
    }
}
