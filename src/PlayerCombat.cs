using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Extra combat stats granted by talents, as multipliers on what every ability
/// does: more damage, a shorter global cooldown, or reach. Set by the server.
/// </summary>
public class PlayerCombat : NetworkBehaviour
{
    public float DamageMultiplier => _damageMultiplier;

    /// <summary>Multiplies the global cooldown; lower is faster.</summary>
    public float CooldownMultiplier => _cooldownMultiplier;

    /// <summary>Extra metres of reach, added on top of an ability's own range.</summary>
    public float ReachBonus => _reachBonus;

    private float _damageMultiplier = 1f;
    private float _cooldownMultiplier = 1f;
    private float _reachBonus;

    /// <summary>Replace the bonuses. Server only.</summary>
    [Server]
    public void SetBonuses(float damageMultiplier, float cooldownMultiplier, float reachBonus)
    {
        // Damage can never drop below a tenth, so no bonus zeroes or inverts it. Cooldown stays
        // within half to double the base, and reach never goes negative.
        _damageMultiplier = Mathf.Max(0.1f, damageMultiplier);
        _cooldownMultiplier = Mathf.Clamp(cooldownMultiplier, 0.5f, 2f);
        _reachBonus = Mathf.Max(0f, reachBonus);
    }

    /// <summary>Turn to face a target on the horizontal plane.</summary>
    [Server]
    public void Face(Transform target)
    {
        Vector3 toward = target.position - transform.position;
        // Flattening keeps the turn to yaw only, so a target above or below never tilts the
        // player.
        toward.y = 0f;
        // Below 0.1 m of horizontal distance (0.01 squared) the direction is too short to face, so
        // the rotation is left alone.
        if (toward.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(toward.normalized, Vector3.up);
        }
    }
}
