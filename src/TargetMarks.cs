using BepInEx.Logging;
using ProjectM;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;

namespace ConVicted;

/// <summary>
/// Client side helper for the mark key: reads the unit under the cursor,
/// asks the server to store or withdraw the mark, and keeps a local copy of
/// the marks to prune them when the unit is gone.
/// </summary>
internal static class TargetMarks
{
    /// <summary>A server request stays pending this many frames (3 s at 60 FPS).
    /// After that the slot is free again, so one lost packet cannot block marking.</summary>
    private const int PendingTimeoutFrames = 180;

    private static ulong _markedWorld;
    private static World _world;            // last seen world, for readable log names only
    private static bool _hasPending;        // a server request is waiting for its answer
    private static Entity _pending;         // the entity the pending request is about
    private static int _pendingFrame;
    private static bool _noServerLogged;    // the missing-server info is logged once

    private static ManualLogSource Log => ConVictedPlugin.Log;
    /// <summary>
    /// Index goes into the high 32 bits and version into the low 32 bits, so 5:2 becomes
    /// 0x0000000500000002. The uint cast stops a negative version from filling the high bits.
    /// </summary>
    private static long Key(Entity e) => ((long)e.Index << 32) | (uint)e.Version;   // index+version key

    internal static bool IsMarked(Entity e) => Marked.Count > 0 && Marked.Contains(Key(e));

    internal static void Tick(GetCharacterHUDSystem sys)
    {
        World world = sys.World;
        _world = world;
        EntityManager em = sys.EntityManager;
        int frame = UnityEngine.Time.frameCount;

        // A changed SequenceNumber means a different World, where stored index:version keys are
        // meaningless, so the marks and the pending request are dropped.
        if (world.SequenceNumber != _markedWorld)
        {
            _markedWorld = world.SequenceNumber;
            Marked.Clear();
            MarkedNames.Clear();
            _hasPending = false;
        }
        // A request pending from frame 1000 expires on frame 1181, the first frame where the
        // difference exceeds 180.
        if (_hasPending && frame - _pendingFrame > PendingTimeoutFrames) _hasPending = false;

        // With the mod or marking switched off, the local marks are dropped
        // and the server is asked to clear them.
        bool enabled = ConVictedConfig.Enabled.Value
                    && ConVictedConfig.EnableManualTargetMark.Value;
        if (!enabled)
        {
            // The clear is sent only while marks are held, so a disabled client does not send it
            // every frame.
            if (Marked.Count > 0)
            {
                Marked.Clear();
                MarkedNames.Clear();
                if (ClientLink.ServerPresent(world)) ClientLink.Send(world, "clearmarks");
            }
            return;
        }

        // Every 300 frames, drop marks whose unit is gone.
        if (frame % 300 == 0) Prune(em);

        // Clear all is checked before the mark key.
        if (ConVictedConfig.ClearAllMarksKey.IsDown()) { ClearAll(world); return; }
        // When both keys go down on the same frame, only clear-all is handled, because it returned
        // above.
        if (!ConVictedConfig.MarkTargetKey.IsDown()) return;
        if (!ClientLink.ServerPresent(world))
        {
            if (!_noServerLogged)
            {
                // The flag is shared with ClearAll, so only the first of the two messages is ever
                // logged.
                _noServerLogged = true;
                Log.LogInfo("Mark key pressed, but the server does not run ConVicted: marking is not available here.");
            }
            return;
        }
        if (!TryGetLocalCharacter(sys, frame, out Entity local) || !em.Exists(local) || !em.HasComponent<EntityInput>(local)) return;

        Entity target = em.GetComponentData<EntityInput>(local).HoveredEntity;
        // Index 0 with Version 0 is the null entity, meaning nothing is hovered. Only units with
        // CharmSource can be marked.
        if ((target.Index == 0 && target.Version == 0) || !em.Exists(target) || !em.HasComponent<CharmSource>(target))
        {
            if (ConVictedConfig.LogDiagnostics.Value) Log.LogInfo("Mark key: no charmable unit under the cursor.");
            return;
        }

        // Only one request is tracked at a time. A new press replaces any pending one, and the
        // next answer is matched to this target.
        _pending = target; _pendingFrame = frame; _hasPending = true;
        ClientLink.Send(world, "mark");
    }

    /// <summary>Drops the local marks and asks the server to remove all marks.</summary>
    private static void ClearAll(World world)
    {
        if (!ClientLink.ServerPresent(world))
        {
            if (!_noServerLogged)
            {
                _noServerLogged = true;
                Log.LogInfo("Clear-all-marks key pressed, but the server does not run ConVicted: marking is not available here.");
            }
            return;
        }

        int count = Marked.Count;
        Marked.Clear();
        MarkedNames.Clear();
        _hasPending = false;                    // a late server answer has nothing left to mark
        ClientLink.Send(world, "clearmarks key");
        if (ConVictedConfig.LogDiagnostics.Value)
            Log.LogInfo($"Clear-all-marks key: {count} mark(s) removed here, server asked to remove all.");
    }

    /// <summary>Server answer to the mark request: '1' marked, '0' unmarked, 'full' at the
    /// limit, 'denied' switched off on the server, anything else not a charmable unit.</summary>
    internal static void OnServerAnswer(string result)
    {
        // An answer that arrives after the timeout, a world change or clear-all has no pending
        // target and is dropped.
        if (!_hasPending) { if (ConVictedConfig.LogDiagnostics.Value) Log.LogInfo($"Mark answer '{result}' without a pending request; ignored."); return; }
        _hasPending = false;
        long key = Key(_pending);
        switch (result)
        {
            case "1":      Marked.Add(key); break;
            case "0":      Marked.Remove(key); break;
            case "full":   Log.LogInfo("Mark key: the limit of marked targets is reached (MaxMarkedTargets); remove a mark first."); return;
            case "denied": Log.LogInfo("Mark key: marking targets is switched off on this server."); return;
            default:       Log.LogInfo("Mark key: the server found no charmable unit under the cursor; nothing was marked."); return;
        }
        // Names are kept only while diagnostics are on, so MarkedNames can lack keys that Marked
        // has. Prune then falls back to Diag.Id.
        if (ConVictedConfig.LogDiagnostics.Value)
        {
            string name = UnitName(_pending);
            if (result == "1") MarkedNames[key] = name; else MarkedNames.Remove(key);
            Log.LogInfo($"Unit {name} {(result == "1" ? "marked" : "unmarked")}; {Marked.Count} mark(s).");
        }
    }

    /// <summary>Readable name for a log line; never throws.</summary>
    private static string UnitName(Entity e)
    {
        // _world may already be disposed after a world change, and Diag.Id needs no world.
        try { return (_world == null || !_world.IsCreated) ? Diag.Id(e) : Diag.Describe(_world, _world.EntityManager, e); }
        catch (Exception) { return Diag.Id(e); }
    }

    /// <summary>The local player's character entity from the frame's HUD list.</summary>
    private static bool TryGetLocalCharacter(GetCharacterHUDSystem sys, int frame, out Entity local)
    {
        NativeArray<CharacterHUDEntry.Data> entries = sys.Entries;
        for (int i = 0; i < entries.Length; i++)
        {
            CharacterHUDEntry.Data d = entries[i];
            // Entries not refreshed this frame are stale, so only the current frame's local entry
            // counts.
            if (d.LastFrame == frame && d.IsLocalPlayer) { local = d.Entity; return true; }
        }
        local = default;
        return false;
    }

    /// <summary>Drops marks whose unit is dead or no longer exists on the client.</summary>
    private static void Prune(EntityManager em)
    {
        if (Marked.Count == 0) return;
        List<long> gone = null;
        foreach (long key in Marked)
        {
            // This reverses Key: the high 32 bits go back to Index and the low 32 bits to Version.
            Entity e = new() { Index = (int)(key >> 32), Version = (int)(key & 0xffffffffL) };
            bool exists = em.Exists(e) && em.HasComponent<Health>(e);
            bool alive = exists && !em.GetComponentData<Health>(e).IsDead;
            if (alive) continue;
            (gone ??= []).Add(key);
            if (ConVictedConfig.LogDiagnostics.Value)
            {
                string name = MarkedNames.TryGetValue(key, out string n) ? n : Diag.Id(e);
                Log.LogInfo($"Mark icon on {name} dropped: the unit {(exists ? "is dead" : "no longer exists on this client (dead, or out of view range?)")}. " +
                    "The server keeps its own list; compare with the server log.");
            }
        }
        if (gone == null) return;
        foreach (long k in gone) { Marked.Remove(k); MarkedNames.Remove(k); }
    }

    private static readonly HashSet<long> Marked = [];
    private static readonly Dictionary<long, string> MarkedNames = [];
}
