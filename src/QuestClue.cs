/// <summary>
/// Passes inspection of this clue's Id to the quest manager, or returns an empty string when there
/// is none.
/// </summary>
public class QuestClue : Interactable
{
    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        return QuestManager.Instance != null ? QuestManager.Instance.Inspect(player, Id) : "";
    }
}
