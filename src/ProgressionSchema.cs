using FishNet.Broadcast;
using UnityEngine;

/// <summary>The eight disciplines — classes by function.</summary>
public enum Tree { Blade, Guard, Bow, BlackMagic, WhiteMagic, Wilds, Strength, Agility }

/// <summary>
/// A separate set of four, not tied to the eight disciplines in Tree.
/// </summary>
public enum TalentTree { Steel, Ember, Stone, Bloom }
