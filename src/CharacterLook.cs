/*
 * Holds one body model's interchangeable parts and turns a look into which part in each slot is
 * active and which colours its renderers use. The counts tell callers how many options each slot
 * has, and Configure fills every slot from code. Apply chooses either the outfit's defaults or the
 * given look, fits the choice to the part arrays, shows one part per slot, sets headwear from the
 * given look and writes colours through a MaterialPropertyBlock on every child renderer.
 */
using UnityEngine;

/// <summary>
/// Sets how a character looks by switching a body's pieces on and off, and its
/// colours on its materials.
/// </summary>
public class CharacterLook : MonoBehaviour
{
    [SerializeField] private bool _feminine;

    [SerializeField] private GameObject[] _faces = new GameObject[0];
    [SerializeField] private GameObject[] _hairs = new GameObject[0];
    [SerializeField] private GameObject[] _brows = new GameObject[0];
    [SerializeField] private GameObject[] _beards = new GameObject[0];

    [Tooltip("The outfit's own choices, used when a character has no saved look.")]
    [SerializeField] private int _defaultFace;
    [Tooltip("The outfit's own choices, used when a character has no saved look.")]
    [SerializeField] private int _defaultHair = Appearance.None;
    [Tooltip("The outfit's own choices, used when a character has no saved look.")]
    [SerializeField] private int _defaultBrows;
    [Tooltip("The outfit's own choices, used when a character has no saved look.")]
    [SerializeField] private int _defaultBeard = Appearance.None;
    [SerializeField] private GameObject[] _headwear = new GameObject[0];

    /// <summary>
    /// Created on first Apply and reused for every renderer, so no new block is allocated for each
    /// renderer.
    /// </summary>
    private MaterialPropertyBlock _block;

    /// <summary>
    /// Property IDs are looked up once; a material that lacks one of these names ignores that
    /// colour.
    /// </summary>
    private static readonly int PrimaryId = Shader.PropertyToID("_Color_Primary");
    private static readonly int SkinId = Shader.PropertyToID("_Color_Skin");
    private static readonly int HairId = Shader.PropertyToID("_Color_Hair");
    private static readonly int StubbleId = Shader.PropertyToID("_Color_Stubble");
    private static readonly int EyesId = Shader.PropertyToID("_Color_Eyes");

    public bool Feminine => _feminine;
    public int FaceCount => _faces.Length;
    public int HairCount => _hairs.Length;
    public int BrowCount => _brows.Length;
    public int BeardCount => _beards.Length;

    public void Configure(bool feminine,
        GameObject[] faces, GameObject[] hairs, GameObject[] brows, GameObject[] beards,
        GameObject[] headwear, int defaultFace, int defaultHair, int defaultBrows, int defaultBeard)
    {
        _feminine = feminine;
        // The arrays are kept by reference, so later changes to the caller's arrays show here.
        _faces = faces;
        _hairs = hairs;
        _brows = brows;
        _beards = beards;
        _headwear = headwear;
        _defaultFace = defaultFace;
        _defaultHair = defaultHair;
        _defaultBrows = defaultBrows;
        _defaultBeard = defaultBeard;
    }

    /// <summary>The look this outfit starts from: what it was built with.</summary>
    public Appearance OutfitDefault => new()
    {
        Body = _feminine ? Appearance.Feminine : Appearance.Masculine,
        Face = _defaultFace,
        Hair = _defaultHair,
        Brows = _defaultBrows,
        Beard = _defaultBeard,
        Skin = 1,
        HairColor = 1,
        Eyes = 0,
        Headwear = true,
    };

    /// <summary>Show this look's parts and set its colours.</summary>
    /// <param name="outfitColor">The outfit's own colour, applied to its parts of the body.</param>
    public void Apply(Appearance look, Color outfitColor, bool useOutfitDefaultParts)
    {
        var chosen = useOutfitDefaultParts ? OutfitDefault : look;
        chosen = chosen.Clamped(_faces.Length, _hairs.Length, _brows.Length, _beards.Length);

        Show(_faces, chosen.Face);
        Show(_hairs, chosen.Hair);
        Show(_brows, chosen.Brows);
        Show(_beards, chosen.Beard);
        foreach (var piece in _headwear)
        {
            // Headwear always follows the given look, even when the outfit's default parts are
            // used.
            if (piece != null) piece.SetActive(look.Headwear);
        }

        // Colours always come from the given look, not from the chosen one.
        var colors = look.Clamped(1, 1, 1, 1);
        _block ??= new MaterialPropertyBlock();
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Reads the renderer's current block first, so that properties set elsewhere are kept
            // when the block is written back.
            renderer.GetPropertyBlock(_block);
            _block.SetColor(PrimaryId, outfitColor);
            // With default parts, only the primary colour changes, and the skin, hair and eye
            // colours keep whatever the renderer already had.
            if (!useOutfitDefaultParts)
            {
                _block.SetColor(SkinId, Appearance.SkinTones[colors.Skin]);
                _block.SetColor(HairId, Appearance.HairColors[colors.HairColor]);
                // Stubble is drawn halfway between the hair colour and the skin colour.
                _block.SetColor(StubbleId, Color.Lerp(Appearance.HairColors[colors.HairColor], Appearance.SkinTones[colors.Skin], 0.5f));
                _block.SetColor(EyesId, Appearance.EyeColors[colors.Eyes]);
            }
            renderer.SetPropertyBlock(_block);
        }
    }

    /// <summary>
    /// An index outside the array, such as a negative "none", hides every option; empty entries are
    /// skipped.
    /// </summary>
    private static void Show(GameObject[] options, int index)
    {
        for (var i = 0; i < options.Length; i++)
        {
            if (options[i] != null) options[i].SetActive(i == index);
        }
    }
}
