// Stand-in for the game's own types (ProjectM, Stunlock): the components the plugin reads, and
// the server and client systems with the behaviour the plugin expects of them. StandIn.cs runs
// them frame by frame and carries what crosses the network.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ProjectM.Network;
using StandIn;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Stunlock.Core
{
    /// <summary>
    /// Models game components as plain structs and runs server and client systems over them through
    /// the entity manager. On the server, chat events carrying FromCharacter go to all clients as
    /// "name: text", KillAllMinionsSystem zeroes the health of a master's Kill-action minions, and
    /// StatChangeSystem adds stat 0 changes to living units, with Units.SetHealth clamping health
    /// to 0 through max and adding Dead at 0. On the client, GetCharacterHUDSystem rebuilds one
    /// entry per living Health entity each update, local character first, with blood data while
    /// BloodHungerActive. SetCharacterHUDSystem pairs HUD instances with entries by index and shows
    /// only those stamped with the current frame.
    /// </summary>
    public struct PrefabGUID : IComponentData
    {
        public int GuidHash;

        public PrefabGUID(int guidHash) { GuidHash = guidHash; }
    }
}

namespace Stunlock.Network
{
    public readonly record struct NetConnectionId(int Value);
}

namespace ProjectM.Network
{
    public struct User : IComponentData
    {
        public ulong PlatformId;
        public FixedString64Bytes CharacterName;
        public bool IsConnected;
    }

    public struct FromCharacter : IComponentData
    {
        public Entity User;
        public Entity Character;
    }

    public enum ChatMessageType { Global, Local, System }

    public struct ChatMessageEvent : IComponentData
    {
        public ChatMessageType MessageType;
        public FixedString512Bytes MessageText;
    }

    public enum ServerChatMessageType { Global, Local, System }

    public struct ChatMessageServerEvent : IComponentData
    {
        public ServerChatMessageType MessageType;
        public FixedString512Bytes MessageText;
    }

    /// <summary>Marks an event entity of the client that the network sends to the server.</summary>
    public struct SendNetworkEventTag : IComponentData { }

    public struct NetworkEventType : IComponentData
    {
        public int EventId;
        public bool IsAdminEvent;
        public bool IsDebugEvent;
    }

    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 12;
    }
}

namespace ProjectM
{
    public struct ModifiableFloat
    {
        public float Value;
    }

    public struct Health : IComponentData
    {
        public float Value;
        public ModifiableFloat MaxHealth;
        public bool IsDead;
    }

    /// <summary>A unit that Dominate Human can charm.</summary>
    public struct CharmSource : IComponentData { }

    public struct BloodConsumeSource : IComponentData
    {
        /// <summary>0 to 100, as the game shows it.</summary>
        public float BloodQuality;
        public PrefabGUID UnitBloodType;
    }

    public struct EntityOwner : IComponentData
    {
        public Entity Owner;
    }

    public struct EntityInput : IComponentData
    {
        public Entity HoveredEntity;
    }

    public struct PlayerCharacter : IComponentData
    {
        public Entity UserEntity;
    }

    public enum MinionMasterDeathAction { None, Kill, Buff }

    public struct Minion : IComponentData
    {
        public MinionMasterDeathAction MasterDeathAction;
        public PrefabGUID MasterDeathActionBuffGuid;
        public bool IncludeInMinionCount;
        public bool TriggerMasterDeathActionOnDowned;
    }

    public struct MinionBuffer : IBufferElementData
    {
        public Entity Entity;
    }

    public struct BuffBuffer : IBufferElementData
    {
        public PrefabGUID PrefabGuid;
    }

    public struct Dead : IComponentData { }

    public struct KillAllMinionsEvent : IComponentData
    {
        public Entity MasterEntity;
        public bool IsDowned;
    }

    public enum StatChangeReason { ChangeHealth, Consume }

    public struct StatChangeEvent : IComponentData
    {
        /// <summary>0 is health.</summary>
        public int StatType;
        public float Change;
        public Entity Entity;
        public Entity Source;
        public StatChangeReason Reason;
    }

    internal static class Units
    {
        /// <summary>Sets the unit's health; at 0 it is dead.</summary>
        internal static void SetHealth(EntityManager em, Entity unit, float value)
        {
            Health health = em.GetComponentData<Health>(unit);
            health.Value = Math.Clamp(value, 0f, health.MaxHealth.Value);
            if (health.Value <= 0f && !health.IsDead)
            {
                health.IsDead = true;
                em.AddComponentData(unit, new Dead());
            }
            em.SetComponentData(unit, health);
        }
    }

    public static class ServerChatUtils
    {
        /// <summary>A system chat line to that user's client.</summary>
        public static void SendSystemMessageToClient(EntityManager entityManager, User user, ref FixedString512Bytes message) =>
            StandIn.Network.SendToClient(user.PlatformId, ServerChatMessageType.System, message);
    }

    public sealed class ServerBootstrapSystem : SystemBase
    {
        public struct ServerClient
        {
            public Entity UserEntity;
        }

        public readonly Dictionary<Stunlock.Network.NetConnectionId, int> _NetEndPointToApprovedUserIndex = new Dictionary<Stunlock.Network.NetConnectionId, int>();
        public readonly List<ServerClient> _ApprovedUsersLookup = new List<ServerClient>();

        public override void OnUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserConnected(Stunlock.Network.NetConnectionId netConnectionId)
        {
            Entity userEntity = _ApprovedUsersLookup[_NetEndPointToApprovedUserIndex[netConnectionId]].UserEntity;
            User user = EntityManager.GetComponentData<User>(userEntity);
            user.IsConnected = true;
            EntityManager.SetComponentData(userEntity, user);
        }
    }

    /// <summary>Player chat on the server: every message goes out to every client.</summary>
    public sealed class ChatMessageSystem : SystemBase
    {
        public EntityQuery _ChatMessageQuery;

        public override void OnCreate() =>
            _ChatMessageQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<FromCharacter>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            NativeArray<Entity> events = _ChatMessageQuery.ToEntityArray(Allocator.Temp);
            foreach (Entity e in events)
            {
                ChatMessageEvent message = EntityManager.GetComponentData<ChatMessageEvent>(e);
                User user = EntityManager.GetComponentData<User>(EntityManager.GetComponentData<FromCharacter>(e).User);
                StandIn.Network.SendToAll(new FixedString512Bytes(user.CharacterName + ": " + message.MessageText));
                EntityManager.DestroyEntity(e);
            }
            events.Dispose();
        }
    }

    /// <summary>A master's minions whose MasterDeathAction is Kill die.</summary>
    public sealed class KillAllMinionsSystem : SystemBase
    {
        private EntityQuery _query;

        public override void OnCreate() => _query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<KillAllMinionsEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            NativeArray<Entity> events = _query.ToEntityArray(Allocator.Temp);
            foreach (Entity e in events)
            {
                Entity master = em.GetComponentData<KillAllMinionsEvent>(e).MasterEntity;
                if (em.HasComponent<MinionBuffer>(master))
                {
                    DynamicBuffer<MinionBuffer> minions = em.GetBuffer<MinionBuffer>(master);
                    for (int i = 0; i < minions.Length; i++)
                    {
                        Entity minion = minions[i].Entity;
                        if (em.Exists(minion) && em.HasComponent<Minion>(minion) && em.HasComponent<Health>(minion)
                            && em.GetComponentData<Minion>(minion).MasterDeathAction == MinionMasterDeathAction.Kill)
                            Units.SetHealth(em, minion, 0f);
                    }
                }
                em.DestroyEntity(e);
            }
            events.Dispose();
        }
    }

    public sealed class PrefabLookupMap
    {
        public bool TryGetFixedName(PrefabGUID guid, out FixedString128Bytes name)
        {
            bool found = Prefabs.Names.TryGetValue(guid.GuidHash, out string text);
            name = found ? new FixedString128Bytes(text) : default;
            return found;
        }
    }

    public sealed class PrefabCollectionSystem : SystemBase
    {
        public readonly PrefabLookupMap _PrefabLookupMap = new PrefabLookupMap();

        public override void OnUpdate() { }
    }

    public sealed class ManagedAbilityGroupData
    {
        public Sprite Icon;
    }

    /// <summary>The game's managed data, by type and prefab.</summary>
    public sealed class ManagedDataRegistry
    {
        private readonly Dictionary<(Type, int), object> _data = new Dictionary<(Type, int), object>();

        internal void Register<T>(PrefabGUID guid, T data) where T : class => _data[(typeof(T), guid.GuidHash)] = data;

        public T GetOrDefault<T>(PrefabGUID guid, T defaultValue) where T : class =>
            _data.TryGetValue((typeof(T), guid.GuidHash), out object data) ? (T)data : defaultValue;
    }

    public sealed class GameDataSystem : SystemBase
    {
        public ManagedDataRegistry ManagedDataRegistry { get; } = new ManagedDataRegistry();

        public override void OnUpdate() { }
    }
}

namespace ProjectM.Gameplay.Systems
{
    /// <summary>Applies each StatChangeEvent of the frame to the unit's health.</summary>
    public sealed class StatChangeSystem : SystemBase
    {
        public EntityQuery _Query;

        public override void OnCreate() => _Query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<StatChangeEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            NativeArray<Entity> events = _Query.ToEntityArray(Allocator.Temp);
            foreach (Entity e in events)
            {
                StatChangeEvent change = em.GetComponentData<StatChangeEvent>(e);
                if (change.StatType == 0 && em.Exists(change.Entity) && em.HasComponent<Health>(change.Entity)
                    && !em.GetComponentData<Health>(change.Entity).IsDead)
                    Units.SetHealth(em, change.Entity, em.GetComponentData<Health>(change.Entity).Value + change.Change);
                em.DestroyEntity(e);
            }
            events.Dispose();
        }
    }
}

namespace ProjectM.UI
{
    public enum CharacterHUDEntryType { Unit, LocalPlayer, PlayerCapture, Prisoner, LegacyUnitHUD }

    /// <summary>Which HUD an entry shows: the health bar, or the blood type icon of Blood Hunger.</summary>
    public enum CharacterHUDPrefabType { Unit, BloodType }

    public class LocalizedText : MonoBehaviour
    {
        public Text Text;
    }

    public class CharacterHUD_HealthComponent : MonoBehaviour
    {
        public Image Image;
    }

    public class CharacterHUD_BloodComponent : MonoBehaviour
    {
        public struct Data
        {
            public float? BloodQuality;
            public PrefabGUID BloodType;
        }

        public LocalizedText BloodQualityText;
        public Image BloodTypeIcon;

        /// <summary>Shows the quality in whole percent and the icon of the blood type.</summary>
        public void RefreshData(ref Data data, ManagedDataRegistry registry)
        {
            BloodQualityText.Text.text = Mathf.FloorToInt(data.BloodQuality ?? 0f) + "%";
            BloodTypeIcon.sprite = registry.GetOrDefault<Sprite>(data.BloodType, null);
        }
    }

    public class CharacterHUDEntry : MonoBehaviour
    {
        [StructLayout(LayoutKind.Explicit, Size = 276)]
        public struct Data
        {
            [FieldOffset(0)] public Entity Entity;
            [FieldOffset(8)] public int LastFrame;
            [FieldOffset(12)] public bool IsLocalPlayer;
            [FieldOffset(16)] public float HealthFill;
            [FieldOffset(20)] public float? BloodQuality;
            [FieldOffset(28)] public PrefabGUID BloodType;
            [FieldOffset(112)] public CharacterHUDPrefabType PrefabType;
        }

        public CharacterHUDEntryType EntryType;
        public CanvasGroup RootCanvasGroup;
        public CharacterHUD_HealthComponent Health;
        /// <summary>The game's blood type icon, shown instead of the health bar in Blood Hunger.</summary>
        public GameObject BloodTypeIcon;
    }

    public sealed class CharacterHUDEntryCollection
    {
        public GameObject BloodTypeEntry;
    }

    public sealed class UIDataSystem : SystemBase
    {
        public CharacterHUDEntryCollection CharacterHUDs { get; } = new CharacterHUDEntryCollection();

        /// <summary>The blood HUD prefab: blood type icon and quality text.</summary>
        public override void OnCreate()
        {
            GameObject prefab = Assets.UI("BloodTypeEntry", null, new Vector2(60f, 24f));
            prefab.AddComponent<CharacterHUDEntry>();
            prefab.AddComponent<CanvasGroup>();
            var blood = prefab.AddComponent<CharacterHUD_BloodComponent>();
            blood.BloodTypeIcon = Assets.UI("Icon", prefab.transform, new Vector2(24f, 24f)).AddComponent<Image>();
            GameObject quality = Assets.UI("Quality", prefab.transform, new Vector2(36f, 24f));
            blood.BloodQualityText = quality.AddComponent<LocalizedText>();
            blood.BloodQualityText.Text = quality.AddComponent<Text>();
            CharacterHUDs.BloodTypeEntry = prefab;
        }

        public override void OnUpdate() { }
    }

    public sealed class ActionWheelData
    {
        public PrefabGUID PrefabGUID;
        public Sprite Icon;
    }

    public sealed class ActionWheelSystem : SystemBase
    {
        public readonly Il2CppSystem.Collections.Generic.List<ActionWheelData> _PowerWheelDataList = new Il2CppSystem.Collections.Generic.List<ActionWheelData>();
        public readonly Il2CppSystem.Collections.Generic.List<ActionWheelData> _PowerWheelShortcutList = new Il2CppSystem.Collections.Generic.List<ActionWheelData>();

        public override void OnUpdate() { }
    }

    /// <summary>The client's chat window: shows every chat line that reaches it.</summary>
    public sealed class ClientChatSystem : SystemBase
    {
        public EntityQuery _ReceiveChatMessagesQuery;

        internal readonly List<string> Lines = new List<string>();

        public override void OnCreate() =>
            _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            NativeArray<Entity> messages = _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
            foreach (Entity e in messages)
            {
                Lines.Add(EntityManager.GetComponentData<ChatMessageServerEvent>(e).MessageText.ToString());
                EntityManager.DestroyEntity(e);
            }
            messages.Dispose();
        }
    }

    /// <summary>One HUD entry per character in view, the local player's first.</summary>
    public sealed class GetCharacterHUDSystem : SystemBase
    {
        public NativeArray<CharacterHUDEntry.Data> Entries = new NativeArray<CharacterHUDEntry.Data>(0, Allocator.Persistent);

        internal Entity LocalCharacter;
        internal bool BloodHungerActive;
        private EntityQuery _characters;

        public override void OnCreate() => _characters = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Health>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            NativeArray<Entity> all = _characters.ToEntityArray(Allocator.Temp);
            List<Entity> inView = new List<Entity>();
            foreach (Entity e in all)
                if (!em.GetComponentData<Health>(e).IsDead) inView.Insert(e == LocalCharacter ? 0 : inView.Count, e);
            all.Dispose();

            if (Entries.Length != inView.Count)
            {
                Entries.Dispose();
                Entries = new NativeArray<CharacterHUDEntry.Data>(inView.Count, Allocator.Persistent);
            }
            for (int i = 0; i < inView.Count; i++)
            {
                Entity e = inView[i];
                Health health = em.GetComponentData<Health>(e);
                var data = new CharacterHUDEntry.Data
                {
                    Entity = e,
                    LastFrame = Time.frameCount,
                    IsLocalPlayer = e == LocalCharacter,
                    HealthFill = health.Value / health.MaxHealth.Value,
                    PrefabType = CharacterHUDPrefabType.Unit,
                };
                // Blood Hunger: a unit with blood shows its blood type instead of its health bar.
                if (BloodHungerActive && !data.IsLocalPlayer && em.HasComponent<BloodConsumeSource>(e))
                {
                    BloodConsumeSource blood = em.GetComponentData<BloodConsumeSource>(e);
                    data.BloodQuality = blood.BloodQuality;
                    data.BloodType = blood.UnitBloodType;
                    data.PrefabType = CharacterHUDPrefabType.BloodType;
                }
                Entries[i] = data;
            }
        }
    }

    /// <summary>Shows one HUD instance per entry, paired by index: health bar or blood icon by HUD type.</summary>
    public sealed class SetCharacterHUDSystem : SystemBase
    {
        public readonly Il2CppSystem.Collections.Generic.List<CharacterHUDEntry> _Instances = new Il2CppSystem.Collections.Generic.List<CharacterHUDEntry>();
        public GetCharacterHUDSystem _CharacterHUDSystem;
        public UIDataSystem _UIDataSystem;
        public GameDataSystem _GameDataSystem;
        private GameObject _canvas;

        public override void OnCreate()
        {
            _CharacterHUDSystem = World.GetExistingSystemManaged<GetCharacterHUDSystem>();
            _UIDataSystem = World.GetExistingSystemManaged<UIDataSystem>();
            _GameDataSystem = World.GetExistingSystemManaged<GameDataSystem>();
            _canvas = Assets.UI("HUDCanvas", null, new Vector2(1920f, 1080f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            NativeArray<CharacterHUDEntry.Data> entries = _CharacterHUDSystem.Entries;
            while (_Instances.Count < entries.Length) _Instances.Add(NewInstance());
            for (int i = 0; i < _Instances.Count; i++)
            {
                CharacterHUDEntry instance = _Instances[i];
                bool shown = i < entries.Length && entries[i].LastFrame == Time.frameCount;
                instance.gameObject.SetActive(shown);
                if (!shown) continue;
                CharacterHUDEntry.Data data = entries[i];
                instance.EntryType = data.IsLocalPlayer ? CharacterHUDEntryType.LocalPlayer : CharacterHUDEntryType.Unit;
                instance.Health.Image.fillAmount = data.HealthFill;
                bool blood = data.PrefabType == CharacterHUDPrefabType.BloodType;
                instance.Health.gameObject.SetActive(!blood);
                instance.BloodTypeIcon.SetActive(blood);
                if (blood) instance.BloodTypeIcon.GetComponent<Image>().sprite = _GameDataSystem.ManagedDataRegistry.GetOrDefault<Sprite>(data.BloodType, null);
            }
        }

        private CharacterHUDEntry NewInstance()
        {
            GameObject go = Assets.UI("CharacterHUDEntry", _canvas.transform, new Vector2(160f, 40f));
            var entry = go.AddComponent<CharacterHUDEntry>();
            GameObject root = Assets.UI("Root", go.transform, new Vector2(160f, 40f));
            entry.RootCanvasGroup = root.AddComponent<CanvasGroup>();
            GameObject bar = Assets.UI("HealthBar", root.transform, new Vector2(120f, 10f));
            entry.Health = bar.AddComponent<CharacterHUD_HealthComponent>();
            entry.Health.Image = Assets.UI("Bar", bar.transform, new Vector2(120f, 10f)).AddComponent<Image>();
            entry.BloodTypeIcon = Assets.UI("BloodTypeIcon", root.transform, new Vector2(24f, 24f));
            entry.BloodTypeIcon.AddComponent<Image>();
            return entry;
        }
    }
}
