/*
 * Adjusts the analytical curves of structural framing so that beam ends meet their supports, and
 * returns the adjusted curves in the same order as the input elements. A first pass groups each
 * main beam's intersection nodes with columns and walls by beam id and connects its ends to the
 * closest support. Horizontal beams are rebuilt between the two new end points, and other beams
 * have each end adjusted separately. Roof steps then use the shared visited-ends map, the roof
 * planes and the working curve list. A last pass links beams not yet visited to intersecting
 * framing, largest intersection groups first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyticalAutomation.Utilities;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using DynamoRevitExtensionsBTsut;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using Dynamo.Graph.Nodes;
using RevitExtensionsBTsut;
using RevitServices.Transactions;
using Revit.GeometryConversion;
namespace AnalyticalAutomation.AnalyticalAdjustment
{
    public static partial class AnalyticalAdjustment
    {
        #region Core Method

        /// <summary>
        /// The two keys in the returned dictionary must match the MultiReturn names so each value
        /// reaches its output port. The "geometry" output is a new list in which changed entries
        /// are replaced; the input geometry list itself is not edited by this method.
        /// </summary>
        [MultiReturn(new string[] { "structuralElements", "geometry"})]
        [NodeName("Align Beams Geometry")]
        [NodeCategory("Align")]
        public static Dictionary<string, object> AlignBeamsGeometry(List<Revit.Elements.Element> structuralElements, List<Autodesk.DesignScript.Geometry.Geometry> geometry,
            System.Collections.Generic.HashSet<long> rafters, System.Collections.Generic.HashSet<long> horizontalBracings,
            System.Collections.Generic.HashSet<long> purlins,
            List<long> beamsToBeConnected, List<int> beamsToBeConnectedEnd, List<long> beamsSupport,
             List<long> beamsFromRoof, List<List<int>> beamsPlanesIds, List<int> roofPlanesIds, List<Autodesk.DesignScript.Geometry.Plane> roofPlanes,
            List<ElementGeometricalData> geomData)
        {
            // The trace handle is ended before each normal return, both the early return for bad
            // input and the final return.
            var t = RevitShared.TracingStart();
            // Every paired input must be non-null and of matching length, because the code below
            // indexes these lists in step by position. If any check fails, both inputs are
            // returned as given, with no adjustment.
            if (structuralElements == null ||
                geometry == null ||
                structuralElements.Count != geometry.Count ||
                geomData == null ||
                rafters == null ||
                horizontalBracings == null ||
                purlins == null ||
                beamsToBeConnected == null ||
                beamsToBeConnectedEnd == null ||
                beamsSupport == null ||
                beamsToBeConnected.Count != beamsToBeConnectedEnd.Count ||
                beamsSupport.Count != beamsToBeConnected.Count ||
                beamsFromRoof == null ||
                beamsPlanesIds == null ||
                beamsFromRoof.Count != beamsPlanesIds.Count ||
                roofPlanesIds == null ||
                roofPlanes == null ||
                roofPlanes.Count != roofPlanesIds.Count)
            {
                RevitShared.TracingEnd(t);
                return new Dictionary<string, object>
                    {
                        {"structuralElements", structuralElements },
                        {"geometry", geometry},
                    };
            }

            // Shows a progress message in the status window before the long geometry work starts.
            RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(Properties.Resources.R183);

            // Clone curves since we are about to modify them
            List<Autodesk.DesignScript.Geometry.Geometry> localCurves = new List<Autodesk.DesignScript.Geometry.Geometry>(geometry);

            // Extract geometrical data as dictionary for faster access
            Dictionary<long, ElementGeometricalData> geomDataMap = AdjustmentUtilities.AsDictionary(geomData);

            // Get the element index from id
            Dictionary<long, int> elementsIndexMap = structuralElements.GetElementsIndexMap();

            // Holds the element id in keys and a list of it's visited ends
            // Ends at start is 0 and end is 1
            Dictionary<long, List<int>> visitedElements = new Dictionary<long, List<int>>();

            // The same all-sides inflate options are passed to every intersection search and pair
            // adjustment below, so all passes use one intersection test.
            InflateOptions options = new InflateOptions(InflateType.AllSides);

            // Gets get the bounding box according to a family category
            Dictionary<ElementId, BoundingBoxXYZ> beamElevationBboxMap =
                AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory> {
                    BuiltInCategory.OST_StructuralColumns /* Columns */,
                    BuiltInCategory.OST_Walls /* Walls */}, null);

            // Get the structral framing elements only
            List<Revit.Elements.Element> beams = structuralElements.Where(
                x => x != null && x.InternalElement != null && x.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming).ToList();

            // Gets get the bounding box according to a family category
            Dictionary<ElementId, BoundingBoxXYZ> mainFramingBboxMap =
            AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory> {
                    BuiltInCategory.OST_StructuralFraming /* Beams */}, null);

            // Build intersections graph, then group by main beams
            List<IGrouping<ElementId, ParentIntersectionNode>> intersectionsGrouped =
                AdjustmentUtilities.BuildIntersections(
                    beams,
                    beamElevationBboxMap,
                    geometry,
                    elementsIndexMap,
                    geomDataMap, options
                    ).GroupBy(x => x.Id).ToList();

            // Holds the new directions of the main beams
            Dictionary<long, Autodesk.DesignScript.Geometry.Vector> newDirections = new Dictionary<long, Autodesk.DesignScript.Geometry.Vector>();

#region AdjustFloor

            // Starts traversing the graphs per main beam
            for (int i = 0; i < intersectionsGrouped.Count; ++i)
            {
                // Check to abort
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    throw new OperationCanceledException();

                // Each group holds the nodes of one main beam, one per end that touches a support,
                // so a horizontal beam touching supports at both ends has two nodes here.
                List<ParentIntersectionNode> iGroup = intersectionsGrouped[i].ToList();

                // Check if theres no intersections
                if (iGroup.Count == 0)
                    continue;

                // Get the index of the ParentIntersectionNode element (which is a main beam in such case)
                int elementIndexInList = -1;

                // Check if has index in element index list
                if (!(elementsIndexMap.TryGetValue(intersectionsGrouped[i].Key.Value, out elementIndexInList)))
                    continue;

                // Get the actual element
                Autodesk.DesignScript.Geometry.Geometry pairElement = localCurves[elementIndexInList];

                // Check if actual element is null
                if (pairElement == null)
                    continue;

                // Get its curve, if it's not, then continue to the next main beam
                Autodesk.DesignScript.Geometry.Curve pairCurve = pairElement as Autodesk.DesignScript.Geometry.Curve;

                // if main beam curve is null then continue to the next main beam
                if (pairCurve == null)
                    continue;

                // Holds connections on each end of the other element
                List<TrimExtendData> pairData1, pairData2;

                // A horizontal main beam is rebuilt as a whole between its two new end points,
                // while any other beam has each touching end moved on its own.
                if (pairCurve.IsHorizontal())
                {
#region Horizontal Beams

                    // Get data from both intersection curves
                    TrimExtendData toPairTrimExtendData = new TrimExtendData(iGroup[0].Id, pairCurve, iGroup[0].End);
                    // The second end node is read as iGroup[1], so this branch uses exactly the
                    // first two nodes of the group.
                    TrimExtendData pairTrimExtendData = new TrimExtendData(iGroup[1].Id, pairCurve, iGroup[1].End);

                    //get trim extend data of children
                    pairData1 = iGroup[0].Children.GetTrimExtendData(elementsIndexMap, localCurves);
                    // Each end's children are turned into trim-extend data from the current
                    // working curves, so any earlier change to a support curve is seen here.
                    pairData2 = iGroup[1].Children.GetTrimExtendData(elementsIndexMap, localCurves);

                    // Get the closest element of the pair
                    TrimExtendData th1Closest = pairData1.GetClosestTrimExtendData(toPairTrimExtendData, geomDataMap);
                    // Picks, for each end, the one support closest to that end of the main beam;
                    // null means the end has no usable support.
                    TrimExtendData th2Closest = pairData2.GetClosestTrimExtendData(pairTrimExtendData, geomDataMap);

                    Autodesk.DesignScript.Geometry.Geometry closestGeom1 = th1Closest != null ? th1Closest.Geometry : null;
                    Autodesk.DesignScript.Geometry.Geometry closestGeom2 = th2Closest != null ? th2Closest.Geometry : null;

                    // The beam is changed only when at least one end found a support; otherwise
                    // its curve stays as it was.
                    if (closestGeom1 != null || closestGeom2 != null)
                    {
                        Autodesk.DesignScript.Geometry.Point p1 = null;
                        Autodesk.DesignScript.Geometry.Point p2 = null;

                        if (closestGeom1 != null && closestGeom2 != null)
                        {
                            // Both ends are recorded as visited, so the later passes skip them
                            // when they check an id and end pair.
                            visitedElements.Add(intersectionsGrouped[i].Key.Value, 0);
                            visitedElements.Add(intersectionsGrouped[i].Key.Value, 1);

                            // End 0 is connected to the first support and end 1 to the second,
                            // giving the new start point p1 and end point p2.
                            p1 = closestGeom1.ConnectMainBeamEndWithSupportAtEnd(pairCurve, 0, true);
                            p2 = closestGeom2.ConnectMainBeamEndWithSupportAtEnd(pairCurve, 1, true);

                            // When the first support is a line, its direction is stored under the
                            // main beam id, and that map is later passed to the roof beam
                            // projection.
                            Autodesk.DesignScript.Geometry.Line l = closestGeom1 as Autodesk.DesignScript.Geometry.Line;
                            if(l != null)
                            {
                                newDirections.Add(intersectionsGrouped[i].Key.Value, l.Direction);
                            }
                        }
                        else
                        {
                            // With one support only, that support gives both points, and the third
                            // argument tells the call which end really has a support.
                            Autodesk.DesignScript.Geometry.Geometry closestGeom = null;

                            if (closestGeom1 != null)
                            {
                                visitedElements.Add(intersectionsGrouped[i].Key.Value, 0);
                                closestGeom = closestGeom1;
                            }

                            if (closestGeom2 != null)
                            {
                                visitedElements.Add(intersectionsGrouped[i].Key.Value, 1);
                                closestGeom = closestGeom2;
                            }

                            // For example, if only end 1 found a support, closestGeom is that
                            // support, and the call for end 0 gets false while the call for end 1
                            // gets true.
                            p1 = closestGeom.ConnectMainBeamEndWithSupportAtEnd(pairCurve, 0, closestGeom1 != null);
                            p2 = closestGeom.ConnectMainBeamEndWithSupportAtEnd(pairCurve, 1, closestGeom2 != null);

                            Autodesk.DesignScript.Geometry.Line l = closestGeom as Autodesk.DesignScript.Geometry.Line;
                            if (l != null)
                            {
                                newDirections.Add(intersectionsGrouped[i].Key.Value, l.Direction);
                            }
                        }

                        // The curve is rebuilt only when both points exist and differ, since two
                        // points that nearly coincide cannot define a line or an arc.
                        if (p1 != null && p2 != null)
                        {
                            // A line is rebuilt straight from p1 to p2. An arc keeps the point at
                            // parameter 0.5 of its old curve as its middle point, so it still
                            // bends through that point.
                            if (pairCurve is Autodesk.DesignScript.Geometry.Line)
                            {
                                if (!p1.IsAlmostEqualTo(p2))
                                    localCurves[elementIndexInList] = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(p1, p2);
                            }
                            else if (pairCurve is Autodesk.DesignScript.Geometry.Arc)
                            {
                                if (!p1.IsAlmostEqualTo(p2))
                                {
                                    Autodesk.DesignScript.Geometry.Arc l = pairCurve as Autodesk.DesignScript.Geometry.Arc;
                                    localCurves[elementIndexInList] = Autodesk.DesignScript.Geometry.Arc.ByThreePoints(p1, l.PointAtParameter(0.5), p2);
                                }
                            }
                        }
                    }

#endregion Horizontal Beams
                }
                else
                {
                    // Each touching end is matched to its closest child and adjusted on its own.
                    // Because the adjustment writes into localCurves, the next end reads the curve
                    // already changed by the previous end.
                    for (int p = 0; p < iGroup.Count; ++p)
                    {
                        TrimExtendData toPairTrimExtendData = new TrimExtendData(iGroup[p].Id, localCurves[elementIndexInList], iGroup[p].End);

                        TrimExtendData pairTrimExtendData = iGroup[p].Children.GetTrimExtendData(elementsIndexMap, localCurves).GetClosestTrimExtendData(toPairTrimExtendData, geomDataMap);
                        if (pairTrimExtendData == null)
                            continue;

                        // Adjust
                        TrimExtendDataUtils.AdjustGeometryEnd(elementsIndexMap, ref localCurves, toPairTrimExtendData, pairTrimExtendData, geomDataMap, true);
                        // Only ends that found a closest child are marked visited; the other ends
                        // stay open for the later passes.
                        visitedElements.Add(toPairTrimExtendData.Id.Value, toPairTrimExtendData.End);
                    }
                }
            }

            // Orient plane defined by current room top shape to given plane orientation from gable
            Dictionary<int, Autodesk.DesignScript.Geometry.Plane> planesMap = new Dictionary<int, Autodesk.DesignScript.Geometry.Plane>();
            // Maps each roof plane id to its plane. A duplicate id in roofPlanesIds makes
            // Dictionary.Add throw.
            for (int i = 0; i < roofPlanesIds.Count; ++i)
                planesMap.Add(roofPlanesIds[i], roofPlanes[i]);

            // Holds beams ids and orientation planes
            Dictionary<long, List<Tuple<int, Autodesk.DesignScript.Geometry.Plane>>> beamsPlanesByElementsIds = new Dictionary<long, List<Tuple<int, Autodesk.DesignScript.Geometry.Plane>>>();
            for (int i = 0; i < beamsFromRoof.Count; ++i)
            {
                List<Tuple<int, Autodesk.DesignScript.Geometry.Plane>> planes = new List<Tuple<int, Autodesk.DesignScript.Geometry.Plane>>();
                // Collects, for each roof beam, its plane ids together with the planes. The
                // indexer throws if a beam names a plane id that is not in roofPlanesIds.
                for (int j = 0; j < beamsPlanesIds[i].Count; ++j)
                {
                    Autodesk.DesignScript.Geometry.Plane plane = planesMap[beamsPlanesIds[i][j]];
                    planes.Add(new Tuple<int, Autodesk.DesignScript.Geometry.Plane>(beamsPlanesIds[i][j], plane));
                }
                // Each roof beam id may appear only once in beamsFromRoof, because Dictionary.Add
                // throws on a repeated key.
                beamsPlanesByElementsIds.Add(beamsFromRoof[i], planes);
            }

            // Holds the new extreme points per element id
            Dictionary<int, Tuple<Autodesk.DesignScript.Geometry.Point, Autodesk.DesignScript.Geometry.Point>> roofExtremePointsById =
                new Dictionary<int, Tuple<Autodesk.DesignScript.Geometry.Point, Autodesk.DesignScript.Geometry.Point>>();

            // Gets rafters which were visited in step 1
            // we use visited elements, which is an outcome of step1, to get vertical elements which we have processed over
            HashSet<long> visitedRafters = rafters.Where(x => visitedElements.ContainsKey(x)).ToHashSet();
            // Like the rafters above, keeps only the purlins that the first pass already
            // connected.
            HashSet<long> visitedPurlins = purlins.Where(x => visitedElements.ContainsKey(x)).ToHashSet();

            // Copies which ids were visited after the first pass. The final pass uses this copy to
            // tell beams connected early apart from those connected by the roof steps.
            Dictionary<long, List<int>> visitedElementsCopy = new Dictionary<long, List<int>>(visitedElements);

            // Gets visited elements if they are visited at only one end
            List<KeyValuePair<long, List<int>>> visitedElementsSingleSided = visitedElements.Where(x => x.Value.Count == 1).ToList();

            // The roof steps run in a fixed order. Extreme points feed the rafter positions and
            // the plane recomputation, the updated planes are used for projection, and the rafters
            // and roof beams are connected before main beams get their other end. All of these
            // steps read and change the same localCurves list and visited-ends map.
            GetRoofExtremePoints(roofPlanesIds, rafters, beamsPlanesByElementsIds, elementsIndexMap, localCurves, roofExtremePointsById);

            // Compute rafters positions
            ComputeRaftersPositions(structuralElements, geometry, rafters, visitedRafters, purlins, horizontalBracings,
                beamsPlanesByElementsIds, visitedElements, elementsIndexMap, geomDataMap, localCurves,
                mainFramingBboxMap, beamElevationBboxMap, intersectionsGrouped, roofExtremePointsById);

            // Recompute roof planes from the new roof geometry
            RecomputeRoofPlanes(ref beamsPlanesByElementsIds, localCurves, purlins.Order().ToList(), roofPlanesIds, elementsIndexMap, roofExtremePointsById);

            // Project roof beams onto their planes
            ProjectRoofBeams(beamsPlanesByElementsIds, ref localCurves,
                visitedPurlins, newDirections, visitedRafters,
                elementsIndexMap, intersectionsGrouped,
                geomDataMap);

            // Connect
            ConnectRafters(structuralElements, geometry, rafters, visitedRafters, purlins, horizontalBracings,
                beamsPlanesByElementsIds, visitedElements, elementsIndexMap, geomDataMap, localCurves,
                mainFramingBboxMap, beamElevationBboxMap, intersectionsGrouped);

            // Extend roof beams which are ending at a plane
            ConnectRoofBeams(ref localCurves, beamsToBeConnected, beamsToBeConnectedEnd, beamsSupport,
                elementsIndexMap,
                ref visitedElements, geomDataMap);

            // Visit main beams again and connect other end
            ConnectMainBeamsAtTheOtherEnd(structuralElements, geometry,
                visitedElementsSingleSided, elementsIndexMap, mainFramingBboxMap, beamElevationBboxMap, intersectionsGrouped,
                geomDataMap, localCurves,
                visitedElements);

#endregion AdjustFloor

            #region GeometryIntersectsGeometry

            // Searches again among framing not yet visited, this time for beam-to-beam
            // intersections. Parents with the most children come first, so busy junctions are
            // resolved before simpler ones.
            List<ParentIntersectionNode> intersectionsGroupedSorted =
                AdjustmentUtilities.BuildIntersections(
                beams.Where(x => !visitedElements.ContainsKey(x.InternalElement.Id.Value)).ToList(),
                mainFramingBboxMap, geometry, elementsIndexMap, geomDataMap, options).OrderByDescending(x => x.Children.Count).ToList();

            for (int i = 0; i < intersectionsGroupedSorted.Count; i++)
            {
                // Check to abort
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    throw new OperationCanceledException();

                // If we previously visited it, skip it
                // Check if it is visited in the same end, otherwise allow it to be visited from another end
                if (visitedElements.Contains(intersectionsGroupedSorted[i].Id.Value, intersectionsGroupedSorted[i].End))
                    continue;

                int index = -1;
                // Elements with no index entry, or with a null working curve, have nothing to
                // adjust.
                if (!elementsIndexMap.TryGetValue(intersectionsGroupedSorted[i].Id.Value, out index))
                    continue;

                if (localCurves[index] == null)
                    continue;

                // Get current parent beam curve
                Autodesk.DesignScript.Geometry.Geometry currentCurve = localCurves[index];

                // Get data
                TrimExtendData currentParentTrimExtendData = new TrimExtendData(intersectionsGroupedSorted[i].Id, currentCurve, intersectionsGroupedSorted[i].End);

                // Get trim extend data of children
                List<TrimExtendData> childrenExtendData = intersectionsGroupedSorted[i].Children.GetTrimExtendData(elementsIndexMap, localCurves);

                // The parent's tolerance sets how near a child end must be to count as part of
                // this junction.
                double parentTolerance = ElementGeometricalData.GetTolerance(structuralElements[index].InternalElement, geomDataMap);
                List<TrimExtendData> suspiciousTrimExtendData = childrenExtendData.GetAllTrimExtendDataInTolerance(currentParentTrimExtendData, parentTolerance, geomDataMap);
                List<TrimExtendData> closeNeighboors = new List<TrimExtendData>();
                List<IntersectionNode> intersectionsNodesWithVisitedClosestTrimExtendData = new List<IntersectionNode>();
                // Children that were already connected before the roof steps are kept as nodes
                // directly. Only the others are sent on to search further for intersections.
                foreach (TrimExtendData td in suspiciousTrimExtendData)
                {
                    if (visitedElementsCopy.ContainsKey(td.Id.Value))
                    {
                        intersectionsNodesWithVisitedClosestTrimExtendData.Add(new IntersectionNode(td.Id, td.End));
                        continue;
                    }
                    closeNeighboors.Add(td);
                }

                // Continue children visit
                AdjustmentUtilities.GetIntersectionNodes(options, beamElevationBboxMap, geometry,
                    elementsIndexMap, intersectionsGrouped, closeNeighboors, ref intersectionsNodesWithVisitedClosestTrimExtendData, geomDataMap, false);

                // Column conditioning
                if (intersectionsNodesWithVisitedClosestTrimExtendData.Count == 0)
                {
                    // If nothing was found, falls back to the children within tolerance, or to all
                    // of the parent's original children when none lie within tolerance.
                    if (suspiciousTrimExtendData.Count == 0)
                        intersectionsNodesWithVisitedClosestTrimExtendData = intersectionsGroupedSorted[i].Children;
                    else
                    {
                        foreach (TrimExtendData td in suspiciousTrimExtendData)
                        {
                            intersectionsNodesWithVisitedClosestTrimExtendData.Add(new IntersectionNode(td.Id, td.End));
                        }
                    }
                }

                // Adjust parents - children
                childrenExtendData = intersectionsNodesWithVisitedClosestTrimExtendData.GetTrimExtendData(elementsIndexMap, localCurves);
                // The parent is added to the list of its own children so it can take part in
                // pairing and also be adjusted against a child.
                childrenExtendData.Add(currentParentTrimExtendData);

                // Filter any child if it's not on the according end
                List<TrimExtendData> trimExtendDataMatchingEnds = childrenExtendData.Where(x => x.End != -1).ToList();

                /*
                 * This will get closest child to parent
                 * Used in geometry weird behavior sorting
                 */
                TrimExtendDataPair closestPair = trimExtendDataMatchingEnds.Count > 1 ? trimExtendDataMatchingEnds.AsPairs().OrderByDescending(x => x.Angle).FirstOrDefault() : null;

                // The returned point is then used as the reference when finding the closest
                // partner for each remaining child.
                Autodesk.DesignScript.Geometry.Point pairIntersectionPoint = TrimExtendDataUtils.AdjustTrimExtendDataPairGeometries(closestPair, options, structuralElements, elementsIndexMap,
                    ref localCurves, ref visitedElements, geomDataMap, null, null);

                // Adjust the remaining children ends to their closest pair
                foreach (TrimExtendData td in childrenExtendData)
                {
                    // Check to abort
                    if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                        throw new OperationCanceledException();

                    // Skips data with no end and ends already done, which includes the ends just
                    // joined by the chosen pair.
                    if (td.End == -1 || visitedElements.Contains(td.Id.Value, td.End))
                        continue;

                    int childIndex = -1;
                    if (!elementsIndexMap.TryGetValue(td.Id.Value, out childIndex))
                        continue;

                    // Finds this child's closest partner among the same junction's data, measured
                    // using the pair's intersection point.
                    TrimExtendData closestTrimExtendData = childrenExtendData.GetClosestTrimExtendData(td, geomDataMap, pairIntersectionPoint);
                    if (closestTrimExtendData == null)
                        continue;

                    // The end is marked visited before the curve type check, so an end whose curve
                    // is not a Curve is also not tried again.
                    visitedElements.Add(td.Id.Value, td.End);

                    Autodesk.DesignScript.Geometry.Curve childCurve = localCurves[childIndex] as Autodesk.DesignScript.Geometry.Curve;
                    if (childCurve == null)
                        continue;

                    // The working curve is changed here. childCurve still holds the curve from
                    // before the change, and its horizontal state decides whether the pull below
                    // is done.
                    TrimExtendDataUtils.AdjustGeometryEnd(elementsIndexMap, ref localCurves, td, closestTrimExtendData, geomDataMap, true);

                    // Only children that were horizontal before the adjustment are pulled back to
                    // horizontal afterwards.
                    if (!childCurve.IsHorizontal())
                        continue;

                    // Keep horizontal elements horizontal by pulling them onto a vertical plane through the pair
                    Autodesk.DesignScript.Geometry.Vector pullNormal = closestTrimExtendData.Geometry.GetDefaultNormal(closestTrimExtendData.End).Cross(closestTrimExtendData.Plane.Normal).Normalized();
                    // Gives up when the normalized cross product has a length of 0.0001 or less,
                    // because such a vector cannot define the pull plane.
                    if (MathComparisonUtils.IsLessThanOrAlmostEqual(pullNormal.Length, 0.0001))
                        continue;

                    // The pull plane passes through the partner's plane origin, and its normal is
                    // the cross product of the partner's end normal and its plane normal.
                    Autodesk.DesignScript.Geometry.Plane pullPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(closestTrimExtendData.Plane.Origin, pullNormal);
                    Autodesk.DesignScript.Geometry.Curve pulledCurve = null;
                    try
                    {
                        // Reads the curve again because the adjustment above replaced the list
                        // entry. The pulled result is sent through the Revit type and back before
                        // use.
                        childCurve = localCurves[childIndex] as Autodesk.DesignScript.Geometry.Curve;
                        pulledCurve = childCurve.PullOntoPlane(pullPlane).ToRevitType(true).ToProtoType(true, null);
                    }
                    catch (Exception)
                    {
                        // Any failure while pulling or converting keeps the adjusted but unpulled
                        // curve.
                        pulledCurve = null;
                    }

                    // The pulled curve is kept only if it is still horizontal, so a pull that
                    // tilts the beam is thrown away.
                    if (pulledCurve != null && pulledCurve.IsHorizontal())
                        localCurves[childIndex] = pulledCurve;
                }
            }
            #endregion GeometryIntersectsGeometry

            // End trans
            RevitShared.Document.Application.PurgeReleasedAPIObjects();

            // Ends the trace handle that was started at the top of the method.
            RevitShared.TracingEnd(t);

            // The input elements are returned as given, together with the adjusted working curves,
            // which stay in the same order and at the same indices as those elements.
            return new Dictionary<string, object>
            {
                {"structuralElements", structuralElements },
                {"geometry", localCurves},
            };
        }

        #endregion Core Method
    }
}
