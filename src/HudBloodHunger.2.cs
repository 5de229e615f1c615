using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ProjectM;
using ProjectM.UI;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace ConVicted;

/// <summary>
/// Shows a blood info row (the game's own blood HUD prefab) on each HUD entry that carries a blood
/// quality, while health bars are kept in Blood Hunger and the option is on.
/// </summary>
internal static class HudBloodHunger
{
    private static ManualLogSource Log => ConVictedPlugin.Log;

    /// <summary>
    /// Logged once per distinct exception signature: these run in hot paths, and a repeating failure
    /// must not flood the log.
    /// </summary>
    internal static void LogExceptionOnce(string where, Exception ex)
    {
        // The message is part of the key, so the same exception type with a different message is
        // logged again. Nothing removes keys, so the set only grows while the process runs.
        var signature = where + ":" + ex.GetType().Name + ":" + ex.Message;
        if (LoggedExceptions.Add(signature)) Log.LogError($"[{where}] {ex}");
    }

    private static bool FeatureOn => ConVictedConfig.Enabled.Value && ConVictedConfig.KeepHealthBarsInBloodHunger.Value;

    // Byte offsets of Entity.Index, Entity.Version, LastFrame and PrefabType inside one entry record.
    private const int EntityIndexOffset = 0;
    private const int EntityVersionOffset = 4;
    private const int LastFrameOffset = 8;
    private const int PrefabTypeOffset = 112;

    /// <summary>
    /// These are tried in this order, and the first size that matches every record wins. A size
    /// earlier in the list that matches by chance would shadow the real one.
    /// </summary>
    private static readonly int[] StrideCandidates = { 276, 280, 272, 288 };
    private static int _stride;
    private static bool _strideFailed;
    private static bool _refreshFailed;
    private static int _nextPruneFrame;
    private static readonly HashSet<string> LoggedExceptions = new HashSet<string>();
    private static readonly Dictionary<IntPtr, BloodInfo> Infos = new Dictionary<IntPtr, BloodInfo>();

    /// <summary>Destroys every blood info row.</summary>
    internal static void Teardown()
    {
        foreach (var info in Infos.Values) if (info.Root != null) UnityEngine.Object.Destroy(info.Root);
        Infos.Clear();
    }

    /// <summary>
    /// Finds the entry struct's size on the running build: the first candidate at which every record's
    /// entity, frame and prefab type match the entries the game filled, or 0 when none does.
    /// </summary>
    private static unsafe int FindStride(NativeArray<CharacterHUDEntry.Data> entries, byte* buffer)
    {
        foreach (var stride in StrideCandidates)
        {
            var matches = true;
            // With no entries the body never runs, so the first candidate, 276, is returned.
            for (var j = 0; matches && j < entries.Length; j++)
            {
                var entry = entries[j];
                // The index is widened to long before multiplying, so the offset is computed in 64
                // bits.
                var p = buffer + ((long)j * stride);
                matches = *(int*)(p + EntityIndexOffset) == entry.Entity.Index
                    && *(int*)(p + EntityVersionOffset) == entry.Entity.Version
                    && *(int*)(p + LastFrameOffset) == entry.LastFrame
                    && *(int*)(p + PrefabTypeOffset) == (int)entry.PrefabType;
            }
            if (matches) return stride;
        }
        return 0;
    }

    /// <summary>
    /// Shows, updates or hides the blood info row of every HUD entry, by the blood quality the entry
    /// carries this frame.
    /// </summary>
    internal static void UpdateBloodInfo(SetCharacterHUDSystem sys)
    {
        var instances = sys._Instances;
        if (instances == null) return;
        var getHud = sys._CharacterHUDSystem;
        if (getHud == null) return;

        // Rows are still walked while the feature is off, so existing rows get hidden. The pass is
        // skipped only when there are no rows at all.
        var featureOn = FeatureOn && !_strideFailed && ConVictedConfig.ShowBloodInfo.Value;
        if (!featureOn && Infos.Count == 0) return;

        var entries = getHud.Entries;
        var frame = Time.frameCount;
        var count = instances.Count;
        for (var i = 0; i < count; i++)
        {
            var inst = instances[i];
            if (inst == null) continue;

            // Only entries updated this frame with a blood quality attached, players and the focus target excluded.
            var active = false;
            var d = default(CharacterHUDEntry.Data);
            // Instances and entries are paired by index. An instance past the end of entries has
            // no data, and its row is hidden.
            if (featureOn && i < entries.Length)
            {
                d = entries[i];
                active = d.LastFrame == frame && d.BloodQuality.HasValue
                    && inst.EntryType != CharacterHUDEntryType.Player
                    && inst.EntryType != CharacterHUDEntryType.FocusTarget;
            }

            // Rows are keyed by the entry's native pointer. Under Unity a destroyed row compares
            // equal to null, so it is dropped here and rebuilt below.
            Infos.TryGetValue(inst.Pointer, out var info);
            if (info != null && info.Root == null) { Infos.Remove(inst.Pointer); info = null; }

            if (!active)
            {
                if (info != null && info.Root.activeSelf) info.Root.SetActive(false);
                continue;
            }
            if (info == null)
            {
                info = Create(sys, inst);
                // A failed Create caches nothing, so it is tried again next frame, and its error
                // is logged only once.
                if (info == null) continue;
                Infos[inst.Pointer] = info;
            }
            Show(sys, info, d);
        }

        // The loop only cleans rows of instances it visits. Rows of instances that left the list
        // are dropped here once their object is gone.
        if (frame >= _nextPruneFrame)
        {
            _nextPruneFrame = frame + 600;
            Prune();
        }
    }

    /// <summary>A copy of the game's blood HUD prefab under the entry, made passive (no raycasts, full alpha).</summary>
    private static BloodInfo Create(SetCharacterHUDSystem sys, CharacterHUDEntry inst)
    {
        var uiData = sys._UIDataSystem;
        var huds = uiData != null ? uiData.CharacterHUDs : null;
        var prefab = huds != null ? huds.BloodTypeEntry : null;
        if (prefab == null) return null;

        var parent = inst.RootCanvasGroup != null ? inst.RootCanvasGroup.transform : inst.transform;
        var root = UnityEngine.Object.Instantiate(prefab, parent, false);
        root.name = "ConVicted_BloodInfo";
        // The copy stays inactive until Show has filled it, so the prefab's default content is
        // never seen.
        root.SetActive(false);
        var entry = root.GetComponent<CharacterHUDEntry>();
        // The prefab's CharacterHUDEntry is removed from the copy, leaving the blood component to
        // drive it.
        if (entry != null) UnityEngine.Object.Destroy(entry);
        var blood = root.GetComponent<CharacterHUD_BloodComponent>();
        var rect = root.GetComponent<RectTransform>();
        if (blood == null || rect == null)
        {
            UnityEngine.Object.Destroy(root);
            LogExceptionOnce("Create", new InvalidOperationException("The blood HUD prefab has no CharacterHUD_BloodComponent or RectTransform."));
            return null;
        }

        // Centre anchors and pivot make the configured offsets count from the centre of the
        // parent.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        foreach (var group in root.GetComponentsInChildren<CanvasGroup>(true))
        {
            group.alpha = 1f;
            group.interactable = false;
            group.blocksRaycasts = false;
        }
        foreach (var graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;

        if (ConVictedConfig.LogDiagnostics.Value)
            Log.LogInfo($"Blood info created on '{inst.gameObject.name}' ({Infos.Count + 1} in total).");
        return new BloodInfo { Root = root, Rect = rect, Blood = blood };
    }

    /// <summary>Places the row and refreshes its content when the shown quality or type changed.</summary>
    private static void Show(SetCharacterHUDSystem sys, BloodInfo info, CharacterHUDEntry.Data d)
    {
        var scale = ConVictedConfig.BloodInfoScale.Value;
        info.Rect.anchoredPosition = new Vector2(ConVictedConfig.BloodInfoOffsetX.Value, ConVictedConfig.BloodInfoOffsetY.Value);
        info.Rect.localScale = new Vector3(scale, scale, 1f);
        // Changes are compared at quality × 100, floored. Raw values 12.341 and 12.349 both give
        // 1234, so changes below 0.01 cause no refresh.
        var quality = Mathf.FloorToInt(d.BloodQuality.Value * 100f);
        var type = d.BloodType.GuidHash;
        // HasData forces the first refresh, since a fresh row's zero quality and type could equal
        // real values.
        if (!info.HasData || quality != info.ShownQuality || type != info.ShownType)
        {
            info.HasData = true;
            info.ShownQuality = quality;
            info.ShownType = type;
            Refresh(sys, info, d);
        }
        // The row is activated after the refresh, so its first visible frame already shows the
        // data.
        if (!info.Root.activeSelf) info.Root.SetActive(true);
    }

    /// <summary>Fills the game's blood component; after a failure, writes the quality as text only.</summary>
    private static void Refresh(SetCharacterHUDSystem sys, BloodInfo info, CharacterHUDEntry.Data d)
    {
        // The flag is static, so after one failure no row tries the game component again.
        if (!_refreshFailed)
        {
            try
            {
                var dataSystem = sys._GameDataSystem;
                var registry = dataSystem != null ? dataSystem.ManagedDataRegistry : null;
                // A missing registry is not treated as a failure. The text is written instead and
                // the flag stays clear, so the next change tries the component again.
                if (registry != null)
                {
                    var data = new CharacterHUD_BloodComponent.Data { BloodQuality = d.BloodQuality, BloodType = d.BloodType };
                    info.Blood.RefreshData(ref data, registry);
                    return;
                }
            }
            catch (Exception ex)
            {
                _refreshFailed = true;
                LogExceptionOnce("Refresh", ex);
                Log.LogWarning("The game's blood HUD component could not be refreshed. The blood quality is shown as text only, without the blood type icon.");
            }
        }

        var qualityText = info.Blood.BloodQualityText;
        if (qualityText != null && qualityText.Text != null) qualityText.Text.text = Mathf.FloorToInt(d.BloodQuality.Value) + "%";
    }

    /// <summary>Rows whose object is gone (scene change), checked rarely.</summary>
    private static void Prune()
    {
        List<IntPtr> dead = null;
        // Keys are collected first, because a Dictionary cannot be changed while it is enumerated.
        foreach (var c in Infos) { if (c.Value.Root != null) continue; (dead ??= new List<IntPtr>()).Add(c.Key); }
        if (dead == null) return;
        foreach (var pointer in dead) Infos.Remove(pointer);
    }

    private class BloodInfo
    {
        public GameObject Root;
        public RectTransform Rect;
        public CharacterHUD_BloodComponent Blood;
        public bool HasData;
        public int ShownQuality;
        public int ShownType;
    }
}
