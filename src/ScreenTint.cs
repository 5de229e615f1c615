/*
 * Tick looks for the hunger volume profile at most once every 30 frames until one is found, and
 * captures the authored values of its components at that moment. After that, it applies the
 * configured strength only when it differs from the last applied one. Apply scales each captured
 * parameter from neutral toward the authored value, and Restore writes full strength back only
 * once something has been applied.
 */
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ConVicted
{
    /// <summary>
    /// Scales the game's own "BloodHunger Settings" volume profile between neutral and
    /// its authored values: ColorAdjustments, ChromaticAberration and
    /// ShadowsMidtonesHighlights are interpolated by the configured intensity. With the
    /// mod disabled, or on Restore, the authored values are put back.
    /// </summary>
    internal static class ScreenTint
    {
        /// <summary>
        /// -1 means nothing has been applied yet. Any desired value in 0..1 differs from it by more
        /// than the tolerance, so the first Tick always applies, and Restore checks this value too.
        /// </summary>
        private static float _applied = -1f;
        private const string ProfileName = "BloodHunger Settings";
        private const int SearchIntervalFrames = 30;

        private static VolumeProfile _profile;
        private static int _nextSearchFrame;
        private static ColorAdjustments _color;
        /// <summary>
        /// These hold the authored values captured in Find. Every Apply scales from these and never
        /// from the live values it has already overwritten.
        /// </summary>
        private static float _postExposure, _contrast, _hueShift, _saturation;
        private static Color _colorFilter;
        private static ChromaticAberration _chromatic;
        private static float _chromaticIntensity;
        private static ShadowsMidtonesHighlights _tones;
        private static Vector4 _shadows, _midtones, _highlights;

        /// <summary>
        /// Used as the strength-0 end of the shadows, midtones and highlights interpolation.
        /// </summary>
        private static readonly Vector4 NeutralTone = new Vector4(1f, 1f, 1f, 0f);

        private static BepInEx.Logging.ManualLogSource Log => ConVictedPlugin.Log;

        internal static void Tick()
        {
            // A profile destroyed by Unity also tests null here, which starts the search again.
            if (_profile == null)
            {
                // Re-search every SearchIntervalFrames frames until the profile is found.
                int frame = Time.frameCount;
                if (frame < _nextSearchFrame) return;
                _nextSearchFrame = frame + SearchIntervalFrames;
                if (!Find()) return;
            }

            // 40 in the config gives 0.4, and 250 is clamped to 1. When the mod is disabled, 1
            // puts the authored look back.
            float desired = ConVictedConfig.Enabled.Value
                ? Mathf.Clamp01(ConVictedConfig.ScreenTintIntensity.Value / 100f)
                : 1f;
            // Changes smaller than 0.05 percentage points are ignored, so nothing is rewritten
            // every frame.
            if (Mathf.Abs(desired - _applied) < 0.0005f) return;
            Apply(desired);
        }

        internal static void Restore()
        {
            if (_profile != null && _applied >= 0f) Apply(1f);
        }

        private static bool Find()
        {
            // Everything is cleared first so component references and the applied strength from an
            // earlier profile never carry over.
            _profile = null; _color = null; _chromatic = null; _tones = null; _applied = -1f;
            // The profile is the first loaded asset, active or not, whose name starts with the
            // profile name, compared by ordinal rules; names with extra text after it still match.
            VolumeProfile candidate = Resources.FindObjectsOfTypeAll<VolumeProfile>()
                .FirstOrDefault(candidateProfile => candidateProfile != null &&
                                                 candidateProfile.name != null &&
                                                 candidateProfile.name.StartsWith(ProfileName, System.StringComparison.Ordinal));
            if (candidate == null) return false;

            var components = candidate.components;
            // The list holds base components, so each is tried against the three types in turn,
            // and continue stops checking once one matches.
            for (int j = 0; j < components.Count; j++)
            {
                var comp = components[j];
                if (comp == null) continue;

                var color = comp.TryCast<ColorAdjustments>();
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

                var chromatic = comp.TryCast<ChromaticAberration>();
                if (chromatic != null)
                {
                    _chromatic = chromatic;
                    _chromaticIntensity = chromatic.intensity.value;
                    continue;
                }

                var tones = comp.TryCast<ShadowsMidtonesHighlights>();
                if (tones != null)
                {
                    _tones = tones;
                    _shadows = tones.shadows.value;
                    _midtones = tones.midtones.value;
                    _highlights = tones.highlights.value;
                }
            }

            // The profile is stored even if none of the three components were present; Apply then
            // only records the strength.
            _profile = candidate;
            if (ConVictedConfig.LogDiagnostics.Value)
                Log.LogInfo($"Blood Hunger tint profile found: '{candidate.name}' " +
                            $"(ColorAdjustments={_color != null}, ChromaticAberration={_chromatic != null}, " +
                            $"ShadowsMidtonesHighlights={_tones != null}).");
            return true;
        }

        /// <summary>
        /// Example: an authored saturation of -50 at strength 0.4 becomes -20, and the colour
        /// filter and tones are blended 40 % of the way from neutral toward their authored values.
        /// </summary>
        private static void Apply(float strength)
        {
            if (_color != null)
            {
                // Scaled from neutral (strength 0) to the profile's own values (strength 1).
                _color.postExposure.value = _postExposure * strength;
                _color.contrast.value = _contrast * strength;
                _color.hueShift.value = _hueShift * strength;
                _color.saturation.value = _saturation * strength;
                _color.colorFilter.value = Color.Lerp(Color.white, _colorFilter, strength);
            }

            if (_chromatic != null)
                _chromatic.intensity.value = _chromaticIntensity * strength;

            if (_tones != null)
            {
                _tones.shadows.value = Vector4.Lerp(NeutralTone, _shadows, strength);
                _tones.midtones.value = Vector4.Lerp(NeutralTone, _midtones, strength);
                _tones.highlights.value = Vector4.Lerp(NeutralTone, _highlights, strength);
            }

            _applied = strength;
            if (ConVictedConfig.LogDiagnostics.Value)
                Log.LogInfo($"Blood Hunger tint set to {Mathf.RoundToInt(strength * 100f)} %.");
        }
    }
}
