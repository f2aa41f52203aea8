using FishNet.Object;
using UnityEngine;

// Drives the character model's animations from its movement, for local and remote bodies alike.
public class PlayerAnimation : MonoBehaviour
{
    public const string SpeedParameter = "Speed";
    public const string AttackParameter = "Attack";
    public const string DeadParameter = "Dead";
    public const string DodgeParameter = "Dodge";
    public const string JumpParameter = "Jump";
    public const string ActionTag = "Action";

    // The run clip was authored at a fixed ground speed; playing it faster when the character
    // moves faster keeps the feet from sliding.
    [Tooltip("Ground speed the run clip was authored at (set by Meadow Bound > Rebuild Player Characters).")]
    [SerializeField] private float _runClipSpeed = 3.5f;

    // Smooths the per-frame speed. Network steps arrive in bursts; without this the legs
    // flip between run and idle.
    [Tooltip("Seconds to ease between speeds, so network steps don't make the legs stutter.")]
    [SerializeField] private float _damping = 0.1f;

    [Tooltip("Faster than this in one frame is a teleport (waystone, dungeon door), not running.")]
    [SerializeField] private float _teleportSpeed = 15f;

    // A teleport snaps the character into place; a short float on arrival softens it.
    // Only players do it, and only on arrival: a walk or a run is never interrupted.
    [Tooltip("Seconds of the little float a player does on arriving somewhere by teleport.")]
    [SerializeField] private float _floatSeconds = 1.1f;
    [SerializeField] private float _floatHeight = 0.45f;
    private float _floatStart = -1f;

    /// <summary>
    /// The parameter names are hashed once, so the per-frame calls don't hash strings.
    /// </summary>
    private static readonly int SpeedId = Animator.StringToHash(SpeedParameter);
    private static readonly int AttackId = Animator.StringToHash(AttackParameter);
    private static readonly int DeadId = Animator.StringToHash(DeadParameter);
    private static readonly int DodgeId = Animator.StringToHash(DodgeParameter);
    private static readonly int JumpId = Animator.StringToHash(JumpParameter);

    private Animator _animator;
    private Health _health;
    private Vector3 _lastPosition;
    private bool _floats;                     // players do the arrival float — NPCs don't
    private Transform _floatModel;            // what moves: the model, not the character root, so the collider and the next frames' delta stay put
    private Vector3 _floatBase;

    private void Awake()
    {
        _health = GetComponent<Health>();
        // Only bodies carrying a PlayerIdentity do the arrival float.
        _floats = GetComponent<PlayerIdentity>() != null;
    }

    public void PlayJump()
    {
        // A dead body ignores jump, dodge and attack requests. A body with no Health component
        // always plays them.
        if (_animator != null && (_health == null || !_health.IsDead))
            _animator.SetTrigger(JumpId);
    }

    public void PlayDodge()
    {
        if (_animator != null && (_health == null || !_health.IsDead))
            _animator.SetTrigger(DodgeId);
    }

    public void PlayAttack()
    {
        if (_animator != null && (_health == null || !_health.IsDead))
            _animator.SetTrigger(AttackId);
    }

    public Animator Animator => _animator;

    // Takes the animator of a newly dressed model. Movement starts from where the body is standing now, so being dressed isn't mistaken for a long run.
    public void SetModel(Animator animator)
    {
        EndFloat();                     // the old model mustn't keep owning a float
        _animator = animator;
        _lastPosition = transform.position;
    }

    private void Update()
    {
        // A zero deltaTime would divide by zero in the speed calculation below.
        if (_animator == null || Time.deltaTime <= 0) return;

        var position = transform.position;
        var delta = position - _lastPosition;
        _lastPosition = position;
        // Vertical motion is dropped, so jumps and falls don't count as running.
        delta.y = 0f;
        // For example, 0.07 m moved in a 1/60 s frame gives 4.2 m/s.
        float speed = delta.magnitude / Time.deltaTime;
        if (speed > _teleportSpeed)
        {
            // A teleport, not a gait: put the legs to 0 so the body doesn't break into a run.
            speed = 0f;
            // The undamped write snaps the value to 0. Otherwise the damped call below would ease
            // down from the old run speed.
            _animator.SetFloat(SpeedId, 0f);
            if (_floats) StartFloat();
        }

        _animator.SetFloat(SpeedId, speed, _damping, Time.deltaTime);
        UpdateFloat();
        if (_health != null)
            _animator.SetBool(DeadId, _health.IsDead);

        // Above the run clip's own speed, match the step rate to the speed actually travelled.
        // Action clips run at their own authored rate.
        float clip = _animator.GetFloat(SpeedId);
        // Layer 0 is the only layer checked for the action tag.
        bool acting = _animator.GetCurrentAnimatorStateInfo(0).IsTag(ActionTag);
        // Playback speeds up only, never slows down. At a damped speed of 7 with a clip speed of
        // 3.5, the animator plays at 2x.
        _animator.speed = !acting && clip > _runClipSpeed ? clip / _runClipSpeed : 1f;
    }

    private void StartFloat()
    {
        FxLibrary.On("teleport", transform, 2f, 1f, 0.1f);

        // The model moves, not the root. A float started while another is running keeps the
        // base it started from rather than re-snapshotting mid-float.
        if (_floatModel == null) { _floatModel = _animator.transform; _floatBase = _floatModel.localPosition; }
        // Restarting the clock lets back-to-back teleports each get a full float.
        _floatStart = Time.time;
        Debug.Log($"[Animation] {name} arrived by teleport; floating down");
    }

    // Down onto the ground rather than straight to it: rise a little, then come down and settle.
    private void UpdateFloat()
    {
        if (_floatModel == null) return;
        // Runs from 0 to 1 over the float duration. Once it reaches 1, the model snaps back to its
        // base position.
        float t = (Time.time - _floatStart) / _floatSeconds;
        if (t >= 1f) { EndFloat(); return; }

        // Up a little over the first third, then down to the ground and a small spring settle.
        float up = Mathf.Sin(Mathf.Min(t * 3f, 1f) * Mathf.PI * 0.5f) * (1f - t * t);
        float settle = Mathf.Sin(t * Mathf.PI * 4f) * 0.06f * (1f - t);
        _floatModel.localPosition = _floatBase + Vector3.up * (up * _floatHeight + settle);
    }

    private void EndFloat()
    {
        // Restoring the base position first means that ending a float partway never leaves the
        // model offset.
        if (_floatModel != null) _floatModel.localPosition = _floatBase;
        _floatModel = null;
        _floatStart = -1f;
    }
}
