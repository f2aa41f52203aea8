using System;
using UnityEngine;

/// <summary>
/// Puts the wielded weapon in a player's hand.
///
/// The weapon model is chosen from what the player's progress says is wielded, and the grip is a
/// matter of arithmetic over the hand's bones and the model's own bounds.
/// </summary>
public class PlayerWeaponVisual : MonoBehaviour
{
    /// <summary>One weapon a player can wield.</summary>
    [Serializable]
    public struct Entry
    {
        public string ItemId;
        public GameObject Prefab;

        [Tooltip("Extra offset (metres, hand space) on top of the grip worked out from the fingers.")]
        public Vector3 Position;
        [Tooltip("Extra tilt on top of the grip: X tips the blade down/up, Y swings it in/out, Z rolls it.")]
        public Vector3 Euler;
        /// <summary>
        /// Zero or negative falls back to 1. Grip divides the scale by the hand's lossy scale.
        /// </summary>
        public float Scale;
    }

    /// <summary>
    /// Writes the weapon's local position, rotation and scale so it is held the way a hand holds this kind
    /// of thing.
    ///
    /// The grip is worked out, not tuned: the weapon's own length is its widest bounding axis. That
    /// direction becomes the hand's reach (hand space spans the same metres at every player scale),
    /// placed toward the fingers.
    /// </summary>
    public static void Grip(Transform weapon, Animator animator, Entry entry, Vector3? position = null, Vector3? euler = null)
    {
        // The weapon must already be parented to the hand, since all bone positions are measured
        // in hand space.
        Transform hand = weapon.parent;
        // Measured at this player's scale, so the reach is the same metres at every size.
        Vector3 Local(HumanBodyBones bone, Vector3 fallback)
        {
            Transform target = animator.GetBoneTransform(bone);
            return target != null ? hand.InverseTransformPoint(target.position) : fallback;
        }
        // This is clamped above zero so the divisions below never hit a zero scale.
        float scale = Mathf.Max(0.0001f, hand.lossyScale.x);
        // Without the bone, the fallback is 0.09 m along the hand's right axis, converted to hand
        // units. At scale 2 that is 0.045.
        Vector3 grip = Local(HumanBodyBones.RightMiddleProximal, Vector3.right * 0.09f / scale);   // toward the fingers
        Vector3 reach = grip.normalized;
        // Index minus little finger spans the width of the knuckles. The fallbacks give forward
        // minus back, so without those bones it is (0,0,2).
        Vector3 chord = Local(HumanBodyBones.RightIndexProximal, Vector3.forward) - Local(HumanBodyBones.RightLittleProximal, Vector3.back);
        // The span is projected off reach so that chord and reach are perpendicular for
        // LookRotation.
        chord = Vector3.ProjectOnPlane(chord, reach).normalized;                                    // blade direction, across the hand
        Vector3 up = Vector3.Cross(reach, chord);
        // up is flipped to the thumb's side of the hand.
        if (Vector3.Dot(Local(HumanBodyBones.RightThumbProximal, up), up) < 0f) up = -up;

        // The weapon's frame is read off its bounds: its widest span is its length, pointing to the
        // side the bounds lean to, and the next widest span is across it.
        Bounds box = LocalBounds(weapon);
        Vector3 size = box.size;
        // The index of the largest size component is chosen; ties go to x, then y.
        int along = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Vector3 reachAxis = Vector3.zero;
        // The length axis points to the side where the bounds' center lies, usually the blade end
        // away from a hilt at the origin.
        reachAxis[along] = box.center[along] >= 0f ? 1f : -1f;
        // This is the larger of the two remaining axes.
        int across = along == 0 ? (size.y >= size.z ? 1 : 2)
            : along == 1 ? (size.x >= size.z ? 0 : 2)
            : (size.x >= size.y ? 0 : 1);
        Vector3 inHand = Vector3.zero;
        inHand[across] = 1f;

        Quaternion build = Quaternion.LookRotation(chord, reach);
        Quaternion tilt = Quaternion.Euler(euler ?? entry.Euler);
        Quaternion measured = Quaternion.LookRotation(reachAxis, inHand);
        // Inverse(measured) maps the model's own length and width axes onto identity, then tilt is
        // applied, then build aligns them with chord and reach.
        weapon.localRotation = build * tilt * Quaternion.Inverse(measured);

        Vector3 sideways = up * (0.025f / scale);                      // the edge is a little off the grip
        // The weapon sits three quarters of the way to the middle knuckle, nudged 0.025 m toward
        // the thumb. The extra offset is in metres, so it is divided by scale.
        weapon.localPosition = grip * 0.75f + sideways + (position ?? entry.Position) / scale;
        weapon.localScale = Vector3.one * ((entry.Scale > 0f ? entry.Scale : 1f) / scale);
    }

    private static Bounds LocalBounds(Transform weapon)
    {
        // With no meshes this returns a zero box at the origin. Length then becomes +x, and across
        // becomes y.
        Bounds box = new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        foreach (MeshFilter filter in weapon.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            Bounds b = filter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = b.center + Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                // Each of the 8 corners is carried through its child transform into the weapon
                // root's space, so rotated or scaled children are measured correctly.
                Vector3 inHand = weapon.InverseTransformPoint(filter.transform.TransformPoint(point));
                if (!any) { box = new Bounds(inHand, Vector3.zero); any = true; }
                else box.Encapsulate(inHand);
            }
        }
        return box;
    }

    [SerializeField] private Entry[] _weapons = Array.Empty<Entry>();

    private PlayerProgress _progress;
    private PlayerAnimation _animation;
    private Animator _shownOn;
    private string _shownId;
    private GameObject _weapon;

    private static Vector3? _testPosition;
    private static Vector3? _testEuler;

    private void Awake()
    {
        _progress = GetComponent<PlayerProgress>();
        _animation = GetComponent<PlayerAnimation>();
        // Test grip from the command line: -weaponpose x,y,z,ex,ey,ez.
        string[] args = Environment.GetCommandLineArgs();
        int flag = Array.IndexOf(args, "-weaponpose");
        if (flag >= 0 && flag + 1 < args.Length)
        {
            string[] parts = args[flag + 1].Split(',');
            // Parsing uses the invariant culture so that "0.1" reads the same on every locale.
            float F(int i) => float.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture);
            // Only exactly six values set the test pose. It is static, so it applies to every
            // player.
            if (parts.Length == 6) { _testPosition = new Vector3(F(0), F(1), F(2)); _testEuler = new Vector3(F(3), F(4), F(5)); }
        }
    }

    /// <summary>Sets which weapons a player can wield, and their models.</summary>
    public void Configure(Entry[] weapons) => _weapons = weapons;

    private void LateUpdate()
    {
        if (_progress == null || _animation == null) return;
        Animator animator = _animation.Animator;
        string wanted = _progress.WeaponItemId ?? string.Empty;
        // The weapon is rebuilt only when the rig or the weapon id changes, not every frame.
        if (animator == _shownOn && wanted == _shownId) return;

        // A new rig or a new weapon: take the old one off and put the new one on.
        _shownOn = animator;
        _shownId = wanted;
        if (_weapon != null) Destroy(_weapon);
        _weapon = null;
        if (animator == null || wanted.Length == 0)
        {
            if (wanted.Length > 0) Debug.Log($"[Weapon] {name}: {wanted} but no model yet");
            return;
        }
        Transform hand = animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
        // Non-human rigs, or rigs without a right hand bone, show no weapon.
        if (hand == null) return;

        foreach (Entry entry in _weapons)
        {
            // The first entry with this id and a prefab wins. With no match, nothing is shown
            // until the rig or id changes again.
            if (entry.ItemId != wanted || entry.Prefab == null) continue;
            _weapon = Instantiate(entry.Prefab, hand);
            Grip(_weapon.transform, animator, entry, _testPosition, _testEuler);
            // A held model needs no colliders.
            foreach (Collider col in _weapon.GetComponentsInChildren<Collider>(true)) Destroy(col);
            Renderer r = _weapon.GetComponentInChildren<Renderer>();
            Debug.Log($"[Weapon] {name} holds {wanted} on {hand.name} (size {(r != null ? r.bounds.size : Vector3.zero)}, at {_weapon.transform.position})");
            return;
        }
    }
}
