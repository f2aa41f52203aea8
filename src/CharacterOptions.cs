/*
 * Static tables of the selectable classes and kit colours, with index checks. ClassName and
 * ColorAt return "?" and white for out-of-range indices instead of throwing.
 */
using UnityEngine;

/// <summary>What a character can be: the classes and the colours of their kit.</summary>
public static class CharacterOptions
{
    public const int MaxCharactersPerAccount = 3;

    public static readonly string[] Classes =
    {
        "Knight", "Wizard", "Hooded", "Antlered",
    };

    public static readonly Color[] Colors =
    {
        new Color32(196, 72, 60, 255),
        new Color32(224, 146, 52, 255),
        new Color32(232, 204, 84, 255),
        new Color32(110, 160, 72, 255),
        new Color32(64, 150, 140, 255),
        new Color32(70, 110, 190, 255),
        new Color32(140, 92, 180, 255),
        new Color32(236, 228, 210, 255),
    };

    /// <summary>
    /// Valid indices run from 0 to one less than the table length; with four classes, 3 is valid
    /// and 4 is not.
    /// </summary>
    public static bool IsValidClass(int index) => index >= 0 && index < Classes.Length;
    public static bool IsValidColor(int index) => index >= 0 && index < Colors.Length;

    public static string ClassName(int index) =>
        IsValidClass(index) ? Classes[index] : "?";

    public static Color ColorAt(int index) =>
        IsValidColor(index) ? Colors[index] : Color.white;
}
