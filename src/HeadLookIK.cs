using UnityEngine;

// Client half of player eye contact: blends the owner's synced look point into his own model, and every peer's view of everyone else.
public class HeadLookIK : MonoBehaviour
{
    /// <summary>
    /// Set by PlayerLook.AttachToModel; with no source the IK stays idle.
    /// </summary>
    public PlayerLook Source;

    // How much of the turn the body and the head take, and how far the look may clamp.
    private const float BodyWeight = 0.15f;
    private const float HeadWeight = 0.85f;
    private const float Clamp = 0.55f;

    // A target further off the body would need the whole torso twisted sideways to reach.
    private const float MaxAngle = 110f;

    // In and out over a third of a second, so a target appearing or vanishing never snaps the head.
    private const float WeightSpeed = 3f;

    private Animator _animator;
    private float _weight;
    private Vector3 _point;
    private bool _hasPoint;
    private bool _logged;
    private bool _logPending;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
    }

    private void LateUpdate()
    {
        // Logs once, after the pose is final, how far the head turned once the look had fully blended in.
        if (!_logPending || _logged || _animator == null) return;
        // Set before the bone check, so a model without a humanoid head never logs.
        _logged = true;

        var head = _animator.GetBoneTransform(HumanBodyBones.Head);
        if (head == null) return;
        var body = transform.forward;
        var faced = Vector3.ProjectOnPlane(head.forward, Vector3.up);
        var wanted = Vector3.ProjectOnPlane(_point - head.position, Vector3.up);
        Debug.Log($"[Look] {(Source.IsOwner ? "Own" : "Remote")} character: head turned {Vector3.SignedAngle(body, faced, Vector3.up):0}° " +
                  $"from the body; target is {Vector3.SignedAngle(body, wanted, Vector3.up):0}° off.");
    }

    private void OnAnimatorIK(int layerIndex)
    {
        if (_animator == null || Source == null) return;

        float deltaTime = Time.deltaTime;

        bool active = Source.TryGetFocus(out var point);
        if (active)
        {
            var flat = point - transform.position;
            flat.y = 0f;
            // Points within 0.1 units horizontally give no usable direction and are ignored.
            active = flat.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, flat) <= MaxAngle;
        }

        if (active)
        {
            // Exponential smoothing: at 60 fps each frame moves about 12.5% of the way,
            // independent of frame rate.
            _point = _hasPoint ? Vector3.Lerp(_point, point, 1f - Mathf.Exp(-8f * deltaTime)) : point;
            _hasPoint = true;
        }

        _weight = Mathf.MoveTowards(_weight, active ? 1f : 0f, WeightSpeed * deltaTime);
        // Flags the log here because the final head pose is only available in LateUpdate.
        if (!_logged && _weight >= 0.99f) _logPending = true;
        // Once the weight fades out the IK is skipped, but the last point is kept for the next
        // fade-in.
        if (_weight <= 0.001f || !_hasPoint) return;

        _animator.SetLookAtWeight(_weight, BodyWeight, HeadWeight, 0f, Clamp);
        _animator.SetLookAtPosition(_point);
    }
}
