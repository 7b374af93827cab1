/*
 * Works on a set of numbered plane equations. BuildPlaneIntersectionsMap intersects each plane
 * with every plane of higher index, giving a look-ahead map from a plane's index to its
 * intersection lines with later planes. FindClosestPlaneIntersectionsTo takes that map and returns
 * a copy of the line start point that lies horizontally nearest a reference point within a
 * tolerance. CalculatePointPlaneDistances keeps the planes lying within a tolerance of a point.
 * GetIntersections cuts the map down to the planes present in a given set of equations. The two
 * search methods run Parallel.ForEach and gather results in ConcurrentBag instances.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Line = Autodesk.DesignScript.Geometry.Line;
using Point = Autodesk.DesignScript.Geometry.Point;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Autodesk.Revit.DB.Structure;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;


namespace AnalyticalAutomation.Utilities
{
    /// <summary>
    /// One map entry: Id is the partner plane's index and Line is where the two planes meet; the
    /// owning plane is the dictionary key.
    /// </summary>
    internal class PlaneIntersection
    {
        public PlaneIntersection()
        {

        }

        public PlaneIntersection(int id, Line line)
        {
            Id = id;
            Line = line;
        }


        public int Id { get; set; } = -1;

        public Line Line { get; set; }
    }

    /// <summary>
    /// A candidate hit: Id1 is the owning plane key, Id2 the partner plane, Point the projected
    /// start point, and Distance its horizontal distance to the reference point.
    /// </summary>
    internal class PlaneIntersectionPoint
    {
        public PlaneIntersectionPoint()
        {

        }

        public PlaneIntersectionPoint(int id1, int id2, Point point, double distance)
        {
            Id1 = id1;
            Id2 = id2;
            Point = point;
            Distance = distance;
        }

        public int Id1 { get; set; } = -1;

        public int Id2 { get; set; } = -1;

        public Point Point { get; set; }

        public double Distance { get; set; }
    }

    internal class PlaneIntersectionUtils
    {
        public static Dictionary<int, List<PlaneIntersection>> BuildPlaneIntersectionsMap(IDictionary<int, PlaneEquation> planesEq)
        {
            var trace = RevitShared.TracingStart();
            if (planesEq.Count == 0)
            {
                return new Dictionary<int, List<PlaneIntersection>>();
            }

            List<Tuple<int, int, Line>> mapPlanes = new List<Tuple<int, int, Line>>();
            foreach (KeyValuePair<int, PlaneEquation> kv in planesEq)
            {
                // Indexing planesEq[i] requires every index below Count to be a key, which in
                // practice means keys 0..Count-1; otherwise the indexer throws. Example: keys 0, 1
                // and 2 give the pairs (0,1), (0,2) and (1,2), so each pair is visited once.
                for (int i = kv.Key + 1; i < planesEq.Count; i++)
                {
                    Line line = kv.Value.IntersectPlane(planesEq[i]);
                    // Pairs with no intersection line are skipped, so a plane may have no map
                    // entry at all; the last index never owns one.
                    if (line == null)
                    {
                        continue;
                    }

                    mapPlanes.Add(Tuple.Create(kv.Key, i, line));
                }
            }

            if (mapPlanes.Count == 0)
            {
                return new Dictionary<int, List<PlaneIntersection>>();
            }
            // Groups by the lower index, so each key lists only partners with a higher index.
            Dictionary<int, List<PlaneIntersection>> planesMap = mapPlanes.GroupBy(x => x.Item1).ToDictionary(x => x.Key, y => y.Select(z => new PlaneIntersection(z.Item2, z.Item3)).ToList());
            RevitShared.TracingEnd(trace);
            return planesMap;
        }
        /// <summary>
        /// compute all the intersections within a certain tolerance and retrieve the closest
        /// </summary>
        /// <param name="planesMap"></param>
        /// <param name="refPoint"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static Point FindClosestPlaneIntersectionsTo(Dictionary<int, List<PlaneIntersection>> planesMap, Point refPoint, double tolerance)
        {
            // Empty map or no reference point means no candidate, signalled by null.
            if (planesMap.Count == 0 || refPoint == null)
            {
                return null;
            }

            // A concurrent bag is used because several worker threads add hits at the same time.
            ConcurrentBag<PlaneIntersectionPoint> planeIntersections = new ConcurrentBag<PlaneIntersectionPoint>();
            // we discard the z-direction of the intersection line (if any)                
            using (Plane projPlane = Plane.ByOriginNormal(refPoint, Vector.ZAxis()))
            {
                Parallel.ForEach(planesMap, (pair) =>
                {
                    foreach (PlaneIntersection planeIntersection in pair.Value)
                    {
                        if (planeIntersection == null)
                        {
                            continue;
                        }

                        Line intersectionLines = planeIntersection.Line;
                        if (intersectionLines == null)
                        {
                            continue;
                        }

                        // Only the start point of each intersection line stands for the line.
                        using (Point intersection = intersectionLines.StartPoint)
                        {
                            if (intersection == null)
                            {
                                continue;
                            }

                            // The projection plane passes through refPoint with a Z normal, so the
                            // distance is measured in plan. Example: ref (0,0,0) and start
                            // (3,4,10) project to (3,4,0), giving a distance of 5.
                            Point intersectionOnPlane = intersection.ProjectOnPlane(projPlane);
                            double distance = refPoint.DistanceTo(intersectionOnPlane);
                            if (distance.IsLessThanOrAlmostEqual(tolerance))
                            {
                                // Kept points stay alive until the cleanup loop below; rejected
                                // ones are disposed at once.
                                planeIntersections.Add(new PlaneIntersectionPoint(pair.Key, planeIntersection.Id, intersectionOnPlane, distance));
                            }
                            else
                            {
                                intersectionOnPlane.Dispose();
                            }
                        }
                    }
                });
            }

            if (planeIntersections.Count == 0)
            {
                return null;
            }

            // The bag is not empty here, so FirstOrDefault returns an element; ties at equal
            // distance come out in the bag's unspecified order.
            Point closestIntersection = planeIntersections.OrderBy(x => x.Distance).FirstOrDefault().Point;
            Point result = null;
            if (closestIntersection != null)
            {
                // A fresh copy is returned because every point in the bag, including the closest,
                // is disposed just below.
                result = Point.ByCoordinates(closestIntersection.X, closestIntersection.Y, closestIntersection.Z);
            }

            foreach (var item in planeIntersections)
            {
                item.Point.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Calculates the distances between a point and plane equations and returns the ones within a tolerance
        /// </summary>
        /// <param name="planesEq"></param>
        /// <param name="refPoint"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static Dictionary<int, double> CalculatePointPlaneDistances(IReadOnlyDictionary<int, PlaneEquation> planesEq, Point refPoint, double tolerance)
        {
            Dictionary<int, double> mapPlaneDistValues = new Dictionary<int, double>();
            if (planesEq.Count == 0 || refPoint == null)
            {
                return mapPlaneDistValues;
            }

            // The coordinates are read once, before the parallel loop, and shared by all threads.
            double x0 = refPoint.X;
            double y0 = refPoint.Y;
            double z0 = refPoint.Z;

            ConcurrentBag<Tuple<int, double>> allResidualPairs = new ConcurrentBag<Tuple<int, double>>();
            Parallel.ForEach(planesEq, pair =>
            {
                // Standard point-to-plane distance |Ax0+By0+Cz0+D| / sqrt(A²+B²+C²). Example: the
                // plane z=2 (A=0, B=0, C=1, D=-2) and the point (1,1,5) give |5-2|/1 = 3.
                double eqDist = Math.Abs((pair.Value.A * x0 + pair.Value.B * y0 + pair.Value.C * z0 + pair.Value.D) / Math.Sqrt(pair.Value.A * pair.Value.A + pair.Value.B * pair.Value.B + pair.Value.C * pair.Value.C));

                if (eqDist.IsLessThanOrAlmostEqual(tolerance))
                {
                    allResidualPairs.Add(Tuple.Create(pair.Key, eqDist));
                }
            });

            if (allResidualPairs.Count == 0)
            {
                return mapPlaneDistValues;
            }

            // Each plane key is added at most once, so ToDictionary meets no duplicate keys.
            return allResidualPairs.ToDictionary(x => x.Item1, y => y.Item2);
        }

        /// <summary>
        /// Keeps only map entries whose owner and partner planes are both keys of planesEq. Each
        /// owner's list follows the key order of planesEq.
        /// </summary>
        public static Dictionary<int, List<PlaneIntersection>> GetIntersections(Dictionary<int, List<PlaneIntersection>> planesMap, Dictionary<int, PlaneEquation> planesEq)
        {
            Dictionary<int, List<PlaneIntersection>> result = new Dictionary<int, List<PlaneIntersection>>();
            if (planesMap.Count == 0 || planesEq.Count == 0)
            {
                return result;
            }
            // we get the list of keys from the plane equations since planes maps contains intersections were more than two walls intersect and the pair plane might not be there if it is on top of others (longer)
            List<int> keys = planesEq.Keys.ToList();
            for (int i = 0; i < keys.Count; i++)
            {
                List<PlaneIntersection> planeIntersections = null;
                // some plane couldn't intersect any other, so we might end up skipping a certain index
                // anyway, we can't miss intersections because our map is look ahead oriented (no backwards check)
                if (planesMap.TryGetValue(keys[i], out planeIntersections))
                {
                    if (planeIntersections == null)
                    {
                        continue;
                    }

                    // Example: map {0: [1, 3]} with keys {0, 1, 2} gives {0: [1]}, because partner
                    // 3 is not among the keys and is dropped.
                    for (int j = 0; j < keys.Count; j++)
                    {
                        // Only the first intersection with a given partner is taken, so duplicate
                        // partner entries collapse to one.
                        PlaneIntersection p = planeIntersections.Where(x => x.Id == keys[j]).FirstOrDefault();
                        if (p != null)
                        {
                            if (!result.ContainsKey(keys[i]))
                            {
                                result.Add(keys[i], new List<PlaneIntersection>() { p });
                            }
                            else
                            {
                                result[keys[i]].Add(p);
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
