using UnityEngine;

/// <summary>What an action is.</summary>
public enum AbilityKind { Weaponskill, Spell, Instant }

/// <summary>
/// Who an ability may be aimed at. Kept separate from AbilityKind.
/// </summary>
public enum AbilityTarget { Enemy, Ally, Self }

/// <summary>Which enemy to pick first.</summary>
public enum TargetPriority { Nearest, LowestHealth, HighestHealth, CasterFirst }
