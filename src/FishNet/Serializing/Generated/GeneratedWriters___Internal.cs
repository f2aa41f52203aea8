/*
 * Registers a serializer with FishNet's GenericWriter<T> for each broadcast struct, enum and array
 * type the game sends over the network, and supplies those serializers as extension methods on
 * Writer. InitializeOnce is run by Unity through RuntimeInitializeOnLoadMethod and hands each
 * method to GenericWriter<T>.SetWrite, so later writes of these types go through the methods
 * below. Each struct writer emits its fields one after another, with no names or tags, and passes
 * nested arrays and enums to the array and enum methods in this class. The byte layout of a
 * message is therefore fixed by call order alone. Enums go out as a single byte, and arrays go
 * through Writer.WriteArray.
 */
namespace FishNet.Serializing.Generated
{
    using System;
    using System.Runtime.InteropServices;
    using UnityEngine;
    using FishNet.Serializing;

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedWriters___Internal
    {



        /// <summary>
        /// Unity invokes this parameterless method when the runtime loads, so nothing in game code
        /// calls it. It must run before any listed type is written, or GenericWriter&lt;T&gt; holds
        /// no delegate from this class for that type. Each line pairs one type with the method that
        /// writes it. A newly serialized type needs both a method below and a line here, and each
        /// type appears in this list once.
        /// </summary>
        [RuntimeInitializeOnLoadMethodAttribute]
        private static void InitializeOnce()
        {
            GenericWriter<FarmStateBroadcast>.SetWrite(new Action<Writer, FarmStateBroadcast>(Write___FarmStateBroadcastFishNet_Serializing_Generated));
            // Array types such as String[] and Single[] are registered as types in their own right
            // because broadcast structs use them directly as field types.
            GenericWriter<System.String[]>.SetWrite(new Action<Writer, System.String[]>(Write___System_StringArrFishNet_Serializing_Generated));
            GenericWriter<System.Single[]>.SetWrite(new Action<Writer, System.Single[]>(Write___System_SingleArrFishNet_Serializing_Generated));
            GenericWriter<InteractBroadcast>.SetWrite(new Action<Writer, InteractBroadcast>(Write___InteractBroadcastFishNet_Serializing_Generated));
            GenericWriter<InteractResultBroadcast>.SetWrite(new Action<Writer, InteractResultBroadcast>(Write___InteractResultBroadcastFishNet_Serializing_Generated));
            GenericWriter<CraftBroadcast>.SetWrite(new Action<Writer, CraftBroadcast>(Write___CraftBroadcastFishNet_Serializing_Generated));
            GenericWriter<UseItemBroadcast>.SetWrite(new Action<Writer, UseItemBroadcast>(Write___UseItemBroadcastFishNet_Serializing_Generated));
            GenericWriter<InventoryBroadcast>.SetWrite(new Action<Writer, InventoryBroadcast>(Write___InventoryBroadcastFishNet_Serializing_Generated));
            GenericWriter<System.Int32[]>.SetWrite(new Action<Writer, System.Int32[]>(Write___System_Int32ArrFishNet_Serializing_Generated));
            GenericWriter<EquipBroadcast>.SetWrite(new Action<Writer, EquipBroadcast>(Write___EquipBroadcastFishNet_Serializing_Generated));
            GenericWriter<UnequipBroadcast>.SetWrite(new Action<Writer, UnequipBroadcast>(Write___UnequipBroadcastFishNet_Serializing_Generated));
            GenericWriter<InteractableStateBroadcast>.SetWrite(new Action<Writer, InteractableStateBroadcast>(Write___InteractableStateBroadcastFishNet_Serializing_Generated));
            GenericWriter<System.Boolean[]>.SetWrite(new Action<Writer, System.Boolean[]>(Write___System_BooleanArrFishNet_Serializing_Generated));
            GenericWriter<StorageBroadcast>.SetWrite(new Action<Writer, StorageBroadcast>(Write___StorageBroadcastFishNet_Serializing_Generated));
            GenericWriter<StorageMoveBroadcast>.SetWrite(new Action<Writer, StorageMoveBroadcast>(Write___StorageMoveBroadcastFishNet_Serializing_Generated));
            GenericWriter<ClientHelloBroadcast>.SetWrite(new Action<Writer, ClientHelloBroadcast>(Write___ClientHelloBroadcastFishNet_Serializing_Generated));
            GenericWriter<LoginRequestBroadcast>.SetWrite(new Action<Writer, LoginRequestBroadcast>(Write___LoginRequestBroadcastFishNet_Serializing_Generated));
            GenericWriter<LoginResponseBroadcast>.SetWrite(new Action<Writer, LoginResponseBroadcast>(Write___LoginResponseBroadcastFishNet_Serializing_Generated));
            GenericWriter<KickBroadcast>.SetWrite(new Action<Writer, KickBroadcast>(Write___KickBroadcastFishNet_Serializing_Generated));
            GenericWriter<CharacterListBroadcast>.SetWrite(new Action<Writer, CharacterListBroadcast>(Write___CharacterListBroadcastFishNet_Serializing_Generated));
            // CharacterSummary is registered as well as its array type on the next line.
            // WriteArray<CharacterSummary> writes each element through the writer for the element
            // type, so character lists need both registrations.
            GenericWriter<CharacterSummary>.SetWrite(new Action<Writer, CharacterSummary>(Write___CharacterSummaryFishNet_Serializing_Generated));
            GenericWriter<CharacterSummary[]>.SetWrite(new Action<Writer, CharacterSummary[]>(Write___CharacterSummaryArrFishNet_Serializing_Generated));
            GenericWriter<SelectCharacterBroadcast>.SetWrite(new Action<Writer, SelectCharacterBroadcast>(Write___SelectCharacterBroadcastFishNet_Serializing_Generated));
            GenericWriter<CreateCharacterBroadcast>.SetWrite(new Action<Writer, CreateCharacterBroadcast>(Write___CreateCharacterBroadcastFishNet_Serializing_Generated));
            GenericWriter<CreateCharacterResultBroadcast>.SetWrite(new Action<Writer, CreateCharacterResultBroadcast>(Write___CreateCharacterResultBroadcastFishNet_Serializing_Generated));
            GenericWriter<DeleteCharacterBroadcast>.SetWrite(new Action<Writer, DeleteCharacterBroadcast>(Write___DeleteCharacterBroadcastFishNet_Serializing_Generated));
            GenericWriter<ReturnToCharacterSelectBroadcast>.SetWrite(new Action<Writer, ReturnToCharacterSelectBroadcast>(Write___ReturnToCharacterSelectBroadcastFishNet_Serializing_Generated));
            GenericWriter<ChatSendBroadcast>.SetWrite(new Action<Writer, ChatSendBroadcast>(Write___ChatSendBroadcastFishNet_Serializing_Generated));
            GenericWriter<ChatMessageBroadcast>.SetWrite(new Action<Writer, ChatMessageBroadcast>(Write___ChatMessageBroadcastFishNet_Serializing_Generated));
            // ChatKind, PartyAction, PartyMemberKind and PartyRole are enums. Each is registered
            // with a method that narrows it to one byte.
            GenericWriter<ChatKind>.SetWrite(new Action<Writer, ChatKind>(Write___ChatKindFishNet_Serializing_Generated));
            GenericWriter<PartyCommandBroadcast>.SetWrite(new Action<Writer, PartyCommandBroadcast>(Write___PartyCommandBroadcastFishNet_Serializing_Generated));
            GenericWriter<PartyAction>.SetWrite(new Action<Writer, PartyAction>(Write___PartyActionFishNet_Serializing_Generated));
            GenericWriter<PartyInviteBroadcast>.SetWrite(new Action<Writer, PartyInviteBroadcast>(Write___PartyInviteBroadcastFishNet_Serializing_Generated));
            GenericWriter<PartyStateBroadcast>.SetWrite(new Action<Writer, PartyStateBroadcast>(Write___PartyStateBroadcastFishNet_Serializing_Generated));
            GenericWriter<PartyMemberInfo>.SetWrite(new Action<Writer, PartyMemberInfo>(Write___PartyMemberInfoFishNet_Serializing_Generated));
            GenericWriter<PartyMemberKind>.SetWrite(new Action<Writer, PartyMemberKind>(Write___PartyMemberKindFishNet_Serializing_Generated));
            GenericWriter<PartyRole>.SetWrite(new Action<Writer, PartyRole>(Write___PartyRoleFishNet_Serializing_Generated));
            GenericWriter<PartyMemberInfo[]>.SetWrite(new Action<Writer, PartyMemberInfo[]>(Write___PartyMemberInfoArrFishNet_Serializing_Generated));
            GenericWriter<DialogueBroadcast>.SetWrite(new Action<Writer, DialogueBroadcast>(Write___DialogueBroadcastFishNet_Serializing_Generated));
            GenericWriter<QuestStateBroadcast>.SetWrite(new Action<Writer, QuestStateBroadcast>(Write___QuestStateBroadcastFishNet_Serializing_Generated));
            GenericWriter<TravelMenuBroadcast>.SetWrite(new Action<Writer, TravelMenuBroadcast>(Write___TravelMenuBroadcastFishNet_Serializing_Generated));
            GenericWriter<TravelRequestBroadcast>.SetWrite(new Action<Writer, TravelRequestBroadcast>(Write___TravelRequestBroadcastFishNet_Serializing_Generated));
            GenericWriter<DungeonListRequestBroadcast>.SetWrite(new Action<Writer, DungeonListRequestBroadcast>(Write___DungeonListRequestBroadcastFishNet_Serializing_Generated));
            GenericWriter<DungeonListBroadcast>.SetWrite(new Action<Writer, DungeonListBroadcast>(Write___DungeonListBroadcastFishNet_Serializing_Generated));
            GenericWriter<DungeonQueueRequestBroadcast>.SetWrite(new Action<Writer, DungeonQueueRequestBroadcast>(Write___DungeonQueueRequestBroadcastFishNet_Serializing_Generated));
            GenericWriter<DungeonQueueStatusBroadcast>.SetWrite(new Action<Writer, DungeonQueueStatusBroadcast>(Write___DungeonQueueStatusBroadcastFishNet_Serializing_Generated));
            GenericWriter<DungeonReadyCheckBroadcast>.SetWrite(new Action<Writer, DungeonReadyCheckBroadcast>(Write___DungeonReadyCheckBroadcastFishNet_Serializing_Generated));
            GenericWriter<System.Byte[]>.SetWrite(new Action<Writer, System.Byte[]>(Write___System_ByteArrFishNet_Serializing_Generated));
            GenericWriter<DungeonReadyAnswerBroadcast>.SetWrite(new Action<Writer, DungeonReadyAnswerBroadcast>(Write___DungeonReadyAnswerBroadcastFishNet_Serializing_Generated));
        }


        
        /// <summary>
        /// Fields are written in this order: Crops, Growth, WetFor, Eggs, NextEggIn, HenHome. The
        /// three arrays are written independently, each by its own WriteArray call. Nothing here
        /// checks that they have the same length, so code that reads them as parallel arrays must
        /// handle lengths that differ.
        /// </summary>
        public static void Write___FarmStateBroadcastFishNet_Serializing_Generated(this Writer writer, FarmStateBroadcast value)
        {
			Write___System_StringArrFishNet_Serializing_Generated(writer, value.Crops);
			Write___System_SingleArrFishNet_Serializing_Generated(writer, value.Growth);
			Write___System_SingleArrFishNet_Serializing_Generated(writer, value.WetFor);
            writer.WriteInt32(value.Eggs);
            writer.WriteSingle(value.NextEggIn);
            writer.WriteBoolean(value.HenHome);
        }
        
        /// <summary>
        /// Wraps WriteArray&lt;string&gt; so that the registration and every struct writer with a
        /// string[] field share one entry point for this type.
        /// </summary>
        public static void Write___System_StringArrFishNet_Serializing_Generated(this Writer writer, System.String[] value)
        {
            writer.WriteArray<System.String>(value);
        }
        
        /// <summary>
        /// Same wrapper pattern as the string array writer, for float arrays such as Growth, WetFor
        /// and BestSeconds.
        /// </summary>
        public static void Write___System_SingleArrFishNet_Serializing_Generated(this Writer writer, System.Single[] value)
        {
            writer.WriteArray<System.Single>(value);
        }
        
        public static void Write___InteractBroadcastFishNet_Serializing_Generated(this Writer writer, InteractBroadcast value)
        {
            // The Id string is the whole payload of this message.
            writer.WriteString(value.Id);
        }
        
        /// <summary>
        /// Written in the order Id, Passed, Message. Any reader of this message must consume them
        /// in the same order.
        /// </summary>
        public static void Write___InteractResultBroadcastFishNet_Serializing_Generated(this Writer writer, InteractResultBroadcast value)
        {
            writer.WriteString(value.Id);
            writer.WriteBoolean(value.Passed);
            writer.WriteString(value.Message);
        }
        
        /// <summary>
        /// StationId is written first and RecipeId second. Both are plain strings with no separator
        /// beyond what WriteString itself emits.
        /// </summary>
        public static void Write___CraftBroadcastFishNet_Serializing_Generated(this Writer writer, CraftBroadcast value)
        {
            writer.WriteString(value.StationId);
            writer.WriteString(value.RecipeId);
        }
        
        public static void Write___UseItemBroadcastFishNet_Serializing_Generated(this Writer writer, UseItemBroadcast value)
        {
            writer.WriteString(value.ItemId);
        }
        
        /// <summary>
        /// Writes two pairs of arrays: ItemIds with Quantities, then EquippedSlots with
        /// EquippedItems. Each array is written independently. Matching entries by index within a
        /// pair depends on the sender building them at equal lengths, because this method does not
        /// compare the lengths.
        /// </summary>
        public static void Write___InventoryBroadcastFishNet_Serializing_Generated(this Writer writer, InventoryBroadcast value)
        {
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.ItemIds);
            Write___System_Int32ArrFishNet_Serializing_Generated(writer, value.Quantities);
            Write___System_Int32ArrFishNet_Serializing_Generated(writer, value.EquippedSlots);
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.EquippedItems);
        }
        
        /// <summary>
        /// Int32 array wrapper, used for Quantities, EquippedSlots and Clears.
        /// </summary>
        public static void Write___System_Int32ArrFishNet_Serializing_Generated(this Writer writer, System.Int32[] value)
        {
            writer.WriteArray<System.Int32>(value);
        }
        
        public static void Write___EquipBroadcastFishNet_Serializing_Generated(this Writer writer, EquipBroadcast value)
        {
            writer.WriteString(value.ItemId);
        }
        
        /// <summary>
        /// Slot goes out as a full Int32, so negative or large slot numbers pass through unchanged
        /// and any range check has to happen elsewhere.
        /// </summary>
        public static void Write___UnequipBroadcastFishNet_Serializing_Generated(this Writer writer, UnequipBroadcast value)
        {
            writer.WriteInt32(value.Slot);
        }
        
        /// <summary>
        /// Ids and Available are written as two separate arrays. Pairing Ids[i] with Available[i]
        /// relies on the sender keeping their lengths equal.
        /// </summary>
        public static void Write___InteractableStateBroadcastFishNet_Serializing_Generated(this Writer writer, InteractableStateBroadcast value)
        {
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.Ids);
            Write___System_BooleanArrFishNet_Serializing_Generated(writer, value.Available);
        }
        
        /// <summary>
        /// Boolean array wrapper, shared by InteractableState, TravelMenu and DungeonList messages.
        /// </summary>
        public static void Write___System_BooleanArrFishNet_Serializing_Generated(this Writer writer, System.Boolean[] value)
        {
            writer.WriteArray<System.Boolean>(value);
        }
        
        /// <summary>
        /// The First flag is written before the two arrays, so a reader knows its value before it
        /// reads any item data.
        /// </summary>
        public static void Write___StorageBroadcastFishNet_Serializing_Generated(this Writer writer, StorageBroadcast value)
        {
            writer.WriteBoolean(value.First);
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.ItemIds);
            Write___System_Int32ArrFishNet_Serializing_Generated(writer, value.Quantities);
        }
        
        /// <summary>
        /// Order: ChestId, ItemId, Amount, ToChest. Amount is a full Int32 and ToChest is a single
        /// boolean that gives the direction of the move.
        /// </summary>
        public static void Write___StorageMoveBroadcastFishNet_Serializing_Generated(this Writer writer, StorageMoveBroadcast value)
        {
            writer.WriteString(value.ChestId);
            writer.WriteString(value.ItemId);
            writer.WriteInt32(value.Amount);
            writer.WriteBoolean(value.ToChest);
        }
        
        public static void Write___ClientHelloBroadcastFishNet_Serializing_Generated(this Writer writer, ClientHelloBroadcast value)
        {
            // GameVersion is the only field in this message.
            writer.WriteString(value.GameVersion);
        }
        
        /// <summary>
        /// Five fields in a fixed order: Username, Password, CreateAccount, InviteCode, LoginToken.
        /// The strings are handed to WriteString exactly as they are held in the struct, and this
        /// method applies no transformation of its own.
        /// </summary>
        public static void Write___LoginRequestBroadcastFishNet_Serializing_Generated(this Writer writer, LoginRequestBroadcast value)
        {
            writer.WriteString(value.Username);
            writer.WriteString(value.Password);
            writer.WriteBoolean(value.CreateAccount);
            writer.WriteString(value.InviteCode);
            writer.WriteString(value.LoginToken);
        }
        
        public static void Write___LoginResponseBroadcastFishNet_Serializing_Generated(this Writer writer, LoginResponseBroadcast value)
        {
            // Passed comes before Message, the same order that InteractResult and
            // CreateCharacterResult use.
            writer.WriteBoolean(value.Passed);
            writer.WriteString(value.Message);
        }
        
        public static void Write___KickBroadcastFishNet_Serializing_Generated(this Writer writer, KickBroadcast value)
        {
            writer.WriteString(value.Reason);
        }
        
        /// <summary>
        /// The Characters array sits between two scalar fields. Its elements are written by the
        /// CharacterSummary writer, each as Id, Name, ClassIndex and ColorIndex, so the array's
        /// full size is known only after every element has been written. MaxCharacters and Message
        /// follow it.
        /// </summary>
        public static void Write___CharacterListBroadcastFishNet_Serializing_Generated(this Writer writer, CharacterListBroadcast value)
        {
            writer.WriteString(value.AccountName);
            Write___CharacterSummaryArrFishNet_Serializing_Generated(writer, value.Characters);
            writer.WriteInt32(value.MaxCharacters);
            writer.WriteString(value.Message);
        }
        
        /// <summary>
        /// ClassIndex and ColorIndex are written as full Int32 values and are not range-checked
        /// here.
        /// </summary>
        public static void Write___CharacterSummaryFishNet_Serializing_Generated(this Writer writer, CharacterSummary value)
        {
            writer.WriteString(value.Id);
            writer.WriteString(value.Name);
            writer.WriteInt32(value.ClassIndex);
            writer.WriteInt32(value.ColorIndex);
        }
        
        public static void Write___CharacterSummaryArrFishNet_Serializing_Generated(this Writer writer, CharacterSummary[] value)
        {
            // Relies on the element writer registered for CharacterSummary in InitializeOnce.
            writer.WriteArray<CharacterSummary>(value);
        }
        
        public static void Write___SelectCharacterBroadcastFishNet_Serializing_Generated(this Writer writer, SelectCharacterBroadcast value)
        {
            writer.WriteString(value.CharacterId);
        }
        
        public static void Write___CreateCharacterBroadcastFishNet_Serializing_Generated(this Writer writer, CreateCharacterBroadcast value)
        {
            // Order: Name, ClassIndex, ColorIndex, Appearance, ChickenName. Appearance is sent as
            // a single string.
            writer.WriteString(value.Name);
            writer.WriteInt32(value.ClassIndex);
            writer.WriteInt32(value.ColorIndex);
            writer.WriteString(value.Appearance);
            writer.WriteString(value.ChickenName);
        }
        
        public static void Write___CreateCharacterResultBroadcastFishNet_Serializing_Generated(this Writer writer, CreateCharacterResultBroadcast value)
        {
            writer.WriteBoolean(value.Passed);
            writer.WriteString(value.Message);
        }
        
        public static void Write___DeleteCharacterBroadcastFishNet_Serializing_Generated(this Writer writer, DeleteCharacterBroadcast value)
        {
            // Carries only CharacterId, the same single field that SelectCharacterBroadcast
            // writes.
            writer.WriteString(value.CharacterId);
        }
        
        public static void Write___ReturnToCharacterSelectBroadcastFishNet_Serializing_Generated(this Writer writer, ReturnToCharacterSelectBroadcast value)
        {
            // The boolean Unused is the only member this method writes for the struct.
            writer.WriteBoolean(value.Unused);
        }
        
        public static void Write___ChatSendBroadcastFishNet_Serializing_Generated(this Writer writer, ChatSendBroadcast value)
        {
            writer.WriteString(value.Text);
        }
        
        public static void Write___ChatMessageBroadcastFishNet_Serializing_Generated(this Writer writer, ChatMessageBroadcast value)
        {
            // The Kind enum goes out first, as one byte, followed by Sender, SenderColor as an
            // Int32, and Text.
            Write___ChatKindFishNet_Serializing_Generated(writer, value.Kind);
            writer.WriteString(value.Sender);
            writer.WriteInt32(value.SenderColor);
            writer.WriteString(value.Text);
        }
        
        public static void Write___ChatKindFishNet_Serializing_Generated(this Writer writer, ChatKind value)
        {
            // The explicit byte cast is unchecked by default, so a value outside 0 to 255 wraps:
            // 256 is sent as 0, 300 as 44, and -1 as 255. Every ChatKind value has to fit in one
            // byte for the reader to recover it.
            writer.WriteUInt8Unpacked((byte)value);
        }
        
        public static void Write___PartyCommandBroadcastFishNet_Serializing_Generated(this Writer writer, PartyCommandBroadcast value)
        {
            // The Action enum is written first as one byte, then the Target string.
            Write___PartyActionFishNet_Serializing_Generated(writer, value.Action);
            writer.WriteString(value.Target);
        }
        
        public static void Write___PartyActionFishNet_Serializing_Generated(this Writer writer, PartyAction value)
        {
            // Same one-byte narrowing as ChatKind. PartyAction values above 255 would wrap in the
            // same way.
            writer.WriteUInt8Unpacked((byte)value);
        }
        
        public static void Write___PartyInviteBroadcastFishNet_Serializing_Generated(this Writer writer, PartyInviteBroadcast value)
        {
            // The sender's name in From is the only field.
            writer.WriteString(value.From);
        }
        
        public static void Write___PartyStateBroadcastFishNet_Serializing_Generated(this Writer writer, PartyStateBroadcast value)
        {
            // The member list is the entire message. Each element is written by the
            // PartyMemberInfo writer through WriteArray.
            Write___PartyMemberInfoArrFishNet_Serializing_Generated(writer, value.Members);
        }
        
        public static void Write___PartyMemberInfoFishNet_Serializing_Generated(this Writer writer, PartyMemberInfo value)
        {
            // Seven fields per member. Kind is written first and Role last, each as one byte, with
            // Name, IsLeader, Level, Health and MaxHealth between them. Health and MaxHealth are
            // separate Int32 values, and nothing here requires Health to be at most MaxHealth.
            Write___PartyMemberKindFishNet_Serializing_Generated(writer, value.Kind);
            writer.WriteString(value.Name);
            writer.WriteBoolean(value.IsLeader);
            writer.WriteInt32(value.Level);
            writer.WriteInt32(value.Health);
            writer.WriteInt32(value.MaxHealth);
            Write___PartyRoleFishNet_Serializing_Generated(writer, value.Role);
        }
        
        public static void Write___PartyMemberKindFishNet_Serializing_Generated(this Writer writer, PartyMemberKind value)
        {
            // One-byte narrowing. PartyMemberKind values must stay within 0 to 255.
            writer.WriteUInt8Unpacked((byte)value);
        }
        
        public static void Write___PartyRoleFishNet_Serializing_Generated(this Writer writer, PartyRole value)
        {
            // One-byte narrowing. PartyRole values must stay within 0 to 255.
            writer.WriteUInt8Unpacked((byte)value);
        }
        
        public static void Write___PartyMemberInfoArrFishNet_Serializing_Generated(this Writer writer, PartyMemberInfo[] value)
        {
            // Relies on the element writer registered for PartyMemberInfo in InitializeOnce.
            writer.WriteArray<PartyMemberInfo>(value);
        }
        
        public static void Write___DialogueBroadcastFishNet_Serializing_Generated(this Writer writer, DialogueBroadcast value)
        {
            // Speaker is written once, followed by all dialogue lines as one string array.
            writer.WriteString(value.Speaker);
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.Lines);
        }
        
        public static void Write___QuestStateBroadcastFishNet_Serializing_Generated(this Writer writer, QuestStateBroadcast value)
        {
            // Order: Title, Objective, Complete, MarkerNpc, MarkerTurnIn. The two booleans
            // alternate with strings, so a reader must follow exactly this sequence.
            writer.WriteString(value.Title);
            writer.WriteString(value.Objective);
            writer.WriteBoolean(value.Complete);
            writer.WriteString(value.MarkerNpc);
            writer.WriteBoolean(value.MarkerTurnIn);
        }
        
        public static void Write___TravelMenuBroadcastFishNet_Serializing_Generated(this Writer writer, TravelMenuBroadcast value)
        {
            // FromId and FromName come first. Then Ids, Names and IsDungeon follow as three
            // independent arrays, which are matched by index only if the sender keeps their
            // lengths equal.
            writer.WriteString(value.FromId);
            writer.WriteString(value.FromName);
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.Ids);
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.Names);
            Write___System_BooleanArrFishNet_Serializing_Generated(writer, value.IsDungeon);
        }
        
        public static void Write___TravelRequestBroadcastFishNet_Serializing_Generated(this Writer writer, TravelRequestBroadcast value)
        {
            // FromId is written before ToId.
            writer.WriteString(value.FromId);
            writer.WriteString(value.ToId);
        }
        
        /// <summary>
        /// Writes nothing, so this message has an empty payload and its type alone identifies it.
        /// </summary>
        public static void Write___DungeonListRequestBroadcastFishNet_Serializing_Generated(this Writer writer, DungeonListRequestBroadcast value)
        {
        }
        
        public static void Write___DungeonListBroadcastFishNet_Serializing_Generated(this Writer writer, DungeonListBroadcast value)
        {
            // Five independent arrays of four element types are written before the two scalars
            // PartySize and InDungeon. If the arrays describe dungeons index by index, their
            // lengths must be equal on the sending side, because no length check happens here.
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.Ids);
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.Names);
            Write___System_BooleanArrFishNet_Serializing_Generated(writer, value.Found);
            Write___System_Int32ArrFishNet_Serializing_Generated(writer, value.Clears);
            Write___System_SingleArrFishNet_Serializing_Generated(writer, value.BestSeconds);
            writer.WriteInt32(value.PartySize);
            writer.WriteBoolean(value.InDungeon);
        }
        
        public static void Write___DungeonQueueRequestBroadcastFishNet_Serializing_Generated(this Writer writer, DungeonQueueRequestBroadcast value)
        {
            // DungeonId is the only field.
            writer.WriteString(value.DungeonId);
        }
        
        public static void Write___DungeonQueueStatusBroadcastFishNet_Serializing_Generated(this Writer writer, DungeonQueueStatusBroadcast value)
        {
            // Message comes before Seconds, a single-precision float.
            writer.WriteString(value.Message);
            writer.WriteSingle(value.Seconds);
        }
        
        public static void Write___DungeonReadyCheckBroadcastFishNet_Serializing_Generated(this Writer writer, DungeonReadyCheckBroadcast value)
        {
            // Order: CheckId, DungeonName, SecondsLeft, Seconds, Names, States, Done, Message.
            // Names is a string array and States a byte array. Pairing Names[i] with States[i]
            // relies on the sender keeping both arrays the same length.
            writer.WriteInt32(value.CheckId);
            writer.WriteString(value.DungeonName);
            writer.WriteSingle(value.SecondsLeft);
            writer.WriteSingle(value.Seconds);
            Write___System_StringArrFishNet_Serializing_Generated(writer, value.Names);
            Write___System_ByteArrFishNet_Serializing_Generated(writer, value.States);
            writer.WriteBoolean(value.Done);
            writer.WriteString(value.Message);
        }
        
        public static void Write___System_ByteArrFishNet_Serializing_Generated(this Writer writer, System.Byte[] value)
        {
            // Byte arrays take the same generic WriteArray path as the other array types, not a
            // separate method for byte buffers.
            writer.WriteArray<System.Byte>(value);
        }
        
        public static void Write___DungeonReadyAnswerBroadcastFishNet_Serializing_Generated(this Writer writer, DungeonReadyAnswerBroadcast value)
        {
            // CheckId is written first, as in DungeonReadyCheckBroadcast, followed by the Accept
            // flag.
            writer.WriteInt32(value.CheckId);
            writer.WriteBoolean(value.Accept);
        }
    }
}
