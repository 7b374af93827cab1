/*
 * Helpers that align the analytical model of structural elements in a Revit document using Dynamo
 * geometry. They find touching elements by intersecting inflated bounding boxes, measure element
 * thickness, snap beam ends onto the lines or surfaces that support them, choose a level for each
 * element end, and trim or move lines and surfaces onto reference geometry. Bounding boxes are
 * read in the document's active view and kept in maps keyed by ElementId, which
 * FindJoinedElements, BuildIntersections and GetIntersectionNodes search in turn. Level alignment
 * runs in two phases over a shared count of element ends near each level, so the levels chosen
 * depend on the order in which ends are resolved. Values move between Revit's units and Dynamo's
 * through FromRevit and ToRevit.
 */
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB;
using DynamoCoreExtensionsBTsut;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using DynamoServices;
using Revit.Elements;
using Revit.GeometryConversion;
using RevitServices.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using Converter = DynamoCoreExtensionsBTsut.Converter;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Element = Revit.Elements.Element;
using ElementType = Autodesk.Revit.DB.ElementType;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Floor = Autodesk.Revit.DB.Floor;
using Level = Autodesk.Revit.DB.Level;
using Line = Autodesk.DesignScript.Geometry.Line;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Point = Autodesk.DesignScript.Geometry.Point;
using Surface = Autodesk.DesignScript.Geometry.Surface;
using Wall = Autodesk.Revit.DB.Wall;

namespace AnalyticalAutomation.Utilities
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;

    internal static class AdjustmentUtilities
    {
        internal const int MaxAngleRoofAndHorizontal = 35;
        internal const int MaxAngleBetweenRoofPlanes = 2;

        /// <summary>
        /// Returns the ids in boundingBoxMap whose boxes intersect this element's box after
        /// AdjustBoundingBox has inflated it, never including the element itself. It returns an
        /// empty list when the element, map or active view is missing, or when no box can be found.
        /// </summary>
        internal static List<ElementId> FindJoinedElements(this Autodesk.Revit.DB.Element element, Dictionary<ElementId, BoundingBoxXYZ> boundingBoxMap, InflateOptions options)
        {
            var joinedElement = new List<ElementId>();
            if (element == null)
                return joinedElement;

            if (boundingBoxMap == null || boundingBoxMap.Count == 0)
                return joinedElement;

            View activeView = RevitShared.Document.ActiveView;
            if (activeView == null)
                return joinedElement;

            // Prefers the cached box so the search matches the map's own boxes, and falls back to
            // the element's box in the active view when the element is not in the map.
            if (!boundingBoxMap.TryGetValue(element.Id, out BoundingBoxXYZ boundingBox))
            {
                boundingBox = element.get_BoundingBox(activeView);
            }
            if (boundingBox == null)
                return joinedElement;

            // The inflated box usually overlaps the element's own entry in the map, so that id is
            // removed after the intersection.
            joinedElement = AdjustBoundingBox(options, boundingBox).GetIntersections(boundingBoxMap);
            joinedElement.Remove(element.Id);

            // A TopOnly search also keeps only candidates that sit on or above the element's
            // uninflated top. For example, with a top at Z 10, an element whose box starts at 10
            // or higher is kept and one starting at 9.8 is dropped.
            if (options.Type == InflateType.TopOnly)
            {
                joinedElement = joinedElement.Where((elementId) =>
                {
                    Autodesk.Revit.DB.Element element = RevitShared.Document.GetElement(elementId);
                    if (element == null)
                        return false;

                    // The candidate's box is read again from the active view here, not taken from
                    // the map.
                    BoundingBoxXYZ elementBb = element.get_BoundingBox(activeView);
                    if (elementBb != null && MathComparisonUtils.IsGreaterThanOrAlmostEqual(elementBb.Min.Z, boundingBox.Max.Z))
                    { return true; }
                    return false;
                }).ToList();
            }

            return joinedElement;
        }

        /// <summary>
        /// Builds a new box from the element's box, shaped by the inflate type: DefaultTolerance
        /// grows or shifts a side and Epsilon pulls a side slightly inward. It returns null when
        /// either argument is null. Any type not listed here yields an unchanged copy.
        /// </summary>
        internal static BoundingBoxXYZ AdjustBoundingBox(InflateOptions options, BoundingBoxXYZ boundingBox)
        {
            if (options == null || boundingBox == null)
                return null;

            XYZ min = boundingBox.Min;
            XYZ max = boundingBox.Max;
            switch (options.Type)
            {
                // Grows the box sideways and shrinks it vertically, so only neighbours at the
                // sides are caught. For example, with a tolerance of 0.5, X 0..4 becomes -0.5..4.5
                // and Z 0..10 becomes 0.5..9.5.
                case InflateType.LeftRight:
                    min = new XYZ(min.X - options.DefaultTolerance, min.Y - options.DefaultTolerance, min.Z + options.DefaultTolerance);
                    max = new XYZ(max.X + options.DefaultTolerance, max.Y + options.DefaultTolerance, max.Z - options.DefaultTolerance);
                    break;
                // Becomes a thin slab just above the top face, from max.Z + Epsilon up to max.Z +
                // DefaultTolerance, and is narrowed in plan by Epsilon so elements that only touch
                // at the sides are left out.
                case InflateType.TopOnly:
                    min = new XYZ(min.X + options.Epsilon, min.Y + options.Epsilon, max.Z + options.Epsilon);
                    max = new XYZ(max.X - options.Epsilon, max.Y - options.Epsilon, max.Z + options.DefaultTolerance);
                    break;
                // The mirror of TopOnly: a thin slab just below the bottom face, from min.Z -
                // DefaultTolerance up to min.Z - Epsilon.
                case InflateType.BottomOnly:
                    min = new XYZ(min.X + options.Epsilon, min.Y + options.Epsilon, min.Z - options.DefaultTolerance);
                    max = new XYZ(max.X - options.Epsilon, max.Y - options.Epsilon, boundingBox.Min.Z - options.Epsilon);
                    break;
                // Grows the box by the tolerance in all six directions.
                case InflateType.AllSides:
                    min = new XYZ(min.X - options.DefaultTolerance, min.Y - options.DefaultTolerance, min.Z - options.DefaultTolerance);
                    max = new XYZ(max.X + options.DefaultTolerance, max.Y + options.DefaultTolerance, max.Z + options.DefaultTolerance);
                    break;
                // Grows the box in plan by the tolerance and pulls top and bottom in by Epsilon,
                // so only elements that overlap it in height are caught.
                case InflateType.AllAround:
                    min = new XYZ(min.X - options.DefaultTolerance, min.Y - options.DefaultTolerance, min.Z + options.Epsilon);
                    max = new XYZ(max.X + options.DefaultTolerance, max.Y + options.DefaultTolerance, max.Z - options.Epsilon);
                    break;
                // Grows the box in plan and shifts its whole height up by the tolerance, so the
                // region reaches above the top and starts above the bottom.
                case InflateType.AllAroundTop:
                    min = new XYZ(min.X - options.DefaultTolerance, min.Y - options.DefaultTolerance, min.Z + options.DefaultTolerance);
                    max = new XYZ(max.X + options.DefaultTolerance, max.Y + options.DefaultTolerance, max.Z + options.DefaultTolerance);
                    break;
            }

            // Min and Max are in the box's own coordinates, so Transform is copied along with
            // Enabled to keep the new box in the same frame.
            return new BoundingBoxXYZ
            {
                Min = min,
                Max = max,
                Enabled = boundingBox.Enabled,
                Transform = boundingBox.Transform
            };
        }

        /// <summary>
        /// Returns -1 for a null element. Otherwise it returns the thickness, widened for elements
        /// that are not family instances, passed through Converter.FromRevit. For example, a wall
        /// of thickness 1.0 gives FromRevit(1.1).
        /// </summary>
        internal static double GetSurroundingTolerance(Autodesk.Revit.DB.Element element, double thickness)
        {
            if (element == null)
                return -1;

            double toleranceFactor = element is FamilyInstance ? 1 : 1.1; //  Widen the search at +10% to capture joints between walls and floors
            return Converter.FromRevit(thickness * toleranceFactor);
        }

        /// <summary>
        /// Returns (width, depth) for the element, with -1 in any place that could not be measured.
        /// Walls and floors read one thickness parameter and leave depth at -1. Family instances
        /// are measured from their type's solid geometry.
        /// </summary>
        internal static Tuple<double, double> ComputeThickness(this Autodesk.Revit.DB.Element element)
        {
            var thickness = Tuple.Create(-1.0, -1.0);
            if (element == null)
                return thickness;

            double width = -1;
            double depth = -1;
            var category = element.Category.BuiltInCategory;
            switch (category)
            {
                // Wall width comes from the wall type, so every wall of the same type gives the
                // same value.
                case BuiltInCategory.OST_Walls when element is Wall:
                    var wallType = (element as Wall).WallType;
                    var widthParameterW = wallType.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM);
                    if (widthParameterW != null)
                        width = widthParameterW.AsDouble();
                    break;
                // Floor thickness is read from the floor instance, not from its type.
                case BuiltInCategory.OST_Floors:
                    var floor = (element as Floor);
                    var widthParameterF = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                    if (widthParameterF != null)
                        width = widthParameterF.AsDouble();
                    break;
                // Foundations modelled as floors are measured with the roof-thickness parameter of
                // their floor type.
                case BuiltInCategory.OST_StructuralFoundation when element is Floor:
                    var roofType = (element as Floor)?.FloorType;
                    var roofWth = roofType.get_Parameter(BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM);
                    if (roofWth != null)
                        width = roofWth.AsDouble();
                    break;
                // Any other element must be a family instance, and it is measured through the
                // geometry of its symbol rather than the placed instance, so the position and
                // rotation of the placement play no part.
                default:
                    if (!(element is FamilyInstance instance))
                        return thickness;

                    var type = instance.Symbol;
                    if (type == null)
                        return thickness;

                    var opts = new Options {DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false};
                    var solids = type.GetRvtElementSolids(opts);
                    if (solids.Count == 0)
                        return thickness;

                    try
                    {
                        // The solids are joined into one Dynamo solid so that a single bounding
                        // box covers the whole symbol.
                        Autodesk.DesignScript.Geometry.Solid solid = Autodesk.DesignScript.Geometry.Solid.ByUnion(solids.Select(x => RevitToProtoSolid.ToProtoType(x, false)));
                        if (solid == null)
                            return thickness;

                        var isColumn = type.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns;
                        var bbox = solid.BoundingBox;
                        if (bbox == null)
                            return thickness;

                        // For columns the two plan spans are used. For example, X span 0.6 and Y
                        // span 0.4 give width 0.6 and depth 0.4.
                        if (isColumn)
                        {
                            double x = bbox.MaxPoint.X - bbox.MinPoint.X;
                            double y = bbox.MaxPoint.Y - bbox.MinPoint.Y;
                            width = Math.Max(x, y);
                            depth = Math.Min(x, y);
                        }
                        else
                        {
                            // For other instances, such as framing, the Z and Y spans of the
                            // symbol are used and the X span is ignored.
                            double z = bbox.MaxPoint.Z - bbox.MinPoint.Z;
                            double y = bbox.MaxPoint.Y - bbox.MinPoint.Y;
                            width = Math.Max(z, y);
                            depth = Math.Min(z, y);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while building or measuring the solid is logged, and whatever
                        // width and depth had been set are returned, so they stay -1.
                        RevitShared.WriteError(ex.Message);
                    }
                    break;
            }

            thickness = Tuple.Create(width, depth);

            return thickness;
        }

        /// <summary>
        /// Moves the chosen end of a beam (0 for start, 1 for end) onto a support given by a point
        /// and a direction. It returns null for a null curve or any other end index.
        /// </summary>
        internal static Point ConnectMainBeamEndWithSupport(Curve beamLocationCurve, int end, Point supportPoint, Vector supportDirection, bool isSupportedEnd)
        {
            Point connectedEnd = null;
            if (beamLocationCurve == null || (end != 0 && end != 1))
                return connectedEnd;

            connectedEnd = end == 0 ? beamLocationCurve.StartPoint : beamLocationCurve.EndPoint;

            Vector tangent = Vector.ByTwoPoints(beamLocationCurve.StartPoint, beamLocationCurve.EndPoint);

            if (isSupportedEnd)  // connect the supported end to the analytical support SURFACE
            {
                // The plane through the support point, at right angles to the beam, slides the
                // supported end along the beam's own line until it reaches the support.
                var plane = Plane.ByOriginNormal(supportPoint, tangent);
                connectedEnd = connectedEnd.ProjectOnPlane(plane);
            }

            // Moving the support point along the beam by the beam's length gives the normalized
            // beam direction. That direction is tested against supportDirection, because parallel
            // vectors cannot span a plane.
            var translated = (supportPoint.Translate(tangent, tangent.Length) as Point);
            var toEnd = Vector.ByTwoPoints(supportPoint, translated).Normalized();
            if (MathComparisonUtils.IsLessThanOrAlmostEqual(toEnd.Length, 0.0) || toEnd.IsAlmostParallel(supportDirection))
            {
                return connectedEnd;
            }

            // The end is then pushed sideways, horizontally across the beam, onto the plane that
            // holds the support direction and the beam direction. For example, a beam from (0,0,0)
            // to (10,0,0) with support point (10,2,0) and a Z direction has end 1 moved to
            // (10,2,0).
            var planesect = Plane.ByOriginXAxisYAxis(supportPoint, toEnd, supportDirection);
            using (Vector normal = tangent.Cross(Vector.ZAxis()))
            {
                if (normal != null)
                    connectedEnd = connectedEnd.ProjectOnPlane(planesect, normal);
            }

            return connectedEnd;
        }

        /// <summary>
        /// Extension on the support's analytical geometry. A Line support is handed to
        /// ConnectMainBeamEndWithSupport through its endpoint nearer the beam. A Surface support
        /// uses its plane and its outline's corners. For any other geometry the beam end comes back
        /// unchanged.
        /// </summary>
        internal static Point ConnectMainBeamEndWithSupportAtEnd(this Geometry analyticalSupport, Curve beamLocationCurve, int end, bool isSupportedEnd)
        {
            Point connectedEnd = null;
            if (beamLocationCurve == null || analyticalSupport == null || (end != 0 && end != 1))
                return connectedEnd;

            connectedEnd = end == 0 ? beamLocationCurve.StartPoint : beamLocationCurve.EndPoint;

            if (analyticalSupport is Line analyticalSupportCurve)
            {
                // The support line's endpoint nearer the beam curve becomes the support point, so
                // the beam connects at the end of the support that lies next to it.
                var distToStart = analyticalSupportCurve.StartPoint.DistanceTo(beamLocationCurve);
                var distToEnd = analyticalSupportCurve.EndPoint.DistanceTo(beamLocationCurve);

                var defPt = analyticalSupportCurve.StartPoint;
                if (distToStart > distToEnd)
                    defPt = analyticalSupportCurve.EndPoint;

                connectedEnd = ConnectMainBeamEndWithSupport(beamLocationCurve, end, defPt, analyticalSupportCurve.Direction, isSupportedEnd);
            }
            else if (analyticalSupport is Surface analyticalSupportSurface)
            {
                // The surface's plane is built from its default point and normal at parameter 0,
                // and its X and Y axes are tested against the beam direction below.
                var defPt = analyticalSupportSurface.GetDefaultPoint(0);
                var defDir = analyticalSupportSurface.GetDefaultNormal(0);
                var analyticalSupportSurfacePlane = Plane.ByOriginNormal(defPt, defDir);

                // Finds the corner of the surface's outer loop nearest the beam end. maxOffset
                // ends as that distance, or as double.MaxValue when there is no loop, and then
                // nothing below runs.
                var maxOffset = double.MaxValue;
                Point projectPt = null;
                var solid = analyticalSupportSurface.SuppsDynCore(true);
                var firstOuterPolyCurve = solid.GetOuterPolyCurves().FirstOrDefault();
                if (firstOuterPolyCurve != null)
                {
                    foreach (var crv in firstOuterPolyCurve.Curves())
                    {
                        var newOffsetDist = connectedEnd.DistanceTo(crv.StartPoint);
                        if (newOffsetDist < maxOffset)
                        {
                            projectPt = crv.StartPoint;
                            maxOffset = newOffsetDist;
                        }
                    }
                }

                var beamLocationDir = Vector.ByTwoPoints(beamLocationCurve.StartPoint, beamLocationCurve.EndPoint);
                if (projectPt != null)
                {
                    // The beam is lengthened at both ends by the corner distance, unless that
                    // distance is below Revit's vertex tolerance, so that a beam stopping short of
                    // the plane can still meet it.
                    var extend = maxOffset.ToRevit() < RevitShared.Document.Application.VertexTolerance ? beamLocationCurve : beamLocationCurve.ExtendStart(maxOffset).ExtendEnd(maxOffset);
                    // A beam that is not parallel to either plane axis and that meets the plane
                    // has its supported end snapped to the nearest point on the surface, while an
                    // unsupported end keeps its position.
                    if (!beamLocationDir.IsAlmostParallel(analyticalSupportSurfacePlane.XAxis) && !beamLocationDir.IsAlmostParallel(analyticalSupportSurfacePlane.YAxis) &&
                        extend.Intersect(analyticalSupportSurfacePlane).Length != 0)
                    {
                        if (isSupportedEnd) // this will connected to the supportedBy surface
                            connectedEnd = analyticalSupportSurface.ClosestPointTo(connectedEnd);
                    }
                    else
                    {
                        // Otherwise the nearest corner, with a vertical direction, is used as the
                        // support point.
                        connectedEnd = ConnectMainBeamEndWithSupport(beamLocationCurve, end, projectPt, Vector.ZAxis(), isSupportedEnd);
                    }
                }
            }

            return connectedEnd;
        }

        /// <summary>
        /// Returns every level in the document in ascending ProjectElevation order.
        /// GetLevelsInProximity relies on that order to stop its scan early.
        /// </summary>
        internal static List<Level> GetLevelsByElevation()
        {
            return new FilteredElementCollector(RevitShared.Document).OfCategory(BuiltInCategory.OST_Levels).OfType<Level>()
                .ToList().OrderBy(level => level.ProjectElevation).ToList();
        }

        /// <summary>
        /// Adds or removes one count for each level in the list, keyed by level id. The distance
        /// stored in each tuple is ignored.
        /// </summary>
        internal static void CountLevels(Dictionary<long, int> levelsByNumberOfElements, List<Tuple<Level, double>> levels, bool add)
        {
            var factor = 1;
            if (!add)
                factor = -1;
            foreach (var level in levels)
            {
                if (levelsByNumberOfElements.ContainsKey(level.Item1.Id.Value))
                {
                    levelsByNumberOfElements[level.Item1.Id.Value] += factor;
                }
                else
                {
                    // A level without a count starts at 1 even when add is false, so removing a
                    // count never creates a negative entry.
                    levelsByNumberOfElements[level.Item1.Id.Value] = 1;
                }
            }
        }

        /// <summary>
        /// Maps each (element id, end) pair to the level elevation that end should align to, in
        /// FromRevit units, or to PositiveInfinity when no level is found. End 0 is the bottom or
        /// start and end 1 is the top or end. Ends already on their level can be left out of the
        /// result. levelsByNumberOfElements is updated in place.
        /// </summary>
        internal static Dictionary<Tuple<long, int>, double> GetElevationsForVerticalAlignment(Dictionary<Element, Geometry> elementsToAlign, List<Level> levelsByElevation,
            ref Dictionary<long, int> levelsByNumberOfElements, Dictionary<long, ElementGeometricalData> geomDataDict,
            double factorForColumnsAndWalls, double factorForFloors, double factorForBeams)
        {
            if (elementsToAlign.Count == 0)
                return new Dictionary<Tuple<long, int>, double>();
            if (levelsByElevation.Count == 0)
                return new Dictionary<Tuple<long, int>, double>();

            var elemLevelOffset = new Dictionary<Tuple<long, int>, double>();

            var levelsInProximity = new Dictionary<Tuple<long, int>, List<Tuple<Level, double>>>();
            var isBeam = false;
            var isVertical = true;
            foreach (var pair in elementsToAlign)
            {
                var geometry = pair.Value;
                var bounds = geometry.BoundingBox;
                if (bounds == null)
                    continue;

                // The category sets the search radius. Columns and walls use their height, and
                // floors, foundations and beams use their thickness, each scaled by its own
                // factor.
                var categoryForPair = pair.Key.InternalElement.Category.BuiltInCategory;
                double factor = 0;
                switch (categoryForPair)
                {
                    case BuiltInCategory.OST_StructuralColumns:
                    case BuiltInCategory.OST_Walls:
                        isBeam = false;
                        isVertical = true;
                        factor = factorForColumnsAndWalls;
                        break;
                    case BuiltInCategory.OST_Floors:
                    case BuiltInCategory.OST_StructuralFoundation:
                        isBeam = false;
                        isVertical = false;
                        factor = factorForFloors;
                        break;
                    case BuiltInCategory.OST_StructuralFraming:
                        isBeam = true;
                        isVertical = false;
                        factor = factorForBeams;
                        break;
                }

                double height = 0;
                if (isVertical)
                {
                    // Levels inside the element's vertical range are collected to limit the height
                    // of tall elements.
                    height = (bounds.MaxPoint.Z - bounds.MinPoint.Z);
                    //  Discard potential outliers that are clearly due to imperfect geometry 
                    var levelsNearBottom = levelsByElevation.Where(x => MathComparisonUtils.IsGreaterThanOrAlmostEqual(x.ProjectElevation.FromRevit(), bounds.MinPoint.Z)
                                                                        && MathComparisonUtils.IsLessThanOrAlmostEqual(x.ProjectElevation.FromRevit(), bounds.MaxPoint.Z))
                        .ToList();

                    // With more than two levels inside the range, the height is capped at the
                    // largest gap between consecutive levels. For example, a wall from 0 to 12
                    // crossing levels at 0, 3, 7 and 12 has gaps of 3, 4 and 5, so its height
                    // becomes 5.
                    double maxDiff = -1;
                    if (levelsNearBottom.Count > 2)
                    {
                        for (var i = 0; i < levelsNearBottom.Count - 1; i++)
                        {
                            var diff = Math.Abs(levelsNearBottom[i + 1].ProjectElevation - levelsNearBottom[i].ProjectElevation);
                            maxDiff = Math.Max(maxDiff, diff);
                        }
                        maxDiff = maxDiff.FromRevit();
                    }

                    if (maxDiff > 0 && MathComparisonUtils.IsGreaterThan(height, maxDiff))
                    {
                        height = maxDiff;
                    }
                }
                else
                {
                    // Horizontal elements use their cached thickness as the search radius.
                    height = ElementGeometricalData.GetThickness(pair.Key.InternalElement, geomDataDict).FromRevit();
                }

                // Each element gets two keys, end 0 and end 1, sharing the element id.
                var elementEndStart = new Tuple<long, int>(pair.Key.InternalElement.Id.Value, 0);
                var elementEndEnd = new Tuple<long, int>(pair.Key.InternalElement.Id.Value, 1);

                // Beams are matched by the Z of their curve ends. A degenerate curve, or geometry
                // that is not a curve, is skipped.
                if (isBeam)
                {
                    var curve = geometry as Curve;
                    if (curve != null && !curve.StartPoint.IsAlmostEqualTo(curve.EndPoint))
                    {
                        var line = Line.ByStartPointEndPoint(curve.StartPoint, curve.EndPoint);
                        GetLevelsInProximity(elementEndStart, ref levelsInProximity, ref levelsByNumberOfElements, levelsByElevation, height, factor, curve.StartPoint.Z);
                        // A horizontal beam's end shares the start's list of candidates, and the
                        // start's levels are counted a second time to stand for that second end.
                        if (line.IsHorizontal())
                        {
                            if (levelsInProximity.ContainsKey(elementEndStart))
                            {
                                levelsInProximity.Add(elementEndEnd, levelsInProximity[elementEndStart]);
                                if (levelsInProximity[elementEndStart].Count > 0)
                                    CountLevels(levelsByNumberOfElements, levelsInProximity[elementEndStart], true);
                            }
                        }
                        else
                        {
                            GetLevelsInProximity(elementEndEnd, ref levelsInProximity, ref levelsByNumberOfElements, levelsByElevation, height, factor, curve.EndPoint.Z);
                        }
                    }
                }
                else
                {
                    // Other elements are matched at the bottom and top of their box. When the box
                    // is flatter than Revit's vertex tolerance, the top reuses the bottom's
                    // candidates rather than searching again.
                    var zDimensionLessThanVertexTolerance = (bounds.MaxPoint.Z - bounds.MinPoint.Z).ToRevit() < RevitShared.Document.Application.VertexTolerance;
                    GetLevelsInProximity(elementEndStart, ref levelsInProximity, ref levelsByNumberOfElements, levelsByElevation, height, factor, bounds.MinPoint.Z);
                    if (!zDimensionLessThanVertexTolerance)
                        GetLevelsInProximity(elementEndEnd, ref levelsInProximity, ref levelsByNumberOfElements, levelsByElevation, height, factor, bounds.MaxPoint.Z);
                    else if (levelsInProximity.ContainsKey(elementEndStart))
                    {
                        levelsInProximity.Add(elementEndEnd, levelsInProximity[elementEndStart]);
                        if (levelsInProximity[elementEndStart].Count > 0)
                            CountLevels(levelsByNumberOfElements, levelsInProximity[elementEndStart], true);
                    }
                }
            }

            // Second phase: each end takes its winning level. Every call to GetLevelForAlignment
            // removes the counts of losing levels, so ends resolved earlier change the counts seen
            // by later ends.
            foreach (var kvp in levelsInProximity)
            {
                var elemEnd = kvp.Key;
                if (elemLevelOffset.ContainsKey(elemEnd))
                    continue;

                // Item2 is the distance between the end and the chosen level, so a zero means the
                // end already lies on it.
                var t = GetLevelForAlignment(kvp.Value, levelsByNumberOfElements);
                var level = t.Item1;
                var offset = t.Item2;
                if (level != null)
                {
                    var otherEnd = new Tuple<long, int>(kvp.Key.Item1, kvp.Key.Item2 == 0? 1 : 0);

                    // An end that is off its level is always recorded. An end already on its level
                    // is recorded only if its other end has been recorded.
                    if (elemLevelOffset.ContainsKey(otherEnd) || !offset.IsAlmostZero())
                        elemLevelOffset.Add(elemEnd, level.ProjectElevation.FromRevit());
                    else
                    {
                        // For an end already on its level, both ends are recorded together only
                        // when the other end is off its own level. When both ends already lie on
                        // levels, neither is recorded.
                        if (levelsInProximity.ContainsKey(otherEnd))
                        {
                            // the element ends can be next to/on either side of the base/vertical level
                            var otherEndAlignment = GetLevelForAlignment(levelsInProximity[otherEnd], levelsByNumberOfElements);
                            if (!otherEndAlignment.Item2.IsAlmostZero())
                            {
                                elemLevelOffset.Add(elemEnd, level.ProjectElevation.FromRevit());
                                elemLevelOffset.Add(otherEnd, otherEndAlignment.Item1.ProjectElevation.FromRevit());
                            }
                        }
                    }
                }
                else
                {
                    // No candidate with a positive count: PositiveInfinity marks the end as having
                    // no level to align to.
                    elemLevelOffset.Add(elemEnd, double.PositiveInfinity);
                }
            }


            return elemLevelOffset;
        }

        /// <summary>
        /// Picks the candidate with the highest count, which must be above 0. On a tie the earlier
        /// candidate wins, and it returns that level's distance. For example, L1 (count 3, 0.2) and
        /// L2 (count 5, 0.4) give (L2, 0.4) and lower L1 to 2. Without a positive count it returns
        /// (null, 0).
        /// </summary>
        private static Tuple<Level, double> GetLevelForAlignment(List<Tuple<Level, double>> levels, Dictionary<long, int> levelsByNumberOfElements)
        {
            Level levelForAlignment = null;
            double maxOffset = 0;
            var max = 0;
            foreach (var tuple in levels)
            {
                // Every candidate must already have an entry in the counts. GetLevelsInProximity
                // adds one for each candidate it stores.
                var numberOfElements = levelsByNumberOfElements[tuple.Item1.Id.Value];
                if (numberOfElements > max)
                {
                    max = numberOfElements;
                    levelForAlignment = tuple.Item1;
                    maxOffset = tuple.Item2;
                }
            }

            // The losing candidates have their counts removed, so they are less likely to win at
            // later ends. The caller's list is not changed, because only the local reference is
            // replaced.
            levels = levels.Where(k => k.Item1 != levelForAlignment).ToList();
            if (levels.Count > 0)
                CountLevels(levelsByNumberOfElements, levels, false);

            return new Tuple<Level, double>(levelForAlignment, maxOffset);
        }

        /// <summary>
        /// Collects the levels within connectivityDistanceToLevel × factor of the elevation passed
        /// as height, stores them with their distances under elementEnd, and counts each one.
        /// Dictionary.Add throws if that end was already recorded.
        /// </summary>
        internal static void GetLevelsInProximity(Tuple<long, int> elementEnd, ref Dictionary<Tuple<long, int>, List<Tuple<Level, double>>> levelsInProximity,
            ref Dictionary<long, int> levelsByNumberOfElements, List<Level> levelsByElevation, double connectivityDistanceToLevel, double factor, double height)
        {
            var levelsNearHeight = new List<Tuple<Level, double>>();

            var removeMainLevels = false;
            var minAbsValue = double.PositiveInfinity;
            double prevZAbsValue = double.PositiveInfinity;
            // For example, a radius of 2 and a factor of 0.5 accept levels within 1 unit of the
            // end.
            var minDiff = connectivityDistanceToLevel * factor;

            foreach (var level in levelsByElevation)
            {
                // A level counts as structural when LEVEL_IS_STRUCTURAL is 1.
                var isMainLevel = level.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL) != null && level.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL).AsInteger() == 1;
                var absValue = Math.Abs(level.ProjectElevation.FromRevit() - height);
                if (MathComparisonUtils.IsLessThanOrAlmostEqual(absValue, minDiff))
                {
                    if (absValue < minAbsValue)
                        minAbsValue = absValue;

                    if (isMainLevel)
                        removeMainLevels = true;

                    levelsNearHeight.Add(new Tuple<Level, double>(level, absValue));
                }
                else if (!double.IsInfinity(prevZAbsValue) && !MathComparisonUtils.IsLessThanOrAlmostEqual(absValue, prevZAbsValue) && !MathComparisonUtils.IsLessThanOrAlmostEqual(absValue, minDiff))
                {
                    break;
                }

                prevZAbsValue = absValue;
            }

            // If any nearby level is structural, the non-structural candidates are dropped.
            if (removeMainLevels)
            {
                levelsNearHeight = levelsNearHeight.Where((tp) =>
                {
                    return (tp.Item1.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL) != null &&
                            tp.Item1.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL).AsInteger() == 1);
                }).ToList();
            }

            if (levelsNearHeight.Count > 1)
            {
                levelsNearHeight.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                //  If an absolute match is found (wall top&level coincide perfectly), there's no need to keep others
                if(levelsNearHeight[0].Item2.IsAlmostZero())
                    levelsNearHeight = levelsNearHeight.Take(1).ToList();
            }

            // An end with no nearby level is still stored, with an empty list, which later yields
            // a null level.
            levelsInProximity.Add(elementEnd, levelsNearHeight);
            if (levelsNearHeight.Count > 0)
                AdjustmentUtilities.CountLevels(levelsByNumberOfElements, levelsNearHeight, true);
        }

        /// <summary>
        /// For each element, builds one parent node per end of its location curve. Each parent
        /// lists the elements whose boxes touch the element, and says which end of each touching
        /// element lies near that parent end.
        /// </summary>
        internal static List<ParentIntersectionNode> BuildIntersections(List<Element> structuralElements, Dictionary<ElementId, BoundingBoxXYZ> boundingBoxMap,
            List<Geometry> geometry, Dictionary<long, int> structuralElementsIndex, Dictionary<long, ElementGeometricalData> geomDataDict, InflateOptions options)
        {
            var intersections = new List<ParentIntersectionNode>();
            foreach (var element in structuralElements)
            {
                var joinedElement = FindJoinedElements(element.InternalElement, boundingBoxMap, options);
                if (joinedElement.Count == 0)
                    continue;

                var elementCrv = element.InternalElement.GetLocationCurve(geometry, structuralElementsIndex);
                if (elementCrv == null)
                    continue;

                // End 0 and end 1 of the location curve match parentNodes[0] and [1].
                var ends = new[] {elementCrv.GetEndPoint(0), elementCrv.GetEndPoint(1)};
                var parentNodes = new[]
                {
                    new ParentIntersectionNode(element.InternalElement.Id, 0, new List<IntersectionNode>()),
                    new ParentIntersectionNode(element.InternalElement.Id, 1, new List<IntersectionNode>())
                };
                foreach (var elementId in joinedElement)
                {
                    var childElement = RevitShared.Document.GetElement(elementId);
                    if (childElement == null)
                        continue;

                    var childCrv = childElement.GetLocationCurve(geometry, structuralElementsIndex);
                    if (childCrv == null)
                        continue;

                    //  Find which end of the main element is closer to the joined element (ex. wall far end from main beam or closer)
                    var dist = ElementGeometricalData.GetThickness(childElement, geomDataDict) + options.DefaultTolerance;
                    var childB = childCrv.GetEndPoint(0);
                    var childE = childCrv.GetEndPoint(1);

                    // Every joined element with a location curve is added to both parents, so the
                    // two parent nodes are kept or dropped together.
                    for (var i = 0; i < 2; i++)
                    {
                        var distB = childB.DistanceTo(ends[i]);
                        var distE = childE.DistanceTo(ends[i]);

                        // where stays -1 when neither child end is within dist of this parent end.
                        // Otherwise it is the nearer child end. For example, with dist 0.35, child
                        // ends 0.2 and 5 away give 0.
                        var where = -1;
                        if (MathComparisonUtils.IsLessThanOrAlmostEqual(distB, dist) || MathComparisonUtils.IsLessThanOrAlmostEqual(distE, dist))
                            where = distB < distE ? 0 : 1;

                        parentNodes[i].Children.Add(new IntersectionNode(elementId, where));
                    }
                }


                //   Important not to add empty children as this may cause unexpected behaviour later on
                if (parentNodes[0].Children.Count > 0)
                    intersections.Add(parentNodes[0]);
                if (parentNodes[1].Children.Count > 0)
                    intersections.Add(parentNodes[1]);
            }

            return intersections;
        }

        /// <summary>
        /// Adds to intersectionNodes each trim/extend end that touches a vertical element, plus,
        /// when addSecondaryBeams is set, the entries whose End is -1.
        /// </summary>
        internal static void GetIntersectionNodes(InflateOptions options, Dictionary<ElementId, BoundingBoxXYZ> columnWallsBoundingBoxMap, List<Geometry> geometry,
            Dictionary<long, int> structuralElementsIndex, List<IGrouping<ElementId, ParentIntersectionNode>> mainBeamsIntersectionsGroup,
            List<TrimExtendData> availableTrimExtendDataInTolerance, ref List<IntersectionNode> intersectionNodes, Dictionary<long, ElementGeometricalData> geomDataDict,
            bool addSecondaryBeams = false)
        {
            foreach (var ted in availableTrimExtendDataInTolerance)
            {
                // Beams with a group of precomputed intersections are settled from that group
                // alone and never reach the secondary-beam check.
                var index = mainBeamsIntersectionsGroup.FindIndex((x) => x.Key.Value == ted.Id.Value);
                if (index != -1)
                {
                    var intersections = mainBeamsIntersectionsGroup[index];
                    if (intersections.ToList().Count > 0)
                    {
                        //  this beam end is touching other vertical elements so we need to add it to iNodes
                        intersectionNodes.Add(new IntersectionNode(ted.Id, ted.End));
                    }

                    continue;
                }

                // Other elements are tested against the column and wall boxes with a fresh
                // BuildIntersections run. If the element cannot be found, it goes straight to the
                // secondary-beam check.
                var element = RevitShared.Document.GetElement(ted.Id);
                if (element != null)
                {
                    var structuralElements = new List<Element> {ElementWrapper.ToDSType(element, true)};
                    //  Find out which vertical elements are touching the selected element
                    var intersections = BuildIntersections(structuralElements, columnWallsBoundingBoxMap, geometry, structuralElementsIndex, geomDataDict, options);

                    if (intersections.Count > 0)
                    {
                        intersectionNodes.Add(
                            new IntersectionNode(ted.Id, ted.End)); //  this beam end is touching other vertical elements so we need to add it to iNodes
                        continue;
                    }
                }

                // Only entries with End equal to -1 are taken in this secondary pass.
                if (addSecondaryBeams && ted.End == -1)
                {
                    intersectionNodes.Add(new IntersectionNode(ted.Id, ted.End));
                }
            }
        }

        /// <summary>
        /// Pairs elements with geometry by index. The result is empty when either list is null or
        /// the counts differ. Null elements, null geometry and repeated elements are skipped, and
        /// the first pairing wins.
        /// </summary>
        internal static Dictionary<Element, Geometry> AsDictionary(this List<Element> structuralElements, List<Geometry> geometry)
        {
            var elemToGeometryDict = new Dictionary<Element, Geometry>();
            if (structuralElements == null || geometry == null || structuralElements.Count != geometry.Count)
                return elemToGeometryDict;

            for (var i = 0; i < structuralElements.Count; ++i)
            {
                if (structuralElements[i] == null || elemToGeometryDict.ContainsKey(structuralElements[i]))
                    continue;
                if (geometry[i] == null)
                    continue;

                elemToGeometryDict.Add(structuralElements[i], geometry[i]);
            }

            return elemToGeometryDict;
        }

        /// <summary>
        /// Keys the geometric data by its Id, skipping null entries. Two entries with the same Id
        /// make Dictionary.Add throw.
        /// </summary>
        internal static Dictionary<long, ElementGeometricalData> AsDictionary(List<ElementGeometricalData> geomData)
        {
            var elemToGeometricalDataDict = new Dictionary<long, ElementGeometricalData>();
            if (geomData == null)
                return elemToGeometricalDataDict;

            for (var i = 0; i < geomData.Count; ++i)
            {
                if(geomData[i] == null)
                    continue;

                elemToGeometricalDataDict.Add(geomData[i].Id, geomData[i]);
            }

            return elemToGeometricalDataDict;
        }

        /// <summary>
        /// Maps each wrapped element's id to its position in the list, which GetLocationCurve uses
        /// to find the matching geometry. Wrappers with no internal element are skipped.
        /// </summary>
        internal static Dictionary<long, int> GetElementsIndexMap(this List<Element> elements)
        {
            var elementsIndexMap = new Dictionary<long, int>();

            for (var i = 0; i < elements.Count; ++i)
            {
                if (elements[i].InternalElement != null)
                {
                    elementsIndexMap.Add(elements[i].InternalElement.Id.Value, i);
                }
            }

            return elementsIndexMap;
        }

        /// <summary>
        /// Collects active-view bounding boxes, either for all non-type elements of the given
        /// categories or, when a selection is passed, for those elements only, in which case the
        /// categories are ignored.
        /// </summary>
        internal static Dictionary<ElementId, BoundingBoxXYZ> GetElementsBoundingBoxMap(List<BuiltInCategory> builtInCategories = null, List<Element> selectedElements = null)
        {
            var elementsBoundingBoxMap = new Dictionary<ElementId, BoundingBoxXYZ>();
            if (selectedElements == null)
            {
                // Without a selection, both categories and an active view are required, and
                // otherwise the map is empty.
                if (builtInCategories == null || builtInCategories.Count == 0 || RevitShared.Document.ActiveView == null)
                    return elementsBoundingBoxMap;

                var elements = new FilteredElementCollector(RevitShared.Document).WherePasses(new ElementMulticategoryFilter(builtInCategories)).ToElements();
                foreach (var element in elements)
                {
                    if(element is ElementType)
                        continue;

                    var bounds = element.get_BoundingBox(RevitShared.Document.ActiveView);
                    if (bounds != null)
                        elementsBoundingBoxMap.Add(element.Id, bounds);
                }
            }
            else
            {
                // Selected elements without a box are left out, and the same element selected
                // twice makes Add throw.
                foreach (var element in selectedElements)
                {
                    var bounds = element.InternalElement.get_BoundingBox(RevitShared.Document.ActiveView);
                    if (bounds != null)
                        elementsBoundingBoxMap.Add(element.InternalElement.Id, bounds);
                }
            }

            return elementsBoundingBoxMap;
        }

        /// <summary>
        /// Trims or extends the end of a line, or the edge of a surface, that is nearest to the plane onto the plane, when it is
        /// within the tolerance of it (double.MaxValue: always). The geometry is returned unchanged when it cannot be done.
        /// </summary>
        internal static T TrimExtendGeometryOnReferencePlane<T>(Plane plane, T geometry, double tolerance) where T : Geometry
        {
            if (plane == null || geometry == null)
            {
                return geometry;
            }

            // Signed offset of a point along the plane normal. It equals the distance when the
            // normal has unit length, and its sign tells the side.
            double Distance(Point point) => Vector.ByTwoPoints(plane.Origin, point).Dot(plane.Normal);

            // The point where the line through two points crosses the plane; null when it runs along the plane.
            Point OntoPlane(Point from, Point to)
            {
                var direction = Vector.ByTwoPoints(from, to);
                double along = direction.Dot(plane.Normal);
                // Moves to along the from→to line until Distance is 0. For example, from (0,0,0)
                // and to (0,0,4) against the plane z = 5 give a direction of (0,0,4), along 4, a
                // Distance of -1 and a scale of 0.25, so the result is (0,0,5).
                return along.IsAlmostZero() ? null : to.Add(direction.Scale(-Distance(to) / along));
            }

            if (geometry is Line line)
            {
                // The end nearer the plane is the one moved, along the line's own direction, so
                // the line is stretched or shortened but never turned.
                bool start = Math.Abs(Distance(line.StartPoint)) < Math.Abs(Distance(line.EndPoint));
                Point end = start ? line.StartPoint : line.EndPoint;
                Point other = start ? line.EndPoint : line.StartPoint;
                Point moved = OntoPlane(other, end);
                if (moved == null || Math.Abs(Distance(end)).IsGreaterThan(tolerance) || moved.IsAlmostEqualTo(other))
                {
                    return geometry;
                }

                // The moved point keeps its place as start or end, so the line's direction is
                // unchanged.
                return (T)(Geometry)(start ? Line.ByStartPointEndPoint(moved, other) : Line.ByStartPointEndPoint(other, moved));
            }

            if (geometry is Surface surface && !(surface is PolySurface))
            {
                var outline = surface.SuppsDynCore(true);
                // The outer loop's corners are taken as the start points of its curves, in loop
                // order.
                var vertices = outline.GetOuterPolyCurves()[0].Curves().Select(c => c.StartPoint).ToList();
                int count = vertices.Count;
                // The edge chosen is the one whose farther corner is nearest the plane, which
                // usually picks the edge facing the plane.
                int edge = Enumerable.Range(0, count)
                    .OrderBy(i => Math.Max(Math.Abs(Distance(vertices[i])), Math.Abs(Distance(vertices[(i + 1) % count]))))
                    .First();
                int next = (edge + 1) % count;
                if (Math.Max(Math.Abs(Distance(vertices[edge])), Math.Abs(Distance(vertices[next]))).IsGreaterThan(tolerance))
                {
                    return geometry;
                }

                // The edge's ends slide along their neighbouring edges onto the plane.
                Point first = OntoPlane(vertices[(edge + count - 1) % count], vertices[edge]);
                // The second corner slides along the edge that follows it, so the two neighbouring
                // edges change length while the chosen edge lands on the plane.
                Point second = OntoPlane(vertices[(next + 1) % count], vertices[next]);
                if (first == null || second == null)
                {
                    return geometry;
                }

                vertices[edge] = first;
                vertices[next] = second;
                // The outer loop is rebuilt with straight lines between the corners, so any curved
                // outer edge becomes a straight chord.
                var loops = new List<PolyCurve> { PolyCurve.ByJoinedCurves(vertices.Select((p, i) => (Curve)Line.ByStartPointEndPoint(p, vertices[(i + 1) % count]))) };
                loops.AddRange(outline.GetInnerPolyCurves().First());
                // The new outer loop is patched into a surface, which is then trimmed by all loops
                // so the inner openings remain.
                return (T)(Geometry)Surface.ByPatch(loops[0]).TrimWithEdgeLoops(loops);
            }

            return geometry;
        }

        /// <summary>
        /// Moves the geometry across the reference line's direction so that its axis lies on the reference line;
        /// null when the geometry is not a line parallel to the reference.
        /// </summary>
        internal static Geometry AlignGeometryWithReference(this Geometry reference, Geometry geometry)
        {
            // Both the reference and the geometry must be lines, with the same or opposite
            // direction.
            if (!(reference is Line referenceLine) || !(geometry is Line line) || !line.Direction.IsAlmostParallel(referenceLine.Direction))
            {
                return null;
            }

            // The vector from the line to the reference, minus its part along the reference,
            // leaves only the sideways gap. For example, with the reference along X from the
            // origin and the line starting at (3,2,0), the offset (-3,-2,0) becomes (0,-2,0).
            var offset = Vector.ByTwoPoints(line.StartPoint, referenceLine.StartPoint);
            var across = offset.Subtract(referenceLine.Direction.Normalized().Scale(offset.Dot(referenceLine.Direction.Normalized())));
            // A line already on the reference axis is returned as the same instance, and any other
            // line gets a translated copy.
            return across.Length.IsAlmostZero() ? geometry : geometry.Translate(across, across.Length);
        }
    }
}
