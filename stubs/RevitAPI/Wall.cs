// Stand-in for the Revit API (Autodesk.Revit.DB): walls along a location line or by a vertical profile.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallCrossSection { Vertical, SingleSlanted, Tapered }

    /// <summary>
    /// A wall: its type's thickness centred on its location curve (a horizontal line or arc), from its base level plus
    /// base offset up to its top level plus top offset (or, with no top level, to its unconnected height).
    /// A wall made from a profile keeps the profile's shape between its bottom and top.
    /// A single-slanted straight wall leans by its slant angle from the vertical, towards its orientation for a positive angle.
    /// Openings are holes through straight walls. Orientation is the exterior side's normal.
    /// Parameters: ELEM_TYPE_PARAM, WALL_BASE_CONSTRAINT (level id), WALL_BASE_OFFSET, WALL_HEIGHT_TYPE (top level id;
    /// the invalid id for an unconnected height), WALL_TOP_OFFSET, WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL (radians).
    /// </summary>
    public partial class Wall : HostObject
    {
        private WallType wallType;
        private Curve path;                  // the location curve at elevation 0
        private ElementId baseLevelId;
        private double baseOffset;
        private ElementId topLevelId = ElementId.InvalidElementId;
        private double topOffset;
        private double unconnectedHeight;
        private List<(double U, double V)> profile; // along the wall and up, both from 0 to 1; null for a rectangle
        private bool flipped;
        private double slantAngle;

        internal readonly bool[] JoinAllowed = { true, true };

        private Wall(WallType wallType, Curve path, ElementId baseLevelId, double baseOffset, double height, bool flip)
        {
            this.wallType = wallType;
            this.path = Flatten(path);
            this.baseLevelId = baseLevelId;
            this.baseOffset = baseOffset;
            unconnectedHeight = height;
            flipped = flip;
        }

        /// <summary>A wall whose shape is a closed profile in a vertical plane; it takes the document's first wall type and the level at or below its bottom.</summary>
        public static Wall Create(Document document, IList<Curve> profile, bool structural)
        {
            // The structural flag is ignored here. In Revit it makes the new wall structural.
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            var polygon = ClosedPolygon(profile);
            var plane = GeometryMath.PlaneOf(polygon);
            if (plane == null) throw new ArgumentException("The profile is not planar.");
            if (Math.Abs(plane.Normal.Z) > 1e-6) throw new ArgumentException("The profile is not in a vertical plane.");
            // The stub takes the first wall type in the document, whereas Revit uses the
            // document's default wall type.
            var wallType = document.Elements.OfType<WallType>().FirstOrDefault() ?? throw new ArgumentException("The document has no wall type.");

            var normal = new XYZ(plane.Normal.X, plane.Normal.Y, 0).Normalize();
            var along = XYZ.BasisZ.CrossProduct(normal);
            var origin = polygon[0];
            var us = polygon.Select(p => (p - origin).DotProduct(along)).ToList();
            double uMin = us.Min(), uMax = us.Max(), zMin = polygon.Min(p => p.Z), zMax = polygon.Max(p => p.Z);
            if (uMax - uMin < Tolerances.ShortCurve || zMax - zMin < Tolerances.ShortCurve) throw new ArgumentException("The profile is too small.");

            var levels = document.Levels.OrderBy(l => l.ProjectElevation).ToList();
            var baseLevel = levels.LastOrDefault(l => l.ProjectElevation <= zMin + Tolerances.Vertex) ?? levels.FirstOrDefault();
            var path = Line.CreateBound(origin + along * uMin, origin + along * uMax);
            var wall = new Wall(wallType, path, baseLevel?.Id ?? ElementId.InvalidElementId, zMin - (baseLevel?.ProjectElevation ?? 0), zMax - zMin, false)
            {
                profile = polygon.Select((p, i) => ((us[i] - uMin) / (uMax - uMin), (p.Z - zMin) / (zMax - zMin))).ToList(),
            };
            return document.AddElement(wall);
        }

        /// <summary>A wall along a horizontal line or arc (its height is ignored), from the level plus the offset up by the height; flip turns its exterior side over.</summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            // The structural flag is ignored here as well, unlike Revit, where it makes the wall
            // structural.
            if (document == null) throw new ArgumentNullException(nameof(document));
            CheckPath(curve);
            var wallType = document.GetElement(wallTypeId) as WallType ?? throw new ArgumentException("The id is not a wall type's.");
            if (!(document.GetElement(levelId) is Level)) throw new ArgumentException("The id is not a level's.");
            if (height < Tolerances.ShortCurve) throw new ArgumentException("The height must be positive.");
            return document.AddElement(new Wall(wallType, curve, levelId, offset, height, flip));
        }

        private static void CheckPath(Curve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (!(curve is Line || curve is Arc) || !curve.IsBound) throw new ArgumentException("A wall follows a bound line or arc.");
            if (curve is Arc arc && Math.Abs(Math.Abs(arc.Normal.Z) - 1) > 1e-9) throw new ArgumentException("A wall's arc must be horizontal.");
            if (Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z) > Tolerances.Vertex) throw new ArgumentException("A wall's curve must be horizontal.");
            if (curve.Length < Tolerances.ShortCurve) throw new ArgumentException("The curve is too short.");
        }

        private static Curve Flatten(Curve curve) => curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -curve.GetEndPoint(0).Z)));

        public WallType WallType
        {
            get => wallType;
            set => wallType = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>The thickness: the type's.</summary>
        public double Width => wallType.Width;

        public WallCrossSection CrossSection { get; set; } = WallCrossSection.Vertical;

        /// <summary>The exterior side's unit normal (tilted with a slanted wall); at the middle of an arc wall.</summary>
        public XYZ Orientation
        {
            get
            {
                var n = HorizontalNormal(path.Evaluate(0.5, true));
                double angle = SlantAngle;
                return n * Math.Cos(angle) - XYZ.BasisZ * Math.Sin(angle);
            }
        }

        private double SlantAngle => CrossSection == WallCrossSection.SingleSlanted && path is Line ? slantAngle : 0;

        private XYZ HorizontalNormal(XYZ point)
        {
            var tangent = path is Arc arc ? arc.Normal.CrossProduct(point - arc.Center).Normalize() : ((Line)path).Direction;
            var n = tangent.CrossProduct(XYZ.BasisZ).Normalize();
            return flipped ? -n : n;
        }

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_Walls;

        public override ElementId GetTypeId() => wallType.Id;

        /// <summary>The base level.</summary>
        public override ElementId LevelId => baseLevelId;

        private double Elevation(ElementId levelId) => Get<Level>(levelId)?.ProjectElevation ?? 0;
        private double BottomZ => Elevation(baseLevelId) + baseOffset;
        private double TopZ => Get<Level>(topLevelId) != null ? Elevation(topLevelId) + topOffset : BottomZ + unconnectedHeight;

        /// <summary>The location curve at the wall's bottom; setting it moves the wall (the curve's height is ignored).</summary>
        public override Location Location => new LocationCurve(
            () => path.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, BottomZ))),
            value => { CheckPath(value); path = Flatten(value); });

        /// <summary>The point of the wall's centre plane at a distance along a straight wall and a height.</summary>
        internal XYZ PointAt(double u, double z)
        {
            var line = (Line)path;
            return line.Origin + line.Direction * u + HorizontalNormal(line.Origin) * ((z - BottomZ) * Math.Tan(SlantAngle)) + XYZ.BasisZ * z;
        }

        /// <summary>A point's distance along a straight wall's line.</summary>
        internal double AlongOf(XYZ point)
        {
            var line = (Line)path;
            return (point - line.Origin).DotProduct(line.Direction);
        }

        internal bool IsStraight => path is Line;

        /// <summary>The region of the wall's centre plane, along the wall and up.</summary>
        internal List<(double U, double V)> Outline()
        {
            double length = path.Length, bottom = BottomZ, top = TopZ;
            if (profile == null) return new List<(double U, double V)> { (0, bottom), (length, bottom), (length, top), (0, top) };
            return profile.Select(p => (p.U * length, bottom + p.V * (top - bottom))).ToList();
        }

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForElementId(BuiltInParameter.ELEM_TYPE_PARAM, () => wallType.Id,
                v => Get<WallType>(v) is WallType type && Assign(() => wallType = type));
            yield return ParameterBinding.ForElementId(BuiltInParameter.WALL_BASE_CONSTRAINT, () => baseLevelId,
                v => Get<Level>(v) != null && Assign(() => baseLevelId = v));
            yield return ParameterBinding.ForDouble(BuiltInParameter.WALL_BASE_OFFSET, () => baseOffset, v => baseOffset = v);
            yield return ParameterBinding.ForElementId(BuiltInParameter.WALL_HEIGHT_TYPE, () => Get<Level>(topLevelId) != null ? topLevelId : ElementId.InvalidElementId, v =>
            {
                if (v == ElementId.InvalidElementId)
                {
                    unconnectedHeight = TopZ - BottomZ;
                    topLevelId = v;
                    return true;
                }
                return Get<Level>(v) != null && Assign(() => topLevelId = v);
            });
            yield return ParameterBinding.ForDouble(BuiltInParameter.WALL_TOP_OFFSET, () => topOffset, v => topOffset = v);
            yield return new ParameterBinding(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL, StorageType.Double, () => slantAngle, v =>
            {
                double angle = (double)v;
                if (Math.Abs(angle) >= Math.PI / 2 - Math.PI / 180) return false;
                slantAngle = angle;
                return true;
            });
        }

        private static bool Assign(Action assign)
        {
            assign();
            return true;
        }

        internal override IEnumerable<GeometryObject> BuildGeometry()
        {
            double width = Width, bottom = BottomZ, top = TopZ;
            if (width <= 0 || top - bottom < Tolerances.ShortCurve) yield break;

            if (path is Arc arc)
            {
                // A curved wall: its rectangular section swept along the arc.
                var sections = new List<IList<XYZ>>();
                foreach (var p in arc.Tessellate())
                {
                    var n = HorizontalNormal(p);
                    var foot = new XYZ(p.X, p.Y, 0);
                    sections.Add(new List<XYZ>
                    {
                        foot - n * (width / 2) + XYZ.BasisZ * bottom, foot + n * (width / 2) + XYZ.BasisZ * bottom,
                        foot + n * (width / 2) + XYZ.BasisZ * top, foot - n * (width / 2) + XYZ.BasisZ * top,
                    });
                }
                yield return SolidBuilder.Sweep(sections);
                yield break;
            }

            var normal = HorizontalNormal(path.GetEndPoint(0));
            var loops = new List<IList<XYZ>> { Outline().Select(p => PointAt(p.U, p.V) - normal * (width / 2)).ToList() };
            foreach (var opening in Openings)
            {
                loops.Add(opening.Polygon.Select(p => PointAt(p.U, p.V) - normal * (width / 2)).ToList());
            }
            yield return SolidBuilder.Extrude(loops, normal * width);
        }
    }

    public static class WallUtils
    {
        public static void AllowWallJoinAtEnd(Wall wall, int end) => SetJoin(wall, end, true);

        public static void DisallowWallJoinAtEnd(Wall wall, int end) => SetJoin(wall, end, false);

        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end)
        {
            CheckEnd(wall, end);
            return wall.JoinAllowed[end];
        }

        private static void SetJoin(Wall wall, int end, bool allowed)
        {
            CheckEnd(wall, end);
            wall.JoinAllowed[end] = allowed;
        }

        private static void CheckEnd(Wall wall, int end)
        {
            if (wall == null) throw new ArgumentNullException(nameof(wall));
            if (end != 0 && end != 1) throw new ArgumentOutOfRangeException(nameof(end), "The end is 0 or 1.");
        }
    }
}
