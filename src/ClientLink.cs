/*
 * Hides a chat-based link with the server part and keeps shared state about it. ChatPrefix runs
 * before the game's chat update, destroys the greeting and every hidden-prefixed system message,
 * and notes which world sent the greeting. It passes each hidden message body to OnHidden, which
 * stores the server's rules or forwards mark answers. Tick is driven by the character HUD system
 * and works only every CheckIntervalFrames frames. It calls Send only when the greeting came from
 * the current world and the settings text has changed since the last send.
 */
using BepInEx.Logging;
using HarmonyLib;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace ConVicted
{
    // The server part announces its presence with a chat message, and answers with hidden chat messages
    // prefixed "[[ConVicted]] ". Both are removed here before the chat shows them. Once the server part is known
    // in the current world, the client sends its target protection settings as a hidden chat message whenever
    // they change.
    [HarmonyPatch]
    internal static class ClientLink
    {
        /// <summary>
        /// Tick does real work at most once per this many frames; at 60 frames per second that is
        /// twice a second.
        /// </summary>
        private const int CheckIntervalFrames = 30;

        /// <summary>
        /// SequenceNumber of the world whose greeting was seen; a world with another number needs a
        /// fresh greeting before ServerPresent is true.
        /// </summary>
        private static ulong _greetedWorld;
        private static bool _greeted;
        /// <summary>
        /// Null after each greeting, so the next Tick sends the settings even if they are
        /// unchanged.
        /// </summary>
        private static string _lastSent;

        /// <summary>
        /// Tracks the world for the spawn note only, independently of _greetedWorld, so the note is
        /// logged once per world.
        /// </summary>
        private static ulong _tickWorld;
        private static bool _spawnSeen;
        /// <summary>
        /// Starts at 0, so the first Tick call always runs.
        /// </summary>
        private static int _nextCheckFrame;

        // The server's own settings, when it announces that it decides for all players.
        private static bool _serverDecides;
        /// <summary>
        /// Read only while _serverDecides is set; it comes from the fourth field of a rules
        /// message.
        /// </summary>
        private static bool _serverMarksImmortal;

        private static ManualLogSource Log { get => ConVictedPlugin.Log; }

        internal static bool ServerDecides(World world) => ServerPresent(world) && _serverDecides;

        internal static bool MarksAreImmortal(World world)
        {
            // The server's value wins when it decides; otherwise the local config needs both
            // Enabled and MarkedTargetsImmortal.
            if (ServerDecides(world)) return _serverMarksImmortal;
            return ConVictedConfig.Enabled.Value && ConVictedConfig.MarkedTargetsImmortal.Value;
        }

        internal static bool ServerPresent(World world)
        {
            // All three must hold: a greeting was seen, a world is given, and that world is the
            // one that greeted.
            return _greeted && world != null && world.SequenceNumber == _greetedWorld;
        }

        [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
        [HarmonyPrefix]
        private static void ChatPrefix(ClientChatSystem __instance)
        {
            // Starts as default so the finally block can test IsCreated even when ToEntityArray
            // throws before assigning it.
            NativeArray<Entity> entities = default;
            try
            {
                EntityManager em = __instance.EntityManager;
                entities = __instance._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
                foreach (Entity entity in entities)
                {
                    if (!em.HasComponent<ChatMessageServerEvent>(entity)) continue;
                    ChatMessageServerEvent msg = em.GetComponentData<ChatMessageServerEvent>(entity);
                    // Only system messages are examined, so player chat that starts with the same
                    // text is left alone.
                    if (msg.MessageType != ServerChatMessageType.System) continue;

                    string text = msg.MessageText.ToString();
                    if (text.StartsWith("[ConVicted] Target protection is active on this server.", System.StringComparison.Ordinal))
                    {
                        em.DestroyEntity(entity);
                        _greeted = true;
                        _greetedWorld = __instance.World.SequenceNumber;
                        // Clearing _serverDecides drops rules from an earlier greeting until the
                        // server sends a new rules message.
                        _lastSent = null;
                        _serverDecides = false;
                        Log.LogInfo("The server runs ConVicted: target protection is available.");
                    }
                    else if (text.StartsWith("[[ConVicted]] ", System.StringComparison.Ordinal))
                    {
                        em.DestroyEntity(entity);
                        OnHidden(text.Substring("[[ConVicted]] ".Length));
                    }
                }
            }
            catch (System.Exception e) { HudBloodHunger.LogExceptionOnce("ChatPrefix", e); }
            finally { if (entities.IsCreated) entities.Dispose(); }
        }

        // Server answers, the body of the hidden chat message after "[[ConVicted]] ":
        //   marked <answer>          passed on to TargetMarks.OnServerAnswer
        //   rules 1/0 [1/0 [1/0]]    whether the server decides for all players, whether marking is switched
        //                            on there and whether marked targets are immortal there
        // Anything else is ignored.
        private static void OnHidden(string body)
        {
            // RemoveEmptyEntries keeps doubled spaces from creating empty fields, so "rules 1  0"
            // still splits into three parts.
            string[] parts = body.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0] == "marked")
            {
                TargetMarks.OnServerAnswer(parts[1]);
            }
            else if (parts.Length >= 2 && parts[0] == "rules")
            {
                // Any value other than "1" counts as no, including malformed input.
                bool decides = parts[1] == "1";
                // Logs on every "rules 1" message, but on "rules 0" only when leaving server
                // rules. For example, "rules 1 0" adds the switched-off note, "rules 1 1 1" adds
                // the immortal note, and "rules 1 1" adds nothing.
                if (decides != _serverDecides || decides)
                {
                    if (decides)
                        Log.LogInfo("This server uses its own target protection settings for all players. The settings in sections 4 to 7 of your config have no effect here, except the mark key and the look of the mark icon."
                            + (parts.Length >= 3 && parts[2] == "0"
                                ? " Marking targets is switched off on this server."
                                : parts.Length >= 4
                                    ? (parts[3] == "1"
                                        ? " Marked targets are immortal on this server."
                                        : " Marked targets are NOT immortal on this server, whatever MarkedTargetsImmortal says in your config: a mark only protects from your minions.")
                                    : ""));
                    else if (_serverDecides)
                        Log.LogInfo("This server uses your own target protection settings again.");
                }
                _serverDecides = decides;
                // Set to false when the fourth field is missing, even while the server decides.
                _serverMarksImmortal = parts.Length >= 4 && parts[3] == "1";
            }
            else if (ConVictedConfig.LogDiagnostics.Value)
            {
                // Unknown bodies are logged only with diagnostics switched on and are otherwise
                // dropped silently.
                Log.LogInfo("Unknown message from the server part: " + body);
            }
        }

        // Every CheckIntervalFrames frames: notes the local character's arrival in each world, then sends the
        // current settings when the server part is present and the text differs from the last sent one.
        internal static void Tick(GetCharacterHUDSystem sys)
        {
            World world = sys.World;
            if (world == null) return;
            int frame = Time.frameCount;
            // Before the scheduled frame the call returns at once, before any world or spawn
            // check.
            if (frame < _nextCheckFrame) return;
            _nextCheckFrame = frame + CheckIntervalFrames;

            ulong worldId = world.SequenceNumber;
            // A changed SequenceNumber means a new world, so the spawn note may be logged again.
            if (worldId != _tickWorld)
            {
                _tickWorld = worldId;
                _spawnSeen = false;
            }
            if (!_spawnSeen && HasLocalCharacter(sys, frame))
            {
                _spawnSeen = true;
                if (!ServerPresent(world))
                    Log.LogInfo("Your character is in the world, and no ConVicted server part has greeted so far. If no line \"The server runs ConVicted\" follows, target protection is not available here: in solo play and when hosting it needs the ServerLaunchFix mod; on a dedicated server, ConVicted must be installed on the server.");
            }

            if (!ServerPresent(world)) return;
            string text = CurrentSettings().ToWire();
            // An ordinal string compare, so settings that produce the same wire text cause no
            // traffic.
            if (text == _lastSent) return;
            Send(world, text);
            // Set only after Send returns; if Send throws, _lastSent keeps its old value and the
            // next Tick tries again.
            _lastSent = text;
            Log.LogInfo("Target protection settings sent to the server.");
        }

        private static bool HasLocalCharacter(GetCharacterHUDSystem sys, int frame)
        {
            NativeArray<CharacterHUDEntry.Data> entries = sys.Entries;
            for (int i = 0; i < entries.Length; i++)
            {
                CharacterHUDEntry.Data data = entries[i];
                // An entry counts only if it was updated in this very frame, so stale entries from
                // earlier frames are skipped.
                if (data.LastFrame == frame && data.IsLocalPlayer) return true;
            }
            return false;
        }

        private static ProtectionSettings CurrentSettings()
        {
            // Enabled gates only the on and off switches; quality, percent, action, trigger and
            // mark limit are sent as configured even when disabled.
            bool enabled = ConVictedConfig.Enabled.Value;
            return new ProtectionSettings
            {
                AutoProtect = enabled && ConVictedConfig.EnableAutoBloodProtection.Value,
                MinBloodQuality = ConVictedConfig.AutoProtectMinBloodQuality.Value,
                FloorPercent = ConVictedConfig.ProtectedHealthPercent.Value,
                DominateReaction = enabled && ConVictedConfig.EnableDominateMinionReaction.Value,
                Action = ConVictedConfig.DominateMinionAction.Value,
                Trigger = ConVictedConfig.DominateReactionTrigger.Value,
                MarkedImmortal = enabled && ConVictedConfig.EnableManualTargetMark.Value && ConVictedConfig.MarkedTargetsImmortal.Value,
                Diagnostics = ConVictedConfig.LogDiagnostics.Value,
                MaxMarks = ConVictedConfig.MaxMarkedTargets.Value,
            };
        }

        // Sends a hidden chat message with the "[[ConVicted]] " prefix to the server.
        internal static void Send(World world, string text)
        {
            EntityManager em = world.EntityManager;
            // The entity is created with its three components first and filled in afterwards.
            Entity entity = em.CreateEntity(
                ComponentType.ReadOnly<ProjectM.Network.SendNetworkEventTag>(),
                ComponentType.ReadOnly<ProjectM.Network.NetworkEventType>(),
                ComponentType.ReadOnly<ProjectM.Network.ChatMessageEvent>());
            try
            {
                em.SetComponentData(entity, new ChatMessageEvent
                {
                    MessageType = ChatMessageType.System,
                    MessageText = new FixedString512Bytes("[[ConVicted]] " + text),
                });
                em.SetComponentData(entity, new NetworkEventType
                {
                    EventId = NetworkEvents.EventId_ChatMessageEvent,
                    IsAdminEvent = false,
                    IsDebugEvent = false,
                });
            }
            catch
            {
                // A half-filled event entity is removed before the exception is rethrown to the
                // caller.
                em.DestroyEntity(entity);
                throw;
            }
        }

    }
}
