/*
 * Holds the protection options with their defaults, converts them to and from one space-separated
 * text line, and gives a readable summary. ToWire writes eleven fields in a fixed order and
 * TryParse reads them back by position, so the two must change together whenever a field is added.
 */
using System.Globalization;

namespace ConVicted;

/// <summary>
/// The protection settings exchanged as a single line of space separated fields:
/// "set", the format version, then the values in a fixed order.
/// </summary>
internal class ProtectionSettings
{
    internal const int WireVersion = 5;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal bool AutoProtect = true;
    internal float MinBloodQuality = 80f;
    internal float FloorPercent = 28f;
    internal bool DominateReaction = true;
    internal DominateAction Action = DominateAction.KillAllMinions;
    internal DominateTrigger Trigger = DominateTrigger.OnDominateStanceActivated;
    internal bool MarkedImmortal;
    internal bool Diagnostics;
    internal int MaxMarks = 2;

    internal string ToWire()
    {
        // Field positions are 0 "set", 1 version, 2 AutoProtect, 3 MinBloodQuality, 4
        // FloorPercent, 5 DominateReaction, 6 Action, 7 Trigger, 8 MarkedImmortal, 9 Diagnostics
        // and 10 MaxMarks. Invariant culture keeps a dot as the decimal separator, and "0.##"
        // drops trailing zeros, so 80 is written as "80" and 28.5 as "28.5".
        return string.Join(" ", new[]
        {
            "set",
            WireVersion.ToString(Inv),
            AutoProtect ? "1" : "0",
            MinBloodQuality.ToString("0.##", Inv),
            FloorPercent.ToString("0.##", Inv),
            DominateReaction ? "1" : "0",
            ((int)Action).ToString(Inv),
            ((int)Trigger).ToString(Inv),
            MarkedImmortal ? "1" : "0",
            Diagnostics ? "1" : "0",
            MaxMarks.ToString(Inv),
        });
    }

    /// <summary>Parses the fields of a wire line; the trailing fields are optional and fall back to their defaults.</summary>
    internal static bool TryParse(string[] parts, out ProtectionSettings settings)
    {
        settings = null;
        // Fields up to the trigger at index 7 are required, while fields 8 to 10 may be absent.
        if (parts.Length < 8) return false;
        if (!float.TryParse(parts[3], NumberStyles.Float, Inv, out float minQuality)) return false;
        if (!float.TryParse(parts[4], NumberStyles.Float, Inv, out float floor)) return false;
        if (!int.TryParse(parts[6], NumberStyles.Integer, Inv, out int action)) return false;
        if (!int.TryParse(parts[7], NumberStyles.Integer, Inv, out int trigger)) return false;
        // An action or trigger number outside its enum rejects the whole line.
        if (!Enum.IsDefined(typeof(DominateAction), action) || !Enum.IsDefined(typeof(DominateTrigger), trigger)) return false;

        int maxMarks = 2;
        // A missing or unreadable mark count keeps 2, and a parsed one is clamped to 1 to 50, so 0
        // becomes 1.
        if (parts.Length > 10 && int.TryParse(parts[10], NumberStyles.Integer, Inv, out int marks))
            maxMarks = Math.Max(1, Math.Min(50, marks));

        // A flag is on only for exactly "1". Quality is clamped to 0 to 100 and the floor to 1 to
        // 100, so 120 becomes 100.
        settings = new ProtectionSettings
        {
            AutoProtect = parts[2] == "1",
            MinBloodQuality = Math.Max(0f, Math.Min(100f, minQuality)),
            FloorPercent = Math.Max(1f, Math.Min(100f, floor)),
            DominateReaction = parts[5] == "1",
            Action = (DominateAction)action,
            Trigger = (DominateTrigger)trigger,
            MarkedImmortal = parts.Length > 8 && parts[8] == "1",
            Diagnostics = parts.Length > 9 && parts[9] == "1",
            MaxMarks = maxMarks,
        };
        return true;
    }

    internal string Describe()
    {
        return $"auto protection {(AutoProtect ? "on" : "off")} (blood quality >= {MinBloodQuality.ToString("0.##", Inv)} %, floor {FloorPercent.ToString("0.##", Inv)} % HP), "
            + $"Dominate reaction {(DominateReaction ? "on" : "off")} ({Action}, {Trigger}), marked units immortal {(MarkedImmortal ? "on" : "off")}, at most {MaxMarks} mark(s), diagnostics {(Diagnostics ? "on" : "off")}";
    }
}

/// <summary>What the Dominate reaction does to the player's minions; sent by number.</summary>
internal enum DominateAction { KillAllMinions, MinionsDealNoDamage }

/// <summary>What starts the Dominate reaction; sent by number.</summary>
internal enum DominateTrigger { OnDominateStanceActivated, OnSubdueBeamCast }
