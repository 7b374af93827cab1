// Stand-in for the Revit API (Autodesk.Revit.DB): beam, column, isolated footing, generic model and in-place wall types (box sections) and their instances.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A beam, column, isolated footing, generic model or in-place wall type with a rectangular section of a width (b) and a depth (h), in
    /// feet, and a structural material. Its geometry is that box, one foot long: a beam's, generic model's or in-place wall's along X
    /// (section in Y, Z), a column's or footing's along Z (section in X, Y).
    /// Parameters: STRUCTURAL_MATERIAL_PARAM (material id).
    /// </summary>
    public class FamilySymbol : ElementType
    {
        /// <summary>The length of the box that stands for the type's geometry.</summary>
        internal const double NominalLength = 1.0;

        private readonly BuiltInCategory category;

        /// <summary>A type of the structural framing (beams), structural columns, structural foundation (isolated footings), generic models or walls category.</summary>
        public FamilySymbol(BuiltInCategory category, double sectionWidth, double sectionDepth)
        {
            if (category != BuiltInCategory.OST_StructuralFraming && category != BuiltInCategory.OST_StructuralColumns &&
                category != BuiltInCategory.OST_StructuralFoundation && category != BuiltInCategory.OST_GenericModel && category != BuiltInCategory.OST_Walls)
            {
                throw new ArgumentException("A family type is of the structural framing, structural columns, structural foundation, generic models or walls category.");
            }
            if (sectionWidth <= 0 || sectionDepth <= 0) throw new ArgumentException("The section's width and depth must be positive.");
            this.category = category;
            SectionWidth = sectionWidth;
            SectionDepth = sectionDepth;
        }

        /// <summary>The section's width (b) in feet: horizontal for a beam, along the column's X axis.</summary>
        public double SectionWidth { get; set; }

        /// <summary>The section's depth (h) in feet: vertical for a beam, along the column's Y axis.</summary>
        public double SectionDepth { get; set; }

        /// <summary>The structural material (a Material's id), or the invalid id.</summary>
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The family the type belongs to.</summary>
        public Family Family { get; set; } = new Family();

        internal bool IsColumn => category == BuiltInCategory.OST_StructuralColumns;

        internal bool IsFooting => category == BuiltInCategory.OST_StructuralFoundation;

        internal override BuiltInCategory BuiltInCategoryOf => category;

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForElementId(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, () => MaterialId, v =>
            {
                if (v != ElementId.InvalidElementId && Get<Material>(v) == null) return false;
                MaterialId = v;
                return true;
            });
        }

        internal override IEnumerable<GeometryObject> BuildGeometry()
        {
            double b = SectionWidth / 2, h = SectionDepth / 2;
            var section = IsColumn || IsFooting
                ? new List<XYZ> { new XYZ(-b, -h, 0), new XYZ(b, -h, 0), new XYZ(b, h, 0), new XYZ(-b, h, 0) }
                : new List<XYZ> { new XYZ(0, -b, -h), new XYZ(0, b, -h), new XYZ(0, b, h), new XYZ(0, -b, h) };
            var axis = IsColumn || IsFooting ? XYZ.BasisZ * NominalLength : XYZ.BasisX * NominalLength;
            yield return SolidBuilder.Extrude(new List<IList<XYZ>> { section }, axis);
        }

        internal override IEnumerable<ElementId> DependentIds() =>
            Document?.Elements.OfType<FamilyInstance>().Where(i => i.Symbol == this).Select(i => i.Id) ?? Enumerable.Empty<ElementId>();
    }

    /// <summary>A loadable family, or a family modelled in place in the project.</summary>
    public class Family
    {
        public bool IsInPlace { get; set; }
    }

    public class Instance : Element
    {
        /// <summary>Maps the instance's own coordinates to model coordinates.</summary>
        public virtual Transform GetTotalTransform() => Transform.Identity;
    }

    /// <summary>
    /// A beam, a column, an isolated footing or a hosted instance: its type's box section swept along its axis, centred on it, nested in a
    /// GeometryInstance of its geometry.
    /// A footing is placed as a vertical column one foot (the type's nominal length) high, its top at its level.
    /// A beam (or an instance of an in-place wall's type) follows its location curve (a line or an arc) and has a reference level; a hosted
    /// instance (a floor-based fixture, say) runs one foot along X from its point.
    /// A column runs from its base level plus base offset to its top level plus top offset: vertical at a point
    /// (LocationPoint) or slanted (LocationCurve, from bottom to top).
    /// Rotation turns the section around the axis (radians); for a vertical column it is the rotation in plan.
    /// Parameters: ELEM_TYPE_PARAM; beams: STRUCTURAL_SECTION_ROTATION; columns: FAMILY_BASE_LEVEL_PARAM,
    /// FAMILY_TOP_LEVEL_PARAM (level ids), FAMILY_BASE_LEVEL_OFFSET_PARAM, FAMILY_TOP_LEVEL_OFFSET_PARAM (feet),
    /// STRUCTURAL_VERTICAL_FRAMING_STYLE and SLANTED_COLUMN_TYPE_PARAM (read-only: 0 vertical, 1 slanted), and
    /// STRUCTURAL_SECTION_ROTATION when slanted. The structural material is the type's (STRUCTURAL_MATERIAL_PARAM of the type).
    /// </summary>
    public class FamilyInstance : Instance
    {
        private FamilySymbol symbol;

        // A beam's axis and level.
        private Curve curve;
        private ElementId referenceLevelId = ElementId.InvalidElementId;

        // A column's ends: points in plan, levels and offsets.
        private readonly bool isColumn;
        private XYZ basePoint;
        private XYZ topPoint;
        private ElementId baseLevelId = ElementId.InvalidElementId;
        private ElementId topLevelId = ElementId.InvalidElementId;
        private double baseOffset;
        private double topOffset;

        internal readonly bool[] JoinAllowed = { true, true };

        /// <summary>A beam along a curve (a line or an arc) with a reference level; with a column type, a column along the curve whose base and top level are that level.</summary>
        public FamilyInstance(FamilySymbol symbol, Curve curve, Level level)
            : this(symbol, curve, level, level, beamWhenPossible: true) { }

        /// <summary>A column along a line between two levels: vertical when the line is vertical, else slanted; the offsets are those of the line's ends.</summary>
        public FamilyInstance(FamilySymbol symbol, Curve curve, Level baseLevel, Level topLevel)
            : this(symbol, curve, baseLevel, topLevel, beamWhenPossible: false) { }

        /// <summary>An isolated footing at a point in plan (its Z is ignored), its top at the level.</summary>
        public FamilyInstance(FamilySymbol symbol, XYZ point, Level level)
            : this(symbol, point, level, level, -FamilySymbol.NominalLength) { }

        /// <summary>A vertical column at a point in plan (its Z is ignored), from the base level plus its offset to the top level plus its offset.</summary>
        public FamilyInstance(FamilySymbol symbol, XYZ point, Level baseLevel, Level topLevel, double baseOffset = 0, double topOffset = 0)
        {
            this.symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
            if (!symbol.IsColumn && !symbol.IsFooting) throw new ArgumentException("A family instance at a point is a column or a footing: its type must be a column or foundation type.");
            isColumn = true;
            basePoint = new XYZ(point.X, point.Y, 0);
            topPoint = basePoint;
            baseLevelId = LevelIdOf(baseLevel);
            topLevelId = LevelIdOf(topLevel);
            this.baseOffset = baseOffset;
            this.topOffset = topOffset;
            if (topLevel.ProjectElevation + topOffset <= baseLevel.ProjectElevation + baseOffset + Tolerances.ShortCurve)
            {
                throw new ArgumentException("The column's top must be above its base.");
            }
        }

        /// <summary>An instance hosted by a wall or floor at a point.</summary>
        public FamilyInstance(FamilySymbol symbol, XYZ point, HostObject host)
        {
            this.symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
            Host = host ?? throw new ArgumentNullException(nameof(host));
            curve = Line.CreateBound(point, point + XYZ.BasisX * FamilySymbol.NominalLength);
        }

        private FamilyInstance(FamilySymbol symbol, Curve curve, Level baseLevel, Level topLevel, bool beamWhenPossible)
        {
            this.symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (symbol.IsColumn || !beamWhenPossible)
            {
                if (!symbol.IsColumn) throw new ArgumentException("A column needs a column type.");
                isColumn = true;
                baseLevelId = LevelIdOf(baseLevel);
                topLevelId = LevelIdOf(topLevel);
                SetColumnAxis(curve, baseLevel.ProjectElevation, topLevel.ProjectElevation);
            }
            else
            {
                CheckBeamCurve(curve);
                this.curve = curve;
                referenceLevelId = LevelIdOf(baseLevel);
            }
        }

        private static ElementId LevelIdOf(Level level)
        {
            if (level == null) throw new ArgumentNullException(nameof(level));
            if (level.Document == null) throw new ArgumentException("Add the level to the document first.");
            return level.Id;
        }

        private static void CheckBeamCurve(Curve curve)
        {
            if (!(curve is Line || curve is Arc) || !curve.IsBound) throw new ArgumentException("A beam follows a bound line or arc.");
            if (curve.Length < Tolerances.ShortCurve) throw new ArgumentException("The curve is too short.");
        }

        private void SetColumnAxis(Curve axis, double baseElevation, double topElevation)
        {
            if (!(axis is Line)) throw new ArgumentException("A column follows a line.");
            var a = axis.GetEndPoint(0);
            var b = axis.GetEndPoint(1);
            var bottom = a.Z <= b.Z ? a : b;
            var top = a.Z <= b.Z ? b : a;
            if (top.Z - bottom.Z < Tolerances.ShortCurve) throw new ArgumentException("A column's line must rise.");
            basePoint = new XYZ(bottom.X, bottom.Y, 0);
            topPoint = new XYZ(top.X, top.Y, 0);
            if (basePoint.DistanceTo(topPoint) < Tolerances.Vertex) topPoint = basePoint;
            baseOffset = bottom.Z - baseElevation;
            topOffset = top.Z - topElevation;
        }

        public FamilySymbol Symbol
        {
            get => symbol;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (value.IsColumn != symbol.IsColumn) throw new ArgumentException("The type must be of the instance's category.");
                symbol = value;
            }
        }

        /// <summary>The wall or floor that hosts the instance, or null.</summary>
        public Element Host { get; }

        /// <summary>The section's rotation around the axis in radians (for a vertical column, its rotation in plan).</summary>
        public double Rotation { get; set; }

        /// <summary>The structural material: the type's.</summary>
        public ElementId StructuralMaterialId => symbol.MaterialId;

        internal bool IsColumn => isColumn;

        internal bool IsSlanted => isColumn && !basePoint.IsAlmostEqualTo(topPoint, Tolerances.Vertex);

        internal override BuiltInCategory BuiltInCategoryOf => symbol.BuiltInCategoryOf;

        public override ElementId GetTypeId() => symbol.Id;

        /// <summary>A beam's reference level, a column's base level.</summary>
        public override ElementId LevelId => isColumn ? baseLevelId : referenceLevelId;

        private double BottomZ => Elevation(baseLevelId) + baseOffset;
        private double TopZ => Elevation(topLevelId) + topOffset;
        private double Elevation(ElementId levelId) => Get<Level>(levelId)?.ProjectElevation ?? 0;

        /// <summary>The axis: a beam's curve; a column's line from bottom to top.</summary>
        internal Curve Axis => isColumn
            ? Line.CreateBound(new XYZ(basePoint.X, basePoint.Y, BottomZ), new XYZ(topPoint.X, topPoint.Y, TopZ))
            : curve;

        public override Location Location
        {
            get
            {
                if (isColumn && !IsSlanted) return new LocationPoint(new XYZ(basePoint.X, basePoint.Y, BottomZ), Rotation);
                return new LocationCurve(() => Axis, value =>
                {
                    if (isColumn) SetColumnAxis(value, Elevation(baseLevelId), Elevation(topLevelId));
                    else { CheckBeamCurve(value); curve = value; }
                });
            }
        }

        public override Transform GetTotalTransform()
        {
            var axis = Axis;
            var origin = axis.GetEndPoint(0);
            var frame = Frame(axis, origin);
            return isColumn
                ? Transform.CreateFromBasis(origin, frame.Item1, frame.Item2, frame.Item3)
                : Transform.CreateFromBasis(origin, frame.Item3, frame.Item1, frame.Item2);
        }

        /// <summary>The section's two directions and the axis direction at a point of the axis.</summary>
        private Tuple<XYZ, XYZ, XYZ> Frame(Curve axis, XYZ point)
        {
            var t = axis is Arc arc ? arc.Normal.CrossProduct(point - arc.Center).Normalize() : ((Line)axis).Direction;
            XYZ u;
            if (isColumn)
            {
                // A column's section X starts along the world X (for a vertical column) and turns with the rotation.
                u = XYZ.BasisY.CrossProduct(t);
                if (u.IsZeroLength()) u = XYZ.BasisZ.CrossProduct(t);
            }
            else
            {
                // A beam's section width is horizontal and its depth rises, before the rotation.
                u = XYZ.BasisZ.CrossProduct(t);
                if (u.IsZeroLength()) u = XYZ.BasisY;
            }
            u = u.Normalize();
            var v = t.CrossProduct(u);
            var ur = u * Math.Cos(Rotation) + v * Math.Sin(Rotation);
            var vr = t.CrossProduct(ur);
            return Tuple.Create(ur, vr, t);
        }

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForElementId(BuiltInParameter.ELEM_TYPE_PARAM, () => symbol.Id, v =>
            {
                var type = Get<FamilySymbol>(v);
                if (type == null || type.IsColumn != symbol.IsColumn) return false;
                symbol = type;
                return true;
            });
            if (!isColumn || IsSlanted)
            {
                yield return ParameterBinding.ForDouble(BuiltInParameter.STRUCTURAL_SECTION_ROTATION, () => Rotation, v => Rotation = v);
            }
            if (!isColumn) yield break;

            yield return ParameterBinding.ForElementId(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, () => baseLevelId,
                v => Get<Level>(v) is Level level && Rises(level.ProjectElevation + baseOffset, TopZ) && Assign(() => baseLevelId = v));
            yield return ParameterBinding.ForElementId(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, () => topLevelId,
                v => Get<Level>(v) is Level level && Rises(BottomZ, level.ProjectElevation + topOffset) && Assign(() => topLevelId = v));
            yield return new ParameterBinding(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, () => baseOffset,
                v => Rises(Elevation(baseLevelId) + (double)v, TopZ) && Assign(() => baseOffset = (double)v));
            yield return new ParameterBinding(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, () => topOffset,
                v => Rises(BottomZ, Elevation(topLevelId) + (double)v) && Assign(() => topOffset = (double)v));
            yield return ParameterBinding.ForInteger(BuiltInParameter.STRUCTURAL_VERTICAL_FRAMING_STYLE, () => IsSlanted ? 1 : 0);
            // This parameter is read-only here and is never 2. In Revit the column style can be
            // set, and it tells angle-driven (1) from end-point-driven (2) slanted columns.
            yield return ParameterBinding.ForInteger(BuiltInParameter.SLANTED_COLUMN_TYPE_PARAM, () => IsSlanted ? 1 : 0);
        }

        private static bool Rises(double bottom, double top) => top > bottom + Tolerances.ShortCurve;

        private static bool Assign(Action assign)
        {
            assign();
            return true;
        }

        internal override IEnumerable<GeometryObject> BuildGeometry()
        {
            var axis = Axis;
            if (axis.Length < Tolerances.ShortCurve) yield break;
            double b = symbol.SectionWidth / 2, h = symbol.SectionDepth / 2;
            var sections = new List<IList<XYZ>>();
            foreach (var p in axis.Tessellate())
            {
                var frame = Frame(axis, p);
                var u = frame.Item1;
                var v = frame.Item2;
                sections.Add(new List<XYZ> { p - u * b - v * h, p + u * b - v * h, p + u * b + v * h, p - u * b + v * h });
            }
            yield return new GeometryInstance(new[] { SolidBuilder.Sweep(sections) });
        }
    }
}
