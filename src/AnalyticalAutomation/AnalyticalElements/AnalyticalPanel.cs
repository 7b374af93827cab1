/*
 * Wraps a Revit structural analytical panel for Dynamo graphs. Each instance holds the Revit panel
 * plus its element id and unique id, which are always set together, whether the panel is existing
 * or newly made from a curve loop. ByElement turns a wall, floor or foundation into a panel: it
 * takes the element's location surface, keeps the largest outer loop, and collects openings from
 * host cutouts or inner loops. It then reuses a traced panel or creates one, and copies thickness,
 * role and material onto it. BySurfaces builds one untraced panel per outer loop. Document edits
 * run between TransactionManager's EnsureInTransaction and TransactionTaskDone, and openings are
 * matched by geometric equality.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB.Structure;
using Dynamo.Graph.Nodes;
using DynamoCoreExtensionsBTsut;
using DynamoCoreExtensionsBTsut.SuppsDynCore.Geometry;
using DynamoUnits;
using RevitServices.Transactions;
using Autodesk.DesignScript.Runtime;
using DynamoRevitExtensionsBTsut.DynHelpers;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using DynamoServices;
using Revit.GeometryConversion;
using RevitExtensionsBTsut;

namespace AnalyticalAutomation.AnalyticalElements
{
    /// <summary>
    /// Exposes the Revit panel through InternalElement so members inherited from AnalyticalElement
    /// act on it; ByElement looks for a previously traced panel before creating a new one.
    /// </summary>
    [RegisterForTrace]
    public class AnalyticalPanel : AnalyticalElement
    {
        /// <summary>
        /// Written only by InternalSetAnalyticalPanel, which keeps it consistent with
        /// InternalElementId and InternalUniqueId.
        /// </summary>
        internal Autodesk.Revit.DB.Structure.AnalyticalPanel InternalAnalyticalPanel { get; private set; }

        public override Autodesk.Revit.DB.Element InternalElement => InternalAnalyticalPanel;

        private AnalyticalPanel(Autodesk.Revit.DB.Structure.AnalyticalPanel analyticalPanel)
        {
            SafeInit(() => InitExistingAnalyticalPanel(analyticalPanel));
        }

        /// <summary>
        /// Creates a new Revit panel in the shared document from the given loop; callers reach it
        /// from BySurfaces and ByElement when no existing panel is reused.
        /// </summary>
        private AnalyticalPanel(Autodesk.Revit.DB.CurveLoop curveLoop) : base()
        {
            SafeInit(() => InitNewAnalyticalPanel(curveLoop));
        }

        private void InitExistingAnalyticalPanel(Autodesk.Revit.DB.Structure.AnalyticalPanel analyticalPanel)
        {
            InternalSetAnalyticalPanel(analyticalPanel);
        }

        private void InitNewAnalyticalPanel(Autodesk.Revit.DB.CurveLoop curveLoop)
        {
            InternalSetAnalyticalPanel(Autodesk.Revit.DB.Structure.AnalyticalPanel.Create(RevitShared.Document, curveLoop));
        }

        /// <summary>
        /// Single place that stores the panel and copies its Id and UniqueId, so the three
        /// identifiers never drift apart.
        /// </summary>
        private void InternalSetAnalyticalPanel(Autodesk.Revit.DB.Structure.AnalyticalPanel analyticalPanel)
        {
            InternalAnalyticalPanel = analyticalPanel;
            InternalElementId = analyticalPanel.Id;
            InternalUniqueId = analyticalPanel.UniqueId;
        }

        /// <summary>
        /// Sets the center plane geometry of the analytical panel.
        /// </summary>
        /// <param name="surface"></param>
        [IsVisibleInDynamoLibrary(false)]
        public void SetSurface(Surface surface)
        {
            // Validation happens before any transaction is opened, so an unsuitable surface throws
            // without touching the document; the status message is embedded in the exception text.
            if (!Geometry.Surface.IsValidForAnalyticalPanelWithStatus(surface, true, out Geometry.Surface.SurfaceValidForAnalyticalPanelStatus surfaceStatus))
            {
                throw new ArgumentException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        Properties.Resources.R114, surfaceStatus.Message, nameof(surface)
                        )
                    );
            }

            // Regenerates the document inside the transaction before the contour is replaced, and
            // the matching TransactionTaskDone closes the task after the change.
            TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
            RevitShared.Document.Regenerate();

            SetCurveLoop(surface.ToCurveLoop());

            TransactionManager.Instance.TransactionTaskDone();
        }

        /// <summary>
        /// A null loop is silently ignored, leaving the current contour unchanged.
        /// </summary>
        private void SetCurveLoop(Autodesk.Revit.DB.CurveLoop curveLoop)
        {
            if (curveLoop != null)
            {
                InternalAnalyticalPanel.SetOuterContour(curveLoop);
            }
        }

        /// <summary>
        /// Analytical Panel geometry in a Surface form
        /// </summary>
        public Surface Surface
        {
            get
            {
                // Returns null when the wrapped panel is missing or no longer valid; otherwise the
                // surface is rebuilt from the outer contour on every read, so it reflects later
                // contour changes.
                if (InternalAnalyticalPanel?.IsValidObject == true)
                {
                    return InternalAnalyticalPanel.GetOuterContour().SuppsDynRvt().GetSurface(true);
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the structural role, which describes the type of physical support provided by the element to the building.
        /// </summary>
        public object StructuralRole => InternalAnalyticalPanel.StructuralRole;

        /// <summary>
        /// Sets the structural role, which describes the type of physical support provided by the element to the building.
        /// </summary>
        /// <param name="structuralRole"></param>
        public AnalyticalPanel SetStructuralRole(AnalyticalStructuralRole? structuralRole)
        {
            // A null role is normalized to StructuralRoleUnset, so passing null clears the role
            // rather than failing.
            if (structuralRole == null)
            {
                structuralRole = AnalyticalStructuralRole.StructuralRoleUnset;
            }

            TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);

            InternalAnalyticalPanel.StructuralRole = structuralRole.Value;

            TransactionManager.Instance.TransactionTaskDone();

            return this;
        }

        /// <summary>
        /// Gets the list of AnalyticalPanels created form a BuildingSolid surfaces.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="surface"></param>
        protected internal static List<AnalyticalElement> BySurfaces(Revit.Elements.Element element, Surface surface)
        {
            // Returns null instead of a partial list when the surface has no outer loops, when any
            // outer loop fails validation, or when any exception occurs; panels are built in the
            // order of the outer loops.
            var analyticalPanels = new List<AnalyticalElement>();

            try
            {
                var surfaceSds = surface.SuppsDynCore(true);

                var outerSurfaces = surfaceSds.GetOuterSurfaces();

                if (outerSurfaces.Count == 0) return null;

                // Host cutouts take priority over the surface's own inner loops; the inner loops
                // are only used when the element yields no cutouts.
                var openingsSurfaces = GetOpenings(element, surface);

                // For example, with two outer loops and a host with three cutouts, each new panel
                // receives only the cutouts whose surfaces intersect its own outer loop, while
                // loop index idx selects matching inner loops when there are no cutouts.
                for (var idx = 0; idx < outerSurfaces.Count; ++idx)
                {
                    if (!Geometry.Surface.IsValidForAnalyticalPanelWithStatus(outerSurfaces[idx], true,
                        out Geometry.Surface.SurfaceValidForAnalyticalPanelStatus status))
                    {
                        var message = string.Format(
                            CultureInfo.InvariantCulture,
                            Properties.Resources.R116, status.Message, nameof(surface));
                        // Only the status message is logged before the whole call returns null at
                        // the first invalid loop.
                        RevitShared.WriteError(status.Message);
                        return null;
                    }

                    var analyticalPanel = new AnalyticalPanel(outerSurfaces[idx].ToCurveLoop());

                    if (analyticalPanel == null) return null;

                    var openingsPerSurface = new List<Surface>();
                    if (openingsSurfaces.Count > 0)
                    {
                        openingsPerSurface = openingsSurfaces
                            .Where(x => x.DoesIntersect(outerSurfaces[idx])).ToList();
                    }
                    else
                    {
                        openingsPerSurface = surfaceSds.GetInnerSurfaces(idx);
                    }

                    // Passing true makes HandleOpenings reconcile, so the new panel gets exactly
                    // the openings in openingsPerSurface.
                    HandleOpenings(true, analyticalPanel, openingsPerSurface);

                    analyticalPanels.Add(analyticalPanel);
                }
            }
            catch (Exception e)
            {
                RevitShared.WriteError(e.Message);

                return null;
            }

            return analyticalPanels;
        }

        /// <summary>
        /// Returns an empty list for a null element, an element without a Revit element, or one
        /// that is not a HostObject; otherwise one surface per cutout loop that converts
        /// successfully.
        /// </summary>
        private static List<Surface> GetOpenings(Revit.Elements.Element element, Surface surface)
        {
            var result = new List<Surface>();

            if (element == null || element.InternalElement == null)
            {
                return result;
            }

            var hostObj = element.InternalElement as Autodesk.Revit.DB.HostObject;
            if (hostObj != null)
            {
                // Plane through the surface's default point and normal; every cutout patch is
                // pulled onto it so openings lie in the panel's plane.
                var plane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(surface.GetDefaultPoint(), surface.GetDefaultNormal());

                var curveLoopOfHost = hostObj.SuppsRvt().GetElementCutOuts();
                foreach (var curveLoop in curveLoopOfHost)
                {
                    try
                    {
                        if (curveLoop != null)
                        {
                            // Joins the loop's curves with a 0.001 joining tolerance; a loop that
                            // cannot be joined or patched throws or yields null and is skipped.
                            var polyCurve = PolyCurve.ByJoinedCurves(curveLoop.Select(x => x.ToProtoType(true)), 0.001, false, 0.0);
                            if (polyCurve != null)
                            {
                                var oSurface = polyCurve.Patch();
                                // Intermediate polycurve and unprojected patch are disposed as
                                // soon as the next geometry exists, keeping only the projected
                                // surface.
                                polyCurve.Dispose();
                                if (oSurface != null)
                                {
                                    var patch = oSurface;
                                    oSurface = oSurface.PullGeometryOntoPlane(plane);
                                    patch.Dispose();
                                    result.Add(oSurface);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are logged per loop, so one bad cutout does not stop the
                        // remaining cutouts from being collected.
                        RevitShared.WriteError(e.Message);
                    }
                }
                plane.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Creates the Dynamo AnalyticalPanel representation of the Revit Wall, Floor,
        /// or FamilyInstance(may be function of in-place walls).
        /// </summary>
        /// <param name="element"></param>
        /// <param name="updateGeometry">Updates the geometry of an already existing analytical panel</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AnalyticalPanel ByElement(Revit.Elements.Element element, bool updateGeometry = true, bool updateParameters = true, bool? addAssociation = true, bool includeOpenings = true)
        {
            // Releases Revit API objects that were released earlier before any new geometry work
            // starts.
            RevitShared.Document.Application.PurgeReleasedAPIObjects();

            if (RevitShared.Document.IsFamilyDocument)
            {
                throw new ArgumentException(Properties.Resources.R115);
            }

            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            // Checks that the element has a usable location before any geometry is computed;
            // includeOpenings is passed so the check can account for openings.
            if (!AnalyticalAutomation.RevitElements.Element.HasActualLocationValidForAnalyticalPanelWithStatus(
                element, includeOpenings, out AnalyticalAutomation.RevitElements.Element.ElementValidForAnalyticalPanelStatus status))
            {
                throw new ArgumentException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        Properties.Resources.R111, status.Message, nameof(element), element.Id)
                    );
            }

            var locationError = ActualLocationHelpers.LocationError.NoError;
            var locationErrorMessage = "";
            var surface = AnalyticalAutomation.RevitElements.Element.GetActualLocation(
                element, out locationError,
                out locationErrorMessage) as Surface;

            // Returns null when the element's location is not a Surface, such as when the cast
            // fails.
            if (surface == null) return null;

            var surfaceSds = surface.SuppsDynCore(true);

            var outerSurfaces = surfaceSds.GetOuterSurfaces();

            if (outerSurfaces.Count == 0) return null;

            // Picks the outer loop with the largest area while remembering its index; for loop
            // areas 12 and 30, the second one (Index 1) wins and its inner loops are used below.
            var outerSurface = outerSurfaces
                .Select((Surface, Index) => new
                {
                    Surface,
                    Index
                })
                .OrderByDescending(x => x.Surface.Area)
                .FirstOrDefault();

            var innerSurfaces = surfaceSds.GetInnerSurfaces(outerSurface.Index);

            if (outerSurface != null && outerSurface.Surface != null)
            {
                // Cutouts from the host replace the inner loops only when there are some, and only
                // those intersecting the chosen outer surface are kept.
                var openingsSurfaces = GetOpenings(element, outerSurface.Surface);
                if (openingsSurfaces.Count > 0)
                {
                    innerSurfaces = openingsSurfaces
                        .Where(x => x.DoesIntersect(outerSurface.Surface))
                        .ToList();
                }
            }

            AnalyticalPanel result = null;

            // A non-null result means a panel was already made for this element, so it is reused
            // instead of creating a duplicate.
            var analyticalPanel = GetTracedAnalyticalElementIfExists(element) as Autodesk.Revit.DB.Structure.AnalyticalPanel;
            if (analyticalPanel == null)
            {
                result = new AnalyticalPanel(outerSurface.Surface.ToCurveLoop());

                result.DeriveGeometricalParameters(element);

                // The first branch always builds geometry and openings for a brand-new panel;
                // updateGeometry only matters when an existing panel was found.
                HandleOpenings(includeOpenings, result, innerSurfaces);
            }
            else if (updateGeometry)
            {
                result = new AnalyticalPanel(analyticalPanel);
                
                // The contour is rewritten only when the stored surface differs from the new outer
                // surface, avoiding an edit when nothing changed.
                if (!outerSurface.Surface.SuppsDynCore(true).IsEqual(result.Surface))
                    result.SetCurveLoop(outerSurface.Surface.ToCurveLoop());

                result.DeriveGeometricalParameters(element);

                HandleOpenings(includeOpenings, result, innerSurfaces);
            }
            else
            {
                // With updateGeometry false, the existing panel is wrapped as is and its geometry,
                // thickness and openings stay untouched.
                result = new AnalyticalPanel(analyticalPanel);
            }

            if (updateParameters)
            {
                result.DeriveNonGeometricalParameters(element);
            }

            // Three-state switch: null leaves any association unchanged, true associates the
            // element, false removes the association.
            if (addAssociation != null)
            {
                if (addAssociation.Value)
                {
                    result.AssociateElement(element, true);
                }
                else
                {
                    result.RemoveAssociation();
                }
            }

            return result;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static void HandleOpenings(bool includeOpenings, AnalyticalPanel analyticalPanel, List<Surface> newOpeningsSurfaces)
        {
            // A null panel or null list does nothing; an empty list with includeOpenings true
            // removes every existing opening.
            if (analyticalPanel == null || newOpeningsSurfaces == null) return;

            if (includeOpenings)
            {
                // Removes non matching analytical openings
                foreach (var existingAnalyticalOpening in analyticalPanel.Openings)
                {
                    if (!newOpeningsSurfaces.Any(x => x.SuppsDynCore(true).IsEqual(existingAnalyticalOpening.Surface)))
                    {
                        analyticalPanel.RemoveOpening(existingAnalyticalOpening);
                    }
                }

                // Adds not matching analytical openings
                foreach (var newOpeningsSurface in newOpeningsSurfaces)
                {
                    // Openings is read again for each candidate, so openings added earlier in this
                    // loop are seen when later surfaces are compared.
                    if (!analyticalPanel.Openings.Any(x => x.Surface.SuppsDynCore(true).IsEqual(newOpeningsSurface)))
                    {
                        analyticalPanel.AddOpeningBySurface(newOpeningsSurface);
                    }
                }
            }
            else
            {
                // Removes all openings
                if (analyticalPanel.Openings.Length > 0)
                {
                    analyticalPanel.RemoveOpenings(analyticalPanel.Openings.ToList());
                }
            }
        }

        /// <summary>
        /// Only thickness is derived from geometry; a null element leaves the panel unchanged.
        /// </summary>
        protected override void DeriveGeometricalParameters(Revit.Elements.Element element)
        {
            if (element == null) return;

            setThickness(element);
        }

        /// <summary>
        /// Role and material are both copied from the source element; a null element leaves them as
        /// they are.
        /// </summary>
        protected override void DeriveNonGeometricalParameters(Revit.Elements.Element element)
        {
            if (element == null) return;

            setStructuralRole(element);

            setStructuralMaterial(element);
        }

        public override void CalculateAdjustmentData()
        {
            CalculateAdjustmentDataFromAssociatedElement();
        }

        /// <summary>
        /// Resets thickness to zero on the wrapped panel.
        /// </summary>
        private void cleanGeometricalParameters()
        {
            InternalAnalyticalPanel.Thickness = 0;
        }

        /// <summary>
        /// Resets role to unset and material to InvalidElementId, which ToString reports with its
        /// fallback material text.
        /// </summary>
        private void cleanNonGeometricalParameters()
        {
            InternalAnalyticalPanel.StructuralRole = AnalyticalStructuralRole.StructuralRoleUnset;

            InternalAnalyticalPanel.MaterialId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        }

        private void setStructuralRole(Revit.Elements.Element element)
        {
            AnalyticalStructuralRole structuralRole;

            // Role follows the element's category: structural foundation, floor and wall map to
            // their matching roles, and any other category gets StructuralRoleUnset.
            switch (element.InternalElement.Category.BuiltInCategory)
            {
                case Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation:
                    structuralRole = AnalyticalStructuralRole.StructuralRoleFoundation;
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_Floors:
                    structuralRole = AnalyticalStructuralRole.StructuralRoleFloor;
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_Walls:
                    structuralRole = AnalyticalStructuralRole.StructuralRoleWall;
                    break;
                default:
                    structuralRole = AnalyticalStructuralRole.StructuralRoleUnset;
                    break;
            }

            InternalAnalyticalPanel.StructuralRole = structuralRole;
        }

        private void setThickness(Revit.Elements.Element element)
        {
            double width = 0;

            switch (element.InternalElement.Category.BuiltInCategory)
            {
                case Autodesk.Revit.DB.BuiltInCategory.OST_Walls:
                    // Walls are fetched again from the document by unique id so the Revit Wall
                    // width can be read; a failed cast gives 0.
                    var wall = RevitShared.Document.GetElement(element.UniqueId) as Autodesk.Revit.DB.Wall;
                    width = wall != null ? wall.Width : 0;
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_Floors:
                    var floorParam = element.InternalElement.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                    width = floorParam != null ? floorParam.AsDouble() : 0;
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation:
                    // For structural foundations the thickness comes from the floor type's core
                    // thickness; an element that is not a Floor gives null and therefore 0.
                    var floorTypeParam = (element.InternalElement as Autodesk.Revit.DB.Floor)?.FloorType.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.STRUCTURAL_FLOOR_CORE_THICKNESS);
                    width = floorTypeParam != null ? floorTypeParam.AsDouble() : 0;
                    break;
                default:
                    break;
            }

            // A zero width leaves the panel's current thickness in place instead of overwriting it
            // with 0.
            if (!MathComparisonUtils.IsAlmostEqual(width, 0))
            {
                InternalAnalyticalPanel.Thickness = width;
            }

            // SurroundingTolerance is set from the width even when it is zero, after conversion by
            // Converter.FromRevit.
            SurroundingTolerance = Converter.FromRevit(width);
        }

        private void setStructuralMaterial(Revit.Elements.Element element)
        {
            InternalAnalyticalPanel.MaterialId = element.InternalElement.GetMaterialId();
        }

        /// <summary>
        /// Adds analytical opening to the analytical panel's host surface
        /// </summary>
        /// <param name="surfaces"></param>
        /// <returns></returns>
        public AnalyticalPanel AddOpeningsBySurfaces(List<Surface> surfaces)
        {
            // A null list throws, but null entries inside it are skipped by AddOpeningBySurface.
            if (surfaces == null)
            {
                throw new ArgumentNullException(nameof(surfaces));
            }

            foreach (var surface in surfaces)
            {
                AddOpeningBySurface(surface);
            }

            return this;
        }

        private AnalyticalPanel AddOpeningBySurface(Surface surface)
        {
            if (surface == null) return this;

            // A surface failing the Dynamo-side check is logged and skipped without throwing, so
            // the rest of a batch is still processed.
            if (!Geometry.Surface.IsValidForAnalyticalOpeningWithStatus(surface, this, out Geometry.Surface.SurfaceValidForAnalyticalOpeningStatus status))
            {
                RevitShared.WriteError(status.Message);
                return this;
            }

            // Only the first outer polycurve of the surface becomes the opening; any inner loops
            // of that surface are not used.
            var polyCurve = surface.SuppsDynCore(true).GetOuterPolyCurves().FirstOrDefault();
            if (polyCurve == null) return this;

            // Revit's own curve loop check for this panel's id runs before any transaction opens;
            // unlike the earlier check, a failure here throws after logging.
            if (!Autodesk.Revit.DB.Structure.AnalyticalOpening.IsCurveLoopValidForAnalyticalOpening(
                    polyCurve.ToCurveLoop(), RevitShared.Document, InternalElementId))
            {
                var message = string.Format(
                    CultureInfo.InvariantCulture,
                    Properties.Resources.R117, nameof(surface));

                RevitShared.WriteError(Properties.Resources.R127);
                
                throw new ArgumentException(message);
            }

            TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);

            Autodesk.Revit.DB.Structure.AnalyticalOpening.Create(
                RevitShared.Document, polyCurve.ToCurveLoop(), this.InternalElementId);

            TransactionManager.Instance.TransactionTaskDone();

            return this;
        }

        public AnalyticalPanel RemoveOpenings(List<AnalyticalOpening> analyticalOpenings)
        {
            if (analyticalOpenings == null)
            {
                throw new ArgumentNullException(nameof(analyticalOpenings));
            }

            foreach (var analyticalOpening in analyticalOpenings)
            {
                RemoveOpening(analyticalOpening);
            }

            return this;
        }

        private AnalyticalPanel RemoveOpening(AnalyticalOpening analyticalOpening)
        {
            if (analyticalOpening == null) return this;

            var internalAnalyticalOpening = analyticalOpening.InternalAnalyticalOpening;

            // The opening must belong to this panel's opening ids; an opening from another panel
            // throws instead of being deleted.
            var analyticalOpenningId = internalAnalyticalOpening.Id;

            if (!this.InternalAnalyticalPanel.GetAnalyticalOpeningsIds().Contains(analyticalOpenningId))
            {
                throw new ArgumentException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        Properties.Resources.R118, nameof(analyticalOpening)));
            }

            TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);

            // Deletes the Revit opening element by id within the transaction.
            RevitShared.Document.Delete(analyticalOpenningId);

            TransactionManager.Instance.TransactionTaskDone();

            return this;
        }

        public AnalyticalOpening[] Openings
        {
            get
            {
                var analyticalOpenings = new List<AnalyticalOpening>();

                // Returns an empty array when the panel is missing or invalid; ids that no longer
                // resolve to an AnalyticalOpening are skipped.
                if (this.InternalAnalyticalPanel?.IsValidObject == true)
                {
                    foreach (var analyticalOpeningId in this.InternalAnalyticalPanel.GetAnalyticalOpeningsIds())
                    {
                        var element = RevitShared.Document.GetElement(analyticalOpeningId);
                        if (element != null && element is Autodesk.Revit.DB.Structure.AnalyticalOpening)
                        {
                            // Fresh wrapper objects are created on every read, so callers compare
                            // openings by geometry, as HandleOpenings does, rather than by
                            // reference.
                            analyticalOpenings.Add(new AnalyticalOpening(element as Autodesk.Revit.DB.Structure.AnalyticalOpening));
                        }
                    }

                }
                return analyticalOpenings.ToArray();
            }
        }

        internal static AnalyticalPanel ConvertFromRVTElement(Autodesk.Revit.DB.Structure.AnalyticalPanel element)
        {
            return new AnalyticalPanel(element);
        }

        [IsVisibleInDynamoLibrary(false)]
        public override string ToString()
        {
            if (InternalAnalyticalPanel?.IsValidObject == true)
            {
                var analyticalRoleName = InternalAnalyticalPanel.StructuralRole.ToString();
                // Value -1 is InvalidElementId, in which case the fallback resource text is used
                // instead of a material name.
                var materialName = InternalAnalyticalPanel.MaterialId.Value != -1 ?
                                    RevitShared.Document.GetElement(InternalAnalyticalPanel.MaterialId).Name :
                                    Properties.Resources.R112;
                var totalThickness = Converter.FromRevit(InternalAnalyticalPanel.Thickness);
                var analyticalOpeningsCount = InternalAnalyticalPanel.GetAnalyticalOpeningsIds().Count;
                return string.Format(
                    CultureInfo.InvariantCulture,
                    Properties.Resources.R119, analyticalRoleName, materialName, analyticalOpeningsCount, totalThickness);
            }
            // For a missing or invalid panel only the type name is returned.
            return GetType().Name;
        }
    }

    [IsVisibleInDynamoLibrary(false)]
    public static class StructuralRole
    {
        public static object ByName(string name)
        {
            // Matching uses Enumerable.Contains on the name strings, so it is case-sensitive:
            // "StructuralRoleWall" returns that role, while "structuralrolewall", null or empty
            // returns null.
            if (!string.IsNullOrEmpty(name) && System.Enum.GetNames(typeof(Autodesk.Revit.DB.Structure.AnalyticalStructuralRole)).Contains(name))
            {
                return (Autodesk.Revit.DB.Structure.AnalyticalStructuralRole)System.Enum.Parse(typeof(Autodesk.Revit.DB.Structure.AnalyticalStructuralRole), name);
            }
            return null;
        }
    }
}
