using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The character select screen: after login it lists the account's characters with the server's
/// message, and enters the world with one, deletes one, or creates one with the
/// <see cref="CharacterCustomizer"/> on the same object. Hidden while the player is in the world;
/// the server's next list (after a return to character select) brings it back.
///
/// Elements are looked up only by their names in the UXML, so renaming one there breaks
/// the lookup here.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class CharacterScreen : MonoBehaviour
{
    /// <summary>
    /// True once the local player has chosen a character and it has started on this client; false
    /// on the login and character screens.
    /// </summary>
    public static bool InWorld { get; private set; }

    private NetworkManager _networkManager;
    private CharacterCustomizer _customizer;

    private VisualElement _root;
    private VisualElement _select;
    private VisualElement _create;
    private ScrollView _list;
    private Label _account;
    private Label _status;
    private Button _enter;
    private Button _delete;
    private TextField _name;
    private DropdownField _class;
    private DropdownField _color;
    private TextField _hen;

    private string _selectedId;
    private bool _entering;

    private void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            gameObject.SetActive(false);
            return;
        }

        _networkManager = InstanceFinder.NetworkManager;
        _networkManager.ClientManager.RegisterBroadcast<CharacterListBroadcast>(OnCharacterList);
        _networkManager.ClientManager.RegisterBroadcast<CreateCharacterResultBroadcast>(OnCreateResult);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
        _customizer = GetComponent<CharacterCustomizer>();

        var root = GetComponent<UIDocument>().rootVisualElement;
        _root = root.Q<VisualElement>("character-root");
        _select = root.Q<VisualElement>("character-select");
        _create = root.Q<VisualElement>("character-panel");
        _list = root.Q<ScrollView>("character-list");
        _account = root.Q<Label>("character-account");
        _status = root.Q<Label>("character-status");
        _enter = root.Q<Button>("enter-button");
        _delete = root.Q<Button>("delete-button");
        _name = root.Q<TextField>("name-field");
        _class = root.Q<DropdownField>("class-field");
        _color = root.Q<DropdownField>("color-field");
        _hen = root.Q<TextField>("hen-field");

        _class.choices = new List<string>(CharacterOptions.Classes);
        var colors = new List<string>();
        for (var i = 0; i < CharacterOptions.Colors.Length; i++) colors.Add($"Colour {i + 1}");
        _color.choices = colors;
        // Set without notifying, so the defaults don't reach the customizer before it is shown.
        _class.SetValueWithoutNotify(_class.choices[0]);
        _color.SetValueWithoutNotify(colors[0]);
        _class.RegisterValueChangedCallback(_ => ShowOutfit());
        _color.RegisterValueChangedCallback(_ => ShowOutfit());

        _enter.clicked += Enter;
        _delete.clicked += Delete;
        root.Q<Button>("new-character-button").clicked += () => ShowCreation(true);
        root.Q<Button>("back-button").clicked += () => ShowCreation(false);
        root.Q<Button>("create-character-button").clicked += Create;

        _root.style.display = DisplayStyle.None;
    }

    private void OnDestroy()
    {
        // InWorld is static and outlives this component.
        InWorld = false;
        if (_networkManager == null) return;

        _networkManager.ClientManager.UnregisterBroadcast<CharacterListBroadcast>(OnCharacterList);
        _networkManager.ClientManager.UnregisterBroadcast<CreateCharacterResultBroadcast>(OnCreateResult);
        _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
    }

    private void Update()
    {
        // After Enter or a passed create, the world is entered once this client's own character
        // has started here (PlayerIdentity.Active); the spawn may come before or after the result.
        if (!_entering) return;
        foreach (var identity in PlayerIdentity.Active)
        {
            if (identity == null || !identity.IsOwner) continue;

            _entering = false;
            InWorld = true;
            ShowCreation(false);
            _root.style.display = DisplayStyle.None;
            return;
        }
    }

    // --- Actions ---

    private void Enter()
    {
        if (_selectedId == null || _entering) return;

        _entering = true;
        SetStatus("Entering the world...");
        _networkManager.ClientManager.Broadcast(new SelectCharacterBroadcast { CharacterId = _selectedId });
    }

    private void Delete()
    {
        if (_selectedId == null || _entering) return;

        _networkManager.ClientManager.Broadcast(new DeleteCharacterBroadcast { CharacterId = _selectedId });
    }

    private void Create()
    {
        if (_entering) return;

        var name = _name.value.Trim();
        // The same rules the server applies, so a bad name is refused without a round trip.
        if (!AccountRules.IsValidNewCharacter(name, _class.index, _color.index, out var problem))
        {
            SetStatus(problem);
            return;
        }

        SetStatus("Creating...");
        _networkManager.ClientManager.Broadcast(new CreateCharacterBroadcast
        {
            Name = name,
            ClassIndex = _class.index,
            ColorIndex = _color.index,
            Appearance = (_customizer != null ? _customizer.Current : Appearance.Default).Format(),
            ChickenName = _hen.value.Trim(),
        });
    }

    private void ShowCreation(bool creating)
    {
        _select.style.display = creating ? DisplayStyle.None : DisplayStyle.Flex;
        _create.style.display = creating ? DisplayStyle.Flex : DisplayStyle.None;
        if (_customizer == null) return;

        _customizer.SetVisible(creating);
        if (creating) ShowOutfit();
    }

    private void ShowOutfit()
    {
        if (_customizer != null) _customizer.SetOutfit(_class.index, _color.index);
    }

    private void Pick(string characterId)
    {
        _selectedId = characterId;
        string name = null;
        foreach (var entry in _list.Children())
        {
            var chosen = (string)entry.userData == characterId;
            entry.EnableInClassList("character-entry--selected", chosen);
            if (chosen) name = entry.Q<Button>().text;
        }

        _enter.SetEnabled(name != null);
        _delete.SetEnabled(name != null);
        _enter.text = name != null ? $"Enter as {name}" : "Enter the world";
        _delete.text = name != null ? $"Delete {name}" : "Delete";
    }

    // --- Network responses ---

    private void OnCharacterList(CharacterListBroadcast message, Channel channel)
    {
        // The list is sent after login, after a delete, and when the character has left the world.
        InWorld = false;
        _entering = false;
        var characters = message.Characters ?? new CharacterSummary[0];

        _list.Clear();
        foreach (var character in characters)
        {
            var id = character.Id;
            var row = new VisualElement { userData = id };
            row.AddToClassList("character-entry");
            row.Add(new Button(() => Pick(id)) { text = character.Name });
            row.Add(new Label(CharacterOptions.ClassName(character.ClassIndex)));
            _list.Add(row);
        }

        // The last pick stays picked while it exists; otherwise the first character is.
        var keep = System.Array.Exists(characters, c => c.Id == _selectedId);
        Pick(keep ? _selectedId : characters.Length > 0 ? characters[0].Id : null);

        _account.text = message.AccountName;
        SetStatus(message.Message);
        ShowCreation(false);
        _root.style.display = DisplayStyle.Flex;
    }

    private void OnCreateResult(CreateCharacterResultBroadcast message, Channel channel)
    {
        SetStatus(message.Message);
        Debug.Log($"[Characters] {message.Message}");
        // A created character is spawned straight away, so the world is entered next.
        if (message.Passed) _entering = true;
    }

    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        // A lost connection leaves the world; the login screen takes over.
        if (args.ConnectionState != LocalConnectionState.Stopped) return;

        InWorld = false;
        _entering = false;
        ShowCreation(false);
        _root.style.display = DisplayStyle.None;
    }

    private void SetStatus(string message) => _status.text = message;
}
