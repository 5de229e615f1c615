using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;

namespace ConVicted;

/// <summary>
/// Patches that run only on the dedicated server: minion damage, incoming
/// hidden chat messages and the connect greeting.
/// </summary>
[HarmonyPatch]
static class ServerPatches
{
    /// <summary>
    /// StatChangeSystem settles queued health changes on the server; minion
    /// damage is limited before it is applied.
    /// </summary>
    [HarmonyPatch(typeof(StatChangeSystem), nameof(StatChangeSystem.OnUpdate))]
    [HarmonyPrefix]
    static void StatPrefix(StatChangeSystem __instance)
    {
        // A failure is logged and swallowed, so the original OnUpdate still runs and health
        // changes are still applied.
        try { ServerPart.LimitMinionDamage(__instance.World, __instance._Query); }
        catch (Exception e) { ServerPart.LogExceptionOnce("LimitMinionDamage", e); }
    }

    /// <summary>
    /// Tells a connecting user that the mod is active on this server.
    /// </summary>
    [HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUserConnected))]
    [HarmonyPostfix]
    static void ConnectedPostfix(ServerBootstrapSystem __instance, NetConnectionId netConnectionId)
    {
        try
        {
            // The connection maps to an approved-user slot, and that slot holds the user entity.
            int index = __instance._NetEndPointToApprovedUserIndex[netConnectionId];
            Entity userEntity = __instance._ApprovedUsersLookup[index].UserEntity;
            User user = __instance.EntityManager.GetComponentData<User>(userEntity);
            FixedString512Bytes message = new FixedString512Bytes("[ConVicted] Target protection is active on this server.");
            ServerChatUtils.SendSystemMessageToClient(__instance.EntityManager, user, ref message);
        }
        catch (Exception e) { ServerPart.LogExceptionOnce("Greeting", e); }
    }

    /// <summary>
    /// Server chat messages. Messages starting with the hidden prefix are the
    /// clients' control channel: they are consumed here and never shown.
    /// </summary>
    [HarmonyPatch(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static void ChatPrefix(ChatMessageSystem __instance)
    {
        EntityManager em = __instance.EntityManager;
        // Copy handles first: reactions may destroy entities while we loop.
        NativeArray<Entity> entities = __instance._ChatMessageQuery.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (Entity entity in entities)
            {
                ChatMessageEvent evt = em.GetComponentData<ChatMessageEvent>(entity);
                string msg = evt.MessageText.ToString();
                // Ordinal comparison matches the prefix character for character, regardless of
                // culture.
                if (!msg.StartsWith("[[ConVicted]] ", StringComparison.Ordinal)) continue;

                // The sender is read before DestroyEntity, because the entity's components are
                // gone afterwards.
                FromCharacter sender = em.GetComponentData<FromCharacter>(entity);
                // Destroying the event before the original OnUpdate runs keeps the hidden message
                // out of the chat.
                em.DestroyEntity(entity);
                // Each message has its own catch, so one failing message does not stop the rest of
                // the batch.
                try { ServerPart.OnHiddenMessage(em, sender, msg.Substring("[[ConVicted]] ".Length)); }
                catch (Exception e) { ServerPart.LogExceptionOnce("OnHiddenMessage", e); }
            }
        }
        catch (Exception e) { ServerPart.LogExceptionOnce("ChatPrefix", e); }
        finally { entities.Dispose(); }
    }
}
