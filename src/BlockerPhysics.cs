using UnityEngine;

/// <summary>Pushes bodies back out of colliders on the Blocker layer, horizontally only.</summary>
public static class BlockerPhysics
{
    public const string LayerName = "Blocker";

    /// <summary>
    /// Shared buffer: hits past 16 are dropped, and calls must not overlap, as with other
    /// main-thread physics queries.
    /// </summary>
    static readonly Collider[] Overlaps = new Collider[16];

    /// <summary>
    /// Looked up on each read; callers pass it in as PushOut's mask.
    /// </summary>
    public static int Mask => LayerMask.GetMask(LayerName);   // 0 until the Blocker layer exists

    /// <summary>Where a body with this collider ends up after being pushed out of any Blocker it's (horizontally)
    /// overlapping, capsule `position`×`rotation` standing in for it.  Up to three passes; Y stays put: a body
    /// never climbs onto a blocker.</summary>
    public static Vector3 PushOut(CapsuleCollider body, Vector3 position, Quaternion rotation, int mask)
    {
        // A zero mask, no Blocker layer, leaves the position as it is.
        if (body == null || mask == 0) return position;
        float startY = position.y;
        // Overlap test along the capsule's axis between the centers of its two hemispheres.
        float halfAxis = Mathf.Max(0f, body.height * 0.5f - body.radius);
        for (int pass = 0; pass < 3; pass++)
        {
            Vector3 at = position + rotation * body.center;
            var scene = body.gameObject.scene.GetPhysicsScene();
            // The axis is taken as world vertical whatever the rotation, so a tilted capsule is
            // tested upright.
            int overlapping = scene.OverlapCapsule(at + Vector3.up * halfAxis, at - Vector3.up * halfAxis,
                body.radius, Overlaps, mask, QueryTriggerInteraction.Ignore);
            bool moved = false;
            for (int i = 0; i < overlapping; i++)
            {
                var other = Overlaps[i];
                if (Physics.ComputePenetration(body, position, rotation, other,
                    other.transform.position, other.transform.rotation, out var direction, out float distance))
                {
                    // Vertical push is dropped, so a body is only moved sideways, never lifted or
                    // pressed down.
                    direction.y = 0f;
                    position += direction * distance;
                    moved = true;
                }
            }
            // Stops early once a pass moves nothing; three passes bound the cost when pushes
            // between two blockers keep undoing each other.
            if (!moved) break;
        }
        // Restores the starting height in case anything shifted Y.
        position.y = startY;
        return position;
    }
}
