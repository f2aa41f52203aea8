/*
 * Per-dungeon progress: whether it is unlocked, how often it has been cleared, and the best time.
 */
using UnityEngine;

public class DungeonRecord
{
    public bool Unlocked;
    public int Clears;
    public float BestSeconds;
}
