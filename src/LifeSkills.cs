/*
 * Defines ten skill ids as string constants, an array of those ids, a mapping from id to a display
 * title, and one flat XP-to-level curve that every skill shares.
 */
using UnityEngine;
using System;

/// <summary>Ten crafts, each with its own XP track.</summary>
public static class LifeSkills
{
    public const string Foraging = "foraging";
    public const string Crafting = "crafting";
    public const string Cooking = "cooking";
    public const string Smithing = "smithing";
    public const string Farming = "farming";
    public const string Mining = "mining";
    public const string Woodcutting = "woodcutting";
    public const string Fishing = "fishing";
    public const string Carpentry = "carpentry";
    public const string Weaving = "weaving";

    /// <summary>
    /// Lists the ten ids in declaration order; a new constant is not in this array unless it is
    /// also added here.
    /// </summary>
    public static readonly string[] All =
    {
        Foraging, Crafting, Cooking, Smithing, Farming,
        Mining, Woodcutting, Fishing, Carpentry, Weaving
    };

    /// <summary>
    /// Maps an id to its title; any id the switch does not recognise, null included, falls through
    /// the discard and comes back unchanged.
    /// </summary>
    public static string Name(string id) => id switch
    {
        Foraging => "Herbalist",
        Crafting => "Alchemist",
        Cooking => "Culinarian",
        Smithing => "Blacksmith",
        Farming => "Farmer",
        Mining => "Miner",
        Woodcutting => "Woodcutter",
        Fishing => "Fisher",
        Carpentry => "Carpenter",
        Weaving => "Weaver",
        _ => id
    };

    /// <summary>One level per 100 XP, the same flat curve for every skill.</summary>
    public static int LevelFor(int xp) => 1 + Math.Max(0, xp) / 100;
}
