// Stand-in for UnityEngine's colliders, Rigidbody and Physics queries (engine stand-in: no physics engine, so queries hit nothing).
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public class Collider : Component
    {
    }

    public class SphereCollider : Collider
    {
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Here the transform moves at once; Unity applies MovePosition to a kinematic body during
        /// the physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>
        /// Every query in this stub finds nothing: Linecast and SphereCast return false,
        /// ComputePenetration reports no overlap and OverlapCapsule returns 0, where Unity tests
        /// the scene's colliders.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return false;
        }
    }

    public struct PhysicsScene
    {
        public int OverlapCapsule(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = Physics.AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    }

    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this SceneManagement.Scene scene) => default;
    }
}
