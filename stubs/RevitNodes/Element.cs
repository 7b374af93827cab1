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

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Level(Name = {0}, Elevation = {1})", Name, Elevation);
    }

    public class Grid : Element
    {
        internal Grid(DB.Grid grid) { InternalGrid = grid; InternalElementId = grid.Id; InternalUniqueId = grid.UniqueId; }

        internal DB.Grid InternalGrid { get; }

        public override DB.Element InternalElement => InternalGrid;

        public override string ToString() => $"Grid(Name = {Name})";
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
                default: return new UnknownElement(element);
            }
        }
    }
}
