/*
 * Adjusts the analytical curves of roof framing, held in the shared results list, so that rafters,
 * main beams and their supports meet. ConnectRafters walks both ends of each rafter, gathers
 * nearby members within tolerance, picks the pair of ends with the largest angle, and joins two
 * rafters on different inclined roof planes along the line where those planes cross. It then moves
 * the remaining loose ends to the point it found. ConnectMainBeamsAtTheOtherEnd repeats this for
 * the opposite end of beams that already have one end handled. ProjectRoofBeams moves curves onto
 * their inclined planes and snaps rafter main beams onto vertical supports, and ConnectRoofBeams
 * extends listed beam ends to given supports. All of them share results, structuralElementsIndex
 * (element id to position in results) and visitedElements (id to ends already connected), so the
 * order of calls matters, because an end marked visited is skipped by later passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using AnalyticalAutomation.Utilities;
using Autodesk.Revit.DB;
using Revit.GeometryConversion;
using GeometryObject = Autodesk.Revit.DB.GeometryObject;
using Line = Autodesk.DesignScript.Geometry.Line;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Elements = Revit.Elements;
using DynamoRevitExtensionsBTsut;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using RevitExtensionsBTsut;
using DynamoServices;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;
    /// <summary>
    /// Automates the analytical model with considering practical construction to be closed as much as possible according to the theoretical model. 
    /// </summary>
    public static partial class AnalyticalAdjustment
    {
        /// <summary>
        /// Connects rafter ends pairwise and to their surroundings by rewriting entries of results
        /// in place and recording each moved end in visitedElements. intersectionPlanesMap lives
        /// only for one call, so a plane crossing is computed at most once per call.
        /// </summary>
        private static void ConnectRafters(
            List<Elements.Element> structuralElements,
            List<Geometry> geometry,
            HashSet<long> rafters,
            HashSet<long> raftersMainBeams,
            HashSet<long> purlins,
            HashSet<long> horizontalBracings,
            Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes,
            Dictionary<long, List<int>> visitedElements,
            Dictionary<long, int> structuralElementsIndex,
            Dictionary<long, ElementGeometricalData> geomDataDict,
            List<Geometry> results,
            Dictionary<ElementId, BoundingBoxXYZ> framingBoundingBoxMap,
            Dictionary<ElementId, BoundingBoxXYZ> columnWallsBoundingBoxMap,
            List<IGrouping<ElementId, ParentIntersectionNode>> mainBeamsIntersectionsGroup)
        {
            // The same all-sides inflate setting is handed to every intersection and adjustment
            // helper below, so all candidate searches use one setting.
            var inflateOptions = new InflateOptions(InflateType.AllSides);
            // Cache of plane intersection lines keyed by the ordered pair (smaller index, larger
            // index), so rafters on planes 3 and 1 and rafters on planes 1 and 3 both use key (1,
            // 3) and share one line.
            var intersectionPlanesMap = new Dictionary<Tuple<int, int>, Line>();

            // Each rafter is queued with both of its ends, 0 and 1, so every rafter end gets its
            // own pass.
            var raftersToProcess = new List<KeyValuePair<long, List<int>>>();
            foreach (long key in rafters)
            {
                raftersToProcess.Add(new KeyValuePair<long, List<int>>(key, new List<int> { 0, 1 }));
            }

            for (int i = 0; i < raftersToProcess.Count; i++)
            {
                // Cancellation is checked once per rafter; throwing here leaves results and
                // visitedElements holding whatever earlier rafters already changed.
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                {
                    throw new OperationCanceledException();
                }

                int index = -1;
                // Rafters with no entry in structuralElementsIndex are skipped without any change.
                if (structuralElementsIndex.TryGetValue(raftersToProcess[i].Key, out index))
                {
                    for (int j = 0; j < raftersToProcess[i].Value.Count; j++)
                    {
                        int elementIdEnd = raftersToProcess[i].Value[j];
                        // Intersections are built again for every end, for this single element,
                        // and the result is then indexed by the end number being processed.
                        var intersections = AdjustmentUtilities.BuildIntersections(
                            new List<Elements.Element> { structuralElements[index] },
                            framingBoundingBoxMap,
                            geometry, structuralElementsIndex, geomDataDict, inflateOptions);
                        if (intersections.Count != 0)
                        {
                            // Describes the current rafter end using its present curve from
                            // results, so adjustments made by earlier iterations are taken into
                            // account.
                            var trimExtendData = new TrimExtendData(new ElementId(raftersToProcess[i].Key), results[index], elementIdEnd, isReadOnly: false, hasAssociation: false);
                            var data = TrimExtendDataUtils.GetTrimExtendData(new List<IntersectionNode>(intersections[elementIdEnd].Children), structuralElementsIndex, results);
                            // Purlins and horizontal bracing are dropped from the candidates here,
                            // so a rafter end is never paired with them in this pass.
                            data = data.Where(x => !purlins.Contains(x.Id.Value) && !horizontalBracings.Contains(x.Id.Value)).ToList();
                            double tol = ElementGeometricalData.GetTolerance(structuralElements[index].InternalElement, geomDataDict);
                            // Only candidates whose ends lie within the element's own tolerance of
                            // this rafter end are kept.
                            var dataInTolerance = TrimExtendDataUtils.GetAllTrimExtendDataInTolerance(data, trimExtendData, tol, geomDataDict);

                            // Now we have to use the intersection nodes in order to connect them
                            var dataExisting = new List<TrimExtendData>();
                            var sideIntersectionNodes = new List<IntersectionNode>();
                            // Candidates that are already visited or are rafters are kept as they
                            // are, as side nodes; only the others are sent on to
                            // GetIntersectionNodes, which can append further nodes to
                            // sideIntersectionNodes through the ref argument.
                            foreach (var node in dataInTolerance)
                            {
                                if (visitedElements.ContainsKey(node.Id.Value) || rafters.Contains(node.Id.Value))
                                { 
                                    sideIntersectionNodes.Add(new IntersectionNode(node.Id, node.End));
                                    continue;
                                }
                                
                                dataExisting.Add(node);
                            }

                            AdjustmentUtilities.GetIntersectionNodes(inflateOptions, columnWallsBoundingBoxMap, geometry,
                                structuralElementsIndex, mainBeamsIntersectionsGroup, dataExisting,
                                ref sideIntersectionNodes, geomDataDict, true);
                            // The candidate list is rebuilt from the side nodes, and the rafter's
                            // own end is added so that it can take part in the pairing.
                            data = TrimExtendDataUtils.GetTrimExtendData(sideIntersectionNodes, structuralElementsIndex, results);
                            data.Add(trimExtendData);
                            // Entries with End of -1 are excluded, and so are ends already visited
                            // unless the element is a rafter main beam. Of the remaining pairs,
                            // the one with the largest Angle wins, and dataPair is null when no
                            // pair is produced.
                            var dataPair = data.Where(x => x.End != -1 && (!visitedElements.Contains(x.Id.Value, x.End) || raftersMainBeams.Contains(x.Id.Value))).ToList().AsPairs().OrderByDescending(x => x.Angle).FirstOrDefault();
                            
                            /* Exceptionally handle connection of two rafters in the case of a lifted surface for example. */
                            Line lIntersect = null;
                            // The plane-crossing join applies only when both chosen members are
                            // rafters and both have inclined roof planes; otherwise nothing is
                            // changed for this end.
                            if (dataPair != null && rafters?.Contains(dataPair.Item1.Id.Value) == true && rafters?.Contains(dataPair.Item2.Id.Value) == true
                                && inclinedRoofPlanes.ContainsKey(dataPair.Item1.Id.Value) && inclinedRoofPlanes.ContainsKey(dataPair.Item2.Id.Value))
                            {
                                // Only the first plane recorded for each rafter is used to decide
                                // whether the two rafters lie on different roof planes.
                                var firstPlaneIndex = inclinedRoofPlanes[dataPair.Item1.Id.Value].First().Item1;
                                var secondPlaneIndex = inclinedRoofPlanes[dataPair.Item2.Id.Value].First().Item1;
                                // When both rafters share a plane, lIntersect stays null and this
                                // end is left unadjusted.
                                if (firstPlaneIndex != secondPlaneIndex)
                                {
                                    // On a cache miss the crossing line is computed and stored
                                    // under the ordered key, so a later pair on the same two
                                    // planes reuses it.
                                    if (!intersectionPlanesMap.ContainsKey(new Tuple<int, int>(Math.Min(firstPlaneIndex, secondPlaneIndex), Math.Max(firstPlaneIndex, secondPlaneIndex))))
                                    {
                                        lIntersect = inclinedRoofPlanes[dataPair.Item1.Id.Value].First().Item2.IntersectPlane(inclinedRoofPlanes[dataPair.Item2.Id.Value].First().Item2);
                                        intersectionPlanesMap.Add(new Tuple<int, int>(Math.Min(firstPlaneIndex, secondPlaneIndex), Math.Max(firstPlaneIndex, secondPlaneIndex)), lIntersect);
                                    }
                                    else
                                    {
                                        lIntersect = intersectionPlanesMap[new Tuple<int, int>(Math.Min(firstPlaneIndex, secondPlaneIndex), Math.Max(firstPlaneIndex, secondPlaneIndex))];
                                    }
                                }

                                // The whole adjustment, including the loose-end pass, runs only
                                // when a crossing line exists.
                                if (lIntersect != null)
                                {
                                    // Now we have to work on the two curves and adjust them accordingly
                                    var closestPoint = dataPair.AdjustTrimExtendDataPairGeometries(inflateOptions, structuralElements, structuralElementsIndex, ref results, ref visitedElements, geomDataDict, lIntersect, raftersMainBeams); 

                                    /* Now work on the rest and connect them to the point found before */
                                    if (data.Count > 1)
                                    {
                                        // Each end in data that is still unvisited is moved toward
                                        // the candidate closest to closestPoint, then marked
                                        // visited so that later iterations and passes do not move
                                        // it again.
                                        foreach (var dataPivot in data)
                                        {
                                            if (dataPivot.End != -1 && !visitedElements.Contains(dataPivot.Id.Value, dataPivot.End))
                                            {
                                                var closest = data.GetClosestTrimExtendData(dataPivot, geomDataDict, closestPoint);
                                                if (closest != null)
                                                {
                                                    TrimExtendDataUtils.AdjustGeometryEnd(structuralElementsIndex, ref results, dataPivot, closest, geomDataDict, true);
                                                    visitedElements.Add(dataPivot.Id.Value, dataPivot.End);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the opposite end of beams that already have one connected end: each entry's
        /// first listed end is treated as done, and only the other end is processed, with the same
        /// gather, pair and snap sequence as the rafter pass.
        /// </summary>
        private static void ConnectMainBeamsAtTheOtherEnd(List<Elements.Element> structuralElements,
            List<Geometry> geometry,
            List<KeyValuePair<long, List<int>>> visitedBeamsToBeConnected,
            Dictionary<long, int> structuralElementsIndex,
            Dictionary<ElementId, BoundingBoxXYZ> framingBoundingBoxMap,
            Dictionary<ElementId, BoundingBoxXYZ> columnWallsBoundingBoxMap,
            List<IGrouping<ElementId, ParentIntersectionNode>> mainBeamsIntersectionsGroup,
            Dictionary<long, ElementGeometricalData> geomDataDict, List<Geometry> results, Dictionary<long, List<int>> visitedElements)
        {
            // Uses the same all-sides inflate setting as the rafter pass for intersection search
            // and adjustment.
            var inflateOptions = new InflateOptions(InflateType.AllSides);
            for (int i = 0; i < visitedBeamsToBeConnected.Count; i++)
            {
                // Cancellation is checked once per beam, leaving any changes made to earlier beams
                // in place.
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                {
                    throw new OperationCanceledException();
                }

                int index = -1;
                if (structuralElementsIndex.TryGetValue(visitedBeamsToBeConnected[i].Key, out index))
                { 
                    // Picks the end opposite the one already recorded: a first value of 0 gives
                    // end 1, and any other value gives end 0.
                    int rafterEndIndex = visitedBeamsToBeConnected[i].Value[0] == 0 ? 1 : 0;
                    var intersections = AdjustmentUtilities.BuildIntersections(
                        new List<Elements.Element> { structuralElements[index] },
                        framingBoundingBoxMap,
                        geometry, structuralElementsIndex, geomDataDict, inflateOptions);

                    // Beams whose intersection search returns nothing are left unchanged.
                    if (intersections.Count != 0)
                    {
                        // Describes the selected end of this beam using its current curve from
                        // results, so changes made earlier in the call are taken into account.
                        var trimExtendData = new TrimExtendData(new ElementId(visitedBeamsToBeConnected[i].Key), results[index], rafterEndIndex, isReadOnly: false, hasAssociation: false);
                        var data = TrimExtendDataUtils.GetTrimExtendData(new List<IntersectionNode>(intersections[rafterEndIndex].Children), structuralElementsIndex, results);
                        double tol = ElementGeometricalData.GetTolerance(structuralElements[index].InternalElement, geomDataDict);
                        // Unlike the rafter pass, purlins and bracing are not filtered out before
                        // the tolerance check.
                        var dataInTolerance = data.GetAllTrimExtendDataInTolerance(trimExtendData, tol, geomDataDict);

                        // Now we have to use the intersection nodes in order to connect them
                        var dataExisting = new List<TrimExtendData>();
                        var sideIntersectionNodes = new List<IntersectionNode>();
                        // Only the visited test is used here; rafters that have not been visited
                        // go to GetIntersectionNodes like any other candidate.
                        foreach (var node in dataInTolerance)
                        {
                            if (visitedElements.ContainsKey(node.Id.Value))
                            { 
                                sideIntersectionNodes.Add(new IntersectionNode(node.Id, node.End));
                                continue;
                            }
                            
                            dataExisting.Add(node);
                        }

                        AdjustmentUtilities.GetIntersectionNodes(inflateOptions, columnWallsBoundingBoxMap, geometry,
                            structuralElementsIndex, mainBeamsIntersectionsGroup, dataExisting,
                            ref sideIntersectionNodes, geomDataDict, true);
                        // The candidate list is rebuilt from the side nodes, and this beam's own
                        // end is added so it can take part in the pairing.
                        data = TrimExtendDataUtils.GetTrimExtendData(sideIntersectionNodes, structuralElementsIndex, results);
                        data.Add(trimExtendData);
                        // Ends already visited are excluded with no exception for rafter main
                        // beams, and the pair with the largest Angle is chosen.
                        var dataPair = data.Where(x => x.End != -1 && !visitedElements.Contains(x.Id.Value, x.End)).ToList().AsPairs().OrderByDescending(x => x.Angle).FirstOrDefault();
                        // No plane crossing line and no rafter main beam set are passed here,
                        // unlike the rafter pass.
                        var closestPoint = dataPair.AdjustTrimExtendDataPairGeometries(inflateOptions, structuralElements, structuralElementsIndex, ref results, ref visitedElements, geomDataDict, null, null); 

                        /* Now work on the rest and connect them to the point found before */
                        if (data.Count > 1)
                        {
                            // Each end that is still unvisited is moved toward the candidate
                            // nearest closestPoint and then recorded as visited.
                            foreach (var dataPivot in data)
                            {
                                if (dataPivot.End != -1 && !visitedElements.Contains(dataPivot.Id.Value, dataPivot.End))
                                {
                                    var closest = data.GetClosestTrimExtendData(dataPivot, geomDataDict, closestPoint);
                                    if (closest != null)
                                    {
                                        TrimExtendDataUtils.AdjustGeometryEnd(structuralElementsIndex, ref results, dataPivot, closest, geomDataDict, true);
                                        visitedElements.Add(dataPivot.Id.Value, dataPivot.End);
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Works in two phases. First it moves each element that has inclined roof planes onto its
        /// plane, or onto the crossing of its first two planes. Then it snaps rafter main beam ends
        /// onto vertical supports found in the main beam intersection groups.
        /// </summary>
        private static void ProjectRoofBeams(Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes,
            ref List<Geometry> results, HashSet<long> purlinsMainBeams,
            Dictionary<long, Vector> mainBeamsColumnsDirections, HashSet<long> raftersMainBeams,
            Dictionary<long, int> structuralElementsIndex, List<IGrouping<ElementId, ParentIntersectionNode>> mainBeamsIntersectionsGroup,
            Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            foreach (var kvp in inclinedRoofPlanes)
            {
                // The indexer is used here, so every key of inclinedRoofPlanes must exist in
                // structuralElementsIndex or a KeyNotFoundException is thrown.
                int index = structuralElementsIndex[kvp.Key];
                var inclinedElementCurve = results[index] as Autodesk.DesignScript.Geometry.Curve;
                // Elements whose current result is not a curve are left untouched.
                if (inclinedElementCurve != null)
                {
                    // The first recorded plane is the projection target whenever no crossing line
                    // is used.
                    var inclinedElementPlane = inclinedRoofPlanes[kvp.Key].First().Item2;
                    var inclinedRoofPlaneList = inclinedRoofPlanes[kvp.Key];
                    Line lIntersect = null;
                    bool purlinIsMainBeam = false;
                    Vector normal = Vector.ZAxis();
                    // A purlin main beam without a recorded column direction is skipped
                    // completely; with one, that direction replaces the default Z axis as the
                    // projection direction.
                    if (purlinsMainBeams.Contains(kvp.Key))
                    {
                        if (!mainBeamsColumnsDirections.ContainsKey(kvp.Key))
                        {
                            continue;
                        }
                        purlinIsMainBeam = true;
                        normal = mainBeamsColumnsDirections[kvp.Key];
                    }
                    else if (inclinedRoofPlaneList.Count > 1)
                    {
                        try
                        {
                            lIntersect = inclinedRoofPlaneList[0].Item2.IntersectPlane(inclinedRoofPlaneList[1].Item2);
                        }
                        catch (Exception e) { }
                    }

                    Autodesk.DesignScript.Geometry.Curve projectOnto = null;
                    try
                    {
                        if (lIntersect != null)
                        {
                            // Two pulls are applied: first onto the vertical plane that contains
                            // the crossing line (X along the line, Y along Z), then onto the
                            // horizontal plane through the line's start point, so the curve ends
                            // up at that height.
                            Plane rp2 = Plane.ByOriginXAxisYAxis(lIntersect.StartPoint, lIntersect.Direction, Vector.ZAxis());
                            projectOnto = inclinedElementCurve.PullOntoPlane(rp2).ToRevitType(true).ToProtoType(true);
                            rp2 = Plane.ByOriginNormal(lIntersect.StartPoint, Vector.ZAxis());
                            projectOnto = projectOnto.PullOntoPlane(rp2).ToRevitType(true).ToProtoType(true);
                        }
                        else if (purlinIsMainBeam)
                        {
                            // A purlin main beam is projected only when at least one of its
                            // endpoints is off the plane. The first projected piece is used, and
                            // it becomes null if that piece is not a curve.
                            if (!inclinedElementPlane.IsOn(inclinedElementCurve.StartPoint) || !inclinedElementPlane.IsOn(inclinedElementCurve.EndPoint))
                            { 
                                projectOnto = (inclinedElementCurve.Project(inclinedElementPlane, normal).First()) as Autodesk.DesignScript.Geometry.Curve;
                            }
                        }
                        else
                        {
                            projectOnto = inclinedElementCurve.PullOntoPlane(inclinedElementPlane).ToRevitType(true).ToProtoType(true);
                        }

                        // Keeps the original direction. For example, if the projected start lies
                        // 0.1 from the original end but 5 from the original start, the projected
                        // curve is reversed.
                        if (projectOnto != null && projectOnto.StartPoint.DistanceTo(inclinedElementCurve.StartPoint) >
                            projectOnto.StartPoint.DistanceTo(inclinedElementCurve.EndPoint))
                        {
                            projectOnto = projectOnto.Reverse();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception during projection discards the result, so results keeps
                        // the unprojected curve.
                        projectOnto = null;
                    }
                    if (projectOnto != null)
                    {
                        results[index] = projectOnto;
                    }
                }
            }

            // The second phase runs only when at least one rafter main beam exists, and only for
            // intersection groups keyed by one.
            if (raftersMainBeams != null && raftersMainBeams.Count > 0)
            {
                for (int i = 0; i < mainBeamsIntersectionsGroup.Count; i++)
                {
                    if (raftersMainBeams.Contains(mainBeamsIntersectionsGroup[i].Key.Value))
                    {
                        var intersectionNodes = mainBeamsIntersectionsGroup[i].ToList();
                        // Groups with no nodes are skipped.
                        if (intersectionNodes.Count == 0)
                        {
                            continue;
                        }
                        int index = -1;
                        if (structuralElementsIndex.TryGetValue(mainBeamsIntersectionsGroup[i].Key.Value, out index))
                        {
                            if (results[index] is Autodesk.DesignScript.Geometry.Curve inclinedElementCurve)
                            {
                                for (int j = 0; j < intersectionNodes.Count; j++)
                                {
                                    // Each node's own Id and End describe the main beam end being
                                    // examined, and its children are the candidate supports.
                                    var parentTrimExtendData = new TrimExtendData(intersectionNodes[j].Id, results[index], intersectionNodes[j].End, isReadOnly: false, hasAssociation: false);
                                    var data = TrimExtendDataUtils.GetTrimExtendData(new List<IntersectionNode>(intersectionNodes[j].Children), structuralElementsIndex, results);
                                    // Picks the child nearest to that main beam end.
                                    var closest = data.GetClosestTrimExtendData(parentTrimExtendData, geomDataDict);
                                    if (closest != null)
                                    {
                                        int closestIndex = -1;
                                        if (structuralElementsIndex.TryGetValue(closest.Id.Value, out closestIndex))
                                        {
                                            if (results[closestIndex] is Autodesk.DesignScript.Geometry.Curve parentElementCurve)
                                            {
                                                // The end is snapped only when the nearest support's
                                                // curve is vertical. Passing false keeps the sloped
                                                // beam's direction while its end is moved.
                                                if (parentElementCurve.IsVertical())
                                                {

                                                    TrimExtendDataUtils.AdjustGeometryEnd(structuralElementsIndex, ref results, parentTrimExtendData, closest, geomDataDict, slopedBeamsDirectionCanBeChanged: false);
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /* The subroutine serves the purpose of connecting the roof beams together or to their support. */
        private static void ConnectRoofBeams(ref List<Geometry> results, List<long> beamsToBeConnected, List<int> beamsToBeConnectedEnd,
            List<long> beamsSupport, Dictionary<long, int> structuralElementsIndex, 
            ref Dictionary<long, List<int>> visitedElements, Dictionary<long, ElementGeometricalData> geomDataDict) 
        {
            /* Connect beams - beamsToBeConnected are the elements to be connected and beamsToBeConnectedEnd is either 0 or 1 determining the end of
               the beam to be connected. */
            for (int i = 0; i < beamsToBeConnected.Count; i++)
            {
                // The four lists run in parallel by position, so beamsToBeConnectedEnd and
                // beamsSupport need at least as many entries as beamsToBeConnected.
                var beamIdToBeConnected = beamsToBeConnected[i];
                var endToBeConnected = beamsToBeConnectedEnd[i];
                var beamIdSupport = beamsSupport[i];
                // Both lookups use the indexer, so an id missing from structuralElementsIndex
                // throws a KeyNotFoundException.
                var indexBeamToBeConnected = structuralElementsIndex[beamIdToBeConnected];
                var indexBeamSupport = structuralElementsIndex[beamIdSupport];
                var beamToBeConnected = results[indexBeamToBeConnected] as Autodesk.DesignScript.Geometry.Curve;
                var beamSupport = results[indexBeamSupport] as Autodesk.DesignScript.Geometry.Curve;
                // When either result is not a curve, nothing is moved and the end is not marked
                // visited.
                if (beamSupport != null && beamToBeConnected != null)
                {
                    var trimExtendDataBeam = new TrimExtendData(new ElementId(beamIdToBeConnected), beamToBeConnected,
                        endToBeConnected, isReadOnly: false, hasAssociation: false);
                    // The support is given End -1, the same value the other passes filter out when
                    // choosing ends to move.
                    var trimExtendDataBeamSupport = new TrimExtendData(new ElementId(beamIdSupport), beamSupport, -1,
                        isReadOnly: false, hasAssociation: false);

                    TrimExtendDataUtils.AdjustGeometryEnd(structuralElementsIndex, ref results,
                        trimExtendDataBeam, trimExtendDataBeamSupport, geomDataDict, true);
                    // Records the moved end so that later passes which check visitedElements leave
                    // it in place.
                    visitedElements.Add(beamIdToBeConnected, endToBeConnected);
                }
            }
        }
    }
}
