/*
 * Models analytical members and panels as elements that meet at shared nodes, so that node
 * positions can be adjusted and the geometry rebuilt to match. Each NodalCurve holds a start and
 * an end Node, and each NodalSurface holds a list of boundary Nodes; both get their nodes from
 * AddNode while they are constructed. Merges, weight changes and moves go through NodalElement's
 * public methods, which hand off to overrides in the two subclasses. Node.UpdateElements then
 * rebuilds line or perimeter geometry from the current node points and refreshes the node's
 * tolerance, movability and nearby physical elements.
 */
using System;
using System.ComponentModel;

using System.Collections.Generic;
using System.Linq;

using DynamoServices;

using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;

using Autodesk.Revit.DB.Structure;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    public static partial class AnalyticalAdjustment
    {
        internal partial class Node
        {
            /// <summary>
            /// Elements that share this node; its count drives both IsFreeNode and
            /// AllowedConnections.
            /// </summary>
            public List<NodalElement> JoiningElements { get; set; } = new List<NodalElement>();
            /// <summary>
            /// Starts true, and UpdateNodeDataForAdjustment can only switch it to false; nothing in
            /// this file sets it back to true.
            /// </summary>
            public bool AllowedToBeMoved { get; set; } = true;
            /// <summary>
            /// True with zero or one joining element, meaning the node is not shared between
            /// elements.
            /// </summary>
            public bool IsFreeNode => JoiningElements.Count <= 1;
            public double NodeTolerance { get; set; }
            public List<Autodesk.Revit.DB.ElementId> PhysicalJoinedElements { get; set; } = new List<Autodesk.Revit.DB.ElementId>();
            public int AllowedConnections => JoiningElements.Count;

            /// <summary>
            /// OriginalPoint is a separate point built from the coordinates, so the starting
            /// position stays available after MoveNode assigns a new Point.
            /// </summary>
            public Node(Point point, double weight)
            {
                Point = point;
                OriginalPoint = Point.ByCoordinates(point.X, point.Y, point.Z);
                Weight = weight;
            }

            /// <summary>
            /// Skips the square root, so callers must compare the result against a squared limit;
            /// for example, (0,0,0) to (1,2,2) gives 1 + 4 + 4 = 9, not 3.
            /// </summary>
            public double DistanceSquared(Node otherNode)
            { 
                return Math.Pow(otherNode.Point.X - Point.X, 2) + Math.Pow(otherNode.Point.Y - Point.Y, 2) + Math.Pow(otherNode.Point.Z - Point.Z, 2);
            }

            /// <summary>
            /// With exclusive false, one vertical element is enough; with exclusive true, every
            /// element must be vertical. All returns true on an empty list, so a node with no
            /// elements passes the exclusive check.
            /// </summary>
            public bool HandlesVerticalElements(bool exclusive = false)
            {
                if (!exclusive)
                {
                    return JoiningElements.Any(n => IsElementVertical(n));
                }
                // all elements shall be vertical
                return JoiningElements.All(n => IsElementVertical(n));
            }

            /// <summary>
            /// Same any/all rule as HandlesVerticalElements, including true for an empty list when
            /// exclusive.
            /// </summary>
            public bool HandlesHorizontalElements(bool exclusive = false)
            {
                if (!exclusive)
                {
                    return JoiningElements.Any(n => IsElementHorizontal(n));
                }
                // all elements shall be horizontal
                return JoiningElements.All(n => IsElementHorizontal(n));
            }

            /// <summary>
            /// Rebuilds each joined element's geometry from its nodes' current points. With
            /// outdatedOnly set, elements already flagged Updated are skipped. If a geometry call
            /// throws, the old geometry and the old Updated flag are kept.
            /// </summary>
            public void UpdateElements(bool outdatedOnly = false)
            {
                for (int i = 0; i < JoiningElements.Count; i++)
                {
                    if (!outdatedOnly || !JoiningElements[i].Updated)
                    {

                        if (JoiningElements[i] is NodalCurve curve)
                        {
                            Curve newCurve = null;
                            try
                            {
                                // Always produces a straight line between the two node points,
                                // whatever shape the member's curve had before.
                                newCurve = Line.ByStartPointEndPoint(curve.StartNode.Point, curve.EndNode.Point);
                            }
                            catch 
                            {
                                newCurve = null;
                            }
                            
                            if (newCurve != null)
                            {
                                curve.Curve = newCurve;
                                JoiningElements[i].Updated = true;
                            }
                        }
                        else if (JoiningElements[i] is NodalSurface surface)
                        {
                            Surface newSurface = null;
                            try
                            {
                                // Repeated points are dropped before the perimeter is built, in
                                // boundary order.
                                newSurface = Surface.ByPerimeterPoints(surface.BoundaryNodes.Select(n => n.Point).Distinct().ToList());
                            }
                            catch { newSurface = null; }
                            
                            if (newSurface != null)
                            {
                                surface.Surface = newSurface;
                                JoiningElements[i].Updated = true;
                            }
                        }
                    }
                }

                // Runs whether or not any rebuild succeeded, so node data always reflects the
                // current JoiningElements.
                UpdateNodeDataForAdjustment();
            }

            /// <summary>
            /// Tolerance starts at zero and becomes the largest SurroundingTolerance among the
            /// joining elements; for example, 0.01 and 0.05 give 0.05. PhysicalJoinedElements is
            /// cleared and refilled with no deduplication, so an id near two elements appears
            /// twice.
            /// </summary>
            private void UpdateNodeDataForAdjustment()
            {
                NodeTolerance = 0;
                PhysicalJoinedElements.Clear();
                foreach (var nodalElem  in JoiningElements)
                {
                    NodeTolerance = Math.Max(NodeTolerance, nodalElem.Element.SurroundingTolerance);
                    // Once one element has made the node immovable, the remaining elements are not
                    // queried.
                    if(AllowedToBeMoved)
                    {
                        AllowedToBeMoved = IsAllowedToBeMoved(nodalElem);
                    }
                    PhysicalJoinedElements.AddRange(nodalElem.Element.NearbyPhysicalElements);
                }
            }

            /// <summary>
            /// A node is immovable only when the element's analytical-to-physical association
            /// points to an existing element in the structural columns category. A missing manager,
            /// no association, or an associated id that resolves to nothing all leave it movable.
            /// </summary>
            private static bool IsAllowedToBeMoved(NodalElement nodalElem)
            {
                var manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
                if (manager != null && manager.HasAssociation(nodalElem.Element.InternalElement.Id))
                {
                    var element = RevitShared.Document.GetElement(manager.GetAssociatedElementId(nodalElem.Element.InternalElement.Id));

                    if(element == null)
                    {
                        return true;
                    }

                    var builtInCategory = element.Category.BuiltInCategory;
                    if (builtInCategory == Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Base for nodal elements: each public method calls a protected virtual hook, and the base
        /// hooks do nothing. A plain NodalElement therefore ignores merges, moves and updates.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal class NodalElement
        {
            public AnalyticalElements.AnalyticalElement Element { get; set; }

            public double Weight { get; set; }
            public bool IsPlanar { get; set; }
            public bool Updated { get; set; }

            /// <summary>
            /// For a curve, this builds a new two-item list on every call, so editing that list
            /// does not change the curve. For a surface, it returns the live BoundaryNodes list.
            /// For any other type, it returns null.
            /// </summary>
            public List<Node> Nodes
            {
                get
                {
                    if (this is NodalCurve)
                    {
                        var curve = (NodalCurve) this;
                        return new List<Node> { curve.StartNode, curve.EndNode };
                    }
                    if (this is NodalSurface)
                    {
                        return ((NodalSurface)this).BoundaryNodes;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            public NodalElement(AnalyticalElements.AnalyticalElement element, double weight)
            {
                Element = element;
                Weight = weight;
            }

            /// <summary>
            /// Swaps which Node object the element refers to, which is how nodes are merged; no
            /// point is moved here.
            /// </summary>
            public void UpdateNode(Node oldNode, Node newNode)
            {
                OnUpdateNode(oldNode, newNode);
            }
            protected virtual void OnUpdateNode(Node oldNode, Node newNode)
            {
            }

            /// <summary>
            /// The weight is pushed onto this element's nodes as well, so a node shared by several
            /// elements ends up with the weight of whichever element was updated last.
            /// </summary>
            public void UpdateWeight(double weight)
            {
                Weight = weight;
                OnUpdateWeight(weight);
            }
            protected virtual void OnUpdateWeight(double weight)
            { 
            }

            public void MoveNode(Node node, Point newPosition)
            {
                OnMoveNode(node, newPosition);
            }
            protected virtual void OnMoveNode(Node node, Point newPosition)
            {
            }

            public void UpdateElement()
            {
                OnUpdateElement();
            }
            protected virtual void OnUpdateElement()
            { 
            }
        }
        [IsVisibleInDynamoLibrary(false)]
        internal class NodalCurve : NodalElement
        {
            public Curve Curve { get; set; }
            public Node StartNode { get; set; }
            public Node EndNode { get; set; }


            /// <summary>
            /// Element and Weight are assigned again after the base constructor has set them. One
            /// node is created at each end point of the member's curve.
            /// </summary>
            public NodalCurve(AnalyticalElements.AnalyticalMember element, double weight) : base(element, weight)
            {
                Element = element;
                Weight = weight;
                Curve = element.Curve;
                StartNode = AddNode(Curve.StartPoint, this, weight);
                EndNode = AddNode(Curve.EndPoint, this, weight);
                IsPlanar = false;
            }

            /// <summary>
            /// The swap is refused when it would make both ends the same node, or when the end
            /// being replaced is not allowed to move. For example, with start A and end B,
            /// UpdateNode(A, B) leaves the curve unchanged.
            /// </summary>
            protected override void OnUpdateNode(Node oldNode, Node newNode)
            {
                if (StartNode == oldNode && newNode != EndNode && StartNode.AllowedToBeMoved)
                {
                    StartNode = newNode;
                }

                if (EndNode == oldNode && newNode != StartNode && EndNode.AllowedToBeMoved)
                {
                    EndNode = newNode;
                }
            }

            protected override void OnUpdateWeight(double weight)
            {
                StartNode.Weight = weight;
                EndNode.Weight = weight;
            }

            /// <summary>
            /// Node is a reference type, so every other element holding this same Node sees the new
            /// position too. AllowedToBeMoved is not checked here.
            /// </summary>
            protected override void OnMoveNode(Node node, Point newPosition)
            {
                if (StartNode == node)
                {
                    StartNode.Point = newPosition;
                }

                if (EndNode == node)
                {
                    EndNode.Point = newPosition;
                }
            }

            /// <summary>
            /// Rebuilds every element joined at either end, not just this curve.
            /// </summary>
            protected override void OnUpdateElement()
            {
                StartNode.UpdateElements();
                EndNode.UpdateElements();
            }
        }
        [IsVisibleInDynamoLibrary(false)]
        internal class NodalSurface : NodalElement
        {
            public Surface Surface { get; set; }
            public List<Node> BoundaryNodes { get; set; } = new List<Node>();
            public bool Contains(Node node) => BoundaryNodes.Contains(node);
            /// <summary>
            /// Creates one boundary node per surface vertex, in vertex order.
            /// </summary>
            public NodalSurface(AnalyticalElements.AnalyticalPanel element, double weight) : base(element, weight)
            {
                Element = element;
                Surface = element.Surface;
                Weight = weight;

                foreach (var point in Surface.Vertices.Select(v => v.PointGeometry))
                {
                    var newNode = AddNode(point, this, weight);
                    BoundaryNodes.Add(newNode);
                }
                IsPlanar = true;
            }
            /// <summary>
            /// Distinct keeps the first occurrence of each node, so merging onto a node already on
            /// the boundary removes the duplicate. For example, A,B,C,D with B replaced by C
            /// becomes A,C,D and is accepted, while triangle A,B,C becomes A,C and is rejected,
            /// leaving the boundary unchanged. Unlike the curve override, this one does not check
            /// AllowedToBeMoved.
            /// </summary>
            protected override void OnUpdateNode(Node oldNode, Node newNode)
            {
                var newBoundary = new List<Node>();
                for (int i = 0; i < BoundaryNodes.Count; i++)
                {
                    if (BoundaryNodes[i] == oldNode)
                        newBoundary.Add(newNode);
                    else
                        newBoundary.Add(BoundaryNodes[i]);
                }

                newBoundary = newBoundary.Distinct().ToList();
                if (newBoundary.Count >= 3)
                {
                    BoundaryNodes = newBoundary;
                }
                
            }
            protected override void OnUpdateWeight(double weight)
            {
                foreach (var node in BoundaryNodes)
                {
                    node.Weight = weight;
                }
            }

            /// <summary>
            /// Sets the point on the shared Node object, so other elements joined at this node move
            /// with it.
            /// </summary>
            protected override void OnMoveNode(Node node, Point newPosition)
            {
                for (int i = 0; i < BoundaryNodes.Count; i++)
                {
                    if (BoundaryNodes[i] == node)
                    {
                        BoundaryNodes[i].Point = newPosition;
                    }
                }
            }

            /// <summary>
            /// Each boundary node rebuilds all of its joined elements, so an element sharing
            /// several nodes with this panel is rebuilt once per shared node.
            /// </summary>
            protected override void OnUpdateElement()
            {
                foreach (var node in BoundaryNodes)
                {
                    node.UpdateElements();
                }
            }
        }
    }
}
