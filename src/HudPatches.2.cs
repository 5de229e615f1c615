using HarmonyLib;
using ProjectM.UI;

namespace ConVicted
{
	// Each step runs in its own try block, so one failing part does not stop the others.
	[HarmonyPatch]
	static class HudPatches
	{
		/// <summary>
		/// Runs after every update of the game's system. Live reload is polled before the HUD types
		/// are restored, so a changed setting applies in the same frame.
		/// </summary>
		[HarmonyPatch(typeof(GetCharacterHUDSystem), nameof(GetCharacterHUDSystem.OnUpdate))]
		[HarmonyPostfix]
		static void GetPostfix(GetCharacterHUDSystem __instance)
		{
			try
			{
				// Shares one try block with the restore: an exception here skips
				// RestoreUnitHudTypes for that frame.
				ConVictedConfig.PollLiveReload();
				HudBloodHunger.RestoreUnitHudTypes(__instance);
			}
			catch (System.Exception e)
			{
				HudBloodHunger.LogExceptionOnce("GetPostfix", e);
			}

			try
			{
				ScreenTint.Tick();
			}
			catch (System.Exception e)
			{
				HudBloodHunger.LogExceptionOnce("ScreenTint", e);
			}

			try
			{
				ClientLink.Tick(__instance);
			}
			catch (System.Exception e)
			{
				HudBloodHunger.LogExceptionOnce("ClientLink", e);
			}

			try
			{
				TargetMarks.Tick(__instance);
			}
			catch (System.Exception e)
			{
				HudBloodHunger.LogExceptionOnce("TargetMarks", e);
			}
		}

		/// <summary>
		/// Blood info, subdue icon and mark icon are placed after the game has set the character
		/// HUDs for this frame.
		/// </summary>
		[HarmonyPatch(typeof(SetCharacterHUDSystem), nameof(SetCharacterHUDSystem.OnUpdate))]
		[HarmonyPostfix]
		static void SetPostfix(SetCharacterHUDSystem __instance)
		{
			try
			{
				HudBloodHunger.UpdateBloodInfo(__instance);
			}
			catch (System.Exception e)
			{
				HudBloodHunger.LogExceptionOnce("SetPostfix", e);
			}

			try
			{
				SubdueIndicator.Update(__instance);
			}
			catch (System.Exception e)
			{
				HudBloodHunger.LogExceptionOnce("SubdueIndicator", e);
			}

			try
			{
				MarkIndicator.Update(__instance);
			}
			catch (System.Exception e)
			{
				HudBloodHunger.LogExceptionOnce("MarkIndicator", e);
			}
		}
	}
}
