// Stand-in for the Revit API (Autodesk.Revit.DB): formatting lengths and areas (given in feet and square feet) as text in a
// document's units.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class FormatValueOptions
    {
        private FormatOptions formatOptions;

        /// <summary>True until format options are set: the document's options for the spec are used.</summary>
        public bool UseDefault => formatOptions == null;

        public FormatOptions GetFormatOptions() => formatOptions;

        public void SetFormatOptions(FormatOptions formatOptions) { this.formatOptions = formatOptions; }
    }

    public static class UnitFormatUtils
    {
        // Length units: feet per unit and symbol; area units: square feet per unit and symbol.
        private static readonly Dictionary<ForgeTypeId, (double Feet, string Symbol)> table = new Dictionary<ForgeTypeId, (double, string)>
        {
            { UnitTypeId.Feet, (1, "ft") },
            { UnitTypeId.Inches, (1 / 12.0, "in") },
            { UnitTypeId.Meters, (1 / 0.3048, "m") },
            { UnitTypeId.Centimeters, (0.01 / 0.3048, "cm") },
            { UnitTypeId.Millimeters, (0.001 / 0.3048, "mm") },
            { UnitTypeId.SquareFeet, (1, "ft²") },
            { UnitTypeId.SquareInches, (1 / 144.0, "in²") },
            { UnitTypeId.SquareMeters, (1 / (0.3048 * 0.3048), "m²") },
            { UnitTypeId.SquareCentimeters, (1e-4 / (0.3048 * 0.3048), "cm²") },
            { UnitTypeId.SquareMillimeters, (1e-6 / (0.3048 * 0.3048), "mm²") },
        };

        private static readonly Dictionary<ForgeTypeId, ForgeTypeId> squares = new Dictionary<ForgeTypeId, ForgeTypeId>
        {
            { UnitTypeId.Feet, UnitTypeId.SquareFeet },
            { UnitTypeId.Inches, UnitTypeId.SquareInches },
            { UnitTypeId.Meters, UnitTypeId.SquareMeters },
            { UnitTypeId.Centimeters, UnitTypeId.SquareCentimeters },
            { UnitTypeId.Millimeters, UnitTypeId.SquareMillimeters },
        };

        internal static ForgeTypeId SquareOf(ForgeTypeId lengthUnit) => squares.TryGetValue(lengthUnit, out var square) ? square : UnitTypeId.SquareFeet;

        internal static string SymbolOf(ForgeTypeId unitTypeId) => unitTypeId != null && table.TryGetValue(unitTypeId, out var unit) ? unit.Symbol : null;

        /// <summary>A length (feet) or an area (square feet) in the units' format for the spec.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) => Format(units, specTypeId, value, forEditing, new FormatValueOptions());

        /// <summary>The value in the given format options' unit (the units' ones for the spec by default), rounded to their
        /// accuracy, followed by their symbol when they have one.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
        {
            var options = formatValueOptions == null || formatValueOptions.UseDefault ? units.GetFormatOptions(specTypeId) : formatValueOptions.GetFormatOptions();
            var unitTypeId = options.GetUnitTypeId();
            if (specTypeId == SpecTypeId.Area && squares.ContainsKey(unitTypeId)) unitTypeId = squares[unitTypeId];
            if (!table.TryGetValue(unitTypeId, out var unit)) throw new ArgumentException("The unit cannot be formatted.");
            int decimals = Math.Max(0, (int)Math.Round(-Math.Log10(options.Accuracy)));
            string text = (Math.Round(value / unit.Feet / options.Accuracy) * options.Accuracy).ToString("F" + decimals, CultureInfo.InvariantCulture);
            return options.GetSymbolTypeId().Empty() ? text : text + " " + SymbolOf(unitTypeId);
        }
    }
}
