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
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.0");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.0");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.0");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.0");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.0");
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId unitTypeId;

        public FormatOptions(ForgeTypeId unitTypeId) { this.unitTypeId = unitTypeId; }

        public ForgeTypeId GetUnitTypeId() => unitTypeId;
    }

    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> formatOptions = new Dictionary<ForgeTypeId, FormatOptions>();

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            formatOptions.TryGetValue(specTypeId, out var options) ? options : new FormatOptions(UnitTypeId.Feet);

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

        public static bool IsUnit(ForgeTypeId unitTypeId) => unitTypeId != null && feetPerUnit.ContainsKey(unitTypeId);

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
