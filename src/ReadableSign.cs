using UnityEngine;

/// <summary>
/// A wooden sign or notice board: press the key by it to read its message.
/// The message is placed when the level is built.
/// </summary>
public class ReadableSign : Interactable
{
    [TextArea(2, 6)]
    [SerializeField]
    private string _text = "";

    public void SetText(string text) => _text = text;

    /// <summary>
    /// Every interaction just returns the message as the reply text; an unset sign returns an empty
    /// string.
    /// </summary>
    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
        => _text;
}
