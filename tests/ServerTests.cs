// One test for each server job, through the plugin as its host starts it.
using ConVicted;
using StandIn;
using UnityEngine;
using Xunit;

namespace ConVicted.Tests;

/// <summary>
/// Covers the server half: config, greeting, per-player settings, marks and protections A to C, on
/// 1000-health units throughout.
/// </summary>
public class ServerTests
{
    [Fact]
    public void Load_WritesTheServerConfigWhoseValuesApplyToPlayersWithoutTheMod()
    {
        // Without a client, the server config's floor of 50 applies: eight minion hits of 100
        // would leave 200, but the unit stops at 500, 50 %.
        using var s = new Scene(serverConfig: "[Server 2. Server settings]\nProtectedHealthPercent = 50\n", withClient: false);
        string text = File.ReadAllText(Scene.ServerConfigPath);
        Assert.Contains("[Server 1. Who decides]", text);
        Assert.Contains("ProtectedHealthPercent = 50", text);

        var unit = s.Unit(85f);
        var minion = s.Game.SpawnMinion(s.Player.Character);
        // One frame after every hit, so each hit is handled on its own.
        for (int i = 0; i < 8; i++) { s.Game.Hit(minion, unit, 100f); s.Frames(); }
        Assert.Equal(50f, s.HealthPercent(unit), 3);
    }

    [Fact]
    public void Greeting_ReachesAJoiningPlayersChat()
    {
        using var s = new Scene(withClient: false);
        // Without the client half, the greeting shows up in the chat itself.
        Assert.Contains("[ConVicted] Target protection is active on this server.", s.Player.Chat);
    }

    [Fact]
    public void Set_KeepsSettingsPerPlayerAndRefusesMalformedLines()
    {
        using var s = new Scene(withClient: false);
        Client other = s.Game.Connect("Tor");
        // Mira's line carries protocol 4, and Tor's has "abc" where the blood quality goes.
        ClientLink.Send(s.Player.World, "set 4 1 80 50 1 0 0");
        ClientLink.Send(other.World, "set 5 1 abc 60 1 0 0");
        s.Frames(2);
        // The protocol mismatch is only logged; Mira's floor of 50 still applies, as her unit
        // below ends at 50 %.
        Assert.True(s.Logged("Mira uses protocol 4, the server uses 5."));
        // Tor's malformed line is refused, so Tor keeps the default floor of 28 %.
        Assert.True(s.Logged("Malformed settings from Tor: set 5 1 abc 60 1 0 0"));

        var mine = s.Unit(85f);
        var theirs = s.Unit(85f);
        var myMinion = s.Game.SpawnMinion(s.Player.Character);
        var theirMinion = s.Game.SpawnMinion(other.Character);
        for (int i = 0; i < 8; i++)
        {
            s.Game.Hit(myMinion, mine, 100f);
            s.Game.Hit(theirMinion, theirs, 100f);
            s.Frames();
        }
        // Eight hits of 100 each: Mira's unit stops at 500, Tor's at 280.
        Assert.Equal(50f, s.HealthPercent(mine), 3);
        Assert.Equal(28f, s.HealthPercent(theirs), 3);
    }

    [Fact]
    public void Mark_TogglesStopsAtTheLimitAndIsDeniedWhereTheServerForbidsIt()
    {
        // With a limit of 1, the second mark is refused with both a chat message and a log line.
        using (var s = new Scene(clientConfig: "[7. Protection C - Marked targets]\nMaxMarkedTargets = 1\n"))
        {
            var first = s.Unit(40f);
            var second = s.Unit(40f);
            s.Frames(2);
            s.Mark(first);
            s.Mark(second);
            Assert.Contains("[ConVicted] You already have 1 marked target(s), the limit is 1. Remove a mark first: the mark key on a marked unit removes that mark, the clear-all-marks key removes all.", s.Player.Chat);
            Assert.True(s.Logged("the limit of marked targets is reached"));
            // Marking the first unit again removes its mark, which frees room for the second.
            s.Mark(first);
            Assert.False(TargetMarks.IsMarked(s.Player.GhostOf(first)));
            s.Mark(second);
            Assert.True(TargetMarks.IsMarked(s.Player.GhostOf(second)));
        }
        // When the server decides and forbids marks, the key only logs the refusal and nothing is
        // marked.
        using (var s = new Scene(serverConfig: "[Server 1. Who decides]\nServerSettingsForEveryone = true\n[Server 2. Server settings]\nAllowTargetMarks = false\n"))
        {
            var unit = s.Unit(40f);
            s.Frames(2);
            s.Mark(unit);
            Assert.True(s.Logged("Mark key: marking targets is switched off on this server."));
            Assert.False(TargetMarks.IsMarked(s.Player.GhostOf(unit)));
        }
    }

    [Fact]
    public void ClearMarks_WithoutKeyDropsTheMarksQuietly()
    {
        using var s = new Scene();
        var unit = s.Unit(40f);
        var minion = s.Game.SpawnMinion(s.Player.Character);
        s.Frames(2);
        s.Mark(unit);
        // Switching manual marking off drops the existing mark without a chat line; the 40-blood
        // unit then has no protection, and ten hits of 100 kill it.
        ConVictedConfig.EnableManualTargetMark.Value = false;
        s.Frames(2);
        for (int i = 0; i < 10; i++) { s.Game.Hit(minion, unit, 100f); s.Frames(); }
        Assert.True(s.Dead(unit));
        Assert.DoesNotContain(s.Player.Chat, line => line.Contains("marks were removed"));
    }

    [Fact]
    public void ProtectionA_StopsMinionsAtTheFloorOnlyForGoodBlood()
    {
        using var s = new Scene();
        var good = s.Unit(85f);
        var poor = s.Unit(40f);
        var minion = s.Game.SpawnMinion(s.Player.Character);
        // Twelve hits of 100 per unit: the 85-blood unit stops at the default floor of 28 %, while
        // the 40-blood unit takes all 1200 and dies.
        for (int i = 0; i < 12; i++)
        {
            s.Game.Hit(minion, good, 100f);
            s.Game.Hit(minion, poor, 100f);
            s.Frames();
        }
        Assert.Equal(28f, s.HealthPercent(good), 3);
        Assert.True(s.Dead(poor));
    }

    [Fact]
    public void ProtectionB_KillsTheMinionsOnTheFormOrMakesThemHarmlessDuringTheBeam()
    {
        using (var s = new Scene())
        {
            var minion = s.Game.SpawnMinion(s.Player.Character);
            s.Frames(2);
            // With default settings, the Dominating Presence form kills the player's minions
            // within three frames.
            s.Game.AddBuff(s.Player.Character, Prefabs.DominatingPresenceForm);
            s.Frames(3);
            Assert.True(s.Dead(minion));
        }
        // MinionsDealNoDamage on the beam trigger leaves minions alive and harmful while only the
        // form is up, so the hit still takes the unit to 90 %.
        using (var s = new Scene(clientConfig: "[6. Protection B - Dominate Human reaction]\nDominateMinionAction = MinionsDealNoDamage\nDominateReactionTrigger = OnSubdueBeamCast\n"))
        {
            var unit = s.Unit(40f);
            var minion = s.Game.SpawnMinion(s.Player.Character);
            s.Game.AddBuff(s.Player.Character, Prefabs.DominatingPresenceForm);
            s.Frames(2);
            s.Game.Hit(minion, unit, 100f);
            s.Frames(2);
            Assert.Equal(90f, s.HealthPercent(unit), 3);
            Assert.False(s.Dead(minion));

            // Once the subdue channel buff is on, a further hit of 100 does nothing and the unit
            // stays at 90 %.
            s.Game.AddBuff(s.Player.Character, Prefabs.SubdueChannel);
            s.Frames(2);
            s.Game.Hit(minion, unit, 100f);
            s.Frames(2);
            Assert.Equal(90f, s.HealthPercent(unit), 3);
        }
    }

    [Fact]
    public void ProtectionC_MarkedUnitsTakeNoMinionDamageAndWithImmortalStayAtTheFloor()
    {
        // With immortal marks, the marked unit takes none of the minion's 500.
        using var s = new Scene(clientConfig: "[7. Protection C - Marked targets]\nMarkedTargetsImmortal = true\n");
        var unit = s.Unit(40f);
        var minion = s.Game.SpawnMinion(s.Player.Character);
        var enemy = s.Unit(10f, charmable: false);
        s.Frames(2);
        s.Mark(unit);
        s.Game.Hit(minion, unit, 500f);
        s.Frames(2);
        Assert.Equal(100f, s.HealthPercent(unit), 3);

        // An enemy's 900 is cut at the floor: 1000 - 720 = 280, 28 %.
        s.Game.Hit(enemy, unit, 900f);
        s.Frames(2);
        Assert.Equal(28f, s.HealthPercent(unit), 3);

        // The floor holds for combat damage only.
        s.Game.Hit(enemy, unit, 100f, ProjectM.StatChangeReason.Consume);
        s.Frames(2);
        // A hit of 100 with the Consume reason passes the floor: 280 - 100 = 180, 18 %.
        Assert.Equal(18f, s.HealthPercent(unit), 3);
    }

    [Fact]
    public void Marks_AreDroppedWhenTheUnitDies()
    {
        using var s = new Scene(clientConfig: "[7. Protection C - Marked targets]\nMaxMarkedTargets = 1\n");
        var first = s.Unit(40f);
        var second = s.Unit(40f);
        var enemy = s.Unit(10f, charmable: false);
        s.Frames(2);
        s.Mark(first);
        // 2000 kills the marked unit outright, and its mark no longer counts toward the limit of
        // 1.
        s.Game.Hit(enemy, first, 2000f);
        s.Frames(2);
        Assert.True(s.Dead(first));
        s.Mark(second);
        Assert.True(TargetMarks.IsMarked(s.Player.GhostOf(second)));
    }

    [Fact]
    public void Diagnostics_ReportEveryReducedHitOnlyWhenSwitchedOn()
    {
        using var s = new Scene();
        var unit = s.Unit(85f);
        var minion = s.Game.SpawnMinion(s.Player.Character);
        // 800 is cut to 720 at the floor, but with diagnostics off nothing is logged.
        s.Game.Hit(minion, unit, 800f);
        s.Frames(2);
        Assert.False(s.Logged("reduced from"));

        ConVictedConfig.LogDiagnostics.Value = true;
        // 31 frames let the changed setting reach the server.
        s.Frames(31);
        s.Game.Hit(minion, unit, 100f);
        s.Frames(2);
        // The unit is already at 280, so the next 100 is cut to 0; the line gives the unit, both
        // amounts, health, floor and reason.
        Assert.True(s.Logged("CHAR_Militia_Guard(-1072754152) reduced from 100 to 0 (hp 280/1000, floor 28 %, reason ChangeHealth)."));
    }
}
