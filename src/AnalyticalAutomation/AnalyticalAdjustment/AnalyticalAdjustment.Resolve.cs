/*
 * Passes that move analytical nodes so that members meet. Horizontal curves and vertical surfaces
 * are first extended to reach each other; nodes are then snapped to grid points and grid curves,
 * merged with nearby nodes, and pulled onto nearby curves. Every pass reads and edits the shared
 * static NodalElements and Nodes collections and ends by calling UpdateGeometries so element
 * geometry follows the moved nodes. ResolveNodeToCurveRelations runs ResolveNodeToNodeRelations
 * again whenever it moved a node, so the curve pass leads straight into a merge pass.
 */
using Autodesk.DesignScript.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Line = Autodesk.DesignScript.Geometry.Line;
using Point = Autodesk.DesignScript.Geometry.Point;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;
    public static partial class AnalyticalAdjustment
    {
        /// <summary>
        /// Extends horizontal curves so they reach other horizontal curves of the same weight and
        /// level, and extends vertical surfaces so their straight edges reach the planes of other
        /// vertical surfaces of the same weight; the gap that can be closed is tolerance scaled by
        /// the moved element's SurroundingTolerance.
        /// </summary>
        private static void ResolveSpecialCases(double tolerance)
        {
            // Paired with JoinNodes at the end of the method; all point edits below happen between
            // these two calls.
            DisjoinNodes();
            List<NodalCurve> horizontalCurves = NodalElements.Where(n => IsElementHorizontal(n) && n is NodalCurve).Cast<NodalCurve>().ToList();
            if (horizontalCurves.Count > 0)
            {
                // Curves are grouped by exact weight and by the exact Z of their start node, so
                // two levels that differ by any rounding amount are never paired.
                List<double> weights = horizontalCurves.Select(f => f.Weight).Distinct().ToList();
                List<double> levels = horizontalCurves.Select(f => f.StartNode.Point.Z).Distinct().ToList();
                foreach (double weight in weights)
                {
                    foreach (double level in levels)
                    {
                        List<NodalCurve> curves = horizontalCurves.Where(f => f.Weight == weight && f.StartNode.Point.Z == level).ToList();
                        foreach (NodalCurve f1 in curves)
                        {
                            // Every ordered pair is visited, so each curve is tried both as the
                            // one being extended (f2) and as the target (f1).
                            foreach (NodalCurve f2 in curves)
                            {
                                if (f1 == f2) { continue; }

                                // For example, tolerance 0.5 and a SurroundingTolerance of 2 give
                                // a search distance of 1.0 on each end of f2.
                                double searchTolerance = tolerance * f2.Element.SurroundingTolerance;

                                // f2 is lengthened at both ends by the search distance so that a
                                // gap up to that size shows up as an intersection with f1; only
                                // the first intersection is used.
                                Geometry[] intersectionsXY = f2.Curve.ExtendStart(searchTolerance).ExtendEnd(searchTolerance).Intersect(f1.Curve);
                                if (intersectionsXY.Length > 0)
                                {
                                    // An overlap gives a curve rather than a point, so the cast
                                    // yields null and the pair is skipped.
                                    Point ptIntersect = intersectionsXY.First() as Point;
                                    if (ptIntersect != null)
                                    {
                                        bool needToAdjust = false;
                                        // The start node is checked first; the end node is moved
                                        // only when the start is not within the search distance of
                                        // the intersection.
                                        if (ptIntersect.DistanceTo(f2.StartNode.Point) <= searchTolerance)
                                        {
                                            // A near miss alone does not move anything; the two
                                            // physical elements must also be connected.
                                            if (PhysicalElementConnectedToPhysicalElement(f1, f2))
                                            {
                                                f2.StartNode.Point = ptIntersect;
                                                needToAdjust = true;
                                            }
                                        }
                                        else if (ptIntersect.DistanceTo(f2.EndNode.Point) <= searchTolerance)
                                        {
                                            if (PhysicalElementConnectedToPhysicalElement(f1, f2))
                                            {
                                                f2.EndNode.Point = ptIntersect;
                                                needToAdjust = true;
                                            }
                                        }
                                        if (needToAdjust)
                                        {
                                            // When both ends of f2 now coincide, no line is
                                            // rebuilt and f1 is left alone, though the moved node
                                            // of f2 keeps its new point.
                                            if (!f2.StartNode.Point.IsAlmostEqualTo(f2.EndNode.Point))
                                            {
                                                f2.Curve = Line.ByStartPointEndPoint(f2.StartNode.Point, f2.EndNode.Point);

                                                // The same intersection point is given to whichever
                                                // end of f1 lies within the search distance, so both
                                                // curves end on one shared point.
                                                if (ptIntersect.DistanceTo(f1.StartNode.Point) <= searchTolerance)
                                                {
                                                    f1.StartNode.Point = ptIntersect;
                                                }
                                                else if (ptIntersect.DistanceTo(f1.EndNode.Point) <= searchTolerance)
                                                {
                                                    f1.EndNode.Point = ptIntersect;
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

            // Vertical surfaces are grouped by weight only, not by level.
            List<NodalSurface> verticalSurfaces = NodalElements.Where(n => IsElementVertical(n) && n is NodalSurface).Cast<NodalSurface>().ToList();
            if (verticalSurfaces.Count > 0)
            {
                foreach (double weight in verticalSurfaces.Select(f => f.Weight).Distinct().ToList())
                {
                    List<NodalSurface> surfaces = verticalSurfaces.Where(f => f.Weight == weight).ToList();
                    foreach (NodalSurface f1 in surfaces)
                    {
                        // The plane of f1 is taken at the centre of its parameter range, using the
                        // point and normal there.
                        Plane surfacePlane = Plane.ByOriginNormal(f1.Surface.PointAtParameter(0.5, 0.5), f1.Surface.NormalAtParameter(0.5, 0.5));
                        foreach (NodalSurface f2 in surfaces)
                        {
                            if (f1 == f2) { continue; }

                            double searchTolerance = tolerance * f2.Element.SurroundingTolerance;

                            bool needToAdjust = false;
                            // Each straight edge of f2 is extended by the search distance and
                            // intersected with f1's plane; curved edges are ignored.
                            var perimeterCurves = f2.Surface.PerimeterCurves();
                            foreach (var perimeterCurve in perimeterCurves)
                            {
                                if (perimeterCurve is Line perimeterEdge)
                                {
                                    if (perimeterEdge.ExtendStart(searchTolerance).ExtendEnd(searchTolerance) is Line perimeterEdgeExt)
                                    {
                                        var intersectionsXY = perimeterEdgeExt.Intersect(surfacePlane);
                                        if (intersectionsXY.Any())
                                        {
                                            Point ptIntersect = intersectionsXY.First() as Point;
                                            if (ptIntersect != null)
                                            {
                                                bool noNeedToConnect = false;
                                                // If the extended edge hits another edge of f2
                                                // itself, the extension crosses f2's own outline and
                                                // this edge is not moved.
                                                foreach (var otherPerimeterCurve in perimeterCurves)
                                                {
                                                    if (otherPerimeterCurve.StartPoint.IsAlmostEqualTo(perimeterCurve.StartPoint) 
                                                        || otherPerimeterCurve.EndPoint.IsAlmostEqualTo(perimeterCurve.StartPoint)
                                                        || otherPerimeterCurve.StartPoint.IsAlmostEqualTo(perimeterCurve.EndPoint) 
                                                        || otherPerimeterCurve.EndPoint.IsAlmostEqualTo(perimeterCurve.EndPoint))
                                                    {
                                                        // Edges sharing an endpoint with this edge are
                                                        // skipped, since they would always touch it at that
                                                        // shared vertex.
                                                        continue;
                                                    }

                                                    var distanceCheckIntersections = perimeterEdgeExt.Intersect(otherPerimeterCurve);
                                                    if (distanceCheckIntersections.Any())
                                                    {
                                                        noNeedToConnect = true;
                                                        break;
                                                    }
                                                }

                                                if (!noNeedToConnect)
                                                {
                                                    // Only the boundary node at the edge end nearer the
                                                    // intersection is moved; when the two distances
                                                    // differ by less than 0.0001 either end may move.
                                                    foreach (Node node in f2.BoundaryNodes)
                                                    {
                                                        // For example, distToStart 0.3 and distToEnd 2.0 let
                                                        // only a node at the edge's start point pass the
                                                        // test, and then only if 0.3 is within the search
                                                        // distance.
                                                        double distToStart = ptIntersect.DistanceTo(perimeterCurve.StartPoint);
                                                        double distToEnd = ptIntersect.DistanceTo(perimeterCurve.EndPoint);
                                                        if ((node.Point.IsAlmostEqualTo(perimeterCurve.StartPoint) || node.Point.IsAlmostEqualTo(perimeterCurve.EndPoint)) &&
                                                            (!(distToStart < distToEnd - 0.0001) || node.Point.IsAlmostEqualTo(perimeterCurve.StartPoint)) &&
                                                            (!(distToEnd < distToStart - 0.0001) || node.Point.IsAlmostEqualTo(perimeterCurve.EndPoint)) &&
                                                            (ptIntersect.DistanceTo(node.Point) <= searchTolerance))
                                                        {
                                                            node.Point = ptIntersect;
                                                            needToAdjust = true;
                                                            // At most one node moves per edge.
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (needToAdjust)
                            {
                                try
                                {
                                    // Boundary points are de-duplicated with IsAlmostEqualTo,
                                    // because moved nodes can land on the same spot.
                                    List<Point> points = new List<Point>();
                                    foreach (Point point in f2.BoundaryNodes.Select(n => n.Point))
                                    {
                                        if (!points.Any(p => p.IsAlmostEqualTo(point)))
                                        {
                                            points.Add(point);
                                        }
                                    }
                                    // If building the surface throws, the exception is swallowed
                                    // and f2.Surface keeps its previous geometry.
                                    f2.Surface = Surface.ByPerimeterPoints(points);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            JoinNodes();
            UpdateGeometries();
        }
        /// <summary>
        /// Snaps nodes horizontally: first to the nearest grid point, then per element to grid
        /// crossings found from its curves, then each node to the nearest grid curve. Every move
        /// keeps the node's Z and needs an XY offset within tolerance.
        /// </summary>
        private static void ResolveGridsAdjustment(List<Point> gridPoints, List<Curve> gridCurves, double tolerance)
        {
            if (gridPoints.Count > 0)
            {
                foreach (NodalElement element in NodalElements)
                {
                    foreach (var node in element.Nodes)
                    {
                        // The nearest grid point in XY; gridPoints is non-empty here, so
                        // FirstOrDefault returns a point.
                        Point closestPoint = gridPoints.OrderBy(p => Math.Pow(p.X - node.Point.X, 2) + Math.Pow(p.Y - node.Point.Y, 2)).FirstOrDefault();
                        // The node's own Z is kept, so the distance test below measures only the
                        // horizontal offset.
                        closestPoint = Point.ByCoordinates(closestPoint.X, closestPoint.Y, node.Point.Z);
                        if (closestPoint.DistanceTo(node.Point) <= tolerance)
                        {
                            element.MoveNode(node, closestPoint);
                        }
                    }
                }

                UpdateGeometries();
            }

            // NodalElements is replaced by a copy ordered by descending weight, so heavier
            // elements are snapped before lighter ones.
            NodalElements = NodalElements.OrderByDescending(n => n.Weight).ToList();
            foreach (NodalElement element in NodalElements)
            {
                List<Curve> elementCurves = new List<Curve>();
                if (element is NodalCurve curve)
                {
                    elementCurves.Add(curve.Curve);
                }
                else if (element is NodalSurface nodalSurface)
                {
                    elementCurves = nodalSurface.Surface.PerimeterCurves().ToList();
                }

                List<Point> points = new List<Point>();

                foreach (Curve c in elementCurves)
                {
                    // A curve whose ends differ by less than 0.001 in both X and Y is treated as
                    // vertical; its footprint is matched to grid curves.
                    if (Math.Abs(c.StartPoint.X - c.EndPoint.X) < 0.001 && Math.Abs(c.StartPoint.Y - c.EndPoint.Y) < 0.001)
                    {
                        if (!element.IsPlanar)
                        {
                            // The distance to each grid curve is measured from this point at Z 0.
                            Point pStart = Point.ByCoordinates(c.StartPoint.X, c.StartPoint.Y, 0);
                            foreach (Curve grCrv in gridCurves)
                            {
                                Point closestPoint = grCrv.ClosestPointTo(pStart);
                                if (closestPoint.DistanceTo(pStart) <= tolerance)
                                {
                                    points.Add(closestPoint);
                                }
                            }
                        }
                    }
                    else if (Math.Abs(c.StartPoint.Z - c.EndPoint.Z) < 0.001)
                    {
                        // A horizontal curve is lengthened by tolerance on both ends and projected
                        // onto the XY plane, so grid curves crossing it or just past its ends give
                        // candidate points.
                        Geometry ptLine = c.ExtendStart(tolerance).ExtendEnd(tolerance).Project(Plane.XY(), Vector.ZAxis()).First();
                        foreach (Curve grCrv in gridCurves)
                        {
                            Geometry[] intersections = grCrv.Intersect(ptLine);
                            if (intersections.Length > 0)
                            {
                                foreach (Geometry intersection in intersections)
                                {
                                    if (intersection is Point point)
                                    {
                                        points.Add(point);
                                    }
                                }
                            }
                        }
                    }
                }

                // Each node moves to the nearest candidate in XY if that candidate is within
                // tolerance.
                if (points.Count > 0)
                {
                    foreach (Node node in element.Nodes)
                    {
                        Point closestPoint = points.OrderBy(p => Math.Pow(p.X - node.Point.X, 2) + Math.Pow(p.Y - node.Point.Y, 2)).First();
                        closestPoint = Point.ByCoordinates(closestPoint.X, closestPoint.Y, node.Point.Z);
                        if (closestPoint.DistanceTo(node.Point) <= tolerance)
                        {
                            element.MoveNode(node, closestPoint);
                        }
                    }
                }

                // Each node is then also tried against the nearest point on any grid curve,
                // whether or not it moved above.
                foreach (Node node in element.Nodes)
                {
                    points.Clear();
                    // The two-coordinate overload gives a point at Z 0.
                    Point ptNode = Point.ByCoordinates(node.Point.X, node.Point.Y);
                    foreach (Curve grCrv in gridCurves)
                    {
                        Point closestPoint = grCrv.ClosestPointTo(ptNode);
                        if (closestPoint.DistanceTo(ptNode) <= tolerance)
                        {
                            points.Add(closestPoint);
                        }
                    }

                    if (points.Count > 0)
                    {
                        Point closestPoint = points.OrderBy(p => Math.Pow(p.X - node.Point.X, 2) + Math.Pow(p.Y - node.Point.Y, 2)).First();
                        closestPoint = Point.ByCoordinates(closestPoint.X, closestPoint.Y, node.Point.Z);
                        if (closestPoint.DistanceTo(node.Point) <= tolerance)
                        {
                            element.MoveNode(node, closestPoint);
                        }
                    }
                }
            }
            UpdateGeometries();
        }
        /// <summary>
        /// Merges each movable node into the nearest node within range, trying weights from lowest
        /// to highest. With a preserve flag set, a whole horizontal or vertical chain is moved so
        /// members keep their orientation.
        /// </summary>
        private static void ResolveNodeToNodeRelations(double tolerance, bool preserveElementsVerticality, bool preserveElementsHorizontality)
        {
            // The query is deferred, so each later enumeration reads Nodes again and sees the
            // merges already made.
            IOrderedEnumerable<double?> weights = Nodes.Select(n => n?.Weight).Distinct().OrderBy(w => w);

            int nodeIndex = 0;
            // An index loop is used because JoinNodes changes Nodes while the pass runs.
            while (nodeIndex < Nodes.Count)
            {
                Node secondaryNode = Nodes[nodeIndex];
                if (secondaryNode == null || !secondaryNode.AllowedToBeMoved) { nodeIndex++; continue; }
                foreach (double weight in weights.Where(v => v != null).ToList())
                {
                    // Candidates are sorted by distance, so the first one out of range ends the
                    // search for this weight.
                    foreach (Node nodeComparedWith in Nodes.Where(n => n?.Weight == weight).OrderBy(n => n.DistanceSquared(secondaryNode)).ToList())
                    {
                        if (secondaryNode != null && nodeComparedWith != null && nodeComparedWith != secondaryNode)
                        {
                            // Squared distance; for example tolerance 0.1 and NodeTolerance 3 give
                            // 0.09, so nodes up to 0.3 apart can merge.
                            double maxMoveDist = Math.Pow(tolerance * nodeComparedWith.NodeTolerance, 2);
                            
                            if (nodeComparedWith.DistanceSquared(secondaryNode) > maxMoveDist) { break; }
                            if (!PhysicalElementsAreConnected(nodeComparedWith, secondaryNode)) { continue; }

                            if (preserveElementsHorizontality && secondaryNode.HandlesHorizontalElements())
                            {
                                // Chain nodes farther than the move range only take the target's
                                // Z; those inside it move onto the target point.
                                List<Node> chain = GetHorizontalChain(secondaryNode, secondaryNode.Point.Z, new List<NodalElement>());
                                foreach (Node node in chain)
                                {
                                    node.Point = node.DistanceSquared(nodeComparedWith) > maxMoveDist ?
                                        Point.ByCoordinates(node.Point.X, node.Point.Y, nodeComparedWith.Point.Z) :
                                        Point.ByCoordinates(nodeComparedWith.Point.X, nodeComparedWith.Point.Y, nodeComparedWith.Point.Z);
                                }
                                // The target is given the moved node's point so the two coincide
                                // before JoinNodes.
                                if (chain.Contains(secondaryNode))
                                {
                                    nodeComparedWith.Point = secondaryNode.Point;
                                }

                                JoinNodes();
                                break;
                            }

                            if (preserveElementsVerticality && secondaryNode.HandlesVerticalElements())
                            {
                                // As with the horizontal chain, but far chain nodes take only the
                                // target's X and Y and keep their Z.
                                List<Node> chain = GetVerticalChain(secondaryNode, secondaryNode.Point.X, secondaryNode.Point.Y, new List<NodalElement>());
                                foreach (Node node in chain)
                                {
                                    node.Point = node.DistanceSquared(nodeComparedWith) > maxMoveDist ?
                                        Point.ByCoordinates(nodeComparedWith.Point.X, nodeComparedWith.Point.Y, node.Point.Z) :
                                        Point.ByCoordinates(nodeComparedWith.Point.X, nodeComparedWith.Point.Y, nodeComparedWith.Point.Z);
                                }
                                if (chain.Contains(secondaryNode))
                                {
                                    nodeComparedWith.Point = secondaryNode.Point;
                                }

                                JoinNodes();
                                break;
                            }
                            // secondaryNode is passed by ref because the join can replace it.
                            JoinNodes(ref secondaryNode, nodeComparedWith);
                            break;
                        }
                    }
                    // Once the node has been merged away, the remaining weights are not tried.
                    if (!IsNodeValid(secondaryNode)) { break; }
                }
                // If the node was removed, later nodes shift down one place, so the index stays
                // put.
                if (Nodes.Contains(secondaryNode))
                {
                    nodeIndex++;
                }
            }

            // Invalid nodes left by the merges are dropped before geometry is refreshed.
            Nodes.RemoveAll(n => !IsNodeValid(n));
            UpdateGeometries();
        }
        /// <summary>
        /// Pulls nodes onto the closest point of a nearby connected curve. If any node moved, fixed
        /// or unconnectable nodes are dropped from Nodes and a node-to-node pass runs to merge
        /// nodes that now coincide.
        /// </summary>
        private static void ResolveNodeToCurveRelations(double tolerance, bool preserveElementsVerticality, bool preserveElementsHorizontality)
        {
            bool nodeAdjusted = false;

            IEnumerable<NodalCurve> elementsCurve = NodalElements.Where(n => n is NodalCurve).Select(n => n as NodalCurve);
            foreach (Node node in Nodes)
            {
                bool nodeChangedPosition = false;
                // Curves whose start node is already at this node's position are excluded, and the
                // shortest curve is tried first; the first one that qualifies wins.
                foreach (NodalCurve element in elementsCurve.Where(e => e.StartNode.Point.DistanceTo(node.Point) > 0).OrderBy(e => e.Curve.Length))
                {
                    double maxMoveDistance = tolerance * element.Element.SurroundingTolerance;
                    double distance = node.Point.DistanceTo(element.Curve);
                    // A distance of 0 means the node is already on the curve, so it is left alone.
                    if (distance <= maxMoveDistance && distance > 0 && node.AllowedToBeMoved && PhysicalElementConnectedToNode(element, node))
                    {
                        node.Point = element.Curve.ClosestPointTo(node.Point);
                        nodeChangedPosition = true;
                        break;
                    }
                }
                if (nodeChangedPosition)
                {
                    nodeAdjusted = true;
                    // Elements using this node are updated before the next node is checked.
                    node.UpdateElements();
                }
            }

            // With no node moved, the clean-up and merge pass are skipped entirely.
            if (!nodeAdjusted)
            {
                return;
            }

            // Removal applies to the Nodes list only, so these nodes take no part in the following
            // merge pass.
            Nodes.RemoveAll(n => !n.AllowedToBeMoved || n.AllowedConnections == 0);
            UpdateGeometries();
            ResolveNodeToNodeRelations(tolerance, preserveElementsVerticality, preserveElementsHorizontality);
        }
    }
}
