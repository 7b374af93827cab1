// Stand-in for the Revit API (Autodesk.Revit.DB): elements, categories, locations, levels, grids, views and materials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public long Value { get; }

        public ElementId(long id) { Value = id; }

        public ElementId(int id) { Value = id; }

        /// <summary>The id of a built-in category.</summary>
        public ElementId(BuiltInCategory builtInCategory) { Value = (long)builtInCategory; }

        public bool Equals(ElementId other) => other is object && Value == other.Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    /// <summary>The built-in categories the library names, and those of the stand-in's own elements.</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        /// <summary>
        /// Apart from INVALID, these values are not Revit's; in Revit, OST_Walls is -2000011, for
        /// one.
        /// </summary>
        OST_AnalyticalMember = -2000100,
        OST_AnalyticalOpening,
        OST_AnalyticalPanel,
        OST_BoundaryConditions,
        OST_BraceStraight,
        OST_Columns,
        OST_FloorOpening,
        OST_Floors,
        OST_GenericModel,
        OST_Grids,
        OST_Levels,
        OST_Materials,
        OST_StructuralColumns,
        OST_StructuralFoundation,
        OST_StructuralFraming,
        OST_SWallRectOpening,
        OST_Views,
        OST_Walls,
        OST_AnalyticalNodes,
    }

    public class Category
    {
        internal Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
            // The name is built from the enum member's name, so it need not match Revit's category
            // names, which follow the language of the installation.
            Name = Regex.Replace(builtInCategory.ToString().Replace("OST_", string.Empty), "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>The category of a document (one object per category and document).</summary>
        public static Category GetCategory(Document document, BuiltInCategory builtInCategory) => document.GetCategory(builtInCategory);

        public BuiltInCategory BuiltInCategory { get; }

        public ElementId Id => new ElementId(BuiltInCategory);

        public string Name { get; }

        /// <summary>The category's material, used by its elements that have no material of their own; none by default.</summary>
        public Material Material { get; set; }
    }

    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Revit's unique ids start with a GUID before the hexadecimal id; this stub puts a fixed
        /// prefix there instead.
        /// </summary>
        public string UniqueId => "aa-" + Id.Value.ToString("x8");
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        public Category Category
        {
            get
            {
                var builtInCategory = BuiltInCategoryOf;
                if (builtInCategory == BuiltInCategory.INVALID) return null;
                return Document != null ? Document.GetCategory(builtInCategory) : new Category(builtInCategory);
            }
        }

        internal virtual BuiltInCategory BuiltInCategoryOf => BuiltInCategory.INVALID;

        /// <summary>The element's level (for the elements that have one).</summary>
        public virtual ElementId LevelId => ElementId.InvalidElementId;

        /// <summary>The element's location (a curve or a point), or null.</summary>
        public virtual Location Location => null;

        /// <summary>The element's type, or the invalid id.</summary>
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        /// <summary>The built-in parameter of the element, or null when the element does not have it.</summary>
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            var binding = Bindings().FirstOrDefault(b => b.Id == parameterId);
            return binding == null ? null : new Parameter(this, binding);
        }

        public IList<Parameter> GetOrderedParameters() => Bindings().Select(b => new Parameter(this, b)).ToList();

        /// <summary>The box around the element's geometry in model coordinates, or null when it has none or is hidden in the view.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => IsHidden(view) ? null : BoundingBoxXYZ.Of(BoundingPoints());

        /// <summary>Whether the element is hidden in the view.</summary>
        public bool IsHidden(View view) => view != null && view.HiddenIds.Contains(Id);

        /// <summary>The elements that depend on this one (those deleted with it and the analytical nodes it hosts) that pass the filter.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            DependentIds().Concat(Document?.AnalyticalNodes.HostedOn(this) ?? Enumerable.Empty<ElementId>())
                .Where(id => filter == null || filter.PassesFilter(Document?.GetElement(id))).ToList();

        /// <summary>The element's geometry in model coordinates, or null when it has none.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            // The options are ignored here; in Revit they change the geometry returned, such as
            // its detail level.
            var objects = BuildGeometry().ToList();
            return objects.Count == 0 ? null : new GeometryElement(objects);
        }

        internal virtual IEnumerable<ParameterBinding> Bindings() => Enumerable.Empty<ParameterBinding>();

        internal virtual IEnumerable<GeometryObject> BuildGeometry() => Enumerable.Empty<GeometryObject>();

        /// <summary>The points the element's bounding box encloses.</summary>
        internal virtual IEnumerable<XYZ> BoundingPoints() => BuildGeometry().SelectMany(GeometryElement.Vertices);

        /// <summary>The elements deleted with this one.</summary>
        internal virtual IEnumerable<ElementId> DependentIds() => Enumerable.Empty<ElementId>();

        /// <summary>An element of the same document, or null.</summary>
        internal T Get<T>(ElementId id) where T : Element => Document?.GetElement(id) as T;
    }

    /// <summary>A type of elements (a family symbol, a wall type, a floor type).</summary>
    public class ElementType : Element
    {
    }

    public class Location { }

    /// <summary>A location along a curve; setting the curve moves the element.</summary>
    public class LocationCurve : Location
    {
        private readonly Func<Curve> getCurve;
        private readonly Action<Curve> setCurve;

        internal LocationCurve(Func<Curve> getCurve, Action<Curve> setCurve)
        {
            this.getCurve = getCurve;
            this.setCurve = setCurve;
        }

        public Curve Curve
        {
            get => getCurve();
            set => setCurve(value ?? throw new ArgumentNullException(nameof(value)));
        }
    }

    /// <summary>A location at a point, with a rotation (radians) around the vertical axis.</summary>
    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point, double rotation)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; }
        public double Rotation { get; }
    }

    /// <summary>
    /// A level. Parameters: LEVEL_IS_STRUCTURAL (integer 0/1, from IsStructural).
    /// </summary>
    public class Level : Element
    {
        /// <summary>Elevation in feet from the level's elevation base (the project base point or the survey point).</summary>
        public double Elevation { get => ProjectElevation - ElevationBaseHeight; set => ProjectElevation = value + ElevationBaseHeight; }

        /// <summary>Elevation in feet in the model's internal coordinates.</summary>
        public double ProjectElevation { get; private set; }

        /// <summary>The height of the level's elevation base in the model's internal coordinates, in feet; 0 unless set.</summary>
        public double ElevationBaseHeight { get; set; }

        /// <summary>Whether the level is a structural (main) level; false unless set.</summary>
        public bool IsStructural { get; set; }

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_Levels;

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForInteger(BuiltInParameter.LEVEL_IS_STRUCTURAL, () => IsStructural ? 1 : 0,
                v => { if (v != 0 && v != 1) return false; IsStructural = v == 1; return true; });
        }
    }

    /// <summary>A grid line: a line or an arc.</summary>
    public class Grid : Element
    {
        public Curve Curve { get; set; }

        public bool IsCurved => Curve is Arc;

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_Grids;
    }

    /// <summary>A view: the elements hidden in it and its per-element graphic overrides.</summary>
    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        internal HashSet<ElementId> HiddenIds { get; } = new HashSet<ElementId>();

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_Views;

        public void HideElements(ICollection<ElementId> elementIds) => HiddenIds.UnionWith(elementIds);

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) { overrides[elementId] = overrideGraphicSettings; }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId, out var settings) ? settings : new OverrideGraphicSettings();
    }

    public class Material : Element
    {
        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_Materials;
    }
}
