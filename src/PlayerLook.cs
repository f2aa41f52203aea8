using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

// Network half of player eye contact: the owner publishes the thing under his crosshair, and every peer applies that to his own HeadLookIK.
public class PlayerLook : NetworkBehaviour
{
    [SerializeField] private float _interactableRange = 4f;
    [Tooltip("Times per second the owner sends a changed look point.")]
    [SerializeField] private float _sendRate = 6f;

    // w is the validity flag.
    public readonly SyncVar<Vector4> _focus = new();

    private PlayerAnimation _animation;
    private Health _health;

    private HeadLookIK _ik;
    private Animator _ikAnimator;

    private Vector4 _local;
    private Vector4 _lastSent;
    private float _nextSend;

    public bool TryGetFocus(out Vector3 point)
    {
        // The owner reads its local value so its own head reacts without the server round trip.
        var value = IsOwner ? _local : _focus.Value;
        point = value;
        // A dead character looks at nothing.
        return value.w > 0.5f && (_health == null || !_health.IsDead);
    }

    private void Awake()
    {
        _animation = GetComponent<PlayerAnimation>();
        _health = GetComponent<Health>();
    }

    private void Update()
    {
        if (!IsClientInitialized) return;

        AttachToModel();

        // Remote copies only attach their IK here; the focus they show comes from the SyncVar.
        if (!IsOwner) return;

        _local = PickFocus(out var point) ? new Vector4(point.x, point.y, point.z, 1f) : Vector4.zero;

        // A change in kind matters more than small movement; refresh the rest slowly.
        bool changed = (_local.w > 0.5f) != (_lastSent.w > 0.5f) || ((Vector3)_local - (Vector3)_lastSent).sqrMagnitude > 0.04f;
        // With the default rate of 6, at most one send every ~0.167 s.
        if (changed && Time.unscaledTime >= _nextSend)
        {
            _nextSend = Time.unscaledTime + 1f / _sendRate;
            _lastSent = _local;
            FocusServerRpc(_local);
        }
    }

    [ServerRpc]
    private void FocusServerRpc(Vector4 focus)
    {
        // 3600 is 60 units squared; points further from the player are dropped to no focus.
        if (focus.w > 0.5f && ((Vector3)focus - transform.position).sqrMagnitude > 3600f)
            focus = Vector4.zero; // Too far away to be a real focus.
        _focus.Value = focus;
    }

    // The model is replaced on every outfit change, discarding anything attached to the old one.
    private void AttachToModel()
    {
        var animator = _animation != null ? _animation.Animator : null;
        // Reattaches only when the animator reference changes, i.e. after a model swap.
        if (animator == _ikAnimator) return;

        _ikAnimator = animator;
        if (animator == null) return;

        _ik = animator.GetComponent<HeadLookIK>();
        if (_ik == null) _ik = animator.gameObject.AddComponent<HeadLookIK>();
        _ik.Source = this;
    }

    // The thing under the player's own crosshair or dot: a target first, then the nearest interactable ahead.
    private bool PickFocus(out Vector3 point)
    {
        point = default;

        MonoBehaviour target = TargetingClient.Hard != null ? TargetingClient.Hard : TargetingClient.Soft;
        // Never look at yourself, whether targeted via this component or via its PlayerIdentity.
        if (target == this || (target is PlayerIdentity self && self.gameObject == gameObject)) target = null;

        if (target == null) target = NearestInteractable();
        if (target == null) return false;

        // Monsters are aimed at 75% of their nameplate height; everything else 0.6 units above its
        // pivot.
        point = target is Monster monster
            ? monster.transform.position + Vector3.up * monster.NameHeight * 0.75f
            : target is PlayerIdentity other
                ? other.transform.position + Vector3.up * 0.6f
                : target.transform.position + Vector3.up * 0.6f;
        return true;
    }

    private Interactable NearestInteractable()
    {
        Interactable best = null;
        // Starts at the range squared, so only interactables within _interactableRange count;
        // height is ignored.
        float bestDistance = _interactableRange * _interactableRange;

        foreach (var candidate in Interactable.All)
        {
            if (candidate == null || !candidate.Available) continue;

            var delta = candidate.transform.position - transform.position;
            delta.y = 0f;
            float distance = delta.sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = candidate; }
        }

        return best;
    }
}
