/*
 * Runs each character's Act 1 quest on the server as a single integer step kept in
 * ServerStorage.Progression. Within this class, StepOf reads the step and SetStep is the only
 * writer. Talk, Inspect and OpenCage are called by interactables and move the step on only when it
 * matches what they expect. Boss kills arrive through the static Monster.OnServerDefeated event.
 * Every step change also sets the player's chicken-home flag and pushes a QuestStateBroadcast for
 * the tracker and marker, while Say sends dialogue lines.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

/// <summary>
/// Server side: the Act-1 quest ("Stolen in the Night") and everything that listens for it.
///
/// This owns the quest's outcome, so <see cref="Talk"/>, <see cref="Inspect"/>, <see cref="OpenCage"/>
/// and the boss-defeat handler all run here and never on a client.
///
/// Steps:
///   0 NotStarted      talked to nobody
///   1 AskMaple        Elder Maple: who and why.                  -> AskHollis      (talked)
///   2 AskHollis       Hollis, by the anvil: where.               -> AskNettle      (talked)
///   3 AskNettle       Nettle, at the cooking pot: which way.     -> FollowFeathers (talked)
///   4 FollowFeathers  the trail of feathers                      -> DefeatLeader   (inspected)
///   5 DefeatLeader    defeat the Bandit Leader                   -> FreeHen        (boss down)
///   6 FreeHen         open the cage                              -> ReturnToMaple
///   7 ReturnToMaple   back to Elder Maple                        -> Done
///   8 Done            re-talk only
/// </summary>
public class QuestManager : MonoBehaviour
{
    /// <summary>
    /// The quest key passed to storage on every step read and write.
    /// </summary>
    public const string Act1 = "act1_stolen";
    public const string Title = "Stolen in the Night";
    /// <summary>
    /// Steps are stored as these integers, and checks such as step &gt;= ReturnToMaple or step &lt;
    /// FreeHen depend on their order.
    /// </summary>
    public const int NotStarted = 0;
    public const int AskMaple = 1;
    public const int AskHollis = 2;
    public const int AskNettle = 3;
    public const int FollowFeathers = 4;
    public const int DefeatLeader = 5;
    public const int FreeHen = 6;
    public const int ReturnToMaple = 7;
    public const int Done = 8;

    /// <summary>
    /// These ids are matched against the npcId and clueId the interactables pass in, and the NPC
    /// ids double as marker targets sent to clients.
    /// </summary>
    public const string Maple = "npc-maple";
    public const string Hollis = "npc-hollis";
    public const string Nettle = "npc-nettle";
    public const string CoopClue = "clue-coop";
    public const string FeathersClue = "clue-feathers";

    public static QuestManager Instance { get; private set; }

    /// <summary>
    /// Granted in Finish and quoted in the completion message.
    /// </summary>
    [SerializeField] private int _rewardXp = 300;

    private NetworkManager _networkManager;
    private MeadowServer _server;
    private MeadowInteraction _interaction;

    private void Awake()
    {
        // _server and _interaction are null-checked wherever they are used, but _networkManager is
        // used unchecked by SendState and Say.
        _networkManager = GetComponent<NetworkManager>();
        _server = GetComponent<MeadowServer>();
        _interaction = GetComponent<MeadowInteraction>();
        Instance = this;
    }

    private void Start()
    {
        if (_server != null)
        {
            _server.OnPlayerEnteredWorld += OnEnteredWorld;
        }

        // Static so it can never miss a monster that spawns later, whichever dungeon it lives in.
        Monster.OnServerDefeated += OnMonsterDefeated;
    }

    private void OnDestroy()
    {
        if (_server != null)
        {
            _server.OnPlayerEnteredWorld -= OnEnteredWorld;
        }

        Monster.OnServerDefeated -= OnMonsterDefeated;
        // This stops one manager that is being destroyed from clearing another that has since
        // taken over Instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // ---- Per-player state ---------------------------------------------------

    private static int StepOf(PlayerIdentity player)
    {
        // When Progression is null every player reads as NotStarted, so Talk only ever gives idle
        // lines.
        return ServerStorage.Progression?.GetQuestStep(player.CharacterId, Act1) ?? NotStarted;
    }

    private void SetStep(PlayerIdentity player, int step)
    {
        // SendState is handed the new step directly rather than reading storage again, so the
        // tracker updates even when nothing was stored.
        ServerStorage.Progression?.SetQuestStep(player.CharacterId, Act1, step);
        // ReturnToMaple and every later step keep the hen home.
        player.SetChickenHome(step >= ReturnToMaple); // The hen is home once freed.
        SendState(player, step);
        Debug.Log($"[Quest] {player.DisplayName}: {Act1} step {step}");
    }

    private static string Hen(PlayerIdentity player)
    {
        // Used in every line that names the hen, so a blank name still reads naturally.
        return string.IsNullOrEmpty(player.ChickenName) ? "your hen" : player.ChickenName;
    }

    private string Objective(PlayerIdentity player, int step)
    {
        // NotStarted and Done fall to the empty default; SendState sends its own fixed text for
        // Done.
        switch (step)
        {
            case AskMaple:
                return "Ask Elder Maple on the hamlet green what happened";
            case AskHollis:
                return "Ask Hollis the smith, by the anvil";
            case AskNettle:
                return "Ask Nettle at the cooking pot, west of the green";
            case FollowFeathers:
                return "Follow the trail of feathers west";
            case DefeatLeader:
                return "Enter the Golem Cave and defeat the Bandit Leader";
            case FreeHen:
                return "Free " + Hen(player) + " from the bandits' cage";
            case ReturnToMaple:
                return "Bring " + Hen(player) + " and the town's goods back to Elder Maple";
            default:
                return "";
        }
    }

    // Keeps the tracker and the marker in step with the quest.
    private void SendState(PlayerIdentity player, int step)
    {
        // Players without an active connection, such as someone who has left, get no broadcast,
        // but their stored step is still written by SetStep.
        if (player.Owner == null || !player.Owner.IsActive)
        {
            return;
        }

        (string markerNpc, bool markerTurnIn) = step switch
        {
            AskMaple => (Maple, false),
            AskHollis => (Hollis, false),
            AskNettle => (Nettle, false),
            ReturnToMaple => (Maple, true),
            _ => ("", false)
        };

        // Done and any later value get a completed tracker and no marker; every other step takes
        // its marker from the switch above.
        bool done = step >= Done;
        _networkManager.ServerManager.Broadcast(player.Owner, done
            ? new QuestStateBroadcast
            {
                Title = Title,
                Objective = "Complete. Who buys what the bandits steal?",
                Complete = true,
                MarkerNpc = ""
            }
            : new QuestStateBroadcast
            {
                Title = Title,
                Objective = Objective(player, step),
                MarkerNpc = markerNpc,
                MarkerTurnIn = markerTurnIn
            });
    }

    /// <summary>
    /// Each string becomes one page that QuestClient shows in turn, with the speaker name shown on
    /// each one.
    /// </summary>
    private void Say(PlayerIdentity player, string speaker, params string[] lines)
    {
        if (player.Owner == null || !player.Owner.IsActive)
        {
            return;
        }

        _networkManager.ServerManager.Broadcast(player.Owner, new DialogueBroadcast
        {
            Speaker = speaker,
            Lines = lines
        });
    }

    // ---- Dialogue and clues --------------------------------------------------

    private void OnEnteredWorld(PlayerIdentity player)
    {
        int step = StepOf(player);
        // This is set here because returning players skip SetStep, and without it the flag would
        // not match saved progress.
        player.SetChickenHome(step >= ReturnToMaple);

        if (step == NotStarted)
        {
            // Step 1 is stored before the intro plays, so once Progression persists it, later
            // logins skip the intro and only refresh the tracker.
            SetStep(player, AskMaple);
            Say(player, "Morning",
                $"You wake to a cold, quiet farm. The coop door hangs off one hinge, and {Hen(player)} is gone.",
                "The hook by your door is empty too: your family's heirloom hoe, the one your grandmother tilled this meadow with.",
                "Down on the green, voices are raised. Elder Maple will know what's going on.");
            return;
        }

        SendState(player, step);
    }

    /// <summary>
    /// The npcId and the current step together choose the branch. For example, Maple at step 3
    /// matches no case and falls to Idle, which gives her "Any sign of ..." line.
    /// </summary>
    public string Talk(PlayerIdentity player, string npcId, string npcName)
    {
        int step = StepOf(player);
        string hen = Hen(player);

        switch (npcId)
        {
            // Each advancing branch sends its lines first and then stores the next step, which
            // also refreshes the tracker.
            case Maple when step == AskMaple:
                Say(player, npcName,
                    $"Oh, love. You too? {hen} and the hoe? The Wrens lost their silver, the Ashbys a whole cart of flour.",
                    "Bandits. Three nights running now, and nobody's seen where they go.",
                    "Hollis keeps late hours at the anvil. Ask him what he heard.");
                SetStep(player, AskHollis);
                return "Elder Maple looks worn out.";

            case Hollis when step == AskHollis:
                Say(player, npcName,
                    "Heard them, didn't see them. Boots, a cart, and a hen complaining about the whole business.",
                    "They went past the green, not towards the road. Nettle was up with her stew pot: try her.");
                SetStep(player, AskNettle);
                return "Hollis sets down his hammer.";

            case Nettle when step == AskNettle:
                Say(player, npcName,
                    "Feathers! All down the path to the west, like someone was carrying an unhappy bird.",
                    "Out that way there's nothing but the old Golem Cave, and nobody goes in there. Not with that thing inside.",
                    "...Unless that's exactly why they'd hide there.");
                SetStep(player, FollowFeathers);
                // XP needs a PlayerProgress component, but the step advances either way.
                if (player.TryGetComponent(out PlayerProgress progress))
                {
                    progress.AddXp(FirstQuestXp(progress));
                }

                return "Nettle points west with her ladle.";

            // This case comes before step >= Done, so the turn-in happens exactly once and later
            // talks get the thank-you lines.
            case Maple when step == ReturnToMaple:
                return Finish(player, npcName);

            case Maple when step >= Done:
                Say(player, npcName,
                    $"There's {hen}, fat and fussy as ever. Thank you again, love.",
                    "Keep your ears open in town. Someone's buying what those bandits steal.");
                return "Elder Maple smiles.";

            default:
                // Covers wrong-step talks and unknown ids and returns empty status text.
                Say(player, npcName, Idle(npcId, step, hen));
                return "";
        }
    }

    private string Idle(string npcId, int step, string hen)
    {
        switch (npcId)
        {
            case Maple:
                // Each NPC switches lines once the player reaches that NPC's step. For example,
                // Hollis says the anvil line at step 1 and the blades line from step 2 onward.
                return step < AskMaple ? "Morning, love." : $"Any sign of {hen}? Follow where the others point you.";
            case Hollis:
                return step < AskHollis ? "Anvil's hot if you've something to make." : "Stone and heartstone make the best blades. Bring me what you find.";
            case Nettle:
                return step < AskNettle ? "Stew's on. Mind the ladle." : "West, past the feathers. Do be careful.";
            default:
                return "Hello.";
        }
    }

    public string Inspect(PlayerIdentity player, string clueId)
    {
        int step = StepOf(player);
        string hen = Hen(player);

        switch (clueId)
        {
            // The coop never changes the step, and its text turns once the hen is home at
            // ReturnToMaple or later.
            case CoopClue:
                Say(player, hen + "'s coop", step >= ReturnToMaple
                    ? $"{hen} has made the coop her own again, and is pointedly ignoring you."
                    : $"The latch is snapped clean off. A muddy boot print, a scatter of {hen}'s feathers... and nothing else.");
                return "";

            // Only step 4 advances, and this guarded case has to stay above the plain FeathersClue
            // case or it would never match.
            case FeathersClue when step == FollowFeathers:
                Say(player, "A trail of feathers",
                    "Brown feathers, a dropped flour sack, cart ruts. They lead straight into the Golem Cave.",
                    "The golem's a story to keep people out. Time to go in.");
                SetStep(player, DefeatLeader);
                return "";

            case FeathersClue:
                // Steps 0 to 3 see scattered feathers, and steps 5 and later see the followed
                // trail.
                Say(player, "A trail of feathers", step < FollowFeathers
                    ? "Feathers, scattered along the path west. Odd."
                    : "The trail you followed into the cave.");
                return "";

            default:
                return "";
        }
    }

    // ---- Freeing the hen and finishing ----------------------------------------

    public string OpenCage(PlayerIdentity player)
    {
        int step = StepOf(player);
        string hen = Hen(player);

        // Step 6 moves to 7, which also marks the hen as home through SetStep.
        if (step == FreeHen)
        {
            Say(player, hen, $"{hen} tumbles out of the cage, gives you a look of deep reproach, and settles in at your heels.");
            SetStep(player, ReturnToMaple);
            return $"You free {hen}!";
        }

        // Steps 1 to 5 get the locked message. NotStarted and steps 7 or later fall through to
        // "empty now".
        if (step > NotStarted && step < FreeHen)
        {
            return "The cage is locked. The Bandit Leader must have the key.";
        }

        return "The cage is empty now.";
    }

    private void OnMonsterDefeated(Monster monster)
    {
        // Any boss defeat counts, but only when a DungeonManager exists to say who was in that
        // scene.
        if (!monster.IsBoss || DungeonManager.Instance == null)
        {
            return;
        }

        // Every player who was in this dungeon gets the hoard, not just the last hit.
        foreach (PlayerIdentity player in DungeonManager.Instance.PlayersInScene(monster.gameObject.scene))
        {
            // Null entries count as NotStarted and are skipped by the check below.
            int step = player != null ? StepOf(player) : NotStarted;
            // Only players on the Defeat-the-Leader step are rewarded, so the clue chain can't be
            // skipped and a repeat boss kill never gives the hoe or goods twice.
            if (step != DefeatLeader)
            {
                continue;
            }

            // With no MeadowInteraction on this object no items are given, and the lines and step
            // change below still run.
            _interaction?.GiveItem(player, "heirloom_hoe", 1);
            _interaction?.GiveItem(player, "stolen_goods", 1);
            Say(player, "The Bandit Leader's hoard",
                "Under the leader's cloak: a ring of keys, and propped against the wall, your grandmother's hoe.",
                "Sacks of the town's flour, the Wrens' silver... You gather up what you can carry.");
            SetStep(player, FreeHen);
        }
    }

    private static int FirstQuestXp(PlayerProgress progress)
    {
        // At level 1 the reward is whatever Trees.XpToNext(1) returns, and above level 1 it is a
        // flat 50.
        return progress.Level > 1 ? 50 : Trees.XpToNext(1);
    }

    private string Finish(PlayerIdentity player, string npcName)
    {
        // Takes one stolen_goods and gives nothing back. The result is not checked, so the quest
        // finishes whether or not the exchange went through.
        ServerStorage.Inventory?.TryExchange(player.CharacterId, new[] { new ItemAmount("stolen_goods", 1) }, new ItemAmount[0]);
        // The inventory is sent again so the client's view drops the handed-in goods.
        _interaction?.SendInventoryTo(player);

        if (player.TryGetComponent(out PlayerProgress progress))
        {
            progress.AddXp(_rewardXp);
        }

        Say(player, npcName,
            $"{Hen(player)}! And the hoe! And... is that the Wrens' silver? Oh, everyone come and look!",
            "You've done this whole hamlet a kindness. Folk won't forget it, and they'll come asking you for help, mark me.",
            "But bandits don't eat silver spoons. Someone out there is buying what they steal. Keep your eyes open.");
        // Done is stored last, after the XP and lines, so any later talk with Maple takes the step
        // >= Done branch.
        SetStep(player, Done);
        return $"Quest complete: {Title}. +{_rewardXp} XP.";
    }
}
