using UnityEngine;

static class VectorFlatExtensions
{
    /// <summary>The same vector with its height dropped.</summary>
    public static Vector3 Flat(this Vector3 v)
    {
        // Keeps x and z as they are and sets y to zero, so a distance taken on the result is
        // measured across the ground only.
        return new Vector3(v.x, 0f, v.z);
    }
}
