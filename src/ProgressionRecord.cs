/*
 * Player progression: XP, level, per-skill XP, talents, and several garlands of points.
 * ActivePoints is the garland at ActiveGarland.
 */
using UnityEngine;

public class ProgressionRecord
{
    public int Xp;
    public int ActiveGarland;
    public int[][] Garlands;
    public int[] ActivePoints => Garlands[ActiveGarland];
    public int[] Talents;

    public int Level = 1;
    public System.Collections.Generic.Dictionary<string, int> SkillXp
        = new System.Collections.Generic.Dictionary<string, int>();
}
