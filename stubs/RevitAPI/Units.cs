// Stand-in for Revit's API (RevitAPI.dll): units. The internal length unit is the foot; unit
// conversions use the exact factors (1 ft = 0.3048 m = 12 in).
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? string.Empty;
        }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other) => other is not null && TypeId == other.TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();

        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        /// <summary>
        /// Public in Revit; internal here, so callers outside this assembly cannot name
        /// centimeters.
        /// </summary>
        internal static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    public enum UnitSystem
    {
        Imperial = 0,
        Metric = 1
    }

    public static class UnitUtils
    {
        // Length of one unit in feet, with the symbol Revit shows after a formatted value.
        internal static readonly (ForgeTypeId Unit, double Feet, string Symbol, string[] Names, int Decimals)[] LengthUnits =
        {
            (UnitTypeId.Feet, 1.0, "'", new[] { "'", "ft", "feet", "foot" }, 2),
            (UnitTypeId.Inches, 1.0 / 12.0, "\"", new[] { "\"", "in", "inch", "inches" }, 2),
            (UnitTypeId.Meters, 1.0 / 0.3048, " m", new[] { "m" }, 2),
            (UnitTypeId.Centimeters, 0.01 / 0.3048, " cm", new[] { "cm" }, 1),
            (UnitTypeId.Millimeters, 0.001 / 0.3048, " mm", new[] { "mm" }, 0),
        };

        internal static double FeetPerUnit(ForgeTypeId unitTypeId)
        {
            foreach (var unit in LengthUnits)
            {
                if (unit.Unit == unitTypeId)
                    return unit.Feet;
            }
            throw new Exceptions.ArgumentException($"unitTypeId {unitTypeId} is not a valid unit identifier.");
        }

        /// <summary>
        /// Only the five length units listed above convert here; any other unit, such as an angle
        /// unit that Revit converts, throws ArgumentException.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            return value * FeetPerUnit(unitTypeId);
        }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            return value / FeetPerUnit(unitTypeId);
        }
    }

    public class FormatOptions
    {
        ForgeTypeId unitTypeId;

        public FormatOptions(ForgeTypeId unitTypeId)
        {
            UnitUtils.FeetPerUnit(unitTypeId);
            this.unitTypeId = unitTypeId;
        }

        public ForgeTypeId GetUnitTypeId() => unitTypeId;
    }

    public class FormatValueOptions
    {
        public bool AppendUnitSymbol { get; set; }
    }

    public class Units
    {
        readonly Dictionary<ForgeTypeId, FormatOptions> formats = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            // Only the length spec exists here, so GetFormatOptions and SetFormatOptions throw for
            // any other spec that Revit's Units accept.
            formats[SpecTypeId.Length] = new FormatOptions(unitSystem == UnitSystem.Metric ? UnitTypeId.Millimeters : UnitTypeId.Feet);
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (!formats.TryGetValue(specTypeId, out FormatOptions options))
                throw new Exceptions.ArgumentException($"specTypeId {specTypeId} is not a spec identifier.");
            return new FormatOptions(options.GetUnitTypeId());
        }

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options)
        {
            if (!formats.ContainsKey(specTypeId))
                throw new Exceptions.ArgumentException($"specTypeId {specTypeId} is not a spec identifier.");
            formats[specTypeId] = new FormatOptions(options.GetUnitTypeId());
        }

        internal Units Copy()
        {
            var copy = new Units(UnitSystem.Imperial);
            foreach (var pair in formats)
                copy.formats[pair.Key] = new FormatOptions(pair.Value.GetUnitTypeId());
            return copy;
        }
    }

    public static class UnitFormatUtils
    {
        // Formats a value in internal units in the unit the Units give for the spec.
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions options)
        {
            var unitId = units.GetFormatOptions(specTypeId).GetUnitTypeId();
            var unit = UnitUtils.LengthUnits.First(u => u.Unit == unitId);
            // forEditing is ignored and the decimals are fixed per unit: 10.5 ft gives "10.50'"
            // with the symbol. Revit takes accuracy and rounding from the format options.
            string text = (value / unit.Feet).ToString("F" + unit.Decimals, CultureInfo.InvariantCulture);
            return options != null && options.AppendUnitSymbol ? text + unit.Symbol : text;
        }

        // Parses a number with an optional unit symbol ("12.5", "12.5 m", "3'"); a number without a
        // symbol is read in the unit the Units give for the spec. The result is in internal units.
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value, out string message)
        {
            value = 0;
            message = null;
            string text = (stringToParse ?? string.Empty).Trim();
            double feetPerUnit = UnitUtils.FeetPerUnit(units.GetFormatOptions(specTypeId).GetUnitTypeId());
            // Unlike Revit, no mixed units or arithmetic are read: "3' 6"" loses only the inch
            // mark and then fails to parse.
            foreach (var unit in UnitUtils.LengthUnits.OrderByDescending(u => u.Names.Max(n => n.Length)))
            {
                string name = unit.Names.FirstOrDefault(n => text.EndsWith(n, StringComparison.OrdinalIgnoreCase));
                if (name != null && text.Length > name.Length && !char.IsLetter(text[text.Length - name.Length - 1]))
                {
                    text = text.Substring(0, text.Length - name.Length).Trim();
                    feetPerUnit = unit.Feet;
                    break;
                }
            }
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                message = "The value is not a valid number.";
                return false;
            }
            value = number * feetPerUnit;
            return true;
        }
    }
}
