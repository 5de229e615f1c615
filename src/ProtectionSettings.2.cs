using System;
using System.Globalization;

namespace ConVicted
{
	// The protection settings as they travel from the client part to the server part ("set" message).
	internal class ProtectionSettings
	{
		internal bool MarkedImmortal;     // "MarkedTargetsImmortal"
		internal bool Diagnostics; // "LogDiagnostics"

		internal string ToWire()
		{
			// TryParse reads these fields by position, so the order here is the wire format. New
			// fields can only go at the end, as optional ones. Invariant culture with "0.##"
			// always writes a dot as the decimal separator: 80 goes out as "80", 28.5 as "28.5".
			return string.Join(" ",
				"set",
				5.ToString(Inv),
				AutoProtect ? "1" : "0",
				MinBloodQuality.ToString("0.##", Inv),
				FloorPercent.ToString("0.##", Inv),
				DominateReaction ? "1" : "0",
				((int)Action).ToString(Inv),
				((int)Trigger).ToString(Inv),
				MarkedImmortal ? "1" : "0",
				Diagnostics ? "1" : "0",
				MaxMarks.ToString(Inv));
		}

		/// <summary>
		/// Fields 2 to 7 are required, and 8 to 10 may be missing. An unparsable number or an
		/// undefined enum value rejects the whole message, while a number outside its range is
		/// clamped instead.
		/// </summary>
		internal static bool TryParse(string[] parts, out ProtectionSettings settings)
		{
			settings = null;

			// parts[1] is the number of fields after it; the trailing fields are optional and take their defaults when missing.
			if (parts.Length < 8)
				return false;

			if (!float.TryParse(parts[3], NumberStyles.Float, Inv, out float minBloodQuality))
				return false;

			if (!float.TryParse(parts[4], NumberStyles.Float, Inv, out float floor))
				return false;

			if (!int.TryParse(parts[6], NumberStyles.Integer, Inv, out int action))
				return false;

			if (!int.TryParse(parts[7], NumberStyles.Integer, Inv, out int trigger))
				return false;

			if (!Enum.IsDefined(typeof(DominateAction), action) || !Enum.IsDefined(typeof(DominateTrigger), trigger))
				return false;

			settings = new ProtectionSettings
			{
				AutoProtect = parts[2] == "1",
				MinBloodQuality = Math.Max(0f, Math.Min(100f, minBloodQuality)),
				FloorPercent = Math.Max(1f, Math.Min(100f, floor)),
				DominateReaction = parts[5] == "1",
				Action = (DominateAction)action,
				Trigger = (DominateTrigger)trigger,
				MarkedImmortal = parts.Length > 8 && parts[8] == "1",
				Diagnostics = parts.Length > 9 && parts[9] == "1",
				MaxMarks = parts.Length > 10 && int.TryParse(parts[10], NumberStyles.Integer, Inv, out int markCount)
					? Math.Max(1, Math.Min(50, markCount))
					: 2,
			};

			return true;
		}

		internal string Describe()
		{
			return $"auto protection {(AutoProtect ? "on" : "off")} (blood quality >= {MinBloodQuality.ToString("0.##", Inv)} %, floor {FloorPercent.ToString("0.##", Inv)} % HP), " +
				$"Dominate reaction {(DominateReaction ? "on" : "off")} ({Action}, {Trigger}), marked units immortal {(MarkedImmortal ? "on" : "off")}, at most {MaxMarks} mark(s), diagnostics {(Diagnostics ? "on" : "off")}";
		}

		internal bool AutoProtect = true;
		internal float MinBloodQuality = 80f;
		internal float FloorPercent = 28f;
		internal bool DominateReaction = true;
		internal DominateAction Action = DominateAction.KillAllMinions;
		internal DominateTrigger Trigger = DominateTrigger.OnDominateStanceActivated;
		internal int MaxMarks = 2;

		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	}
}
