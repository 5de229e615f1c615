/*
 * Declares the mod's client settings on a BepInEx ConfigFile and keeps them in step with edits
 * made to that file while the game runs. Bind must run once with the plugin's ConfigFile before
 * any entry is read or PollLiveReload does anything. It creates each entry with its default,
 * description and allowed range, keeps the file, and records the file's current write time as the
 * baseline. PollLiveReload runs from the HUD update and limits itself to one check per half
 * second. It reloads only after the same newer write time has been seen on two polls in a row.
 * Reload updates the values of the existing entry objects, so code that reads these fields through
 * Value sees the new settings without binding again.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ConVicted
{
	// Config file: BepInEx/config/com.zenroVel.ConVicted.cfg
	//
	// With LiveReload on, changes to the file are picked up while the game runs.
	internal static class ConVictedConfig
	{
		/// <summary>
		/// These strings are the section headers written into the file and are part of each entry's
		/// key. Renaming one means values saved under the old header are no longer read, and the
		/// defaults apply instead.
		/// </summary>
		private const string SectionGeneral = "1. General";
		private const string SectionHud = "2. Blood Hunger HUD";
		private const string SectionTint = "3. Screen Tint";
		private const string SectionProtection = "4. Target Protection - shared";
		private const string SectionAuto = "5. Protection A - Autopilot by blood quality";
		private const string SectionDominate = "6. Protection B - Dominate Human reaction";
		private const string SectionMarks = "7. Protection C - Marked targets";
		private const string SectionDebug = "8. Debug";

		/// <summary>
		/// Null until Bind has run; PollLiveReload checks it so that calls made before binding do
		/// nothing.
		/// </summary>
		internal static ConfigFile File;
		internal static ConfigEntry<bool> Enabled;

		/// <summary>
		/// Read on every poll. If the user turns it off in the file, that edit is still reloaded
		/// because polling was on when it was saved. After that the poll stops, so turning it back
		/// on by editing the file is not noticed until the next start.
		/// </summary>
		internal static ConfigEntry<bool> LiveReload;

		// HUD
		internal static ConfigEntry<bool> KeepHealthBarsInBloodHunger;
		internal static ConfigEntry<bool> ShowBloodInfo;
		internal static ConfigEntry<float> BloodInfoOffsetX;
		internal static ConfigEntry<float> BloodInfoOffsetY;
		internal static ConfigEntry<float> BloodInfoScale;
		internal static ConfigEntry<bool> ShowSubdueIndicator;
		/// <summary>
		/// Int entries with an AcceptableValueRange are clamped by BepInEx when they are set,
		/// including on reload. For example, 150 written in the file becomes 100, and 0 becomes 1.
		/// </summary>
		internal static ConfigEntry<int> SubdueThresholdPercent;
		internal static ConfigEntry<float> SubdueIconSize;
		internal static ConfigEntry<float> SubdueIconOffsetX;
		internal static ConfigEntry<float> SubdueIconOffsetY;

		// Tint
		internal static ConfigEntry<int> ScreenTintIntensity;

		// Protection - shared by A and C
		// Three ways to protect a unit, each in its own section: A (autopilot by blood quality), B (Dominate Human reaction),
		// C (marked targets). Combinable.
		internal static ConfigEntry<int> ProtectedHealthPercent;
		/// <summary>
		/// Like the other protection switches, this is a client setting that the description says
		/// is forwarded to the server part. This file only stores it.
		/// </summary>
		internal static ConfigEntry<bool> EnableAutoBloodProtection;
		internal static ConfigEntry<int> AutoProtectMinBloodQuality;

		// B
		internal static ConfigEntry<bool> EnableDominateMinionReaction;
		/// <summary>
		/// Enum entries are written to the file as the member name, for example KillAllMinions. A
		/// name that does not parse is handled by BepInEx's enum conversion, not here.
		/// </summary>
		internal static ConfigEntry<DominateAction> DominateMinionAction;
		internal static ConfigEntry<DominateTrigger> DominateReactionTrigger;

		// C
		internal static ConfigEntry<bool> EnableManualTargetMark;
		/// <summary>
		/// Not a ConfigEntry. Hotkey.Bind receives the same file, section and key name as the
		/// entries around it and builds the key setting itself.
		/// </summary>
		internal static Hotkey MarkTargetKey;
		internal static Hotkey ClearAllMarksKey;
		internal static ConfigEntry<int> MaxMarkedTargets;
		internal static ConfigEntry<bool> MarkedTargetsImmortal;
		/// <summary>
		/// Kept as a plain string with no range or format check in this file; turning it into a
		/// colour happens where it is used.
		/// </summary>
		internal static ConfigEntry<string> MarkIconColor;
		internal static ConfigEntry<float> MarkIconSize;
		internal static ConfigEntry<float> MarkIconOffsetX;
		internal static ConfigEntry<float> MarkIconOffsetY;

		// Debug
		internal static ConfigEntry<bool> LogDiagnostics;

		// File changes: polled every half second from the HUD update (cheap); the actual re-read waits until
		// the file write time has been stable for one more poll, so an editor or a slow filesystem in the middle of writing
		// never parses a partial file. Missing file: nothing happens.
		private const float PollSeconds = 0.5f;
		/// <summary>
		/// Starts at 0, so the first poll after binding checks the file at once instead of waiting
		/// half a second.
		/// </summary>
		private static float _nextPoll;
		/// <summary>
		/// Compared with inequality, not "newer than". Restoring an older copy of the file, which
		/// has a different but earlier time, also counts as a change.
		/// </summary>
		private static DateTime _loadedWriteTime = DateTime.MinValue; // file time of the last bind pass
		/// <summary>
		/// After a reload this equals _loadedWriteTime, so any later time differs from both and
		/// starts a new two-poll wait.
		/// </summary>
		private static DateTime _pendingWriteTime = DateTime.MinValue; // first sighting of a newer file time
		/// <summary>
		/// Limits a file that keeps failing to parse to one warning until a reload succeeds again.
		/// </summary>
		private static bool _reloadErrorLogged;

		/// <summary>
		/// Entries are created in this order, and that order fixes their order inside each section
		/// of the written file. Repeated calls would bind the same keys again on the given file.
		/// </summary>
		internal static void Bind(ConfigFile cfg)
		{
			File = cfg;
			// A bool passed directly as a string description gets no acceptable-value list; any
			// value BepInEx can parse as a bool is accepted.
			Enabled = cfg.Bind(SectionGeneral, "Enabled", true,
				"Master switch. Off: the mod changes nothing and the game behaves like vanilla.");

			LiveReload = cfg.Bind(SectionGeneral, "LiveReload", true,
				"Re-reads this config file automatically within about a second after it was saved (e.g. by a mod manager or text editor), so changes show up in-game without a restart.");

			KeepHealthBarsInBloodHunger = cfg.Bind(SectionHud, "KeepHealthBarsInBloodHunger", true,
				"Vanilla replaces the health bars of enemies with their blood type icon while Blood Hunger is active. On: enemies keep their normal health bar (with level and cast bar) during Blood Hunger; the bar follows the same rules as outside Blood Hunger (for example, some enemies only show it once they are damaged). Off: vanilla behaviour.");

			ShowBloodInfo = cfg.Bind(SectionHud, "ShowBloodInfo", true,
				"Shows the blood type icon and the blood quality in percent above the health bar during Blood Hunger. Only used while KeepHealthBarsInBloodHunger is on. Off: health bars only, no blood information.");

			BloodInfoOffsetX = cfg.Bind(SectionHud, "BloodInfoOffsetX", 0f,
				new ConfigDescription("Horizontal position of the blood information relative to the enemy's health bar, in HUD pixels. 0 = centered, negative = further left, positive = further right. Example: 40 puts it to the right of the bar's center.",
					new AcceptableValueRange<float>(-200f, 200f)));

			BloodInfoOffsetY = cfg.Bind(SectionHud, "BloodInfoOffsetY", 11f,
				new ConfigDescription("Vertical position of the blood information relative to the enemy's health bar, in HUD pixels. Higher = further up. Example: 0 puts it on top of the health bar, 11 puts it just above the bar.",
					new AcceptableValueRange<float>(-200f, 200f)));

			BloodInfoScale = cfg.Bind(SectionHud, "BloodInfoScale", 1.1f,
				new ConfigDescription("Size of the blood information. 1.1 is close to the size of the vanilla blood icon; 0.55 = half of that, 2.2 = double.",
					new AcceptableValueRange<float>(0.3f, 3f)));

			ShowSubdueIndicator = cfg.Bind(SectionHud, "ShowSubdueIndicator", true,
				"Shows the Dominating Presence icon at the right end of an enemy's health bar as soon as the enemy can be subdued with Dominate Human, i.e. it is a charmable unit and its health is at or below SubdueThresholdPercent. Works with and without Blood Hunger. If the game's icon cannot be found, a plain violet dot is shown instead.");

			SubdueThresholdPercent = cfg.Bind(SectionHud, "SubdueThresholdPercent", 30,
				new ConfigDescription("Health in percent at or below which the subdue icon appears. 30 is the game's own limit for Dominate Human (and for Feed). Example: 30 = the icon appears when an enemy with 200 max health is at 60 or less.",
					new AcceptableValueRange<int>(1, 100)));

			SubdueIconSize = cfg.Bind(SectionHud, "SubdueIconSize", 30.5f,
				new ConfigDescription("Size of the subdue icon in HUD pixels. Example: 30.5 is easy to see next to the health bar; 15 = half of that, 61 = double.",
					new AcceptableValueRange<float>(6f, 80f)));

			SubdueIconOffsetX = cfg.Bind(SectionHud, "SubdueIconOffsetX", 4f,
				new ConfigDescription("Horizontal distance of the subdue icon from the right end of the health bar, in HUD pixels. 0 = touching the bar's end, positive = further right, negative = moved onto the bar.",
					new AcceptableValueRange<float>(-200f, 200f)));

			SubdueIconOffsetY = cfg.Bind(SectionHud, "SubdueIconOffsetY", 0f,
				new ConfigDescription("Vertical position of the subdue icon relative to the middle of the health bar, in HUD pixels. 0 = level with the bar, positive = higher.",
					new AcceptableValueRange<float>(-100f, 100f)));

			ScreenTintIntensity = cfg.Bind(SectionTint, "ScreenTintIntensity", 25,
				new ConfigDescription("Strength of the red screen tint (and the color fringes) of Blood Hunger. 100 = vanilla, 0 = no tint at all, 25 = a light tint. This changes only the full-screen effect; the red glow around your own character stays.",
					new AcceptableValueRange<int>(0, 100)));

			// Shared by protections A and C. Worked example with the default of 28 and a unit with
			// 200 max health: 200 × 28 / 100 = 56 health is the floor. That is below the 60 (30 %)
			// at which Dominate Human works, so the unit ends up within reach.
			ProtectedHealthPercent = cfg.Bind(SectionProtection, "ProtectedHealthPercent", 28,
				new ConfigDescription(
					"ConVicted has three ways to keep a unit alive until you can subdue it. Each has its own section below, and you can combine them: " +
					"A (Autopilot) works by itself for every unit with good blood, B (Dominate Human reaction) acts in the moment you use Dominate Human, " +
					"C (Marked targets) protects exactly the units you pick. This value is shared by A and C: the health in percent that a protected unit " +
					"cannot be pushed below. Dominate Human works at 30 % health or less. With a value below 30 (default 28) a protected unit is brought into reach for you and " +
					"stops there. With a value above 30 the unit is left further up and you have to bring it into reach yourself, if you want more control or more of a " +
					"challenge (with MarkedTargetsImmortal on, a marked unit could then never be subdued, because your own hits stop at this value too). Example: with 28, a unit " +
					"with 200 max health stays at 56. 100 = protected units take no limited damage at all.",
					new AcceptableValueRange<int>(1, 100)));

			EnableAutoBloodProtection = cfg.Bind(SectionAuto, "EnableAutoBloodProtection", true,
				"The autopilot: needs no action from you. Your minions (skeletons and other summons) cannot push charmable units with at least AutoProtectMinBloodQuality below ProtectedHealthPercent (section 4). " +
				"They keep hitting such a unit, but their hits no longer take health off it. What it does NOT cover: the unit can still die from your own hits and area spells (including the impact of " +
				"spells that summon minions), from fire and from other enemies. For that, see section 7. Target protection is done by the server: in solo play and when hosting it needs the ServerLaunchFix mod, " +
				"on a dedicated server ConVicted must be installed there. Your settings are sent to the server automatically; a server owner can decide to use the server's settings for everyone instead.");

			// The range includes 0, which covers every charmable unit, while
			// ProtectedHealthPercent starts at 1; the two ranges differ on purpose per their
			// descriptions.
			AutoProtectMinBloodQuality = cfg.Bind(SectionAuto, "AutoProtectMinBloodQuality", 80,
				new ConfigDescription("Blood quality in percent from which a unit is protected from your minions, as whole numbers like the game shows them. Example: 80 protects every unit shown with 80 % or more and lets your minions kill everything below; 0 protects every charmable unit.",
					new AcceptableValueRange<int>(0, 100)));

			EnableDominateMinionReaction = cfg.Bind(SectionDominate, "EnableDominateMinionReaction", true,
				"The manual way, for players who like to decide the moment themselves: nothing is protected until you use Dominate Human; then your minions react at once, so they cannot kill the unit you are about to subdue. What they do is set by DominateMinionAction. " +
				"Until that moment your minions fight at full strength, so a unit can die before you react (unless A or C protects it). " +
				"Target protection is done by the server: in solo play and when hosting it needs the ServerLaunchFix mod, on a dedicated server ConVicted must be installed there. Your settings are sent to the server automatically; a server owner can decide to use the server's settings for everyone instead.");

			DominateMinionAction = cfg.Bind(SectionDominate, "DominateMinionAction", DominateAction.KillAllMinions,
				"KillAllMinions: all your minions die at once. MinionsDealNoDamage: your minions stay alive and keep attacking, which keeps enemies busy, but their hits take no health off charmable units while Dominate Human is in use. They do not stand still or stop attacking; their hits just have no effect.");

			DominateReactionTrigger = cfg.Bind(SectionDominate, "DominateReactionTrigger", DominateTrigger.OnDominateStanceActivated,
				"When the reaction happens. OnDominateStanceActivated: as soon as you enter the Dominating Presence form (for MinionsDealNoDamage: as long as you stay in it). " +
				"OnSubdueBeamCast: only when you start channeling the subdue beam on a unit (for MinionsDealNoDamage: only while the beam is channeled).");

			EnableManualTargetMark = cfg.Bind(SectionMarks, "EnableManualTargetMark", true,
				"The targeted way: you pick single units with MarkTargetKey, before or during a fight. Your minions deal no damage at all to a marked unit, whatever its blood quality. " +
				"They may still attack it, but their hits have no effect; your own damage works as usual. A marked unit shows a shield icon in MarkIconColor at the left end of its health bar. The icon tells you what the mark does: a shield with spikes around it (the Frost Barrier icon) = safe from your minions only, it can still be 'poked' by everything else; a shield inside a closed ring (the Chaos Barrier icon) = protected all around, see MarkedTargetsImmortal. " +
				"Marks last until the unit dies or you leave the world, or until you remove them (MarkTargetKey on a marked unit, or ClearAllMarksKey for all). Switching this off removes all marks too. " +
				"Without MarkedTargetsImmortal a marked unit can still die from your own hits, from fire and from other enemies; with it, this is the safest of the three ways. " +
				"Target protection is done by the server: in solo play and when hosting it needs the ServerLaunchFix mod, " +
				"on a dedicated server ConVicted must be installed there. Your settings are sent to the server automatically; a server owner can decide to use the server's settings for everyone instead.");

			MarkTargetKey = Hotkey.Bind(cfg, SectionMarks, "MarkTargetKey", HotkeyKey.F4,
				"Marks the charmable unit under your mouse cursor as protected from your minions; pressing it again on the same unit removes the mark.",
				HotkeyModifier.None);

			ClearAllMarksKey = Hotkey.Bind(cfg, SectionMarks, "ClearAllMarksKey", HotkeyKey.Delete,
				"Removes all your marks at once, wherever the marked units are; a chat line tells you how many were removed. Useful when marked units are out of reach, e.g. prisoners you already locked away, and still count against MaxMarkedTargets. Example: with MaxMarkedTargets = 2 and two marks on prisoners in your castle, press it once and you can mark two new targets.",
				HotkeyModifier.None);

			// Capped at 50 by the range, so a value such as 100 in the file is read back as 50.
			MaxMarkedTargets = cfg.Bind(SectionMarks, "MaxMarkedTargets", 2,
				new ConfigDescription("How many units you can have marked at the same time. When the limit is reached, the mark key marks nothing more and a chat line tells you so; remove a mark (same key on a marked unit), remove all marks with ClearAllMarksKey, or wait until a marked unit has died to mark another. A limit keeps a fight from never ending: with MarkedTargetsImmortal on, marked enemies that fight each other, or a crowd in which you marked everyone, cannot die. Example: 2 = at most two marked units, e.g. one to feed on and one to take home; 1 = only one target at a time; 10 = up to ten.",
					new AcceptableValueRange<int>(1, 50)));

			MarkedTargetsImmortal = cfg.Bind(SectionMarks, "MarkedTargetsImmortal", false,
				"Makes marked units unkillable in a fight: no combat damage from anyone can push a marked unit below ProtectedHealthPercent (section 4). That covers other enemies, fire and other area damage, other players, and your own hits too (your minions deal no damage to marked units anyway). Example: with ProtectedHealthPercent = 28, a marked unit that walks through fire stops losing health at 28 % and can then be subdued. To kill such a unit, remove its mark first. Off: a mark only protects from your minions. " +
				"Needs EnableManualTargetMark. The mark icon shows which of the two is in effect: a shield inside a closed ring while this is on, a shield with spikes while it is off. On a server that uses its own settings for everyone, the icon follows the server's rule.");

			MarkIconColor = cfg.Bind(SectionMarks, "MarkIconColor", "#00FF1A",
				"Colour of the shield icons on marked units (both kinds), as #RRGGBB. The icon takes over the hue of this colour. " +
				"A pure, bright colour keeps the icon as vivid as the original; a paler colour makes the whole icon paler, a darker colour makes it darker. " +
				"Examples: #00FF1A = green (default), #FFC800 = yellow, #0078FF = blue, #FF00B4 = the pink of the original Chaos Barrier icon, #007F0D = dark green.");

			MarkIconSize = cfg.Bind(SectionMarks, "MarkIconSize", 23.4f,
				new ConfigDescription("Size of the shield icon on marked units, in HUD pixels. Example: 23.4 looks as big as the subdue icon at 30.5 (the shield fills more of its frame); 47 = double.",
					new AcceptableValueRange<float>(6f, 80f)));

			MarkIconOffsetX = cfg.Bind(SectionMarks, "MarkIconOffsetX", 4f,
				new ConfigDescription("Horizontal distance of the shield icon from the left end of the health bar, in HUD pixels. 0 = touching the bar's end, positive = further left, negative = moved onto the bar.",
					new AcceptableValueRange<float>(-200f, 200f)));

			MarkIconOffsetY = cfg.Bind(SectionMarks, "MarkIconOffsetY", 0f,
				new ConfigDescription("Vertical position of the shield icon relative to the middle of the health bar, in HUD pixels. 0 = level with the bar, positive = higher.",
					new AcceptableValueRange<float>(-100f, 100f)));

			LogDiagnostics = cfg.Bind(SectionDebug, "LogDiagnostics", false,
				"Writes extra details to the log files. Only needed when reporting a problem. Details about the HUD and the mark key go to BepInEx/LogOutput.log. " +
				"This switch is also sent to the server part: it then writes every reduced hit, every Dominate reaction, every mark request, every hit on a marked unit (with its source) and every mark the server drops because the unit died or vanished to the server's log (in solo play and when hosting: BepInEx_Server/LogOutput.log in the same profile folder).");

			// The file time right after binding is the baseline for the change poll.
			_loadedWriteTime = WriteTime();
			// Setting the pending time equal to the baseline means the first different time a poll
			// sees is treated as a fresh sighting, not as already confirmed.
			_pendingWriteTime = _loadedWriteTime;
		}

		// Missing or unreadable file: DateTime.MinValue.
		private static DateTime WriteTime()
		{
			// Any exception, for example from a path or permission problem, is turned into
			// MinValue. The caller reads MinValue as "no usable time" and skips that poll.
			try
			{
				string path = File.ConfigFilePath;
				// The Exists check makes a missing file give MinValue, rather than the placeholder
				// time the file API reports for paths that do not exist.
				return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
			}
			catch (Exception)
			{
				return DateTime.MinValue;
			}
		}

		// Called on every HUD update. Does nothing most frames.
		internal static void PollLiveReload()
		{
			// Order matters here: LiveReload is also null before Bind, and the File check
			// short-circuits before LiveReload is touched.
			if (File == null || !LiveReload.Value)
				return;

			// Unscaled time keeps the half-second rate even when the game's time scale is slowed
			// or set to zero.
			float now = Time.unscaledTime;

			if (now < _nextPoll)
				return;

			// The next poll is scheduled before any file access, so a failed read or reload is
			// retried after exactly one interval.
			_nextPoll = now + PollSeconds;

			DateTime writeTime = WriteTime();

			// MinValue means the file is missing or unreadable. A time equal to the baseline means
			// nothing has changed since the last bind or reload.
			if (writeTime == DateTime.MinValue || writeTime == _loadedWriteTime)
				return;

			// Trace of one save: the file gets time T at 10.0 s. The poll at 10.2 s sees T, which
			// differs from the pending time, so it only records T. The poll at 10.7 s sees T again
			// and reloads. The delay from save to reload is therefore between half a second and a
			// second, and each further write during that wait restarts the wait.
			if (writeTime != _pendingWriteTime)
			{
				// Changed. Remember it and reload one poll later, in case the writing is not finished yet.
				_pendingWriteTime = writeTime;
				return;
			}

			// Same as one poll ago: the write finished. Reload without writing the file back out.
			bool saveOnConfigSet = File.SaveOnConfigSet;
			// Reload assigns values to the entries. With SaveOnConfigSet on, those assignments
			// would save the file, which rewrites the user's text and gives it a new write time
			// that later polls would see as another change.
			File.SaveOnConfigSet = false;

			try
			{
				// Reload re-reads the file from disk into the existing entries. Keys that are not
				// bound stay in the file but are not applied to any field.
				File.Reload();
				// The time is read again after reloading rather than reusing writeTime, so the
				// baseline matches the file as it is now.
				_loadedWriteTime = WriteTime();
				_pendingWriteTime = _loadedWriteTime;
				// Cleared so that a failure after this successful reload is logged again.
				_reloadErrorLogged = false;
				ConVictedPlugin.Log.LogInfo("Config file changed, reloaded (LiveReload).");
			}
			catch (Exception e)
			{
				// A half-finished file: try again at the next poll. Only the first failure is logged.
				if (!_reloadErrorLogged)
				{
					// With the time still unchanged, every following poll retries the reload; this
					// flag keeps those retries from filling the log.
					_reloadErrorLogged = true;
					ConVictedPlugin.Log.LogWarning("Config reload failed, trying again: " + e.Message);
				}
			}
			finally
			{
				// Restored in finally so that a failed reload does not leave saving switched off
				// for later setting changes made from code.
				File.SaveOnConfigSet = saveOnConfigSet;
			}
		}
	}
}
