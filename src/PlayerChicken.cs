/*
 * Keeps a local hen for one player in step with that player's identity. The hen is spawned once
 * the identity reports the chicken home with a non-empty name and a prefab is set, and it is
 * destroyed when any of those conditions lapse. Each frame on a non-server launch, the hen steers
 * either toward a spot behind and right of the owner or toward a random spot inside a coop within
 * 40 units, with eased velocity, a hopping bob and turning. The static Active list holds the
 * components whose hen currently exists.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Spawns a hen locally once its owner has brought her home; she
/// follows the owner, or wanders the pen when a coop is near.</summary>
public class PlayerChicken : MonoBehaviour
{
    [SerializeField] GameObject _chickenPrefab;
    /// <summary>
    /// Distance behind the owner, used both for the spawn point and for the follow target.
    /// </summary>
    [SerializeField] float _followDistance = 1.6f;
    /// <summary>
    /// Top speed in units per second; near a coop the hen moves at 30% of it.
    /// </summary>
    [SerializeField] float _speed = 4.5f;

    /// <summary>
    /// Entries are added when a hen spawns and removed when it despawns or the component is
    /// disabled.
    /// </summary>
    public static readonly List<PlayerChicken> Active = new List<PlayerChicken>();

    /// <summary>
    /// Found in Awake on the same object; while it is null, Update does nothing.
    /// </summary>
    PlayerIdentity _identity;
    GameObject _hen;
    Vector3 _velocity;
    float _bob;
    public Transform Hen => _hen != null ? _hen.transform : null;

    /// <summary>The hen's name, or empty.</summary>
    public string Label => _identity != null ? _identity.ChickenName ?? "" : "";

    /// <summary>
    /// Offset from the coop's position that the hen wanders toward, re-picked once Time.time
    /// reaches _nextWander.
    /// </summary>
    Vector3 _wander;
    float _nextWander;

    /// <summary>
    /// Only sets the prefab; a hen appears on a later Update, and only if the identity conditions
    /// also hold.
    /// </summary>
    public void Configure(GameObject chickenPrefab)
    {
        _chickenPrefab = chickenPrefab;
    }

    void Awake()
    {
        _identity = GetComponent<PlayerIdentity>();
    }

    /// <summary>
    /// Drops the hen so a disabled player leaves nothing behind; if the component is re-enabled,
    /// Update spawns a fresh one.
    /// </summary>
    void OnDisable()
    {
        Active.Remove(this);
        if (_hen != null) Destroy(_hen);
        _hen = null;
    }

    void Update()
    {
        if (MeadowServer.IsServerLaunch || _identity == null) return;

        bool shouldHave = _identity.ChickenHome
            && _chickenPrefab != null
            && !string.IsNullOrEmpty(_identity.ChickenName);

        if (shouldHave && _hen == null)
        {
            // Spawns one follow distance behind the owner and one unit lower, near the feet.
            _hen = Instantiate(_chickenPrefab,
                transform.position - transform.forward * _followDistance + Vector3.down,
                Quaternion.identity);
            _hen.name = "Hen (" + _identity.ChickenName + ")";
            if (!Active.Contains(this)) Active.Add(this);
        }
        else if (!shouldHave && _hen != null)
        {
            Active.Remove(this);
            Destroy(_hen);
            _hen = null;
        }
        if (_hen == null) return;

        var coop = HenCoop.Near(transform.position, 40f);
        float pace = _speed;
        Vector3 target;
        if (coop != null)
        {
            // Wander around the pen rather than tailing her owner into the
            // village, picking a new spot every few seconds instead.
            if (Time.time >= _nextWander)
            {
                // The unit circle scaled by the coop radius gives a horizontal offset inside the
                // pen; with radius 5 the spot lies up to 5 units from the coop's position.
                var offset = Random.insideUnitCircle * coop.Radius;
                _wander = new Vector3(offset.x, 0, offset.y);
                _nextWander = Time.time + Random.Range(2.5f, 6f);
            }
            target = coop.transform.position + _wander;
            pace = _speed * 0.3f;
        }
        else
        {
            // With the defaults, this is 1.6 units behind the owner and 0.6 units to their right.
            target = transform.position - transform.forward * _followDistance
                   + transform.right * 0.6f;
        }
        // Her feet, not the height of whoever she's following.
        target.y = transform.position.y - 1f;
        // Distance is measured on the flat. Beyond 15 units the hen is snapped to the target, and
        // this frame's motion and turning are skipped.
        var toTarget = target - _hen.transform.position;
        toTarget.y = 0;
        if (toTarget.magnitude > 15f) { _hen.transform.position = target; return; }

        // Speed is capped at three times the remaining distance so the hen slows as she arrives.
        // At 1 unit away the speed is min(4.5, 3) = 3; within 0.3 units she aims to stop.
        var desired = toTarget.magnitude > 0.3f
            ? toTarget.normalized * Mathf.Min(pace, toTarget.magnitude * 3f)
            : Vector3.zero;
        // Easing that does not depend on frame rate: at 60 fps the blend factor is 1 - e^(-8/60) ≈
        // 0.125 of the gap per frame.
        _velocity = Vector3.Lerp(_velocity, desired,
            1f - Mathf.Exp(-8f * Time.deltaTime));

        var position = _hen.transform.position + _velocity * Time.deltaTime;
        // The bob phase advances at 14 per second while the hen moves faster than 0.2 and at 3 per
        // second otherwise.
        _bob += Time.deltaTime * (_velocity.magnitude > 0.2f ? 14f : 3f);
        position.y = target.y
            + Mathf.Abs(Mathf.Sin(_bob)) * (_velocity.magnitude > 0.2f ? 0.08f : 0.02f);
        _hen.transform.position = position;

        // A squared magnitude of 0.04 is a speed of 0.2, the same threshold the bob uses. Below
        // it, the hen gets a small side-to-side yaw wiggle instead of facing her motion.
        if (_velocity.sqrMagnitude > 0.04f)
            _hen.transform.rotation = Quaternion.Slerp(_hen.transform.rotation,
                Quaternion.LookRotation(_velocity.normalized, Vector3.up),
                1f - Mathf.Exp(-10f * Time.deltaTime));
        else
            _hen.transform.rotation *= Quaternion.Euler(0, Mathf.Sin(_bob * 0.7f) * 0.4f, 0);
    }
}
