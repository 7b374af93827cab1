// Stand-in for the Revit API (Autodesk.Revit.DB.Structure): the structural analytical model and its associations with physical elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    public enum AnalyticalStructuralRole
    {
        StructuralRoleUnset = 0,
        StructuralRoleBeam,
        StructuralRoleColumn,
        StructuralRoleFloor,
        StructuralRoleWall,
        StructuralRoleFoundation,
    }

    /// <summary>
    /// An analytical member, panel or opening. Its levels are computed from its geometry: the levels whose elevations are
    /// closest to its lowest and highest points. Parameters: STRUCTURAL_ANALYTICAL_BOTTOM_LEVEL_PARAM and
    /// STRUCTURAL_ANALYTICAL_TOP_LEVEL_PARAM (read-only level ids).
    /// </summary>
    public abstract class AnalyticalElement : Element
    {
        public AnalyticalStructuralRole StructuralRole { get; set; } = AnalyticalStructuralRole.StructuralRoleUnset;

        /// <summary>The structural material (a Material's id), or the invalid id.</summary>
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The connectors joining the element to the hubs of its analytical nodes.</summary>
        public ConnectorManager ConnectorManager { get; internal set; } = new ConnectorManager();

        /// <summary>A member's curve; other analytical elements have none.</summary>
        public virtual Curve GetCurve() => throw new InvalidOperationException("The analytical element is not a member: it has no curve.");

        /// <summary>The curves the element is drawn with.</summary>
        internal abstract IEnumerable<Curve> Curves { get; }

        private IList<XYZ> Points => Curves.SelectMany(c => c.Tessellate()).ToList();

        /// <summary>The level closest to the element's lowest point.</summary>
        public override ElementId LevelId => Document?.LevelClosestTo(Points.Min(p => p.Z)) ?? ElementId.InvalidElementId;

        internal override IEnumerable<ParameterBinding> Bindings()
        {
            yield return ParameterBinding.ForElementId(BuiltInParameter.STRUCTURAL_ANALYTICAL_BOTTOM_LEVEL_PARAM, () => LevelId);
            yield return ParameterBinding.ForElementId(BuiltInParameter.STRUCTURAL_ANALYTICAL_TOP_LEVEL_PARAM,
                () => Document?.LevelClosestTo(Points.Max(p => p.Z)) ?? ElementId.InvalidElementId);
        }

        internal override IEnumerable<GeometryObject> BuildGeometry() => Curves;

        /// <summary>Why a loop cannot be a panel's or an opening's contour (closed, planar, not crossing itself, long enough), or null.</summary>
        internal static string CheckContour(CurveLoop loop, out Plane plane, out List<XYZ> polygon)
        {
            string error = GeometryMath.CheckPlanarLoop(loop, out plane, out polygon);
            if (error == null && loop.Any(c => c.Length < Tolerances.ShortCurve)) error = "A curve of the loop is too short.";
            return error;
        }
    }

    /// <summary>A stick: a line or an arc, with a role, a section type, a material and a section rotation (radians).</summary>
    public class AnalyticalMember : AnalyticalElement
    {
        private Curve curve;

        private AnalyticalMember(Curve curve) { this.curve = curve; }

        public static AnalyticalMember Create(Document document, Curve curve)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (!IsValidCurve(curve)) throw new ArgumentException("The curve is not valid for an analytical member.");
            return document.AddElement(new AnalyticalMember(curve));
        }

        /// <summary>True for a bound line or arc (not a full circle) at least as long as the short curve tolerance.</summary>
        public static bool IsValidCurve(Curve curve) =>
            curve != null && curve.IsBound && (curve is Line || (curve is Arc arc && !arc.IsClosedCircle)) && curve.Length >= Tolerances.ShortCurve;

        public override Curve GetCurve() => curve;

        public void SetCurve(Curve newCurve)
        {
            if (!IsValidCurve(newCurve)) throw new ArgumentException("The curve is not valid for an analytical member.");
            curve = newCurve;
            Document?.AnalyticalNodes.Update();
        }

        /// <summary>The section type (a FamilySymbol's id), or the invalid id.</summary>
        public ElementId SectionTypeId { get; set; } = ElementId.InvalidElementId;

        public double CrossSectionRotation { get; set; }

        internal override IEnumerable<Curve> Curves => new[] { curve };

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_AnalyticalMember;
    }

    /// <summary>A planar panel bounded by its outer contour, with a thickness (feet), a role and a material; its openings are separate elements.</summary>
    public class AnalyticalPanel : AnalyticalElement
    {
        private CurveLoop outerContour;

        private AnalyticalPanel(CurveLoop outerContour) { this.outerContour = outerContour; }

        public static AnalyticalPanel Create(Document document, CurveLoop curveLoop)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            string error = CheckContour(curveLoop, out _, out _);
            if (error != null) throw new ArgumentException(error);
            return document.AddElement(new AnalyticalPanel(CurveLoop.CreateViaCopy(curveLoop)));
        }

        /// <summary>A copy of the panel's outer contour.</summary>
        public CurveLoop GetOuterContour() => CurveLoop.CreateViaCopy(outerContour);

        public void SetOuterContour(CurveLoop curveLoop)
        {
            string error = CheckContour(curveLoop, out _, out _);
            if (error != null) throw new ArgumentException(error);
            outerContour = CurveLoop.CreateViaCopy(curveLoop);
            Document?.AnalyticalNodes.Update();
        }

        /// <summary>True when the loop could be a panel's outer contour: closed, planar, not crossing itself.</summary>
        public bool IsOuterContourValid(CurveLoop curveLoop) => CheckContour(curveLoop, out _, out _) == null;

        public double Thickness { get; set; }

        /// <summary>The ids of the analytical openings in the panel.</summary>
        public ISet<ElementId> GetAnalyticalOpeningsIds() =>
            new HashSet<ElementId>(Document?.Elements.OfType<AnalyticalOpening>().Where(o => o.PanelId == Id).Select(o => o.Id) ?? Enumerable.Empty<ElementId>());

        internal override IEnumerable<Curve> Curves => outerContour;

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_AnalyticalPanel;

        internal override IEnumerable<ElementId> DependentIds() => GetAnalyticalOpeningsIds();

        /// <summary>The panel's plane and its contour's polygon in the plane's coordinates.</summary>
        internal Plane GetPlane(out List<(double X, double Y)> polygon)
        {
            CheckContour(outerContour, out var plane, out var points);
            polygon = GeometryMath.ToPlane(points, plane);
            return plane;
        }
    }

    /// <summary>An opening in an analytical panel, bounded by its outer contour.</summary>
    public class AnalyticalOpening : AnalyticalElement
    {
        private CurveLoop outerContour;

        private AnalyticalOpening(CurveLoop outerContour, ElementId panelId)
        {
            this.outerContour = outerContour;
            PanelId = panelId;
        }

        /// <summary>The panel the opening is in.</summary>
        public ElementId PanelId { get; }

        public static AnalyticalOpening Create(Document document, CurveLoop curveLoop, ElementId panelId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            string error = CheckOpening(curveLoop, document, panelId);
            if (error != null) throw new ArgumentException(error);
            return document.AddElement(new AnalyticalOpening(CurveLoop.CreateViaCopy(curveLoop), panelId));
        }

        /// <summary>
        /// True when the loop could be an opening of the panel: closed, planar, not crossing itself, in the panel's plane
        /// and inside its outer contour (touching it is allowed).
        /// </summary>
        public static bool IsCurveLoopValidForAnalyticalOpening(CurveLoop loop, Document document, ElementId panelId) =>
            document != null && CheckOpening(loop, document, panelId) == null;

        private static string CheckOpening(CurveLoop loop, Document document, ElementId panelId)
        {
            if (!(document.GetElement(panelId) is AnalyticalPanel panel)) return "The id is not an analytical panel's.";
            string error = CheckContour(loop, out _, out var points);
            if (error != null) return error;
            var plane = panel.GetPlane(out var contour);
            if (points.Any(p => Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > Tolerances.Vertex)) return "The loop is not in the panel's plane.";
            var local = GeometryMath.ToPlane(points, plane);
            if (local.Any(p => GeometryMath.Classify(p, contour) < 0)) return "The loop is not inside the panel's contour.";
            if (Math.Abs(GeometryMath.SignedArea(local)) >= Math.Abs(GeometryMath.SignedArea(contour)) - 1e-9) return "The loop is the panel's whole contour.";
            return null;
        }

        /// <summary>A copy of the opening's contour.</summary>
        public CurveLoop GetOuterContour() => CurveLoop.CreateViaCopy(outerContour);

        public void SetOuterContour(CurveLoop curveLoop)
        {
            string error = Document == null ? null : CheckOpening(curveLoop, Document, PanelId);
            if (error != null) throw new ArgumentException(error);
            outerContour = CurveLoop.CreateViaCopy(curveLoop);
            Document?.AnalyticalNodes.Update();
        }

        internal override IEnumerable<Curve> Curves => outerContour;

        internal override BuiltInCategory BuiltInCategoryOf => BuiltInCategory.OST_AnalyticalOpening;
    }

    /// <summary>
    /// The document's links between analytical elements (members, panels) and the physical elements they stand for.
    /// An association joins a set of analytical elements with a set of physical ones; an element is in one association at most.
    /// </summary>
    public class AnalyticalToPhysicalAssociationManager
    {
        private readonly Document document;
        private readonly List<Association> associations = new List<Association>();

        private sealed class Association
        {
            public HashSet<ElementId> Analytical { get; } = new HashSet<ElementId>();
            public HashSet<ElementId> Physical { get; } = new HashSet<ElementId>();
            public bool Contains(ElementId id) => Analytical.Contains(id) || Physical.Contains(id);
        }

        internal AnalyticalToPhysicalAssociationManager(Document document) { this.document = document; }

        public Document Document => document;

        /// <summary>The document's manager (one per document).</summary>
        public static AnalyticalToPhysicalAssociationManager GetAnalyticalToPhysicalAssociationManager(Document document) =>
            (document ?? throw new ArgumentNullException(nameof(document))).AssociationManager;

        public void AddAssociation(ElementId analyticalElementId, ElementId physicalElementId) =>
            AddAssociation(new HashSet<ElementId> { analyticalElementId }, new HashSet<ElementId> { physicalElementId });

        /// <summary>Associates analytical members or panels with physical elements; none of them may already be associated.</summary>
        public void AddAssociation(ISet<ElementId> analyticalElementIds, ISet<ElementId> physicalElementIds)
        {
            if (analyticalElementIds == null || physicalElementIds == null) throw new ArgumentNullException(analyticalElementIds == null ? nameof(analyticalElementIds) : nameof(physicalElementIds));
            if (analyticalElementIds.Count == 0 || physicalElementIds.Count == 0) throw new ArgumentException("Both sides of an association need an element.");
            foreach (var id in analyticalElementIds)
            {
                var element = document.GetElement(id);
                if (!(element is AnalyticalMember || element is AnalyticalPanel)) throw new ArgumentException($"Element {id} is not an analytical member or panel.");
            }
            foreach (var id in physicalElementIds)
            {
                var element = document.GetElement(id);
                if (element == null || element is AnalyticalElement || element is ElementType) throw new ArgumentException($"Element {id} is not a physical element.");
            }
            var taken = analyticalElementIds.Concat(physicalElementIds).FirstOrDefault(HasAssociation);
            if (taken != null) throw new ArgumentException($"Element {taken} is already associated.");

            var association = new Association();
            association.Analytical.UnionWith(analyticalElementIds);
            association.Physical.UnionWith(physicalElementIds);
            associations.Add(association);
        }

        public bool HasAssociation(ElementId elementId) => elementId != null && associations.Any(a => a.Contains(elementId));

        /// <summary>The element on the other side of the element's association (the first by id), or the invalid id.</summary>
        public ElementId GetAssociatedElementId(ElementId elementId) =>
            GetAssociatedElementIds(elementId).OrderBy(id => id.Value).FirstOrDefault() ?? ElementId.InvalidElementId;

        /// <summary>The elements on the other side of the element's association (empty when it has none).</summary>
        public ISet<ElementId> GetAssociatedElementIds(ElementId elementId)
        {
            var association = associations.FirstOrDefault(a => a.Contains(elementId));
            if (association == null) return new HashSet<ElementId>();
            return new HashSet<ElementId>(association.Analytical.Contains(elementId) ? association.Physical : association.Analytical);
        }

        /// <summary>Removes the association the element is in.</summary>
        public void RemoveAssociation(ElementId elementId) => associations.RemoveAll(a => a.Contains(elementId));

        /// <summary>Takes deleted elements out of their associations, dropping associations left with an empty side.</summary>
        internal void Forget(ICollection<ElementId> deleted)
        {
            foreach (var association in associations)
            {
                association.Analytical.ExceptWith(deleted);
                association.Physical.ExceptWith(deleted);
            }
            associations.RemoveAll(a => a.Analytical.Count == 0 || a.Physical.Count == 0);
        }
    }

    public static class StructuralFramingUtils
    {
        public static void AllowJoinAtEnd(FamilyInstance familyInstance, int end) => SetJoin(familyInstance, end, true);

        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end) => SetJoin(familyInstance, end, false);

        public static bool IsJoinAllowedAtEnd(FamilyInstance familyInstance, int end)
        {
            CheckEnd(familyInstance, end);
            return familyInstance.JoinAllowed[end];
        }

        private static void SetJoin(FamilyInstance familyInstance, int end, bool allowed)
        {
            CheckEnd(familyInstance, end);
            familyInstance.JoinAllowed[end] = allowed;
        }

        private static void CheckEnd(FamilyInstance familyInstance, int end)
        {
            if (familyInstance == null) throw new ArgumentNullException(nameof(familyInstance));
            if (familyInstance.IsColumn) throw new ArgumentException("Only structural framing joins at its ends.");
            if (end != 0 && end != 1) throw new ArgumentOutOfRangeException(nameof(end), "The end is 0 or 1.");
        }
    }
}
