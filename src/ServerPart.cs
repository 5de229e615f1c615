/*
 * Enforces target protection on the server by rewriting the frame's health-loss StatChangeEvents
 * and by watching each player's buffs for Dominate Human use. Load binds a server-only config,
 * applies the Harmony patches in ServerPatches and adds a tick behaviour. Tick finds the "Server"
 * world, updates the Dominate state of each player and prunes dead marks now and then.
 * LimitMinionDamage takes a query of the frame's events, builds one Victim per damaged entity,
 * picks a floor per hit and cuts minion hits so health stays at that floor. Per-player
 * ProtectionSettings arrive as "set" messages keyed by platform id, unless the server config
 * decides for everyone; entity-keyed state is cleared whenever the server world has to be found
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProjectM;
using ProjectM.Network;
using Stunlock.Network;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;

namespace ConVicted
{
    /// <summary>
    /// Server side protection logic (runs whenever the plugin is loaded,
    /// which is also the case for a host in solo play).
    ///
    /// A. Automatic: the player's own minions cannot push charmable units
    ///    whose blood quality is AutoProtectMinBloodQuality or higher below
    ///    ProtectedHealthPercent.
    ///
    /// B. Reaction to Dominate Human: when the player uses Dominate Human,
    ///    either all current minions are killed (one KillAllMinionsEvent),
    ///    or every minion hit deals no damage to charmable units until
    ///    Dominate Human is no longer in use.
    ///
    /// C. Marked targets: the hovered charmable unit can be marked with a
    ///    key from the client mod. Marks are kept per player by platform id,
    ///    drop when the unit dies or vanishes, and a marked unit takes no
    ///    damage from that player's minions. With MarkedTargetsImmortal on,
    ///    combat damage cannot push a marked unit below its floor.
    /// </summary>
    internal static class ServerPart
    {
        /// <summary>
        /// Per player character, kept by WatchDominate. Form and Channel hold whether each buff was
        /// present on the previous tick, for rising-edge detection. SurvivalChecked starts true, so
        /// no survival check runs until a kill request has been made.
        /// </summary>
        private sealed class DominateState
        {
            public bool Form;
            public bool Channel;
            public Entity LastEvent;
            public int LastEventFrame = -1000;
            public float LastEventTime = -1000f;
            public readonly List<Entity> LastKilled = new List<Entity>();
            public bool SurvivalChecked = true;
        }

        /// <summary>
        /// Snapshot of one damaged entity for a single LimitMinionDamage call, taken from Health at
        /// the first event that hits it. OtherDamage and MinionAllowed add up across the frame's
        /// events, so later hits see what earlier ones already take off. BloodQuality and
        /// ImmortalFloor are -1 when they do not apply.
        /// </summary>
        private sealed class Victim
        {
            public Entity Entity;
            public float Hp;
            public float MaxHp;
            public bool Charmable;
            public float BloodQuality;
            public float ImmortalFloor;
            public float OtherDamage;
            public float MinionAllowed;
            public bool Marked;
        }

        /// <summary>
        /// One damage event on a marked unit, kept only for diagnostics; Original is the positive
        /// amount before any reduction.
        /// </summary>
        private struct MarkedDamage
        {
            public int EventIndex;
            public Victim Victim;
            public float Original;
        }

        /// <summary>
        /// A protected hit waiting for the second pass: an index into the frame's event array plus
        /// the floor chosen for it in the first pass.
        /// </summary>
        private struct MinionHit
        {
            public int EventIndex;
            public Victim Victim;
            public float FloorFraction;
        }

        /// <summary>
        /// Result of InspectMinions: Bad counts the entries that are neither live nor dying, and
        /// LiveEntities holds exactly the ones counted in Live.
        /// </summary>
        private struct MinionList
        {
            public int Live;
            public int Bad;
            public string Text;
            public List<Entity> LiveEntities;
        }

        /// <summary>
        /// Buff prefab hashes that WatchDominate compares against the player's BuffBuffer; the
        /// first feeds Form (OnDominateStanceActivated), the second feeds Channel
        /// (OnSubdueBeamCast).
        /// </summary>
        private const int DominateFormBuff = -1447419822;
        private const int CharmChannelBuff = 1002852223;
        /// <summary>
        /// The owner walk runs hop 0 to 5, so it looks at up to six entities, the source plus five
        /// owners.
        /// </summary>
        private const int MaxOwnerHops = 5;
        /// <summary>
        /// Real-time delay between a kill request and the check of whether those minions really
        /// died.
        /// </summary>
        private const float SurvivalCheckSeconds = 2f;

        /// <summary>
        /// Keys of exceptions already written by LogExceptionOnce; one entry per distinct place,
        /// type and message.
        /// </summary>
        private static readonly HashSet<string> LoggedExceptions = new HashSet<string>();
        /// <summary>
        /// Last valid settings received from each player, by platform id. FindServerWorld does not
        /// clear them.
        /// </summary>
        private static readonly Dictionary<ulong, ProtectionSettings> PlayerSettings = new Dictionary<ulong, ProtectionSettings>();
        /// <summary>
        /// Cache from Key(player character) to platform id; only lookups that found an id are
        /// stored.
        /// </summary>
        private static readonly Dictionary<long, ulong> PlatformIds = new Dictionary<long, ulong>();
        /// <summary>
        /// Dominate state per player character, by Key of the character entity.
        /// </summary>
        private static readonly Dictionary<long, DominateState> Dominating = new Dictionary<long, DominateState>();
        /// <summary>
        /// Platform id to the set of Key(unit) values that player has marked. The key includes
        /// Version, so a recycled entity index with a new version does not inherit a mark.
        /// </summary>
        private static readonly Dictionary<ulong, HashSet<long>> Marks = new Dictionary<ulong, HashSet<long>>();
        /// <summary>
        /// Display names of marked units, filled only when diagnostics are on at the moment of
        /// marking.
        /// </summary>
        private static readonly Dictionary<long, string> MarkNames = new Dictionary<long, string>();
        /// <summary>
        /// Hits, Victims and MarkedHits are scratch collections for a single LimitMinionDamage call
        /// and are cleared at its start; LogMarkedHits reads Victims from that same call.
        /// </summary>
        private static readonly List<MinionHit> Hits = new List<MinionHit>();
        private static readonly Dictionary<long, Victim> Victims = new Dictionary<long, Victim>();
        private static readonly List<MarkedDamage> MarkedHits = new List<MarkedDamage>();

        /// <summary>
        /// A separate file from the client's config, so server rules and a player's own settings do
        /// not mix.
        /// </summary>
        private const string ServerConfigFileName = "com.zenroVel.ConVicted.Server.cfg";
        private const string SectionRules = "Server 1. Who decides";
        private const string SectionSettings = "Server 2. Server settings";
        private const string SectionDebug = "Server 3. Debug";
        private const string ServerFileNote = " (This file is read only by the server process, once at its start.)";

        /// <summary>
        /// All bound in Load; reading any Value before Load has run throws a
        /// NullReferenceException.
        /// </summary>
        private static ConfigEntry<bool> _serverDecides;
        private static ConfigEntry<int> _floorPercent;
        private static ConfigEntry<bool> _autoProtect;
        private static ConfigEntry<int> _minBloodQuality;
        private static ConfigEntry<bool> _dominateReaction;
        private static ConfigEntry<DominateAction> _action;
        private static ConfigEntry<DominateTrigger> _trigger;
        private static ConfigEntry<bool> _allowMarks;
        private static ConfigEntry<int> _maxMarks;
        private static ConfigEntry<bool> _markedImmortal;
        private static ConfigEntry<bool> _logDiagnostics;
        /// <summary>
        /// True while at least one stored player setting asks for diagnostics; recomputed after
        /// every accepted "set" message.
        /// </summary>
        private static bool _clientDiagnostics;

        private static ManualLogSource Log
        {
            get { return ConVictedPlugin.Log; }
        }

        private static bool Diagnostics
        {
            // Either the server's own switch or any player's setting turns on the extra log lines.
            get { return _logDiagnostics.Value || _clientDiagnostics; }
        }

        /// <summary>
        /// _world is the cached server world. _hasPlayerQuery is reset with it, so the player query
        /// is rebuilt for a new world. _nextMarkPruneFrame is the earliest frame of the next
        /// periodic prune.
        /// </summary>
        private static World _world;
        private static EntityQuery _playerQuery;
        private static bool _hasPlayerQuery;
        private static int _nextMarkPruneFrame;

        /// <summary>
        /// Once per exception type and call site: the callers run every
        /// frame, so anything that throws must not write every single time.
        /// </summary>
        internal static void LogExceptionOnce(string where, Exception ex)
        {
            // The message is part of the key, so the same exception type with a different message
            // is logged again.
            string key = where + ":" + ex.GetType().Name + ":" + ex.Message;
            if (LoggedExceptions.Add(key))
                Log.LogError("[" + where + "] " + ex);
        }

        /// <summary>
        /// Reads the server config once, patches, then registers ServerTickBehaviour with IL2CPP
        /// before adding it; the IL2CPP side has to know the type before a component of it can be
        /// added.
        /// </summary>
        internal static void Load(BasePlugin plugin, Harmony harmony)
        {
            BepInPlugin identity = new BepInPlugin(ConVictedPlugin.PluginGUID, ConVictedPlugin.PluginName, ConVictedPlugin.PluginVersion);
            // The ConfigFile is created with saveOnInit true, so a missing file is written out
            // with the defaults.
            ConfigFile cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, ServerConfigFileName), true, identity);

            _serverDecides = cfg.Bind(SectionRules, "ServerSettingsForEveryone", false,
                "Who decides how target protection works. Off (default): every player decides for themselves. " +
                "Players who run ConVicted in their own game send their settings to the server, and those apply to their own " +
                "minions and marks; the values in section 'Server 2' are used only for players without ConVicted in their game. " +
                "This is what solo players want. On: the values in section 'Server 2' apply to ALL players, and the protection " +
                "settings players send are ignored. Use this on a shared server if protection should be the same for everyone, " +
                "for fairness or balance. Players keep their own HUD, screen tint, mark key and icon looks in both cases." + ServerFileNote);

            _floorPercent = cfg.Bind(SectionSettings, "ProtectedHealthPercent", 28,
                new ConfigDescription(
                    "Used for players without ConVicted in their game, and for everyone if ServerSettingsForEveryone is on. " +
                    "Health in percent that a protected unit cannot be pushed below. Dominate Human works at " +
                    "30 % or less: below 30, protected units are brought into reach; " +
                    "above 30, players have to bring them into reach themselves.",
                    new AcceptableValueRange<int>(1, 100)));

            _autoProtect = cfg.Bind(SectionSettings, "EnableAutoBloodProtection", true,
                "Protection A (autopilot): a player's minions cannot push charmable units with at least " +
                "AutoProtectMinBloodQuality below ProtectedHealthPercent.");

            _minBloodQuality = cfg.Bind(SectionSettings, "AutoProtectMinBloodQuality", 80,
                new ConfigDescription(
                    "Blood quality in percent from which a unit is protected by protection A. " +
                    "Example: 80 protects units with 80 % and better.",
                    new AcceptableValueRange<int>(0, 100)));

            _dominateReaction = cfg.Bind(SectionSettings, "EnableDominateMinionReaction", true,
                "Protection B: a player's minions react when the player uses Dominate Human (see DominateMinionAction).");

            _action = cfg.Bind(SectionSettings, "DominateMinionAction", DominateAction.KillAllMinions,
                "KillAllMinions: the minions die at once. " +
                "MinionsDealNoDamage: they stay and keep attacking, but their hits take no health off charmable units while Dominate Human is in use.");

            _trigger = cfg.Bind(SectionSettings, "DominateReactionTrigger", DominateTrigger.OnDominateStanceActivated,
                "OnDominateStanceActivated: react when the player enters the Dominating Presence form. " +
                "OnSubdueBeamCast: react only while the subdue beam is channeled.");

            _allowMarks = cfg.Bind(SectionSettings, "AllowTargetMarks", true,
                "Protection C: players may mark single units, and their minions deal no damage to those. " +
                "Marking needs ConVicted in the player's game. This switch only counts while ServerSettingsForEveryone is on; " +
                "otherwise every player decides in their own config.");

            _maxMarks = cfg.Bind(SectionSettings, "MaxMarkedTargets", 2,
                new ConfigDescription(
                    "How many units one player can have marked at the same time. " +
                    "This value only counts while ServerSettingsForEveryone is on; otherwise every player decides in their own config.",
                    new AcceptableValueRange<int>(1, 50)));

            _markedImmortal = cfg.Bind(SectionSettings, "MarkedTargetsImmortal", false,
                "On: no combat damage from anyone can push a marked unit below ProtectedHealthPercent. " +
                "Off: a mark only protects from the marking player's minions. This switch only counts while ServerSettingsForEveryone is on; " +
                "otherwise every player decides in their own config.");

            _logDiagnostics = cfg.Bind(SectionDebug, "LogDiagnostics", false,
                "Writes every reduced hit, every Dominate reaction and every mark request to the server log " +
                "(BepInEx_Server/LogOutput.log in solo play and when hosting). Only needed when reporting a problem. " +
                "A player can switch the same log lines on from their own game with LogDiagnostics in their own config, " +
                "so in solo play this entry does not need to be touched." + ServerFileNote);

            // Applies every Harmony patch declared in ServerPatches.
            harmony.PatchAll(typeof(ServerPatches));
            ClassInjector.RegisterTypeInIl2Cpp<ServerTickBehaviour>();
            plugin.AddComponent<ServerTickBehaviour>();
            Log.LogInfo(_serverDecides.Value
                ? "Target protection: the server's settings apply to all players (ServerSettingsForEveryone is on)."
                : "Target protection: every player uses their own settings (ServerSettingsForEveryone is off).");
        }

        /// <summary>
        /// Packs Index into the high 32 bits and Version into the low 32. For example, Index 5,
        /// Version 2 gives 5 &lt;&lt; 32 | 2 = 21474836482. The uint cast stops a negative Version
        /// from sign-extending over the Index bits.
        /// </summary>
        private static long Key(Entity e)
        {
            return ((long)e.Index << 32) | (uint)e.Version;
        }

        /// <summary>
        /// Entity.Null is index 0, version 0.
        /// </summary>
        private static bool IsNull(Entity e)
        {
            return e.Index == 0 && e.Version == 0;
        }

        private static bool Same(Entity a, Entity b)
        {
            return a.Index == b.Index && a.Version == b.Version;
        }

        // ------------------------------------------------------------------
        // Settings per player
        // ------------------------------------------------------------------

        private static ProtectionSettings ServerSettings()
        {
            // A fresh object built from the server config on each call; it does not set the
            // Diagnostics flag that client settings carry.
            return new ProtectionSettings
            {
                AutoProtect = _autoProtect.Value,
                MinBloodQuality = _minBloodQuality.Value,
                FloorPercent = _floorPercent.Value,
                DominateReaction = _dominateReaction.Value,
                Action = _action.Value,
                Trigger = _trigger.Value,
                MarkedImmortal = _markedImmortal.Value,
                MaxMarks = _maxMarks.Value
            };
        }

        /// <summary>
        /// When the server decides, its config is used for everyone. Otherwise a player's stored
        /// settings are used, and platform id 0 (unknown) or a player who never sent settings falls
        /// back to the server config.
        /// </summary>
        private static ProtectionSettings SettingsForPlatform(ulong platformId)
        {
            if (_serverDecides.Value) return ServerSettings();
            ProtectionSettings received;
            return (platformId != 0 && PlayerSettings.TryGetValue(platformId, out received))
                ? received
                : ServerSettings();
        }

        private static ProtectionSettings SettingsFor(EntityManager em, Entity player)
        {
            return SettingsForPlatform(PlatformIdOf(em, player));
        }

        /// <summary>
        /// Follows PlayerCharacter.UserEntity to User.PlatformId. On any failure it returns 0
        /// without caching, so a character whose User is not ready yet is looked up again on the
        /// next call.
        /// </summary>
        private static ulong PlatformIdOf(EntityManager em, Entity player)
        {
            long key = Key(player);
            ulong id;
            if (PlatformIds.TryGetValue(key, out id)) return id;

            id = 0;
            if (em.HasComponent<PlayerCharacter>(player))
            {
                Entity user = em.GetComponentData<PlayerCharacter>(player).UserEntity;
                if (!IsNull(user) && em.Exists(user) && em.HasComponent<User>(user))
                    id = em.GetComponentData<User>(user).PlatformId;
            }
            if (id != 0) PlatformIds[key] = id; // do not cache failures
            return id;
        }

        // ------------------------------------------------------------------
        // Settings messages from the client mod
        // ------------------------------------------------------------------

        internal static void OnHiddenMessage(EntityManager em, FromCharacter from, string body)
        {
            // The body is split on spaces and the first word picks the command: "mark",
            // "clearmarks", or "set" followed by the settings fields.
            User user = em.GetComponentData<User>(from.User);
            string[] parts = body.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length > 0 && parts[0] == "mark")
            {
                ToggleMark(em, from, user);
                return;
            }

            if (parts.Length > 0 && parts[0] == "clearmarks")
            {
                // Counts the marks before removing them, so the log and the chat reply can report
                // how many went.
                int count = Marks.TryGetValue(user.PlatformId, out HashSet<long> marked) ? marked.Count : 0;
                Marks.Remove(user.PlatformId);
                if (Diagnostics)
                    Log.LogInfo("All marks of " + user.CharacterName + " removed (" + count + ").");
                // Only the "clearmarks key" form answers in chat; a bare "clearmarks" is silent.
                if (parts.Length > 1 && parts[1] == "key")
                {
                    // Key press with no mark at all, nothing else tells
                    // the player the key press was received.
                    FixedString512Bytes feedback = new FixedString512Bytes("[ConVicted] All your marks were removed (" + count + ").");
                    ServerChatUtils.SendSystemMessageToClient(em, user, ref feedback);
                }
                return;
            }

            // Anything else, including an empty body, is neither a mark nor a settings message.
            if (parts.Length == 0 || parts[0] != "set")
            {
                Log.LogWarning("Unknown client message from " + user.CharacterName + ": " + body);
                return;
            }

            // A protocol mismatch only warns; parsing still goes ahead and decides whether the
            // settings are taken.
            if (parts.Length > 1 && parts[1] != ProtectionSettings.WireVersion.ToString())
                Log.LogWarning(user.CharacterName + " uses protocol " + parts[1] +
                               ", the server uses " + ProtectionSettings.WireVersion + ". Client and server should use the same ConVicted version.");

            ProtectionSettings settings;
            // TryParse receives the whole word array, command word and version included.
            if (!ProtectionSettings.TryParse(parts, out settings))
            {
                Log.LogWarning("Malformed settings from " + user.CharacterName + ": " + body);
                return;
            }
            // Stored even while the server decides, but SettingsForPlatform ignores it in that
            // case.
            PlayerSettings[user.PlatformId] = settings;
            // Recomputed over every stored player, so the flag turns off again once no player asks
            // for diagnostics.
            _clientDiagnostics = false;
            foreach (ProtectionSettings s in PlayerSettings.Values)
            {
                if (s.Diagnostics)
                {
                    _clientDiagnostics = true;
                    break;
                }
            }
            // Logged at Info, not Debug: Debug is off on almost every
            // player's game.
            Log.LogInfo("Settings from " + user.CharacterName + ": " + settings.Describe() +
                (_serverDecides.Value ? " (not used: the server's settings apply to all players)" : ""));

            // Send our rules back: the client knows whether they were downgraded.
            FixedString512Bytes reply = new FixedString512Bytes("[[ConVicted]] rules " +
                (_serverDecides.Value ? "1" : "0") + " " +
                (_allowMarks.Value ? "1" : "0") + " " +
                (_markedImmortal.Value ? "1" : "0"));
            ServerChatUtils.SendSystemMessageToClient(em, user, ref reply);
        }

        /// <summary>
        /// Linear scan over every player's mark set.
        /// </summary>
        private static bool IsMarkedByAnyone(long key)
        {
            foreach (HashSet<long> marked in Marks.Values)
                if (marked.Contains(key)) return true;
            return false;
        }

        /// <summary>
        /// Toggles a mark on the unit the player's character is hovering. It replies "[[ConVicted]]
        /// marked" with "1" (added), "0" (removed), "full" or "none" (no markable unit), or with
        /// "denied" when marks are turned off.
        /// </summary>
        private static void ToggleMark(EntityManager em, FromCharacter from, User user)
        {
            // Marks are refused here only when the server decides and forbids them; otherwise the
            // server does not check allowMarks.
            if (_serverDecides.Value && !_allowMarks.Value)
            {
                FixedString512Bytes denied = new FixedString512Bytes("[[ConVicted]] marked denied");
                ServerChatUtils.SendSystemMessageToClient(em, user, ref denied);
                return;
            }

            string result = "none";
            Entity character = from.Character;
            Entity target = default(Entity);
            // The target comes from the server's copy of the character's input, not from anything
            // sent in the message.
            if (!IsNull(character) && em.Exists(character) && em.HasComponent<EntityInput>(character))
                target = em.GetComponentData<EntityInput>(character).HoveredEntity;

            // Only units with CharmSource can be marked; anything else leaves the result at
            // "none".
            if (!IsNull(target) && em.Exists(target) && em.HasComponent<CharmSource>(target))
            {
                HashSet<long> marked;
                if (!Marks.TryGetValue(user.PlatformId, out marked))
                {
                    marked = new HashSet<long>();
                    Marks[user.PlatformId] = marked;
                }
                long key = Key(target);
                // Marking an already marked unit removes the mark instead.
                if (marked.Remove(key))
                    result = "0";
                else
                {
                    // Dead or vanished marks are pruned first, so they do not count against the
                    // limit.
                    PruneMarks(em);
                    // The limit is at least 1. With a cap of 2 and two live marks, a third request
                    // answers "full" and adds nothing.
                    int cap = Math.Max(1, SettingsForPlatform(user.PlatformId).MaxMarks);
                    if (marked.Count >= cap)
                    {
                        result = "full";
                        FixedString512Bytes limit = new FixedString512Bytes(
                            "[ConVicted] You already have " + marked.Count + " marked target(s), the limit is " + cap +
                            ". Remove a mark first: the mark key on a marked unit removes that mark, the clear-all-marks key removes all.");
                        ServerChatUtils.SendSystemMessageToClient(em, user, ref limit);
                    }
                    else
                    {
                        marked.Add(key);
                        result = "1";
                    }
                }
            }

            // Every request leaves one line, or the server log cannot answer
            // "I activated it, why is nothing happening".
            if (Diagnostics)
            {
                // The name is cached only for a new mark, so later prune and hit lines can name
                // the unit even after it is gone.
                string hovered = Diag.Describe(_world, em, target);
                if (result == "1") MarkNames[Key(target)] = hovered;
                Log.LogInfo("Mark request from " + user.CharacterName + ": hovered " + hovered + ", result " + result + ".");
            }

            FixedString512Bytes reply = new FixedString512Bytes("[[ConVicted]] marked " + result);
            ServerChatUtils.SendSystemMessageToClient(em, user, ref reply);
        }

        /// <summary>
        /// True only if this player's own platform id has marked the unit; marks by other players
        /// do not count here.
        /// </summary>
        private static bool IsMarkedBy(EntityManager em, Entity player, Entity unit)
        {
            if (Marks.Count == 0) return false;
            ulong platformId = PlatformIdOf(em, player);
            HashSet<long> marked;
            return platformId != 0 && Marks.TryGetValue(platformId, out marked) && marked.Contains(Key(unit));
        }

        /// <summary>
        /// Returns the highest floor among all players who marked the unit and have MarkedImmortal
        /// on, or -1 if there is none. For example, floors of 28 % and 40 % give 0.40. Each
        /// FloorPercent is clamped to 1..100 first.
        /// </summary>
        private static float ImmortalFloorOf(Entity unit)
        {
            if (Marks.Count == 0) return -1f;
            long key = Key(unit);
            float floor = -1f;
            foreach (KeyValuePair<ulong, HashSet<long>> pair in Marks)
            {
                if (!pair.Value.Contains(key)) continue;
                ProtectionSettings settings = SettingsForPlatform(pair.Key);
                if (!settings.MarkedImmortal) continue;
                floor = Mathf.Max(floor, Mathf.Clamp(settings.FloorPercent, 1f, 100f) / 100f);
            }
            return floor;
        }

        /// <summary>
        /// Drops every mark whose entity no longer exists, has no Health or is dead, then drops
        /// cached names no one marks any more. Players' sets that end up empty stay in Marks.
        /// </summary>
        private static void PruneMarks(EntityManager em)
        {
            foreach (HashSet<long> marked in Marks.Values)
            {
                List<long> drop = null;
                foreach (long key in marked)
                {
                    // Inverse of Key: the high half back to Index, the low half back to Version.
                    Entity target = new Entity { Index = (int)(key >> 32), Version = (int)(key & 0xFFFFFFFFL) };
                    bool alive = em.Exists(target) && em.HasComponent<Health>(target);
                    if (alive && !em.GetComponentData<Health>(target).IsDead) continue;
                    // Keys are gathered first and removed afterwards, because a HashSet cannot be
                    // changed while it is being enumerated.
                    if (drop == null) drop = new List<long>();
                    drop.Add(key);
                    if (Diagnostics)
                    {
                        string name;
                        string display = MarkNames.TryGetValue(key, out name) ? name : Diag.Id(target);
                        Log.LogInfo("Mark on " + display + " dropped: the unit " + (alive ? "is dead" : "no longer exists on the server") + ".");
                    }
                }
                if (drop != null) foreach (long key in drop) marked.Remove(key);
            }
            if (MarkNames.Count > 0)
            {
                List<long> drop = null;
                foreach (long key in MarkNames.Keys)
                    if (!IsMarkedByAnyone(key))
                        (drop ?? (drop = new List<long>())).Add(key);
                if (drop != null) foreach (long key in drop) MarkNames.Remove(key);
            }
        }

        // ------------------------------------------------------------------
        // Damage limiting
        // ------------------------------------------------------------------

        /// <summary>
        /// Runs on the frame's StatChangeEvents: minion hits on protected
        /// units are reduced so the unit stays at its floor, and all other
        /// damage this frame counts against that floor first.
        /// </summary>
        internal static void LimitMinionDamage(World world, EntityQuery query)
        {
            // Two passes. The first sorts every health loss into protected hits and other damage.
            // The second trims protected hits against what is left above the floor. This way all
            // unprotected damage of the frame is counted first, whatever order the events come in.
            if (world == null) return;
            EntityManager em = world.EntityManager;

            // A Temp allocation, disposed in the finally block even if something throws.
            NativeArray<Entity> events = query.ToEntityArray(Allocator.Temp);
            try
            {
                Victims.Clear();
                Hits.Clear();
                MarkedHits.Clear();
                // Read once, so one call logs consistently even if the flag changes meanwhile.
                bool log = Diagnostics;

                for (int i = 0; i < events.Length; i++)
                {
                    Entity e = events[i];
                    if (!em.HasComponent<StatChangeEvent>(e)) continue;
                    StatChangeEvent change = em.GetComponentData<StatChangeEvent>(e);
                    // Only stat type 0 with a negative change, that is losses, is considered;
                    // healing and other stats pass through untouched.
                    if (change.StatType != 0 || change.Change >= 0f) continue;
                    // Each entity gets one Victim per call, so every hit on it shares the same
                    // health snapshot and running totals.
                    Victim victim = GetVictim(em, change.Entity);
                    if (victim == null) continue;
                    float floor = -1f;
                    Entity minionPlayer;
                    // A minion floor applies only to charmable victims hit by something a player
                    // owns through a minion.
                    if (victim.Charmable && TryGetMinionOwner(em, change.Source, out minionPlayer))
                        floor = FloorFraction(em, minionPlayer, victim);
                    // The immortal floor applies to ChangeHealth losses from any source, the
                    // marking player's own hits included, and the higher of the two floors wins.
                    if (victim.ImmortalFloor >= 0f && change.Reason == StatChangeReason.ChangeHealth)
                        floor = Mathf.Max(floor, victim.ImmortalFloor);
                    // Recorded before any reduction, so Original is the untouched amount.
                    if (log && victim.Marked)
                        MarkedHits.Add(new MarkedDamage { EventIndex = i, Victim = victim, Original = -change.Change });
                    // Hits without any floor only lower the headroom of the protected hits.
                    if (floor < 0f) victim.OtherDamage += -change.Change;
                    else Hits.Add(new MinionHit { EventIndex = i, Victim = victim, FloorFraction = floor });
                }

                // Example: MaxHp 1000, Hp 400, floor 0.28 (280 hp), other damage 50. A first
                // minion hit of 100 gets 400 - 280 - 50 - 0 = 70. A second hit of 30 gets 400 -
                // 280 - 50 - 70 = 0. A floor of 1.0 leaves no headroom unless Hp is above MaxHp.
                foreach (MinionHit hit in Hits)
                {
                    Entity e = events[hit.EventIndex];
                    StatChangeEvent change = em.GetComponentData<StatChangeEvent>(e);
                    Victim victim = hit.Victim;
                    float original = -change.Change;
                    // What may still be taken off before the floor: minus
                    // the other damage this frame (OtherDamage) and what
                    // earlier minion hits were already allowed (MinionAllowed).
                    float allowed = victim.Hp - victim.MaxHp * hit.FloorFraction
                                  - victim.OtherDamage - victim.MinionAllowed;
                    // A negative headroom clamps to 0, and a hit is never raised above its
                    // original amount.
                    float keep = Mathf.Clamp(allowed, 0f, original);
                    // Added even when the hit is not cut, so later hits on the same victim see it.
                    victim.MinionAllowed += keep;
                    // Hits within 0.0005 of their original are left as they are and not written
                    // back.
                    if (keep >= original - 0.0005f) continue;

                    change.Change = -keep;
                    em.SetComponentData(e, change);
                    // Marked victims are reported by LogMarkedHits instead, so each hit is logged
                    // only once.
                    if (log && !victim.Marked)
                        Log.LogInfo("Hit on " + Diag.Describe(world, em, victim.Entity) +
                            " reduced from " + original.ToString("0.##") + " to " + keep.ToString("0.##") +
                            " (hp " + victim.Hp.ToString("0.##") + "/" + victim.MaxHp.ToString("0.##") +
                            ", floor " + (hit.FloorFraction * 100f).ToString("0.#") + " %, reason " + change.Reason + ").");
                }

                if (MarkedHits.Count > 0)
                    LogMarkedHits(world, em, events);
            }
            finally
            {
                events.Dispose();
            }
        }

        /// <summary>
        /// One report per damage event on a marked unit, plus one warning
        /// per marked unit whose damage let through this frame reaches its
        /// health.
        /// </summary>
        private static void LogMarkedHits(World world, EntityManager em, NativeArray<Entity> events)
        {
            // Reads each event again after the trimming pass, so "allowed" is the amount that is
            // really applied. combined sums those per marked unit for the warning pass.
            Dictionary<long, float> combined = new Dictionary<long, float>();
            foreach (MarkedDamage hit in MarkedHits)
            {
                StatChangeEvent change = em.GetComponentData<StatChangeEvent>(events[hit.EventIndex]);
                Victim victim = hit.Victim;
                float allowed = -change.Change;
                long key = Key(victim.Entity);
                combined[key] = (combined.TryGetValue(key, out float prior) ? prior : 0f) + allowed;

                Entity owner = Diag.TopOwner(em, change.Source, 8);
                string source = Diag.Describe(world, em, change.Source);
                // The owner is shown only when it differs from the direct source.
                string trail = Same(owner, change.Source)
                    ? "" : ", owner " + Diag.Describe(world, em, owner);
                string name, victimName = MarkNames.TryGetValue(key, out name) ? name : Diag.Describe(world, em, victim.Entity);
                Log.LogInfo("Hit on marked unit " + victimName + (victim.ImmortalFloor >= 0f ? " (immortal)" : "") +
                    ": " + Diag.Amount(hit.Original) + " -> " + Diag.Amount(allowed) +
                    " (hp " + victim.Hp.ToString("0.##") + "/" + victim.MaxHp.ToString("0.##") + " at frame start), reason " +
                    change.Reason + ", source " + source + trail + ".");
            }

            foreach (KeyValuePair<long, float> pair in combined)
            {
                // Every marked hit's victim was added to Victims by GetVictim in the same call, so
                // this lookup finds it.
                Victim victim = Victims[pair.Key];
                // Warns when the total let through reaches the frame-start health minus 0.0005.
                // For example, Hp 50 with hits of 30 and 25 let through (55) gives a warning.
                if (pair.Value < victim.Hp - 0.0005f) continue;
                string name, victimName = MarkNames.TryGetValue(pair.Key, out name) ? name : Diag.Describe(world, em, victim.Entity);
                Log.LogWarning("Marked unit " + victimName + ": the damage let through this frame (" + Diag.Amount(pair.Value) +
                    ") reaches its health (" + victim.Hp.ToString("0.##") + "); it probably dies now. " +
                    "See the hit lines above for the source.");
            }
        }

        /// <summary>
        /// Returns null for a null entity or one without Health; such results are not cached and
        /// are looked up again for each event. A dead unit is never charmable, and only charmable
        /// units get an immortal floor.
        /// </summary>
        private static Victim GetVictim(EntityManager em, Entity unit)
        {
            if (IsNull(unit)) return null;
            long key = Key(unit);
            Victim victim;
            if (Victims.TryGetValue(key, out victim)) return victim;
            if (!em.Exists(unit) || !em.HasComponent<Health>(unit)) return null;
            Health health = em.GetComponentData<Health>(unit);
            victim = new Victim
            {
                Entity = unit,
                Hp = health.Value,
                MaxHp = health.MaxHealth.Value,
                Charmable = !health.IsDead && em.HasComponent<CharmSource>(unit),
                BloodQuality = em.HasComponent<BloodConsumeSource>(unit)
                    ? em.GetComponentData<BloodConsumeSource>(unit).BloodQuality
                    : -1f,
                ImmortalFloor = -1f
            };
            if (victim.Charmable)
                victim.ImmortalFloor = ImmortalFloorOf(unit);
            victim.Marked = Marks.Count > 0 && IsMarkedByAnyone(key);
            Victims[key] = victim;
            return victim;
        }

        /// <summary>
        /// The health fraction this minion's hits may not push the victim
        /// below, 1.0 to block all damage. -1 if no protection applies.
        /// </summary>
        private static float FloorFraction(EntityManager em, Entity player, Victim victim)
        {
            // A unit this player has marked blocks all of that player's minion damage (floor 1.0).
            // Otherwise the highest of the Dominate no-damage floor (1.0) and the blood-quality
            // floor is used, or -1 if none applies.
            if (IsMarkedBy(em, player, victim.Entity)) return 1f;
            ProtectionSettings settings = SettingsFor(em, player);
            float floor = -1f;

            DominateState state;
            // The Form and Channel flags are the ones WatchDominate saw on its last run, not the
            // current frame's buffs.
            if (settings.DominateReaction &&
                settings.Action == DominateAction.MinionsDealNoDamage &&
                Dominating.TryGetValue(Key(player), out state) &&
                (settings.Trigger == DominateTrigger.OnDominateStanceActivated ? state.Form : state.Channel))
                floor = 1f;

            // A BloodQuality of -1 (no BloodConsumeSource) never qualifies. Example: quality 85,
            // minimum 80, floor 28 % gives 0.28.
            if (settings.AutoProtect && victim.BloodQuality >= 0f &&
                victim.BloodQuality >= settings.MinBloodQuality)
                floor = Mathf.Max(floor, Mathf.Clamp(settings.FloorPercent, 1f, 100f) / 100f);

            return floor;
        }

        /// <summary>
        /// The player character that owns <paramref name="source"/> through
        /// a minion: the owner chain must pass a minion before it reaches
        /// the player, so the player's own hits never match.
        /// </summary>
        private static bool TryGetMinionOwner(EntityManager em, Entity source, out Entity player)
        {
            // Example: projectile, owned by a minion, owned by a player. Hop 0 is the projectile.
            // At hop 1 the minion sets crossedMinion. At hop 2 the player is accepted. A player's
            // own projectile reaches the player with crossedMinion false, so the walk goes on to
            // the player's owner instead of matching.
            player = default(Entity);
            bool crossedMinion = false;
            Entity e = source;
            for (int hop = 0; hop <= MaxOwnerHops; hop++)
            {
                if (IsNull(e) || !em.Exists(e)) return false;
                if (crossedMinion && em.HasComponent<PlayerCharacter>(e))
                {
                    player = e;
                    return true;
                }
                if (em.HasComponent<Minion>(e)) crossedMinion = true;
                if (!em.HasComponent<EntityOwner>(e)) return false;
                Entity owner = em.GetComponentData<EntityOwner>(e).Owner;
                // A self-owned entity ends the walk, or it would loop on itself until the hop
                // limit.
                if (Same(owner, e)) return false;
                e = owner;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Server loop: watch Dominate Human usage
        // ------------------------------------------------------------------

        internal static void Tick()
        {
            // Runs on every tick of the behaviour and does nothing until a server world exists.
            World world = FindServerWorld();
            if (world == null) return;
            EntityManager em = world.EntityManager;
            // Created once per world; FindServerWorld resets the flag when the world changes.
            if (!_hasPlayerQuery)
            {
                _playerQuery = em.CreateEntityQuery(new ComponentType[] { ComponentType.ReadOnly<PlayerCharacter>() });
                _hasPlayerQuery = true;
            }

            NativeArray<Entity> players = _playerQuery.ToEntityArray(Allocator.Temp);
            try
            {
                // Each player has its own try, so one failing player does not stop the rest;
                // repeated failures are logged once.
                for (int i = 0; i < players.Length; i++)
                {
                    try
                    {
                        WatchDominate(em, players[i]);
                    }
                    catch (Exception ex)
                    {
                        LogExceptionOnce("WatchDominate", ex);
                    }
                }
            }
            finally
            {
                players.Dispose();
            }

            // While any marks exist, prunes at most once every 300 frames.
            int frame = UnityEngine.Time.frameCount;
            if (Marks.Count > 0 && frame >= _nextMarkPruneFrame)
            {
                _nextMarkPruneFrame = frame + 300;
                PruneMarks(em);
            }
        }

        /// <summary>
        /// When the cached world is gone, all state keyed by entity is cleared, because those keys
        /// belong to the old world; PlayerSettings is keyed only by platform id and is kept. While
        /// no "Server" world exists, every call clears again and returns null.
        /// </summary>
        private static World FindServerWorld()
        {
            if (_world != null && _world.IsCreated) return _world;

            _world = null;
            _hasPlayerQuery = false;
            Dominating.Clear();
            PlatformIds.Clear();
            Marks.Clear();
            MarkNames.Clear();
            foreach (World world in World.s_AllWorlds)
            {
                if (world != null && world.Name == "Server" && world.IsCreated)
                {
                    _world = world;
                    break;
                }
            }
            return _world;
        }

        /// <summary>
        /// Scans the player's buffs, detects rising edges of the form and channel buffs, and on a
        /// configured trigger creates one KillAllMinionsEvent for the player's live minions.
        /// </summary>
        private static void WatchDominate(EntityManager em, Entity player)
        {
            if (!em.HasComponent<BuffBuffer>(player)) return;
            var buffs = em.GetBuffer<BuffBuffer>(player, true);
            bool form = false;
            bool channel = false;
            for (int i = 0; i < buffs.Length; i++)
            {
                int guid = buffs[i].PrefabGuid.GuidHash;
                if (guid == DominateFormBuff) form = true;
                else if (guid == CharmChannelBuff) channel = true;
            }

            long key = Key(player);
            DominateState state;
            if (!Dominating.TryGetValue(key, out state))
            {
                state = new DominateState();
                Dominating[key] = state;
            }

            // Two seconds after the last kill request: did every killed
            // minion really die?
            if (!state.SurvivalChecked &&
                UnityEngine.Time.realtimeSinceStartup - state.LastEventTime >= SurvivalCheckSeconds)
            {
                state.SurvivalChecked = true;
                if (Diagnostics) LogSurvivors(em, player, state);
            }

            // Only the tick on which a buff appears counts, so holding the form triggers once. The
            // flags are updated before the settings checks, so both triggers keep accurate edges
            // whichever one is configured.
            bool formRising = form && !state.Form;
            bool channelRising = channel && !state.Channel;
            state.Form = form;
            state.Channel = channel;
            if (!formRising && !channelRising) return;

            ProtectionSettings settings = SettingsFor(em, player);
            // MinionsDealNoDamage is handled in FloorFraction from the same Form and Channel
            // flags; only KillAllMinions acts here.
            if (!settings.DominateReaction || settings.Action != DominateAction.KillAllMinions) return;
            bool triggered = settings.Trigger == DominateTrigger.OnDominateStanceActivated ? formRising : channelRising;
            if (!triggered) return;

            string who = "player " + player.Index + ":" + player.Version;
            int frame = UnityEngine.Time.frameCount;

            // While the previous event entity still exists with its component, no second request
            // is created, so requests do not pile up.
            if (!IsNull(state.LastEvent) && em.Exists(state.LastEvent) &&
                em.HasComponent<KillAllMinionsEvent>(state.LastEvent))
            {
                if (Diagnostics)
                    Log.LogInfo("Dominate Human used by " + who + ": no new kill request, the one from frame " +
                                state.LastEventFrame + " is not processed yet.");
                return;
            }

            MinionList minions = InspectMinions(em, player);
            if (minions.Bad > 0)
            {
                // A dead, gone or non-minion entry in the minion list has
                // crashed the server before. Skip this trigger.
                Log.LogWarning("Dominate Human used by " + who + ": minions NOT killed, the minion list has entries that are dead, gone or no minion " +
                               "(" + minions.Live + " live, " + minions.Bad + " not): " + minions.Text +
                               ". Skipped to keep the server from crashing.");
                // The player is told only if there was something live to kill.
                if (minions.Live > 0)
                    TellPlayer(em, player, "[ConVicted] Your " + minions.Live + " minion(s) were NOT killed, to prevent a possible server crash (details in the server log). " +
                                           "Setting DominateMinionAction to MinionsDealNoDamage avoids this.");
                return;
            }
            if (minions.Live == 0)
            {
                if (Diagnostics)
                    Log.LogInfo("Dominate Human used by " + who + " (" + settings.Trigger + "): no minions, nothing to kill.");
                return;
            }

            // Taken before the minion loop and stored as the start of the survival delay.
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Minions whose MasterDeathAction is None are set to Kill.
            int fixedAction = 0;
            foreach (Entity minion in minions.LiveEntities)
            {
                Minion data = em.GetComponentData<Minion>(minion);
                if (data.MasterDeathAction != MinionMasterDeathAction.None)
                    continue;
                data.MasterDeathAction = MinionMasterDeathAction.Kill;
                em.SetComponentData(minion, data);
                fixedAction++;
            }
            if (fixedAction > 0 && Diagnostics)
                Log.LogInfo("Dominate Human used by " + who + ": MasterDeathAction None -> Kill on " + fixedAction +
                            " minions (e.g. Army of the Dead).");

            Log.LogInfo("Dominate Human used by " + who + " (" + settings.Trigger + "): killing " +
                        minions.Live + " minions: " + minions.Text + ".");

            // A fresh entity carrying only the event. Its continued existence is what the check
            // above treats as "not processed yet".
            Entity ev = em.CreateEntity(new ComponentType[] { ComponentType.ReadWrite<KillAllMinionsEvent>() });
            em.SetComponentData(ev, new KillAllMinionsEvent
            {
                MasterEntity = player,
                IsDowned = false
            });
            state.LastEvent = ev;
            state.LastEventFrame = frame;
            state.LastEventTime = now;
            // Snapshot of exactly the live minions counted above, for the later survival report.
            state.LastKilled.Clear();
            state.LastKilled.AddRange(minions.LiveEntities);
            state.SurvivalChecked = false;
        }

        /// <summary>
        /// Reports after the 2 seconds survival check: how many of the
        /// killed minions are still alive and their MasterDeathAction data.
        /// </summary>
        private static void LogSurvivors(EntityManager em, Entity player, DominateState state)
        {
            // A minion counts as a survivor only if it still exists and has no Dead component;
            // minions that no longer exist count as died.
            var survivors = new List<string>();
            foreach (Entity minion in state.LastKilled)
            {
                if (IsNull(minion) || !em.Exists(minion)) continue;
                if (em.HasComponent<Dead>(minion)) continue;
                survivors.Add(SafeDescribe(em, minion) + MinionData(em, minion));
            }
            if (survivors.Count == 0)
                Log.LogInfo("Kill request of player " + player.Index + ":" + player.Version + ": all " +
                               state.LastKilled.Count + " minions died.");
            else
                Log.LogInfo("Kill request of player " + player.Index + ":" + player.Version + ": " +
                               survivors.Count + " of " + state.LastKilled.Count +
                               " minions SURVIVED after " + SurvivalCheckSeconds.ToString("0") + " s: " + string.Join(", ", survivors) + ".");
        }

        /// <summary>
        /// Reading the component may throw; the error text goes into the label so the surrounding
        /// log line is still written.
        /// </summary>
        private static string MinionData(EntityManager em, Entity m)
        {
            try
            {
                if (!em.HasComponent<Minion>(m)) return " [no Minion]";
                var data = em.GetComponentData<Minion>(m);
                return " [MasterDeathAction " + data.MasterDeathAction +
                       ", buff " + data.MasterDeathActionBuffGuid.GuidHash +
                       ", IncludeInMinionCount " + data.IncludeInMinionCount +
                       ", OnDowned " + data.TriggerMasterDeathActionOnDowned + "]";
            }
            catch (Exception ex)
            {
                return " [Minion data unreadable: " + ex.Message + "]";
            }
        }

        /// <summary>
        /// Every entry of the player's MinionBuffer, tagged live, dying,
        /// gone, null or no Minion. Entries that are neither live nor dying
        /// count as bad.
        /// </summary>
        private static MinionList InspectMinions(EntityManager em, Entity player)
        {
            // Entries are tested in a fixed order: null, gone, no Minion, dying (has Dead), live.
            // A buffer of [live, dying, gone] gives Live 1, Bad 1. An empty buffer keeps Text
            // "none".
            MinionList result = new MinionList { Text = "none", LiveEntities = new List<Entity>() };
            if (!em.HasComponent<MinionBuffer>(player))
            {
                result.Text = "no minion list";
                return result;
            }
            var minions = em.GetBuffer<MinionBuffer>(player, true);
            var entries = new List<string>(minions.Length);
            for (int i = 0; i < minions.Length; i++)
            {
                Entity minion = minions[i].Entity;
                string state;
                if (IsNull(minion)) state = "null";
                else if (!em.Exists(minion)) state = "gone";
                else if (!em.HasComponent<Minion>(minion)) state = "no Minion";
                else if (em.HasComponent<Dead>(minion)) state = "dying";
                else state = "live";

                if (state == "live")
                {
                    result.Live++;
                    result.LiveEntities.Add(minion);
                }
                else if (state != "dying") result.Bad++;

                string label = IsNull(minion) ? "none" : SafeDescribe(em, minion);
                if (state == "live" && Diagnostics) label += MinionData(em, minion);
                entries.Add(state == "live" ? label : label + " [" + state + "]");
            }
            if (entries.Count > 0) result.Text = string.Join(", ", entries);
            return result;
        }

        /// <summary>
        /// Resolves the User the same way PlatformIdOf does and silently sends nothing if any step
        /// is missing; exceptions are logged once.
        /// </summary>
        private static void TellPlayer(EntityManager em, Entity player, string text)
        {
            try
            {
                if (!em.HasComponent<PlayerCharacter>(player)) return;
                Entity user = em.GetComponentData<PlayerCharacter>(player).UserEntity;
                if (IsNull(user) || !em.Exists(user) || !em.HasComponent<User>(user)) return;
                User u = em.GetComponentData<User>(user);
                FixedString512Bytes fs = new FixedString512Bytes(text);
                ServerChatUtils.SendSystemMessageToClient(em, u, ref fs);
            }
            catch (Exception ex)
            {
                LogExceptionOnce("TellPlayer", ex);
            }
        }

        /// <summary>Diag.Describe, or the bare id if that throws.</summary>
        private static string SafeDescribe(EntityManager em, Entity e)
        {
            // Falls back to the bare entity id when describing throws.
            try { return Diag.Describe(_world, em, e); }
            catch { return Diag.Id(e); }
        }
    }
}
