using System.Collections.Generic;
using UnityEngine;

/// <summary>Which ability pops an effect on someone: Target = on the one it was aimed at, Caster = on the caster,
/// Ally = on the friendly one it was aimed at (or the caster, if nothing in particular).</summary>
public static class AbilityFx
{
    static readonly Dictionary<string, Fx> ByAbility = new()
    {
        ["attack"]       = new Fx { Effect = "impact" },
        ["strike"]       = new Fx { Effect = "slash" },
        ["quick_cut"]    = new Fx { Effect = "slash" },
        ["rending_strike"] = new Fx { Effect = "slash_big" },
        ["meadows_edge"] = new Fx { Effect = "slash_big", Extra = "sparkles" },
        ["thrown_blade"] = new Fx { Effect = "stab" },
        ["shield_bash"]  = new Fx { Effect = "metal", Extra = "stun" },
        ["hold_fast"]    = new Fx { Effect = "guard", Where = On.Ally },
        ["spark"]        = new Fx { Effect = "spark_hit" },
        ["firebolt"]     = new Fx { Effect = "fire_hit", Bolt = "fire_bolt" },
        ["frost_snap"]   = new Fx { Effect = "frost_hit" },
        ["mend"]         = new Fx { Effect = "heal", Where = On.Ally },
        ["renew"]        = new Fx { Effect = "heal", Where = On.Ally },
        ["quick_shot"]   = new Fx { Effect = "impact" },
        ["venom_arrow"]  = new Fx { Effect = "poison" },
        ["volley"]       = new Fx { Effect = "impact_big" },
        ["steady_aim"]   = new Fx { Effect = "buff", Where = On.Caster },
        ["thorn_lash"]   = new Fx { Effect = "vine_hit" },
        ["bloom"]        = new Fx { Effect = "heal_circle", Where = On.Caster },
        ["barkskin"]     = new Fx { Effect = "leaves", Where = On.Caster },
        ["heavy_blow"]   = new Fx { Effect = "impact_big" },
        ["war_cry"]      = new Fx { Effect = "war_cry", Where = On.Caster },
        ["flurry"]       = new Fx { Effect = "slash", Extra = "slash_big" },
        ["sprint"]       = new Fx { Effect = "sprint", Where = On.Caster },
    };

    enum On { Target, Caster, Ally }

    struct Fx
    {
        public string Effect;
        public On Where;
        public string Bolt;   // optional flying projectile (it pops Effect where it lands)
        public string Extra;  // optional second thing on the target
    }

    /// <summary>Play the effect for an ability id, with the caster's transform and the target's (or null).  The
    /// Ally ones go by who the caster was aimed at (falling back to the caster) since that's who it's used on;
    /// the rest are aimed at the target or the caster themselves.</summary>
    public static void Play(string abilityId, Transform caster, Transform target)
    {
        // A null id is swapped for an empty key because TryGetValue throws on null; unknown ids
        // play nothing.
        if (!ByAbility.TryGetValue(abilityId ?? "", out var fx)) return;
        // Ally falls back to the caster when there is no target; Target has no fallback and plays
        // nothing untargeted.
        var who = fx.Where == On.Caster ? caster : fx.Where == On.Ally ? (target != null ? target : caster) : target;
        if (who == null) return;
        // A bolt needs a target; without one the Effect plays directly on who, even for bolt
        // abilities.
        if (!string.IsNullOrEmpty(fx.Bolt) && target != null)
        {
            FxLibrary.Projectile(fx.Bolt, fx.Effect, caster, target);
        }
        else
        {
            // Caster effects sit at 0.1 m, near the feet; the rest at 1 m, around the chest.
            FxLibrary.On(fx.Effect, who, 0f, 1f, fx.Where == On.Caster ? 0.1f : 1f);
        }
        // Extra always goes on the target at 1.9 m, above the head, and is skipped with no target
        // even for caster-side abilities.
        if (!string.IsNullOrEmpty(fx.Extra) && target != null) FxLibrary.On(fx.Extra, target, 0f, 1f, 1.9f);
    }
}
