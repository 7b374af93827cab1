// Stand-in for the Revit API (Autodesk.Revit.DB, .Structure): the analytical nodes (reference points with their hubs and
// connectors) that the document keeps for the analytical members, panels and openings, the hosts of nodes, boundary conditions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An analytical node: a point at a member's end or a panel's or opening's corner, shared by the elements whose ends and
    /// corners coincide. Parameters: EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL (1 when the node joins more than one analytical element
    /// or is hosted by one, else 0), ANALYTICAL_REFERENCE_LEVEL_PARAM (the level the node lies on or the nearest below it, else
    /// the lowest) and ANALYTICAL_OFFSET_PARAM (the node's height above that level, feet); all read-only.
    /// </summary>
    public class ReferencePoint : Element
    {
        internal ReferencePoint(XYZ position) { Position = position; }

        /// <summary>
        /// Read-only here. Revit's ReferencePoint.Position can also be set.
        /// </summary>
        public XYZ Position { get; }

        internal Hub Hub { get; set; }

        public ElementId GetHubId() => Hub?.Id ?? ElementId.InvalidElementId;

        /// <summary>The analytical element the node lies on without being one of its ends or corners: on a member's curve or a
        /// panel's edge (PointOnEdge) or on a panel's face (PointOnFace); null when there is none.</summary>
        public PointElementReference GetPointElementReference()
        {
            bool onEdge = false;
            var host = Document?.AnalyticalNodes.HostOf(this, out onEdge);
            if (host == null) return null;
            return onEdge ? new PointOnEdge(new Reference(host.Id)) : (PointElementReference)new PointOnFace(new Reference(host.Id));
        }

        private Level ReferenceLevel =>
            Document?.Levels.Where(l => l.ProjectElevation <= Position.Z + Tolerances.Vertex).OrderByDescending(l => l.ProjectElevation).FirstOrDefault()
            ?? Document?.Levels.OrderBy(l => l.ProjectElevation).FirstOrDefault();

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_AnalyticalNodes;

        internal override IEnumerable<XYZ> BoundingPoints() => new[] { Position };

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForInteger(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL,
                () => (Hub?.Joined.Count ?? 0) > 1 || GetPointElementReference() != null ? 1 : 0);
            yield return ParameterBinding.ForElementId(BuiltInParameter.ANALYTICAL_REFERENCE_LEVEL_PARAM, () => ReferenceLevel?.Id ?? ElementId.InvalidElementId);
            yield return ParameterBinding.ForDouble(BuiltInParameter.ANALYTICAL_OFFSET_PARAM, () => Position.Z - (ReferenceLevel?.ProjectElevation ?? 0));
        }
    }

    /// <summary>The hub of an analytical node: its connectors refer to those of the analytical elements that meet at the node.</summary>
    public class Hub : Element
    {
        private readonly ReferencePoint point;

        internal Hub(ReferencePoint point) { this.point = point; }

        internal List<AnalyticalElement> Joined { get; } = new List<AnalyticalElement>();

        internal ConnectorManager ConnectorManager { get; set; } = new ConnectorManager();

        public ConnectorManager GetHubConnectorManager() => ConnectorManager;

        public ElementId GetPointId() => point.Id;
    }

    public class ConnectorManager
    {
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    /// <summary>A connector of an element (its Owner); AllRefs holds the connectors it is joined to.</summary>
    public class Connector
    {
        /// <summary>
        /// Revit's Connector also carries Origin, Domain and ConnectTo. This stub keeps only Owner
        /// and AllRefs.
        /// </summary>
        internal Connector(Element owner) { Owner = owner; }

        public Element Owner { get; }

        public ConnectorSet AllRefs { get; } = new ConnectorSet();
    }

    /// <summary>
    /// Unlike Revit's ConnectorSet, this one has no Size, IsEmpty, Insert, Erase or
    /// ReverseIterator; it offers only enumeration and ForwardIterator.
    /// </summary>
    public class ConnectorSet : IEnumerable
    {
        internal List<Connector> Items { get; } = new List<Connector>();

        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(Items);

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>
    /// Revit's ConnectorSetIterator is an IEnumerator with Reset. This stub has no Reset, so a
    /// fresh iterator is needed for each pass.
    /// </summary>
    public class ConnectorSetIterator
    {
        private readonly List<Connector> items;
        private int index = -1;

        internal ConnectorSetIterator(List<Connector> items) { this.items = items; }

        public bool MoveNext() => ++index < items.Count;

        public object Current => index >= 0 && index < items.Count ? items[index] : null;
    }

    /// <summary>A reference to (a part of) an element.</summary>
    public class Reference
    {
        internal Reference(ElementId elementId) { ElementId = elementId; }

        public ElementId ElementId { get; }
    }

    /// <summary>Where a reference point is placed on another element.</summary>
    public abstract class PointElementReference { }

    public class PointOnEdge : PointElementReference
    {
        private readonly Reference reference;

        internal PointOnEdge(Reference reference) { this.reference = reference; }

        public Reference GetEdgeReference() => reference;
    }

    public class PointOnFace : PointElementReference
    {
        private readonly Reference reference;

        internal PointOnFace(Reference reference) { this.reference = reference; }

        public Reference GetFaceReference() => reference;
    }

    /// <summary>
    /// The document's analytical nodes (not a Revit type): updated whenever an analytical element is added, changed or deleted.
    /// Ends and corners closer than the vertex tolerance share a node; a node no end or corner uses any more is deleted.
    /// </summary>
    internal sealed class AnalyticalNodes
    {
        private readonly Document document;
        private readonly List<ReferencePoint> nodes = new List<ReferencePoint>();

        internal AnalyticalNodes(Document document) { this.document = document; }

        private IEnumerable<AnalyticalElement> Elements => document.Elements.OfType<AnalyticalElement>();

        private static IEnumerable<XYZ> Corners(AnalyticalElement element) => element is AnalyticalMember member
            ? new[] { member.GetCurve().GetEndPoint(0), member.GetCurve().GetEndPoint(1) }
            : element.Curves.Select(c => c.GetEndPoint(0));

        internal void Update()
        {
            var joined = new Dictionary<ReferencePoint, List<AnalyticalElement>>();
            foreach (var element in Elements)
            {
                foreach (var corner in Corners(element))
                {
                    var node = nodes.FirstOrDefault(n => n.Position.IsAlmostEqualTo(corner, Tolerances.Vertex));
                    if (node == null)
                    {
                        node = document.AddSystemElement(new ReferencePoint(corner));
                        node.Hub = document.AddSystemElement(new Hub(node));
                        nodes.Add(node);
                    }
                    if (!joined.TryGetValue(node, out var list)) joined.Add(node, list = new List<AnalyticalElement>());
                    if (!list.Contains(element)) list.Add(element);
                }
            }

            var unused = nodes.Where(n => !joined.ContainsKey(n)).ToList();
            nodes.RemoveAll(unused.Contains);
            if (unused.Count > 0) document.Delete(unused.SelectMany(n => new[] { n.Id, n.Hub.Id }).ToList());

            foreach (var element in Elements) element.ConnectorManager = new ConnectorManager();
            foreach (var node in nodes)
            {
                node.Hub.ConnectorManager = new ConnectorManager();
                node.Hub.Joined.Clear();
                foreach (var element in joined[node].OrderBy(e => e.Id.Value))
                {
                    var own = new Connector(element);
                    var hub = new Connector(node.Hub);
                    own.AllRefs.Items.Add(hub);
                    hub.AllRefs.Items.Add(own);
                    element.ConnectorManager.Connectors.Items.Add(own);
                    node.Hub.ConnectorManager.Connectors.Items.Add(hub);
                    node.Hub.Joined.Add(element);
                }
            }
        }

        /// <summary>The first analytical member or panel (by id) that the node lies on and does not belong to (an opening's
        /// corners lie on its panel's face).</summary>
        internal AnalyticalElement HostOf(ReferencePoint node, out bool onEdge)
        {
            onEdge = false;
            var own = new HashSet<ElementId>(node.Hub?.Joined.Select(e => e.Id) ?? Enumerable.Empty<ElementId>());
            var p = node.Position;
            foreach (var element in Elements.Where(e => !own.Contains(e.Id)))
            {
                if (element is AnalyticalMember member && member.GetCurve().Distance(p) <= Tolerances.Vertex)
                {
                    onEdge = true;
                    return element;
                }
                if (!(element is AnalyticalPanel panel)) continue;
                var plane = panel.GetPlane(out var contour);
                if (Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > Tolerances.Vertex) continue;
                var local = GeometryMath.ToPlane(new[] { p }, plane)[0];
                int where = GeometryMath.Classify(local, contour);
                bool inOpening = panel.GetAnalyticalOpeningsIds().Select(id => document.GetElement(id) as AnalyticalOpening)
                    .Any(o => o != null && GeometryMath.Classify(local, GeometryMath.ToPlane(GeometryMath.Polygon(o.Curves), plane)) > 0);
                if (where < 0 || inOpening) continue;
                onEdge = where == 0;
                return element;
            }
            return null;
        }

        /// <summary>The nodes the element hosts.</summary>
        internal IEnumerable<ElementId> HostedOn(Element element) =>
            nodes.Where(n => HostOf(n, out _) == element).Select(n => n.Id);
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>A boundary condition that a caller places at a point of an analytical element (its host).</summary>
    public class BoundaryConditions : Element
    {
        private readonly XYZ point;

        /// <summary>
        /// Public here for callers to build directly. Revit has no public constructor and creates
        /// boundary conditions through Document.Create.
        /// </summary>
        public BoundaryConditions(ElementId hostElementId, XYZ point)
        {
            HostElementId = hostElementId;
            this.point = point;
        }

        public ElementId HostElementId { get; }

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_BoundaryConditions;

        internal override IEnumerable<XYZ> BoundingPoints() => new[] { point };
    }
}
