// Stand-in for Dynamo for Revit's RevitNodes library (Revit.Elements): the wrappers that Dynamo graphs pass around.
using System;
using System.Globalization;
using Revit.GeometryConversion;
using RevitServices.Persistence;
using DB = Autodesk.Revit.DB;
using DS = Autodesk.DesignScript.Geometry;

namespace Revit.Elements
{
    public abstract class Element : IDisposable, IFormattable
    {
        private readonly DB.Element wrapped;

        /// <summary>For wrappers that keep their Revit element themselves.</summary>
        protected Element() { }

        internal Element(DB.Element element) { wrapped = element; InternalElementId = element.Id; InternalUniqueId = element.UniqueId; }

        public virtual DB.Element InternalElement => wrapped;

        protected DB.ElementId InternalElementId { get; set; }

        protected string InternalUniqueId { get; set; }

        /// <summary>The element's id number.</summary>
        public long Id => InternalElement.Id.Value;

        public string UniqueId => InternalElement.UniqueId;

        public string Name => InternalElement.Name;

        /// <summary>The box around the element in Dynamo's length unit.</summary>
        public Autodesk.DesignScript.Geometry.BoundingBox BoundingBox => InternalElement.get_BoundingBox(null)?.ToProtoType();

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
        internal UnknownElement(DB.Element element) : base(element) { }
    }

    public class Level : Element
    {
        internal Level(DB.Level level) : base(level) { }

        internal DB.Level InternalLevel => (DB.Level)InternalElement;

        /// <summary>The elevation in Dynamo's length unit.</summary>
        public double Elevation => UnitConverter.ToDynamo(InternalLevel.Elevation, true);

        /// <summary>The elevation above the project base point in Dynamo's length unit.</summary>
        public double ProjectElevation => UnitConverter.ToDynamo(InternalLevel.ProjectElevation, true);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Level(Name = {0}, Elevation = {1})", Name, Elevation);
    }

    public class Grid : Element
    {
        internal Grid(DB.Grid grid) : base(grid) { }

        public override string ToString() => $"Grid(Name = {Name})";
    }

    /// <summary>A beam or a column (Dynamo wraps both as structural framing).</summary>
    public class StructuralFraming : Element
    {
        internal StructuralFraming(DB.FamilyInstance instance) : base(instance) { }

        /// <summary>A beam of the type along the curve, with the level as its reference level, in the current document.</summary>
        public static StructuralFraming BeamByCurve(DS.Curve curve, Level level, FamilyType structuralFramingType)
        {
            CheckArguments(curve, level, structuralFramingType);
            var beam = new DB.FamilyInstance(structuralFramingType.InternalFamilySymbol, curve.ToRevitType(), level.InternalLevel);
            return new StructuralFraming(CurrentDocument.AddElement(beam));
        }

        /// <summary>A column of the type along the line, from the level to the document's level closest to the line's top.</summary>
        public static StructuralFraming ColumnByCurve(DS.Curve curve, Level level, FamilyType structuralColumnType)
        {
            CheckArguments(curve, level, structuralColumnType);
            var line = curve.ToRevitType();
            double top = Math.Max(line.GetEndPoint(0).Z, line.GetEndPoint(1).Z);
            var topLevel = (DB.Level)CurrentDocument.GetElement(CurrentDocument.LevelClosestTo(top));
            var column = new DB.FamilyInstance(structuralColumnType.InternalFamilySymbol, line, level.InternalLevel, topLevel);
            return new StructuralFraming(CurrentDocument.AddElement(column));
        }

        private static DB.Document CurrentDocument => DocumentManager.Instance.CurrentDBDocument;

        private static void CheckArguments(DS.Curve curve, Level level, FamilyType type)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (level == null) throw new ArgumentNullException(nameof(level));
            if (type == null) throw new ArgumentNullException(nameof(type));
        }

        public override string ToString() => $"StructuralFraming(Name = {Name})";
    }

    public class Wall : Element
    {
        internal Wall(DB.Wall wall) : base(wall) { }

        public override string ToString() => $"Wall(Name = {Name})";
    }

    public class Floor : Element
    {
        internal Floor(DB.Floor floor) : base(floor) { }

        public override string ToString() => $"Floor(Name = {Name})";
    }

    /// <summary>A family type, such as a beam or column section.</summary>
    public class FamilyType : Element
    {
        internal FamilyType(DB.FamilySymbol symbol) : base(symbol) { }

        internal DB.FamilySymbol InternalFamilySymbol => (DB.FamilySymbol)InternalElement;

        public override string ToString() => $"FamilyType(Name = {Name})";
    }

    public class WallType : Element
    {
        internal WallType(DB.WallType wallType) : base(wallType) { }

        public override string ToString() => $"WallType(Name = {Name})";
    }

    public class FloorType : Element
    {
        internal FloorType(DB.FloorType floorType) : base(floorType) { }

        public override string ToString() => $"FloorType(Name = {Name})";
    }

    public static class ElementSelector
    {
        /// <summary>The current document's element of the id, wrapped; an exception when there is none.</summary>
        public static Element ByElementId(long elementId, bool isRevitOwned = true)
        {
            var element = DocumentManager.Instance.CurrentDBDocument.GetElement(new DB.ElementId(elementId));
            return element?.ToDSType(isRevitOwned) ?? throw new ArgumentException($"Could not find element {elementId}.");
        }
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
