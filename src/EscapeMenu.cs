using FishNet;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The menu Escape opens in the world: resume, back to character select, log out, and the Tab
/// and Shift+Tab targeting priorities (those two buttons sit in this view but are wired by
/// TargetingClient). Gameplay input reads <see cref="IsOpen"/> and pauses while it is showing.
///
/// It runs after the other scripts, so by the time it reads Escape every panel, the chat line
/// and the target have already said whether they took that press this frame.
/// </summary>
[DefaultExecutionOrder(100)]
[RequireComponent(typeof(UIDocument))]
public class EscapeMenu : MonoBehaviour
{
    /// <summary>Whether the menu is showing; gameplay input is ignored while it is.</summary>
    public static bool IsOpen { get; private set; }

    private NetworkManager _networkManager;
    private VisualElement _root;

    private void Start()
    {
        // The dedicated server has no screen, so the menu turns itself off before touching the UI.
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = InstanceFinder.NetworkManager;

        VisualElement doc = GetComponent<UIDocument>().rootVisualElement;
        _root = doc.Q<VisualElement>("escape-root");
        doc.Q<Button>("escape-resume-button").clicked += () => SetOpen(false);
        doc.Q<Button>("escape-character-button").clicked += ReturnToCharacterSelect;
        doc.Q<Button>("escape-logout-button").clicked += LogOut;
        _root.style.display = DisplayStyle.None;
    }

    private void OnDestroy()
    {
        IsOpen = false;
    }

    private void Update()
    {
        // Outside the world there is nothing to pause; leaving it also closes the menu.
        if (!CharacterScreen.InWorld)
        {
            if (IsOpen) SetOpen(false);
            return;
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame || EscapeTakenThisFrame()) return;
        SetOpen(!IsOpen);
    }

    // A press that closed a panel or the chat line, or cleared the target, isn't the menu's.
    private static bool EscapeTakenThisFrame() =>
        ChatBox.OwnsEscapeThisFrame || BagPanel.OwnsEscapeThisFrame || StoragePanel.OwnsEscapeThisFrame
        || CraftingPanel.OwnsEscapeThisFrame || TravelPanel.OwnsEscapeThisFrame || TalentPanel.OwnsEscapeThisFrame
        || SpellBook.OwnsEscapeThisFrame || MapSystem.OwnsEscapeThisFrame || ProfessionsPanel.OwnsEscapeThisFrame
        || QuestClient.OwnsEscapeThisFrame || DungeonFinderPanel.OwnsEscapeThisFrame || TargetingClient.OwnsEscapeThisFrame;

    private void SetOpen(bool open)
    {
        IsOpen = open;
        _root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open) _root.BringToFront();
    }

    private void ReturnToCharacterSelect()
    {
        SetOpen(false);
        // The server saves and despawns the character, then sends the list again.
        if (_networkManager.ClientManager.Started)
            _networkManager.ClientManager.Broadcast(new ReturnToCharacterSelectBroadcast());
    }

    private void LogOut()
    {
        SetOpen(false);
        // Told first, so the disconnect reads "You logged out." rather than a lost connection.
        LoginScreen login = FindAnyObjectByType<LoginScreen>();
        if (login != null) login.ExpectLogout();
        _networkManager.ClientManager.StopConnection();
    }
}
