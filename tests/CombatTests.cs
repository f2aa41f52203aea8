/*
 * Tests combat against bandits that each test spawns on the server, far from the other tests'
 * spots, with a fresh account and character each time. Abilities are used through the console as
 * key presses or clicks, and results are read from health, inventory, progress and the console
 * screen. The tests cover a kill with its loot and level, refusals for range, mana and cooldown,
 * over-time effects on slow frames, and a knockout followed by waking restored. Tests that spawn a
 * bandit and reach the end despawn it.
 */
using FishNet.Object;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class CombatTests
{
    /// <summary>A bandit from play's prefab, spawned on the server where no one else is.</summary>
    static Monster SpawnBandit(Vector3 at)
    {
        // The instance exists only locally until ServerManager.Spawn networks it to clients.
        NetworkObject bandit = Object.Instantiate(MeadowScenes.Bandit, at, Quaternion.identity);
        Game.Network.ServerManager.Spawn(bandit);
        return bandit.GetComponent<Monster>();
    }

    /// <summary>Enters the world and closes the opening scene, which holds the ability keys.</summary>
    static PlayerIdentity Enter(string account, string character)
    {
        PlayerIdentity player = Game.EnterWorld(account, character);
        // The half second lets the opening scene appear before Escape closes it.
        Game.Console("wait 0.5", "key Esc");
        Game.Until(() => !QuestClient.IsOpen, what: "closing the opening scene");
        return player;
    }

    static void Place(PlayerIdentity player, Vector3 at)
    {
        player.transform.position = at;
        // Frames run after the move so the new position takes effect before the next step.
        EngineLoop.RunFor(0.3f);
    }

    [Fact]
    public void AnAbilityKillsAMonsterAndTheHunterGetsLootAndXp()
    {
        PlayerIdentity hunter = Enter("combatkill", "Hawthorn");
        Monster bandit = SpawnBandit(new Vector3(100f, 0f, -98f));
        Place(hunter, new Vector3(100f, 1f, -100f));
        // Damage equal to current health minus 20 leaves exactly 20.
        bandit.Health.Damage(bandit.Health.Current - 20);   // worn down by someone long gone

        Assert.Contains("[Label target-name] Bandit", Game.Console("key Tab"));
        Assert.Same(bandit, TargetingClient.Hard);
        Game.Console("key 1");

        Game.Until(() => bandit.Health.IsDead, what: "the strike to kill the bandit");
        // Two copper coins and reaching level 2 from the kill's XP are both expected.
        Game.Until(() => ClientInventory.Count("copper_coin") == 2, what: "the loot");
        Assert.Equal(2, hunter.GetComponent<PlayerProgress>().Level);
        Assert.Contains("The Bandit is defeated!", Game.Console("click Combat"));
    }

    [Fact]
    public void AbilitiesAreRefusedOutOfRangeWithoutManaAndOnCooldown()
    {
        PlayerIdentity caster = Enter("combatrefuse", "Sloe");
        Monster bandit = SpawnBandit(new Vector3(-100f, 0f, -90f));
        Place(caster, new Vector3(-100f, 1f, -100f));
        // The bandit is targeted directly rather than through Tab.
        TargetingClient.TestTarget(bandit);

        // Drags released over another slot leave no click behind: the next click uses the ability.
        Assert.Contains("Out of range.", Game.Console("drag ability-1 ability-2", "drag ability-2 ability-1", "click ability-1", "wait 0.2"));

        // Two metres from the bandit is within range for the checks that follow.
        Place(caster, new Vector3(-100f, 1f, -92f));
        Mana mana = caster.GetComponent<Mana>();
        // Spending all but 5 leaves too little for ability 2.
        mana.TrySpend(mana.Current - 5);
        Assert.Contains("Not enough mana.", Game.Console("key 2", "wait 0.2"));

        int before = bandit.Health.Current;
        // The first press lands at least 30 damage and the second comes back before the cooldown
        // ends.
        Assert.Contains("Not ready yet.", Game.Console("key 1", "wait 0.2", "key 1"));
        Assert.True(bandit.Health.Current <= before - 30);
        AbilityCatalog.TryGet("strike", out AbilityCatalog.Ability strike);
        Assert.True(PlayerAbilities.Local.CooldownOf(strike).Left > 1.5f);
        Game.Network.ServerManager.Despawn(bandit.NetworkObject);
    }

    [Fact]
    public void DamageAndHealingOverTimeLandTheirLastTickOnSlowFrames()
    {
        PlayerIdentity caster = Enter("combatovertime", "Nettlebed");
        PlayerProgress progress = caster.GetComponent<PlayerProgress>();
        foreach (string talent in new[] { "renew", "thorn_lash" })
            progress.ServerTalents[System.Array.FindIndex(Talents.All, n => n.Id == talent)] = 1;
        Monster bandit = SpawnBandit(new Vector3(-60f, 0f, 100f));
        // A 30 s stun keeps the bandit from acting during the test.
        bandit.Stun(30f);
        Place(caster, new Vector3(-60f, 1f, 88f));
        TargetingClient.TestTarget(bandit);
        Health health = caster.GetComponent<Health>();
        MeadowScenes.Set(health, "_regenDelay", 0f);   // only Renew heals
        health.Damage(60);
        int hurt = health.Current, lashes = 0;
        // Only Thorn Lash hits on this bandit are counted.
        System.Action<Health, int, PlayerIdentity, string> count = (hit, _, _, source) => { if (hit == bandit.Health && source == "Thorn Lash") lashes++; };
        // Frames 0.26 s apart, as on a slow machine: the last ticks fall due between two frames.
        void SlowFrames(float seconds)
        {
            // A 260 ms sleep between single steps makes each frame span about a quarter second.
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; System.Threading.Thread.Sleep(260))
                EngineLoop.Step();
        }
        Health.OnAnyServerHit += count;
        try
        {
            PlayerAbilities.Local.Press("renew");
            // Renew gets 2.7 s of head start before Thorn Lash is pressed.
            SlowFrames(2.7f);
            PlayerAbilities.Local.Press("thorn_lash");
            // Eleven seconds covers the lash's ten seconds of ticks plus slack.
            SlowFrames(11f);
        }
        finally
        {
            Health.OnAnyServerHit -= count;
            MeadowScenes.Set(health, "_regenDelay", 6f);
        }
        Assert.Equal(1 + 5, lashes);   // the hit, then a tick every 2 s for 10 s
        // Six Renew heals of 7, each scaled and rounded: with a multiplier of 1 that is hurt + 42.
        Assert.Equal(hurt + 6 * Mathf.RoundToInt(7 * progress.HealMultiplier), health.Current);
        Game.Network.ServerManager.Despawn(bandit.NetworkObject);
    }

    [Fact]
    public void AKnockedOutPlayerWakesInTheMeadowRestored()
    {
        PlayerIdentity player = Enter("combatko", "Bramley");
        Place(player, new Vector3(60f, 1f, 60f));
        player.GetComponent<Mana>().TrySpend(50);
        player.GetComponent<Stamina>().TrySpend(50);
        Health health = player.GetComponent<Health>();

        // A thousand damage takes any character here to zero in one hit.
        health.Damage(1000, source: "A falling rock");
        Assert.True(health.IsDead);
        Assert.Contains("You were knocked out!", Game.Console("click General"));

        // Waking up is given 8 s.
        Game.Until(() => !health.IsDead, 8f, "waking up");
        // Only the ground-plane distance is checked: within 4 m of the origin.
        Assert.True(new Vector2(player.transform.position.x, player.transform.position.z).magnitude <= 4f);
        Assert.Equal(health.Max, health.Current);
        Assert.Equal(player.GetComponent<Mana>().Max, player.GetComponent<Mana>().Current);
        Assert.Equal(player.GetComponent<Stamina>().Max, player.GetComponent<Stamina>().Current);
    }
}
