using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Stamina for a player. Dodging spends it and it comes back over a moment.
///
/// The number lives on the server and is synchronized to clients. Damage doesn't
/// come through here.
/// </summary>
public class Stamina : NetworkBehaviour
{
    public int Current => _current.Value;
    public int Max => _max;
    public float Fraction => _max <= 0 ? 0f : Mathf.Clamp01((float)_current.Value / _max);

    [SerializeField] private int _max = 100;
    [SerializeField] private float _regenPerSecond = 32f;
    /// <summary>Seconds after spending before stamina starts coming back.</summary>
    [Tooltip("Seconds after spending before stamina starts coming back.")]
    [SerializeField]
    private float _regenDelay = 0.7f;

    public readonly SyncVar<int> _current = new SyncVar<int>(100);
    /// <summary>
    /// Far in the past, so regen is not held back at start.
    /// </summary>
    private float _lastSpent = -999f;
    private float _carry;

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Overrides the SyncVar's initial 100 with the configured maximum.
        _current.Value = _max;
    }

    /// <summary>Spend stamina. False, and nothing happens, if there isn't enough.</summary>
    [Server]
    public bool TrySpend(int amount)
    {
        if (_current.Value < amount)
        {
            // A failed spend leaves _lastSpent alone, so it does not delay regen.
            return false;
        }

        _current.Value -= amount;
        // Every spend restarts the pause before regen.
        _lastSpent = Time.time;
        return true;
    }

    /// <summary>Fill it back up.</summary>
    [Server]
    public void Restore()
    {
        _current.Value = _max;
    }

    private void Update()
    {
        // Regen runs only on the server; clients just receive the synced value.
        if (!IsServerInitialized || _current.Value >= _max || Time.time - _lastSpent < _regenDelay)
        {
            return;
        }

        // Fractions build up in _carry. At 32 per second and 60 fps that is about 0.53 a frame, so
        // roughly one point every other frame, and the synced value changes only in whole points.
        _carry += _regenPerSecond * Time.deltaTime;
        if (_carry >= 1f)
        {
            int whole = Mathf.FloorToInt(_carry);
            _carry -= whole;
            _current.Value = Mathf.Min(_max, _current.Value + whole);
        }
    }
}
