/*
 * Defines item assets and checks new account and character input. Each AccountRules check returns
 * false and puts a message in error for the first rule that fails. The account and character
 * checks both run the username check first, so every caller gets the same name message.
 */
using UnityEngine;

/// <summary>
/// This attribute adds an Items/ItemData entry to the editor's create menu, so each item is made as
/// an asset rather than built in code.
/// </summary>
[CreateAssetMenu(fileName = "ItemData", menuName = "Items/ItemData")]
public class ItemData : ScriptableObject
{
    public string itemName;
    public int itemSellValue;
    public int itemBuyValue;
    public string itemDescription;
    public Sprite itemIcon;
    public bool stackable;
    public int MaxAmount;

    public enum itemTypes
    {
        None,
        Weapon,
        Armor,
        Consumable,
        CraftingMaterial
    }
}

public static class AccountRules
{
    public const int MinUsernameLength = 3;
    public const int MaxUsernameLength = 16;
    public const int MinPasswordLength = 8;

    /// <summary>
    /// Names show over heads and in mentions, so only letters, numbers and underscore are allowed - no
    /// spaces, so "@name" always means one character.
    /// </summary>
    public static bool IsValidUsername(string username, out string error)
    {
        // error has to be assigned on every path, and a name that passes leaves it null.
        error = null;
        // Null and empty names fail here as well; with limits 3 and 16, "ab" (2 characters) fails,
        // "abc" passes, and a 17-character name fails.
        if (string.IsNullOrEmpty(username)
            || username.Length < MinUsernameLength || username.Length > MaxUsernameLength)
        {
            error = $"Name must be {MinUsernameLength}-{MaxUsernameLength} characters.";
            return false;
        }

        foreach (char character in username)
        {
            // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII, so "Zoë_2"
            // passes while spaces, "@" and "-" fail.
            if (!char.IsLetterOrDigit(character) && character != '_')
            {
                error = "Name can only use letters, numbers and _.";
                return false;
            }
        }

        return true;
    }

    public static bool IsValidNewAccount(string username, string password, out string error)
    {
        if (!IsValidUsername(username, out error))
        {
            return false;
        }

        // Only length is checked, and a null password gets the same message as a short one.
        if (password == null || password.Length < MinPasswordLength)
        {
            error = $"Password must be at least {MinPasswordLength} characters.";
            return false;
        }

        return true;
    }

    /// <summary>Every dialog spells these rules the same way because they all call <see cref="IsValidUsername"/>.</summary>
    public static bool IsValidNewCharacter(string name, int classIndex, int colorIndex, out string error)
    {
        if (!IsValidUsername(name, out error))
        {
            return false;
        }

        // Class and colour are checked only after the name passes, so at most one message comes
        // back.
        if (!CharacterOptions.IsValidClass(classIndex))
        {
            error = "Pick a class.";
            return false;
        }

        if (!CharacterOptions.IsValidColor(colorIndex))
        {
            error = "Pick a colour.";
            return false;
        }

        return true;
    }
}
