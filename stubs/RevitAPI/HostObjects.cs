// Stand-in for the Revit API (Autodesk.Revit.DB): wall and floor types with compound structures, and host objects' openings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }

        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        /// <summary>Thickness in feet.</summary>
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        internal CompoundStructureLayer Clone() => new CompoundStructureLayer(Width, Function, MaterialId);
    }

    /// <summary>The layers of a wall or floor type, from the exterior (top) to the interior (bottom).</summary>
    public class CompoundStructure
    {
        private List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
        private int? structuralMaterialIndex;

        private CompoundStructure() { }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            var structure = new CompoundStructure();
            structure.SetLayers(layers);
            return structure;
        }

        public IList<CompoundStructureLayer> GetLayers() => layers.Select(l => l.Clone()).ToList();

        public void SetLayers(IList<CompoundStructureLayer> newLayers)
        {
            if (newLayers == null) throw new ArgumentNullException(nameof(newLayers));
            if (newLayers.Any(l => l == null || l.Width < 0)) throw new ArgumentException("Every layer needs a width of zero or more.");
            layers = newLayers.Select(l => l.Clone()).ToList();
            structuralMaterialIndex = null;
        }

        /// <summary>The total thickness in feet.</summary>
        public double GetWidth() => layers.Sum(l => l.Width);

        /// <summary>The index of the layer whose material is the structural one: by default the first structure layer; -1 for none.</summary>
        public int StructuralMaterialIndex
        {
            get => structuralMaterialIndex ?? layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
            set
            {
                if (value < -1 || value >= layers.Count) throw new ArgumentOutOfRangeException(nameof(value));
                structuralMaterialIndex = value;
            }
        }

        /// <summary>The thickness of the structure layers.</summary>
        internal double StructuralWidth => layers.Where(l => l.Function == MaterialFunctionAssignment.Structure).Sum(l => l.Width);

        internal CompoundStructure Clone() =>
            new CompoundStructure { layers = layers.Select(l => l.Clone()).ToList(), structuralMaterialIndex = structuralMaterialIndex };
    }

    /// <summary>A type of host objects (walls, floors) made of a compound structure.</summary>
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure structure;

        public HostObjAttributes() { }

        public HostObjAttributes(CompoundStructure structure) { SetCompoundStructure(structure); }

        /// <summary>A copy of the type's layers (null when it has none); change them with SetCompoundStructure.</summary>
        public CompoundStructure GetCompoundStructure() => structure?.Clone();

        public void SetCompoundStructure(CompoundStructure newStructure) { structure = newStructure?.Clone(); }

        /// <summary>The total thickness in feet.</summary>
        internal double Thickness => structure?.GetWidth() ?? 0;

        internal double StructuralThickness => structure?.StructuralWidth ?? 0;
    }

    /// <summary>A wall type. Parameters: WALL_ATTR_WIDTH_PARAM (read-only: the compound structure's width).</summary>
    public class WallType : HostObjAttributes
    {
        public WallType() { }

        public WallType(CompoundStructure structure) : base(structure) { }

        public double Width => Thickness;

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_Walls;

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForDouble(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, () => Width);
        }

        internal override IEnumerable<ElementId> DependentIds() =>
            Document?.Elements.OfType<Wall>().Where(w => w.WallType == this).Select(w => w.Id) ?? Enumerable.Empty<ElementId>();
    }

    /// <summary>
    /// A floor type, or a foundation slab type (IsFoundationSlab: its floors are of the structural foundation category).
    /// Parameters: FLOOR_ATTR_THICKNESS_PARAM (the compound structure's width) and STRUCTURAL_FLOOR_CORE_THICKNESS
    /// (the width of its structure layers), both read-only.
    /// </summary>
    public class FloorType : HostObjAttributes
    {
        public FloorType() { }

        public FloorType(CompoundStructure structure) : base(structure) { }

        /// <summary>
        /// This stub lets IsFoundationSlab be set; in Revit it is read-only and fixed by the type.
        /// </summary>
        public bool IsFoundationSlab { get; set; }

        internal override BuiltInCategory BuiltInCategoryOf => IsFoundationSlab ? BuiltInCategory.OST_StructuralFoundation : BuiltInCategory.OST_Floors;

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForDouble(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, () => Thickness);
            yield return ParameterBinding.ForDouble(BuiltInParameter.STRUCTURAL_FLOOR_CORE_THICKNESS, () => StructuralThickness);
        }

        internal override IEnumerable<ElementId> DependentIds() =>
            Document?.Elements.OfType<Floor>().Where(f => f.FloorType == this).Select(f => f.Id) ?? Enumerable.Empty<ElementId>();
    }

    /// <summary>An element that hosts openings (walls, floors).</summary>
    public class HostObject : Element
    {
        /// <summary>
        /// FindInserts below ignores includeShadows, includeEmbeddedWalls and
        /// includeSharedEmbeddedInserts, so only addRectOpenings changes its result. Revit uses
        /// those flags and can also return shadows, embedded walls and shared embedded inserts.
        /// </summary>
        internal IEnumerable<Opening> Openings =>
            Document?.Elements.OfType<Opening>().Where(o => o.Host == this) ?? Enumerable.Empty<Opening>();

        /// <summary>The openings cut in the host (the rectangular wall openings only with addRectOpenings) and the family instances it hosts.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Openings.Where(o => addRectOpenings || !o.IsRectBoundary).Select(o => o.Id)
                .Concat(Document?.Elements.OfType<FamilyInstance>().Where(i => i.Host == this).Select(i => i.Id) ?? Enumerable.Empty<ElementId>()).ToList();

        internal override IEnumerable<ElementId> DependentIds() => Openings.Select(o => o.Id);

        /// <summary>A chain of curves (in any order and direction) as one closed polygon, or an exception.</summary>
        internal static List<XYZ> ClosedPolygon(IEnumerable<Curve> curves)
        {
            var remaining = curves.ToList();
            if (remaining.Count == 0) throw new ArgumentException("The profile is empty.");
            var chain = new List<Curve> { remaining[0] };
            remaining.RemoveAt(0);
            while (remaining.Count > 0)
            {
                var end = chain[chain.Count - 1].GetEndPoint(1);
                int next = remaining.FindIndex(c => c.GetEndPoint(0).IsAlmostEqualTo(end, Tolerances.Vertex) || c.GetEndPoint(1).IsAlmostEqualTo(end, Tolerances.Vertex));
                if (next < 0) throw new ArgumentException("The profile's curves do not make a chain.");
                var curve = remaining[next];
                remaining.RemoveAt(next);
                chain.Add(curve.GetEndPoint(0).IsAlmostEqualTo(end, Tolerances.Vertex) ? curve : curve.CreateReversed());
            }
            var loop = CurveLoop.Create(chain);
            if (loop.IsOpen()) throw new ArgumentException("The profile is not closed.");
            return GeometryMath.Polygon(loop);
        }
    }

    /// <summary>
    /// An opening cut through a wall or a floor. A wall's opening is a polygon in the wall's plane (a rectangle for
    /// rectangular openings), a floor's is a loop seen from above.
    /// </summary>
    public class Opening : Element
    {
        internal Opening(HostObject host, IList<(double U, double V)> polygon, bool isRectangular, CurveArray curves)
        {
            Host = host;
            Polygon = polygon.ToList();
            IsRectBoundary = isRectangular;
            this.curves = curves;
        }

        private readonly CurveArray curves;

        /// <summary>The opening's polygon in its host's coordinates: along a wall and up, or x and y under a floor.</summary>
        internal List<(double U, double V)> Polygon { get; }

        public Element Host { get; }

        public bool IsRectBoundary { get; }

        /// <summary>A rectangular opening's two opposite corners on the wall's centre plane.</summary>
        public IList<XYZ> BoundaryRect =>
            IsRectBoundary && Host is Wall wall ? new List<XYZ> { wall.PointAt(Polygon[0].U, Polygon[0].V), wall.PointAt(Polygon[2].U, Polygon[2].V) } : new List<XYZ>();

        /// <summary>The opening's boundary: the given curves; null for a rectangular opening, whose corners BoundaryRect gives.</summary>
        public CurveArray BoundaryCurves => curves;

        internal override BuiltInCategory BuiltInCategoryOf => Host is Wall ? BuiltInCategory.OST_SWallRectOpening : BuiltInCategory.OST_FloorOpening;
    }
}
