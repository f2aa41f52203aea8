using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Where you appear inside a dungeon scene.
/// </summary>
public class DungeonSpawnPoint : MonoBehaviour
{
    /// <summary>First one under the scene's roots, with its position and rotation.</summary>
    public static bool TryFind(Scene scene, out Vector3 position, out Quaternion rotation)
    {
        // Defaults are set first, so callers get identity and zero on false.
        position = default;
        rotation = Quaternion.identity;

        if (!scene.IsValid())
        {
            return false;
        }

        // Inactive objects are searched too. The first root in scene order that holds a spawn
        // point wins.
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            DungeonSpawnPoint spawn = root.GetComponentInChildren<DungeonSpawnPoint>(true);
            if (spawn != null)
            {
                position = spawn.transform.position;
                rotation = spawn.transform.rotation;
                return true;
            }
        }

        return false;
    }
}
