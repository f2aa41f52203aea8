/*
 * Keeps a character's progression on the server and publishes it two ways. SyncVars carry the
 * title, level and weapon id to every observer. A TargetRpc gives only the owning client its exact
 * XP, XP to next level, talent ranks and life-skill XP. ServerLoad has to run first: AddXp,
 * AddSkillXp, SaveTalentsServerRpc and SendState all return early while the loaded record is null.
 * Gear, level and talent changes go through Apply, which folds talents and equipped gear into one
 * set of modifiers for the health, combat, movement and mana components. Clients change talents
 * only by asking through RequestSaveTalents; the server then checks the request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Progression for a character: XP-per-level, a talent tree, equipped-gear stat bonuses (applied
/// where they act) and a title. Server owns it; SyncVars replicate the title/level/weapon to
/// everyone, and the owner's detail (exact XP + talents) comes in a TargetRpc at login and after
/// each change.
/// </summary>
public class PlayerProgress : NetworkBehaviour
{
    public string Title => _title.Value;
    public int Level => _level.Value;
    public string WeaponItemId => _weapon.Value;
    /// <summary>The server's current talent ranks.</summary>
    public int[] ServerTalents => _talents;

    // ----- owner's view -----
    public int ClientXp { get; private set; }
    public int ClientXpToNext { get; private set; }
    public int[] ClientTalents { get; private set; }
    /// <summary>
    /// This is the points granted at the replicated Level minus the points spent in the owner's
    /// talent copy.
    /// </summary>
    public int ClientPointsLeft => Talents.PointsAtLevel(Level) - Talents.Spent(ClientTalents);
    /// <summary>
    /// It becomes true with the first StateTargetRpc, which never leaves ClientTalents null.
    /// </summary>
    public bool HasClientState => ClientTalents != null;
    /// <summary>
    /// The event is static, so it fires for every instance, and handlers get the instance whose
    /// state changed.
    /// </summary>
    public static event Action<PlayerProgress> OnOwnerStateChanged;

    [Tooltip("Seconds since last taking damage before you can change your talents.")]
    [SerializeField] private float _outOfCombatSeconds = 6f;

    [Tooltip("Taking points back out (a re-weave) is free, but only in the hamlet: this close to its middle.")]
    [SerializeField] private float _hamletRadius = 30f;

    // ----- replicated state -----
    public readonly SyncVar<string> _title = new SyncVar<string>("Wanderer");
    public readonly SyncVar<int> _level = new SyncVar<int>(1);
    public readonly SyncVar<string> _weapon = new SyncVar<string>(string.Empty);

    // ----- server state -----
    private ProgressionRecord _record;
    private int[] _talents;
    private string _characterId;
    private Dictionary<GearSlot, string> _equipment = new Dictionary<GearSlot, string>();

    [Server]
    public void SetEquipment(Dictionary<GearSlot, string> equipment)
    {
        // A null map becomes empty. Apply waits for a loaded record because it reads the record's
        // level.
        _equipment = equipment ?? new Dictionary<GearSlot, string>();
        if (_record != null) Apply();
    }

    [Server]
    public void ServerLoad(CharacterRecord character)
    {
        _characterId = character.Id;
        var store = ServerStorage.Progression;
        // Without a progression store, a fresh record starts with the class's starting points and
        // two empty arrays of Trees.Count each.
        _record = store != null
            ? store.Load(character.Id, character.ClassIndex)
            : new ProgressionRecord { Garlands = new[] { Trees.StartingPoints(character.ClassIndex), new int[Trees.Count], new int[Trees.Count] } };

        bool refund = false;
        if (!Talents.IsValid(_record.Talents, _record.Level, out _))
        {
            // Old save with garland weave (or corrupt talents): refund every point exactly once.
            refund = _record.Level > 1 && (_record.Talents != null || Trees.Spent(_record.ActivePoints ?? new int[0]) > 0);
            _talents = new int[Talents.NodeCount];
            ServerStorage.Progression?.SaveTalents(character.Id, _talents);
        }
        else
        {
            // The array is cloned so later edits to _talents never alter the record's array.
            _talents = (int[])_record.Talents.Clone();
        }

        if (refund) StartCoroutine(TellRefund());
        // Equipment from the inventory store replaces anything set earlier; if there is no store
        // or no result, the current map is kept.
        _equipment = ServerStorage.Inventory?.LoadEquipment(character.Id) ?? _equipment;
        Apply();
        SendState();
    }

    [Server]
    public void AddXp(int amount)
    {
        // Non-positive gains are ignored, and nothing is gained at max level.
        if (_record == null || amount <= 0 || _record.Level >= Trees.MaxLevel) return;
        _record.Xp += amount;
        int ups = 0;
        // One gain can cross several levels. For example, if XpToNext(1)=100 and XpToNext(2)=150,
        // then at level 1 with 40 XP a gain of 250 makes 290, then 190 at level 2, then 40 at
        // level 3, with ups=2.
        while (_record.Level < Trees.MaxLevel && _record.Xp >= Trees.XpToNext(_record.Level))
        {
            _record.Xp -= Trees.XpToNext(_record.Level);
            _record.Level++;
            ups++;
        }
        // At max level the leftover XP is cleared.
        if (_record.Level >= Trees.MaxLevel) _record.Xp = 0;
        ServerStorage.Progression?.SaveLevel(_characterId, _record.Level, _record.Xp);
        Apply();
        SendState();
        // The restore and the observer effect happen once, however many levels were gained, and
        // the chat line names only the final level.
        if (ups > 0)
        {
            // A level up tops everything up.
            if (TryGetComponent<Health>(out var hp)) hp.Restore();
            if (TryGetComponent<Mana>(out var mp)) mp.Restore();
            if (TryGetComponent<Stamina>(out var sp)) sp.Restore();
            LevelUpObserversRpc(_record.Level);
        }
        NotifyChat(ups > 0
            ? $"Level {_record.Level}! Fully restored, and a new talent point to spend (G). (+{amount} XP)"
            : $"+{amount} XP");
    }

    private IEnumerator TellRefund()
    {
        yield return new WaitForSeconds(4f);
        NotifyChat("Talents have replaced Garlands: every point you had is back to spend. Press G to choose your talents.");
    }

    /// <summary>A life-skill XP gain, told in chat like gaining XP, with a second line on a level up.</summary>
    [Server]
    public void AddSkillXp(string skill, int amount)
    {
        if (_record == null || amount <= 0) return;
        // A skill not yet in the record starts from 0.
        _record.SkillXp.TryGetValue(skill, out int before);
        // The store returns the new total; without a store, the sum is kept locally.
        int after = ServerStorage.Progression?.AddSkillXp(_characterId, skill, amount) ?? before + amount;
        _record.SkillXp[skill] = after;
        SendState();
        NotifyChat($"+{amount} {LifeSkills.Name(skill)} XP");
        if (LifeSkills.LevelFor(after) > LifeSkills.LevelFor(before))
            NotifyChat($"{LifeSkills.Name(skill)} is now level {LifeSkills.LevelFor(after)}!");
    }

    /// <summary>Hamlet covers any interior and the ring round its middle; never a dungeon.</summary>
    [Server]
    private bool InHamlet()
    {
        // The dungeon test comes first, so a spot that is both a dungeon and an interior is not
        // the hamlet. The ring is measured on the XZ plane from the world origin, ignoring height.
        if (DungeonCatalog.TryGetAt(transform.position, out _)) return false;
        if (InteriorCatalog.TryGetAt(transform.position, out _)) return true;
        return new Vector2(transform.position.x, transform.position.z).magnitude <= _hamletRadius;
    }

    [ServerRpc]
    private void SaveTalentsServerRpc(int[] ranks)
    {
        if (_record == null) return;
        if (!Talents.IsValid(ranks, _record.Level, out string reason))
        {
            // Every rejection still calls SendState, so the owner's panel snaps back to the
            // server's ranks.
            Notify(reason, false);
            SendState();
            return;
        }
        // Taking points back requires the hamlet; any change requires peace.
        bool refund = false;
        // Lowering any one node counts as a refund, even when other nodes go up.
        for (int i = 0; i < ranks.Length; i++) refund |= ranks[i] < _talents[i];
        if (refund && !InHamlet())
        {
            Notify("Re-weaving your talents is free, but only in the hamlet.", false);
            SendState();
            return;
        }
        // A character that is dead, or was damaged within _outOfCombatSeconds, is refused. Objects
        // without Health skip this check.
        if (TryGetComponent<Health>(out var h) && (h.IsDead || h.SecondsSinceDamage < _outOfCombatSeconds))
        {
            Notify("You can't change your talents in the middle of a fight.", false);
            SendState();
            return;
        }
        _talents = (int[])ranks.Clone();
        ServerStorage.Progression?.SaveTalents(_characterId, _talents);
        Apply();
        SendState();
        Notify("Talents saved: " + _title.Value + ".", true);
        Debug.Log($"[Progress] {_characterId} talents: {Talents.Format(_talents)} -> {_title.Value}");
    }

    // ----- applying talents (+ gear) to the living systems -----
    [Server]
    private void Apply()
    {
        // Talents give the base modifiers, and each equipped gear piece adds on top. Unknown ids
        // and non-gear items are skipped.
        var mods = Talents.Compute(_talents);
        foreach (var itemId in _equipment.Values)
        {
            if (!ItemCatalog.TryGet(itemId, out var item) || !item.IsGear) continue;
            var s = item.Stats;
            // Percent bonuses add: 10% and 15% give +0.25.
            mods.DamageMultiplier += s.DamagePercent / 100f;
            mods.BonusMaxHealth += s.MaxHealth;
            // Damage reduction multiplies: two 20% pieces give 0.8 × 0.8 = 0.64, a 36% cut rather
            // than 40%.
            mods.DamageTakenMultiplier *= 1f - s.DamageReductionPercent / 100f;
            mods.BonusRegenPerSecond += s.RegenPerSecond;
            mods.HealMultiplier += s.HealingPercent / 100f;
            mods.MoveSpeedMultiplier += s.MoveSpeedPercent / 100f;
        }
        if (TryGetComponent<Health>(out var health)) health.SetBonuses(mods.BonusMaxHealth, mods.BonusRegenPerSecond, mods.RegenDelayReduction, mods.DamageTakenMultiplier);
        if (TryGetComponent<PlayerCombat>(out var combat)) combat.SetBonuses(mods.DamageMultiplier, mods.CooldownMultiplier, mods.ReachBonus);
        if (TryGetComponent<PlayerMotor>(out var motor)) motor.SetSpeedMultiplier(mods.MoveSpeedMultiplier);
        if (TryGetComponent<Mana>(out var mana)) mana.SetBonusRegen(Talents.ManaRegen(_talents));
        // Other code reads this property when scaling heals.
        HealMultiplier = mods.HealMultiplier;
        _title.Value = Talents.TitleFor(_talents);
        _level.Value = _record.Level;
        // A missing or null weapon slot replicates as an empty string.
        _weapon.Value = _equipment.TryGetValue(GearSlot.Weapon, out var w) ? w ?? string.Empty : string.Empty;
    }

    /// <summary>Healing you cast/give others is woven up by your talents and gear.</summary>
    public float HealMultiplier { get; private set; } = 1f;

    // ----- talent wire -----
    [Server]
    private void SendState()
    {
        // Nothing is sent if the owner is gone or the record has not loaded.
        if (Owner == null || !Owner.IsActive || _record == null) return;
        var skills = new string[_record.SkillXp.Count];
        var values = new int[_record.SkillXp.Count];
        int i = 0;
        // The skill dictionary is flattened into two parallel arrays in the same order;
        // ClientSkillXpFor relies on that order.
        foreach (var kvp in _record.SkillXp) { skills[i] = kvp.Key; values[i++] = kvp.Value; }
        // A clone is sent so the message never shares the server's live array.
        StateTargetRpc(Owner, _record.Xp, Trees.XpToNext(_record.Level), (int[])_talents.Clone(), skills, values);
    }

    /// <summary>The client's skill xp, by id; 0 until the state has arrived.</summary>
    public int ClientSkillXpFor(string skill)
    {
        int i = Array.IndexOf(ClientSkills, skill);
        // This guard covers mismatched array lengths as well as unknown skills.
        return i < 0 || i >= ClientSkillXp.Length ? 0 : ClientSkillXp[i];
    }

    public string[] ClientSkills { get; private set; } = Array.Empty<string>();
    public int[] ClientSkillXp { get; private set; } = Array.Empty<int>();

    [Server]
    private void Notify(string message, bool passed = true)
    {
        // Results arrive as an interaction result with an empty Id, flagged passed or failed,
        // rather than as a chat line.
        if (Owner != null && Owner.IsActive)
            InstanceFinder.NetworkManager.ServerManager.Broadcast(Owner,
                new InteractResultBroadcast { Id = string.Empty, Passed = passed, Message = message });
    }

    [Server]
    private void NotifyChat(string message)
    {
        var chat = InstanceFinder.NetworkManager.GetComponent<MeadowChat>();
        // If the network manager has no chat component, the message is dropped.
        if (chat != null && Owner != null) chat.SendTo(Owner, message, ChatKind.Experience);
    }

    [ObserversRpc]
    private void LevelUpObserversRpc(int level)
    {
        FxLibrary.On("levelup", transform, 3f, 1f, 0.05f);
        // Every observer sees the effect, but only the owning client sees the banner.
        if (IsOwner) LevelUpBanner.Show(level);
    }

    [TargetRpc]
    private void StateTargetRpc(NetworkConnection conn, int xp, int xpToNext, int[] talents, string[] skills, int[] skillXp)
    {
        ClientXp = xp;
        ClientXpToNext = xpToNext;
        // Null arrays are replaced with empty ones, so HasClientState turns true even then.
        ClientTalents = talents ?? new int[Talents.NodeCount];
        ClientSkills = skills ?? System.Array.Empty<string>();
        ClientSkillXp = skillXp ?? System.Array.Empty<int>();
        OnOwnerStateChanged?.Invoke(this);
    }

    public void RequestSaveTalents(int[] ranks)
    {
        // Calls from clients that do not own this object are ignored.
        if (IsOwner) SaveTalentsServerRpc(ranks);
    }
}
