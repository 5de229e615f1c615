/*
 * Adds a blood quality and blood type widget to character HUD entries, and holds the error sink
 * shared by all HUD patches. Each frame, UpdateBloodInfo pairs every HUD instance with the entry
 * data at the same index. It creates a widget through Create on first need, places it and
 * refreshes it only on change through Show and Refresh, and hides it otherwise. Widgets are
 * tracked in Infos by instance pointer, dropped once destroyed and pruned every 600 frames, and
 * Teardown destroys them all. FindStride checks a raw entry buffer against the typed entries, and
 * RestoreUnitHudTypes writes the unit HUD type back into that buffer during Blood Hunger.
 */
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using RectTransform = UnityEngine.RectTransform;

namespace ConVicted;

/// <summary>
/// The blood hunger visibility: while an entry shows the blood of a unit (an in-game Blood Hunt),
/// keep its UI visible and show the blood quality next to its health bar.
/// </summary>
internal static partial class HudBloodHunger
{
    // Layout of the client's HUD entry data as read from the raw entry buffer.
    private const int EntityIndexOffset = 0;   // CharacterHUDEntry.Data.Entity
    private const int EntityVersionOffset = 4;
    private const int LastFrameOffset = 8;     // .LastFrame
    private const int PrefabTypeOffset = 112;  // .PrefabType (enum, int sized)

    /// <summary>
    /// Candidate byte sizes of one raw entry, tried in this order; the first that matches every
    /// entry wins, so the order decides between several matches.
    /// </summary>
    private static readonly int[] StrideCandidates = { 276, 280, 272, 288 };

    /// <summary>Caches the derived stride: 0 while it is still unknown.</summary>
    private static int _stride;
    /// <summary>Set once a stride mismatch was found.</summary>
    private static bool _strideFailed;

    /// <summary>
    /// Per instance bookkeeping for the blood quality display: the widget's root, its
    /// RectTransform and its CharacterHUD_BloodComponent, plus the last shown state so the
    /// widget is refreshed only on change. Keyed by the instance's runtime object pointer;
    /// entries whose widget was destroyed are dropped and pruned from the table.
    /// </summary>
    private sealed class BloodInfo
    {
        public GameObject Root;
        public RectTransform Rect;
        public CharacterHUD_BloodComponent Blood;
        public bool HasData;
        public int ShownQuality;     // FloorToInt(BloodQuality.Value * 100)
        public int ShownType;        // BloodType.GuidHash
    }

    private static readonly Dictionary<nint, BloodInfo> Infos = new();

    /// <summary>Set once the blood HUD component refused a refresh, so we fall back to text.</summary>
    private static bool _refreshFailed;

    /// <summary>Rate-limits the prune of destroyed instances to once every 600 frames.</summary>
    private static int _nextPruneFrame;

    // Each distinct exception (place, type and message) is logged only once.
    private static readonly HashSet<string> LoggedExceptions = new();

    private static ManualLogSource Log => ConVictedPlugin.Log;

    internal static void LogExceptionOnce(string where, Exception ex)
    {
        // The key joins place, exception type name and message. HashSet.Add returns false for a
        // key already present, so an error repeating every frame is logged once, while a message
        // that changes each time is logged each time.
        string key = where + ":" + ex.GetType().Name + ":" + ex.Message;
        if (LoggedExceptions.Add(key)) Log.LogError($"[{where}] {ex}");
    }

    /// <summary>
    /// Both the master switch and the blood hunger option must be on.
    /// </summary>
    private static bool FeatureOn => ConVictedConfig.Enabled.Value && ConVictedConfig.KeepHealthBarsInBloodHunger.Value;

    /// <summary>Destroys the blood quality display widgets.</summary>
    internal static void Teardown()
    {
        // Roots already destroyed compare equal to null through Unity's overloaded operator and
        // are skipped; the table is cleared either way.
        foreach (BloodInfo bi in Infos.Values)
            if (bi.Root != null) UnityEngine.Object.Destroy(bi.Root);
        Infos.Clear();
    }

    internal static bool BloodTypeEntriesSeen { get; private set; }

    /// <summary>Derives the stride from an observed frame: returns it when the prefix matches, 0 otherwise.</summary>
    private static unsafe int FindStride(NativeArray<CharacterHUDEntry.Data> entries, byte* buffer)
    {
        // For each candidate, entry i is read at buffer + i * stride, and its entity index,
        // version, last frame and prefab type are compared with the typed entry. For example, at
        // stride 280 entry 2 starts at byte 560 and its prefab type is read at byte 672. The inner
        // loop stops on the first mismatch. With no entries nothing is compared, and 276 is
        // returned.
        foreach (int stride in StrideCandidates)
        {
            bool ok = true;
            for (int i = 0; ok && i < entries.Length; i++)
            {
                CharacterHUDEntry.Data d = entries[i];
                byte* e = buffer + (long)i * stride;
                ok = *(int*)(e + EntityIndexOffset) == d.Entity.Index &&
                     *(int*)(e + EntityVersionOffset) == d.Entity.Version &&
                     *(int*)(e + LastFrameOffset) == d.LastFrame &&
                     *(int*)(e + PrefabTypeOffset) == (int)d.PrefabType;
            }
            if (ok) return stride;
        }
        return 0;
    }

    /// <summary>
    /// With the feature on, writes the unit HUD type back into every entry of this frame that the
    /// game switched to the blood-type HUD, so its health bar stays in Blood Hunger. The stride of
    /// the raw buffer is found once; a mismatch turns the feature off for the session.
    /// </summary>
    internal static unsafe void RestoreUnitHudTypes(GetCharacterHUDSystem sys)
    {
        if (!FeatureOn || _strideFailed) return;
        NativeArray<CharacterHUDEntry.Data> entries = sys.Entries;
        // An empty frame would match the first candidate without a single comparison.
        if (entries.Length == 0) return;
        byte* buffer = (byte*)NativeArrayUnsafeUtility.GetUnsafeBufferPointerWithoutChecks(entries);
        if (_stride == 0)
        {
            _stride = FindStride(entries, buffer);
            if (_stride == 0)
            {
                _strideFailed = true;
                Log.LogWarning("The HUD entry layout does not match this build of the game. Health bars are not kept in Blood Hunger, and the blood info stays off.");
                return;
            }
        }
        int frame = UnityEngine.Time.frameCount;
        for (int i = 0; i < entries.Length; i++)
        {
            byte* e = buffer + (long)i * _stride;
            if (*(int*)(e + LastFrameOffset) != frame || *(int*)(e + PrefabTypeOffset) != (int)CharacterHUDPrefabType.BloodType) continue;
            BloodTypeEntriesSeen = true;
            *(int*)(e + PrefabTypeOffset) = (int)CharacterHUDPrefabType.Unit;
        }
    }

    // ------------------------------------------------------------------
    // The blood quality display: a copy of the game's blood type entry, appended to each HUD
    // entry that carries a blood quality, with its CharacterHUD_BloodComponent writing the
    // blood quality and type. Hidden again when the feature is switched off.
    // ------------------------------------------------------------------

    /// <summary>Shows or hides the blood info widget for every entry.</summary>
    internal static void UpdateBloodInfo(SetCharacterHUDSystem sys)
    {
        Il2CppSystem.Collections.Generic.List<CharacterHUDEntry> list = sys._Instances;
        if (list == null) return;
        GetCharacterHUDSystem getSys = sys._CharacterHUDSystem;
        if (getSys == null) return;

        // When the feature is off but widgets exist, the loop still runs so each existing widget
        // gets hidden; it returns early only when there is nothing to hide.
        bool anyFeature = FeatureOn && !_strideFailed && ConVictedConfig.ShowBloodInfo.Value;
        if (!anyFeature && Infos.Count == 0) return;

        NativeArray<CharacterHUDEntry.Data> entries = getSys.Entries;
        int frame = UnityEngine.Time.frameCount;
        int count = list.Count;
        for (int i = 0; i < count; i++)
        {
            CharacterHUDEntry inst = list[i];
            if (inst == null) continue;
            bool show = false;
            CharacterHUDEntry.Data d = new();
            // Instances and entry data are paired by position; an instance whose index is past
            // entries.Length gets no data and is hidden.
            if (anyFeature && i < entries.Length)
            {
                d = entries[i];
                // Only entries updated this frame with a known blood quality; the player capture
                // and prisoner entries keep the game's own display.
                show = d.LastFrame == frame && d.BloodQuality.HasValue
                    && inst.EntryType != CharacterHUDEntryType.PlayerCapture
                    && inst.EntryType != CharacterHUDEntryType.Prisoner;
            }
            BloodInfo info;
            Infos.TryGetValue(inst.Pointer, out info);
            // A widget destroyed along with its parent reads as null; its stale record is dropped
            // so that a fresh widget is created if the entry needs one.
            if (info != null && info.Root == null)
            {
                Infos.Remove(inst.Pointer);
                info = null;
            }
            if (!show)
            {
                // Root is non-null here because a destroyed one was cleared above; checking
                // activeSelf avoids calling SetActive every frame.
                if (info != null && info.Root.activeSelf) info.Root.SetActive(false);
                continue;
            }
            if (info == null)
            {
                info = Create(sys, inst);
                // Create returns null when the prefab is missing or incomplete; the instance is
                // then tried again next frame.
                if (info == null) continue;
                Infos[inst.Pointer] = info;
            }
            Show(sys, info, d);
        }
        // _nextPruneFrame starts at 0, so the first call prunes; a prune at frame 1000 schedules
        // the next one for frame 1600.
        if (frame >= _nextPruneFrame)
        {
            _nextPruneFrame = frame + 600;
            Prune();
        }
    }

    /// <summary>
    /// Instantiates the blood info widget from the game's blood type entry prefab under the
    /// entry's root canvas group (or the entry itself), removes a copied CharacterHUDEntry,
    /// centers it and makes it ignore input. Destroyed again when the widget's components are
    /// missing.
    /// </summary>
    private static BloodInfo Create(SetCharacterHUDSystem sys, CharacterHUDEntry inst)
    {
        UIDataSystem uiData = sys._UIDataSystem;
        CharacterHUDEntryCollection col = uiData?.CharacterHUDs;
        GameObject source = col?.BloodTypeEntry;
        if (source == null) return null;
        // Passing false for worldPositionStays keeps the prefab's local layout under the new
        // parent.
        UnityEngine.Transform parent = inst.RootCanvasGroup != null ? inst.RootCanvasGroup.transform : inst.transform;
        GameObject go = UnityEngine.Object.Instantiate(source, parent, false);
        go.name = "ConVicted_BloodInfo";
        // Kept inactive until Show has placed and filled it.
        go.SetActive(false);
        CharacterHUDEntry duplicate = go.GetComponent<CharacterHUDEntry>();
        // Unity removes the destroyed component at the end of the frame, not at once.
        if (duplicate != null) UnityEngine.Object.Destroy(duplicate);
        CharacterHUD_BloodComponent blood = go.GetComponent<CharacterHUD_BloodComponent>();
        RectTransform rect = go.GetComponent<RectTransform>();
        if (blood == null || rect == null)
        {
            UnityEngine.Object.Destroy(go);
            LogExceptionOnce("Create", new InvalidOperationException("The blood HUD prefab has no CharacterHUD_BloodComponent or RectTransform."));
            return null;
        }
        // Centered anchors and pivot make anchoredPosition an offset from the parent's center,
        // which is what the configured offsets in Show set.
        rect.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
        rect.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
        rect.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        // Fully visible and no input.
        foreach (CanvasGroup cg in go.GetComponentsInChildren<CanvasGroup>(true))
        {
            cg.alpha = 1f;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }
        foreach (UnityEngine.UI.Graphic g in go.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
            g.raycastTarget = false;
        if (ConVictedConfig.LogDiagnostics.Value)
            Log.LogInfo($"Blood info created on '{inst.gameObject.name}' ({Infos.Count + 1} in total).");
        return new BloodInfo { Root = go, Rect = rect, Blood = blood };
    }

    /// <summary>Places the widget at the health bar, applies the config's anchor, refreshes on blood state changes and shows it.</summary>
    private static void Show(SetCharacterHUDSystem sys, BloodInfo info, CharacterHUDEntry.Data d)
    {
        float scale = ConVictedConfig.BloodInfoScale.Value;
        float ox = ConVictedConfig.BloodInfoOffsetX.Value;
        float oy = ConVictedConfig.BloodInfoOffsetY.Value;

        info.Rect.anchoredPosition = new UnityEngine.Vector2(ox, oy);
        info.Rect.localScale = new UnityEngine.Vector3(scale, scale, 1f);

        // Quality (0 to 100) is compared in hundredths of a percent: a value of 83.7 gives 8370,
        // so a later 83.704 does not trigger a refresh.
        int quality = UnityEngine.Mathf.FloorToInt(d.BloodQuality.Value * 100f);
        int type = d.BloodType.GuidHash;
        // HasData starts false, so the first Show always refreshes.
        if (!info.HasData || quality != info.ShownQuality || type != info.ShownType)
        {
            info.HasData = true;
            info.ShownQuality = quality;
            info.ShownType = type;
            Refresh(sys, info, d);
        }

        if (!info.Root.activeSelf) info.Root.SetActive(true);
    }

    /// <summary>Refreshes the widget through the game's own component; the plain text update is the fallback after its first refresh failure.</summary>
    private static void Refresh(SetCharacterHUDSystem sys, BloodInfo info, CharacterHUDEntry.Data d)
    {
        // _refreshFailed is static and never reset here, so after one failure every widget takes
        // the text path from then on.
        if (!_refreshFailed)
        {
            try
            {
                ManagedDataRegistry managedData = sys._GameDataSystem?.ManagedDataRegistry;
                // Without a managed data registry, the text path runs for this call only, and the
                // refresh is not marked as failed.
                if (managedData != null)
                {
                    var data = new CharacterHUD_BloodComponent.Data { BloodQuality = d.BloodQuality, BloodType = d.BloodType };
                    info.Blood.RefreshData(ref data, managedData);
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
        // Text fallback: skipped when the game's refresh ran
        LocalizedText percentText = info.Blood.BloodQualityText;
        if (percentText != null && percentText.Text != null)
            percentText.Text.text = UnityEngine.Mathf.FloorToInt(d.BloodQuality.Value).ToString() + "%";
    }

    private static void Prune()
    {
        List<nint> dead = null;
        // Keys are gathered first because removing from a Dictionary while enumerating it throws;
        // the list is allocated only once a dead entry is found.
        foreach (var kv in Infos)
        {
            if (kv.Value.Root != null) continue;
            (dead ??= new List<nint>()).Add(kv.Key);
        }
        if (dead == null) return;
        foreach (nint k in dead) Infos.Remove(k);
    }
}
