using System.Collections.Generic;

/// <summary>
/// The numbers a piece of gear adds to its owner.
///
/// One struct, whatever the slot.
/// </summary>
public readonly struct GearStats
{
    public readonly float DamagePercent;
    public readonly int MaxHealth;
    public readonly float DamageReductionPercent;
    public readonly float RegenPerSecond;
    public readonly float HealingPercent;
    public readonly float MoveSpeedPercent;

    public GearStats(float damagePercent = 0f, int maxHealth = 0, float damageReductionPercent = 0f,
                     float regenPerSecond = 0f, float healingPercent = 0f, float moveSpeedPercent = 0f)
    {
        DamagePercent = damagePercent;
        MaxHealth = maxHealth;
        DamageReductionPercent = damageReductionPercent;
        RegenPerSecond = regenPerSecond;
        HealingPercent = healingPercent;
        MoveSpeedPercent = moveSpeedPercent;
    }

    /// <summary>Plain words for the tooltip and the character sheet: "+15% damage,
    /// +20 max health". Zero lines are left out, so a hat never reads
    /// "+0% move speed" and the player can tell at a glance what the piece is for.</summary>
    public string Describe()
    {
        var parts = new List<string>();
        // Each line is left out when its value is exactly zero, so a negative value is still
        // printed, behind a plus sign.
        if (DamagePercent != 0f)
            parts.Add($"+{DamagePercent:0}% damage");
        if (MaxHealth != 0)
            parts.Add($"+{MaxHealth} max health");
        // Damage reduction carries no sign of its own, so 5 reads "5% less damage taken".
        if (DamageReductionPercent != 0f)
            parts.Add($"{DamageReductionPercent:0}% less damage taken");
        if (RegenPerSecond != 0f)
            parts.Add($"+{RegenPerSecond:0.#} health/s regen");
        if (HealingPercent != 0f)
            parts.Add($"+{HealingPercent:0}% healing from food and potions");
        if (MoveSpeedPercent != 0f)
            parts.Add($"+{MoveSpeedPercent:0}% move speed");
        // With every value at zero this returns an empty string, not null.
        return string.Join(", ", parts);
    }
}
