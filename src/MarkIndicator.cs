/*
 * Draws a coloured mark icon next to the health bar of each HUD entry whose target is marked and
 * was rendered this frame, hiding it otherwise. Update walks the game's HUD instance list
 * alongside its entry data array by index. It creates one inactive Image child per instance on
 * first need and caches it by instance pointer, pruning destroyed ones every 600 frames. One
 * sprite and tint are resolved per Update through GetSprite and FromVariant: a found game sprite,
 * recoloured by a GPU readback or else tinted, then the Chaos Barrier variant, then a generated
 * shield. Teardown destroys all cached icon objects but keeps the variant and shield sprites for
 * reuse.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace ConVicted
{
	// Shows a small icon beside the health bar of every HUD entry whose target carries a
	// mark. The icon is a recoloured game sprite: the Chaos Barrier icon for immortal marks
	// and the Frost Barrier icon for minions-only marks. A generated plain shield is the
	// last fallback.
	//
	// Only entries whose target is being rendered this frame are considered.
	//
	// Lookups are try/catch-guarded and logged once through HudBloodHunger.
	internal static class MarkIndicator
	{
		// Ability group whose icon is used for immortal marks (Chaos Barrier).
		private const int ChaosBarrierAbilityGroup = -1016145613;

		// Exact sprite name the Frost Barrier search prefers. Any other sprite whose name
		// contains "Barrier", "Frost" and "Icon" is taken as a fallback.
		private const string FrostBarrierSpriteName = "Stunlock_Icon_Ability_Spell_Frost_FrostBarrier";

		// How often the searches run while the game's sprites have not been found yet. A
		// miss is re-tried at most once per interval.
		private const int SearchIntervalFrames = 300;

		// Used when the configured icon colour cannot be parsed.
		private const string DefaultColor = "#00FF1A";

		// Live icons, keyed by CharacterHUDEntry instance pointer.
		private static readonly Dictionary<IntPtr, Icon> Icons = new Dictionary<IntPtr, Icon>();

		// One variant per mark type, each with its own source sprite and recoloured copy.
		private static readonly Variant Immortal = new Variant { Label = "immortal mark (Chaos Barrier)" };
		private static readonly Variant MinionsOnly = new Variant { Label = "minions-only mark (Frost Barrier)" };

		/// <summary>
		/// Starts at 0, so the first Update runs a prune pass; each pass schedules the next one 600
		/// frames later, for example frame 1000 sets 1600.
		/// </summary>
		private static int _nextPruneFrame;
		// Shared square fallback, used only if the game's sprite lookup fails.
		private static Texture2D _shieldTexture;
		/// <summary>
		/// Built lazily by Shield, and rebuilt only when it or its texture is gone.
		/// </summary>
		private static Sprite _shieldSprite;

		private static ManualLogSource Log => ConVictedPlugin.Log;

		/// <summary>
		/// Only the per-entry icon objects are destroyed; the recoloured variant sprites and the
		/// shield stay cached, so icons created after a later Update reuse them.
		/// </summary>
		internal static void Teardown()
		{
			foreach (Icon icon in Icons.Values)
			{
				if (icon.Root != null)
				{
					UnityEngine.Object.Destroy(icon.Root);
				}
			}

			Icons.Clear();
		}

		// Called for every HUD update. Shows the mark icon where the feature is on and a mark
		// is present; hides it in every other case. Icons whose objects were destroyed are
		// pruned every 600 frames.
		internal static void Update(SetCharacterHUDSystem sys)
		{
			// Until the HUD system has its instance list and entry system, nothing is shown or
			// hidden.
			Il2CppSystem.Collections.Generic.List<CharacterHUDEntry> instances = sys._Instances;
			if (instances == null)
			{
				return;
			}
			GetCharacterHUDSystem entrySystem = sys._CharacterHUDSystem;
			if (entrySystem == null)
			{
				return;
			}
			bool wantIcons = ConVictedConfig.Enabled.Value && ConVictedConfig.EnableManualTargetMark.Value;
			// With the feature off but icons still cached, the loop still runs with wantIcons
			// false, so every existing icon is hidden rather than left showing.
			if (!wantIcons && Icons.Count == 0)
			{
				return;
			}
			// Entry data is matched to instances by list index, so index i in both must describe
			// the same HUD entry.
			NativeArray<CharacterHUDEntry.Data> entries = entrySystem.Entries;
			int frame = Time.frameCount;
			int count = instances.Count;
			// Resolved lazily on the first marked entry and shared by every later entry this call,
			// so the search throttle and recolour run at most once per Update.
			Sprite sprite = null;
			Color tint = Color.white;
			for (var i = 0; i < count; i++)
			{
				CharacterHUDEntry entry = instances[i];
				if (entry == null)
				{
					continue;
				}

				var marked = false;
				// Legacy unit HUDs and instances with no matching data slot are treated as
				// unmarked, which hides any icon they have.
				if (wantIcons && i < entries.Length
					&& entry.EntryType != CharacterHUDEntryType.LegacyUnitHUD)
				{
					CharacterHUDEntry.Data data = entries[i];
					// Only what is being rendered this frame.
					marked = data.LastFrame == frame && TargetMarks.IsMarked(data.Entity);
				}

				// The key is the native object pointer, so a cached icon stays tied to the same
				// HUD instance across frames.
				Icons.TryGetValue(entry.Pointer, out Icon icon);
				if (icon != null && icon.Root == null)
				{
					// The icon's object was destroyed; never trust a cached reference.
					Icons.Remove(entry.Pointer);
					icon = null;
				}
				if (!marked)
				{
					// Unmarked icons are only deactivated, not destroyed, so the same object is
					// reused when the mark comes back.
					if (icon != null && icon.Root.activeSelf)
					{
						icon.Root.SetActive(false);
					}
					continue;
				}
				if (icon == null)
				{
					// A null result leaves nothing cached, so creation is retried on the next
					// Update.
					icon = Create(entry);
					if (icon == null)
					{
						continue;
					}
					Icons[entry.Pointer] = icon;
				}
				if (sprite == null)
				{
					sprite = GetSprite(sys.World, frame, ClientLink.MarksAreImmortal(sys.World), out tint);
					if (sprite == null)
					{
						continue;
					}
				}
				if (icon.Image.sprite != sprite)
				{
					icon.Image.sprite = sprite;
				}
				// Set on every pass because the tint is white for a recoloured copy but the
				// configured colour when the game sprite or shield is tinted instead.
				icon.Image.color = tint;
				// Repositioned every pass so the icon follows bar layout changes and live edits to
				// size and offsets.
				Place(icon);
				if (!icon.Root.activeSelf)
				{
					icon.Root.SetActive(true);
				}
			}

			// This pass catches destroyed icons whose entries were not visited above, for example
			// after an instance leaves the list; keys are gathered first and removed after the
			// enumeration.
			if (frame < _nextPruneFrame)
			{
				return;
			}
			_nextPruneFrame = frame + 600;
			List<IntPtr> stale = null;
			foreach (KeyValuePair<IntPtr, Icon> kv in Icons)
			{
				if (kv.Value.Root != null)
				{
					continue;
				}
				stale ??= new List<IntPtr>();
				stale.Add(kv.Key);
			}
			if (stale != null)
			{
				foreach (IntPtr key in stale)
				{
					Icons.Remove(key);
				}
			}
		}

		// One small icon child on the same Canvas as the bar, clear of raycasts.
		private static Icon Create(CharacterHUDEntry inst)
		{
			// The parent must be a RectTransform; the canvas group's transform is preferred when
			// present.
			Transform parentTransform = inst.RootCanvasGroup != null
				? inst.RootCanvasGroup.transform
				: inst.transform;
			var parent = parentTransform.TryCast<RectTransform>();
			if (parent == null)
			{
				return null;
			}
			// May stay null when the entry has no health image; Place then uses a fixed fallback
			// position.
			RectTransform hpRect = null;
			CharacterHUD_HealthComponent health = inst.Health;
			if (health != null && health.Image != null)
			{
				hpRect = health.Image.rectTransform;
			}

			var go = new GameObject("ConVicted_MarkIcon");
			RectTransform rect = go.AddComponent<RectTransform>();
			go.transform.SetParent(parent, false);
			var img = go.AddComponent<Image>();
			img.raycastTarget = false;
			img.preserveAspect = true;
			rect.anchorMin = new Vector2(0.5f, 0.5f);
			rect.anchorMax = new Vector2(0.5f, 0.5f);
			// A right-centre pivot makes the anchored position the icon's right edge, so it sits
			// left of the point Place computes.
			rect.pivot = new Vector2(1f, 0.5f);
			// Created inactive; Update activates it only after a sprite and colour are set.
			go.SetActive(false);

			return new Icon { Root = go, Rect = rect, Image = img, Parent = parent, Bar = hpRect };
		}

		private static void Place(Icon icon)
		{
			// Fallback position relative to the parent's centre anchor when there is no bar to
			// measure.
			var pos = new Vector2(-50f, 15f);
			if (icon.Bar != null)
			{
				Rect r = icon.Bar.rect;
				// The bar's left-edge midpoint goes to world space and then into the parent's
				// local space, so it works whatever the two transforms' scales are.
				Vector3 w = icon.Bar.TransformPoint(new Vector3(r.xMin, r.center.y, 0f));
				Vector3 local = icon.Parent.InverseTransformPoint(w);
				pos = new Vector2(local.x, local.y);
			}
			float size = ConVictedConfig.MarkIconSize.Value;
			icon.Rect.sizeDelta = new Vector2(size, size);
			// OffsetX is subtracted and OffsetY added: with the bar edge at (-60, 10), OffsetX 4
			// and OffsetY 2 give (-64, 12).
			icon.Rect.anchoredPosition = new Vector2(
				pos.x - ConVictedConfig.MarkIconOffsetX.Value,
				pos.y + ConVictedConfig.MarkIconOffsetY.Value);
		}

		// The game's mark sprite recoloured to the configured icon colour (or the default
		// colour when the setting does not parse). When a minions-only mark's sprite is not
		// found, the immortal variant's sprite is the fallback; the shield comes last.
		private static Sprite GetSprite(World world, int frame, bool immortal, out Color tint)
		{
			// The raw setting string is passed on so FromVariant can detect a change by string
			// comparison, even when the string fails to parse and the default colour is used.
			string hex = ConVictedConfig.MarkIconColor.Value;
			if (!TryParseHex(hex, out Color color))
			{
				TryParseHex(DefaultColor, out color);
			}
			Variant primary = immortal ? Immortal : MinionsOnly;
			Sprite sprite = FromVariant(world, frame, primary, hex, color, out tint);
			if (sprite != null)
			{
				return sprite;
			}
			if (!immortal)
			{
				sprite = FromVariant(world, frame, Immortal, hex, color, out tint);
				if (sprite != null)
				{
					return sprite;
				}
			}
			// The shield's pixels are white and grey, so tinting gives the configured colour with
			// a darker rim.
			tint = color;
			return Shield();
		}

		// Finds, tints and caches one variant's game sprite. The find re-runs every interval
		// while it has not been found yet and is kept once found; the recolour re-runs when
		// the colour setting changes.
		private static Sprite FromVariant(
			World world, int frame, Variant v, string hex, Color color, out Color tint)
		{
			// White by default because a recoloured copy already carries the colour.
			tint = Color.white;
			// The throttle is set before the try, so a throw counts as a miss: a first search at
			// frame 100 sets 400, and misses repeat at 400, 700 and so on. A found source is never
			// searched again.
			if (v.Source == null && frame >= v.NextSearchFrame)
			{
				v.NextSearchFrame = frame + SearchIntervalFrames;
				try
				{
					v.Source = v == Immortal
						? FindChaosBarrier(world)
						: FindFrostBarrier();
					if (v.Source != null)
					{
						Log.LogInfo(
							$"Mark indicator, {v.Label}: uses the game's icon '{v.Source.name}'.");
					}
					else if (!v.NotFoundLogged)
					{
						v.NotFoundLogged = true;
						Log.LogInfo(
							$"Mark indicator, {v.Label}: the game's icon was not found"
							+ (v == MinionsOnly
								? "; the Chaos Barrier icon is used for both kinds of mark."
								: "; a plain shield is used instead."));
					}
				}
				catch (Exception e)
				{
					HudBloodHunger.LogExceptionOnce(
						"MarkIndicator.Find." + v.Label, e);
				}
			}

			if (v.Source == null)
			{
				return null;
			}

			// Rebuilds when no copy exists or the setting string differs from the one last used.
			// After one failure the variant is never recoloured again, even if the colour changes.
			if (!v.RecolorFailed
				&& (
					(v.Sprite == null || v.Texture == null)
					|| v.Hex != hex))
			{
				try
				{
					Recolor(v, color);
					v.Hex = hex;
				}
				catch (Exception e)
				{
					// Recolouring needs a readable copy of the sprite; when it is refused,
					// the game's own sprite is tinted instead rather than trying again
					// every frame.
					v.RecolorFailed = true;
					HudBloodHunger.LogExceptionOnce(
						"MarkIndicator.Recolor." + v.Label, e);
					Log.LogWarning(
						$"Mark indicator, {v.Label}: the icon could not be recoloured; the "
						+ "game's icon is tinted instead, which looks darker.");
				}
			}
			if (!v.RecolorFailed && v.Sprite != null)
			{
				return v.Sprite;
			}

			// The game's own sprite, tinted with the configured colour.
			tint = color;
			return v.Source;
		}

		// The icon of the Chaos Barrier ability group, read from the game's managed data
		// registry.
		private static Sprite FindChaosBarrier(World world)
		{
			// A missing world, system or registry yields null, which FromVariant treats as a miss
			// and retries after the interval.
			if (world == null)
			{
				return null;
			}
			var registry = world.GetExistingSystemManaged<GameDataSystem>()?.ManagedDataRegistry;
			if (registry == null)
			{
				return null;
			}
			ManagedAbilityGroupData group = registry.GetOrDefault<ManagedAbilityGroupData>(
				new PrefabGUID(ChaosBarrierAbilityGroup), null);
			return group != null ? group.Icon : null;
		}

		// Searches all loaded sprites for the Frost Barrier icon. The exact name wins at
		// once; otherwise the first sprite whose name contains "Barrier", "Frost" and "Icon"
		// is used. With diagnostics on, up to 40 barrier sprite names are logged.
		private static Sprite FindFrostBarrier()
		{
			// Sprites are visited in array order, so which partial match becomes the candidate
			// depends on that order.
			Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Sprite> all =
				Resources.FindObjectsOfTypeAll<Sprite>();
			Sprite candidate = null;
			var barrierLogged = 0;
			var diag = ConVictedConfig.LogDiagnostics.Value;
			for (var i = 0; i < all.Length; i++)
			{
				Sprite sprite = all[i];
				if (sprite == null)
				{
					continue;
				}
				string name = sprite.name;
				// The 'Barrier' filter is case-insensitive, but the exact-name test below is a
				// case-sensitive ordinal comparison.
				if (string.IsNullOrEmpty(name) ||
					name.IndexOf("Barrier", StringComparison.OrdinalIgnoreCase) < 0)
				{
					continue;
				}
				if (name == FrostBarrierSpriteName)
				{
					// An exact match ends the scan at once, so the diagnostic log covers only
					// barrier sprites seen before it, and never the match itself.
					return sprite;
				}
				if (diag && barrierLogged < 40)
				{
					barrierLogged++;
					Log.LogInfo(
						$"Sprite with 'Barrier' in its name: '{name}'");
				}
				if (candidate == null
					&& name.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0
					&& name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					candidate = sprite;
				}
			}
			return candidate;
		}

		// Reads a copy of the sprite through the GPU and re-tints it. Sprites in a built game
		// are not CPU-readable, but they are always drawable, so the sprite's own packed rect
		// is blitted into a temporary render texture and read back (only when the colour
		// changes, never per frame).
		private static void Recolor(Variant v, Color target)
		{
			Sprite src = v.Source;
			Texture2D texture = src.texture;
			Rect rect = src.textureRect;
			// Rounded and clamped to at least 1, so a zero-sized rect still gets a 1x1 copy.
			var w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
			var h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
			RenderTexture tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
			RenderTexture previous = RenderTexture.active;
			Texture2D copy;
			try
			{
				// Scale and offset are in UV units: a 128x128 rect at (256, 512) in a 1024x1024
				// atlas gives scale (0.125, 0.125) and offset (0.25, 0.5).
				var scale = new Vector2(rect.width / texture.width, rect.height / texture.height);
				var offset = new Vector2(rect.x / texture.width, rect.y / texture.height);
				Graphics.Blit(texture, tmp, scale, offset);
				RenderTexture.active = tmp;
				copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
				// ReadPixels reads from the active render texture, so tmp must be active here; the
				// finally block restores the previous target and releases tmp even on a throw.
				copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
			}
			finally
			{
				RenderTexture.active = previous;
				RenderTexture.ReleaseTemporary(tmp);
			}

			// Each visible pixel takes the target's hue; its own saturation and brightness
			// are scaled by the target's.
			Color.RGBToHSV(target, out var hue, out var saturation, out var value);
			Il2CppStructArray<Color32> pixels = copy.GetPixels32();
			for (var i = 0; i < pixels.Length; i++)
			{
				Color32 c = pixels[i];
				// Fully transparent pixels are left untouched, and every pixel keeps its own
				// alpha.
				if (c.a == 0)
				{
					continue;
				}
				Color.RGBToHSV(new Color(c.r / 255f, c.g / 255f, c.b / 255f, 1f), out _, out var s, out var brightness);
				Color recoloured = Color.HSVToRGB(hue, s * saturation, brightness * value);
				pixels[i] = new Color32(
					(byte)Mathf.RoundToInt(recoloured.r * 255f),
					(byte)Mathf.RoundToInt(recoloured.g * 255f),
					(byte)Mathf.RoundToInt(recoloured.b * 255f),
					c.a);
			}
			copy.SetPixels32(pixels);
			copy.Apply();
			copy.name = "ConVicted_MarkIcon";
			copy.wrapMode = TextureWrapMode.Clamp;
			copy.filterMode = FilterMode.Bilinear;
			// This flag keeps the copy from being freed when unused assets are unloaded; the
			// sprite gets the same flag.
			copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
			Sprite recoloredSprite = Sprite.Create(copy, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
			recoloredSprite.name = "ConVicted_MarkIcon";
			recoloredSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;

			// The old copy is destroyed only after the new one is built, so a throw above leaves
			// the previous sprite in use.
			if (v.Sprite != null)
			{
				UnityEngine.Object.Destroy(v.Sprite);
			}
			if (v.Texture != null)
			{
				UnityEngine.Object.Destroy(v.Texture);
			}
			v.Texture = copy;
			v.Sprite = recoloredSprite;
			if (ConVictedConfig.LogDiagnostics.Value)
			{
				Log.LogInfo(
					$"Mark indicator, {v.Label}: recoloured from '{src.name}' ({w}x{h}).");
			}
		}

		private static Sprite Shield()
		{
			if (_shieldSprite != null && _shieldTexture != null)
			{
				return _shieldSprite;
			}
			const int shieldSize = 48;
			var pixels = new Color32[shieldSize * shieldSize];
			for (var y = 0; y < shieldSize; y++)
			{
				// The row fraction runs from the bottom, since texture row 0 is the bottom. The
				// half width grows as a square root up to mid-height and stays at 0.42 above,
				// giving a point at the bottom; at the first row it is about 0.06.
				float v = (y + .5f) / shieldSize;
				float halfWidth = v < .5f
					? (.42f * Mathf.Sqrt(v / .5f))
					: .42f;
				// The top rows above 95 percent are fully transparent.
				if (v > .95f)
				{
					halfWidth = 0;
				}
				for (var x = 0; x < shieldSize; x++)
				{
					float nx = Mathf.Abs((x + .5f) / shieldSize - .5f);
					float distance = halfWidth - nx;
					// Alpha ramps over about one pixel per side: a pixel with distance 1/48 inside
					// the edge gets alpha 0.5, and column 0 (nx about 0.49) lies outside and gets
					// 0.
					float alpha = Mathf.Clamp01(distance * shieldSize * .5f);
					// Pixels near the sides or in the bottom and top bands are grey 150 instead of
					// white, so the tinted shield shows a darker outline.
					var rim = distance < .06f || v < .08f || v > .88f;
					byte value = rim ? (byte)150 : (byte)255;
					pixels[y * shieldSize + x] = new Color32(value, value, value,
						(byte)Mathf.RoundToInt(alpha * 255f));
				}
			}
			_shieldTexture = new Texture2D(shieldSize, shieldSize, TextureFormat.RGBA32, false);
			_shieldTexture.name = "ConVicted_Mark";
			_shieldTexture.wrapMode = TextureWrapMode.Clamp;
			_shieldTexture.filterMode = FilterMode.Bilinear;
			_shieldTexture.SetPixels32(new Il2CppStructArray<Color32>(pixels));
			_shieldTexture.Apply();
			_shieldTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
			_shieldSprite = Sprite.Create(_shieldTexture,
				new Rect(0, 0, shieldSize, shieldSize), new Vector2(0.5f, 0.5f));
			_shieldSprite.name = "ConVicted_Mark";
			_shieldSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return _shieldSprite;
		}

		private static bool TryParseHex(string hex, out Color color)
		{
			color = Color.white;
			if (string.IsNullOrWhiteSpace(hex))
			{
				return false;
			}
			// Leading '#' characters are optional. Eight-digit values are accepted, but their last
			// two digits are ignored and alpha is always 1.
			var value = hex.Trim().TrimStart('#');
			if (value.Length != 6 && value.Length != 8)
			{
				return false;
			}
			try
			{
				// "#00FF1A" parses to (0, 1, 0.102); a non-hex digit throws FormatException, which
				// returns false.
				var r = Convert.ToByte(value.Substring(0, 2), 16);
				var g = Convert.ToByte(value.Substring(2, 2), 16);
				var b = Convert.ToByte(value.Substring(4, 2), 16);
				color = new Color(r / 255f, g / 255f, b / 255f, 1f);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}

		private sealed class Icon
		{
			/// <summary>
			/// Update and the prune pass test Root against null to detect an icon whose object was
			/// destroyed.
			/// </summary>
			public GameObject Root;
			public RectTransform Rect;
			public Image Image;
			/// <summary>
			/// The space Place converts the bar position into; Bar is null when the entry had no
			/// health image.
			/// </summary>
			public RectTransform Parent;
			public RectTransform Bar;
		}

		// One mark type's icon resources: the game's sprite found once (NextSearchFrame
		// throttle), and the last recoloured copy, rebuilt when it is missing or the
		// colour setting changes.
		private sealed class Variant
		{
			public string Label;
			public Sprite Source;
			public int NextSearchFrame;
			public bool NotFoundLogged;
			public bool RecolorFailed;
			public Texture2D Texture;
			public Sprite Sprite;
			/// <summary>
			/// The raw setting string of the last successful recolour, null until then; a mismatch
			/// triggers a rebuild.
			/// </summary>
			public string Hex;
		}
	}
}
