// Stand-in for the Revit API (Autodesk.Revit.DB): direct shapes (elements holding given geometry), fill patterns, colours and
// a view's graphic overrides.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An element of a category whose geometry is the shape a caller gives it.</summary>
    public class DirectShape : Element
    {
        private readonly BuiltInCategory category;
        private List<GeometryObject> shape = new List<GeometryObject>();

        private DirectShape(BuiltInCategory category) { this.category = category; }

        /// <summary>A new direct shape of a built-in category (given by its id) in the document.</summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (!Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value)) throw new ArgumentException("The id is not a built-in category's.");
            return document.AddElement(new DirectShape((BuiltInCategory)categoryId.Value));
        }

        public string ApplicationId { get; set; } = string.Empty;

        public string ApplicationDataId { get; set; } = string.Empty;

        public void SetShape(IList<GeometryObject> geometryObjects) { shape = geometryObjects.ToList(); }

        internal override BuiltInCategory BuiltInCategoryOf => category;

        internal override IEnumerable<GeometryObject> BuildGeometry() => shape;
    }

    public class FillPattern
    {
        public FillPattern(string name, bool isSolidFill) { IsSolidFill = isSolidFill; }

        public bool IsSolidFill { get; }
    }

    /// <summary>A fill pattern of the document (every document has the solid fill).</summary>
    public class FillPatternElement : Element
    {
        private readonly FillPattern fillPattern;

        public FillPatternElement(FillPattern fillPattern) { this.fillPattern = fillPattern; }

        public FillPattern GetFillPattern() => fillPattern;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    /// <summary>How a view draws an element instead of its defaults.</summary>
    public class OverrideGraphicSettings
    {
        public Color SurfaceForegroundPatternColor { get; private set; }
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }

        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
    }
}
