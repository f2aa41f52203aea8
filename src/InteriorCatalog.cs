/*
 * Holds a fixed table of interiors and answers two lookups against it, by ground position and by
 * id. Each interior is a rectangle on the ground plane, given by a centre and half-extents. Both
 * lookups walk All in order and return the first match. When nothing matches, they return false
 * with a default Interior. Only the cottage entry sets Area; the others leave it null.
 */
using UnityEngine;

/// <summary>
/// Every door in the game, and the cosy room behind it.
/// </summary>
public static class InteriorCatalog
{
    public struct Interior
    {
        public string Id;
        public string Name;
        public string Area;
        public Vector3 Centre;
        public Vector2 Half; ///x by z
    }

    public const string Cottage = "cottage";
    public const string MapleHall = "maple-hall";
    public const string Smithy = "smithy";
    public const string Inn = "inn";

    public static readonly Interior[] All =
    {
        new Interior { Id = Cottage, Name = "Your cottage", Area = "homestead",
                       Centre = new Vector3(-300f, 0f, 200f), Half = new Vector2(5f, 3.75f) },
        new Interior { Id = MapleHall, Name = "Elder Maple's hall",
                       Centre = new Vector3(200f, 0f, 0f), Half = new Vector2(6.25f, 5f) },
        new Interior { Id = Smithy, Name = "The smithy",
                       Centre = new Vector3(200f, 0f, 40f), Half = new Vector2(5f, 3.75f) },
        new Interior { Id = Inn, Name = "The Bramble & Hearth",
                       Centre = new Vector3(200f, 0f, 80f), Half = new Vector2(7.5f, 6.25f) }
    };

    /// <summary>Which interior, if any, contains this position. If two overlapped,
    /// the first in the list wins.</summary>
    public static bool TryGetAt(Vector3 position, out Interior interior)
    {
        foreach (var candidate in All)
        {
            // Each half-extent is padded by one unit, so a point up to one unit outside the walls
            // still counts as inside. For the cottage, x from -306 to -294 and z from 195.25 to
            // 204.75 all match. Height (y) is not checked.
            if (Mathf.Abs(position.x - candidate.Centre.x) <= candidate.Half.x + 1f
                && Mathf.Abs(position.z - candidate.Centre.z) <= candidate.Half.y + 1f)
            {
                interior = candidate;
                return true;
            }
        }
        interior = default;
        return false;
    }

    public static bool TryGet(string id, out Interior interior)
    {
        foreach (var candidate in All)
        {
            if (candidate.Id == id)
            {
                interior = candidate;
                return true;
            }
        }
        interior = default;
        return false;
    }
}
