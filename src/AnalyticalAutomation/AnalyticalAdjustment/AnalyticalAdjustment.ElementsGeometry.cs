/*
 * Provides Dynamo nodes that read the analytical geometry of structural elements and then move it,
 * either vertically onto level elevations or in plan onto grid planes. GetElementsGeometry
 * produces parallel element and geometry lists, and ComputeGeometricalData produces data records
 * keyed by a long id. Both align nodes take those outputs back in, pair elements with geometry by
 * list position, and return every input element as a key with its possibly updated geometry. Level
 * alignment keeps the input geometry for elements it cannot move and reports their ids by
 * category. Every node purges released Revit API objects at start and end, and the two align nodes
 * also open and close a tracing session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AnalyticalAutomation.InPlanAlignment;
using AnalyticalAutomation.RevitElements;
using AnalyticalAutomation.Utilities;
using Dynamo.Graph.Nodes;
using DynamoRevitExtensionsBTsut;
using DynamoRevitExtensionsBTsut.DynHelpers;
using DynamoServices;
using RevitExtensionsBTsut;
using RevitServices.Transactions;
using Revit.Elements;
using Revit.GeometryConversion;
using RvtElements = Revit.Elements;
using RvtStructure = Autodesk.Revit.DB.Structure;
using ProtoElements = Autodesk.DesignScript.Geometry;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using Element = Revit.Elements.Element;
using Category = Revit.Elements.Category;
using Geometry = Autodesk.DesignScript.Geometry.Geometry;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Point = Autodesk.DesignScript.Geometry.Point;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Line = Autodesk.DesignScript.Geometry.Line;
using Level = Autodesk.Revit.DB.Level;
using Wall = Autodesk.Revit.DB.Wall;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;
    public static partial class AnalyticalAdjustment
    {
        /// <summary>
        /// Snaps columns, walls, floors, foundations and beams to level elevations; a category is
        /// processed only when its alignment flag equals 1. All three factors go to the elevation
        /// search, and factorForColumnsAndWalls also scales the height used when trimming. The
        /// output keeps every input element, and only enabled categories can change.
        /// </summary>
        [NodeName("Adjust elements geometry to the nearest Level")]
        [NodeCategory("Align")]
        [MultiReturn(new[] { "structuralElements", "geometry" })]
        public static Dictionary<string, object> AdjustElementsToNearestLevel(int alignmentForColumnsAndWalls, int alignmentForFloors, int alignmentForBeams,
            List<Element> structuralElements, List<Geometry> geometry,
            double factorForColumnsAndWalls, double factorForFloors, double factorForBeams, List<ElementGeometricalData> geomData)
        {
            var transactionLogID = RevitShared.TracingStart();
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            // Missing or mismatched inputs come back untouched; TracingEnd still has to close the
            // session opened above.
            if(structuralElements == null || geometry == null || structuralElements.Count != geometry.Count || geomData == null)
            {
                RevitShared.TracingEnd(transactionLogID);
                return new Dictionary<string, object>() { { "structuralElements", structuralElements },
                { "geometry", geometry } };
            }
            // Elements and geometry are paired by list position, which is why their counts must
            // match.
            Dictionary<Element, ProtoElements.Geometry> elemGeometry = structuralElements.AsDictionary(geometry);
            Dictionary<long, ElementGeometricalData> geomDataDict = AdjustmentUtilities.AsDictionary(geomData);
            List<long> notAlignedColumns = new List<long>();
            List<long> notAlignedWalls = new List<long>();
            List<long> notAlignedFloors = new List<long>();
            List<long> notAlignedBeams = new List<long>();
            RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(Properties.Resources.R181);
            // A column or wall is selected only when its flag is 1; a null element, or one without
            // a Revit element, is never selected.
            Func<Element, bool> predicateColumnsWalls = (Element elem) =>
            {
                if (elem == null || elem.InternalElement == null)
                    return false;
                var cat = elem.InternalElement.Category.BuiltInCategory;
                var isColumnOrWall = cat == BuiltInCategory.OST_StructuralColumns || cat == BuiltInCategory.OST_Walls;
                return isColumnOrWall && alignmentForColumnsAndWalls == 1;
            };
            Func<Element, bool> predicateFloorsBeams = (Element elem) =>
            {
                if (elem == null || elem.InternalElement == null)
                    return false;
                var cat = elem.InternalElement.Category.BuiltInCategory;
                // Foundations follow the floor flag and framing follows the beam flag; every other
                // category is excluded.
                if (cat == BuiltInCategory.OST_Floors || cat == BuiltInCategory.OST_StructuralFoundation)
                {
                    return alignmentForFloors == 1;
                }
                else if (cat == BuiltInCategory.OST_StructuralFraming)
                {
                    return alignmentForBeams == 1;
                }
                return false;
            };
            Dictionary<Element, ProtoElements.Geometry> elemGeometryColumnsWalls = (from x in elemGeometry where predicateColumnsWalls(x.Key) select x).ToDictionary(x => x.Key, y => y.Value);
            Dictionary<Element, ProtoElements.Geometry> elemGeometryFloorsBeams = (from x in elemGeometry where predicateFloorsBeams(x.Key) select x).ToDictionary(x => x.Key, y => y.Value);
            // The two groups cannot share a key because their categories differ, so their union
            // converts to a dictionary. The loop walks this copy and writes results into
            // elemGeometry, so unselected elements are returned unchanged.
            Dictionary<Element, ProtoElements.Geometry> elemGeometryCombined = (elemGeometryColumnsWalls.Union(elemGeometryFloorsBeams)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            List<Level> levels = AdjustmentUtilities.GetLevelsByElevation();
            // The same dictionary is passed by ref to both elevation calls, so whatever the first
            // call leaves in it is what the second call receives.
            Dictionary<long, int> elemsWithGroundFloorInRangePrecheck = new Dictionary<long, int>();
            // Keys are (element id, 0) for the top end and (element id, 1) for the bottom end, as
            // the loop below reads them.
            Dictionary<Tuple<long, int>, double> elevationsColumnWall = AdjustmentUtilities.GetElevationsForVerticalAlignment(elemGeometryColumnsWalls, levels, ref elemsWithGroundFloorInRangePrecheck, geomDataDict, factorForColumnsAndWalls, factorForFloors, factorForBeams);
            Dictionary<Tuple<long, int>, double> elevationsFloorBeam = AdjustmentUtilities.GetElevationsForVerticalAlignment(elemGeometryFloorsBeams, levels, ref elemsWithGroundFloorInRangePrecheck, geomDataDict, factorForColumnsAndWalls, factorForFloors, factorForBeams);
            Dictionary<Tuple<long, int>, double> elevations = (elevationsColumnWall.Union(elevationsFloorBeam)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            //adjust elements to top-bottom levels
            foreach (var pair in elemGeometryCombined)
            {   
                var notAlignedForCurrentElem = false;
                var rvtCat = pair.Key.InternalElement.Category.BuiltInCategory;
                var topKey = new Tuple<long, int>(pair.Key.InternalElement.Id.Value, 0);
                var bottomKey = new Tuple<long, int>(pair.Key.InternalElement.Id.Value, 1);
                var topAligned = false;
                var bottomAligned = false;
                // A missing key means that end needs no move and counts as aligned. A key whose
                // value is infinite has no target, and that marks the element as not aligned
                // further down. Infinity is also the placeholder when the key is absent, so the
                // finite checks below decide whether a plane is built.
                var finalTopElevation = Double.PositiveInfinity;
                if (elevations.ContainsKey(topKey))
                {
                    finalTopElevation = elevations[topKey];
                }
                else
                {
                    topAligned = true;
                }
                var finalBottomElevation = Double.PositiveInfinity;
                if (elevations.ContainsKey(bottomKey))
                {
                    finalBottomElevation = elevations[bottomKey];
                }
                else
                {
                    bottomAligned = true;
                }
                if (rvtCat == BuiltInCategory.OST_StructuralColumns || rvtCat == BuiltInCategory.OST_Walls)
                {
                    // Both flags stay false for columns because they are not Wall instances, so
                    // columns are eligible at both ends.
                    var isAttachedToRoof = false;
                    var isAttachedToTopLevel = false;
                    var wall = pair.Key.InternalElement as Wall;
                    if (wall != null)
                    {
                        isAttachedToRoof = wall.GetAttachmentIds(AttachmentLocation.Top).Select(RevitShared.Document.GetElement).Any(x => x is RoofBase);
                        isAttachedToTopLevel = wall.GetAttachmentIds(AttachmentLocation.Base).Select(RevitShared.Document.GetElement).Any(x => x is RoofBase);
                    }
                    var elemHeight = 0.0;
                    var geomBoundingBox = elemGeometry[pair.Key].BoundingBox;
                    if (geomBoundingBox != null)
                    {
                        // The bounding-box height is scaled by the factor; for example, Z from 0
                        // to 3 with factor 0.5 gives 1.5, which is passed to the trim/extend call.
                        // Without a bounding box the element is neither moved nor reported.
                        elemHeight = (geomBoundingBox.MaxPoint.Z - geomBoundingBox.MinPoint.Z) * factorForColumnsAndWalls;
                        if (!Double.IsInfinity(finalTopElevation) && !isAttachedToTopLevel)
                        {
                            Plane topAlignmentPlane = Plane.ByOriginNormal(Point.ByCoordinates(0,0, finalTopElevation), Vector.ZAxis());
                            // Each trim reads the current entry of elemGeometry, so the bottom
                            // step works on the result of the top step.
                            elemGeometry[pair.Key] = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(topAlignmentPlane, elemGeometry[pair.Key], elemHeight);
                        }
                        else if(!topAligned && Double.IsInfinity(finalTopElevation))
                            notAlignedForCurrentElem = true;
                        // The bottom end mirrors the top: a finite elevation trims or extends to
                        // it, while an infinite one from an existing key marks the element as not
                        // aligned.
                        if (!Double.IsInfinity(finalBottomElevation) && !isAttachedToRoof)
                        {
                            Plane bottomAlignmentPlane = Plane.ByOriginNormal(Point.ByCoordinates(0,0, finalBottomElevation), Vector.ZAxis());
                            elemGeometry[pair.Key] = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(bottomAlignmentPlane, elemGeometry[pair.Key], elemHeight);
                        }
                        else if(!bottomAligned && Double.IsInfinity(finalBottomElevation))
                            notAlignedForCurrentElem = true;
                        // A failure at either end sets the one flag, so each element is listed at
                        // most once, under its own category.
                        if (notAlignedForCurrentElem)
                        {
                            if (rvtCat == BuiltInCategory.OST_StructuralColumns)
                                notAlignedColumns.Add(pair.Key.InternalElement.Id.Value);
                            else if (rvtCat == BuiltInCategory.OST_Walls)
                                notAlignedWalls.Add(pair.Key.InternalElement.Id.Value);
                        }
                    }
                }     
                else if (rvtCat == BuiltInCategory.OST_Floors || rvtCat == BuiltInCategory.OST_StructuralFoundation)
                {   
                    // A floor is flattened only when both ends resolve to the same elevation; for
                    // example, top 3.0 and bottom 3.0 pulls the whole slab onto z = 3.0. A finite
                    // top with an unknown or different bottom is reported directly. A missing top
                    // key leaves the floor as it is, whatever the bottom holds.
                    if (!Double.IsInfinity(finalTopElevation))
                    {   
                        if (Double.IsInfinity(finalBottomElevation) || !MathComparisonUtils.IsAlmostEqual(finalBottomElevation, finalTopElevation))
                        {
                            notAlignedFloors.Add(pair.Key.InternalElement.Id.Value);
                        }
                        else
                        {
                            Plane alignmentPlane = Plane.ByOriginNormal(Point.ByCoordinates(0,0, finalTopElevation), Vector.ZAxis());
                            elemGeometry[pair.Key] = elemGeometry[pair.Key].PullGeometryOntoPlane(alignmentPlane);
                        }
                            
                    }
                    else if(!topAligned)
                        notAlignedForCurrentElem = true;
                    if (notAlignedForCurrentElem)
                    {
                        notAlignedFloors.Add(pair.Key.InternalElement.Id.Value);
                    }
                }
                else if (rvtCat == BuiltInCategory.OST_StructuralFraming)
                {
                    // Only curve geometry is handled; framing given as any other geometry passes
                    // through unchanged and is not reported.
                    var curve = pair.Value as Curve;
                    if (curve != null)
                    {
                        var beamIsAlreadyAligned = false;

                        if (!Double.IsInfinity(finalTopElevation))
                        {
                            // Equal top and bottom elevations flatten the whole beam onto one
                            // plane, and the separate end step is then skipped.
                            if (!Double.IsInfinity(finalBottomElevation) && MathComparisonUtils.IsAlmostEqual(finalTopElevation, finalBottomElevation))
                            {
                                beamIsAlreadyAligned = true;
                                Plane bridgeAlignmentPlane = Plane.ByOriginNormal(Point.ByCoordinates(0, 0, finalTopElevation), Vector.ZAxis());
                                elemGeometry[pair.Key] = elemGeometry[pair.Key].PullGeometryOntoPlane(bridgeAlignmentPlane);
                            }
                            else
                            {
                                // Aligning the start point of the beam
                                Plane topAlignmentPlane = Plane.ByOriginNormal(Point.ByCoordinates(0, 0, finalTopElevation), Vector.ZAxis());
                                // Otherwise only the start moves to the top elevation and the end
                                // is kept. The line is rebuilt only if the moved start does not
                                // coincide with the end, which avoids a zero-length line.
                                var projectedStartPoint = curve.StartPoint.ProjectOnPlane(topAlignmentPlane);
                                if (!projectedStartPoint.IsAlmostEqualTo(curve.EndPoint))
                                {
                                    elemGeometry[pair.Key] = Line.ByStartPointEndPoint(projectedStartPoint, curve.EndPoint);
                                }
                            }
                        }
                        else if (!topAligned)
                            notAlignedForCurrentElem = true;

                        if (!beamIsAlreadyAligned)
                        {
                            if (!Double.IsInfinity(finalBottomElevation))
                            {
                                // The geometry is re-read so the end step starts from the line
                                // built by the start step. Example: start z 2.9, end z 3.2, top
                                // 3.0 and bottom 3.1 give a line from z 3.0 to z 3.1. Any beam
                                // whose points move becomes a straight Line, even if the input
                                // curve was not straight.
                                curve = (Curve) elemGeometry[pair.Key];
                                // Aligning the end point of the beam
                                Plane bottomAlignmentPlane = Plane.ByOriginNormal(Point.ByCoordinates(0, 0, finalBottomElevation), Vector.ZAxis());
                                var projectedEndPoint = curve.EndPoint.ProjectOnPlane(bottomAlignmentPlane);
                                if (!projectedEndPoint.IsAlmostEqualTo(curve.StartPoint))
                                {
                                    elemGeometry[pair.Key] = Line.ByStartPointEndPoint(curve.StartPoint, projectedEndPoint);
                                }
                            }
                            else if (!bottomAligned)
                                notAlignedForCurrentElem = true;
                        }

                        if (notAlignedForCurrentElem)
                        {
                            notAlignedBeams.Add(pair.Key.InternalElement.Id.Value);
                        }
                    }
                }
            }
            // Each category with failures gets one report listing all of its element ids.
            if (notAlignedColumns.Count > 0)
            {   
                RevitShared.WriteInfoAlignmentToLevel(Properties.Resources.R169, notAlignedColumns);
            }
            if (notAlignedWalls.Count > 0)
            {   
                RevitShared.WriteInfoAlignmentToLevel(Properties.Resources.R172, notAlignedWalls);
            }
            if (notAlignedFloors.Count > 0)
            {   
                RevitShared.WriteInfoAlignmentToLevel(Properties.Resources.R171, notAlignedFloors);
            }
            if (notAlignedBeams.Count > 0)
            {
                RevitShared.WriteInfoAlignmentToLevel(Properties.Resources.R170, notAlignedBeams);
            }
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            RevitShared.TracingEnd(transactionLogID);
            // Keys and Values of the same dictionary enumerate in matching order, so the two
            // outputs stay paired.
            return new Dictionary<string, object>() { { "structuralElements", elemGeometry.Keys },
                { "geometry", elemGeometry.Values } };
        }

        /// <summary>
        /// Returns parallel lists of elements whose category id is among the requested categories,
        /// together with their computed location geometry. Elements that fail are logged and left
        /// out, so the output can be shorter than the input.
        /// </summary>
        [NodeName("Get Elements Geometry")]
        [NodeCategory("Query")]
        [MultiReturn(new[] { "structuralElements", "geometry" })]
        public static Dictionary<string, object> GetElementsGeometry(List<Element> structuralElements, List<Category> categories)
        {
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            List<Element> validElements = new List<Element>();
            List<Geometry> geometry = new List<Geometry>();
            // Null or empty input on either side yields two empty lists.
            if (structuralElements == null || categories == null || structuralElements.Count == 0 || categories.Count == 0)
            {
                return new Dictionary<string, object>() { { "structuralElements", validElements },
                { "geometry", geometry } };
            }
            List<long> desiredCategories = (from x in categories select x.Id).ToList();
            RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(Properties.Resources.R176);
            for (int i = 0; i < structuralElements.Count; i++)
            {
                // The abort check runs before every element, so a user abort stops the loop with
                // OperationCanceledException.
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    throw new OperationCanceledException();
                if (structuralElements[i] != null && structuralElements[i].InternalElement != null && desiredCategories.Contains(structuralElements[i].InternalElement.Category.Id.Value))
                {
                    RevitShared.StartCreateNewElement(structuralElements[i].Id);
                    Geometry elemGeometry = null;
                    // Preset so that if GetActualLocation throws before assigning error, the log
                    // still carries a reason.
                    var error = ActualLocationHelpers.LocationError.ElementNotSupported;
                    bool computingError = false;
                    try
                    {
                        // The exception out parameter is written into the shared
                        // RevitShared.CurrentException field, not into a local.
                        elemGeometry = RevitElements.Element.GetActualLocation(structuralElements[i], out error, out RevitShared.CurrentException);
                    }
                    catch (Exception ex)
                    {
                        computingError = true;
                        RevitShared.WriteError(error, ex.Message);
                    }
                    // A null result without an exception logs the returned error code. A thrown
                    // exception was already logged in the catch, so it is not logged twice.
                    if (elemGeometry == null && !computingError)
                    {
                        RevitShared.WriteError(error);
                    }
                    if (elemGeometry != null)
                    {
                        validElements.Add(structuralElements[i]);
                        geometry.Add(elemGeometry);
                    }
                }
            }
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            return new Dictionary<string, object>() { { "structuralElements", validElements },
            { "geometry", geometry } };
        }

        [NodeName("Compute Geometrical Data")]
        [NodeCategory("Query")]
        public static List<ElementGeometricalData> ComputeGeometricalData(List<Element> structuralElements)
        {
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            List<ElementGeometricalData> geometricalData = new List<ElementGeometricalData>();
            if (structuralElements == null)
                return geometricalData;
            HashSet<long> savedRevitIds = new HashSet<long>();
            for (int i = 0; i < structuralElements.Count; i++)
            {
                if (structuralElements[i] != null && structuralElements[i].InternalElement != null)
                {
                    try
                    {
                        long key = ElementGeometricalData.GetGeometricalDataKey(structuralElements[i].InternalElement);
                        // The key is recorded only after a non-null result, so an element whose
                        // computation returned null does not block a later element with the same
                        // key.
                        if (savedRevitIds.Contains(key))
                            continue;
                        var currGeomData = ElementGeometricalData.ComputeGeometricalData(key,structuralElements[i].InternalElement);
                        if (currGeomData != null)
                        {
                            geometricalData.Add(currGeomData);
                            savedRevitIds.Add(key);
                        }                      
                    }
                    catch (Exception ex)
                    {
                        RevitShared.WriteError(ex.Message);
                    }
                }    
            }
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            return geometricalData;
        }

        #region INPLAN ALIGNMENT

        /// <summary>
        /// Aligns columns, walls and framing onto the given grid planes; floors and other
        /// categories are returned unchanged. alignedElements is a single set handed to every
        /// per-element call and returned as the third output.
        /// </summary>
        [NodeName("Align Elements to Grids")]
        [NodeCategory("Align")]
        [MultiReturn(new[] { "structuralElements", "geometry", "alignedElements" })]
        public static Dictionary<string, object> AlignInPlan(List<Element> structuralElements, List<Geometry> geometry, List<Plane> referencePlanes, List<ElementGeometricalData> geomData)
        {
            var transactionLogID = RevitShared.TracingStart();
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            HashSet<long> alignedElements = new HashSet<long>();
            // Invalid input returns the inputs together with an empty alignedElements set.
            if (structuralElements == null || geometry == null || structuralElements.Count != geometry.Count || geomData == null)
            {
                RevitShared.TracingEnd(transactionLogID);
                return new Dictionary<string, object>() { { "structuralElements", structuralElements },
                    { "geometry", geometry }, { "alignedElements", alignedElements } };
            }
            RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(Properties.Resources.R180);
            Dictionary<Element, ProtoElements.Geometry> elemGeometry = structuralElements.AsDictionary(geometry);
            Dictionary<long, ElementGeometricalData> geomDataDict = AdjustmentUtilities.AsDictionary(geomData);
            Func<Element, bool> predicate = (Element elem) =>
            {
                if (elem == null || elem.InternalElement == null)
                    return false;
                var cat = elem.InternalElement.Category.BuiltInCategory;
                return (cat == BuiltInCategory.OST_StructuralColumns || cat == BuiltInCategory.OST_Walls || cat == BuiltInCategory.OST_StructuralFraming);
            };
            Dictionary<Element, ProtoElements.Geometry> elemGeometryS = (from x in elemGeometry where predicate(x.Key) select x).ToDictionary(x => x.Key, y => y.Value);
            Dictionary<int, PlaneEquation> gridPlanesEq = PlaneEquationHelper.AsPlanesEquation(referencePlanes);
            // Plane equations and their intersection lines are built once and shared by all
            // elements in the loop.
            Dictionary<int, List<PlaneIntersection>> gridPlaneIntersections = PlaneIntersectionUtils.BuildPlaneIntersectionsMap(gridPlanesEq);
            double maxElementToClusterDistance = GridLineCluster.MaximumDistanceFromElementToCluster;
            foreach (var pair in elemGeometryS)
            {
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    throw new OperationCanceledException();
                // Each call reads the current geometry from elemGeometry and stores its result
                // under the same key, while the loop itself walks the filtered copy.
                elemGeometry[pair.Key] = pair.Key.AlignGeometryOnReferencePlanes(gridPlaneIntersections, gridPlanesEq, elemGeometry[pair.Key], maxElementToClusterDistance,alignedElements, geomDataDict);
            }
            // The intersection lines are disposed only after every element has used them.
            foreach (var pair in gridPlaneIntersections)
            {
                pair.Value.ForEach(x => x.Line.Dispose());
            }
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            RevitShared.TracingEnd(transactionLogID);
            return new Dictionary<string, object>() { { "structuralElements", elemGeometry.Keys },
                { "geometry", elemGeometry.Values },{ "alignedElements", alignedElements } };
        }
        #endregion
        
        #region AdvancedIjectedNodeAlignment

        [IsVisibleInDynamoLibrary(false)]
        internal partial class Node
        {
            public Point Point { get; set; }
            public Point OriginalPoint { get; set; }
            public double Weight { get; set; }
        }
        
        /// <summary>
        /// These collections are static, so they persist across node runs while the class is loaded
        /// and are shared by all callers.
        /// </summary>
        private static Dictionary<NodalCurve, List<Point>> PreviousCurves = new Dictionary<NodalCurve, List<Point>>();
        private static Dictionary<NodalSurface, List<Point>> PreviousSurfaces = new Dictionary<NodalSurface, List<Point>>();
        
        private static List<Node> Nodes = new List<Node>();
        private static List<NodalElement> NodalElements = new List<NodalElement>();

        #endregion
    }
}
