/*
 * Each frame, Update walks the HUD entries of the character HUD system and decides, per entry,
 * whether the boss it shows is weak, charmable and alive. For each entry that
 * qualifies, it creates an icon object under that entry's health image the first time and stores
 * it under the entry's native pointer. The sprite is resolved at most once per Update call, and
 * only when some icon is about to be shown. GetSprite retries the search for the game's own sprite
 * on an interval and returns the drawn disc meanwhile. Icons whose objects were destroyed are
 * dropped either when their entry is met again or by a prune every 600 frames, and Teardown
 * destroys every icon and empties the map.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using UnityEngine;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Entities;

namespace ConVicted
{
    /// <summary>
    /// A domination icon at the right end of each boss's health bar, marking that boss
    /// as subdueable.
    ///
    /// For every HUD entry other than the local player's, an icon is shown when the
    /// entry was refreshed this frame, its health fill is above zero and at or below the
    /// configured threshold, and the entity exists, is charmable (CharmSource), has
    /// Health and is not dead.
    ///
    /// Icons are kept per HUD entry, parented to the health bar's image, hidden when not
    /// wanted, and dropped from the map once their object has been destroyed.
    /// The sprite is the game's own Dominating Presence icon, found on the power wheel or
    /// in the Dominate ability-group data; failing both, a drawn round marker is used.
    /// </summary>
    internal static class SubdueIndicator
    {
        /// <summary>What is searched for among the power wheel's entry names.</summary>
        private const string WheelNamePart = "DominatingPresence";

        /// <summary>Dominate ability group PrefabGUID — the registry fallback when the
        /// wheel has no match.</summary>
        private const int DominateAbilityGroup = -1908054166;

        /// <summary>Frames between one search for the game's sprite and the next, until
        /// one succeeds.</summary>
        private const int SpriteSearchIntervalFrames = 120;
        private static BepInEx.Logging.ManualLogSource Log => ConVictedPlugin.Log;

        /// <summary>
        /// Per-entry bookkeeping. Root turning null under Unity's equality check after its object
        /// is destroyed is what marks an entry stale.
        /// </summary>
        private class Icon
        {
            public GameObject Root;
            public RectTransform Rect;
            public Image Image;

            /// <summary>the "Bar" object the icon is parented to; the root moves with it.</summary>
            public Transform Bar;
        }

        /// <summary>
        /// Multiplied onto the white fallback disc only; the game's sprite is drawn untinted.
        /// </summary>
        private static readonly Color FallbackColor = new Color(0.78f, 0.45f, 1f, 1f);

        /// <summary>
        /// Keyed by the HUD entry's native pointer, so a pooled entry that stays alive keeps
        /// reusing the same icon across frames.
        /// </summary>
        private static readonly Dictionary<nint, Icon> Icons = new Dictionary<nint, Icon>();

        /// <summary>
        /// Starts at 0, so the first Update that gets past its early return also prunes.
        /// </summary>
        private static int _nextPruneFrame;

        /// <summary>the game's own icon sprite, once found.</summary>
        private static Sprite _gameSprite;

        /// <summary>frame of the next attempt to find _gameSprite.</summary>
        private static int _nextSpriteSearchFrame;

        /// <summary>the power wheel's missing match is logged once.</summary>
        private static bool _wheelLogged;

        /// <summary>white disc with a soft edge, made once — only used when the game's
        /// own icon is not found.</summary>
        private static Texture2D _fallbackTexture;
        private static Sprite _fallbackSprite;

        /// <summary>
        /// Unity destroys the objects at the end of the frame, but the map is cleared at once so
        /// the next Update starts from nothing. The sprite caches survive teardown.
        /// </summary>
        internal static void Teardown()
        {
            foreach (Icon icon in Icons.Values)
                if (icon.Root != null)
                    UnityEngine.Object.Destroy(icon.Root);
            Icons.Clear();
        }

        /// <summary>
        /// _Instances and Entries are read with the same index, so data[i] is taken as describing
        /// instances[i]; the i &lt; data.Length check keeps a shorter Entries array from being
        /// overrun.
        /// </summary>
        internal static void Update(SetCharacterHUDSystem sys)
        {
            var instances = sys._Instances;
            if (instances == null) return;
            var hudSys = sys._CharacterHUDSystem;
            if (hudSys == null) return;

            bool wanted  = ConVictedConfig.Enabled.Value && ConVictedConfig.ShowSubdueIndicator.Value;
            bool anyLive = Icons.Count > 0;
            // When the feature is off but icons still exist, the loop still runs with show forced
            // false, so every live icon gets hidden rather than left on screen.
            if (!wanted && !anyLive)
                return;

            var data    = hudSys.Entries;
            var entityM = sys.EntityManager;
            int frame   = Time.frameCount;
            // The config percentage becomes a fraction: 25 gives 0.25, 0 is clamped to 1 and gives
            // 0.01, and 150 is clamped to 100 and gives 1.0.
            float threshold = Mathf.Clamp(ConVictedConfig.SubdueThresholdPercent.Value, 1f, 100f) / 100f;
            int count   = instances.Count;

            // Reset every call and filled on the first entry that needs it, so later entries in
            // the same frame reuse it.
            Sprite sprite  = null;
            bool isGame    = false;

            for (int i = 0; i < count; i++)
            {
                var inst = instances[i];
                if (inst == null) continue;

                bool show = false;
                if (wanted && i < data.Length && inst.EntryType != CharacterHUDEntryType.LocalPlayer)
                {
                    var d = data[i];
                    // An entry not refreshed this frame is treated as stale and gets no icon, and
                    // an empty bar is excluded. With a 0.25 threshold, a fill of 0.2 passes and
                    // 0.3 does not.
                    if (d.LastFrame == frame && d.HealthFill > 0f && d.HealthFill <= threshold)
                    {
                        Entity bossEntity = d.Entity;
                        // The && chain short-circuits, so component reads happen only on an entity
                        // that exists, and Health is read only after HasComponent confirms it.
                        show = entityM.Exists(bossEntity) &&
                               entityM.HasComponent<CharmSource>(bossEntity) &&
                               entityM.HasComponent<Health>(bossEntity) &&
                               !entityM.GetComponentData<Health>(bossEntity).IsDead;
                    }
                }

                // The TryGetValue result is not checked, because a missing key leaves icon null,
                // which the branches below handle.
                Icons.TryGetValue(inst.Pointer, out var icon);

                // A pooled bar can be destroyed behind the dictionary's back.
                if (icon != null && icon.Root == null)
                {
                    Icons.Remove(inst.Pointer);
                    icon = null;
                }

                // The icon is hidden rather than destroyed, so it is reused when the entry
                // qualifies again.
                if (!show)
                {
                    if (icon != null && icon.Root.activeSelf)
                        icon.Root.SetActive(false);
                    continue;
                }

                if (icon == null)
                {
                    // Create returns null when the entry has no health image; nothing is stored,
                    // so it is tried again on the next frame the entry qualifies.
                    icon = Create(inst);
                    if (icon == null) continue;
                    Icons[inst.Pointer] = icon;
                }
                if (sprite == null)
                {
                    // Fetched only once an icon is actually to be shown.
                    sprite = GetSprite(sys.World, frame, out isGame);
                    if (sprite == null) continue;
                }

                // Runs every shown frame, so changes to size, offset or scale in the config take
                // effect without rebuilding the icon.
                Place(inst, icon, sprite, isGame);
                if (!icon.Root.activeSelf)
                    icon.Root.SetActive(true);
            }

            // The prune catches destroyed icons whose entries are no longer visited, for example
            // when the instance count shrinks.
            if (frame >= _nextPruneFrame)
            {
                _nextPruneFrame = frame + 600;
                Prune();
            }
        }

        /// <summary>
        /// The anchors sit at the middle of the bar image's right edge, and the left-middle pivot
        /// puts the icon's left edge there. Place's offsets move it from that point. Because
        /// SetParent is passed false, these local values apply directly.
        /// </summary>
        private static Icon Create(CharacterHUDEntry inst)
        {
            var health = inst.Health;
            if (health == null || health.Image == null) return null;

            var barObj = health.Image.transform;

            var rootObj = new GameObject("ConVicted_SubdueIcon");
            var rect    = rootObj.AddComponent<RectTransform>();
            rootObj.transform.SetParent(barObj, false);
            var img     = rootObj.AddComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;       // 1:1 native sprite
            rect.anchorMin      = new Vector2(1f, 0.5f);
            rect.anchorMax     = new Vector2(1f, 0.5f);
            rect.pivot         = new Vector2(0f, 0.5f);
            rootObj.SetActive(false);       // hidden until the first Update places it

            return new Icon { Root = rootObj, Rect = rect, Image = img, Bar = barObj };
        }

        /// <summary>
        /// The sprite is assigned only when it differs, which skips redundant writes on frames
        /// where nothing changed. White leaves the game sprite's own colours intact, while the
        /// plain disc takes the fallback tint.
        /// </summary>
        private static void Place(CharacterHUDEntry inst, Icon icon, Sprite sprite, bool isGameSprite)
        {
            if (icon.Image.sprite != sprite) icon.Image.sprite = sprite;
            icon.Image.color = isGameSprite ? Color.white : FallbackColor;

            // Keep the size and nudge relative to the entry: the bar's world scale can differ
            // from the entry's, so compensate locally.
            float instScale = ((Component)inst).transform.lossyScale.x;
            float barScale  = icon.Bar.lossyScale.x;
            // Example: an entry with world scale 2 over a bar with world scale 0.5 gives a scale
            // of 4, so a configured size of 20 becomes 80 local units. That is 40 in the bar's
            // space, the same 20 times the entry's 2. A near-zero scale on either side falls back
            // to 1.
            float scale = instScale > 1e-4f && barScale > 1e-4f ? instScale / barScale : 1f;
            float size  = ConVictedConfig.SubdueIconSize.Value * scale;
            icon.Rect.sizeDelta = new Vector2(size, size);
            icon.Rect.anchoredPosition = new Vector2(
                ConVictedConfig.SubdueIconOffsetX.Value * scale,
                ConVictedConfig.SubdueIconOffsetY.Value * scale);
        }

        /// <summary>
        /// Dead keys are gathered first because removing from a Dictionary while enumerating it
        /// throws. The list is allocated only when something is actually dead.
        /// </summary>
        private static void Prune()
        {
            List<nint> dead = null;
            foreach (var kvp in Icons)
            {
                if (kvp.Value.Root != null) continue;
                (dead ?? (dead = new List<nint>())).Add(kvp.Key);
            }
            if (dead == null) return;
            foreach (nint key in dead) Icons.Remove(key);
        }

        /// <summary>
        /// Gives callers elsewhere the same cached or fallback sprite, dropping the flag that says
        /// which one it is.
        /// </summary>
        internal static Sprite DominateSprite(World world, int frame) => GetSprite(world, frame, out _);

        /// <summary>
        /// The subdue icon: the game's own sprite, found at runtime and retried at an
        /// interval until found. The drawn marker is the fallback meanwhile.
        /// </summary>
        private static Sprite GetSprite(World world, int frame, out bool isGameSprite)
        {
            if (_gameSprite == null && frame >= _nextSpriteSearchFrame)
            {
                // The next attempt is scheduled before the search, so a search that throws still
                // waits the full interval. A search at frame 0 means the next one is at frame 120.
                _nextSpriteSearchFrame = frame + SpriteSearchIntervalFrames;
                try { FindGameSprite(world); }
                catch (Exception e) { HudBloodHunger.LogExceptionOnce("FindGameSprite", e); }
            }

            if (_gameSprite != null)
            {
                isGameSprite = true;
                return _gameSprite;
            }

            isGameSprite = false;
            return Fallback();
        }

        /// <summary>
        /// Looks for the dominating-presence icon: first among the power wheel's entries,
        /// by resolved prefab name; failing that, in the managed ability-group data of the
        /// Dominate group.
        /// </summary>
        private static void FindGameSprite(World world)
        {
            // Each early return leaves _gameSprite null, so the search simply runs again on the
            // next interval.
            if (world == null) return;
            var wheelSys = world.GetExistingSystemManaged<ActionWheelSystem>();
            if (wheelSys == null) return;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (prefabs == null) return;

            int seen = 0;
            // seen adds up the non-null entries across both lists. Because ?? short-circuits, the
            // shortcut list is searched only when the data list has no match.
            var sprite = SearchWheel(prefabs, wheelSys._PowerWheelDataList, ref seen) ??
                         SearchWheel(prefabs, wheelSys._PowerWheelShortcutList, ref seen);
            string source = "power wheel";

            if (sprite == null)
            {
                // Fallback: the managed ability-group data, keyed by the Dominate group's
                // GUID, carries .Icon directly.
                try
                {
                    var gameData = world.GetExistingSystemManaged<GameDataSystem>();
                    var reg = gameData?.ManagedDataRegistry;
                    if (reg != null)
                    {
                        var grp = reg.GetOrDefault<ManagedAbilityGroupData>(
                            new PrefabGUID(DominateAbilityGroup), null);
                        if (grp != null && grp.Icon != null)
                        {
                            sprite = grp.Icon;
                            source = "ability data";
                        }
                    }
                }
                catch (Exception e) { HudBloodHunger.LogExceptionOnce("FindGameSprite.registry", e); }
            }

            // Once found, the sprite is cached and GetSprite never searches again. The miss is
            // reported only if the wheel had entries, and only once.
            if (sprite != null)
            {
                _gameSprite = sprite;
                Log.LogInfo($"Subdue indicator uses the game's icon '{sprite.name}' (from the {source}).");
            }
            else if (seen > 0 && !_wheelLogged)
            {
                _wheelLogged = true; // logged once
                Log.LogInfo($"Subdue indicator: no power wheel entry with '{WheelNamePart}' " +
                            $"in its name among {seen} entries; a plain marker is used instead.");
            }
        }

        /// <summary>
        /// Walks one wheel list for the first entry with an icon whose resolved prefab name
        /// contains the name part, counting the entries seen and, with diagnostics on,
        /// logging each one.
        /// </summary>
        private static Sprite SearchWheel(PrefabCollectionSystem prefabs,
                                          Il2CppSystem.Collections.Generic.List<ActionWheelData> list,
                                          ref int seen)
        {
            if (list == null) return null;

            // Every entry is dumped only while diagnostics are on and before the miss message has
            // been logged, so the dump stops once the miss is reported.
            bool shallLog = ConVictedConfig.LogDiagnostics.Value && !_wheelLogged;
            Sprite found = null;
            for (int i = 0; i < list.Count; i++)
            {
                var data = list[i];
                if (data == null) continue;

                seen++;
                string name = "";
                // An entry whose GUID has no fixed name keeps the initial value and is still
                // counted and logged.
                if (prefabs._PrefabLookupMap.TryGetFixedName(data.PrefabGUID, out var fixedName))
                    name = fixedName.ToString();

                var icon = data.Icon;

                if (shallLog)
                    Log.LogInfo($"Power wheel entry: '{name}' ({data.PrefabGUID.GuidHash}) icon={(icon != null ? icon.name : "none")}");

                // The first match is kept, but the loop goes on so every entry is counted and
                // logged. The name comparison ignores case.
                if (found == null && icon != null && name.IndexOf(WheelNamePart, StringComparison.OrdinalIgnoreCase) >= 0)
                    found = icon;
            }
            return found;
        }

        /// <summary>
        /// Runtime-built fallback marker: a white disc with a soft edge, tinted by Place.
        /// Texture and sprite are flagged DontUnloadUnusedAsset and are recreated if
        /// either has been destroyed.
        /// </summary>
        private static Sprite Fallback()
        {
            // Both objects are checked because either one can be destroyed on its own, and Unity's
            // null check then fails, which forces a rebuild.
            if (_fallbackSprite != null && _fallbackTexture != null) return _fallbackSprite;

            const int size = 32;
            var pixels = new Color32[size * size];
            // The centre is 15.5. d is the normalised distance from it, 1.0 at the middle of each
            // edge. Alpha is 1 up to d = 0.7 and fades smoothly to 0 at d = 1; the corners beyond
            // that are transparent. Example: d = 0.85 gives InverseLerp 0.5, which SmoothStep
            // keeps at 0.5, so alpha is 0.5.
            float c = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, d));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }

            // No mipmaps are built, and Clamp keeps bilinear filtering from blending opposite
            // edges into each other.
            _fallbackTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "ConVicted_SubdueMarker",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            _fallbackTexture.SetPixels32(pixels);
            // Apply uploads the pixels written by SetPixels32; before it runs, the texture would
            // not show them.
            _fallbackTexture.Apply();
            // Keeps Resources.UnloadUnusedAssets from collecting the texture while only a static
            // field refers to it.
            _fallbackTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            _fallbackSprite = Sprite.Create(_fallbackTexture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            _fallbackSprite.name = "ConVicted_SubdueMarker";
            _fallbackSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _fallbackSprite;
        }
    }
}
