using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A quest-giving NPC: an <see cref="Interactable"/> whose talk is handled by <see cref="QuestManager"/>.
/// Every enabled one is listed in <see cref="All"/>.
/// </summary>
public class QuestNpc : Interactable
{
    public static IReadOnlyList<QuestNpc> All => Npcs;

    private static readonly List<QuestNpc> Npcs = new List<QuestNpc>();

    [SerializeField] private float _nameHeight = 2.2f;

    public float NameHeight => _nameHeight;

    protected override void OnEnable()
    {
        base.OnEnable();
        // Guards against a double add if OnEnable runs twice without OnDisable.
        if (!Npcs.Contains(this))
        {
            Npcs.Add(this);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Removing on disable keeps All free of disabled or destroyed NPCs.
        Npcs.Remove(this);
    }

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        // Runs on the server and passes Id as the NPC key and Label as the shown speaker name.
        return QuestManager.Instance != null ? QuestManager.Instance.Talk(player, Id, Label) : "";
    }
}
