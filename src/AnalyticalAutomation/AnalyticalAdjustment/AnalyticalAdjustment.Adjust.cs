/*
 * Adjusts the geometry of Revit analytical members and panels from Dynamo by applying an ordered
 * list of adjustment rules. Adjust turns the elements into nodal elements held in the static Nodes
 * and NodalElements lists, snaps their nodes to levels, grids or each other, and then writes the
 * resulting curves and surfaces back to the model unless only a preview is requested. The node
 * helpers keep that shared state consistent: AddNode merges a point into an existing coincident
 * node, JoinNodes folds overlapping nodes into the heavier one, and DisjoinNodes rebuilds one
 * separate node per element endpoint. Both static lists are cleared when Adjust finishes normally,
 * so no node state carries over into the next call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using AnalyticalAutomation.AnalyticalElements;
using DynamoCoreExtensionsBTsut;
using DynamoRevitExtensionsBTsut;
using DynamoServices;
using Revit.GeometryConversion;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Point = Autodesk.DesignScript.Geometry.Point;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;

    /// <summary>
    /// Class to enable adjustment of analytical model 
    /// members and panels.
    /// </summary>
    [RegisterForTrace]
    public static partial class AnalyticalAdjustment
    {
        /// <summary>
        /// Current Revit Document
        /// </summary>
        private static Document Document => RevitShared.Document;

        /// <summary>
        /// Allows to adjust geometry of analytical elements 
        /// according to the given adjustment rules.
        /// </summary>
        /// <param name="analyticalElements">Analytical elements to adjust</param>
        /// <param name="ruleSet">Adjustment rule set used when rearranging the geometry</param>
        /// <param name="preview">Enable to display the resulting target geometry</param>
        [MultiReturn("AnalyticalElements", "TargetGeometry")]
        public static Dictionary<string, object> Adjust(
            List<AnalyticalElement> analyticalElements,
            object ruleSet,
            bool preview = false)
        {
            // Released API wrappers from earlier runs are purged before any new geometry or
            // elements are created.
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            // A missing element list or rule set returns the input unchanged with an empty preview
            // list, so no nodal state is built.
            if (analyticalElements == null || ruleSet == null)
            {
                return new Dictionary<string, object>
                {
                    { "AnalyticalElements", analyticalElements },
                    { "TargetGeometry", new List<object>() },
                };
            }

            // Null entries in the list are skipped here, but the list is still handed as is to
            // PrepareNodalElements by the rules below.
            foreach (AnalyticalElement analyticalElement in analyticalElements)
            {
                analyticalElement?.CalculateAdjustmentData();
            }

            AdjustmentRuleSet adjustmentRuleSet;
            // Accepts either a full rule set or a single rule, which is wrapped in a one-item set
            // so the loop below handles both cases the same way.
            switch (ruleSet)
            {
                case AdjustmentRuleSet rules:
                    adjustmentRuleSet = rules;
                    break;
                case AdjustmentRule rule:
                    adjustmentRuleSet = new AdjustmentRuleSet
                    {
                        AdjustmentRules = new List<AdjustmentRule> { rule },
                    };
                    break;
                default:
                    // Any other object, such as a plain list of rules, is rejected.
                    throw new ArgumentException(@"Invalid AdjustmentRule");
            }

            // These flags are only read by the ElementToElement rule at the moment it runs. An
            // enable or disable rule therefore affects only the ElementToElement rules that come
            // after it in the list.
            bool middleNodesConnectionToCurves = false;
            bool middleNodesConnectionToSurface = false;
            bool verticalityPreservation = false;
            bool horizontalityPreservation = false;

            List<object> targetGeometry = new List<object>();
            // Rules run strictly in list order, and each snapping rule works on the geometry left
            // by the previous one.
            foreach (AdjustmentRule rule in adjustmentRuleSet.AdjustmentRules)
            {
                // Null rules are ignored, so the default branch never sees them.
                if (rule == null) continue;
                switch (rule.Type)
                {
                    case AdjustmentRuleType.EnableMiddleConnectionsToCurves:
                        {
                            middleNodesConnectionToCurves = true;
                            continue;
                        }
                    case AdjustmentRuleType.EnableMiddleConnectionsToSurfaces:
                        {
                            middleNodesConnectionToSurface = true;
                            continue;
                        }
                    case AdjustmentRuleType.DisableMiddleConnectionsToCurves:
                        {
                            middleNodesConnectionToCurves = false;
                            continue;
                        }
                    case AdjustmentRuleType.DisableMiddleConnectionsToSurfaces:
                        {
                            middleNodesConnectionToSurface = false;
                            continue;
                        }
                    case AdjustmentRuleType.EnableVerticalityPreservation:
                        {
                            verticalityPreservation = true;
                            continue;
                        }
                    case AdjustmentRuleType.EnableHorizontalityPreservation:
                        {
                            horizontalityPreservation = true;
                            continue;
                        }
                    case AdjustmentRuleType.DisableVerticalityPreservation:
                        {
                            verticalityPreservation = false;
                            continue;
                        }
                    case AdjustmentRuleType.DisableHorizontalityPreservation:
                        {
                            horizontalityPreservation = false;
                            continue;
                        }
                    case AdjustmentRuleType.SnapToLevel:
                        {
                            // A SnapToLevel rule with no level does nothing, and the nodal
                            // elements are not prepared for it.
                            if (rule.Level == null) continue;
                            PrepareNodalElements(analyticalElements);
                            // The elevation is used directly, with no unit conversion, unlike the
                            // closest-level branch below.
                            double level = rule.Level.ProjectElevation;
                            foreach (NodalElement nodalElement in NodalElements)
                            {
                                switch (nodalElement)
                                {
                                    case NodalCurve curve:
                                        {
                                            // Only the Z value is replaced, and only within
                                            // tolerance. For example, with level 3.0 and tolerance
                                            // 0.05, a start at Z 2.97 becomes (X, Y, 3.0), while a
                                            // start at Z 2.9 keeps its own point.
                                            Point startPoint = Math.Abs(curve.Curve.StartPoint.Z - level) <= rule.Tolerance
                                                ? Point.ByCoordinates(
                                                    curve.Curve.StartPoint.X,
                                                    curve.Curve.StartPoint.Y,
                                                    level)
                                                : curve.Curve.StartPoint;
                                            // When the point is outside tolerance, MoveNode is
                                            // still called, but with the curve's current start
                                            // point.
                                            curve.MoveNode(curve.StartNode, startPoint);

                                            Point endPoint = Math.Abs(curve.Curve.EndPoint.Z - level) <= rule.Tolerance
                                                ? Point.ByCoordinates(
                                                    curve.Curve.EndPoint.X,
                                                    curve.Curve.EndPoint.Y,
                                                    level)
                                                : curve.Curve.EndPoint;
                                            curve.MoveNode(curve.EndNode, endPoint);
                                            break;
                                        }
                                    case NodalSurface surface:
                                        {
                                            foreach (Node node in surface.BoundaryNodes)
                                            {
                                                // Each boundary node is tested on its own, so a
                                                // panel can end up with only part of its outline
                                                // moved onto the level.
                                                if (Math.Abs(node.Point.Z - level) <= rule.Tolerance)
                                                {
                                                    surface.MoveNode(
                                                        node,
                                                        Point.ByCoordinates(
                                                            node.Point.X,
                                                            node.Point.Y,
                                                            level));
                                                }
                                            }

                                            break;
                                        }
                                }
                            }

                            // Rebuilds element geometry from the moved nodes so that the next rule
                            // starts from the snapped shapes.
                            UpdateGeometries();
                            continue;
                        }
                    case AdjustmentRuleType.SnapToClosestLevel:
                        {
                            FilteredElementCollector collector = new FilteredElementCollector(Document);
                            // All levels in the document are candidates, not just those near the
                            // elements.
                            ICollection<Element> levels = collector.OfClass(typeof(Level)).ToElements();
                            if (rule.OnlyStructuralLevels)
                            {
                                levels = levels.Where(x => x.IsStructural()).ToList();
                            }

                            // With no levels, or none that are structural when that filter is on,
                            // the rule is skipped before the nodal elements are prepared.
                            if (levels.Count == 0) continue;
                            // A small margin of 0.0001 in Revit units, converted to Dynamo units,
                            // is added to the tolerance, so points within that margin still snap
                            // when the tolerance is zero.
                            double projection = 0.0001.FromRevit();
                            PrepareNodalElements(analyticalElements);
                            foreach (NodalElement nodalElement in NodalElements)
                            {
                                double project = 0;
                                switch (nodalElement)
                                {
                                    case NodalCurve curve:
                                        {
                                            var startPoint = curve.Curve.StartPoint;
                                            // The nearest level is found by comparing in Revit
                                            // units, converting the point's Z with ToRevit, and
                                            // the winning elevation is then converted back with
                                            // FromRevit. OrderBy is stable, so on a tie the first
                                            // level returned by the collector wins.
                                            project = (levels
                                                .OrderBy(level => Math.Abs((level as Level).ProjectElevation - startPoint.Z.ToRevit()))
                                                .First() as Level)
                                                .ProjectElevation.FromRevit();
                                            // For example, with tolerance 0.01, a start at Z 2.995
                                            // whose nearest level is at 3.0 differs by 0.005 and
                                            // moves to Z 3.0.
                                            if (Math.Abs(project - startPoint.Z) <= (rule.Tolerance + projection))
                                            {
                                                curve.MoveNode(
                                                    curve.StartNode,
                                                    Point.ByCoordinates(
                                                        startPoint.X,
                                                        startPoint.Y,
                                                        project));
                                            }

                                            // The end point is read after the start node has been
                                            // handled.
                                            var endPoint = curve.Curve.EndPoint;
                                            project = (levels
                                                .OrderBy(level => Math.Abs((level as Level).ProjectElevation - endPoint.Z.ToRevit()))
                                                .First() as Level)
                                                .ProjectElevation.FromRevit();
                                            if (Math.Abs(project - endPoint.Z) <= (rule.Tolerance + projection))
                                            {
                                                curve.MoveNode(
                                                    curve.EndNode,
                                                    Point.ByCoordinates(
                                                        endPoint.X,
                                                        endPoint.Y,
                                                        project));
                                            }

                                            break;
                                        }
                                    case NodalSurface surface:
                                        {
                                            // Each boundary node picks its own nearest level, so
                                            // the nodes of one panel may snap to different levels.
                                            foreach (Node node in surface.BoundaryNodes)
                                            {
                                                project = (levels
                                                    .OrderBy(level => Math.Abs((level as Level).ProjectElevation - node.Point.Z.ToRevit()))
                                                    .First() as Level)
                                                    .ProjectElevation.FromRevit();
                                                if (Math.Abs(node.Point.Z - project) <= (rule.Tolerance + projection))
                                                {
                                                    surface.MoveNode(
                                                        node,
                                                        Point.ByCoordinates(
                                                            node.Point.X,
                                                            node.Point.Y,
                                                            project));
                                                }
                                            }

                                            break;
                                        }
                                }
                            }

                            // Rebuilds element geometry from the moved nodes before the next rule
                            // runs.
                            UpdateGeometries();
                            continue;
                        }
                    case AdjustmentRuleType.SnapToGrid:
                        {
                            // The rule's grid is matched only by name, so grids in the document
                            // with the same name are found even if they are different elements.
                            if (rule.Grid == null) continue;
                            FilteredElementCollector collector = new FilteredElementCollector(Document);
                            ICollection<Element> grids = collector.OfClass(typeof(Grid)).ToElements();
                            List<Curve> extractedGrids = new List<Curve>();
                            List<Point> crossingPoints = new List<Point>();

                            foreach (Grid grid in grids.Cast<Grid>())
                            {
                                // The comparison is exact and case-sensitive, and every grid with
                                // a matching name is collected.
                                if (string.Equals(grid.Name, rule.Grid.Name, StringComparison.InvariantCulture))
                                {
                                    extractedGrids.Add(grid.Curve.ToProtoType());
                                }
                            }

                            // Each selected grid curve is intersected with every grid in the
                            // document, so the crossing points are the places where the named
                            // grids meet the others.
                            foreach (Curve extractedGrid in extractedGrids)
                            {
                                foreach (Curve grid in grids.Cast<Grid>().Select(g => g.Curve.ToProtoType()))
                                {
                                    // The == test skips a curve compared with itself. The curves
                                    // in this inner loop are converted again on each pass.
                                    if (extractedGrid == grid) continue;
                                    Geometry[] crossed = extractedGrid.Intersect(grid);
                                    // Grids that do not cross give an empty result and add
                                    // nothing.
                                    if (crossed.Length <= 0) continue;
                                    foreach (Geometry crossPoint in crossed)
                                    {
                                        // Only point results are kept, and a point almost equal to
                                        // one already collected is dropped, so each crossing is
                                        // listed once.
                                        if (crossPoint is Point p && !crossingPoints.Any(x => x.IsAlmostEqualTo(p)))
                                        {
                                            crossingPoints.Add(p);
                                        }
                                    }
                                }
                            }

                            PrepareNodalElements(analyticalElements);
                            // Only the named grid curves are passed as snapping lines, together
                            // with every crossing point found on them.
                            ResolveGridsAdjustment(crossingPoints, extractedGrids, rule.Tolerance);
                            continue;
                        }
                    case AdjustmentRuleType.SnapToClosestGrid:
                        {
                            FilteredElementCollector collector = new FilteredElementCollector(Document);
                            ICollection<Element> grids = collector.OfClass(typeof(Grid)).ToElements();
                            // With no grids in the document, the rule is skipped before any nodal
                            // elements are prepared.
                            if (grids.Count == 0) continue;
                            List<Curve> extractedGrids = new List<Curve>();
                            List<Point> crossingPoints = new List<Point>();

                            foreach (Grid grid in grids.Cast<Grid>())
                            {
                                extractedGrids.Add(grid.Curve.ToProtoType());
                            }

                            // Distinct removes any curves it treats as equal before the pairwise
                            // intersection.
                            extractedGrids = extractedGrids.Distinct().ToList();
                            if (extractedGrids.Count == 0) continue;
                            foreach (Curve extractedGrid in extractedGrids)
                            {
                                // Every ordered pair is intersected, so each crossing is computed
                                // twice, once from each side. The almost-equal check keeps only
                                // one copy.
                                foreach (Curve grid in extractedGrids)
                                {
                                    if (extractedGrid == grid) continue;
                                    Geometry[] crossed = extractedGrid.Intersect(grid);
                                    if (crossed.Length <= 0) continue;
                                    foreach (Geometry crossPoint in crossed)
                                    {
                                        if (crossPoint is Point p && !crossingPoints.Any(x => x.IsAlmostEqualTo(p)))
                                        {
                                            crossingPoints.Add(p);
                                        }
                                    }
                                }
                            }

                            PrepareNodalElements(analyticalElements);
                            // All grid curves are passed here, so nodes may snap to any grid line
                            // or crossing within tolerance.
                            ResolveGridsAdjustment(crossingPoints, extractedGrids, rule.Tolerance);
                            continue;
                        }
                    case AdjustmentRuleType.ElementToElement:
                        {
                            // Unlike the other rules, this one passes the rule's priority set,
                            // which feeds into the node weights.
                            PrepareNodalElements(analyticalElements, rule.PrioritySet);
                            ResolveSpecialCases(rule.Tolerance);
                            // Nodes are sorted by ascending weight before the node-to-node step,
                            // which is the only one of the following steps that always runs.
                            Nodes = Nodes.OrderBy(n => n.Weight).ToList();
                            ResolveNodeToNodeRelations(rule.Tolerance, verticalityPreservation, horizontalityPreservation);
                            // Middle connections are resolved only if an earlier enable rule set
                            // the flag, and the preservation flags passed along also come from
                            // earlier rules.
                            if (middleNodesConnectionToCurves)
                            {
                                ResolveNodeToCurveRelations(rule.Tolerance, verticalityPreservation, horizontalityPreservation);
                            }

                            if (middleNodesConnectionToSurface)
                            {
                                ResolveNodeToSurfaceRelations(rule.Tolerance, verticalityPreservation, horizontalityPreservation);
                            }

                            // Free nodes are handled last, after every kind of connection has been
                            // resolved.
                            ResolveFreeNodes();
                            break;
                        }
                }
            }

            // The output is built from NodalElements as left by the last rule that prepared them.
            List<AnalyticalElement> newAnalyticalElements = new List<AnalyticalElement>();
            foreach (NodalElement nodalElement in NodalElements)
            {
                if (nodalElement is NodalCurve element)
                {
                    try
                    {
                        // In preview mode the model is not changed and elements whose geometry
                        // converts without error are not added to the returned list. Only their
                        // target geometry is reported.
                        if (!preview)
                        {
                            AnalyticalMember member = (AnalyticalMember)element.Element;
                            member.SetCurve(element.Curve);
                            newAnalyticalElements.Add(member);
                        }

                        // The target curve is reported in preview and apply modes alike.
                        targetGeometry.Add(element.Curve);
                    }
                    catch (Exception)
                    {
                        // If writing the curve back fails, the member is returned unchanged and
                        // its current curve is reported instead, so one failure does not stop the
                        // other elements.
                        AnalyticalMember member = (AnalyticalMember)element.Element;
                        newAnalyticalElements.Add(member);
                        targetGeometry.Add(member.Curve);
                    }

                    continue;
                }

                if (nodalElement is NodalSurface surface)
                {
                    try
                    {
                        if (!preview)
                        {
                            AnalyticalPanel panel = (AnalyticalPanel)surface.Element;
                            panel.SetSurface(surface.Surface);
                            newAnalyticalElements.Add(panel);
                        }

                        // Panels are previewed as their perimeter curves rather than as a surface.
                        targetGeometry.Add(surface.Surface.PerimeterCurves());
                    }
                    catch
                    {
                        // As with curves, a failed write-back returns the panel unchanged along
                        // with its existing outline.
                        AnalyticalPanel panel = (AnalyticalPanel)surface.Element;
                        newAnalyticalElements.Add(panel);
                        targetGeometry.Add(panel.Surface.PerimeterCurves());
                    }
                }
            }

            // The shared static state is reset so that the next call starts with no nodes or
            // elements.
            Nodes.Clear();
            NodalElements.Clear();
            RevitShared.ClearCache();
            return new Dictionary<string, object>
            {
                { "AnalyticalElements", newAnalyticalElements },
                { "TargetGeometry", targetGeometry },
            };
        }

        /// <summary>
        /// Nulls the adjustment rule
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static object Null()
        {
            // When this value is passed as the rule set, Adjust takes its early return and leaves
            // the elements untouched.
            return null;
        }

        /// <summary>
        /// Upgrades nodal element information concerning the
        /// Node in the List of Nodes and adds the Node if it 
        /// doesn't exist already
        /// </summary>
        /// <param name="point">Point to countercheck</param>
        /// <param name="element">Element to upgrade information about joints</param>
        /// <param name="weight">The weight of the element</param>
        /// <returns>Node with upgraded information</returns>
        private static Node AddNode(Point point, NodalElement element, double weight)
        {
            // Coincidence uses IsAlmostEqualTo, so nearby points within its tolerance share one
            // node, and the first match in list order is used.
            Node node = Nodes.Where(n => n.Point.IsAlmostEqualTo(point)).FirstOrDefault();
            if (node == null)
            {
                Nodes.Add(new Node(point, weight)
                {
                    JoiningElements = new List<NodalElement> { element },
                });

                // The node just added is the last item, so it is returned directly without a
                // second search.
                return Nodes.Last();
            }

            // A shared node keeps the highest weight of the elements that meet there. For example,
            // an existing weight of 2 becomes 5 when a weight-5 element is added, but stays 2 for
            // a weight-1 element.
            if (node.Weight <= weight)
            {
                node.Weight = weight;
            }

            // The element is appended without a duplicate check, so adding the same element twice
            // at one point lists it twice.
            node.JoiningElements.Add(element);
            return node;
        }

        /// <summary>
        /// Upgrades Nodal information of the element containing
        /// the SubD node with the Joint Node
        /// </summary>
        /// <param name="joiningNode">SubD Node</param>
        /// <param name="toNode">The Joint</param>
        private static void JoinNodes(ref Node joiningNode, Node toNode)
        {
            // Nodes that share any joining element are never merged, which keeps two nodes of the
            // same element, such as both ends of a very short curve, apart.
            var intersect = joiningNode.JoiningElements.Intersect(toNode.JoiningElements);
            if (intersect != null && intersect.Count() > 0)
            {
                return;
            }

            // The merged list is made distinct because joiningNode's elements may already be
            // listed on toNode.
            toNode.JoiningElements.AddRange(joiningNode.JoiningElements);
            toNode.JoiningElements = toNode.JoiningElements.Distinct().ToList();

            // Replacing the node references in nodal elements that were touching the joining node
            foreach (NodalElement element in NodalElements)
            {
                // Every nodal element is told about the swap, so none of them keeps a reference to
                // the node being removed.
                element.UpdateNode(joiningNode, toNode);
            }

            // Resetting the Node status to null to
            // enable a later elimination of the Node.
            for (int i = 0; i < Nodes.Count; i++)
            {
                // Only the first matching slot is cleared. Setting it to null instead of removing
                // it keeps the indices stable for the caller's loops.
                if (Nodes[i] == joiningNode)
                {
                    Nodes[i] = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Joins nodes that actually overlap with each other
        /// </summary>
        private static void JoinNodes()
        {
            // Every pair of live nodes is checked in both orders, so the cost grows with the
            // square of the node count.
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i] != null)
                {
                    for (int j = 0; j < Nodes.Count; j++)
                    {
                        // Selectively operate on nodes that are not null
                        // as a null node indicates that it has been 
                        // previously joined to another node which we
                        // no longer need to check.
                        if (i != j && Nodes[i] != null && Nodes[j] != null)
                        {
                            if (Nodes[i].Point.IsAlmostEqualTo(Nodes[j].Point))
                            {
                                // The heavier node survives, and on equal weights Nodes[i] is
                                // kept. For example, a weight-3 node and a weight-1 node at the
                                // same point leave the weight-3 node carrying both sets of
                                // elements.
                                Node node =
                                    Nodes[i].Weight >= Nodes[j].Weight
                                        ? Nodes[i]
                                        : Nodes[j];
                                Node joiningNode =
                                    Nodes[i].Weight >= Nodes[j].Weight
                                        ? Nodes[j]
                                        : Nodes[i];

                                // If the two nodes share an element, this call returns without
                                // change, and the same pair is simply tried again later with the
                                // indices swapped.
                                JoinNodes(ref joiningNode, node);
                            }
                        }
                    }
                }
            }

            // Remove nodes that are null.
            Nodes.RemoveAll(n => n == null);
        }

        /// <summary>
        /// Disjoins nodes creating a new node for each nodal element
        /// </summary>
        private static void DisjoinNodes()
        {
            // Existing nodes are discarded and a new list is built. Coincident points of different
            // elements become separate nodes here, which JoinNodes can merge later.
            Nodes = new List<Node>();
            foreach (var element in NodalElements)
            {
                if (element is NodalCurve curve)
                {
                    // Each curve gets its own start and end node carrying the curve's weight, and
                    // these nodes replace the curve's previous node references.
                    Node startNode = new Node(curve.Curve.StartPoint, curve.Weight)
                    {
                        JoiningElements = new List<NodalElement> { curve },
                    };

                    curve.StartNode = startNode;
                    Nodes.Add(startNode);

                    Node endNode = new Node(curve.Curve.EndPoint, curve.Weight)
                    {
                        JoiningElements = new List<NodalElement> { curve },
                    };

                    curve.EndNode = endNode;
                    Nodes.Add(endNode);
                    continue;
                }

                if (element is NodalSurface surface)
                {
                    surface.BoundaryNodes = new List<Node>();
                    // A panel gets one node at the start of each perimeter curve, which for a
                    // closed outline covers each corner once.
                    foreach (var point in surface.Surface.PerimeterCurves().Select(v => v.StartPoint))
                    {
                        Node node = new Node(point, surface.Weight)
                        {
                            JoiningElements = new List<NodalElement> { surface },
                        };

                        surface.BoundaryNodes.Add(node);
                        // Boundary nodes are added to both the panel and the shared list, so later
                        // moves through either one reach the same Node object.
                        Nodes.Add(node);
                    }
                }
            }
        }
    }
}
