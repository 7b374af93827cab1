/*
 * Finds and adjusts the line where two inclined roof planes meet, using the rafter and purlin
 * curves held in a shared results list. GetRoofExtremePoints stores a low and a high point for
 * each roof plane, taken from that plane's rafters. RecomputeRoofPlanes uses such a pair and a
 * purlin curve to rebuild a plane through them, then writes it into every element's plane list.
 * ComputeRaftersPositions walks each rafter end, picks the intersecting pair with the widest
 * angle, and builds a ridge or extreme-point line where two different planes meet. It then trims
 * or extends both rafters to that line and moves the matching low or high point of each plane's
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Runtime;
using AdskPoint = Autodesk.DesignScript.Geometry.Point;
using RevitPoint = Autodesk.Revit.DB.XYZ;
using AdskCurve = Autodesk.DesignScript.Geometry.Curve;
using AdskLine = Autodesk.DesignScript.Geometry.Line;
using AdskArc = Autodesk.DesignScript.Geometry.Arc;
using RevitCurve = Autodesk.Revit.DB.Curve;
using RevitLine = Autodesk.Revit.DB.Line;
using RevitArc = Autodesk.Revit.DB.Arc;
using ADS = Autodesk.DesignScript.Geometry;
using AD = Autodesk.Revit.DB;
using Revit.Elements;
using RevitServices.Persistence;
using RevitServices.Transactions;
using Revit.GeometryConversion;
using Autodesk.DesignScript.Geometry;
using AnalyticalAutomation.Utilities;
using ProtoGeometry = Autodesk.DesignScript.Geometry;
using DynamoServices;
using DynamoUnits;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;
    public static partial class AnalyticalAdjustment
    {
        /// <summary>
        /// Recompute roof planes and points, for inclined roof planes so that they intesect the the corresponding roof line
        /// </summary>
        /// <param name="inclinedRoofPlanes"></param>
        /// <param name="results"></param>
        /// <param name="purlins"></param>
        /// <param name="roofPlanesIds"></param>
        /// <param name="structuralElementsIndex"></param>
        /// <param name="roofsLines"></param>
        private static void RecomputeRoofPlanes(ref Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes, List<Geometry> results,
            List<long> purlins, List<int> roofPlanesIds, Dictionary<long, int> structuralElementsIndex, Dictionary<int, Tuple<AdskPoint, AdskPoint>> roofsLines)
        {
            // roof planes dictionary
            Dictionary<long, List<Tuple<int, Plane>>> roofPlanes = inclinedRoofPlanes;

            // for each roof plane idx
            foreach (int planeIdx in roofPlanesIds)
            {
                // if there is a roof line corresponding to the plane
                if (roofsLines.ContainsKey(planeIdx))
                {
                    // get purlins corresponding to the plane
                    long purlinId = purlins.Where(x => roofPlanes[x].Count(y => y.Item1 == planeIdx) > 0).FirstOrDefault();
                    // no purlins
                    if (purlinId == 0)
                        continue;

                    // Placeholder for TryGetValue. The branch runs only when the purlin id maps to
                    // an index in results.
                    int purlinIdx = -1;
                    // get the purlin geometry
                    if (structuralElementsIndex.TryGetValue(purlinId, out purlinIdx))
                    {
                        // results is indexed by the values in structuralElementsIndex. Any
                        // non-Curve entry gives null here, and that plane is left unchanged.
                        Curve purlinCurve = results[purlinIdx] as Curve;
                        if (purlinCurve == null)
                            continue;

                        // get the corresponding roof line
                        AdskPoint start = roofsLines[planeIdx].Item1;
                        // When the pair comes from GetRoofExtremePoints, Item1 is the lower rafter
                        // point and Item2 the higher one, so this line runs up the slope.
                        AdskPoint end = roofsLines[planeIdx].Item2;

                        // recalculate the plane so it passes through the points and intersects the roof line
                        Plane plane = GetRoofPlane(AdskLine.ByStartPointEndPoint(start, end), purlinCurve);
                        // If no plane can be built, every element keeps its old plane for this
                        // index.
                        if (plane == null)
                            continue;

                        // One tuple instance is shared by every element list updated below. The
                        // index stays planeIdx, so later lookups by index still find it.
                        Tuple<int, Plane> newPlane = new Tuple<int, Plane>(planeIdx, plane);

                        // for the other planes which were changed, change the corresponding planes
                        foreach (var kvp in inclinedRoofPlanes.Where(x => x.Value.Count(y => y.Item1 == planeIdx) > 0).ToDictionary(x => x.Key, y => y.Value))
                        {
                            // An element may belong to several planes, so its list is scanned for
                            // the slot tagged with this index. The lists were selected through a
                            // ToDictionary copy made before any write.
                            for (int i = 0; i < kvp.Value.Count; i++)
                            {
                                if (kvp.Value[i].Item1 == planeIdx)
                                {
                                    // inclinedRoofPlanes and roofPlanes are the same dictionary,
                                    // so the caller's dictionary sees the new plane.
                                    inclinedRoofPlanes[kvp.Key][i] = newPlane;
                                    // Only the first tuple with this index in each list is
                                    // replaced. Any later duplicate keeps the old plane.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the roof extreme points for each roof plane collecting all potential extreme points
        /// </summary>
        /// <param name="roofPlanesIds"></param>
        /// <param name="rafters"></param>
        /// <param name="inclinedRoofPlanes"></param>
        /// <param name="structuralElementsIndex"></param>
        /// <param name="results"></param>
        /// <param name="roofsLines"></param>
        private static void GetRoofExtremePoints(List<int> roofPlanesIds, HashSet<long> rafters, Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes,
           Dictionary<long, int> structuralElementsIndex, List<Geometry> results, Dictionary<int, Tuple<AdskPoint, AdskPoint>> roofsLines)
        {
            // for each plane id
            foreach (int planeIdx in roofPlanesIds)
            {
                // collect the extreme points
                List<AdskPoint> extremePoints = new List<AdskPoint>();
                // get the rafters and purlins corresponding to the plane idx
                List<long> planeRafters = rafters.Where(x => inclinedRoofPlanes[x].Count(y => y.Item1 == planeIdx) > 0).Order().ToList();
                // A plane with no rafters gets no roofsLines entry, and RecomputeRoofPlanes skips
                // planes that have no entry.
                if (planeRafters.Count == 0)
                    continue;

                // Both start at the origin. If the first sorted rafter has no index or no curve,
                // and no later rafter is horizontal, the origin pair is stored. The Add below
                // throws if planeIdx already has an entry.
                AdskPoint end = AdskPoint.Origin();
                // After the loop, start holds the higher point and end the lower one, unless a
                // horizontal rafter set them.
                AdskPoint start = AdskPoint.Origin();
                // collect all the extreme points of the rafters
                for (int i = 0; i < planeRafters.Count; i++)
                {
                    // Sorting by id makes i == 0 the rafter with the smallest id, so the pick does
                    // not depend on hash set order.
                    long rafterId = planeRafters[i];
                    int rafterIdx = -1;
                    // get the geometry
                    if (structuralElementsIndex.TryGetValue(rafterId, out rafterIdx))
                    {
                        // Rafters without curve geometry are skipped. If the skipped one is the
                        // first, no sloped rafter sets the points.
                        Curve rafterCurve = results[rafterIdx] as Curve;
                        if (rafterCurve == null)
                            continue;

                        // A horizontal rafter overrides everything, including values taken from
                        // the first rafter, and stops the scan. Its heights match, so there is no
                        // true low or high end.
                        if (rafterCurve.StartPoint.Z.AlmostEquals(rafterCurve.EndPoint.Z, RevitShared.Tolerance))
                        {
                            // Its start point goes into end and its end point into start.
                            end = rafterCurve.StartPoint;
                            start = rafterCurve.EndPoint;
                            // Later rafters are not examined once a flat rafter is found.
                            break;
                        }

                        // consider the first rafter in the sorted list
                        if (i == 0)
                        {
                            // find the hightest and lowest point
                            if (rafterCurve.StartPoint.Z < rafterCurve.EndPoint.Z)
                            {
                                // Example: start (0,0,3) and end (5,0,6) give end = (0,0,3) and
                                // start = (5,0,6), so the stored tuple is (low, high).
                                end = rafterCurve.StartPoint;
                                start = rafterCurve.EndPoint;
                            }
                            else
                            {
                                // Here the start is not lower. Example: start (0,0,6) and end
                                // (5,0,3) give end = (5,0,3) and start = (0,0,6).
                                end = rafterCurve.EndPoint;
                                start = rafterCurve.StartPoint;
                            }
                        }
                    }
                }

                // take the extreme points
                roofsLines.Add(planeIdx, new Tuple<AdskPoint, AdskPoint>(end, start));
            }
        }

        /// <summary>
        /// Compute the rafters positions relative to the main beams in order to compute the roof extreme points
        /// </summary>
        /// <param name="structuralElements"></param>
        /// <param name="geometry"></param>
        /// <param name="rafters"></param>
        /// <param name="raftersMainBeams"></param>
        /// <param name="purlins"></param>
        /// <param name="horizontalBracings"></param>
        /// <param name="inclinedRoofPlanes"></param>
        /// <param name="visitedElements"></param>
        /// <param name="structuralElementsIndex"></param>
        /// <param name="geomDataDict"></param>
        /// <param name="results"></param>
        /// <param name="framingBoundingBoxMap"></param>
        /// <param name="columnWallsBoundingBoxMap"></param>
        /// <param name="mainBeamsIntersectionsGroup"></param>
        /// <param name="roofsRaftersStartEnd"></param>
        private static void ComputeRaftersPositions(List<Element> structuralElements, List<Geometry> geometry, HashSet<long> rafters, HashSet<long> raftersMainBeams, HashSet<long> purlins, HashSet<long> horizontalBracings,
            Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes, Dictionary<long, List<int>> visitedElements, Dictionary<long, int> structuralElementsIndex, Dictionary<long, ElementGeometricalData> geomDataDict,
            List<Geometry> results, Dictionary<AD.ElementId, AD.BoundingBoxXYZ> framingBoundingBoxMap, Dictionary<AD.ElementId, AD.BoundingBoxXYZ> columnWallsBoundingBoxMap,
                List<IGrouping<AD.ElementId, ParentIntersectionNode>> mainBeamsIntersectionsGroup,
                Dictionary<int, Tuple<AdskPoint, AdskPoint>> roofsRaftersStartEnd)
        {
            // Holds unordered plane pairs as (smaller, larger); planes 4 and 2 give (2, 4). Once a
            // pair is handled, any later rafter end meeting across the same two planes is skipped.
            HashSet<Tuple<int, int>> completedRoofPlanesPairs = new HashSet<Tuple<int, int>>();

            // The same all-sides inflate options go to BuildIntersections, GetIntersectionNodes
            // and AdjustTrimExtendDataPairGeometries.
            InflateOptions options = new InflateOptions(InflateType.AllSides);

            // intialize a dict with the visited ends of the rafters
            Dictionary<Tuple<long, int>, bool> visitedRafterEnds = new Dictionary<Tuple<long, int>, bool>();
            // Keys exist only for rafter main beams. A rafter outside that set has no key, so it
            // never takes the extreme-point-line route below.
            foreach (var raId in raftersMainBeams)
            {
                // True when visitedElements already lists end 0 (the start) of this element.
                visitedRafterEnds.Add(new Tuple<long, int>(raId, 0), visitedElements.ContainsKey(raId) && visitedElements[raId].Contains(0));
                // Same for end 1 (the end point).
                visitedRafterEnds.Add(new Tuple<long, int>(raId, 1), visitedElements.ContainsKey(raId) && visitedElements[raId].Contains(1));
            }

            // Each rafter, sorted by id, is paired with both end numbers: 0 for StartPoint and 1
            // for EndPoint.
            List<KeyValuePair<long, List<int>>> orderedRafters = new List<KeyValuePair<long, List<int>>>();
            foreach (var raId in rafters.Order().ToList())
                orderedRafters.Add(new KeyValuePair<long, List<int>>(raId, new List<int>() { 0, 1 }));

            // Indexed loop over a list that is never modified inside it.
            for (int i = 0; i < orderedRafters.Count; i++)
            {
                // Checked once per rafter, so a long run can be cancelled between rafters.
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    throw new OperationCanceledException();

                int raIdx = -1;
                // A rafter without a results index is skipped for both ends.
                if (structuralElementsIndex.TryGetValue(orderedRafters[i].Key, out raIdx))
                {
                    // for both ends
                    for (int j = 0; j <  orderedRafters[i].Value.Count; j++)
                    {
                        // The list is { 0, 1 }, so j is the end number itself.
                        int theEnd = j;

                        // Stays null unless the plane branch below builds a line. A null line
                        // leaves this end unadjusted. The visited flag computed next is true only
                        // for a visited end of a rafter main beam.
                        Autodesk.DesignScript.Geometry.Line intersectionLine = null;

                        // don't consider visited rafter ends
                        bool considerExtremePointLine = visitedRafterEnds.ContainsKey(new Tuple<long, int>(orderedRafters[i].Key, theEnd)) && visitedRafterEnds[new Tuple<long, int>(orderedRafters[i].Key, theEnd)];

                        // get the potential intersections bottom
                        List<ParentIntersectionNode> potentialRaftersMainBeamsIntersections = AdjustmentUtilities.BuildIntersections(
                            new List<Element>() { structuralElements[raIdx] }, framingBoundingBoxMap, geometry, structuralElementsIndex, geomDataDict, options);

                        // no intersections
                        if (potentialRaftersMainBeamsIntersections.Count == 0)
                            continue;

                        // Stands for this rafter's own end, writable and without association. It
                        // is the reference for the tolerance filter, and it is added back later so
                        // the rafter can be paired with what it meets. The intersection list above
                        // is indexed by end number.
                        TrimExtendData best = new TrimExtendData(new AD.ElementId(orderedRafters[i].Key), results[raIdx], theEnd, isReadOnly: false, hasAssociation: false);

                        // Children of this end's node become trim/extend candidates. Purlins and
                        // horizontal bracings are removed.
                        List<TrimExtendData> allIntersections = TrimExtendDataUtils.GetTrimExtendData(new List<IntersectionNode>(potentialRaftersMainBeamsIntersections[theEnd].Children), structuralElementsIndex, results).
                            Where(x => !purlins.Contains(x.Id.Value) && !horizontalBracings.Contains(x.Id.Value)).ToList();

                        // Per-element tolerance read from the geometrical data of this rafter.
                        double tol = ElementGeometricalData.GetTolerance(structuralElements[raIdx].InternalElement, geomDataDict);

                        // Keeps only candidates within that tolerance of this rafter end.
                        List<TrimExtendData> allIntersectionsInTolerance = TrimExtendDataUtils.GetAllTrimExtendDataInTolerance(allIntersections, best, tol, geomDataDict);

                        // Candidates handed to GetIntersectionNodes.
                        List<TrimExtendData> potentialBestIntersections = new List<TrimExtendData>();
                        // Collects intersection nodes by element id and end number.
                        List<IntersectionNode> dependentIntersectionNodes = new List<IntersectionNode>();
                        // Elements that are already visited, or are themselves rafters, go
                        // straight into the node list. All others are candidates.
                        foreach (var intersection in allIntersectionsInTolerance)
                        {
                            // the potential intersection is dependent - any of the rafters or main beams
                            // om the spot we are adjusting
                            if (visitedElements.ContainsKey(intersection.Id.Value) || rafters.Contains(intersection.Id.Value))
                            {
                                // The end number is kept so the conversion back to trim/extend
                                // data targets the same end.
                                dependentIntersectionNodes.Add(new IntersectionNode(intersection.Id, intersection.End));
                            }
                            else
                                potentialBestIntersections.Add(intersection);
                        }

                        // dependentIntersectionNodes is passed by ref, so GetIntersectionNodes can
                        // add to it from the candidates and the main-beam groups. Only nodes in
                        // that list continue.
                        AdjustmentUtilities.GetIntersectionNodes(options, columnWallsBoundingBoxMap, geometry, structuralElementsIndex, mainBeamsIntersectionsGroup, potentialBestIntersections,
                            ref dependentIntersectionNodes, geomDataDict, addSecondaryBeams: true);

                        // Converts the final node list back to trim/extend data. The rafter's own
                        // entry is appended next.
                        List<TrimExtendData> allPotentialBestIntersections = TrimExtendDataUtils.GetTrimExtendData(dependentIntersectionNodes, structuralElementsIndex, results);
                        // add the intersection between the dependent rafters
                        allPotentialBestIntersections.Add(best);

                        // Items with End -1 are dropped. Already visited ends are dropped too,
                        // unless they belong to a rafter main beam. The rest are paired and sorted
                        // by angle, largest first.
                        List<TrimExtendDataPair> pairs = Extensions.AsPairs(allPotentialBestIntersections.Where(x => x.End != -1 &&
                          (!visitedElements.Contains(x.Id.Value, x.End) || raftersMainBeams.Contains(x.Id.Value))).ToList()).OrderByDescending(x => x.Angle).ToList();

                        // The pair with the widest angle, or null when no pair could be formed.
                        var alteredEnd = pairs.FirstOrDefault();
                        // Both indices stay -1 unless both pair members are rafters with inclined
                        // planes.
                        int roofCorrespondingOtherPlaneIdx = -1;
                        int roofCorrespondingPlaneIdx = -1;
                        // if the "adjust ends" is used in roof consider the planes
                        if (alteredEnd != null && rafters != null && rafters.Contains(alteredEnd.Item1.Id.Value) && rafters != null && rafters.Contains(alteredEnd.Item2.Id.Value)
                            && inclinedRoofPlanes.ContainsKey(alteredEnd.Item1.Id.Value) && inclinedRoofPlanes.ContainsKey(alteredEnd.Item2.Id.Value))
                        {
                            // Only the first plane in each element's list is used.
                            roofCorrespondingPlaneIdx = inclinedRoofPlanes[alteredEnd.Item1.Id.Value].First().Item1;
                            roofCorrespondingOtherPlaneIdx = inclinedRoofPlanes[alteredEnd.Item2.Id.Value].First().Item1;

                            // Two rafters on the same plane give no line, so no adjustment is
                            // made.
                            if (roofCorrespondingPlaneIdx != roofCorrespondingOtherPlaneIdx)
                            {
                                // ignore the already completed pairs of planes
                                if (completedRoofPlanesPairs.Contains(new Tuple<int, int>(Math.Min(roofCorrespondingPlaneIdx, roofCorrespondingOtherPlaneIdx),
                                    Math.Max(roofCorrespondingPlaneIdx, roofCorrespondingOtherPlaneIdx))))
                                {
                                    // Skips to this rafter's next end, or the next rafter, leaving
                                    // the pair untouched.
                                    continue;
                                }
                                // add the pair of planes to the list of completed pairs
                                completedRoofPlanesPairs.Add(new Tuple<int, int>(Math.Min(roofCorrespondingPlaneIdx, roofCorrespondingOtherPlaneIdx),
                                    Math.Max(roofCorrespondingPlaneIdx, roofCorrespondingOtherPlaneIdx)));

                                // Any exception while building the line is swallowed.
                                // intersectionLine keeps its last assigned value, which may be
                                // null.
                                try
                                {
                                    // A visited main-beam end uses a line through its point in the
                                    // purlin direction instead of the intersection of the two
                                    // planes.
                                    if (considerExtremePointLine)
                                    {
                                        // Placeholder for the lookup of the first pair member.
                                        int referenceIdx = -1;
                                        // get the geometry
                                        if (structuralElementsIndex.TryGetValue(alteredEnd.Item1.Id.Value, out referenceIdx))
                                        {
                                            Curve referenceCurve = results[referenceIdx] as Curve;
                                            if (referenceCurve != null)
                                            {
                                                // End 0 selects the start point and End 1 the end
                                                // point of the first rafter.
                                                AdskPoint intersectionPoint = (alteredEnd.Item1.End == 0) ? referenceCurve.StartPoint : referenceCurve.EndPoint;

                                                // find the purlin corresponding to the rafter and use its direction
                                                long purlinId = purlins.Where(x => inclinedRoofPlanes[x].Count(y => y.Item1 == roofCorrespondingPlaneIdx) > 0).FirstOrDefault();
                                                // 0 is the FirstOrDefault default, meaning no purlin
                                                // lies on the first plane. continue moves to the
                                                // next end.
                                                if (purlinId == 0)
                                                    continue;
                                                int purlinIdx = -1;
                                                // get the purlin geometry
                                                if (structuralElementsIndex.TryGetValue(purlinId, out purlinIdx))
                                                {
                                                    // Only a straight purlin is used. Any other curve
                                                    // type gives null, and this end is skipped.
                                                    AdskLine purlinLine = results[purlinIdx] as AdskLine;
                                                    if (purlinLine == null)
                                                        continue;

                                                    // create a line through the intersection point in the purlin direction
                                                    intersectionLine = AdskLine.ByStartPointEndPoint(intersectionPoint, intersectionPoint.Add(purlinLine.Direction));
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // construct intersection between rafters with intersecting planes
                                        intersectionLine = DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt.Extensions.IntersectPlane(inclinedRoofPlanes[alteredEnd.Item1.Id.Value].First().Item2,
                                            inclinedRoofPlanes[alteredEnd.Item2.Id.Value].First().Item2);

                                        // need flat line
                                        if (intersectionLine != null && DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt.Extensions.IsHorizontal(intersectionLine))
                                        {
                                            // Reached only when the two planes meet in a
                                            // horizontal line. A non-horizontal line from
                                            // IntersectPlane is not replaced here and is still
                                            // used below.
                                            int referenceIdx = -1;
                                            // get the geometry
                                            if (structuralElementsIndex.TryGetValue(alteredEnd.Item1.Id.Value, out referenceIdx))
                                            {
                                                // The first pair member's adjusted curve provides
                                                // the height reference.
                                                Curve referenceCurve = results[referenceIdx] as Curve;
                                                // The line is pulled onto the horizontal plane at
                                                // the altered end's height: a ridge at Z = 6 with
                                                // the end at Z = 5.8 moves to Z = 5.8. After the
                                                // Revit round trip, the cast yields null if the
                                                // result is not a line.
                                                if (referenceCurve != null)
                                                {
                                                    // create a horizontal plane through the altered end
                                                    Plane plane = Plane.ByOriginNormal((alteredEnd.Item1.End == 0) ? referenceCurve.StartPoint : referenceCurve.EndPoint,
                                                        ProtoGeometry.Vector.ZAxis());

                                                    // pull into plane
                                                    intersectionLine = RevitToProtoCurve.ToProtoType(ProtoToRevitCurve.ToRevitType(intersectionLine.PullOntoPlane(plane), true),
                                                        true, null) as AdskLine;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        // Both rafters of the chosen pair are trimmed or extended to this line.
                        if (intersectionLine != null)
                        {
                            // results and visitedElements are passed by ref and updated, so the
                            // curves read next are the adjusted ones.
                            TrimExtendDataUtils.AdjustTrimExtendDataPairGeometries(alteredEnd, options, structuralElements, structuralElementsIndex,
                                ref results, ref visitedElements, geomDataDict, intersectionLine, raftersMainBeams);

                            // Placeholder for the first rafter's index.
                            int rafter1Idx = -1;
                            // Placeholder for the second rafter's index.
                            int rafter2Idx = -1;
                            // The plane-pair record changes only when both rafters map to results.
                            if (structuralElementsIndex.TryGetValue(alteredEnd.Item1.Id.Value, out rafter1Idx) && structuralElementsIndex.TryGetValue(alteredEnd.Item2.Id.Value, out rafter2Idx))
                            {
                                // Curves after adjustment.
                                Curve referenceCurve1 = results[rafter1Idx] as Curve;
                                Curve referenceCurve2 = results[rafter2Idx] as Curve;

                                // Flipped means the curve runs downward from start to end. A
                                // horizontal curve is never flipped.
                                bool isFlippedCurve1 = !referenceCurve1.StartPoint.Z.AlmostEquals(referenceCurve1.EndPoint.Z, RevitShared.Tolerance) &&
                                    referenceCurve1.StartPoint.Z > referenceCurve1.EndPoint.Z;
                                // Same rule for the second rafter.
                                bool isFlippedCurve2 = !referenceCurve2.StartPoint.Z.AlmostEquals(referenceCurve2.EndPoint.Z, RevitShared.Tolerance) &&
                                    referenceCurve2.StartPoint.Z > referenceCurve2.EndPoint.Z;

                                // Position of the adjusted end of the first rafter.
                                AdskPoint alteredEnd1Point = (alteredEnd.Item1.End == 0) ? referenceCurve1.StartPoint : referenceCurve1.EndPoint;
                                // Position of the adjusted end of the second rafter.
                                AdskPoint alteredEnd2Point = (alteredEnd.Item2.End == 0) ? referenceCurve2.StartPoint : referenceCurve2.EndPoint;

                                // Both plane indices are set here, because intersectionLine is
                                // only assigned inside the plane branch. The indexer still needs
                                // an existing entry for each plane.
                                var current1 = roofsRaftersStartEnd[roofCorrespondingPlaneIdx];
                                var current2 = roofsRaftersStartEnd[roofCorrespondingOtherPlaneIdx];

                                // The altered end is the low one when it is the start of an upward
                                // curve or the end of a downward one, so Item1 (the low point) is
                                // replaced. Example: (0,0,3)→(5,0,6) with End 0 is not flipped, so
                                // Item1 becomes the new start.
                                if ((!isFlippedCurve1 && alteredEnd.Item1.End == 0) || (isFlippedCurve1 && alteredEnd.Item1.End == 1))
                                {
                                    // Keeps the plane's high point.
                                    roofsRaftersStartEnd[roofCorrespondingPlaneIdx] = new Tuple<AdskPoint, AdskPoint>(alteredEnd1Point, current1.Item2);
                                }
                                else
                                {
                                    // The altered end is the high one, or the end point of a
                                    // horizontal rafter, so Item2 is replaced. With
                                    // (0,0,3)→(5,0,6) and End 1, Item2 becomes the new end point.
                                    roofsRaftersStartEnd[roofCorrespondingPlaneIdx] = new Tuple<AdskPoint, AdskPoint>(current1.Item1, alteredEnd1Point);
                                }

                                // Same low/high choice for the second rafter and its plane.
                                if ((!isFlippedCurve2 && alteredEnd.Item2.End == 0) || (isFlippedCurve2 && alteredEnd.Item2.End == 1))
                                {
                                    // Low end of the second rafter replaces the other plane's
                                    // Item1.
                                    roofsRaftersStartEnd[roofCorrespondingOtherPlaneIdx] = new Tuple<AdskPoint, AdskPoint>(alteredEnd2Point, current2.Item2);
                                }
                                else
                                {
                                    // High end of the second rafter replaces the other plane's
                                    // Item2.
                                    roofsRaftersStartEnd[roofCorrespondingOtherPlaneIdx] = new Tuple<AdskPoint, AdskPoint>(current2.Item1, alteredEnd2Point);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
