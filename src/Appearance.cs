using System.Globalization;
using UnityEngine;

/// <summary>
/// How a character looks — everything EXCEPT what it wears.
///
/// Body, face, hair, brows, beard, three colors and whether it wears a hat or
/// hood.
///
/// A slot can be empty (-1): no hair, no beard. Index choices wrap around
/// the models that actually exist, so adding more faces or hair later never
/// breaks a save made with fewer.
/// </summary>
[System.Serializable]
public struct Appearance
{
    public const int Masculine = 0;
    public const int Feminine = 1;

    /// <summary>An empty slot: no hair, or no beard.</summary>
    public const int None = -1;

    public int Body;
    public int Face;
    public int Hair;
    public int Brows;
    public int Beard;

    public int Skin;
    public int HairColor;
    public int Eyes;

    /// <summary>Whether the character wears a hat or hood.</summary>
    public bool Headwear;

    public static readonly Color[] SkinTones =
    {
        new Color32(0xff, 0xdc, 0xbc, 0xff),
        new Color32(0xf0, 0xc4, 0xa0, 0xff),
        new Color32(0xde, 0xaa, 0x82, 0xff),
        new Color32(0xc4, 0x8c, 0x64, 0xff),
        new Color32(0xa0, 0x6c, 0x48, 0xff),
        new Color32(0x78, 0x50, 0x36, 0xff),
        new Color32(0x5a, 0x3c, 0x2a, 0xff),
        new Color32(0xc4, 0xd2, 0xa0, 0xff),   // the odd one out
    };

    public static readonly Color[] HairColors =
    {
        new Color32(0x1e, 0x18, 0x14, 0xff),
        new Color32(0x54, 0x38, 0x24, 0xff),
        new Color32(0x8c, 0x5c, 0x34, 0xff),
        new Color32(0xc4, 0x96, 0x54, 0xff),
        new Color32(0xe8, 0xce, 0x8c, 0xff),
        new Color32(0xaa, 0x3e, 0x22, 0xff),
        new Color32(0xc8, 0xc8, 0xc8, 0xff),
        new Color32(0x6e, 0x96, 0x50, 0xff),   // unnatural colors from here on
        new Color32(0x50, 0x6e, 0xaa, 0xff),
        new Color32(0xaa, 0x64, 0xaa, 0xff),
    };

    public static readonly Color[] EyeColors =
    {
        new Color32(0x46, 0x2e, 0x1e, 0xff),
        new Color32(0x3c, 0x6e, 0xa0, 0xff),
        new Color32(0x50, 0x8c, 0x46, 0xff),
        new Color32(0x6e, 0x6e, 0x6e, 0xff),
        new Color32(0xbe, 0x8c, 0x28, 0xff),
        new Color32(0x96, 0x3c, 0xa0, 0xff),
    };

    public static Appearance Default => new()
    {
        Body = Masculine,
        Face = 0,
        Hair = 0,
        Brows = 0,
        Beard = None,
        Skin = 1,
        HairColor = 1,
        Eyes = 0,
        Headwear = true,
    };

    public bool IsFeminine => Body == Feminine;

    /// <summary>Clamp every index into a range the model list actually has — never trust the wire.</summary>
    public Appearance Clamped(int faces, int hairs, int brows, int beards)
    {
        var appearance = this;
        appearance.Body = Body == Feminine ? Feminine : Masculine;
        appearance.Face = Wrap(Face, faces);
        // A negative index or a model list with no hair gives no hair, so -1 survives clamping
        // while other out-of-range values wrap.
        appearance.Hair = Hair < 0 || hairs == 0 ? None : Wrap(Hair, hairs);
        appearance.Brows = Wrap(Brows, brows);
        // Feminine bodies never get a beard, whatever was saved or sent.
        appearance.Beard = IsFeminine || Beard < 0 || beards == 0 ? None : Wrap(Beard, beards);
        appearance.Skin = Wrap(Skin, SkinTones.Length);
        appearance.HairColor = Wrap(HairColor, HairColors.Length);
        appearance.Eyes = Wrap(Eyes, EyeColors.Length);
        return appearance;
    }

    /// <summary>
    /// Also wraps negative values: Wrap(-1, 4) gives (-1 + 4) % 4 = 3, and Wrap(9, 4) gives 1. A
    /// count of zero gives 0.
    /// </summary>
    static int Wrap(int value, int count) => count > 0 ? (value % count + count) % count : 0;

    /// <summary>The save string: versioned so a later version can add a slot.</summary>
    public string Format()
    {
        // Field order here must match the indices TryParse reads: version, five slots, three
        // colors, headwear flag.
        // Invariant, so a locale's own minus sign never reaches the save string.
        return string.Create(CultureInfo.InvariantCulture,
            $"1,{Body},{Face},{Hair},{Brows},{Beard},{Skin},{HairColor},{Eyes},{(Headwear ? 1 : 0)}");
    }

    public static bool TryParse(string text, out Appearance appearance)
    {
        appearance = Default;
        if (string.IsNullOrEmpty(text)) return false;

        var parts = text.Split(',');
        // Extra fields beyond the tenth are ignored. Any other version, or fewer fields, is
        // rejected and the appearance is left at Default.
        if (parts.Length < 10 || parts[0] != "1") return false;

        var values = new int[10];
        for (int i = 1; i < 10; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
                return false;
        }

        // Values come back unclamped; call Clamped before using them to pick models or colors.
        appearance = new Appearance
        {
            Body = values[1],
            Face = values[2],
            Hair = values[3],
            Brows = values[4],
            Beard = values[5],
            Skin = values[6],
            HairColor = values[7],
            Eyes = values[8],
            Headwear = values[9] != 0,
        };
        return true;
    }
}
