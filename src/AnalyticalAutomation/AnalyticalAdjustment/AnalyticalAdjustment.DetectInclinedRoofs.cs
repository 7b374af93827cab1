/*
 * Sorts straight, non-vertical structural framing into rafters, horizontal bracings and purlins,
 * groups these beams into inclined roof planes, and works out which beam ends should be connected
 * to which supporting beams. Elements and geometry are parallel lists, matched through a map from
 * element id to list position. Intersecting beams come from AdjustmentUtilities.BuildIntersections
 * and are walked in pairs; in each pair one beam takes a sloped role and the other a
 * purlin-or-bracing role. Pairs that meet a horizontal beam produce a roof plane and a
 * classification, kept in a map from beam to planes, while a second map keys each beam end to its
 * partner beams and distances. After the pass, planes with too few rafters are removed, leftover
 * beams are attached to surviving planes, and ConnectHorizBracingsAndPurlins fills the connection
 * map from which the parallel output lists are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using DSPoint = Autodesk.DesignScript.Geometry.Point;
using DSVector = Autodesk.DesignScript.Geometry.Vector;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Line = Autodesk.DesignScript.Geometry.Line;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Element = Revit.Elements.Element;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Dynamo.Graph.Nodes;
using DynamoServices;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;

using Revit.Elements;
using DynamoUnits;

using RevitServices.Persistence;
using RevitServices.Transactions;

using AnalyticalAutomation.Utilities;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    public static partial class AnalyticalAdjustment
    {
        /// <summary>
        /// Each of the three return dictionaries uses exactly these ten keys, so every output port
        /// receives a value even on an early exit.
        /// </summary>
        [MultiReturn(new[] { "Rafters", "HorizontalBracings", "Purlins", "BeamsToBeConnected", "BeamsToBeConnectedEnd", "BeamsSupport", "BeamsFromRoof", "BeamsPlanesIds", "RoofPlanesIds", "RoofPlanes" })]
        [NodeName("Detect inclined roofs beams"), NodeCategory("Align")]
        public static Dictionary<string, object> DetectInclinedRoofs(List<Element> structuralElements, List<Autodesk.DesignScript.Geometry.Geometry> geometry, List<ElementGeometricalData> geomData)
        {
            // The start marker is passed to TracingEnd on every return path, including both early
            // exits.
            var timerStart = RevitShared.TracingStart();
            // Released API objects are purged here and again before the final return, so the
            // geometry pass starts and ends with them cleared.
            Document.Application.PurgeReleasedAPIObjects();

            // The lookup built from geomData feeds per-element tolerances and the plane-membership
            // tests below.
            var geometricalDataMap = AdjustmentUtilities.AsDictionary(geomData);
            // Maps a beam id to the roof planes it lies on, each held as (plane index, Plane). A
            // purlin-role beam can gain more than one entry when it joins several planes.
            var inclinedRoofPlanes = new Dictionary<long, List<Tuple<int, Plane>>>();
            var beamsFromRoof = new List<long>();
            var beamsPlanesIds = new List<List<int>>();
            var roofPlanesIds = new List<int>();
            var roofPlanes = new List<Plane>();
            var horizontalBracings = new HashSet<long>();
            var purlins = new HashSet<long>();
            // Keyed by (beam id, end). Each value lists partner beam ids with the distance from
            // that end's default point to the partner's line, and holds at most one entry per
            // partner.
            var intersectionTrimExtendData = new Dictionary<Tuple<long, int>, List<Tuple<long, double>>>();
            var rafters = new HashSet<long>();

            // Maps (beam id, end) to a supporting beam id. Only ConnectHorizBracingsAndPurlins
            // fills it, and it is later flattened into the three parallel connection outputs.
            var beamsToBeConnected = new Dictionary<Tuple<long, int>, long>();
            var beamsToBeConnectedMap = new List<long>();
            var beamsToBeConnectedEndMap = new List<int>();
            var beamsSupportMap = new List<long>();
            // Maps a plane index to its rafter count. Planes whose count is not above 1 are
            // removed after the pass.
            var rafterCountPerRoofPlane = new Dictionary<int, int>();

            // Only structuralElements and geometry are compared for length, because both are
            // indexed by the same positions. Any failed check returns all ten outputs empty.
            if (structuralElements == null || geometry == null || geomData == null || structuralElements.Count != geometry.Count)
            {
                RevitShared.TracingEnd(timerStart);
                return new Dictionary<string, object> {
                    { "Rafters", rafters },
                    { "HorizontalBracings", horizontalBracings },
                    { "Purlins", purlins },
                    { "BeamsToBeConnected", beamsToBeConnectedMap },
                    { "BeamsToBeConnectedEnd", beamsToBeConnectedEndMap },
                    { "BeamsSupport", beamsSupportMap },
                    { "BeamsFromRoof", beamsFromRoof },
                    { "BeamsPlanesIds", beamsPlanesIds },
                    { "RoofPlanesIds", roofPlanesIds },
                    { "RoofPlanes", roofPlanes }
                };
            }

            // The horizontal plane is the reference for the slope limit on roof planes. The point
            // and the vector are disposed once the plane exists, and the plane itself is disposed
            // before each later return.
            var origin = DSPoint.ByCoordinates(0, 0, 0);
            var zAxis = DSVector.ZAxis();
            var horizontalPlane = Plane.ByOriginNormal(origin, zAxis);
            origin.Dispose();
            zAxis.Dispose();
            // Maps each element id value to its index in both structuralElements and geometry. Any
            // lookup below that misses makes the code skip that element.
            var structuralElementsIndex = AdjustmentUtilities.GetElementsIndexMap(structuralElements);

            // Null elements, elements with no internal element, and elements outside the
            // structural framing category are dropped.
            var beams = structuralElements.Where(x => x != null && x.InternalElement != null && x.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming).ToList();
            var structuralFramingBBoxes = AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory>() { BuiltInCategory.OST_StructuralFraming });

            // Keeps only beams whose geometry is a non-vertical Line. The input order is left
            // unchanged.
            var sortedBeams = beams.Where(x =>
            {
                if (!structuralElementsIndex.TryGetValue(x.InternalElement.Id.Value, out int beamIndex))
                    return false;

                var xCurve = geometry[beamIndex] as Curve;
                return xCurve != null
                        && !xCurve.IsVertical()
                        && xCurve is Line;
            }).ToList();

            // With no usable beams there is nothing to pair, so the plane is disposed and empty
            // outputs are returned.
            if (sortedBeams.Count == 0)
            {
                horizontalPlane.Dispose();
                Document.Application.PurgeReleasedAPIObjects();
                RevitShared.TracingEnd(timerStart);
                return new Dictionary<string, object> {
                    { "Rafters", rafters },
                    { "HorizontalBracings", horizontalBracings },
                    { "Purlins", purlins },
                    { "BeamsToBeConnected", beamsToBeConnectedMap },
                    { "BeamsToBeConnectedEnd", beamsToBeConnectedEndMap },
                    { "BeamsSupport", beamsSupportMap },
                    { "BeamsFromRoof", beamsFromRoof },
                    { "BeamsPlanesIds", beamsPlanesIds },
                    { "RoofPlanesIds", roofPlanesIds },
                    { "RoofPlanes", roofPlanes }
                };
            }

            var inflateOptions = new InflateOptions(InflateType.AllSides);

            int rafterPlaneCount = 0;

            // Nodes with the most children are visited first. Plane indices are handed out in
            // visiting order, and later pairs join planes that already exist, so this ordering
            // decides how planes are numbered and grouped.
            var intersectedBeamsNode = AdjustmentUtilities.BuildIntersections(sortedBeams, structuralFramingBBoxes, geometry, structuralElementsIndex, geometricalDataMap, inflateOptions);
            var intersectedBeams = intersectedBeamsNode.OrderByDescending(x => x.Children.Count).ToList();

            for (int idx1 = 0; idx1 < intersectedBeams.Count; idx1++)
            {
                if (!structuralElementsIndex.TryGetValue(intersectedBeams[idx1].Id.Value, out int curveIndex1))
                    continue;

                var curve1 = geometry[curveIndex1];
                if (curve1 == null)
                    continue;

                if (curve1 is not Line slopedBeamLine)
                    continue;

                if (slopedBeamLine.IsVertical())
                    continue;

                // Whether the base beam is horizontal decides which role it takes in every pair
                // below.
                var curve1IsHorizontal = slopedBeamLine.IsHorizontal();

                var baseChildPoint = new TrimExtendData(intersectedBeams[idx1].Id, curve1, intersectedBeams[idx1].End, false, false);
                var children = TrimExtendDataUtils.GetTrimExtendData(intersectedBeams[idx1].Children, structuralElementsIndex, geometry);
                // A horizontal base beam uses a fifth of its own length as tolerance, so a 6-unit
                // purlin accepts partners within 1.2. Other beams use the element tolerance from
                // the geometric data.
                var distPointTol = curve1IsHorizontal ? slopedBeamLine.Length / 5 : ElementGeometricalData.GetTolerance(structuralElements[curveIndex1].InternalElement, geometricalDataMap);
                // Only children within tolerance of the base beam are kept. A base beam with none
                // is skipped.
                var allIntersections = TrimExtendDataUtils.GetAllTrimExtendDataInTolerance(children, baseChildPoint, distPointTol, geometricalDataMap);

                if (allIntersections.Count == 0)
                    continue;

                // The filtered items are turned back into IntersectionNode values and resolved
                // through GetTrimExtendData again, the same route the children took above.
                var intersectionDataNode = new List<IntersectionNode>();
                foreach (var iData in allIntersections)
                    intersectionDataNode.Add(new IntersectionNode(iData.Id, iData.End));

                var intersections = TrimExtendDataUtils.GetTrimExtendData(intersectionDataNode, structuralElementsIndex, geometry);

                foreach (var intersection in intersections)
                {
                    if (!structuralElementsIndex.TryGetValue(intersection.Id.Value, out int curveIndex2))
                        continue;

                    var curve2 = geometry[curveIndex2];
                    if (curve2 == null)
                        continue;

                    if (curve2 is not Line xLine2)
                        continue;

                    if (xLine2.IsVertical())
                        continue;

                    Line curve1Line, curve2Line;
                    TrimExtendData slopedBeamTrimExtendData = null, purlinOrHorizBracingTrimExtendData = null;

                    // A horizontal base beam takes the purlin-or-bracing role and its partner
                    // takes the sloped role, and a pair of two horizontal beams is skipped. A
                    // non-horizontal base beam takes the sloped role whatever the partner is, so
                    // two sloped beams still reach the end bookkeeping but get no plane and no
                    // classification.
                    if (curve1IsHorizontal)
                    {
                        curve2Line = slopedBeamLine;
                        purlinOrHorizBracingTrimExtendData = baseChildPoint;

                        slopedBeamTrimExtendData = intersection;
                        curve1Line = xLine2;

                        if (curve1Line.IsHorizontal())
                            continue;
                    }
                    else
                    {
                        curve1Line = slopedBeamLine;
                        slopedBeamTrimExtendData = baseChildPoint;

                        curve2Line = xLine2;
                        purlinOrHorizBracingTrimExtendData = intersection;
                    }

                    var trimExtendDataPair = new TrimExtendDataPair(slopedBeamTrimExtendData, purlinOrHorizBracingTrimExtendData);
                    // Pairs whose Angle is above 170 are dropped before anything is recorded.
                    if (trimExtendDataPair.Angle > 170)
                        continue;

                    Plane currentRoofPlane = null;
                    // A plane is built only when the purlin-role line is horizontal; otherwise
                    // currentRoofPlane stays null. The pair is rejected if no plane results, if
                    // the plane's angle to horizontal exceeds MaxAngleRoofAndHorizontal, or if the
                    // membership check with geometric data fails.
                    if (curve2Line.IsHorizontal())
                    {
                        currentRoofPlane = GetRoofPlane(curve1Line, curve2Line);
                        if (currentRoofPlane == null || currentRoofPlane.GetAngleBetweenPlane(horizontalPlane) > AdjustmentUtilities.MaxAngleRoofAndHorizontal
                            || !IsBeamPartOfRoofPlane(purlinOrHorizBracingTrimExtendData.Id.Value, curve2Line, currentRoofPlane, geometricalDataMap))
                            continue;
                    }

                    // Records the partner sloped beam under the purlin-role beam's end. An End of
                    // -1 is never recorded, and a partner already listed under that key is not
                    // added again. For example, a purlin end lying 0.05 from a rafter line stores
                    // (rafterId, 0.05) under (purlinId, end).
                    if (purlinOrHorizBracingTrimExtendData.End != -1)
                    {
                        var givenKey = new Tuple<long, int>(purlinOrHorizBracingTrimExtendData.Id.Value, purlinOrHorizBracingTrimExtendData.End);
                        if (!intersectionTrimExtendData.ContainsKey(givenKey))
                        {
                            var givenCurveDefaultPointDist = curve2Line.GetDefaultPoint(purlinOrHorizBracingTrimExtendData.End).DistanceTo(curve1Line);
                            intersectionTrimExtendData.Add(givenKey, new List<Tuple<long, double>> { new Tuple<long, double>(slopedBeamTrimExtendData.Id.Value, givenCurveDefaultPointDist) });
                        }
                        else
                        {
                            var info = intersectionTrimExtendData[givenKey];
                            if (info.Where(x => x.Item1 == slopedBeamTrimExtendData.Id.Value).Count() == 0)
                            {
                                var givenCurveDefaultPointDist = curve2Line.GetDefaultPoint(purlinOrHorizBracingTrimExtendData.End).DistanceTo(curve1Line);
                                info.Add(new Tuple<long, double>(slopedBeamTrimExtendData.Id.Value, givenCurveDefaultPointDist));
                                intersectionTrimExtendData[givenKey] = info;
                            }
                        }
                    }

                    if (slopedBeamTrimExtendData.End != -1)
                    {
                        // The sloped beam's end is recorded unless the purlin-role line is
                        // horizontal and also meets at one of its own ends. In that case only the
                        // purlin end is stored, so a purlin ending on a rafter is not paired with
                        // a rafter end as well.
                        if (!curve2Line.IsHorizontal() || (curve2Line.IsHorizontal() && purlinOrHorizBracingTrimExtendData.End == -1))
                        {
                            var currentCurveKey = new Tuple<long, int>(slopedBeamTrimExtendData.Id.Value, slopedBeamTrimExtendData.End);
                            if (!intersectionTrimExtendData.ContainsKey(currentCurveKey))
                            {
                                var currentCurveDefaultPointDist = curve1Line.GetDefaultPoint(slopedBeamTrimExtendData.End).DistanceTo(curve2Line);
                                intersectionTrimExtendData.Add(currentCurveKey, new List<Tuple<long, double>> { new Tuple<long, double>(purlinOrHorizBracingTrimExtendData.Id.Value, currentCurveDefaultPointDist) });
                            }
                            else
                            {
                                var info = intersectionTrimExtendData[currentCurveKey];
                                if (info.Where(x => x.Item1 == purlinOrHorizBracingTrimExtendData.Id.Value).Count() == 0)
                                {
                                    var currentCurveDefaultPointDist = curve1Line.GetDefaultPoint(slopedBeamTrimExtendData.End).DistanceTo(curve2Line);
                                    info.Add(new Tuple<long, double>(purlinOrHorizBracingTrimExtendData.Id.Value, currentCurveDefaultPointDist));
                                    intersectionTrimExtendData[currentCurveKey] = info;
                                }
                            }
                        }
                    }

                    if (curve2Line.IsHorizontal())
                    {
                        // An Angle of 90 makes the sloped beam a rafter, while 75 or 105 makes it
                        // a horizontal bracing. Adding it to one set does not remove it from the
                        // other.
                        if (trimExtendDataPair.Angle < 80 || trimExtendDataPair.Angle > 100)
                        {
                            if (!horizontalBracings.Contains(slopedBeamTrimExtendData.Id.Value))
                                horizontalBracings.Add(slopedBeamTrimExtendData.Id.Value);
                        }
                        else if (!rafters.Contains(slopedBeamTrimExtendData.Id.Value))
                        {
                            rafters.Add(slopedBeamTrimExtendData.Id.Value);
                        }

                        // firstCase stays true only when the pair must still be reconciled by
                        // TryToMergePlaneGroups; every branch that settles the planes itself sets
                        // it to false. currentPlaneIdx is -1 unless an existing plane index was
                        // found.
                        bool firstCase = true;
                        int currentPlaneIdx = -1;

                        // When neither beam is on a plane yet, both share a new plane index. It
                        // starts with one rafter unless the sloped beam is a bracing. For example,
                        // with rafterPlaneCount at 3 both beams get (3, plane), the count for
                        // plane 3 becomes 1, and the counter moves to 4.
                        if (!inclinedRoofPlanes.ContainsKey(slopedBeamTrimExtendData.Id.Value))
                        {
                            if (!inclinedRoofPlanes.ContainsKey(purlinOrHorizBracingTrimExtendData.Id.Value))
                            {
                                var roofPlaneItem = new Tuple<int, Plane>(rafterPlaneCount, currentRoofPlane);
                                inclinedRoofPlanes[slopedBeamTrimExtendData.Id.Value] = new List<Tuple<int, Plane>> { roofPlaneItem };
                                inclinedRoofPlanes[purlinOrHorizBracingTrimExtendData.Id.Value] = new List<Tuple<int, Plane>> { roofPlaneItem };
                                rafterCountPerRoofPlane[rafterPlaneCount] = 0;

                                if (!horizontalBracings.Contains(slopedBeamTrimExtendData.Id.Value))
                                    rafterCountPerRoofPlane[rafterPlaneCount] = 1;

                                rafterPlaneCount += 1;
                                firstCase = false;
                            }
                            else
                            {
                                // IsBeamPartOfRoofPlane returns one of the purlin's plane entries
                                // or null. With no match, a new plane is created and appended to
                                // the purlin's list.
                                var info = IsBeamPartOfRoofPlane(purlinOrHorizBracingTrimExtendData.Id.Value, currentRoofPlane, inclinedRoofPlanes);
                                if (info == null)
                                {
                                    var roofPlaneItem = new Tuple<int, Plane>(rafterPlaneCount, currentRoofPlane);
                                    inclinedRoofPlanes[slopedBeamTrimExtendData.Id.Value] = new List<Tuple<int, Plane>> { roofPlaneItem };
                                    inclinedRoofPlanes[purlinOrHorizBracingTrimExtendData.Id.Value].Add(roofPlaneItem);
                                    rafterCountPerRoofPlane[rafterPlaneCount] = 0;

                                    if (!horizontalBracings.Contains(slopedBeamTrimExtendData.Id.Value))
                                        rafterCountPerRoofPlane[rafterPlaneCount] = 1;

                                    rafterPlaneCount += 1;
                                    firstCase = false;
                                }
                                else
                                {
                                    // With a match, a bracing joins that plane without changing
                                    // its rafter count. A rafter instead gets a fresh plane with
                                    // count 1, and the matched index is passed to
                                    // TryToMergePlaneGroups.
                                    if (horizontalBracings.Contains(slopedBeamTrimExtendData.Id.Value))
                                    {
                                        inclinedRoofPlanes[slopedBeamTrimExtendData.Id.Value] = new List<Tuple<int, Plane>> { info };
                                        firstCase = false;
                                    }
                                    else
                                    {
                                        var roofPlaneItem = new Tuple<int, Plane>(rafterPlaneCount, currentRoofPlane);
                                        inclinedRoofPlanes[slopedBeamTrimExtendData.Id.Value] = new List<Tuple<int, Plane>> { roofPlaneItem };
                                        rafterCountPerRoofPlane[rafterPlaneCount] = 1;
                                        rafterPlaneCount += 1;
                                        currentPlaneIdx = info.Item1;
                                    }
                                }
                            }
                        }
                        else if (!inclinedRoofPlanes.ContainsKey(purlinOrHorizBracingTrimExtendData.Id.Value))
                        {
                            // When the sloped beam already has planes and the purlin has none, the
                            // purlin joins the sloped beam's matching plane. With no match the
                            // whole pair is dropped, but any end entries already recorded for it
                            // stay.
                            var info = IsBeamPartOfRoofPlane(slopedBeamTrimExtendData.Id.Value, currentRoofPlane, inclinedRoofPlanes);
                            if (info == null)
                                continue;   

                            inclinedRoofPlanes[purlinOrHorizBracingTrimExtendData.Id.Value] = new List<Tuple<int, Plane>> { info };
                            firstCase = false;
                        }
                        else
                        {
                            // Both beams already have planes. If the purlin has no matching entry
                            // it takes the sloped beam's plane; otherwise its plane index goes to
                            // the merge step.
                            var info1 = IsBeamPartOfRoofPlane(slopedBeamTrimExtendData.Id.Value, currentRoofPlane, inclinedRoofPlanes);
                            if (info1 == null)
                                continue;   

                            var info2 = IsBeamPartOfRoofPlane(purlinOrHorizBracingTrimExtendData.Id.Value, currentRoofPlane, inclinedRoofPlanes);
                            if (info2 == null)
                            {
                                inclinedRoofPlanes[purlinOrHorizBracingTrimExtendData.Id.Value].Add(info1);
                                firstCase = false;
                            }
                            else
                                currentPlaneIdx = info2.Item1;
                        }

                        // Both maps are passed by reference, so TryToMergePlaneGroups can change
                        // or replace them.
                        if (firstCase)
                            TryToMergePlaneGroups(slopedBeamTrimExtendData, purlinOrHorizBracingTrimExtendData, currentPlaneIdx, geometry, structuralElementsIndex, horizontalBracings, ref rafterCountPerRoofPlane, ref inclinedRoofPlanes, geometricalDataMap);
                    }
                }
            }

            // Keeps only planes with more than one rafter. With counts {0:3, 1:1}, a beam on plane
            // 1 alone is dropped, and a beam on planes 0 and 1 keeps only plane 0. Every surviving
            // beam keeps at least one entry, which the First calls below depend on.
            inclinedRoofPlanes = inclinedRoofPlanes.Where(x => x.Value.Count(y => rafterCountPerRoofPlane[y.Item1] > 1) > 0).ToDictionary(x => x.Key, y => y.Value);
            rafterCountPerRoofPlane = rafterCountPerRoofPlane.Where(x => x.Value > 1).ToDictionary(x => x.Key, y => y.Value);
            inclinedRoofPlanes = inclinedRoofPlanes.ToDictionary(x => x.Key, y => y.Value.Where(z => rafterCountPerRoofPlane.ContainsKey(z.Item1)).ToList());

            // Rafters are taken out of the end map, so only purlin-role and bracing beams go on to
            // connection.
            intersectionTrimExtendData = intersectionTrimExtendData.Where(x => !rafters.Contains(x.Key.Item1)).ToDictionary(x => x.Key, y => y.Value);

            // Beams in the end map that are on no surviving plane are attached through a partner
            // beam that is on one.
            foreach (var item in intersectionTrimExtendData)
            {
                if (!inclinedRoofPlanes.ContainsKey(item.Key.Item1))
                {
                    if (structuralElementsIndex.TryGetValue(item.Key.Item1, out int curveIndex1))
                    {
                        if (geometry[curveIndex1] is Line xLine1)
                        {
                            var roofBeamList = item.Value.Where(x => inclinedRoofPlanes.ContainsKey(x.Item1)).ToList();
                            foreach (var roofBeam in roofBeamList)
                            {
                                // Only the partner's first plane is tried.
                                var planeIdx = inclinedRoofPlanes[roofBeam.Item1].First().Item1;
                                var inclinedRoofPlanesIndex = inclinedRoofPlanes.Where(x => x.Value.Count(y => y.Item1 == planeIdx) > 0).Select(z => z.Key).ToList();

                                Plane plane1 = null;
                                // The first horizontal beam on that plane, in dictionary order, is
                                // paired with the leftover beam to build a plane. If the plane has
                                // no horizontal beam, plane1 stays null and the next partner is
                                // tried.
                                foreach (var item1 in inclinedRoofPlanesIndex)
                                {
                                    if (structuralElementsIndex.TryGetValue(item1, out int curveIndex2) && geometry[curveIndex2] is Line roofPlaneLine)
                                    {
                                        if (!roofPlaneLine.IsHorizontal())
                                            continue;

                                        plane1 = GetRoofPlane(xLine1, roofPlaneLine);
                                        break;
                                    }
                                }

                                if (plane1 != null)
                                {
                                    // On a match the leftover beam takes that plane entry, and a
                                    // non-horizontal leftover is also counted as a horizontal
                                    // bracing. The loop stops at the first success. A beam keyed
                                    // under both ends is skipped on its second key, because the
                                    // outer check now finds it, so Add never meets a duplicate
                                    // key.
                                    var info = IsBeamPartOfRoofPlane(roofBeam.Item1, plane1, inclinedRoofPlanes);
                                    if (info != null)
                                    {
                                        inclinedRoofPlanes.Add(item.Key.Item1, new List<Tuple<int, Plane>>() { info });

                                        if (xLine1.IsHorizontal())
                                            break;

                                        horizontalBracings.Add(item.Key.Item1);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The end map, rafters and bracings are all narrowed to beams that lie on a surviving
            // plane.
            intersectionTrimExtendData = intersectionTrimExtendData.Where(x => inclinedRoofPlanes.ContainsKey(x.Key.Item1)).ToDictionary(x => x.Key, y => y.Value);

            rafters = rafters.Where(x => inclinedRoofPlanes.ContainsKey(x)).ToHashSet();
            horizontalBracings = horizontalBracings.Where(x => inclinedRoofPlanes.ContainsKey(x)).ToHashSet();

            // This runs once per (beam, end) key, so a beam with both ends recorded is passed
            // twice.
            foreach (var item in intersectionTrimExtendData)
            {
                ConnectHorizBracingsAndPurlins(item.Key.Item1, structuralElementsIndex, intersectionTrimExtendData, horizontalBracings,
                                                                inclinedRoofPlanes, ref beamsToBeConnected);
            }

            // The three lists are filled together, so index i in each describes the same
            // connection.
            foreach (var item in beamsToBeConnected)
            {
                beamsToBeConnectedMap.Add(item.Key.Item1);
                beamsToBeConnectedEndMap.Add(item.Key.Item2);
                beamsSupportMap.Add(item.Value);
            }

            // beamsFromRoof[i] pairs with its list of plane indices in beamsPlanesIds[i].
            foreach (var item in inclinedRoofPlanes)
            {
                beamsFromRoof.Add(item.Key);

                var currentSupportType = item.Value.Select(x => x.Item1).ToList();
                beamsPlanesIds.Add(currentSupportType);
            }

            // Each surviving plane index takes the Plane stored with the first beam entry that
            // lists it. Removed planes leave gaps, so the ids can run 0, 2, 5, with roofPlanes
            // aligned by position.
            foreach (var item in rafterCountPerRoofPlane.Keys)
            {
                var value = inclinedRoofPlanes.Where(x => x.Value.Count(y => y.Item1 == item) > 0).First().Value.Where(z => z.Item1 == item).First().Item2;

                roofPlanesIds.Add(item);
                roofPlanes.Add(value);
            }

            // The purlin set is rebuilt here from connected beams that are not bracings. As a set,
            // it lists a beam connected at both ends only once.
            purlins = beamsToBeConnected.Keys.Select(key => key.Item1).Where(x => !horizontalBracings.Contains(x)).ToHashSet();

            // The reference plane is disposed and API objects are purged before the trace is
            // closed.
            horizontalPlane.Dispose();
            Document.Application.PurgeReleasedAPIObjects();
            RevitShared.TracingEnd(timerStart);

            return new Dictionary<string, object> {
                { "Rafters", rafters },
                { "HorizontalBracings", horizontalBracings },
                { "Purlins", purlins },
                { "BeamsToBeConnected", beamsToBeConnectedMap },
                { "BeamsToBeConnectedEnd", beamsToBeConnectedEndMap },
                { "BeamsSupport", beamsSupportMap },
                { "BeamsFromRoof", beamsFromRoof },
                { "BeamsPlanesIds", beamsPlanesIds },
                { "RoofPlanesIds", roofPlanesIds },
                { "RoofPlanes", roofPlanes }
            };
        }
    }
}
