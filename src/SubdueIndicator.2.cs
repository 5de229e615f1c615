using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace ConVicted;

/// <summary>
/// Marks the health bar of a charmed unit whose health is at or below the subdue threshold, so the
/// moment it can be subdued becomes obvious at a glance. The icon is the game's own (the power wheel's
/// "DominatingPresence" entry, or the dominate ability group's icon); without it a plain marker is drawn.
/// </summary>
internal static class SubdueIndicator
{
    private static ManualLogSource Log => ConVictedPlugin.Log;

    /// <summary>The power wheel entry to borrow the icon from (first match).</summary>
    private const string WheelNamePart = "DominatingPresence";
    /// <summary>Fallback by prefab GUID when the wheel scan finds nothing: the ability group of DominatingPresence.</summary>
    private const int DominateAbilityGroup = -1908054166;
    private const int SpriteSearchIntervalFrames = 120;

    private static int _nextPruneFrame;
    private static Sprite _gameSprite;
    private static int _nextSpriteSearchFrame;
    private static bool _wheelLogged;
    private static Texture2D _fallbackTexture;
    private static Sprite _fallbackSprite;

    private static readonly Color FallbackColor = new Color(0.78f, 0.45f, 1f, 1f);
    private static readonly Dictionary<IntPtr, Icon> Icons = new Dictionary<IntPtr, Icon>();

    internal static void Teardown()
    {
        foreach (var i in Icons.Values) if (i.Root != null) UnityEngine.Object.Destroy(i.Root);
        Icons.Clear();
    }

    internal static void Update(SetCharacterHUDSystem sys)
    {
        var instances = sys._Instances;
        if (instances == null) return;
        var getHud = sys._CharacterHUDSystem;
        if (getHud == null) return;

        // Unlike the blood info, this does not depend on KeepHealthBarsInBloodHunger.
        var featureOn = ConVictedConfig.Enabled.Value && ConVictedConfig.ShowSubdueIndicator.Value;
        if (!featureOn && Icons.Count == 0) return;

        var entries = getHud.Entries;
        var em = sys.EntityManager;
        var frame = Time.frameCount;
        // The setting is a percent, clamped to 1..100 and turned into a fill fraction. 25 gives
        // 0.25, 0 or less gives 0.01, and 150 gives 1.
        var threshold = Mathf.Clamp(ConVictedConfig.SubdueThresholdPercent.Value, 1f, 100f) / 100f;
        var count = instances.Count;
        // The sprite is fetched at most once per frame, and only when an icon is about to be
        // shown, so the search never runs while nothing is marked.
        Sprite sprite = null;
        var isGameSprite = false;

        for (var i = 0; i < count; i++)
        {
            var inst = instances[i];
            if (inst == null) continue;

            // Only a non-player entry updated this frame with health above zero and at or below the threshold,
            // whose unit is charmed and still alive.
            var show = false;
            // Unlike the blood info, focus target entries are included here.
            if (featureOn && i < entries.Length && inst.EntryType != CharacterHUDEntryType.Player)
            {
                var d = entries[i];
                // A fill of exactly zero is excluded, so an empty bar gets no icon.
                if (d.LastFrame == frame && d.HealthFill > 0f && d.HealthFill <= threshold)
                {
                    var host = d.Entity;
                    // The order matters: GetComponentData is reached only for an entity that
                    // exists and has Health.
                    show = em.Exists(host) && em.HasComponent<CharmSource>(host) && em.HasComponent<Health>(host)
                        && !em.GetComponentData<Health>(host).IsDead;
                }
            }

            Icons.TryGetValue(inst.Pointer, out var icon);
            if (icon != null && icon.Root == null) { Icons.Remove(inst.Pointer); icon = null; }

            if (!show)
            {
                if (icon != null && icon.Root.activeSelf) icon.Root.SetActive(false);
                continue;
            }
            if (icon == null)
            {
                icon = Create(inst);
                if (icon == null) continue;
                Icons[inst.Pointer] = icon;
            }
            if (sprite == null)
            {
                sprite = GetSprite(sys.World, frame, out isGameSprite);
                if (sprite == null) continue;
            }
            Place(inst, icon, sprite, isGameSprite);
            // The icon is activated after Place, so its first visible frame already has the right
            // sprite and size.
            if (!icon.Root.activeSelf) icon.Root.SetActive(true);
        }

        if (frame >= _nextPruneFrame)
        {
            _nextPruneFrame = frame + 600;
            Prune();
        }
    }

    /// <summary>The marker icon for one health bar, anchored at the bar's right end.</summary>
    private static Icon Create(CharacterHUDEntry inst)
    {
        var healthBar = inst.Health;
        // Without a bar image no icon is made. This is tried again on every frame the entry
        // qualifies.
        if (healthBar == null || healthBar.Image == null) return null;
        var bar = healthBar.Image.transform;
        var root = new GameObject("ConVicted_SubdueIcon");
        var rect = root.AddComponent<RectTransform>();
        // Passing false keeps the new rect's local values, so it is laid out in the bar's space.
        root.transform.SetParent(bar, false);
        var image = root.AddComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        // A right-middle anchor with a left pivot puts the icon's left edge on the bar's right
        // end, and positive offsets push it further out.
        rect.anchorMin = new Vector2(1f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        root.SetActive(false);
        return new Icon { Root = root, Rect = rect, Image = image, Bar = bar };
    }

    /// <summary>Sprite, colour, size and position of the icon, every frame it is shown.</summary>
    private static void Place(CharacterHUDEntry inst, Icon icon, Sprite sprite, bool isGameSprite)
    {
        if (icon.Image.sprite != sprite) icon.Image.sprite = sprite;
        // The game icon keeps its own colours, while the white fallback marker is tinted.
        icon.Image.color = isGameSprite ? Color.white : FallbackColor;

        var s = inst.transform.lossyScale.x;
        var bs = icon.Bar.lossyScale.x;
        // Example: an entry scale of 2 and a bar scale of 0.5 give 4. A configured size of 20 then
        // becomes 80 in the bar's space, which is 40 in world units, as 20 would be in the
        // entry's. Near-zero scales fall back to 1 to avoid dividing by them.
        var relative = s > 1e-4f && bs > 1e-4f ? s / bs : 1f;
        // Configured in the entry's scale; × (entry scale / bar scale) undoes the bar's own scale.
        var size = ConVictedConfig.SubdueIconSize.Value * relative;
        icon.Rect.sizeDelta = new Vector2(size, size);
        icon.Rect.anchoredPosition = new Vector2(ConVictedConfig.SubdueIconOffsetX.Value * relative,
            ConVictedConfig.SubdueIconOffsetY.Value * relative);
    }

    /// <summary>Icons whose object is gone (scene change), checked rarely.</summary>
    private static void Prune()
    {
        List<IntPtr> dead = null;
        foreach (var c in Icons) { if (c.Value.Root != null) continue; (dead ??= new List<IntPtr>()).Add(c.Key); }
        if (dead == null) return;
        foreach (var pointer in dead) Icons.Remove(pointer);
    }

    /// <summary>
    /// The game's icon, searched again at intervals while it is missing, or the plain marker.
    /// </summary>
    private static Sprite GetSprite(World world, int frame, out bool isGameSprite)
    {
        // Once found, the sprite is kept, and Teardown does not clear it. A search runs only while
        // it is missing or destroyed, at most once every 120 frames.
        if (_gameSprite == null && frame >= _nextSpriteSearchFrame)
        {
            // The next search frame is set before searching, so a search that throws also waits
            // the full interval.
            _nextSpriteSearchFrame = frame + SpriteSearchIntervalFrames;
            try { FindGameSprite(world); }
            catch (Exception ex) { HudBloodHunger.LogExceptionOnce("FindGameSprite", ex); }
        }

        if (_gameSprite != null) { isGameSprite = true; return _gameSprite; }
        isGameSprite = false;
        return Fallback();
    }

    /// <summary>
    /// The icon of the power wheel entry named after the dominate power, or the dominate ability group's
    /// icon as a fallback.
    /// </summary>
    private static void FindGameSprite(World world)
    {
        if (world == null) return;
        var system = world.GetExistingSystemManaged<ActionWheelSystem>();
        if (system == null) return;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (prefabs == null) return;
        int seen = 0;
        var sprite = SearchWheel(prefabs, system._PowerWheelDataList, ref seen);
        // The shortcut list is searched only when the main list gave no icon. seen counts the
        // entries of both lists.
        if (sprite == null) sprite = SearchWheel(prefabs, system._PowerWheelShortcutList, ref seen);
        var source = "power wheel";
        if (sprite == null)
        {
            // Fallback: the ability group of the dominate ability
            try
            {
                var dataSystem = world.GetExistingSystemManaged<GameDataSystem>();
                var registry = dataSystem != null ? dataSystem.ManagedDataRegistry : null;
                if (registry != null)
                {
                    var group = registry.GetOrDefault(new PrefabGUID(DominateAbilityGroup), (ManagedAbilityGroupData)null);
                    if (group != null && group.Icon != null) { sprite = group.Icon; source = "ability data"; }
                }
            }
            catch (Exception ex) { HudBloodHunger.LogExceptionOnce("FindGameSprite.registry", ex); }
        }

        if (sprite != null)
        {
            _gameSprite = sprite;
            Log.LogInfo($"Subdue indicator uses the game's icon '{sprite.name}' (from the {source}).");
        }
        else if (seen > 0 && !_wheelLogged)
        {
            _wheelLogged = true;
            Log.LogInfo($"Subdue indicator: no power wheel entry with '{WheelNamePart}' in its name among {seen} entries; a plain marker is used instead.");
        }
    }

    /// <summary>Counts the wheel entries (logging each with diagnostics on) and returns the first icon whose entry name carries the key.</summary>
    private static Sprite SearchWheel(PrefabCollectionSystem prefabs, Il2CppSystem.Collections.Generic.List<ActionWheelData> list, ref int seen)
    {
        if (list == null) return null;
        // Per-entry logging lasts only until the no-match message has been written.
        var log = ConVictedConfig.LogDiagnostics.Value && !_wheelLogged;
        Sprite found = null;
        for (var i = 0; i < list.Count; i++)
        {
            var data = list[i];
            if (data == null) continue;
            seen++;
            var name = "";
            if (prefabs._PrefabLookupMap.TryGetFixedName(data.PrefabGUID, out var fixedName)) name = fixedName.ToString();
            var icon = data.Icon;
            if (log) Log.LogInfo($"Power wheel entry: '{name}' ({data.PrefabGUID.GuidHash}) icon={(icon != null ? icon.name : "none")}");
            // After a match the loop still runs, to count and log the remaining entries, and the
            // first match is kept.
            if (found != null || icon == null) continue;
            // This is a case-insensitive substring match. An entry whose name cannot be looked up
            // keeps an empty name and never matches.
            if (name.IndexOf(WheelNamePart, System.StringComparison.OrdinalIgnoreCase) >= 0) found = icon;
        }
        return found;
    }

    /// <summary>The fallback round marker, built once as a white texture with a firm round centre and a
    /// short soft edge, so the indicator always shows something.</summary>
    private static Sprite Fallback()
    {
        // Both are checked because either can be destroyed on its own, in which case the marker is
        // rebuilt.
        if (_fallbackSprite != null && _fallbackTexture != null) return _fallbackSprite;
        const int px = 32;
        var pixels = new Color32[px * px];
        // r is 15.5, midway between pixels 15 and 16, and dividing by it makes the distance 1 at
        // the middle of an edge. Alpha is full up to 0.7, zero from 1 on, and smooth in between,
        // about half at 0.85. Corners lie past 1 and stay transparent.
        const float r = (px - 1) / 2f;
        for (var y = 0; y < px; y++) for (var x = 0; x < px; x++)
        {
            var dx = (x - r) / r;
            var dy = (y - r) / r;
            var d = Mathf.Sqrt(dx * dx + dy * dy);
            var a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, d));
            pixels[(y * px) + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
        }
        _fallbackTexture = new Texture2D(px, px, TextureFormat.RGBA32, false);
        _fallbackTexture.name = "ConVicted_SubdueMarker";
        _fallbackTexture.wrapMode = TextureWrapMode.Clamp;
        _fallbackTexture.filterMode = FilterMode.Bilinear;
        _fallbackTexture.SetPixels32(new Il2CppStructArray<Color32>(pixels));
        _fallbackTexture.Apply();
        // Only static fields hold these, so the flag keeps an unload of unused assets from
        // destroying them.
        _fallbackTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _fallbackSprite = Sprite.Create(_fallbackTexture, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f));
        _fallbackSprite.name = "ConVicted_SubdueMarker";
        _fallbackSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _fallbackSprite;
    }

    private class Icon
    {
        public GameObject Root;
        public RectTransform Rect;
        public Image Image;
        public Transform Bar;
    }
}
