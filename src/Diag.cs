using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace ConVicted;

/// <summary>Readable entity descriptions for logs: index:version plus prefab name.</summary>
internal static class Diag
{
    private static readonly Dictionary<int, string> Names = [];

    private static bool _lookupFailedLogged;

    internal static string Id(Entity e) => $"{e.Index}:{e.Version}";

    /// <summary>
    /// Values of 1e30 or more print as text. Others keep at most two decimals, so 3.0 prints "3"
    /// and 2.504 prints "2.5".
    /// </summary>
    internal static string Amount(float v) => v >= 1e30f ? "instant kill" : v.ToString("0.##");

    /// <summary>Prefab name for a GUID, "?" when unnamed. The name+GUID string
    /// is cached per hash: the map lookup runs once and the final string is
    /// built once, not once per emit.</summary>
    internal static string PrefabName(World world, PrefabGUID guid)
    {
        int hash = guid.GuidHash;
        if (Names.TryGetValue(hash, out string cached)) return cached;
        string name = "?";
        try
        {
            // GetExistingSystemManaged does not create the system, and a null world also leaves
            // the name "?".
            PrefabCollectionSystem sys = world?.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (sys != null && sys._PrefabLookupMap.TryGetFixedName(guid, out FixedString128Bytes fixedName))
                name = fixedName.ToString();
        }
        catch (Exception e)
        {
            if (!_lookupFailedLogged) // warn once, not on every emit
            {
                _lookupFailedLogged = true;
                ConVictedPlugin.Log.LogWarning($"Prefab name lookup failed, diagnostic lines show hashes only: {e.Message}");
            }
        }
        string result = $"{name}({hash})";
        // Unnamed results such as "?(123)" are cached too, so a failed lookup is not retried.
        Names[hash] = result;
        return result;
    }

    internal static string Describe(World world, EntityManager em, Entity e)
    {
        if (e.Index == 0 && e.Version == 0) return "none";
        if (!em.Exists(e)) return Id(e) + " (gone)";
        if (!em.HasComponent<PrefabGUID>(e)) return Id(e) + " (no prefab)";
        return Id(e) + " " + PrefabName(world, em.GetComponentData<PrefabGUID>(e));
    }

    /// <summary>Walks EntityOwner up to the top owner. The hop limit guards
    /// against an owner cycle and stops early at an entity that is gone or
    /// unowned, so a stale link cannot throw during a run.</summary>
    internal static Entity TopOwner(EntityManager em, Entity e, int maxHops = 8)
    {
        Entity current = e;
        // A longer cycle ends after maxHops steps and returns the entity reached at that point.
        for (int i = 0; i < maxHops; i++)
        {
            if ((current.Index == 0 && current.Version == 0) || !em.Exists(current) || !em.HasComponent<EntityOwner>(current)) break;
            Entity next = em.GetComponentData<EntityOwner>(current).Owner;
            // A self-owned entity is returned directly instead of looping in place until the hop
            // limit.
            if ((next.Index == 0 && next.Version == 0) || (next.Index == current.Index && next.Version == current.Version)) break;
            current = next;
        }
        return current;
    }
}
