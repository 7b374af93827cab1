// Stand-in for Dynamo for Revit's RevitNodes library (Revit.Elements): the wrappers that Dynamo graphs pass around.
using System;
using System.Globalization;
using Revit.GeometryConversion;
using DB = Autodesk.Revit.DB;

namespace Revit.Elements
{
    public abstract class Element : IDisposable, IFormattable
    {
        public abstract DB.Element InternalElement { get; }

        protected DB.ElementId InternalElementId { get; set; }

        protected string InternalUniqueId { get; set; }

        /// <summary>The element's id number.</summary>
        public long Id => InternalElement.Id.Value;

        public string UniqueId => InternalElement.UniqueId;

        public string Name => InternalElement.Name;

        /// <summary>Runs a wrapper's initialisation, as Dynamo does.</summary>
        protected void SafeInit(Action init) { init(); }

        public virtual void Dispose() { }

        /// <summary>Wrappers of the same Revit element are equal, as Dynamo hands out one wrapper per element.</summary>
        public override bool Equals(object obj) => obj is Element other && (ReferenceEquals(this, other) || InternalElementId != null && InternalElementId == other.InternalElementId);

        public override int GetHashCode() => InternalElementId?.GetHashCode() ?? 0;

        public override string ToString() => GetType().Name;

        public virtual string ToString(string format, IFormatProvider formatProvider) => ToString();
    }

    /// <summary>Any Revit element that has no dedicated wrapper.</summary>
    public class UnknownElement : Element
    {
        private readonly DB.Element element;

        internal UnknownElement(DB.Element element) { this.element = element; InternalElementId = element.Id; InternalUniqueId = element.UniqueId; }

        public override DB.Element InternalElement => element;
    }

    public class Level : Element
    {
        internal Level(DB.Level level) { InternalLevel = level; InternalElementId = level.Id; InternalUniqueId = level.UniqueId; }

        internal DB.Level InternalLevel { get; }

        public override DB.Element InternalElement => InternalLevel;

        /// <summary>The elevation in Dynamo's length unit.</summary>
        public double Elevation => UnitConverter.ToDynamo(InternalLevel.Elevation, true);

        /// <summary>The elevation above the project base point in Dynamo's length unit.</summary>
        public double ProjectElevation => UnitConverter.ToDynamo(InternalLevel.ProjectElevation, true);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Level(Name = {0}, Elevation = {1})", Name, Elevation);
    }

    public class Grid : Element
    {
        internal Grid(DB.Grid grid) { InternalGrid = grid; InternalElementId = grid.Id; InternalUniqueId = grid.UniqueId; }

        internal DB.Grid InternalGrid { get; }

        public override DB.Element InternalElement => InternalGrid;

        public override string ToString() => $"Grid(Name = {Name})";
    }

    /// <summary>A beam or a column (Dynamo wraps both as structural framing).</summary>
    public class StructuralFraming : Element
    {
        internal StructuralFraming(DB.FamilyInstance instance) { InternalFamilyInstance = instance; InternalElementId = instance.Id; InternalUniqueId = instance.UniqueId; }

        internal DB.FamilyInstance InternalFamilyInstance { get; }

        public override DB.Element InternalElement => InternalFamilyInstance;

        public override string ToString() => $"StructuralFraming(Name = {Name})";
    }

    public class Wall : Element
    {
        internal Wall(DB.Wall wall) { InternalWall = wall; InternalElementId = wall.Id; InternalUniqueId = wall.UniqueId; }

        internal DB.Wall InternalWall { get; }

        public override DB.Element InternalElement => InternalWall;

        public override string ToString() => $"Wall(Name = {Name})";
    }

    public class Floor : Element
    {
        internal Floor(DB.Floor floor) { InternalFloor = floor; InternalElementId = floor.Id; InternalUniqueId = floor.UniqueId; }

        internal DB.Floor InternalFloor { get; }

        public override DB.Element InternalElement => InternalFloor;

        public override string ToString() => $"Floor(Name = {Name})";
    }

    /// <summary>A family type, such as a beam or column section.</summary>
    public class FamilyType : Element
    {
        internal FamilyType(DB.FamilySymbol symbol) { InternalFamilySymbol = symbol; InternalElementId = symbol.Id; InternalUniqueId = symbol.UniqueId; }

        internal DB.FamilySymbol InternalFamilySymbol { get; }

        public override DB.Element InternalElement => InternalFamilySymbol;

        public override string ToString() => $"FamilyType(Name = {Name})";
    }

    public class WallType : Element
    {
        internal WallType(DB.WallType wallType) { InternalWallType = wallType; InternalElementId = wallType.Id; InternalUniqueId = wallType.UniqueId; }

        internal DB.WallType InternalWallType { get; }

        public override DB.Element InternalElement => InternalWallType;

        public override string ToString() => $"WallType(Name = {Name})";
    }

    public class FloorType : Element
    {
        internal FloorType(DB.FloorType floorType) { InternalFloorType = floorType; InternalElementId = floorType.Id; InternalUniqueId = floorType.UniqueId; }

        internal DB.FloorType InternalFloorType { get; }

        public override DB.Element InternalElement => InternalFloorType;

        public override string ToString() => $"FloorType(Name = {Name})";
    }

    public static class ElementWrapper
    {
        /// <summary>Wraps a Revit element in the matching Dynamo wrapper.</summary>
        public static Element ToDSType(this DB.Element element, bool isRevitOwned)
        {
            switch (element)
            {
                case null: return null;
                case DB.Level level: return new Level(level);
                case DB.Grid grid: return new Grid(grid);
                case DB.FamilyInstance instance: return new StructuralFraming(instance);
                case DB.Wall wall: return new Wall(wall);
                case DB.Floor floor: return new Floor(floor);
                case DB.FamilySymbol symbol: return new FamilyType(symbol);
                case DB.WallType wallType: return new WallType(wallType);
                case DB.FloorType floorType: return new FloorType(floorType);
                default: return new UnknownElement(element);
            }
        }
    }
}
