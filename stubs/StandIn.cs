// Stand-in for the game as a whole: the server world and the client worlds, the frame loop in the
// game's order, and the network between them (chat both ways, units followed by the client, the
// client's hovered unit). The host (example/, tests/) drives it: players join, units spawn, hits
// land, keys are pressed, frames run.
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace StandIn
{
    /// <summary>The prefabs of the scene, by name.</summary>
    public static class Prefabs
    {
        public static readonly PrefabGUID VampireMale = new PrefabGUID(38526109);
        public static readonly PrefabGUID MilitiaGuard = new PrefabGUID(-1072754152);
        public static readonly PrefabGUID MilitiaTorchbearer = new PrefabGUID(37713289);
        public static readonly PrefabGUID SkeletonMinion = new PrefabGUID(-1584807109);
        public static readonly PrefabGUID WarriorBlood = new PrefabGUID(-516976528);
        public static readonly PrefabGUID WorkerBlood = new PrefabGUID(-540707191);
        public static readonly PrefabGUID DominatingPresenceForm = new PrefabGUID(-1447419822);
        public static readonly PrefabGUID SubdueChannel = new PrefabGUID(1002852223);
        public static readonly PrefabGUID DominatingPresenceAbility = new PrefabGUID(1254718309);
        public static readonly PrefabGUID VeilOfBloodAbility = new PrefabGUID(-880131926);
        public static readonly PrefabGUID DominateAbilityGroup = new PrefabGUID(-1908054166);
        public static readonly PrefabGUID ChaosBarrierAbilityGroup = new PrefabGUID(-1016145613);

        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            [VampireMale.GuidHash] = "CHAR_VampireMale",
            [MilitiaGuard.GuidHash] = "CHAR_Militia_Guard",
            [MilitiaTorchbearer.GuidHash] = "CHAR_Militia_Torchbearer",
            [SkeletonMinion.GuidHash] = "CHAR_Skeleton_Minion",
            [WarriorBlood.GuidHash] = "BloodType_Warrior",
            [WorkerBlood.GuidHash] = "BloodType_Worker",
            [DominatingPresenceForm.GuidHash] = "Buff_DominatingPresence_Form",
            [SubdueChannel.GuidHash] = "Buff_Subdue_Channel",
            [DominatingPresenceAbility.GuidHash] = "AB_Shapeshift_DominatingPresence",
            [VeilOfBloodAbility.GuidHash] = "AB_Vampire_VeilOfBlood",
            [DominateAbilityGroup.GuidHash] = "AB_DominatingPresence_Group",
            [ChaosBarrierAbilityGroup.GuidHash] = "AB_Chaos_Barrier_Group",
        };
    }

    /// <summary>The client's assets: icons with real pixels, the game data and the Blood Hunger look.</summary>
    internal static class Assets
    {
        internal static GameObject UI(string name, Transform parent, Vector2 size)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>().sizeDelta = size;
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A round icon of one colour on a transparent ground, drawn into a game texture.</summary>
        private static Color32[] Disc(int size, Color32 color)
        {
            var pixels = new Color32[size * size];
            float c = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    if ((x - c) * (x - c) + (y - c) * (y - c) <= c * c) pixels[y * size + x] = color;
            return pixels;
        }

        private static Sprite Icon(string name, Color32 color)
        {
            Texture2D texture = Texture2D.Asset(name, 32, 32, Disc(32, color));
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        internal static void Load(World client)
        {
            Sprite dominate = Icon("Icon_DominatingPresence", new Color32(170, 90, 255, 255));
            Sprite veil = Icon("Icon_VeilOfBlood", new Color32(200, 20, 20, 255));

            // The Frost Barrier icon sits in the right half of a 64 x 32 atlas, frost blue.
            var atlas = new Color32[64 * 32];
            Color32[] frost = Disc(32, new Color32(80, 170, 255, 255));
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    atlas[y * 64 + 32 + x] = frost[y * 32 + x];
            Sprite frostBarrier = Sprite.Create(Texture2D.Asset("SpellAtlas", 64, 32, atlas), new Rect(32f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            frostBarrier.name = "Stunlock_Icon_Ability_Spell_Frost_FrostBarrier";

            ManagedDataRegistry registry = client.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            registry.Register(Prefabs.DominateAbilityGroup, new ManagedAbilityGroupData { Icon = dominate });
            registry.Register(Prefabs.ChaosBarrierAbilityGroup, new ManagedAbilityGroupData { Icon = Icon("Icon_ChaosBarrier", new Color32(255, 0, 180, 255)) });
            registry.Register(Prefabs.WarriorBlood, Icon("Icon_BloodType_Warrior", new Color32(230, 60, 40, 255)));
            registry.Register(Prefabs.WorkerBlood, Icon("Icon_BloodType_Worker", new Color32(240, 200, 60, 255)));

            ActionWheelSystem wheel = client.GetExistingSystemManaged<ActionWheelSystem>();
            wheel._PowerWheelDataList.Add(new ActionWheelData { PrefabGUID = Prefabs.VeilOfBloodAbility, Icon = veil });
            wheel._PowerWheelDataList.Add(new ActionWheelData { PrefabGUID = Prefabs.DominatingPresenceAbility, Icon = dominate });

            var profile = new VolumeProfile { name = "BloodHunger Settings" };
            var color = new ColorAdjustments();
            color.postExposure.value = 0.4f;
            color.contrast.value = 20f;
            color.hueShift.value = -8f;
            color.saturation.value = -60f;
            color.colorFilter.value = new Color(1f, 0.45f, 0.45f, 1f);
            var chromatic = new ChromaticAberration();
            chromatic.intensity.value = 0.8f;
            var tones = new ShadowsMidtonesHighlights();
            tones.shadows.value = new Vector4(1.3f, 0.8f, 0.8f, -0.2f);
            tones.midtones.value = new Vector4(1.2f, 0.9f, 0.9f, 0f);
            tones.highlights.value = new Vector4(1.1f, 0.95f, 0.95f, 0.1f);
            profile.components.Add(color);
            profile.components.Add(chromatic);
            profile.components.Add(tones);
        }
    }

    /// <summary>What crosses the network from the server to the clients.</summary>
    internal static class Network
    {
        internal static readonly List<Client> Clients = new List<Client>();

        /// <summary>
        /// Delivery here is a direct in-process call. The line is recorded in Received and at once
        /// becomes a ChatMessageServerEvent entity in the client world, with no transport, delay or
        /// loss. A platform id that matches no client drops the line silently.
        /// </summary>
        internal static void SendToClient(ulong platformId, ServerChatMessageType type, FixedString512Bytes text)
        {
            foreach (Client client in Clients)
                if (client.PlatformId == platformId) client.Receive(type, text);
        }

        internal static void SendToAll(FixedString512Bytes text)
        {
            foreach (Client client in Clients) client.Receive(ServerChatMessageType.Global, text);
        }
    }

    public sealed class Game : IDisposable
    {
        private static ulong _nextPlatformId = 76561198000000001;

        private readonly ServerBootstrapSystem _bootstrap;
        private readonly List<SystemBase> _serverSystems = new List<SystemBase>();

        public World Server { get; }
        public IReadOnlyList<Client> Clients => Network.Clients;

        /// <summary>Every chat line that reached the server, as it arrived.</summary>
        public List<string> ServerReceived { get; } = new List<string>();

        public Game()
        {
            Server = new World("Server");
            Server.AddSystem(new PrefabCollectionSystem());
            _bootstrap = Server.AddSystem(new ServerBootstrapSystem());
            _serverSystems.Add(Server.AddSystem(new ChatMessageSystem()));
            _serverSystems.Add(Server.AddSystem(new StatChangeSystem()));
            _serverSystems.Add(Server.AddSystem(new KillAllMinionsSystem()));
        }

        /// <summary>A player joins: the server makes the user and the character, the client its world.</summary>
        public Client Connect(string characterName)
        {
            EntityManager em = Server.EntityManager;
            ulong platformId = _nextPlatformId++;
            Entity user = em.CreateEntity(ComponentType.ReadWrite<User>());
            em.SetComponentData(user, new User { PlatformId = platformId, CharacterName = new FixedString64Bytes(characterName) });
            Entity character = SpawnUnit(Prefabs.VampireMale, 500f);
            em.AddComponentData(character, new PlayerCharacter { UserEntity = user });
            em.AddComponentData(character, new EntityInput());
            em.AddBuffer<BuffBuffer>(character);
            em.AddBuffer<MinionBuffer>(character);

            var client = new Client(this, "Client_" + Network.Clients.Count, platformId, user, character);
            Network.Clients.Add(client);
            var connection = new NetConnectionId(Network.Clients.Count);
            _bootstrap._NetEndPointToApprovedUserIndex[connection] = _bootstrap._ApprovedUsersLookup.Count;
            _bootstrap._ApprovedUsersLookup.Add(new ServerBootstrapSystem.ServerClient { UserEntity = user });
            _bootstrap.OnUserConnected(connection);
            return client;
        }

        public Entity SpawnUnit(PrefabGUID prefab, float maxHealth, float? bloodQuality = null, PrefabGUID bloodType = default, bool charmable = false)
        {
            EntityManager em = Server.EntityManager;
            Entity unit = em.CreateEntity(ComponentType.ReadWrite<PrefabGUID>());
            em.SetComponentData(unit, prefab);
            em.AddComponentData(unit, new Health { Value = maxHealth, MaxHealth = new ModifiableFloat { Value = maxHealth } });
            if (bloodQuality.HasValue) em.AddComponentData(unit, new BloodConsumeSource { BloodQuality = bloodQuality.Value, UnitBloodType = bloodType });
            if (charmable) em.AddComponentData(unit, new CharmSource());
            return unit;
        }

        /// <summary>A minion owned by the character, which dies with its master.</summary>
        public Entity SpawnMinion(Entity master, float maxHealth = 100f)
        {
            EntityManager em = Server.EntityManager;
            Entity minion = SpawnUnit(Prefabs.SkeletonMinion, maxHealth);
            em.AddComponentData(minion, new Minion { MasterDeathAction = MinionMasterDeathAction.Kill, IncludeInMinionCount = true });
            em.AddComponentData(minion, new EntityOwner { Owner = master });
            em.GetBuffer<MinionBuffer>(master).Add(new MinionBuffer { Entity = minion });
            return minion;
        }

        /// <summary>Damage from source to target, applied by the StatChangeSystem in the next frame.</summary>
        public void Hit(Entity source, Entity target, float damage, StatChangeReason reason = StatChangeReason.ChangeHealth)
        {
            EntityManager em = Server.EntityManager;
            Entity e = em.CreateEntity(ComponentType.ReadWrite<StatChangeEvent>());
            em.SetComponentData(e, new StatChangeEvent { StatType = 0, Change = -damage, Entity = target, Source = source, Reason = reason });
        }

        public void AddBuff(Entity character, PrefabGUID buff) =>
            Server.EntityManager.GetBuffer<BuffBuffer>(character).Add(new BuffBuffer { PrefabGuid = buff });

        /// <summary>Runs frames: behaviours, server systems, network, client systems, network, destruction.</summary>
        public void RunFrames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.NextFrame();
                Input.NextFrame();
                MonoBehaviour.UpdateAll();
                foreach (SystemBase system in _serverSystems) system.Update();
                foreach (Client client in Network.Clients) client.FollowServer();
                foreach (Client client in Network.Clients) client.Update();
                foreach (Client client in Network.Clients) client.SendToServer();
                UnityEngine.Object.DestroyMarked();
            }
        }

        /// <summary>The game ends: the worlds go, and every object with them.</summary>
        public void Dispose()
        {
            foreach (Client client in Network.Clients) client.Dispose();
            Network.Clients.Clear();
            Server.Dispose();
            foreach (UnityEngine.Object obj in UnityEngine.Object.Live.ToArray()) UnityEngine.Object.Destroy(obj);
            UnityEngine.Object.DestroyMarked();
        }
    }

    public sealed class Client : IDisposable
    {
        private readonly Game _game;
        private readonly Dictionary<Entity, Entity> _ghosts = new Dictionary<Entity, Entity>();
        private readonly Dictionary<Entity, Entity> _serverOf = new Dictionary<Entity, Entity>();
        private readonly List<SystemBase> _systems = new List<SystemBase>();
        private readonly GetCharacterHUDSystem _hud;
        private readonly SetCharacterHUDSystem _setHud;
        private readonly ClientChatSystem _chat;

        public World World { get; }
        public ulong PlatformId { get; }
        public Entity User { get; }
        /// <summary>The player's character on the server.</summary>
        public Entity Character { get; }

        /// <summary>Lines the chat window shows.</summary>
        public IReadOnlyList<string> Chat => _chat.Lines;

        /// <summary>Every line the server sent this client, as it arrived.</summary>
        public List<string> Received { get; } = new List<string>();

        public bool BloodHunger
        {
            get => _hud.BloodHungerActive;
            set => _hud.BloodHungerActive = value;
        }

        internal Client(Game game, string worldName, ulong platformId, Entity user, Entity character)
        {
            _game = game;
            PlatformId = platformId;
            User = user;
            Character = character;
            World = new World(worldName);
            World.AddSystem(new PrefabCollectionSystem());
            World.AddSystem(new GameDataSystem());
            World.AddSystem(new UIDataSystem());
            World.AddSystem(new ActionWheelSystem());
            _hud = World.AddSystem(new GetCharacterHUDSystem());
            _setHud = World.AddSystem(new SetCharacterHUDSystem());
            _chat = World.AddSystem(new ClientChatSystem());
            _systems.Add(_hud);
            _systems.Add(_setHud);
            _systems.Add(_chat);
            Assets.Load(World);
            FollowServer();
        }

        /// <summary>The client's copy of a server entity.</summary>
        public Entity GhostOf(Entity serverEntity) => _ghosts[serverEntity];

        /// <summary>The HUD instance that shows this server entity in the last frame, or null.</summary>
        public CharacterHUDEntry HudOf(Entity serverEntity)
        {
            NativeArray<CharacterHUDEntry.Data> entries = _hud.Entries;
            for (int i = 0; i < entries.Length && i < _setHud._Instances.Count; i++)
                if (_ghosts.TryGetValue(serverEntity, out Entity ghost) && entries[i].Entity == ghost) return _setHud._Instances[i];
            return null;
        }

        /// <summary>The mouse is over this unit, or over nothing for Entity.Null.</summary>
        public void Hover(Entity serverUnit) =>
            World.EntityManager.SetComponentData(_ghosts[Character], new EntityInput { HoveredEntity = serverUnit == Entity.Null ? Entity.Null : _ghosts[serverUnit] });

        internal void Receive(ServerChatMessageType type, FixedString512Bytes text)
        {
            Received.Add(text.ToString());
            EntityManager em = World.EntityManager;
            Entity e = em.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>());
            em.SetComponentData(e, new ChatMessageServerEvent { MessageType = type, MessageText = text });
        }

        internal void Update()
        {
            foreach (SystemBase system in _systems) system.Update();
        }

        /// <summary>The client's copies follow the server's units: made, updated and removed.</summary>
        internal void FollowServer()
        {
            EntityManager server = _game.Server.EntityManager;
            EntityManager em = World.EntityManager;
            NativeArray<Entity> units = server.CreateEntityQuery(ComponentType.ReadOnly<Health>()).ToEntityArray(Allocator.Temp);
            var seen = new HashSet<Entity>();
            foreach (Entity unit in units)
            {
                seen.Add(unit);
                if (!_ghosts.TryGetValue(unit, out Entity ghost))
                {
                    ghost = em.CreateEntity();
                    _ghosts[unit] = ghost;
                    _serverOf[ghost] = unit;
                    if (unit == Character)
                    {
                        em.AddComponentData(ghost, new EntityInput());
                        _hud.LocalCharacter = ghost;
                    }
                }
                Copy<PrefabGUID>(server, em, unit, ghost);
                Copy<Health>(server, em, unit, ghost);
                Copy<CharmSource>(server, em, unit, ghost);
                Copy<BloodConsumeSource>(server, em, unit, ghost);
            }
            units.Dispose();
            foreach (Entity unit in _ghosts.Keys.Where(u => !seen.Contains(u)).ToArray())
            {
                em.DestroyEntity(_ghosts[unit]);
                _serverOf.Remove(_ghosts[unit]);
                _ghosts.Remove(unit);
            }
        }

        private static void Copy<T>(EntityManager from, EntityManager to, Entity source, Entity ghost) where T : struct
        {
            if (from.HasComponent<T>(source)) to.AddComponentData(ghost, from.GetComponentData<T>(source));
            else if (to.HasComponent<T>(ghost)) to.RemoveComponent<T>(ghost);
        }

        /// <summary>The player's input and the events marked for sending reach the server.</summary>
        internal void SendToServer()
        {
            EntityManager server = _game.Server.EntityManager;
            EntityManager em = World.EntityManager;
            Entity hovered = em.GetComponentData<EntityInput>(_ghosts[Character]).HoveredEntity;
            // The hovered entity is the only part of the client's input that crosses to the
            // server. It is mapped back from ghost to server unit, and a hovered entity with no
            // server unit, or Entity.Null, arrives as Entity.Null.
            server.SetComponentData(Character, new EntityInput { HoveredEntity = _serverOf.TryGetValue(hovered, out Entity unit) ? unit : Entity.Null });

            NativeArray<Entity> events = em.CreateEntityQuery(ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<NetworkEventType>()).ToEntityArray(Allocator.Temp);
            foreach (Entity e in events)
            {
                // Only chat events are carried to the server. Every other event marked for sending
                // is destroyed below without reaching it, and the sender written onto each arrived
                // message is this client's own user and character.
                if (em.GetComponentData<NetworkEventType>(e).EventId == NetworkEvents.EventId_ChatMessageEvent && em.HasComponent<ChatMessageEvent>(e))
                {
                    ChatMessageEvent message = em.GetComponentData<ChatMessageEvent>(e);
                    Entity arrived = server.CreateEntity(ComponentType.ReadWrite<ChatMessageEvent>(), ComponentType.ReadWrite<FromCharacter>());
                    server.SetComponentData(arrived, message);
                    _game.ServerReceived.Add(message.MessageText.ToString());
                    server.SetComponentData(arrived, new FromCharacter { User = User, Character = Character });
                }
                em.DestroyEntity(e);
            }
            events.Dispose();
        }

        public void Dispose()
        {
            _hud.Entries.Dispose();
            World.Dispose();
        }
    }
}
