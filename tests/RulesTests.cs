// The rules and error paths the jobs rest on, related cases grouped.
using ConVicted;
using StandIn;
using UnityEngine;
using Xunit;

namespace ConVicted.Tests;

/// <summary>
/// Covers the settings line format, damage limits, mark ownership, the server's rules messages and
/// the hotkey's modifier check.
/// </summary>
public class RulesTests
{
    [Fact]
    public void WireFormat_RoundTripsClampsTakesDefaultsAndRefusesUndefinedEnums()
    {
        // Unset fields keep their defaults; by the cases below, counting "set" as token 0, token 2
        // is auto-protect, 3 the minimum blood quality, 4 the floor, 6 the action, 7 the trigger,
        // 8 immortal, 9 diagnostics and 10 the mark limit.
        var sent = new ProtectionSettings { FloorPercent = 28.5f, Action = DominateAction.MinionsDealNoDamage, MaxMarks = 7 };
        Assert.Equal("set 5 1 80 28.5 1 1 0 0 0 7", sent.ToWire());
        Assert.True(ProtectionSettings.TryParse(sent.ToWire().Split(' '), out var back));
        // The round trip is judged by comparing the Describe text of both objects.
        Assert.Equal(sent.Describe(), back.Describe());

        // Out-of-range values are clamped, not refused: quality 120 becomes 100, floor 0 becomes 1
        // and mark limit 99 becomes 50.
        Assert.True(ProtectionSettings.TryParse("set 5 1 120 0 1 0 1 1 1 99".Split(' '), out var clamped));
        Assert.Equal((100f, 1f, 50, DominateTrigger.OnSubdueBeamCast, true, true),
            (clamped.MinBloodQuality, clamped.FloorPercent, clamped.MaxMarks, clamped.Trigger, clamped.MarkedImmortal, clamped.Diagnostics));

        // Eight tokens are enough: the missing immortal and limit fields take false and 2.
        Assert.True(ProtectionSettings.TryParse("set 5 0 80 28 0 0 0".Split(' '), out var shortLine));
        Assert.Equal((false, false, 2), (shortLine.AutoProtect, shortLine.MarkedImmortal, shortLine.MaxMarks));

        // Seven tokens are refused, as is a 2 in the action or the trigger field, a value no
        // member of either enum has.
        Assert.False(ProtectionSettings.TryParse("set 5 1 80 28 1 0".Split(' '), out _));
        Assert.False(ProtectionSettings.TryParse("set 5 1 80 28 1 2 0".Split(' '), out _));
        Assert.False(ProtectionSettings.TryParse("set 5 1 80 28 1 0 2".Split(' '), out _));
    }

    [Fact]
    public void DamageLimit_CountsOtherDamageOfTheSameFrameFirstAndSharesTheRestAmongMinionHits()
    {
        // Only the server half runs, so its default settings apply, with a floor of 28 % for these
        // 85-blood units.
        using var s = new Scene(withClient: false);
        var first = s.Unit(85f);
        var second = s.Unit(85f);
        var minion = s.Game.SpawnMinion(s.Player.Character);
        var enemy = s.Unit(10f, charmable: false);
        // The enemy's 500 counts first and leaves 500, so the minion's 300 is cut to 220 and the
        // unit ends at 280 of 1000, 28 %.
        s.Game.Hit(minion, first, 300f);
        s.Game.Hit(enemy, first, 500f);
        // The two minion hits of 400 share the 720 that lies above the floor, again ending at 28
        // %.
        s.Game.Hit(minion, second, 400f);
        s.Game.Hit(minion, second, 400f);
        s.Frames();
        Assert.Equal(28f, s.HealthPercent(first), 3);
        Assert.Equal(28f, s.HealthPercent(second), 3);
    }

    [Fact]
    public void OwnerChain_MatchesWhatAMinionOwnsButNeverThePlayersOwnHits()
    {
        using var s = new Scene(withClient: false);
        var unit = s.Unit(85f);
        var minion = s.Game.SpawnMinion(s.Player.Character);
        // A bare entity owned by the minion plays the projectile; its 900 is cut to 720 through
        // the owner link.
        var projectile = s.Em.CreateEntity();
        s.Em.AddComponentData(projectile, new ProjectM.EntityOwner { Owner = minion });
        s.Game.Hit(projectile, unit, 900f);
        s.Frames();
        Assert.Equal(28f, s.HealthPercent(unit), 3);

        // The player's own 900 against the remaining 280 is not limited, so the unit dies.
        s.Game.Hit(s.Player.Character, unit, 900f);
        s.Frames();
        Assert.True(s.Dead(unit));
    }

    [Fact]
    public void Marks_BelongToEachPlayerWithTheirOwnLimit()
    {
        using var s = new Scene(withClient: false);
        // A second player shows that limits and marks are kept per player.
        Client other = s.Game.Connect("Tor");
        s.Frames(2);
        var units = new[] { s.Unit(40f), s.Unit(40f), s.Unit(40f) };
        s.Frames(2);
        foreach (var unit in units)
        {
            s.Player.Hover(unit);
            // The frame lets the hover register before the mark request is sent straight over
            // ClientLink.
            s.Frames();
            ClientLink.Send(s.Player.World, "mark");
            s.Frames(2);
        }
        // The third mark is refused at the default limit of 2, and only Mira is told.
        Assert.Contains(s.Player.Chat, line => line.StartsWith("[ConVicted] You already have 2 marked target(s), the limit is 2."));
        Assert.DoesNotContain(other.Chat, line => line.StartsWith("[ConVicted] You already have"));

        var myMinion = s.Game.SpawnMinion(s.Player.Character);
        var theirMinion = s.Game.SpawnMinion(other.Character);
        // Blood 40 is below the floor's threshold, so only marks matter: units[0] is Mira's mark
        // and stays at 100 %, units[1] is hers too but Tor's minion still takes 10 %, and the
        // unmarked units[2] drops to 90 %.
        s.Game.Hit(myMinion, units[0], 100f);
        s.Game.Hit(theirMinion, units[1], 100f);
        s.Game.Hit(myMinion, units[2], 100f);
        s.Frames(2);
        Assert.Equal((100f, 90f, 90f), (s.HealthPercent(units[0]), s.HealthPercent(units[1]), s.HealthPercent(units[2])));
    }

    [Fact]
    public void Rules_TellWhetherMarkingIsOffOrMarksAreImmortalThere()
    {
        // Shared prefix that makes the server decide; each Scene appends one setting to it.
        const string decides = "[Server 1. Who decides]\nServerSettingsForEveryone = true\n[Server 2. Server settings]\n";
        using (var s = new Scene(serverConfig: decides + "AllowTargetMarks = false\n"))
            Assert.True(s.Logged("for all players. The settings in sections 4 to 7 of your config have no effect here, except the mark key and the look of the mark icon. Marking targets is switched off on this server."));
        using (var s = new Scene(serverConfig: decides + "MarkedTargetsImmortal = true\n"))
        {
            Assert.True(s.Logged("Marked targets are immortal on this server."));
            Assert.True(ClientLink.MarksAreImmortal(s.Player.World));
        }
    }

    [Fact]
    public void WithoutAServerPart_NothingIsSentAndTheMarkKeySaysSo()
    {
        // Only the client half loads, so no greeting ever arrives.
        using var s = new Scene(withServer: false);
        var unit = s.Unit(40f);
        s.Frames(40);
        s.Mark(unit);
        // After 80 frames the client logs that no server part greeted, the mark key logs that the
        // server lacks the mod, and no settings go out.
        Assert.True(s.Logged("no ConVicted server part has greeted so far"));
        Assert.True(s.Logged("Mark key pressed, but the server does not run ConVicted"));
        Assert.False(s.Logged("Target protection settings sent"));
        Assert.Empty(s.Player.Chat);
    }

    [Fact]
    public void Hotkey_FiresOnlyWithExactlyItsModifier()
    {
        using var s = new Scene(clientConfig: "[7. Protection C - Marked targets]\nMarkTargetKeyModifier = Shift\n");
        var unit = s.Unit(40f);
        s.Frames(2);
        s.Player.Hover(unit);
        s.Press(KeyCode.F4);
        // A plain F4, and F4 with both Shift and Control, fail: the configured modifier must be
        // the only one held.
        s.Press(KeyCode.F4, KeyCode.LeftShift, KeyCode.LeftControl);
        Assert.False(TargetMarks.IsMarked(s.Player.GhostOf(unit)));
        // Right Shift counts as Shift too.
        s.Press(KeyCode.F4, KeyCode.RightShift);
        Assert.True(TargetMarks.IsMarked(s.Player.GhostOf(unit)));
    }
}
