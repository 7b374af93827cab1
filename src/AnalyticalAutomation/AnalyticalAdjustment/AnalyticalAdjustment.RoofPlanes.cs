/*
 * Groups analytical beams into inclined roof planes and wires beam ends to members lying in those
 * planes. A plane is built from a rafter and a horizontal purlin, and two planes count as one roof
 * plane when the angle between them is under a set maximum. The shared map `inclinedRoofPlanes`
 * holds, per beam id, a list of (group index, plane) pairs. Merging two groups rewrites those
 * pairs in place in the same lists and recounts each group's rafters. Connecting a beam adds
 * entries to `roofConnections` keyed by (beam id, end 0 or 1).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitServices.Persistence;
using DynamoServices;
using AnalyticalAutomation.Utilities;
using RevitExtensionsBTsut;
using DynamoRevitExtensionsBTsut;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Geometry = Autodesk.DesignScript.Geometry.Geometry;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;
    public static partial class AnalyticalAdjustment
    {
        /// <summary>
        /// Merges the plane group of the sloped beam with the purlin's group `purlinPlaneIdx` when
        /// their planes are within the merge angle. Member entries are moved into one chosen group,
        /// and `planesRafterCount` is rebuilt for both groups. Example: with groups 3 and 5 and a
        /// chosen pair from group 3, two rafters of group 3 and one mergeable rafter of group 5
        /// give counts {3: 3, 5: 0}. The lists are edited in place, so callers see the change
        /// through `inclinedRoofPlanes`.
        /// </summary>
        private static void TryToMergePlaneGroups
            (
                TrimExtendData slopedBeamTrimExtendData,
                TrimExtendData purlinTrimExtendData,
                int purlinPlaneIdx,
                List<Geometry> results,
                Dictionary<long, int> structuralElementsIndex,
                HashSet<long> horizBracings,
                ref Dictionary<int, int> planesRafterCount,
                ref Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes,
                Dictionary<long, ElementGeometricalData> geomDataDict
            )
        {
            // Both beams must already belong to some roof plane; otherwise there is nothing to
            // merge.
            if (!inclinedRoofPlanes.ContainsKey(purlinTrimExtendData.Id.Value))
                return;
            if (!inclinedRoofPlanes.ContainsKey(slopedBeamTrimExtendData.Id.Value))
                return;
            // Get Slope Beam Curve
            var idxInResults = structuralElementsIndex[slopedBeamTrimExtendData.Id.Value];
            if (!(results[idxInResults] is Curve slopedBeamCurve))
                return;
            // Get Purlin Curve
            idxInResults = structuralElementsIndex[purlinTrimExtendData.Id.Value];
            if (!(results[idxInResults] is Curve purlinCurve))
                return;
            var horizBracingcurveIsPurlinMember = horizBracings.Contains(slopedBeamTrimExtendData.Id.Value);
            var slopedBeamPlaneInfo1 = inclinedRoofPlanes[slopedBeamTrimExtendData.Id.Value];
            // The sloped beam's group is read from its first pair only, while the purlin's pair is
            // looked up by the given index.
            var slopedBeamPlane = slopedBeamPlaneInfo1.First().Item2;
            var purlinPlaneInfo = inclinedRoofPlanes[purlinTrimExtendData.Id.Value].Where(x => x.Item1 == purlinPlaneIdx).First();
            var purlinPlane = purlinPlaneInfo.Item2;

            // Get the both groups indexes, and planes that may be merged
            var slopedBeamPlaneIdx = slopedBeamPlaneInfo1.First().Item1;
            // Both beams already sit in the same group, so no merge is needed.
            if (slopedBeamPlaneIdx == purlinPlaneIdx)
                return;
            if (!RoofPlanesCanBeMerged(slopedBeamPlane, purlinPlane))
                return; 

            // Reset the count of both groups, their members are counted again below
            planesRafterCount[slopedBeamPlaneIdx] = 0;
            planesRafterCount[purlinPlaneIdx] = 0;

            // By default merged members take the purlin's pair. If the sloped beam is not a
            // horizontal bracing, a rafter's pair is used instead.
            var selectedPair = purlinPlaneInfo;
            if (!horizBracingcurveIsPurlinMember)
            {
                // take the plane of the first non-horizontal, non-bracing member of either group
                var sortedKeyValues =
                        inclinedRoofPlanes
                            .Where(x =>
                            {
                                // A beam qualifies only if its first pair is in either group, it
                                // is a non-horizontal curve, and it is not a horizontal bracing.
                                // The first such beam in dictionary order supplies the target
                                // pair.
                                var idx = structuralElementsIndex[x.Key];
                                var member = results[idx] as Curve;
                                if (x.Value.First().Item1 == slopedBeamPlaneIdx || x.Value.First().Item1 == purlinPlaneIdx)
                                    if (member != null && !member.IsHorizontal())
                                        return !horizBracings.Contains(x.Key);
                                return false;
                            }
                        )
                        .Select(x => x.Key);
                var id = sortedKeyValues.First();
                selectedPair = inclinedRoofPlanes[id].First();
            }

            // Go thru all beams having a plane of either group
            var keyValuePairsOfMembers =
                inclinedRoofPlanes.Where
                (
                    x =>
                    {
                        // Unlike the search above, this counts a beam if any of its pairs, not
                        // just the first, is in either group.
                        return x.Value.Count(y => (y.Item1 == slopedBeamPlaneIdx || y.Item1 == purlinPlaneIdx)) > 0;
                    }
                )
                .ToDictionary(x => x.Key, y=> y.Value);
            foreach (var keyValue in keyValuePairsOfMembers)
            {
                var memberIdx = structuralElementsIndex[keyValue.Key];
                var member = results[memberIdx] as Curve;
                if (member == null)
                    continue;
                var foundIdx = -1;
                // This is the same list object held by `inclinedRoofPlanes`, so assigning into it
                // rewrites the shared map.
                var beamPlaneIdxs = inclinedRoofPlanes[keyValue.Key];
                for (var i = 0; i < beamPlaneIdxs.Count; i++)
                {
                    // Only the first pair in either group is considered for each beam; later pairs
                    // keep their group.
                    if (beamPlaneIdxs[i].Item1 == slopedBeamPlaneIdx || beamPlaneIdxs[i].Item1 == purlinPlaneIdx)
                    {
                        foundIdx = beamPlaneIdxs[i].Item1;
                        var sp = beamPlaneIdxs[i].Item2;
                        // A pair already in the target group, or whose plane is too steep relative
                        // to the target plane, keeps its own index. That index is then the one
                        // counted.
                        if (foundIdx == selectedPair.Item1 || !RoofPlanesCanBeMerged(selectedPair.Item2, sp))
                            break;
                        beamPlaneIdxs[i] = selectedPair;
                        foundIdx = selectedPair.Item1;
                        break;
                    }
                }

                // Only non-horizontal members that are not horizontal bracings count as rafters.
                // The counted index is always one of the two keys reset above.
                if (!horizBracings.Contains(keyValue.Key))
                    if (!member.IsHorizontal())
                        planesRafterCount[foundIdx]++;
            }
        }

        /// <summary>
        /// The test is by orientation only: two parallel planes at different heights still pass.
        /// The comparison is strict, so an angle equal to the limit fails.
        /// </summary>
        private static bool RoofPlanesCanBeMerged(Plane plane1, Plane plane2)
        {
            if (plane1 == null || plane2 == null)
                return false;
            if (plane1.GetAngleBetweenPlane(plane2) < AdjustmentUtilities.MaxAngleBetweenRoofPlanes)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the beam's first (group, plane) pair whose plane is within the merge angle of
        /// `planeToCheck`. Returns null when the plane is null, the beam has no planes, or nothing
        /// matches.
        /// </summary>
        private static Tuple<int, Plane> IsBeamPartOfRoofPlane
            (
            long beamFromPlaneId,
            Plane planeToCheck,
                Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes
            )
        {
            if (planeToCheck == null)
                return null;
            if (!inclinedRoofPlanes.ContainsKey(beamFromPlaneId))
                return null;
            var rafterPlanes = inclinedRoofPlanes[beamFromPlaneId];
            foreach (var tuple in rafterPlanes)
            {
                if (RoofPlanesCanBeMerged(tuple.Item2, planeToCheck))
                    return tuple;
            }
            return null;
        }

        /// <summary>
        /// Unlike the overload above, this tests position. Both curve endpoints must lie within
        /// twice the element's tolerance of the plane.
        /// </summary>
        private static bool IsBeamPartOfRoofPlane
            (
                long beamId,
                Curve curveToCheck,
                Plane roofPlane,
                Dictionary<long, ElementGeometricalData> geomDataDict
            )
        {
            // Check whether curveToCheck start and end points lay in the rafter plane
            var roofRvt = RevitShared.Document.GetElement(new ElementId(beamId));
            // The tolerance comes from the element with `beamId`, not from the curve being tested.
            var tol = 2* ElementGeometricalData.GetTolerance(roofRvt, geomDataDict);
            if (curveToCheck.StartPoint.DistanceTo(roofPlane).IsLessThanOrAlmostEqual(tol) &&
                curveToCheck.EndPoint.DistanceTo(roofPlane).IsLessThanOrAlmostEqual(tol))
                return true;
            return false;
        }

        /// <summary>
        /// Builds the plane through the rafter and parallel to a horizontal purlin. Example: rafter
        /// (0,0,0)→(0,4,3) and purlin along X by 6 give a third point at (6,0,0), so the plane
        /// holds the rafter and the X direction.
        /// </summary>
        private static Plane GetRoofPlane(Curve rafter, Curve purlin)
        {
            if (rafter == null || purlin == null)
                return null;
            // A sloping purlin would tilt the plane sideways, so only horizontal purlins are
            // accepted.
            if (!purlin.IsHorizontal())
                return null;
            Plane roofPlane;
            // When the rafter is parallel to the purlin, the three points are collinear and plane
            // construction fails; null is returned in that case.
            try
            {
                var d = Vector.ByTwoPoints(purlin.StartPoint, purlin.EndPoint);
                var pPt = rafter.StartPoint.Add(d);
                roofPlane = Plane.ByThreePoints(rafter.StartPoint, rafter.EndPoint, pPt);
            }
            catch
            {
                return null;
            }
            return roofPlane;
        }

        /// <summary>
        /// Picks, for each end of the beam, one connected member that shares a roof plane with the
        /// other end's members, and records it in `roofConnections`. Connections are read from
        /// `beamsWithSupportsConnections` as (member id, value) pairs per end.
        /// </summary>
        private static void ConnectHorizBracingsAndPurlins
            (
                long beamIdToConnect,
                Dictionary<long, int> structuralElementsIndex,
                Dictionary<Tuple<long, int>,
                List<Tuple<long, double>>> beamsWithSupportsConnections,
                HashSet<long> horizBracings,
                Dictionary<long, List<Tuple<int, Plane>>> inclinedRoofPlanes,
                ref Dictionary<Tuple<long, int>, long> roofConnections
            )
        {
            var idxInResults = structuralElementsIndex[beamIdToConnect];
            // Get our both ends
            var firstBeamEnd = new Tuple<long, int>(beamIdToConnect, 0);
            // End 0 and end 1 of the same beam form the keys used in both connection dictionaries.
            var secondBeamEnd = new Tuple<long, int>(beamIdToConnect, 1);
            // Ignore if either end is already processed
            if (roofConnections.ContainsKey(firstBeamEnd) || roofConnections.ContainsKey(secondBeamEnd)) return;
            // Get connected members on each end
            var beamsWithSupportsConnectionsOnFirstEnd = new List<Tuple<long, double>>();
            var beamsWithSupportsConnectionsOnSecondEnd = new List<Tuple<long, double>>();
            if (beamsWithSupportsConnections.ContainsKey(firstBeamEnd))
                beamsWithSupportsConnectionsOnFirstEnd = beamsWithSupportsConnections[firstBeamEnd];
            if (beamsWithSupportsConnections.ContainsKey(secondBeamEnd))
                beamsWithSupportsConnectionsOnSecondEnd = beamsWithSupportsConnections[secondBeamEnd];
            // Exclude horizBracings members
            beamsWithSupportsConnectionsOnFirstEnd =
                beamsWithSupportsConnectionsOnFirstEnd.Where(x => (!horizBracings.Contains(x.Item1))).ToList();
            // Horizontal bracings never serve as connection targets.
            beamsWithSupportsConnectionsOnSecondEnd =
                beamsWithSupportsConnectionsOnSecondEnd.Where(x => (!horizBracings.Contains(x.Item1))).ToList();

            // Exclude the ones having no inclined roof planes defined
            beamsWithSupportsConnectionsOnFirstEnd =
                beamsWithSupportsConnectionsOnFirstEnd.Where(x => (inclinedRoofPlanes.ContainsKey(x.Item1))).ToList();
            // Members with no roof plane cannot supply a shared plane, so they are dropped.
            beamsWithSupportsConnectionsOnSecondEnd =
                beamsWithSupportsConnectionsOnSecondEnd.Where(x => (inclinedRoofPlanes.ContainsKey(x.Item1))).ToList();
            // Ignore if no connected members are left on either end
            if (beamsWithSupportsConnectionsOnFirstEnd.Count == 0 && beamsWithSupportsConnectionsOnSecondEnd.Count == 0)
                return;

            // Get the plane where beam is located
            var planeIdx = -1;
            // All group indices of first-end members are gathered. `planeIdx` is left at the last
            // newly seen one, which serves as a fallback when no shared group is found.
            var collectedPlanes = new List<int>();
            // Collect planes from the first end
            foreach (var sloped in beamsWithSupportsConnectionsOnFirstEnd)
            {
                foreach (var it in inclinedRoofPlanes[sloped.Item1])
                {
                    if (!collectedPlanes.Contains(it.Item1))
                    {
                        collectedPlanes.Add(it.Item1);
                        planeIdx = it.Item1;
                    }
                }
            }
            // The first group of a second-end member that also occurs at the first end wins. If
            // the first end had no members, any group wins. Example: first end A{2}, B{4}; second
            // end C{2} → group 2.
            var sharedPlaneFound = false;
            foreach (var sloped in beamsWithSupportsConnectionsOnSecondEnd)
            {
                foreach (var itPlane in inclinedRoofPlanes[sloped.Item1])
                {
                    var b1 = false;
                    if (collectedPlanes.Count != 0)
                    {
                        if (collectedPlanes.Contains(itPlane.Item1))
                            b1 = true;
                    }
                    else
                        b1 = true;
                    if (b1)
                    {
                        planeIdx = itPlane.Item1;
                        sharedPlaneFound = true;
                        break;
                    }
                }
                if (sharedPlaneFound)
                    break;
            }
            // Return if not able to find any plane
            if (planeIdx == -1)
                return;

            // Only members in the chosen group stay, so one end can end up with no candidate while
            // the other keeps one.
            beamsWithSupportsConnectionsOnFirstEnd = beamsWithSupportsConnectionsOnFirstEnd.Where(x => (inclinedRoofPlanes[x.Item1].Where(y => y.Item1 == planeIdx).Count() > 0)).ToList();
            beamsWithSupportsConnectionsOnSecondEnd = beamsWithSupportsConnectionsOnSecondEnd.Where(x => (inclinedRoofPlanes[x.Item1].Where(y => y.Item1 == planeIdx).Count() > 0)).ToList();

            // Among the remaining candidates, the member with the smallest second value is chosen;
            // -1 marks an end left unconnected.
            var firstConnection = (beamsWithSupportsConnectionsOnFirstEnd.Count > 0)
                ? beamsWithSupportsConnectionsOnFirstEnd.OrderBy(x => x.Item2).First().Item1
                : -1;
            var secondConnection = (beamsWithSupportsConnectionsOnSecondEnd.Count > 0)
                ? beamsWithSupportsConnectionsOnSecondEnd.OrderBy(x => x.Item2).First().Item1
                : -1;
            // Connect

            if (firstConnection != -1)
                roofConnections.Add(firstBeamEnd, firstConnection);
            // Adding cannot collide, because the method returned earlier if either end was already
            // recorded.
            if (secondConnection != -1)
                roofConnections.Add(secondBeamEnd, secondConnection);
        }
    }
}
