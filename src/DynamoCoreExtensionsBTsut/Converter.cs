using Autodesk.Revit.DB;
using RevitServices.Persistence;

namespace DynamoCoreExtensionsBTsut
{
    /// <summary>
    /// Converts lengths between Revit's internal feet and the project's length unit, in which Dynamo geometry is given.
    /// </summary>
    public static class Converter
    {
        private static ForgeTypeId lengthUnitTypeId;

        /// <summary>
        /// The project's length unit; until it is set, the current document's length unit.
        /// </summary>
        public static ForgeTypeId LengthUnitTypeId
        {
            get => lengthUnitTypeId ?? DocumentManager.Instance.CurrentDBDocument?.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId() ?? UnitTypeId.Feet;
            set => lengthUnitTypeId = value;
        }

        /// <summary>
        /// A length in Revit's internal feet given in the project's length unit.
        /// </summary>
        public static double FromRevit(this double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, LengthUnitTypeId);
        }

        /// <summary>
        /// A length in the project's length unit given in Revit's internal feet.
        /// </summary>
        public static double ToRevit(this double value)
        {
            return UnitUtils.ConvertToInternalUnits(value, LengthUnitTypeId);
        }
    }
}
