// Stand-in for the Revit API (Autodesk.Revit.DB): unit identifiers, a document's units and conversions.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public string TypeId { get; }

        public ForgeTypeId() : this(string.Empty) { }

        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        /// <summary>True for the empty identifier (no unit, no symbol).</summary>
        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is object && TypeId == other.TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.0");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.0");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.0");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.0");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.0");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.0");
        public static ForgeTypeId SquareCentimeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareCentimeters-1.0.0");
        public static ForgeTypeId SquareMillimeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMillimeters-1.0.0");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.0");
        public static ForgeTypeId SquareInches { get; } = new ForgeTypeId("autodesk.unit.unit:squareInches-1.0.0");
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId unitTypeId;

        private ForgeTypeId symbolTypeId = new ForgeTypeId();

        public FormatOptions(ForgeTypeId unitTypeId) { this.unitTypeId = unitTypeId; }

        public FormatOptions(FormatOptions other) : this(other.unitTypeId)
        {
            symbolTypeId = other.symbolTypeId;
            Accuracy = other.Accuracy;
        }

        public ForgeTypeId GetUnitTypeId() => unitTypeId;

        /// <summary>The unit symbol written after formatted values; empty (none) by default.</summary>
        public ForgeTypeId GetSymbolTypeId() => symbolTypeId;

        /// <summary>
        /// Null becomes the empty id and any symbol is kept; Revit's FormatOptions throws for a
        /// null argument and for a symbol that is not valid for the unit.
        /// </summary>
        public void SetSymbolTypeId(ForgeTypeId symbolTypeId) { this.symbolTypeId = symbolTypeId ?? new ForgeTypeId(); }

        /// <summary>The step values are rounded to.</summary>
        public double Accuracy { get; set; } = 0.001;

        /// <summary>The symbols a unit may be shown with: none (the empty id) and its own.</summary>
        public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId) =>
            UnitFormatUtils.SymbolOf(unitTypeId) is string symbol
                ? new List<ForgeTypeId> { new ForgeTypeId(), new ForgeTypeId("autodesk.unit.symbol:" + symbol) }
                : new List<ForgeTypeId> { new ForgeTypeId() };
    }

    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> formatOptions = new Dictionary<ForgeTypeId, FormatOptions>();

        /// <summary>A copy of the spec's format options; a spec that has none is shown in feet, an area in the square of the length unit.</summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (formatOptions.TryGetValue(specTypeId, out var options)) return new FormatOptions(options);
            return new FormatOptions(specTypeId == SpecTypeId.Area ? UnitFormatUtils.SquareOf(GetFormatOptions(SpecTypeId.Length).GetUnitTypeId()) : UnitTypeId.Feet);
        }

        /// <summary>
        /// The options are stored with no check; Revit throws when the spec cannot have format
        /// options or the options do not suit it.
        /// </summary>
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) { formatOptions[specTypeId] = options; }
    }

    public static class UnitUtils
    {
        /// <summary>Length of one unit in feet (Revit's internal length unit).</summary>
        private static readonly Dictionary<ForgeTypeId, double> feetPerUnit = new Dictionary<ForgeTypeId, double>
        {
            { UnitTypeId.Feet, 1.0 },
            { UnitTypeId.Inches, 1.0 / 12.0 },
            { UnitTypeId.Meters, 1.0 / 0.3048 },
            { UnitTypeId.Centimeters, 0.01 / 0.3048 },
            { UnitTypeId.Millimeters, 0.001 / 0.3048 },
        };

        /// <summary>
        /// True only for the five length units; Revit's UnitUtils.IsUnit is true for every unit
        /// identifier, areas included.
        /// </summary>
        public static bool IsUnit(ForgeTypeId unitTypeId) => unitTypeId != null && feetPerUnit.ContainsKey(unitTypeId);

        /// <summary>
        /// Converts lengths only, so area units throw here; Revit's UnitUtils also converts areas,
        /// throwing only for units of different kinds.
        /// </summary>
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId)
        {
            if (!IsUnit(currentUnitTypeId) || !IsUnit(desiredUnitTypeId))
            {
                throw new ArgumentException("The unit is not a length unit.");
            }
            return value * feetPerUnit[currentUnitTypeId] / feetPerUnit[desiredUnitTypeId];
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => Convert(value, unitTypeId, UnitTypeId.Feet);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => Convert(value, UnitTypeId.Feet, unitTypeId);
    }
}
