using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;


namespace ConVicted
{
	// Single plugin, two halves:
	//   - client part: Blood Hunger HUD, subdue indicator, screen tint, marks, and the settings sent to the server part.
	//   - server part (dedicated server, and the own server in local/hosted mode): target protection.
	[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
	public class ConVictedPlugin : BasePlugin
	{
		public const string PluginGUID = "com.zenroVel.ConVicted";
		public const string PluginName = "ConVicted";
		public const string PluginVersion = "1.0.1";

		internal static ManualLogSource Log;

		private Harmony _harmony;

		public override void Load()
		{
			Log = base.Log;

			// The product name picks the half. The server branch returns before
			// ConVictedConfig.Bind, so on a dedicated server the config entries stay null and the
			// HUD and ClientLink patches are never applied.
			if (Application.productName == "VRisingServer")
			{
				_harmony = new Harmony(PluginGUID);
				ServerPart.Load(this, _harmony);

				Log.LogInfo($"{PluginName} v{PluginVersion} loaded (server part: target protection).");
				return;
			}

			ConVictedConfig.Bind(Config);

			_harmony = new Harmony(PluginGUID);
			_harmony.PatchAll(typeof(HudPatches));
			_harmony.PatchAll(typeof(ClientLink));
			Log.LogInfo($"{PluginName} v{PluginVersion} loaded (client part: Blood Hunger HUD, subdue indicator, screen tint, settings for the server part).");
		}

		public override bool Unload()
		{
			// Same product-name test as in Load. Only the client part creates HUD objects and
			// changes the tint, so only there is something to tear down or restore.
			if (Application.productName != "VRisingServer")
			{
				HudBloodHunger.Teardown();
				SubdueIndicator.Teardown();
				MarkIndicator.Teardown();
				ScreenTint.Restore();
			}

			// Removes every patch made under PluginGUID, from either half.
			_harmony?.UnpatchSelf();
			return true;
		}
	}
}
