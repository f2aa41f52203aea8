/*
 * Holds a player character's synced identity and builds its visible model. On the server,
 * ApplyCharacter copies a character record into SyncVars (name, class, colour, appearance, hen
 * name) and keeps the account and character ids unsynced. On each client, OnStartClient spawns a
 * model for the class under this object, and later class or appearance changes replace it.
 * SpawnModel hands the new Animator to PlayerAnimation and then recolours it, and a colour change
 * alone recolours only. The static Active list and the OnServerDespawning event let other code
 * find live players and react when one leaves the server.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Unity.Cinemachine;
using UnityEngine;

public class PlayerIdentity : NetworkBehaviour
{
    [Tooltip("Nameplate height above this object's pivot (the collider centre).")]
    [SerializeField] private float _nameHeight = 1.3f;

    [Tooltip("Character model per class, in CharacterOptions.Classes order (built by Meadow Bound > Rebuild Player Characters).")]
    [SerializeField] private GameObject[] _classModels = Array.Empty<GameObject>();
    [Tooltip("The same outfits for the other body type (built alongside _classModels).")]
    [SerializeField] private GameObject[] _altModels = Array.Empty<GameObject>();
    [Tooltip("Model pivot is at the feet; this object's pivot is the collider centre.")]
    [SerializeField] private Vector3 _modelOffset = new(0f, -1f, 0f);

    public readonly SyncVar<string> _displayName = new(string.Empty);
    /// <summary>
    /// Stays -1 until ApplyCharacter writes a class, like the colour index below.
    /// </summary>
    public readonly SyncVar<int> _classIndex = new(-1);
    public readonly SyncVar<int> _colorIndex = new(-1);
    public readonly SyncVar<string> _chickenName = new(string.Empty);
    public readonly SyncVar<bool> _chickenHome = new();
    public readonly SyncVar<string> _appearance = new(string.Empty);

    private MaterialPropertyBlock _block;
    private static readonly int PrimaryColorId = Shader.PropertyToID("_Color_Primary");
    private GameObject _model;

    // Set on the server in ApplyCharacter; not synced to clients.
    public string AccountName { get; private set; }
    public string CharacterId { get; private set; }
    public string DisplayName => _displayName.Value;
    public float NameHeight => _nameHeight;
    public int ClassIndex => _classIndex.Value;
    public int ColorIndex => _colorIndex.Value;
    public string ChickenName => _chickenName.Value;
    public bool ChickenHome => _chickenHome.Value;

    [Server]
    public void SetChickenHome(bool home)
    {
        _chickenHome.Value = home;
    }

    /// <summary>
    /// Subscribing in Awake means the handlers are in place before any synced value arrives.
    /// </summary>
    private void Awake()
    {
        _colorIndex.OnChange += OnColorChanged;
        _classIndex.OnChange += OnClassChanged;
        _appearance.OnChange += OnAppearanceChanged;
    }

    /// <summary>
    /// Shared by all instances and filled only on clients, between OnStartClient and OnStopClient.
    /// Server-only objects never appear in it.
    /// </summary>
    public static readonly List<PlayerIdentity> Active = new();
    public event Action<PlayerIdentity> OnServerDespawning;

    // The model for a class and body type, or null for unknown classes. Classes whose outfit has only one body type fall back to what they have.
    public GameObject ModelFor(int classIndex, bool feminine)
    {
        // Returns null when the class is rejected or the array has no slot for it.
        if (!CharacterOptions.IsValidClass(classIndex) || classIndex >= _classModels.Length) return null;
        var primary = _classModels[classIndex];
        var alternate = classIndex < _altModels.Length ? _altModels[classIndex] : null;
        var primaryLook = primary != null ? primary.GetComponent<CharacterLook>() : null;
        // Picks the alternate only if the primary has a CharacterLook, that look's body type
        // differs from the one asked for, and an alternate exists. For example, asking for
        // feminine when the primary is not feminine and an alternate exists returns the alternate.
        // Otherwise it returns the primary.
        return primaryLook == null || primaryLook.Feminine == feminine || alternate == null ? primary : alternate;
    }

    // Keeps a look within the face, hair, brow and beard counts the class's model offers.
    public Appearance ClampAppearance(int classIndex, Appearance look)
    {
        var model = ModelFor(classIndex, look.IsFeminine);
        var lookable = model != null ? model.GetComponent<CharacterLook>() : null;
        // A model without a CharacterLook allows only one choice in each slot.
        return lookable != null
            ? look.Clamped(lookable.FaceCount, lookable.HairCount, lookable.BrowCount, lookable.BeardCount)
            : look.Clamped(1, 1, 1, 1);
    }

    // Re-dress the model when the look changes later.
    private void OnAppearanceChanged(string prev, string next, bool asServer)
    {
        // Before client start this is skipped, because OnStartClient spawns the model itself. The
        // current class value is used.
        if (!asServer && IsClientInitialized) SpawnModel(_classIndex.Value);
    }

    [Server]
    public void ApplyCharacter(CharacterRecord character)
    {
        AccountName = character.AccountName;
        CharacterId = character.Id;
        _displayName.Value = character.CharacterName;
        _classIndex.Value = character.ClassIndex;
        _colorIndex.Value = character.ColorIndex;
        // A missing appearance is stored as empty rather than null.
        _appearance.Value = character.Appearance ?? string.Empty;
        _chickenName.Value = MeadowServer.CleanHenName(character.ChickenName);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        SpawnModel(_classIndex.Value);
        // Added after the model is spawned, so anything found in Active already has its model.
        Active.Add(this);

        if (!IsOwner) return;

        // Aim the default third-person camera at our own character.
        var vcam = FindAnyObjectByType<CinemachineCamera>();
        if (vcam != null)
        {
            vcam.Follow = transform;
            vcam.LookAt = transform;
        }
    }

    public override void OnStopClient()
    {
        Active.Remove(this);
        base.OnStopClient();
    }

    public override void OnStopServer()
    {
        OnServerDespawning?.Invoke(this);
        base.OnStopServer();
    }

    private void OnColorChanged(int prev, int next, bool asServer)
    {
        // A host gets this callback both as server and as client — skip the server one.
        if (!asServer) ApplyColor(next);
    }

    private void OnClassChanged(int prev, int next, bool asServer)
    {
        // Same guard as the appearance handler, so a client never builds the model twice during
        // start-up.
        if (!asServer && IsClientInitialized) SpawnModel(next);
    }

    private void SpawnModel(int classIndex)
    {
        if (_model != null) Destroy(_model);
        // Cleared at once, so a failed lookup below leaves no stale reference for ApplyColor.
        _model = null;

        // A cosmetic look may differ from the class outfit's own body type.
        bool hasLook = Appearance.TryParse(_appearance.Value, out var look);
        // With a parsed look, the body type comes from the look. Without one, the class's primary
        // outfit is used as it is.
        var prefab = hasLook
            ? ModelFor(classIndex, look.IsFeminine)
            : CharacterOptions.IsValidClass(classIndex) && classIndex < _classModels.Length ? _classModels[classIndex] : null;
        if (prefab == null) return;

        _model = Instantiate(prefab, transform);
        Debug.Log($"[Look] {_displayName.Value}: {prefab.name}{(hasLook ? $" {look.Format()}" : " (outfit look)")}");
        _model.transform.SetLocalPositionAndRotation(_modelOffset, Quaternion.identity);

        if (TryGetComponent<PlayerAnimation>(out var animation))
            animation.SetModel(_model.GetComponent<Animator>());

        // A fresh instance carries no colour, so every spawn must reapply it.
        ApplyColor(_colorIndex.Value);
    }

    private void ApplyColor(int colorIndex)
    {
        // A colour that arrives before a model exists is not lost, because SpawnModel applies it
        // after spawning.
        if (_model == null || !CharacterOptions.IsValidColor(colorIndex)) return;

        var outfitColor = CharacterOptions.ColorAt(colorIndex);

        if (_model.TryGetComponent<CharacterLook>(out var lookable))
        {
            bool hasLook = Appearance.TryParse(_appearance.Value, out var appearance);
            // The last argument is true only when no look parsed, so the outfit's own default look
            // is used.
            lookable.Apply(hasLook ? appearance : lookable.OutfitDefault, outfitColor, !hasLook);
            return;
        }

        // Models without a CharacterLook: recolor every '_Color_Primary' material.
        _block ??= new MaterialPropertyBlock();
        foreach (var renderer in _model.GetComponentsInChildren<Renderer>())
        {
            // Reads the renderer's existing overrides first so that only the primary colour
            // changes. One block is reused for every renderer.
            renderer.GetPropertyBlock(_block);
            _block.SetColor(PrimaryColorId, outfitColor);
            renderer.SetPropertyBlock(_block);
        }
    }
}
