/*
 * Gathers the analytical and physical element ids linked to Revit analytical members, panels and
 * openings by walking hub connectors and reference-point nodes, and tests whether two analytical
 * elements touch. GetConnectedAnalyticalElements drives the walk: it reaches each hub from an
 * element's connectors, and optionally each dependent reference point, and passes the node to
 * GetConnectedElements, which fills two caller-owned sets. Openings found at a node are recorded
 * as their host panel. Other helpers derive a rectangular base loop from a family symbol's solids,
 * list edge start points, build level-alignment maps, format lengths and map physical ids to
 * analytical ids. Several methods read RevitShared.Document rather than the document of their
 * arguments.
 */
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Structure = Autodesk.Revit.DB.Structure;
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB.Structure;
using Revit.GeometryConversion;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using Solid = Autodesk.Revit.DB.Solid;
using Line = Autodesk.Revit.DB.Line;
using Edge = Autodesk.Revit.DB.Edge;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Surface = Autodesk.DesignScript.Geometry.Surface;
#endregion

namespace AnalyticalAutomation.EvaluateConnectivity
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;

    internal static class EvaluationUtilities
    {
        /// <summary>
        /// Adds to analyticalIds each analytical element attached to the node's hub, plus the
        /// element whose edge or face hosts the node, and adds their associated physical elements
        /// to physicalIds. Results accumulate in the caller's sets, so calls for several nodes
        /// merge without duplicates. A null argument, missing hub or unsupported host ends the
        /// method silently; ids already added before such a return stay.
        /// </summary>
        internal static void GetConnectedElements
        (
            ReferencePoint node,
            ISet<ElementId> analyticalIds,
            ISet<ElementId> physicalIds,
            AnalyticalToPhysicalAssociationManager assocManager
        )
        {
            if (node == null || analyticalIds == null || physicalIds == null || assocManager == null)
            {
                return;
            }
            Document doc = assocManager.Document;
            if (doc == null)
            {
                return;
            }
            // The hub comes from RevitShared.Document while panels below come from doc, so both
            // must refer to the same document.
            Hub hub = RevitShared.Document.GetElement(node.GetHubId()) as Hub;
            if (hub == null)
            {
                return;
            }
            var connectors = hub.GetHubConnectorManager().Connectors;
            foreach (Connector connector in connectors)
            {
                foreach (Connector localConnector in connector.AllRefs)
                {
                    if (localConnector.Owner is AnalyticalElement)
                    {
                        Element analyticalElem = localConnector.Owner;
                        AnalyticalOpening analyticalOpening = analyticalElem as AnalyticalOpening;
                        // An opening is replaced by its host panel, so the opening itself is not
                        // added here.
                        if (analyticalOpening != null)
                        {
                            analyticalElem = doc.GetElement(analyticalOpening.PanelId);
                        }
                        analyticalIds.Add(analyticalElem.Id);
                        physicalIds.UnionWith(assocManager.GetAssociatedElementIds(analyticalElem.Id));
                    }
                }
            }
            // Besides hub connections, a node can sit on another element's edge or face, and that
            // host is collected too.
            PointElementReference pointElemRef = node.GetPointElementReference();
            if (pointElemRef == null)
            {
                return;
            }
            Reference reference = null;
            if (pointElemRef is PointOnEdge)
            {
                reference = (pointElemRef as PointOnEdge).GetEdgeReference();
            }
            else if (pointElemRef is PointOnFace)
            {
                reference = (pointElemRef as PointOnFace).GetFaceReference();
            }
            else
            {
                // Any other kind of point reference adds nothing more.
                return;
            }
            if (reference == null || reference.ElementId == ElementId.InvalidElementId)
            {
                return;
            }
            ElementId elemId = reference.ElementId;
            // As with hub-attached openings, a host that is an opening is recorded as its panel.
            AnalyticalOpening opening = doc.GetElement(elemId) as AnalyticalOpening;
            if (opening != null)
            {
                elemId = opening.PanelId;
            }
            analyticalIds.Add(elemId);
            physicalIds.UnionWith(assocManager.GetAssociatedElementIds(elemId));
        }

        /// <summary>
        /// True when both elements yield geometry and the closest distance between them is almost
        /// zero, meaning they touch or intersect. Members use their curve, panels the surface of
        /// their outer contour; any other type or a null argument gives false. Only distance is
        /// tested, not direction, so a beam meeting a column side-on counts like one stacked on it.
        /// </summary>
        internal static bool GeometriesAreVerticallyAligned(AnalyticalElement refElem, AnalyticalElement elemToBeChecked)
        {
            if (refElem == null || elemToBeChecked == null)
            {
                return false;
            }

            bool alignment = false;

            Geometry refGeom = null;
            if (refElem is AnalyticalMember)
            {
                refGeom = 
                    RevitToProtoCurve
                    .ToProtoType
                    (refElem.GetCurve(), true);
            }
            else
            {
                var analyticalPanel = refElem as AnalyticalPanel;
                if (analyticalPanel != null)
                {
                    refGeom = analyticalPanel.GetOuterContour().SuppsDynRvt().GetSurface(true);
                }
            }

            Geometry elemToBeCheckedGeom = null;
            var aMember = elemToBeChecked as AnalyticalMember;
            if (aMember != null)
            {
                elemToBeCheckedGeom = RevitToProtoCurve.ToProtoType(aMember.GetCurve(), true);
            }
            else
            {
                var aPanel = elemToBeChecked as AnalyticalPanel;
                if (aPanel != null)
                {
                    elemToBeCheckedGeom = aPanel.GetOuterContour().SuppsDynRvt().GetSurface(true);
                }
            }

            if (refGeom != null && elemToBeCheckedGeom != null && MathComparisonUtils.IsAlmostZero(refGeom.DistanceTo(elemToBeCheckedGeom)))
            {
                alignment = true;
            }

            // Dynamo geometry is disposable and is released on every path past the null checks.
            refGeom?.Dispose();
            elemToBeCheckedGeom?.Dispose();
            return alignment;
        }

        /// <summary>
        /// Collects into the caller's sets everything connected to the element. A panel first
        /// recurses into each of its openings; then each connector is followed to the hubs it
        /// touches, and every element meeting at those hubs' reference points is gathered. With
        /// addHostedElements, reference points depending on the element are gathered too, except
        /// for openings.
        /// </summary>
        internal static void GetConnectedAnalyticalElements(AnalyticalElement analyticalElement, AnalyticalToPhysicalAssociationManager assocManager, ISet<ElementId> analyticalIds, ISet<ElementId> physicalIds, bool addHostedElements)
        {
            if (analyticalElement == null || assocManager == null || analyticalIds == null || physicalIds == null)
            {
                return;
            }
            if (analyticalElement is AnalyticalPanel)
            {
                foreach (var id in (analyticalElement as AnalyticalPanel).GetAnalyticalOpeningsIds())
                {
                    // Openings share the same sets, so elements meeting the panel only through an
                    // opening are still found; recursion stops at one level because an opening is
                    // not a panel.
                    GetConnectedAnalyticalElements(analyticalElement.Document.GetElement(id) as AnalyticalElement, assocManager, analyticalIds, physicalIds, addHostedElements);
                }
            }
            ConnectorManager connMngr = analyticalElement.ConnectorManager;
            if (connMngr == null)
            {
                return;
            }
            foreach (Connector conn in connMngr.Connectors)
            {
                ConnectorSetIterator iterator = conn.AllRefs.ForwardIterator();
                while (iterator.MoveNext())
                {
                    Connector localConnector = iterator.Current as Connector;
                    // Only refs owned by a hub lead to a node; refs owned by other elements are
                    // skipped.
                    Hub localHub = RevitShared.Document.GetElement(localConnector.Owner.Id) as Hub;
                    if (localHub != null)
                    {
                        ReferencePoint localConnectorPoint = RevitShared.Document.GetElement(localHub.GetPointId()) as ReferencePoint;
                        if (localConnectorPoint != null)
                        {
                            GetConnectedElements(localConnectorPoint, analyticalIds, physicalIds, assocManager);
                        }
                    }
                }
            }
            if (addHostedElements && analyticalElement is AnalyticalOpening == false)
            {
                // The ReferencePoint class filter limits dependents to nodes placed on this
                // element, such as points on its edges or faces.
                ElementClassFilter dependentNodeFilter = new ElementClassFilter(typeof(ReferencePoint));
                foreach (ElementId dependentNodeId in analyticalElement.GetDependentElements(dependentNodeFilter))
                {
                    ReferencePoint dependentNode = RevitShared.Document.GetElement(dependentNodeId) as ReferencePoint;
                    if (dependentNode != null)
                    {
                        GetConnectedElements(dependentNode, analyticalIds, physicalIds, assocManager);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ids of the reference points behind each hub reached by the element's
        /// connectors, without gathering neighbours; a hub reached twice is stored once. Null input
        /// or no connector manager gives an empty set.
        /// </summary>
        internal static ISet<ElementId> GetAnalyticalNodes(AnalyticalElement analyticalElement)
        {
            ISet<ElementId> nodeIds = new HashSet<ElementId>();
            if (analyticalElement == null)
            {
                return nodeIds;
            }
            ConnectorManager connMngr = analyticalElement.ConnectorManager;
            if (connMngr == null)
            {
                return nodeIds;
            }
            foreach (Connector conn in connMngr.Connectors)
            {
                ConnectorSetIterator iterator = conn.AllRefs.ForwardIterator();
                while (iterator.MoveNext())
                {
                    Connector localConnector = iterator.Current as Connector;
                    Hub localHub = RevitShared.Document.GetElement(localConnector.Owner.Id) as Hub;
                    if (localHub != null)
                    {
                        nodeIds.Add(localHub.GetPointId());
                    }
                }
            }
            return nodeIds;
        }

        /// <summary>
        /// Creates a generic-model DirectShape holding the solid and overrides its surface pattern
        /// in the active view to solid red. Requires an open transaction on RevitShared.Document
        /// and a solid fill pattern element in that document.
        /// </summary>
        internal static DirectShape DebugDrawSolid(Solid solid)
        {
            if (solid == null)
            {
                return null;
            }

            var ds = DirectShape.CreateElement(RevitShared.Document, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = "Application id";
            ds.ApplicationDataId = "Geometry object id";

            var solidfillPattern = new FilteredElementCollector(RevitShared.Document)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(x => x.GetFillPattern().IsSolidFill);
            Color color = new Color(255, 0, 0);
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetSurfaceForegroundPatternVisible(true);
            ogs.SetSurfaceForegroundPatternId(solidfillPattern.Id);
            RevitShared.Document.ActiveView.SetElementOverrides(ds.Id, ogs);

            ds.SetShape(new GeometryObject[] { solid });

            return ds;
        }

        /// <summary>
        /// Builds a rectangular CurveLoop from the section cut through the union of the symbol's
        /// solids at its centroid. Columns are cut by a plane with normal Z and the rectangle is
        /// flattened onto Z = 0; other categories are cut with normal X and flattened onto X = 0.
        /// Missing input, no solids or an empty section give null.
        /// </summary>
        internal static CurveLoop GetBaseLoopFromSymbol(FamilySymbol symbol, Options options)
        {
            if (symbol == null ||  options == null)
            {
                return null;
            }

            var revitElemSolids = symbol.GetRvtElementSolids(options);
            if (revitElemSolids == null || revitElemSolids.Count == 0)
            {
                return null;
            }
            var dynSolid = Autodesk.DesignScript.Geometry.Solid.ByUnion(
                revitElemSolids.Select(x =>
                RevitToProtoSolid.ToProtoType(x, false)));
            if (dynSolid == null)
            {
                return null;
            }

            Vector direction = Vector.XAxis();
            if (symbol.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns)
            {
                direction = Vector.ZAxis();
            }
            var plane = Plane.ByOriginNormal(dynSolid.Centroid(), direction);

            List<Surface> surfaces = dynSolid.Intersect(plane).Cast<Surface>().ToList();
            if (surfaces.Count == 0)
            {
                return null;
            }

            // A section in several pieces is joined so one bounding box covers them all.
            Surface surface = surfaces.Count > 1 ? PolySurface.ByJoinedSurfaces(surfaces) : surfaces[0];
            if (surface == null)
            {
                return null;
            }

            XYZ minPoint = null;
            XYZ secondCurveEnd = null;
            XYZ maxPoint = null;
            XYZ fourthCurveEnd = null;

            minPoint = surface.BoundingBox.MinPoint.ToXyz(false);
            maxPoint = surface.BoundingBox.MaxPoint.ToXyz(false);
            if (symbol.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns)
            {
                minPoint = new XYZ(minPoint.X, minPoint.Y, 0);
                maxPoint = new XYZ(maxPoint.X, maxPoint.Y, 0);
                secondCurveEnd = new XYZ(minPoint.X, maxPoint.Y, 0);
                fourthCurveEnd = new XYZ(maxPoint.X, minPoint.Y, 0);
            }
            else
            {
                minPoint = new XYZ(0, minPoint.Y, minPoint.Z);
                maxPoint = new XYZ(0, maxPoint.Y, maxPoint.Z);
                secondCurveEnd = new XYZ(0, maxPoint.Y, minPoint.Z);
                fourthCurveEnd = new XYZ(0, minPoint.Y, maxPoint.Z);
            }

            // Each line starts where the previous ends, so the loop is continuous and closed.
            Line curve01 = Line.CreateBound(minPoint, secondCurveEnd);
            Line curve02 = Line.CreateBound(secondCurveEnd, maxPoint);
            Line curve03 = Line.CreateBound(maxPoint, fourthCurveEnd);
            Line curve04 = Line.CreateBound(fourthCurveEnd, minPoint);
            CurveLoop loop = new CurveLoop();
            loop.Append(curve01);
            loop.Append(curve02);
            loop.Append(curve03);
            loop.Append(curve04);

            // The joined polysurface is a separate object only when there were several pieces, so
            // it is disposed only then.
            surfaces.ForEach(x => x.Dispose());
            if (surfaces.Count > 1)
                surface.Dispose();
            plane.Dispose();
            direction.Dispose();
            dynSolid.Dispose();
            return loop;
        }

        /// <summary>
        /// Returns the start point (parameter 0) of each edge, so a box's 12 edges give 12 points
        /// with corners repeated; a null or edgeless solid gives an empty list.
        /// </summary>
        internal static List<XYZ> GetSolidEdgePoints(Solid solid)
        {
            var points = new List<XYZ>();
            if (solid == null || solid.Edges.IsEmpty)
            {
                return points;
            }
            foreach (Edge edge in solid.Edges)
            {
                points.Add(edge.Evaluate(0));
            }

            return points;
        }

        /// <summary>
        /// Appends id under the group's key when any item in the group satisfies predicate,
        /// creating the list on first use. Ids are not de-duplicated, so the same id passed twice
        /// is stored twice.
        /// </summary>
        internal static void CheckAndAddElement(
            IGrouping<ElementId, LevelAlignment> group,
            Func<LevelAlignment, bool> predicate,
            long id,
            ref Dictionary<ElementId, List<long>> map)
        {
            if (!group.Any(predicate))
            {
                return;
            }

            if (!map.ContainsKey(group.Key))
            {
                map.Add(group.Key, new List<long>() { id });
                return;
            }
            map[group.Key].Add(id);
        }

        /// <summary>
        /// Formats a length in Revit internal units as text using the project's length format. When
        /// that format has no unit symbol, the first non-empty symbol valid for
        /// DynamoCoreExtensionsBTsut.Converter.LengthUnitTypeId is used so the text carries a unit
        /// label.
        /// </summary>
        internal static string GetProjectUnitsFormat(double value)
        {
            var formatOptions = RevitShared.Document.GetUnits().GetFormatOptions(SpecTypeId.Length);
            var symbol = formatOptions.GetSymbolTypeId();

            if (symbol.Empty())
            {
                var temp = FormatOptions.GetValidSymbols(DynamoCoreExtensionsBTsut.Converter.LengthUnitTypeId).FirstOrDefault(x => !x.Empty());
                if (temp != null)
                {
                    symbol = temp;
                }
            }

            formatOptions.SetSymbolTypeId(symbol);

            var fvo = new FormatValueOptions();
            fvo.SetFormatOptions(formatOptions);
            return UnitFormatUtils.Format(RevitShared.Document.GetUnits(), SpecTypeId.Length, value, false, fvo);
        }

        /// <summary>
        /// Maps each physical id to the first analytical id associated with it, drops those with
        /// none, and sorts by id value, so positions no longer match the input. Example: physical
        /// ids mapping to 900, nothing and 450 give [450, 900]. No association manager gives an
        /// empty list.
        /// </summary>
        internal static List<ElementId> GetAnalyticalElemIdsFromPhysical(List<ElementId> physicalIds)
        {
            List<ElementId> analyticalIds = new List<ElementId>();

            AnalyticalToPhysicalAssociationManager assocMngr =
            AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (assocMngr == null)
            {
                return analyticalIds;
            }
            analyticalIds =
                physicalIds
                .Select(physicalId => assocMngr.GetAssociatedElementIds(physicalId).FirstOrDefault())
                .Where(analyticalElemIds => analyticalElemIds != null)
                .OrderBy(x => x.Value).ToList();

            return analyticalIds;
        }
    }
}
