using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ConVicted
{
    // Scales the screen effect of the game's "BloodHunger Settings" post-processing profile. The values the game
    // put into its ColorAdjustments, ChromaticAberration and ShadowsMidtonesHighlights components are cached when
    // the profile is found; a strength of 1 is the game's own look, 0 is neutral.
    internal static class ScreenTint
    {
        /// <summary>
        /// Matched with StartsWith, so a profile whose name carries a suffix after this text is
        /// found too. The first match in the search wins.
        /// </summary>
        private const string ProfileName = "BloodHunger Settings";
        private const int SearchIntervalFrames = 30;
        private static readonly Vector4 NeutralTone = new Vector4(1f, 1f, 1f, 0f);

        private static VolumeProfile _profile;
        private static int _nextSearchFrame;

        // Each component with the values the game assigned to it; -1 in _applied means "nothing applied yet".
        private static ColorAdjustments _color;
        private static float _postExposure, _contrast, _hueShift, _saturation;
        private static Color _colorFilter;
        private static ChromaticAberration _chromatic;
        private static float _chromaticIntensity;
        private static ShadowsMidtonesHighlights _tones;
        private static Vector4 _shadows, _midtones, _highlights;
        private static float _applied = -1f;

        private static ManualLogSource Log { get => ConVictedPlugin.Log; }

        // Looks for the profile every SearchIntervalFrames frames until it is found, then re-applies the values
        // only when the computed strength differs from the last applied one.
        internal static void Tick()
        {
            if (_profile == null)
            {
                int frame = Time.frameCount;
                // The search is throttled because FindObjectsOfTypeAll goes through every loaded
                // object of the type. Once a profile is found, the search stops.
                if (frame < _nextSearchFrame) return;
                _nextSearchFrame = frame + SearchIntervalFrames;
                if (!Find()) return;
            }

            // For example, an intensity of 40 gives 0.4, 150 is clamped to 1 and -20 to 0.
            float strength = ConVictedConfig.Enabled.Value
                ? Mathf.Clamp01(ConVictedConfig.ScreenTintIntensity.Value / 100f)
                : 1f; // disabled: the game's own look
            // Config steps of 1 % change the strength by 0.01, well above this tolerance. Since
            // _applied starts at -1, the first tick after a find always applies.
            if (Mathf.Abs(strength - _applied) < 0.0005f) return;
            Apply(strength);
        }

        // Puts back the values the game assigned, if anything has been applied.
        internal static void Restore()
        {
            // Apply(1f) writes the cached game values back. It is skipped before the first Apply,
            // so nothing is written over values this class never changed.
            if (_profile != null && _applied >= 0f) Apply(1f);
        }

        private static bool Find()
        {
            // The cache is cleared before searching, so a failed search leaves no component from
            // an earlier profile. -1 forces the next Tick to apply.
            _profile = null;
            _color = null;
            _chromatic = null;
            _tones = null;
            _applied = -1f;
            Il2CppArrayBase<VolumeProfile> profiles = Resources.FindObjectsOfTypeAll<VolumeProfile>();
            VolumeProfile found = null;
            for (int i = 0; i < profiles.Length; i++)
            {
                VolumeProfile candidate = profiles[i];
                if (candidate != null && candidate.name != null && candidate.name.StartsWith(ProfileName, System.StringComparison.Ordinal))
                {
                    found = candidate;
                    break;
                }
            }
            if (found == null) return false;

            List<VolumeComponent> components = found.components;
            for (int i = 0; i < components.Count; i++)
            {
                VolumeComponent component = components[i];
                if (component == null) continue;

                ColorAdjustments color = component.TryCast<ColorAdjustments>();
                if (color != null)
                {
                    _color = color;
                    _postExposure = color.postExposure.value;
                    _contrast = color.contrast.value;
                    _hueShift = color.hueShift.value;
                    _saturation = color.saturation.value;
                    _colorFilter = color.colorFilter.value;
                    continue;
                }
                ChromaticAberration chromatic = component.TryCast<ChromaticAberration>();
                if (chromatic != null)
                {
                    _chromatic = chromatic;
                    _chromaticIntensity = chromatic.intensity.value;
                    continue;
                }
                ShadowsMidtonesHighlights tones = component.TryCast<ShadowsMidtonesHighlights>();
                if (tones != null)
                {
                    _tones = tones;
                    _shadows = tones.shadows.value;
                    _midtones = tones.midtones.value;
                    _highlights = tones.highlights.value;
                }
            }
            // Assigned only after every value is cached. A null _profile therefore means the
            // search goes on.
            _profile = found;
            if (ConVictedConfig.LogDiagnostics.Value)
                Log.LogInfo($"Blood Hunger tint profile found: '{found.name}' (ColorAdjustments={_color != null}, ChromaticAberration={_chromatic != null}, ShadowsMidtonesHighlights={_tones != null}).");
            return true;
        }

        // Sets every cached parameter between neutral and the game's value at the given strength.
        private static void Apply(float strength)
        {
            if (_color != null)
            {
                // These parameters are neutral at 0, so plain scaling is enough. A saturation of
                // -60 at strength 0.5 becomes -30.
                _color.postExposure.value = _postExposure * strength;
                _color.contrast.value = _contrast * strength;
                _color.hueShift.value = _hueShift * strength;
                _color.saturation.value = _saturation * strength;
                // White multiplies by 1 and so gives no tint. A filter of (1, 0.5, 0.5) at 0.5
                // becomes (1, 0.75, 0.75).
                _color.colorFilter.value = Color.Lerp(Color.white, _colorFilter, strength);
            }
            if (_chromatic != null) _chromatic.intensity.value = _chromaticIntensity * strength;
            if (_tones != null)
            {
                // NeutralTone (1, 1, 1, 0) is the no-change value of these controls. Strength 0
                // gives it and 1 gives the game's value.
                _tones.shadows.value = Vector4.Lerp(NeutralTone, _shadows, strength);
                _tones.midtones.value = Vector4.Lerp(NeutralTone, _midtones, strength);
                _tones.highlights.value = Vector4.Lerp(NeutralTone, _highlights, strength);
            }
            _applied = strength;
            if (ConVictedConfig.LogDiagnostics.Value) Log.LogInfo($"Blood Hunger tint set to {Mathf.RoundToInt(strength * 100f)} %.");
        }
    }
}
