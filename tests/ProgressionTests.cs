using UnityEngine;
using Xunit;

[Collection("Game")]
public class ProgressionTests
{
    [Fact]
    public void XpToALevelUpThenATalentLearnAndARefusedOne()
    {
        PlayerIdentity me = Game.EnterWorld("grower", "Yarrowleaf");
        PlayerProgress progress = me.GetComponent<PlayerProgress>();
        Health health = me.GetComponent<Health>();
        Assert.DoesNotContain("points to spend", Game.Console("key G", "wait 0.3"));

        // One gain across two levels: the carry-over stays, the bars refill, the banner and chat say it.
        Mana mana = me.GetComponent<Mana>();
        mana.TrySpend(40);
        progress.AddXp(Trees.XpToNext(1) + Trees.XpToNext(2) + 5);
        string screen = Game.Console("wait 0.6");
        Assert.Equal(3, progress.Level);
        Assert.Contains("LEVEL 3", screen);
        Assert.Contains("Level 3! Fully restored", screen);
        Assert.Equal(mana.Max, mana.Current);
        Assert.Contains($"[Label xp-bar-text] Level 3 · 5 / {Trees.XpToNext(3)} XP", screen);

        // Learned ranks give their stats and title, with the server's answer.
        screen = Game.Console("key G", "click Stoneskin", "click Stoneskin", "click Learn", "wait 0.3");
        Assert.Contains("Talents saved: ", screen);
        Assert.Equal(116, health.Max);

        // A rank taken back outside the hamlet is refused, and so is any change mid-fight.
        Game.Console("click Stoneskin right");
        me.transform.position = new Vector3(-35f, 1f, 0f);
        Assert.Contains("[Label interact-message] Re-weaving your talents is free, but only in the hamlet.", Game.Console("wait 0.3", "click Learn", "wait 0.3"));
        health.Damage(10);
        Assert.Contains("in the middle of a fight", Game.Console("click Undo", "click Bedrock", "click Learn", "wait 0.3"));
        Assert.Equal(2, progress.ServerTalents[System.Array.FindIndex(Talents.All, n => n.Id == "stoneskin")]);

        // Life-skill XP is told in chat and shows in the professions window.
        progress.AddSkillXp(LifeSkills.Mining, 120);
        screen = Game.Console("key G", "key P", "wait 0.3");
        Assert.Contains("+120 Miner XP", screen);
        Assert.Contains("Miner is now level 2!", screen);
        Assert.Contains("Level 2 · 20 / 100 XP to the next level", screen);

        // Level and ranks are the same after logging out and in.
        Game.LogOut();
        Game.Console("set username-field grower", "set password-field secret123", "click login-button");
        Game.Until(() => UnityEngine.Console.GameConsole.Screen().Contains("[Button] Yarrowleaf"), what: "the character list");
        Game.Console("click Yarrowleaf", "click enter-button");
        Game.Until(() => CharacterScreen.InWorld, what: "entering again");
        me = PlayerIdentity.Active.Find(p => p.IsOwner);
        Game.Until(() => me.GetComponent<PlayerProgress>().HasClientState, what: "the progress state");
        Assert.Equal(3, me.GetComponent<PlayerProgress>().Level);
        Assert.Equal(116, me.GetComponent<Health>().Max);
        Game.LogOut();
    }
}
