// Stand-in for the Revit API's units (Autodesk.Revit.DB): internal units are decimal feet, square
// feet and radians; a few display units convert to and from them for real.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }

        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
    }

    /// <summary>The project's display unit for each spec: millimetres, square metres and degrees.</summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, ForgeTypeId> _display = new Dictionary<ForgeTypeId, ForgeTypeId>
        {
            [SpecTypeId.Length] = UnitTypeId.Millimeters,
            [SpecTypeId.Area] = UnitTypeId.SquareMeters,
            [SpecTypeId.Angle] = UnitTypeId.Degrees,
        };

        public ForgeTypeId GetUnitTypeId(ForgeTypeId spec) =>
            spec != null && _display.TryGetValue(spec, out var unit) ? unit : new ForgeTypeId();
    }

    internal sealed class UnitInfo
    {
        public static readonly UnitInfo[] All =
        {
            new UnitInfo(UnitTypeId.Feet, SpecTypeId.Length, 1, "Feet", "ft", "'"),
            new UnitInfo(UnitTypeId.Meters, SpecTypeId.Length, 0.3048, "Meters", "m"),
            new UnitInfo(UnitTypeId.Millimeters, SpecTypeId.Length, 304.8, "Millimeters", "mm"),
            new UnitInfo(UnitTypeId.SquareMeters, SpecTypeId.Area, 0.09290304, "Square meters", "m²", "m2"),
            new UnitInfo(UnitTypeId.Degrees, SpecTypeId.Angle, 180 / Math.PI, "Degrees", "°", "deg"),
        };

        private UnitInfo(ForgeTypeId unit, ForgeTypeId spec, double perInternalUnit, string label, params string[] symbols)
        {
            Unit = unit;
            Spec = spec;
            PerInternalUnit = perInternalUnit;
            Label = label;
            Symbols = symbols;
        }

        public ForgeTypeId Unit { get; }
        public ForgeTypeId Spec { get; }
        public double PerInternalUnit { get; }
        public string Label { get; }
        public string[] Symbols { get; }

        /// <summary>
        /// Only the five units listed in All are known, so any other unit makes conversion and
        /// labelling throw. Revit's UnitUtils and LabelUtils handle every unit it defines.
        /// </summary>
        public static UnitInfo Of(ForgeTypeId unit) =>
            All.FirstOrDefault(u => u.Unit == unit) ?? throw new Exceptions.ArgumentException("Unknown unit: " + unit);
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) =>
            value * UnitInfo.Of(unitTypeId).PerInternalUnit;

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) =>
            value / UnitInfo.Of(unitTypeId).PerInternalUnit;
    }

    public static class LabelUtils
    {
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitInfo.Of(unitTypeId).Label;
    }

    public static class UnitFormatUtils
    {
        /// <summary>
        /// This stub reads only one plain number with a dot decimal, plus an optional symbol from a
        /// unit's Symbols; for example "2.5 m" gives 2.5 / 0.3048 ≈ 8.2021 ft. Revit's
        /// UnitFormatUtils.TryParse also reads formatted text such as feet and inches, which this
        /// stub rejects.
        /// </summary>
        private static readonly Regex NumberAndSymbol = new Regex(@"^\s*([-+]?(?:\d+\.?\d*|\.\d+))\s*(\S*)\s*$");

        /// <summary>Reads "2.5 m", or a bare number in the project's display unit for the spec,
        /// into internal units.</summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            var match = NumberAndSymbol.Match(stringToParse ?? "");
            if (!match.Success) return false;

            string symbol = match.Groups[2].Value;
            UnitInfo unit = symbol.Length == 0
                ? UnitInfo.All.FirstOrDefault(u => u.Unit == units.GetUnitTypeId(specTypeId))
                : UnitInfo.All.FirstOrDefault(u => u.Spec == specTypeId && u.Symbols.Contains(symbol));
            if (unit == null) return false;

            value = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / unit.PerInternalUnit;
            return true;
        }
    }
}
