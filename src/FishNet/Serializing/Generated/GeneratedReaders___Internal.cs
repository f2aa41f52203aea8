/*
 * Turns incoming bytes back into the game's network messages, one static read method per type, and
 * registers those methods with FishNet's GenericReader so the library can look up a reader by
 * type. InitializeOnce fills that registry, and from then on the registered method is what decodes
 * a value of its type. Each message reader creates a fresh value, then takes its fields one after
 * another off the same Reader, so every call consumes exactly its own fields and leaves the Reader
 * at whatever follows. Array and enum fields go through the small helper readers below instead of
 * being read inline.
 */
namespace FishNet.Serializing.Generated
{
    using System;
    using System.Runtime.InteropServices;
    using UnityEngine;
    using FishNet.Serializing;

    /// <summary>
    /// The readers that match GeneratedWriters___Internal: one per written type, taking the fields
    /// in the writers' order and widths. Enums come back from the single byte their writer wrote.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        /// <summary>
        /// Runs once when Unity loads the runtime, so every reader below is registered before any
        /// message arrives. It registers the same types as the writers' InitializeOnce.
        /// </summary>
        [RuntimeInitializeOnLoadMethodAttribute]
        private static void InitializeOnce()
        {
            // Each entry pairs a type with its read method wrapped in a Func delegate. Array and
            // enum types get entries of their own, such as string[] right after
            // FarmStateBroadcast, which has the first string-array field.
            GenericReader<FarmStateBroadcast>.SetRead(new Func<Reader, FarmStateBroadcast>(Read___FarmStateBroadcastFishNet_Serializing_Generated));
            // Each primitive array type is registered once however many message fields use it:
            // string[], float[], int[], bool[] and byte[] each appear a single time in this list.
            GenericReader<System.String[]>.SetRead(new Func<Reader, System.String[]>(Read___System_StringArrFishNet_Serializing_Generated));
            GenericReader<System.Single[]>.SetRead(new Func<Reader, System.Single[]>(Read___System_SingleArrFishNet_Serializing_Generated));
            GenericReader<InteractBroadcast>.SetRead(new Func<Reader, InteractBroadcast>(Read___InteractBroadcastFishNet_Serializing_Generated));
            GenericReader<InteractResultBroadcast>.SetRead(new Func<Reader, InteractResultBroadcast>(Read___InteractResultBroadcastFishNet_Serializing_Generated));
            GenericReader<CraftBroadcast>.SetRead(new Func<Reader, CraftBroadcast>(Read___CraftBroadcastFishNet_Serializing_Generated));
            GenericReader<UseItemBroadcast>.SetRead(new Func<Reader, UseItemBroadcast>(Read___UseItemBroadcastFishNet_Serializing_Generated));
            GenericReader<InventoryBroadcast>.SetRead(new Func<Reader, InventoryBroadcast>(Read___InventoryBroadcastFishNet_Serializing_Generated));
            GenericReader<System.Int32[]>.SetRead(new Func<Reader, System.Int32[]>(Read___System_Int32ArrFishNet_Serializing_Generated));
            GenericReader<EquipBroadcast>.SetRead(new Func<Reader, EquipBroadcast>(Read___EquipBroadcastFishNet_Serializing_Generated));
            GenericReader<UnequipBroadcast>.SetRead(new Func<Reader, UnequipBroadcast>(Read___UnequipBroadcastFishNet_Serializing_Generated));
            GenericReader<InteractableStateBroadcast>.SetRead(new Func<Reader, InteractableStateBroadcast>(Read___InteractableStateBroadcastFishNet_Serializing_Generated));
            GenericReader<System.Boolean[]>.SetRead(new Func<Reader, System.Boolean[]>(Read___System_BooleanArrFishNet_Serializing_Generated));
            GenericReader<StorageBroadcast>.SetRead(new Func<Reader, StorageBroadcast>(Read___StorageBroadcastFishNet_Serializing_Generated));
            GenericReader<StorageMoveBroadcast>.SetRead(new Func<Reader, StorageMoveBroadcast>(Read___StorageMoveBroadcastFishNet_Serializing_Generated));
            GenericReader<ClientHelloBroadcast>.SetRead(new Func<Reader, ClientHelloBroadcast>(Read___ClientHelloBroadcastFishNet_Serializing_Generated));
            GenericReader<LoginRequestBroadcast>.SetRead(new Func<Reader, LoginRequestBroadcast>(Read___LoginRequestBroadcastFishNet_Serializing_Generated));
            GenericReader<LoginResponseBroadcast>.SetRead(new Func<Reader, LoginResponseBroadcast>(Read___LoginResponseBroadcastFishNet_Serializing_Generated));
            GenericReader<KickBroadcast>.SetRead(new Func<Reader, KickBroadcast>(Read___KickBroadcastFishNet_Serializing_Generated));
            GenericReader<CharacterListBroadcast>.SetRead(new Func<Reader, CharacterListBroadcast>(Read___CharacterListBroadcastFishNet_Serializing_Generated));
            // CharacterSummary gets its own entry besides the array entry below, so a single
            // summary can be read as well as a whole array of them.
            GenericReader<CharacterSummary>.SetRead(new Func<Reader, CharacterSummary>(Read___CharacterSummaryFishNet_Serializing_Generated));
            GenericReader<CharacterSummary[]>.SetRead(new Func<Reader, CharacterSummary[]>(Read___CharacterSummaryArrFishNet_Serializing_Generated));
            GenericReader<SelectCharacterBroadcast>.SetRead(new Func<Reader, SelectCharacterBroadcast>(Read___SelectCharacterBroadcastFishNet_Serializing_Generated));
            GenericReader<CreateCharacterBroadcast>.SetRead(new Func<Reader, CreateCharacterBroadcast>(Read___CreateCharacterBroadcastFishNet_Serializing_Generated));
            GenericReader<CreateCharacterResultBroadcast>.SetRead(new Func<Reader, CreateCharacterResultBroadcast>(Read___CreateCharacterResultBroadcastFishNet_Serializing_Generated));
            GenericReader<DeleteCharacterBroadcast>.SetRead(new Func<Reader, DeleteCharacterBroadcast>(Read___DeleteCharacterBroadcastFishNet_Serializing_Generated));
            GenericReader<ReturnToCharacterSelectBroadcast>.SetRead(new Func<Reader, ReturnToCharacterSelectBroadcast>(Read___ReturnToCharacterSelectBroadcastFishNet_Serializing_Generated));
            GenericReader<ChatSendBroadcast>.SetRead(new Func<Reader, ChatSendBroadcast>(Read___ChatSendBroadcastFishNet_Serializing_Generated));
            GenericReader<ChatMessageBroadcast>.SetRead(new Func<Reader, ChatMessageBroadcast>(Read___ChatMessageBroadcastFishNet_Serializing_Generated));
            // Every enum that appears as a message field has an entry: ChatKind, PartyAction,
            // PartyMemberKind and PartyRole, each read back through a one-byte helper.
            GenericReader<ChatKind>.SetRead(new Func<Reader, ChatKind>(Read___ChatKindFishNet_Serializing_Generated));
            GenericReader<PartyCommandBroadcast>.SetRead(new Func<Reader, PartyCommandBroadcast>(Read___PartyCommandBroadcastFishNet_Serializing_Generated));
            GenericReader<PartyAction>.SetRead(new Func<Reader, PartyAction>(Read___PartyActionFishNet_Serializing_Generated));
            GenericReader<PartyInviteBroadcast>.SetRead(new Func<Reader, PartyInviteBroadcast>(Read___PartyInviteBroadcastFishNet_Serializing_Generated));
            GenericReader<PartyStateBroadcast>.SetRead(new Func<Reader, PartyStateBroadcast>(Read___PartyStateBroadcastFishNet_Serializing_Generated));
            GenericReader<PartyMemberInfo>.SetRead(new Func<Reader, PartyMemberInfo>(Read___PartyMemberInfoFishNet_Serializing_Generated));
            GenericReader<PartyMemberKind>.SetRead(new Func<Reader, PartyMemberKind>(Read___PartyMemberKindFishNet_Serializing_Generated));
            GenericReader<PartyRole>.SetRead(new Func<Reader, PartyRole>(Read___PartyRoleFishNet_Serializing_Generated));
            GenericReader<PartyMemberInfo[]>.SetRead(new Func<Reader, PartyMemberInfo[]>(Read___PartyMemberInfoArrFishNet_Serializing_Generated));
            GenericReader<DialogueBroadcast>.SetRead(new Func<Reader, DialogueBroadcast>(Read___DialogueBroadcastFishNet_Serializing_Generated));
            GenericReader<QuestStateBroadcast>.SetRead(new Func<Reader, QuestStateBroadcast>(Read___QuestStateBroadcastFishNet_Serializing_Generated));
            GenericReader<TravelMenuBroadcast>.SetRead(new Func<Reader, TravelMenuBroadcast>(Read___TravelMenuBroadcastFishNet_Serializing_Generated));
            GenericReader<TravelRequestBroadcast>.SetRead(new Func<Reader, TravelRequestBroadcast>(Read___TravelRequestBroadcastFishNet_Serializing_Generated));
            // Registered even though its reader takes no bytes: a request with no fields still
            // needs a read method before it can be received.
            GenericReader<DungeonListRequestBroadcast>.SetRead(new Func<Reader, DungeonListRequestBroadcast>(Read___DungeonListRequestBroadcastFishNet_Serializing_Generated));
            GenericReader<DungeonListBroadcast>.SetRead(new Func<Reader, DungeonListBroadcast>(Read___DungeonListBroadcastFishNet_Serializing_Generated));
            GenericReader<DungeonQueueRequestBroadcast>.SetRead(new Func<Reader, DungeonQueueRequestBroadcast>(Read___DungeonQueueRequestBroadcastFishNet_Serializing_Generated));
            GenericReader<DungeonQueueStatusBroadcast>.SetRead(new Func<Reader, DungeonQueueStatusBroadcast>(Read___DungeonQueueStatusBroadcastFishNet_Serializing_Generated));
            GenericReader<DungeonReadyCheckBroadcast>.SetRead(new Func<Reader, DungeonReadyCheckBroadcast>(Read___DungeonReadyCheckBroadcastFishNet_Serializing_Generated));
            GenericReader<System.Byte[]>.SetRead(new Func<Reader, System.Byte[]>(Read___System_ByteArrFishNet_Serializing_Generated));
            GenericReader<DungeonReadyAnswerBroadcast>.SetRead(new Func<Reader, DungeonReadyAnswerBroadcast>(Read___DungeonReadyAnswerBroadcastFishNet_Serializing_Generated));
        }

        /// <summary>
        /// The order is three arrays, then an int, a float and a bool. Growth and WetFor are both
        /// float arrays, so swapping their reads would still decode without error but put each
        /// array in the other's field.
        /// </summary>
        public static FarmStateBroadcast Read___FarmStateBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            // Any field not read below would keep the value that new gives it; here every field is
            // read.
            FarmStateBroadcast value = new FarmStateBroadcast();
            value.Crops = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.Growth = Read___System_SingleArrFishNet_Serializing_Generated(reader);
            value.WetFor = Read___System_SingleArrFishNet_Serializing_Generated(reader);
            value.Eggs = reader.ReadInt32();
            value.NextEggIn = reader.ReadSingle();
            value.HenHome = reader.ReadBoolean();
            return value;
        }
        
        /// <summary>
        /// Every string-array field goes through this one method, including Crops, ItemIds,
        /// EquippedItems, Ids, Names and Lines, so a change here changes how all of them are read.
        /// </summary>
        public static System.String[] Read___System_StringArrFishNet_Serializing_Generated(this Reader reader)
        {
            return reader.ReadArrayAllocated<System.String>();
        }
        
        /// <summary>
        /// Float arrays: Growth, WetFor and the dungeon list's BestSeconds.
        /// </summary>
        public static System.Single[] Read___System_SingleArrFishNet_Serializing_Generated(this Reader reader)
        {
            return reader.ReadArrayAllocated<System.Single>();
        }
        
        /// <summary>
        /// A single string, the interaction's Id.
        /// </summary>
        public static InteractBroadcast Read___InteractBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            InteractBroadcast value = new InteractBroadcast();
            value.Id = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Reads string, bool, string; the Passed flag sits between the two strings, so the second
        /// string starts only after that flag has been read.
        /// </summary>
        public static InteractResultBroadcast Read___InteractResultBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            InteractResultBroadcast value = new InteractResultBroadcast();
            value.Id = reader.ReadStringAllocated();
            value.Passed = reader.ReadBoolean();
            value.Message = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Two strings in a row; reading RecipeId before StationId would decode cleanly but swap
        /// the two ids.
        /// </summary>
        public static CraftBroadcast Read___CraftBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            CraftBroadcast value = new CraftBroadcast();
            value.StationId = reader.ReadStringAllocated();
            value.RecipeId = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// One string, the item to use.
        /// </summary>
        public static UseItemBroadcast Read___UseItemBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            UseItemBroadcast value = new UseItemBroadcast();
            value.ItemId = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Four arrays in a row, typed string, int, int, string. Each is read with its own length,
        /// and nothing here checks that the lengths match one another.
        /// </summary>
        public static InventoryBroadcast Read___InventoryBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            InventoryBroadcast value = new InventoryBroadcast();
            value.ItemIds = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.Quantities = Read___System_Int32ArrFishNet_Serializing_Generated(reader);
            value.EquippedSlots = Read___System_Int32ArrFishNet_Serializing_Generated(reader);
            value.EquippedItems = Read___System_StringArrFishNet_Serializing_Generated(reader);
            return value;
        }
        
        /// <summary>
        /// Int arrays: Quantities, EquippedSlots and the dungeon list's Clears.
        /// </summary>
        public static System.Int32[] Read___System_Int32ArrFishNet_Serializing_Generated(this Reader reader)
        {
            return reader.ReadArrayAllocated<System.Int32>();
        }
        
        /// <summary>
        /// Equipping reads an item id string, while unequipping below reads an int slot.
        /// </summary>
        public static EquipBroadcast Read___EquipBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            EquipBroadcast value = new EquipBroadcast();
            value.ItemId = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// One int, the slot to empty.
        /// </summary>
        public static UnequipBroadcast Read___UnequipBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            UnequipBroadcast value = new UnequipBroadcast();
            value.Slot = reader.ReadInt32();
            return value;
        }
        
        /// <summary>
        /// Ids and Available are read as two separate arrays; their lengths are not compared here.
        /// </summary>
        public static InteractableStateBroadcast Read___InteractableStateBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            InteractableStateBroadcast value = new InteractableStateBroadcast();
            value.Ids = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.Available = Read___System_BooleanArrFishNet_Serializing_Generated(reader);
            return value;
        }
        
        /// <summary>
        /// Bool arrays: Available, IsDungeon and the dungeon list's Found.
        /// </summary>
        public static System.Boolean[] Read___System_BooleanArrFishNet_Serializing_Generated(this Reader reader)
        {
            return reader.ReadArrayAllocated<System.Boolean>();
        }
        
        /// <summary>
        /// The First flag comes before both arrays, so it is read first even though the arrays make
        /// up most of the message.
        /// </summary>
        public static StorageBroadcast Read___StorageBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            StorageBroadcast value = new StorageBroadcast();
            value.First = reader.ReadBoolean();
            value.ItemIds = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.Quantities = Read___System_Int32ArrFishNet_Serializing_Generated(reader);
            return value;
        }
        
        /// <summary>
        /// Two strings, then the Amount as an int, then the ToChest direction flag.
        /// </summary>
        public static StorageMoveBroadcast Read___StorageMoveBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            StorageMoveBroadcast value = new StorageMoveBroadcast();
            value.ChestId = reader.ReadStringAllocated();
            value.ItemId = reader.ReadStringAllocated();
            value.Amount = reader.ReadInt32();
            value.ToChest = reader.ReadBoolean();
            return value;
        }
        
        /// <summary>
        /// One string, the GameVersion.
        /// </summary>
        public static ClientHelloBroadcast Read___ClientHelloBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            ClientHelloBroadcast value = new ClientHelloBroadcast();
            value.GameVersion = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Five fields typed string, string, bool, string, string: CreateAccount is read between
        /// Password and InviteCode, and LoginToken comes last.
        /// </summary>
        public static LoginRequestBroadcast Read___LoginRequestBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            LoginRequestBroadcast value = new LoginRequestBroadcast();
            value.Username = reader.ReadStringAllocated();
            value.Password = reader.ReadStringAllocated();
            value.CreateAccount = reader.ReadBoolean();
            value.InviteCode = reader.ReadStringAllocated();
            value.LoginToken = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// The Passed flag comes before the Message text.
        /// </summary>
        public static LoginResponseBroadcast Read___LoginResponseBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            LoginResponseBroadcast value = new LoginResponseBroadcast();
            value.Passed = reader.ReadBoolean();
            value.Message = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// One string, the Reason.
        /// </summary>
        public static KickBroadcast Read___KickBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            KickBroadcast value = new KickBroadcast();
            value.Reason = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// The Characters array is read whole between AccountName and MaxCharacters, so the int
        /// after it is only reached once every summary has been consumed.
        /// </summary>
        public static CharacterListBroadcast Read___CharacterListBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            CharacterListBroadcast value = new CharacterListBroadcast();
            value.AccountName = reader.ReadStringAllocated();
            value.Characters = Read___CharacterSummaryArrFishNet_Serializing_Generated(reader);
            value.MaxCharacters = reader.ReadInt32();
            value.Message = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Two strings followed by two ints; ClassIndex and ColorIndex share a width, so their
        /// order matters without any error to show a swap.
        /// </summary>
        public static CharacterSummary Read___CharacterSummaryFishNet_Serializing_Generated(this Reader reader)
        {
            CharacterSummary value = new CharacterSummary();
            value.Id = reader.ReadStringAllocated();
            value.Name = reader.ReadStringAllocated();
            value.ClassIndex = reader.ReadInt32();
            value.ColorIndex = reader.ReadInt32();
            return value;
        }
        
        /// <summary>
        /// Each element is read as a CharacterSummary: two strings and two ints per character.
        /// </summary>
        public static CharacterSummary[] Read___CharacterSummaryArrFishNet_Serializing_Generated(this Reader reader)
        {
            return reader.ReadArrayAllocated<CharacterSummary>();
        }
        
        public static SelectCharacterBroadcast Read___SelectCharacterBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            // One string, the chosen character's id.
            SelectCharacterBroadcast value = new SelectCharacterBroadcast();
            value.CharacterId = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// String, int, int, string, string: the two indexes sit between Name and the two trailing
        /// strings.
        /// </summary>
        public static CreateCharacterBroadcast Read___CreateCharacterBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            CreateCharacterBroadcast value = new CreateCharacterBroadcast();
            value.Name = reader.ReadStringAllocated();
            value.ClassIndex = reader.ReadInt32();
            value.ColorIndex = reader.ReadInt32();
            value.Appearance = reader.ReadStringAllocated();
            value.ChickenName = reader.ReadStringAllocated();
            return value;
        }
        
        public static CreateCharacterResultBroadcast Read___CreateCharacterResultBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            CreateCharacterResultBroadcast value = new CreateCharacterResultBroadcast();
            value.Passed = reader.ReadBoolean();
            value.Message = reader.ReadStringAllocated();
            return value;
        }
        
        public static DeleteCharacterBroadcast Read___DeleteCharacterBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DeleteCharacterBroadcast value = new DeleteCharacterBroadcast();
            value.CharacterId = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// One boolean. EscapeMenu broadcasts this message as new
        /// ReturnToCharacterSelectBroadcast() without setting the field, so it carries the field's
        /// default.
        /// </summary>
        public static ReturnToCharacterSelectBroadcast Read___ReturnToCharacterSelectBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            ReturnToCharacterSelectBroadcast value = new ReturnToCharacterSelectBroadcast();
            value.Unused = reader.ReadBoolean();
            return value;
        }
        
        /// <summary>
        /// One string, the typed chat text.
        /// </summary>
        public static ChatSendBroadcast Read___ChatSendBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            ChatSendBroadcast value = new ChatSendBroadcast();
            value.Text = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Kind is read first as a single byte through the ChatKind helper, then the sender's name,
        /// the sender's color as an int, and the text.
        /// </summary>
        public static ChatMessageBroadcast Read___ChatMessageBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            ChatMessageBroadcast value = new ChatMessageBroadcast();
            value.Kind = Read___ChatKindFishNet_Serializing_Generated(reader);
            value.Sender = reader.ReadStringAllocated();
            value.SenderColor = reader.ReadInt32();
            value.Text = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Reads one byte and casts it to ChatKind. A C# enum cast accepts any byte value, so a
        /// number with no named member comes through as that bare number rather than failing.
        /// </summary>
        public static ChatKind Read___ChatKindFishNet_Serializing_Generated(this Reader reader)
        {
            return (ChatKind)reader.ReadUInt8Unpacked();
        }
        
        /// <summary>
        /// The action byte comes before the Target string.
        /// </summary>
        public static PartyCommandBroadcast Read___PartyCommandBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            PartyCommandBroadcast value = new PartyCommandBroadcast();
            value.Action = Read___PartyActionFishNet_Serializing_Generated(reader);
            value.Target = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Same one-byte cast as ChatKind, so only values 0 to 255 can arrive for PartyAction.
        /// </summary>
        public static PartyAction Read___PartyActionFishNet_Serializing_Generated(this Reader reader)
        {
            return (PartyAction)reader.ReadUInt8Unpacked();
        }
        
        /// <summary>
        /// One string, the inviter in From.
        /// </summary>
        public static PartyInviteBroadcast Read___PartyInviteBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            PartyInviteBroadcast value = new PartyInviteBroadcast();
            value.From = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// The whole message is the Members array; an empty party arrives as whatever length the
        /// array carries.
        /// </summary>
        public static PartyStateBroadcast Read___PartyStateBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            PartyStateBroadcast value = new PartyStateBroadcast();
            value.Members = Read___PartyMemberInfoArrFishNet_Serializing_Generated(reader);
            return value;
        }
        
        /// <summary>
        /// Reads a byte, a string, a bool, three ints and a byte. Level, Health and MaxHealth are
        /// three ints in a row, so reordering them would decode cleanly and show a member's level
        /// as their health.
        /// </summary>
        public static PartyMemberInfo Read___PartyMemberInfoFishNet_Serializing_Generated(this Reader reader)
        {
            PartyMemberInfo value = new PartyMemberInfo();
            value.Kind = Read___PartyMemberKindFishNet_Serializing_Generated(reader);
            value.Name = reader.ReadStringAllocated();
            value.IsLeader = reader.ReadBoolean();
            value.Level = reader.ReadInt32();
            value.Health = reader.ReadInt32();
            value.MaxHealth = reader.ReadInt32();
            value.Role = Read___PartyRoleFishNet_Serializing_Generated(reader);
            return value;
        }
        
        /// <summary>
        /// One byte cast to PartyMemberKind, read before the member's Name.
        /// </summary>
        public static PartyMemberKind Read___PartyMemberKindFishNet_Serializing_Generated(this Reader reader)
        {
            return (PartyMemberKind)reader.ReadUInt8Unpacked();
        }
        
        /// <summary>
        /// One byte cast to PartyRole, the last field of each member.
        /// </summary>
        public static PartyRole Read___PartyRoleFishNet_Serializing_Generated(this Reader reader)
        {
            return (PartyRole)reader.ReadUInt8Unpacked();
        }
        
        /// <summary>
        /// Each element goes through the member reader above, so a party of three takes three full
        /// member records in order.
        /// </summary>
        public static PartyMemberInfo[] Read___PartyMemberInfoArrFishNet_Serializing_Generated(this Reader reader)
        {
            return reader.ReadArrayAllocated<PartyMemberInfo>();
        }
        
        /// <summary>
        /// The Speaker string, then the Lines array.
        /// </summary>
        public static DialogueBroadcast Read___DialogueBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DialogueBroadcast value = new DialogueBroadcast();
            value.Speaker = reader.ReadStringAllocated();
            value.Lines = Read___System_StringArrFishNet_Serializing_Generated(reader);
            return value;
        }
        
        /// <summary>
        /// String, string, bool, string, bool: Complete follows Objective, and MarkerTurnIn follows
        /// MarkerNpc.
        /// </summary>
        public static QuestStateBroadcast Read___QuestStateBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            QuestStateBroadcast value = new QuestStateBroadcast();
            value.Title = reader.ReadStringAllocated();
            value.Objective = reader.ReadStringAllocated();
            value.Complete = reader.ReadBoolean();
            value.MarkerNpc = reader.ReadStringAllocated();
            value.MarkerTurnIn = reader.ReadBoolean();
            return value;
        }
        
        /// <summary>
        /// Two strings for where travel starts, then three arrays: Ids, Names and the IsDungeon
        /// flags.
        /// </summary>
        public static TravelMenuBroadcast Read___TravelMenuBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            TravelMenuBroadcast value = new TravelMenuBroadcast();
            value.FromId = reader.ReadStringAllocated();
            value.FromName = reader.ReadStringAllocated();
            value.Ids = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.Names = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.IsDungeon = Read___System_BooleanArrFishNet_Serializing_Generated(reader);
            return value;
        }
        
        /// <summary>
        /// FromId is read before ToId; both are strings, so swapping them would reverse the trip
        /// without any error.
        /// </summary>
        public static TravelRequestBroadcast Read___TravelRequestBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            TravelRequestBroadcast value = new TravelRequestBroadcast();
            value.FromId = reader.ReadStringAllocated();
            value.ToId = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Reads no bytes: the message type on its own is the request, and DungeonFinderPanel sends
        /// it with nothing set.
        /// </summary>
        public static DungeonListRequestBroadcast Read___DungeonListRequestBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DungeonListRequestBroadcast value = new DungeonListRequestBroadcast();
            return value;
        }
        
        /// <summary>
        /// Five arrays, then PartySize and InDungeon. DungeonFinderPanel walks i from 0 to
        /// Ids.Length and indexes Names, Found, Clears and BestSeconds with the same i, so with two
        /// ids it reads entries 0 and 1 of each. A BestSeconds of 125.7 shows as best 2:05, since
        /// the panel truncates to 125 and splits it into minutes and seconds.
        /// </summary>
        public static DungeonListBroadcast Read___DungeonListBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DungeonListBroadcast value = new DungeonListBroadcast();
            value.Ids = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.Names = Read___System_StringArrFishNet_Serializing_Generated(reader);
            value.Found = Read___System_BooleanArrFishNet_Serializing_Generated(reader);
            value.Clears = Read___System_Int32ArrFishNet_Serializing_Generated(reader);
            value.BestSeconds = Read___System_SingleArrFishNet_Serializing_Generated(reader);
            // PartySize above 1 shows as a party of that size in the finder; 1 or less shows as on
            // your own.
            value.PartySize = reader.ReadInt32();
            value.InDungeon = reader.ReadBoolean();
            return value;
        }
        
        /// <summary>
        /// One string: the DungeonId that the finder's Queue button copied from its own row.
        /// </summary>
        public static DungeonQueueRequestBroadcast Read___DungeonQueueRequestBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DungeonQueueRequestBroadcast value = new DungeonQueueRequestBroadcast();
            value.DungeonId = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Message, then Seconds as a float. The finder appends the countdown only when Seconds is
        /// above zero: 12.4 shows as It pops in 12 s., while 0 shows the Message alone.
        /// </summary>
        public static DungeonQueueStatusBroadcast Read___DungeonQueueStatusBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DungeonQueueStatusBroadcast value = new DungeonQueueStatusBroadcast();
            value.Message = reader.ReadStringAllocated();
            value.Seconds = reader.ReadSingle();
            return value;
        }
        
        /// <summary>
        /// Eight fields: an int CheckId, a string, two floats, a string array, a byte array, a bool
        /// and a string. SecondsLeft and Seconds are adjacent floats, so their order matters
        /// without any error to show a swap.
        /// </summary>
        public static DungeonReadyCheckBroadcast Read___DungeonReadyCheckBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DungeonReadyCheckBroadcast value = new DungeonReadyCheckBroadcast();
            value.CheckId = reader.ReadInt32();
            value.DungeonName = reader.ReadStringAllocated();
            value.SecondsLeft = reader.ReadSingle();
            value.Seconds = reader.ReadSingle();
            value.Names = Read___System_StringArrFishNet_Serializing_Generated(reader);
            // States is read as a plain byte array, not as an array of any enum.
            value.States = Read___System_ByteArrFishNet_Serializing_Generated(reader);
            value.Done = reader.ReadBoolean();
            value.Message = reader.ReadStringAllocated();
            return value;
        }
        
        /// <summary>
        /// Byte arrays: only the ready check's States uses this reader.
        /// </summary>
        public static System.Byte[] Read___System_ByteArrFishNet_Serializing_Generated(this Reader reader)
        {
            return reader.ReadArrayAllocated<System.Byte>();
        }
        
        /// <summary>
        /// CheckId comes before the Accept flag, the same int-first order as the ready check's own
        /// CheckId.
        /// </summary>
        public static DungeonReadyAnswerBroadcast Read___DungeonReadyAnswerBroadcastFishNet_Serializing_Generated(this Reader reader)
        {
            DungeonReadyAnswerBroadcast value = new DungeonReadyAnswerBroadcast();
            value.CheckId = reader.ReadInt32();
            value.Accept = reader.ReadBoolean();
            return value;
        }
    }
}
