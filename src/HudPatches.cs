/*
 * Runs mod code around the client's two per-frame character HUD updates. After the get-side
 * update, the config is polled, entry HUD types are restored and three helpers tick in a fixed
 * order. After the set-side update, the blood info widget and two indicators are updated. Each
 * step has its own try block that reports through HudBloodHunger.LogExceptionOnce, so a throwing
 * step is logged once per distinct error and the later steps still run.
 */
using HarmonyLib;
using ProjectM.UI;

namespace ConVicted;

/// <summary>
/// Patches for the two character HUD updates of the client, once per frame each, in game order.
///
/// - GetCharacterHUDSystem: the postfix restores the entries' HUD types and then ticks the
///   per-frame helpers.
/// - SetCharacterHUDSystem: the postfix updates the blood quality display and the indicators.
///
/// Every step is wrapped on its own, so one failing step does not stop the others.
/// </summary>
[HarmonyPatch]
internal static class HudPatches
{
    [HarmonyPatch(typeof(GetCharacterHUDSystem), nameof(GetCharacterHUDSystem.OnUpdate))]
    [HarmonyPostfix]
    private static void GetPostfix(GetCharacterHUDSystem __instance)
    {
        try
        {
            // Both calls share one try block, so if the config poll throws, the HUD type restore
            // is skipped for that frame.
            ConVictedConfig.PollLiveReload();
            HudBloodHunger.RestoreUnitHudTypes(__instance);
        }
        catch (Exception ex) { HudBloodHunger.LogExceptionOnce("GetPostfix", ex); }

        try { ScreenTint.Tick(); }
        catch (Exception ex) { HudBloodHunger.LogExceptionOnce("ScreenTint", ex); }

        try { ClientLink.Tick(__instance); }
        catch (Exception ex) { HudBloodHunger.LogExceptionOnce("ClientLink", ex); }

        try { TargetMarks.Tick(__instance); }
        catch (Exception ex) { HudBloodHunger.LogExceptionOnce("TargetMarks", ex); }
    }

    [HarmonyPatch(typeof(SetCharacterHUDSystem), nameof(SetCharacterHUDSystem.OnUpdate))]
    [HarmonyPostfix]
    private static void SetPostfix(SetCharacterHUDSystem __instance)
    {
        try { HudBloodHunger.UpdateBloodInfo(__instance); }
        catch (Exception ex) { HudBloodHunger.LogExceptionOnce("SetPostfix", ex); }

        try { SubdueIndicator.Update(__instance); }
        catch (Exception ex) { HudBloodHunger.LogExceptionOnce("SubdueIndicator", ex); }

        try { MarkIndicator.Update(__instance); }
        catch (Exception ex) { HudBloodHunger.LogExceptionOnce("MarkIndicator", ex); }
    }
}
