// One test for each client job, through the plugin as its host starts it.
using ConVicted;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;

namespace ConVicted.Tests;

/// <summary>
/// Each test builds its own Scene, which by default loads both plugin halves, joins the player Mira
/// and runs 40 frames before the test's first line; the using disposes it, unloading the halves and
/// deleting that Scene's config folder.
/// </summary>
public class ClientTests
{
    [Fact]
    public void Load_WritesTheClientConfigAndKeepsTheUsersValues()
    {
        // Only one key is seeded, so the assertions show that the missing sections are written
        // with defaults while the seeded 60 survives the rewrite.
        using var s = new Scene(clientConfig: "[3. Screen Tint]\nScreenTintIntensity = 60\n");
        string text = File.ReadAllText(Scene.ClientConfigPath);
        Assert.Contains("[2. Blood Hunger HUD]", text);
        Assert.Contains("KeepHealthBarsInBloodHunger = true", text);
        Assert.Contains("ScreenTintIntensity = 60", text);
        Assert.Equal(60, ConVictedConfig.ScreenTintIntensity.Value);
    }

    [Fact]
    public void LiveReload_ReadsAnEditedFileOnlyOnceItsWriteTimeStaysTheSame()
    {
        using var s = new Scene();
        string path = Scene.ClientConfigPath;
        // The edit only happens if the freshly written default line reads exactly
        // "ScreenTintIntensity = 25"; the later assertions rely on that default.
        File.WriteAllText(path, File.ReadAllText(path).Replace("ScreenTintIntensity = 25", "ScreenTintIntensity = 70"));
        // An editor still writing: every poll sees a new file time.
        DateTime start = DateTime.UtcNow.AddMinutes(1);
        // Each of the 90 frames sees a write time one second later than the one before, so the
        // time never holds still between two polls and the value must stay 25.
        for (int i = 0; i < 90; i++)
        {
            File.SetLastWriteTimeUtc(path, start.AddSeconds(i));
            s.Frames();
        }
        Assert.Equal(25, ConVictedConfig.ScreenTintIntensity.Value);

        // With the write time left alone for 62 frames, the edit is expected to be picked up,
        // replacing 25 with 70 and logging the reload.
        s.Frames(62);
        Assert.Equal(70, ConVictedConfig.ScreenTintIntensity.Value);
        Assert.True(s.Logged("Config file changed, reloaded (LiveReload)."));
    }

    [Fact]
    public void Chat_HidesTheGreetingAndTheServersHiddenAnswers()
    {
        using var s = new Scene();
        var unit = s.Unit(40f);
        // Two frames let the new unit reach the client before it is hovered and marked.
        s.Frames(2);
        s.Mark(unit);
        s.Say("hello");
        // The greeting only reaches the log: the chat holds just the player's own line, so neither
        // the greeting nor the server's answer to the mark shows there.
        Assert.True(s.Logged("The server runs ConVicted"));
        Assert.Equal(new[] { "Mira: hello" }, s.Player.Chat);
    }

    [Fact]
    public void Settings_AreSentOnceTheServerGreetedAndAgainOnChange()
    {
        using var s = new Scene();
        // Added to the 40 frames the Scene already ran, 60 frames yield exactly one settings
        // message, so the settings are not resent every frame.
        s.Frames(60);
        Assert.Equal(1, s.LoggedCount("Settings from Mira"));

        // A changed config value leads to a second message within 31 frames, and the logged text
        // carries the new floor of 40 %.
        ConVictedConfig.ProtectedHealthPercent.Value = 40;
        s.Frames(31);
        Assert.Equal(2, s.LoggedCount("Settings from Mira"));
        Assert.True(s.Logged("floor 40 % HP"));
    }

    [Fact]
    public void Rules_FromAServerThatDecidesAreAnnounced()
    {
        using var s = new Scene(serverConfig: "[Server 1. Who decides]\nServerSettingsForEveryone = true\n");
        Assert.True(s.Logged("This server uses its own target protection settings for all players."));
        Assert.True(s.Logged("Marked targets are NOT immortal on this server"));
        // ServerDecides is asked about the player's client world, not the server's.
        Assert.True(ClientLink.ServerDecides(s.Player.World));
    }

    [Fact]
    public void MarkKeyAndClearAllKey_FollowTheServersAnswers()
    {
        using var s = new Scene();
        var unit = s.Unit(40f);
        s.Frames(2);
        s.Mark(unit);
        Assert.True(TargetMarks.IsMarked(s.Player.GhostOf(unit)));

        // Delete acts as the clear-all key here; the chat line reports how many marks were
        // removed, 1 in this case.
        s.Press(KeyCode.Delete);
        Assert.False(TargetMarks.IsMarked(s.Player.GhostOf(unit)));
        Assert.Contains("[ConVicted] All your marks were removed (1).", s.Player.Chat);
    }

    [Fact]
    public void BloodHunger_KeepsTheHealthBarWhileTheOptionIsOn()
    {
        using var s = new Scene();
        var unit = s.Unit(85f);
        // Blood 85 with blood hunger on; the keep-health-bars option is on by default, as the
        // written config shows.
        s.Player.BloodHunger = true;
        s.Frames(2);
        var hud = s.Player.HudOf(unit);
        Assert.True(hud.Health.gameObject.activeSelf);
        Assert.False(hud.BloodTypeIcon.activeSelf);

        // Switching the option off swaps the two within two frames: bar hidden, blood type icon
        // shown.
        ConVictedConfig.KeepHealthBarsInBloodHunger.Value = false;
        s.Frames(2);
        Assert.False(hud.Health.gameObject.activeSelf);
        Assert.True(hud.BloodTypeIcon.activeSelf);
    }

    [Fact]
    public void BloodInfo_ShowsTheQualityAndTypeAboveTheHealthBar()
    {
        using var s = new Scene();
        var unit = s.Unit(85f);
        s.Player.BloodHunger = true;
        s.Frames(2);
        // The text "85%" is the unit's blood quality, and Single asserts exactly one Text and one
        // Image under the object, inactive ones included.
        GameObject info = Scene.Child(s.Player.HudOf(unit), "ConVicted_BloodInfo");
        Assert.True(info.activeSelf);
        Assert.Equal("85%", info.GetComponentsInChildren<Text>(true).Single().text);
        Assert.Equal("Icon_BloodType_Warrior", info.GetComponentsInChildren<Image>(true).Single().sprite.name);

        // Turning blood hunger off hides the object rather than removing it.
        s.Player.BloodHunger = false;
        s.Frames(2);
        Assert.False(info.activeSelf);
    }

    [Fact]
    public void SubdueIcon_MarksACharmableUnitAtLowHealth()
    {
        using var s = new Scene();
        var weak = s.Unit(40f);
        var healthy = s.Unit(40f);
        // The non-charmable attacker deals 750 of 1000 health, leaving the weak unit at 25 %.
        var attacker = s.Unit(10f, charmable: false);
        s.Game.Hit(attacker, weak, 750f);
        s.Frames(121);
        GameObject icon = Scene.Child(s.Player.HudOf(weak), "ConVicted_SubdueIcon");
        Assert.True(icon.activeSelf);
        Assert.Equal("Icon_DominatingPresence", icon.GetComponent<Image>().sprite.name);
        // The unhurt unit gets no icon object at all, so Child returns null rather than an
        // inactive object.
        Assert.Null(Scene.Child(s.Player.HudOf(healthy), "ConVicted_SubdueIcon"));
    }

    [Fact]
    public void MarkIcon_IsTheFrostBarrierRecolouredToTheConfiguredColour()
    {
        using var s = new Scene();
        var unit = s.Unit(40f);
        s.Frames(2);
        s.Mark(unit);
        // 301 frames give the icon time to be built and attached.
        s.Frames(301);
        GameObject icon = Scene.Child(s.Player.HudOf(unit), "ConVicted_MarkIcon");
        Assert.True(icon.activeSelf);
        Sprite sprite = icon.GetComponent<Image>().sprite;
        Assert.Equal("ConVicted_MarkIcon", sprite.name);
        // Index 16 * 32 + 16 is row 16, column 16 of a 32-pixel-wide texture, its centre pixel.
        Color32 centre = sprite.texture.GetPixels32()[16 * 32 + 16];
        // The frost blue (80, 170, 255) keeps its saturation and brightness under the hue of #00FF1A.
        Assert.Equal((80, 255, 98), ((int)centre.r, (int)centre.g, (int)centre.b));
        Assert.True(s.Logged("minions-only mark (Frost Barrier): uses the game's icon 'Stunlock_Icon_Ability_Spell_Frost_FrostBarrier'"));
    }

    [Fact]
    public void ScreenTint_ScalesTheBloodHungerProfileToTheIntensity()
    {
        using var s = new Scene();
        // With the default intensity of 25, the profile's saturation of -60 is scaled to -60 * 25
        // / 100 = -15.
        ColorAdjustments color = ColourOfProfile();
        Assert.Equal(-15f, color.saturation.value, 3);
    }

    [Fact]
    public void Unload_RemovesTheHudObjectsAndRestoresTheTint()
    {
        using var s = new Scene();
        var unit = s.Unit(85f);
        s.Player.BloodHunger = true;
        s.Frames(2);
        var hud = s.Player.HudOf(unit);
        GameObject info = Scene.Child(hud, "ConVicted_BloodInfo");

        s.UnloadClient();
        s.Frames(2);
        // Unity's overloaded == reports a destroyed object as null, which a plain reference check
        // would not.
        Assert.True(info == null);
        Assert.True(hud.BloodTypeIcon.activeSelf);
        ColorAdjustments color = ColourOfProfile();
        // Unloading puts the unscaled -60 back on the same profile.
        Assert.Equal(-60f, color.saturation.value, 3);
    }

    private static ColorAdjustments ColourOfProfile()
    {
        // First throws if no profile with this name is loaded; TryCast yields null for components
        // of other types, so the first ColorAdjustments found is returned, or null if there is
        // none.
        var components = Resources.FindObjectsOfTypeAll<VolumeProfile>().First(p => p != null && p.name == "BloodHunger Settings").components;
        for (int i = 0; i < components.Count; i++)
            if (components[i].TryCast<ColorAdjustments>() is ColorAdjustments color) return color;
        return null;
    }
}
