using FishNet;
using UnityEngine;

/// <summary>
/// Where each dungeon's scene loads, and where it stands in the world.
/// </summary>
public static class DungeonCatalog
{
    public struct Dungeon
    {
        public string Id;
        public string Scene;
        public string Name;
        public string Short;
        public bool Personal;
        public Vector3 Centre;
        /// <summary>
        /// Measured flat, ignoring height: see TryGetAt.
        /// </summary>
        public float Radius;        // standing within this far counts as inside
    }

    public const string GolemCave = "golem_cave";
    public const string Homestead = "homestead";

    public static readonly Dungeon[] All =
    {
        new() { Id = GolemCave, Scene = "GolemCave", Name = "Golem Cave", Short = "golem",
                Centre = new Vector3(300f, 0f, 300f), Radius = 80f },
        new() { Id = Homestead, Scene = "Homestead", Name = "Homestead", Short = "home", Personal = true,
                Centre = new Vector3(-300f, 0f, 300f), Radius = 40f },
    };

    /// <remarks>Interiors are checked before the dungeons: inside one, its area names the dungeon,
    /// if it has one.</remarks>
    public static bool TryGetAt(Vector3 position, out Dungeon dungeon)
    {
        // Inside an interior with no area, or an area that matches no dungeon, this returns false
        // even if the point is within a dungeon's radius.
        if (InteriorCatalog.TryGetAt(position, out InteriorCatalog.Interior interior))
        {
            dungeon = default;
            return interior.Area != null && TryGet(interior.Area, out dungeon);
        }

        // First match in All wins, so overlapping circles resolve by array order.
        foreach (Dungeon candidate in All)
        {
            Vector3 offset = position - candidate.Centre;
            // Height is dropped, so the test is a vertical cylinder. For example, a point at (350,
            // 20, 300) is 50 from the golem cave centre and so counts as inside it.
            offset.y = 0f;
            if (offset.magnitude <= candidate.Radius)
            {
                dungeon = candidate;
                return true;
            }
        }

        dungeon = default;
        return false;
    }

    /// <summary>Matches a dungeon id, its short name, or its display name, ignoring case.</summary>
    public static bool TryGet(string idOrShort, out Dungeon dungeon)
    {
        foreach (Dungeon candidate in All)
        {
            // The id, short name and display name are all tried against the same input, so a short
            // name must not equal another dungeon's id or name.
            if (string.Equals(candidate.Id, idOrShort, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.Short, idOrShort, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.Name, idOrShort, System.StringComparison.OrdinalIgnoreCase))
            {
                dungeon = candidate;
                return true;
            }
        }

        dungeon = default;
        return false;
    }
}
