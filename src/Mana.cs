/*
 * Mana lives on the server and reaches clients through the synced current value, while the maximum
 * comes from the serialized field on each side. TrySpend deducts mana and stamps the spend time;
 * Update then regenerates, switching to the faster resting rate once that stamp is older than the
 * rest delay.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Server-authoritative mana with regen that speeds up once no mana has been spent for a while.
/// </summary>
public class Mana : NetworkBehaviour
{
    [SerializeField] private int _max = 100;
    [SerializeField] private float _regenPerSecond = 2.5f;
    [Tooltip("Seconds after the last spell before regen speeds up.")]
    [SerializeField] private float _restDelay = 5f;
    [SerializeField] private float _restingRegenPerSecond = 12f;

    public readonly SyncVar<int> _current = new SyncVar<int>(100);

    public int Current => _current.Value;
    public int Max => _max;
    public float Fraction => _max <= 0 ? 0f : Mathf.Clamp01((float)_current.Value / _max);

    private float _lastSpent = -999f;
    private float _carry;
    private float _bonusRegen;

    public override void OnStartServer()
    {
        base.OnStartServer();
        _current.Value = _max;
    }

    /// <summary>Server only. Returns false when mana is insufficient.</summary>
    [Server]
    public bool TrySpend(int amount)
    {
        // Spending exactly the remaining mana succeeds and leaves 0.
        if(_current.Value < amount)
        {
            return false;
        }
        _current.Value -= amount;
        // Resetting the stamp drops regen back to the base rate until the rest delay passes again.
        _lastSpent = Time.time;
        return true;
    }

    /// <summary>Server only. Full restore, used on respawn.</summary>
    [Server]
    public void Restore()
    {
        _current.Value = _max;
    }

    public void SetBonusRegen(float perSecond)
    {
        _bonusRegen = Mathf.Max(0f, perSecond);
    }

    private void Update()
    {
        if(IsServerInitialized)
        {
            if(_current.Value >= _max)
            {
                return;
            }
            // With the defaults, after a spend at 10s the rate is 2.5 per second until after 15s,
            // then 12, plus any bonus.
            float rate = (Time.time - _lastSpent > _restDelay ? _restingRegenPerSecond : _regenPerSecond) + _bonusRegen;
            _carry += rate * Time.deltaTime;
            // Fractional regen builds up in the carry, so at 2.5 per second with 0.02s frames one
            // point is added about every 20 frames, and the remainder is kept.
            if(_carry >= 1f)
            {
                int whole = Mathf.FloorToInt(_carry);
                _carry -= whole;
                _current.Value = Mathf.Min(_max, _current.Value + whole);
            }
        }
    }
}
