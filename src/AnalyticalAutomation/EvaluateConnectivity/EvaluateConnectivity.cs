/*
 * Checks the analytical model of the active Revit document against the physical model, linking the
 * two through the document's AnalyticalToPhysicalAssociationManager and exposing each check as a
 * Dynamo node. The finder methods each take Dynamo-wrapped analytical nodes or panels and return
 * sorted lists of ElementIds for one kind of situation: wall or column nodes that may need a
 * boundary condition, nodes lying close to each other, beam nodes on floors near other elements,
 * touching physical elements whose analytical elements are not linked, opening nodes and floor
 * corner nodes. Two report methods take those results and append text to a file;
 * AnalyticalModelConnectivityRaport also returns a dictionary for later nodes and uses the private
 * helper GetUnconnNodesThatNeedBC. Every method reads RevitShared.Document, and several also use
 * its active view, so results depend on what that view shows. The finders must run before the
 * report methods, which only consume their outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AnalyticalAutomation.Utilities;
using DynamoRevitExtensionsBTsut.DynHelpers;
using Autodesk.DesignScript.Runtime;
using Dynamo.Graph.Nodes;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using RevitExtensionsBTsut;
using RevitServices.Persistence;
using Revit.GeometryConversion;
using DynamoCoreExtensionsBTsut;


namespace AnalyticalAutomation.EvaluateConnectivity
{
    /// <summary>
    /// Holds no fields, so every node call builds its bounding box maps, sets and caches again from
    /// the current document.
    /// </summary>
    public static class EvaluateConnectivity
    {
        /// <summary>
        /// Looks at every input reference point and the walls and columns connected to it, and
        /// records the element when the node lies in the element's lower half, no boundary
        /// condition on the element's analytical counterpart touches the node, and no neighbour
        /// below acts as a support. The result holds the keys "TotalNodes" and "UnconnectedNodes"
        /// only when at least one element was found. Both lists hold physical element ids, not node
        /// ids.
        /// </summary>
        [NodeName("Find nodes that need Boundary Condition")]
        [NodeCategory("EvaluateConnectivity")]
        [IsVisibleInDynamoLibrary(true)]
        public static Dictionary<string, List<ElementId>> FindElementsThatNeedBC(List<Revit.Elements.Element> analyticalNodes)
        {
            // Returned empty on every early exit, so callers test for the keys and do not rely on
            // their presence.
            Dictionary<string, List<ElementId>> result = new Dictionary<string, List<ElementId>>();

            // A null or empty input list gives an empty dictionary and does no document work.
            if (analyticalNodes == null || analyticalNodes.Count == 0)
                return result;

            // The association manager maps physical and analytical elements in both directions;
            // every later step needs it.
            var assocManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (assocManager == null)
                return result;

            // These five categories make up the box map used in the support search, so floors and
            // framing can count as supports below even though only walls and columns are
            // evaluated.
            List<BuiltInCategory> catBuiltInGeo = new List<BuiltInCategory>();

            catBuiltInGeo.Add(BuiltInCategory.OST_Walls);
            catBuiltInGeo.Add(BuiltInCategory.OST_Columns);
            catBuiltInGeo.Add(BuiltInCategory.OST_StructuralColumns);
            catBuiltInGeo.Add(BuiltInCategory.OST_Floors);
            catBuiltInGeo.Add(BuiltInCategory.OST_StructuralFraming);

            // A separate box map of boundary conditions is used to find those lying at a node.
            List<BuiltInCategory> catBuiltInBC = new List<BuiltInCategory>()
            {
                BuiltInCategory.OST_BoundaryConditions
            };

            // store bbs for columns, walls, etc (InflateType.BottomOnly)
            InflateOptions opt = new InflateOptions(InflateType.BottomOnly);

            // Built once per call and reused for every node, so the cost does not grow with
            // repeated category scans.
            Dictionary<ElementId, BoundingBoxXYZ> geoBBs = AdjustmentUtilities.GetElementsBoundingBoxMap(catBuiltInGeo);
            if (geoBBs == null)
                return result;

            // A null map from either lookup ends the call with the empty dictionary.
            Dictionary<ElementId, BoundingBoxXYZ> bcBBs = AdjustmentUtilities.GetElementsBoundingBoxMap(catBuiltInBC);
            if (bcBBs == null)
                return result;

            // Sets, so an element reached from several nodes is recorded once.
            HashSet<ElementId> allBCNeededIds = new HashSet<ElementId>();
            HashSet<ElementId> unconnectedNodesThatNeedBC = new HashSet<ElementId>();

            // Tolerance in Revit internal length units; it sizes the node box and relaxes the
            // height comparisons.
            double epsilon = 0.0001;

            foreach (var analyticalNode in analyticalNodes)
            {
                // The null-conditional also skips null entries; any element other than a
                // ReferencePoint is ignored.
                if (analyticalNode?.InternalElement is not ReferencePoint analyticalRefPt)
                    continue;

                // The node height drives both the lower-half test and the support test further
                // down.
                double nodeZ = analyticalRefPt.Position.Z;

                // store bbs used for intersection -> refPt + epsilon
                XYZ minPt = analyticalRefPt.Position;
                // The node is turned into a tiny cube 0.0002 units wide, centred on its position,
                // so it can be intersected with the boundary condition box map.
                XYZ maxPt = analyticalRefPt.Position;
                minPt = new XYZ(minPt.X - epsilon, minPt.Y - epsilon, minPt.Z - epsilon);
                maxPt = new XYZ(maxPt.X + epsilon, maxPt.Y + epsilon, maxPt.Z + epsilon);
                BoundingBoxXYZ refPtBB = new BoundingBoxXYZ
                {
                    Min = minPt,
                    Max = maxPt
                };

                // get connected elements
                HashSet<ElementId> connectedInObj = new HashSet<ElementId>();
                HashSet<ElementId> connectedGeo = new HashSet<ElementId>();

                // Fills the two sets passed in; connectedGeo receives the ids that are resolved
                // below as physical elements, and a node with none of them is skipped.
                EvaluationUtilities.GetConnectedElements(analyticalRefPt, connectedInObj, connectedGeo, assocManager);

                // check if there is connection
                if (connectedGeo == null || connectedGeo.Count == 0)
                    continue;

                // Each connected physical element is judged on its own, so one node can add
                // several elements to the result.
                foreach (ElementId geo in connectedGeo)
                {
                    // get Element
                    var el = RevitShared.Document.GetElement(geo);

                    // check if valid
                    if (el == null)
                        continue;

                    // only walls and columns are checked
                    BuiltInCategory geoCat = el.Category.BuiltInCategory;
                    // Floors and framing pass the connection step but are dropped here; only
                    // architectural columns, structural columns and walls go on.
                    if (geoCat != BuiltInCategory.OST_Walls && geoCat != BuiltInCategory.OST_Columns && geoCat != BuiltInCategory.OST_StructuralColumns)
                        continue;

                    // The box comes from the active view, and a null box skips the element.
                    BoundingBoxXYZ geoBB = el.get_BoundingBox(RevitShared.Document.ActiveView);
                    if (geoBB == null)
                        continue;
                    // Example: a column from Z = 0 to Z = 10 has height 10; a node at Z = 4
                    // passes, since |0 - 4| = 4 ≤ 5.0001, while a node at Z = 10 is skipped. The
                    // absolute value also lets a node below the base pass when it is within half
                    // the height.
                    double geoHeight = Math.Abs(geoBB.Max.Z - geoBB.Min.Z);

                    // the node has to be in the lower half of the element
                    if (Math.Abs(geoBB.Min.Z - nodeZ) > geoHeight / 2 + epsilon)
                        continue;

                    // check if a boundary condition is already placed on the node
                    List<ElementId> closeBCIds = Extensions.GetIntersections(refPtBB, bcBBs);
                    // A boundary condition counts only when its box touches the node box and it is
                    // hosted on one of this physical element's analytical counterparts; a
                    // condition at the same point on another element does not stop the element
                    // being reported.
                    bool hasBC = false;
                    foreach (ElementId bcId in closeBCIds)
                    {
                        if (RevitShared.Document.GetElement(bcId) is BoundaryConditions bc && assocManager.GetAssociatedElementIds(geo).Contains(bc.HostElementId))
                        {
                            hasBC = true;
                            break;
                        }
                    }

                    if (hasBC)
                        continue;

                    // check if the element sits on another element
                    List<ElementId> closeGeoIds = Extensions.GetIntersections(AdjustmentUtilities.AdjustBoundingBox(opt, geoBB), geoBBs);
                    // The element's box is inflated with the BottomOnly option before the search,
                    // so neighbours around its base are found; its own id is removed because its
                    // own box meets itself.
                    closeGeoIds.Remove(geo);

                    // A neighbour becomes a support once it exists and has analytical
                    // counterparts, and loses that status when any of their nodes, other than this
                    // node, lies more than epsilon above this node. Example: with a node at Z = 3,
                    // a beam whose nodes are at Z = 3 supports it, while a wall with nodes at Z =
                    // 0 and Z = 6 does not.
                    bool supportedBelow = false;
                    foreach (ElementId closeGeoId in closeGeoIds)
                    {
                        if (RevitShared.Document.GetElement(closeGeoId) == null)
                            continue;

                        // A neighbour with no analytical counterpart cannot support the element
                        // and is passed over.
                        ISet<ElementId> closeAnalyticalIds = assocManager.GetAssociatedElementIds(closeGeoId);
                        if (closeAnalyticalIds.Count == 0)
                            continue;

                        supportedBelow = true;
                        foreach (ElementId closeAnalyticalId in closeAnalyticalIds)
                        {
                            if (RevitShared.Document.GetElement(closeAnalyticalId) is not AnalyticalElement closeAnalyticalElem)
                                continue;

                            ISet<ElementId> closeAnalyticalNodes = EvaluationUtilities.GetAnalyticalNodes(closeAnalyticalElem);
                            // Leaves this node out of the height test for the neighbour's nodes.
                            closeAnalyticalNodes.Remove(analyticalRefPt.Id);

                            foreach (ElementId closeNodeId in closeAnalyticalNodes)
                            {
                                // Only a node higher by more than epsilon breaks the support;
                                // nodes at the same height or below keep it.
                                if (RevitShared.Document.GetElement(closeNodeId) is ReferencePoint closeNode && closeNode.Position.Z - epsilon > nodeZ)
                                {
                                    supportedBelow = false;
                                    break;
                                }
                            }

                            // One raised node in any of the neighbour's analytical elements
                            // rejects the whole neighbour, and the search moves to the next
                            // neighbour.
                            if (!supportedBelow)
                                break;
                        }

                        if (supportedBelow)
                            break;
                    }

                    // The first neighbour that qualifies ends the search, and the element needs no
                    // boundary condition.
                    if (supportedBelow)
                        continue;

                    // Elements whose node has this parameter equal to 0 also go into the
                    // unconnected set, so that set is a subset of the total set.
                    if (analyticalNode.InternalElement.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() == 0)
                        unconnectedNodesThatNeedBC.Add(el.Id);

                    // Both sets hold the physical element id, not the node id.
                    allBCNeededIds.Add(el.Id);
                }
            }

            if (allBCNeededIds.Count > 0)
            {
                // Sorting by the integer id value gives a stable order; the report methods read
                // these two keys.
                result.Add("TotalNodes", allBCNeededIds.OrderBy(x => x.Value).ToList());
                result.Add("UnconnectedNodes", unconnectedNodesThatNeedBC.OrderBy(x => x.Value).ToList());
            }

            return result;
        }

        /// <summary>
        /// Maps each given id to the first analytical element associated with it. For a column role
        /// it keeps the lowest reference point, and for a wall role the nodes at the ends of the
        /// lowest contour curve, but in both cases only when the node's parameter is 0. Returns
        /// node ids unsorted, and a node reached from two inputs appears twice.
        /// </summary>
        private static List<ElementId> GetUnconnNodesThatNeedBC(List<ElementId> physicalElems)
        {
            List<ElementId> unconnectedNodesThatNeedBC = new List<ElementId>();
            var assocManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (assocManager == null)
                return unconnectedNodesThatNeedBC;

            // FirstOrDefault yields null for an id with no association, and those nulls are
            // filtered out; any further associated ids are ignored.
            List<ElementId> analyticalElemIdsAssociated = physicalElems
                .Select(physicalId => assocManager.GetAssociatedElementIds(physicalId).FirstOrDefault())
                .Where(analyticalElemId => analyticalElemId != null)
                .ToList();

            if (analyticalElemIdsAssociated == null)
                return unconnectedNodesThatNeedBC;

            foreach (var analyticalElemId in analyticalElemIdsAssociated)
            {
                var analyticalElem = RevitShared.Document.GetElement(analyticalElemId) as AnalyticalElement;
                if (analyticalElem == null)
                    continue;

                // Roles other than column and wall add nothing.
                if (analyticalElem.StructuralRole == AnalyticalStructuralRole.StructuralRoleColumn)
                {
                    // Example: a column with nodes at Z = 0 and Z = 12 gives the node at Z = 0.
                    var analyticalRefPt = EvaluationUtilities.GetAnalyticalNodes(analyticalElem)
                        .Select(x => RevitShared.Document.GetElement(x) as ReferencePoint)
                        .Where(elem => elem != null)
                        .OrderBy(x => x.Position.Z)
                        .FirstOrDefault();

                    if (analyticalRefPt != null && analyticalRefPt.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() == 0)
                    {
                        unconnectedNodesThatNeedBC.Add(analyticalRefPt.Id);
                    }
                }
                else if (analyticalElem.StructuralRole == AnalyticalStructuralRole.StructuralRoleWall)
                {
                    // A wall-role element is treated as an AnalyticalPanel so that its outer
                    // contour can be read.
                    var panelLines = (analyticalElem as AnalyticalPanel).GetOuterContour();
                    if (panelLines == null)
                        continue;

                    // Evaluate(0.5, true) takes each curve's midpoint by normalized parameter. For
                    // a vertical rectangle from Z = 0 to Z = 10, the bottom edge midpoint lies at
                    // Z = 0, the sides at Z = 5 and the top at Z = 10, so the bottom edge is
                    // chosen.
                    var curveToSearch = panelLines.OfType<Curve>().OrderBy(x => x.Evaluate(0.5, true).Z).Where(x => x != null).FirstOrDefault();
                    List<ReferencePoint> analyticalNodes = EvaluationUtilities.GetAnalyticalNodes(analyticalElem)
                        .Select(elemId => RevitShared.Document.GetElement(elemId) as ReferencePoint)
                        .Where(elem => elem != null)
                        .OrderBy(elem => elem.Position.Z).ToList();

                    // The nodes are sorted by height, so the bottom ones are tried first, and the
                    // loop stops once both ends are matched.
                    bool matchedStart = false;
                    bool matchedEnd = false;

                    foreach (var point in analyticalNodes)
                    {
                        if (matchedStart && matchedEnd)
                            break;
                        // IsAlmostEqualTo compares positions within Revit's default tolerance; the
                        // else-if keeps one node from counting for both ends.
                        if (point.Position.IsAlmostEqualTo(curveToSearch.GetEndPoint(0)))
                        {
                            matchedStart = true;
                            if (point.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() == 0)
                            {
                                unconnectedNodesThatNeedBC.Add(point.Id);
                            }
                        }
                        else if (point.Position.IsAlmostEqualTo(curveToSearch.GetEndPoint(1)))
                        {
                            matchedEnd = true;
                            if (point.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() == 0)
                            {
                                unconnectedNodesThatNeedBC.Add(point.Id);
                            }
                        }
                    }
                }
            }

            // Empty when the manager is missing or no node matches.
            return unconnectedNodesThatNeedBC;
        }

        /// <summary>
        /// Groups reference points that lie within tolerance of each other, along each axis, and
        /// returns one sorted list of connected physical element ids per group. Returns null for
        /// null or empty input or a missing manager, and an empty list when the box map is null.
        /// </summary>
        [NodeName("Find Close Nodes")]
        [NodeCategory("Evaluate")]
        [IsVisibleInDynamoLibrary(true)]
        public static List<List<ElementId>> FindCloseNodes(List<Revit.Elements.Element> analyticalNodes, double tolerance)
        {
            if (analyticalNodes == null || analyticalNodes.Count == 0)
                return null;

            var assocManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (assocManager == null)
                return null;

            List<List<ElementId>> physicalNodesIdToConnect = new List<List<ElementId>>();
            // Visited set: a node found as a neighbour never starts its own group. Grouping is not
            // transitive, so a node C near B but not A starts a group that also holds B's
            // elements.
            HashSet<ElementId> analyticalNodesToCheck = new HashSet<ElementId>();

            // The box map against which every node's tolerance box is tested; it is built once per
            // call.
            Dictionary<ElementId, BoundingBoxXYZ> analyticalBBs = AdjustmentUtilities.GetElementsBoundingBoxMap(null, analyticalNodes);
            if (analyticalBBs == null)
                return physicalNodesIdToConnect;

            foreach (Revit.Elements.Element analyticalNode in analyticalNodes)
            {
                if (analyticalNode == null ||
                    analyticalNode.InternalElement is not ReferencePoint ||
                    analyticalNodesToCheck.Contains(analyticalNode.InternalElement.Id))
                    continue;

                // add first node to the set of elements to check
                analyticalNodesToCheck.Add(analyticalNode.InternalElement.Id);

                // store bbs used for intersection -> refPt + epsilon
                XYZ minPt = (analyticalNode.InternalElement as ReferencePoint).Position;
                XYZ maxPt = (analyticalNode.InternalElement as ReferencePoint).Position;
                // Tolerance is added directly to internal coordinates. Example: with tolerance
                // 0.1, a node at the origin gets a box from -0.1 to 0.1, which reaches a node at
                // (0.05, 0, 0) but not one at (0.2, 0, 0).
                minPt = new XYZ(minPt.X - tolerance, minPt.Y - tolerance, minPt.Z - tolerance);
                maxPt = new XYZ(maxPt.X + tolerance, maxPt.Y + tolerance, maxPt.Z + tolerance);
                BoundingBoxXYZ refPtBB = new BoundingBoxXYZ
                {
                    Min = minPt,
                    Max = maxPt
                };

                // The node's own box always meets the search box, so its id is removed before
                // testing for neighbours.
                List<ElementId> closeProxAnalyticalElements = Extensions.GetIntersections(refPtBB, analyticalBBs);
                // remove current node
                closeProxAnalyticalElements?.Remove(analyticalNode.InternalElement.Id);

                // get further connected elements and store them if there are any
                if (closeProxAnalyticalElements.Any())
                {
                    // Both sets are shared by the node and all its neighbours, so the group
                    // becomes the union of their connected elements.
                    HashSet<ElementId> connectedInObj = new HashSet<ElementId>();
                    HashSet<ElementId> connectedGeo = new HashSet<ElementId>();

                    // The current node's connections are gathered first, then each neighbour's are
                    // added to the same sets.
                    EvaluationUtilities.GetConnectedElements((analyticalNode.InternalElement) as ReferencePoint, connectedInObj, connectedGeo, assocManager);

                    foreach (var elem in closeProxAnalyticalElements)
                    {
                        // check if valid
                        var analyticalSecondNode = RevitShared.Document.GetElement(elem);
                        if (analyticalSecondNode == null)
                            continue;

                        EvaluationUtilities.GetConnectedElements(analyticalSecondNode as ReferencePoint, connectedInObj, connectedGeo, assocManager);
                        // A neighbour is marked visited even when its elements added nothing; a
                        // group is stored only if connectedGeo ends non-empty.
                        analyticalNodesToCheck.Add(elem);
                    }

                    // final check for data integrity
                    if (connectedGeo.Count > 0)
                        physicalNodesIdToConnect.Add(connectedGeo.OrderBy(x => x.Value).ToList());
                }
            }

            // Asks Revit to free API objects already released after the many temporary points and
            // boxes made above.
            RevitShared.Document.Application.PurgeReleasedAPIObjects();

            return physicalNodesIdToConnect;
        }

        /// <summary>
        /// Finds nodes whose parameter equals 1, whose last connected element is a floor, that
        /// connect to exactly one beam and to no column or wall. A search cube around each one is
        /// used to find other non-floor analytical elements in the active view. Each hit gives a
        /// sorted group of the physical ids of the beam and of the nearby elements. Returns null
        /// for null or empty input or a missing manager.
        /// </summary>
        [NodeName("Beam Nodes on Floor without support")]
        [NodeCategory("EvaluateConnectivity")]
        [IsVisibleInDynamoLibrary(true)]
        public static List<List<ElementId>> BeamNodeOnFloorWithoutSupport(List<Revit.Elements.Element> analyticalNodes)
        {
            if (analyticalNodes == null || analyticalNodes.Count == 0)
                return null;

            List<List<ElementId>> idsOfConnectedNodes = new List<List<ElementId>>();

            var assocManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);

            if (assocManager == null)
                return null;

            foreach (var analyticalNode in analyticalNodes)
            {
                // This check wants the parameter equal to 1, while the other checks here look for
                // 0.
                if (analyticalNode == null || analyticalNode.InternalElement.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() != 1)
                    continue;

                HashSet<ElementId> connectedInObj = new HashSet<ElementId>();
                HashSet<ElementId> connectedGeo = new HashSet<ElementId>();

                EvaluationUtilities.GetConnectedElements((analyticalNode.InternalElement) as ReferencePoint, connectedInObj, connectedGeo, assocManager);

                // check if there is something connected
                if (connectedInObj.Count == 0 || connectedGeo.Count == 0)
                    continue;

                // The floor test uses whichever id Last() returns from the hash set.
                if (RevitShared.Document.GetElement(connectedInObj.Last()) is not AnalyticalElement analyticalElementConnToGeoBeam || analyticalElementConnToGeoBeam.StructuralRole != AnalyticalStructuralRole.StructuralRoleFloor)
                    continue;

                // The flags and the list are gathered in one pass over every connected analytical
                // element.
                bool connectedToBeam = false;
                bool connectedToColumnOrWall = false;
                // A list, so a node touching two beams has count 2 and is skipped by the validity
                // check below.
                ICollection<ElementId> connectedToBeamIds = new List<ElementId>();
                Element connectedElement = null;

                // gather data
                foreach (var connectedId in connectedInObj)
                {
                    if (RevitShared.Document.GetElement(connectedId) is not AnalyticalElement connectedAnalyticalElement)
                        continue;

                    if (connectedAnalyticalElement.StructuralRole == AnalyticalStructuralRole.StructuralRoleBeam)
                    {
                        connectedToBeam = true;
                        connectedToBeamIds.Add(connectedAnalyticalElement.Id);
                        // The beam's physical counterpart, taken as its first associated id, sets
                        // the search size below.
                        connectedElement = RevitShared.Document.GetElement(assocManager.GetAssociatedElementIds(connectedAnalyticalElement.Id).FirstOrDefault());
                    }
                    // Any column or wall connection rules the node out.
                    if(connectedAnalyticalElement.StructuralRole == AnalyticalStructuralRole.StructuralRoleColumn || connectedAnalyticalElement.StructuralRole == AnalyticalStructuralRole.StructuralRoleWall)
                    {
                        connectedToColumnOrWall = true;
                    }
                }

                // check if data is valid
                if (!connectedToBeam || connectedToBeamIds.Count != 1 || connectedElement == null || connectedToColumnOrWall)
                    continue;

                // The node goes on only with exactly one beam, a resolved physical beam and no
                // column or wall.
                List<ElementId> closeProxAnalyticalElements = new List<ElementId>();

                // get dims of the beam
                double epsilon = AdjustmentUtilities.ComputeThickness(connectedElement).Item1;
                // The half-size of the search cube is the first value from ComputeThickness of the
                // beam's physical element; a value of 1.0 gives a 2 × 2 × 2 cube around the node.
                XYZ nodePos = (analyticalNode.InternalElement as ReferencePoint).Position;
                XYZ min = new XYZ(nodePos.X - epsilon, nodePos.Y - epsilon, nodePos.Z - epsilon);
                XYZ max = new XYZ(nodePos.X + epsilon, nodePos.Y + epsilon, nodePos.Z + epsilon);
                Outline outline = new Outline(min, max);

                // The filter keeps elements whose bounding box meets the outline.
                var bbFilter = new BoundingBoxIntersectsFilter(outline);
                // The collector covers only elements in the active view, and the beam itself is
                // excluded.
                FilteredElementCollector intersectingColl = new FilteredElementCollector(RevitShared.Document, RevitShared.Document.ActiveView.Id);
                intersectingColl.OfClass(typeof(AnalyticalElement)).Excluding(connectedToBeamIds).WherePasses(bbFilter);

                if (intersectingColl.Any())
                {
                    foreach(AnalyticalElement elem in intersectingColl)
                    {
                        var role = elem.StructuralRole;
                        // Floors and unset roles are dropped, so the hits that remain have any
                        // other structural role.
                        if (role != AnalyticalStructuralRole.StructuralRoleFloor && role != AnalyticalStructuralRole.StructuralRoleUnset)
                        {
                            closeProxAnalyticalElements.Add(elem.Id);
                        }
                    }
                }

                if(closeProxAnalyticalElements.Count > 0)
                {
                    // The ids are physical ones, because GetAssociatedElementIds on an analytical
                    // id gives its physical counterparts; the beam's come first, then each nearby
                    // element's, before sorting.
                    List<ElementId> groupIds = new List<ElementId>();
                    foreach(ElementId beamId in connectedToBeamIds)
                    {
                        groupIds.AddRange(assocManager.GetAssociatedElementIds(beamId));
                    }
                    foreach(ElementId closeElementIds in closeProxAnalyticalElements)
                    {
                        groupIds.AddRange(assocManager.GetAssociatedElementIds(closeElementIds));
                    }

                    idsOfConnectedNodes.Add(groupIds.OrderBy(x => x.Value).ToList());
                }
            }

            return idsOfConnectedNodes;
        }

        /// <summary>
        /// For each node and each physical element connected to it, it finds physical elements
        /// touching it, using inflated boxes. It records those whose analytical elements are linked
        /// to the node's analytical elements in neither direction. Each record is a sorted group of
        /// those neighbours plus the starting element. Returns an empty list for null input or a
        /// missing manager.
        /// </summary>
        [NodeName("Find close Analytical Elements")]
        [NodeCategory("EvaluateConnectivity")]
        [IsVisibleInDynamoLibrary(true)]
        public static List<List<ElementId>> FindCloseAnalyticalElements(List<Revit.Elements.Element> unconnectedAnalyticalNodes)
        {
            List<List<ElementId>> idsOfConnectedAnalyticalNodes = new List<List<ElementId>>();

            if (unconnectedAnalyticalNodes == null || unconnectedAnalyticalNodes.Count == 0)
                return idsOfConnectedAnalyticalNodes;

            var assocManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);

            if (assocManager == null)
                return idsOfConnectedAnalyticalNodes;

            var opt = new InflateOptions(InflateType.AllAround);

            List<BuiltInCategory> catBuiltInGeo = new List<BuiltInCategory>() { 
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFraming
            };

            // All-around inflated boxes for the five categories, built once and shared by every
            // FindJoinedElements call.
            Dictionary<ElementId, BoundingBoxXYZ> geoBBsInf= AdjustmentUtilities.GetElementsBoundingBoxMap(catBuiltInGeo);

            // A physical element is used as a starting point once per call, even when several
            // nodes reach it.
            HashSet<ElementId> resolvedElems = new HashSet<ElementId>();
            // Cache of connected analytical elements per analytical element id, shared across all
            // nodes, so each element's connections are computed once.
            Dictionary<ElementId, HashSet<ElementId>> hooksForAnalytElems = new Dictionary<ElementId, HashSet<ElementId>>();

            foreach (var analyticalNode in unconnectedAnalyticalNodes)
            {
                if (analyticalNode == null)
                    continue;

                HashSet<ElementId> connectedInObj = new HashSet<ElementId>();
                HashSet<ElementId> connectedGeo = new HashSet<ElementId>();

                EvaluationUtilities.GetConnectedElements((analyticalNode.InternalElement) as ReferencePoint, connectedInObj, connectedGeo, assocManager);

                if (connectedInObj == null || connectedInObj.Count == 0 || connectedGeo == null || connectedGeo.Count == 0)
                    continue;

                // The element is marked as resolved before the null check, so a missing element is
                // also not retried.
                foreach(var physicalId in connectedGeo)
                {
                    if (resolvedElems.Contains(physicalId))
                        continue;

                    resolvedElems.Add(physicalId);

                    List<ElementId> groupToStore = new List<ElementId>();

                    var currentPhysicalElem = RevitShared.Document.GetElement(physicalId);
                    if (currentPhysicalElem is null)
                        continue;

                    // Neighbours are physical elements whose inflated boxes meet this element's,
                    // as returned by FindJoinedElements.
                    List<ElementId> idsCloseEnoughPhysicalElems = AdjustmentUtilities.FindJoinedElements(currentPhysicalElem, geoBBsInf, opt);

                    if (idsCloseEnoughPhysicalElems.Count == 0)
                        continue;

                    // for each physical elem check the connected analytical elems
                    foreach (var idElem in idsCloseEnoughPhysicalElems)
                    {
                        // A neighbour with no analytical counterpart cannot be checked and is
                        // skipped.
                        var analyticalElemsPhysical = assocManager.GetAssociatedElementIds(idElem);

                        // check if there is an analytical counterpart
                        if (analyticalElemsPhysical.Count == 0)
                            continue;

                        // for each analytical elem, keep track of connected nodes, don't find the same one
                        HashSet<ElementId> analyticalNodesHooks = new HashSet<ElementId>();
                        // alreadyChecked is shared by every GetConnectedAnalyticalElements call
                        // for this neighbour, on both the neighbour side and the node side.
                        HashSet<ElementId> alreadyChecked = new HashSet<ElementId>();
                        foreach (var analyElemId in analyticalElemsPhysical)
                        {

                            if (RevitShared.Document.GetElement(analyElemId) is not AnalyticalElement currentAnalElem)
                                continue;

                            // for every analytical element, only connected analytical elements are sought once
                            // the idea is the analytical elements are connected quite fast
                            HashSet<ElementId> alreadyHooks = new HashSet<ElementId>();
                            // A cached set is reused without another call; otherwise the result is
                            // computed and cached under this id.
                            if (hooksForAnalytElems.ContainsKey(analyElemId))
                            {
                                analyticalNodesHooks.UnionWith(hooksForAnalytElems[analyElemId]);
                            }
                            else
                            {
                                EvaluationUtilities.GetConnectedAnalyticalElements(currentAnalElem, assocManager, alreadyHooks, alreadyChecked, false);
                                hooksForAnalytElems.Add(analyElemId, alreadyHooks);
                                analyticalNodesHooks.UnionWith(alreadyHooks);
                            }
                        }

                        // First direction: when any of the node's analytical elements is among the
                        // neighbour's connections, the two are linked and the neighbour is not
                        // stored.
                        if (connectedInObj.Intersect(analyticalNodesHooks).Any())
                            continue;

                        // check if the node is not already connected to others
                        HashSet<ElementId> analyticalConnNodesHooks = new HashSet<ElementId>();
                        foreach (var connNode in connectedInObj)
                        {
                            if (RevitShared.Document.GetElement(connNode) is not AnalyticalElement currentConnAnalElem)
                                continue;

                            // for every analytical element, only connected analytical elements are sought once
                            // the idea is the analytical elements are connected quite fast

                            HashSet<ElementId> alreadyHooks = new HashSet<ElementId>();
                            if (hooksForAnalytElems.ContainsKey(connNode))
                            {
                                analyticalConnNodesHooks.UnionWith(hooksForAnalytElems[connNode]);
                            }
                            else
                            {
                                EvaluationUtilities.GetConnectedAnalyticalElements(currentConnAnalElem, assocManager, alreadyHooks, alreadyChecked, false);
                                hooksForAnalytElems.Add(connNode, alreadyHooks);
                                analyticalConnNodesHooks.UnionWith(alreadyHooks);
                            }
                        }

                        // Second direction: when the neighbour's analytical elements are among the
                        // connections of the node's elements, the pair is also treated as linked.
                        if (analyticalConnNodesHooks.Intersect(analyticalElemsPhysical).Any())
                            continue;

                        // none of the above, it is a situation we need to store
                        groupToStore.Add(idElem);
                    }

                    // check if there even is a group to store
                    if (groupToStore.Count == 0)
                        continue;

                    // The starting element is added only when at least one neighbour qualified,
                    // and the group is sorted by id value.
                    groupToStore.Add(physicalId);
                    idsOfConnectedAnalyticalNodes.Add(groupToStore.OrderBy(x => x.Value).ToList());
                }
            }
            return idsOfConnectedAnalyticalNodes;
        }

        /// <summary>
        /// For each analytical element it takes the first associated physical element and its
        /// actual location curve, then writes log lines. For family instances it builds a solid
        /// from the symbol's base loop, by extrusion for lines and by sweep for arcs and elliptical
        /// arcs, and checks the analytical member's curve against it. For host objects it unions
        /// their solids without cutouts and intersects them with the panel surface. Messages are
        /// sorted and appended to the file, and the method returns nothing.
        /// </summary>
        [NodeName("Evaluate Analytical Element")]
        [NodeCategory("Evaluate")]
        [IsVisibleInDynamoLibrary(true)]
        public static void EvaluateAnalyticalElement(List<Revit.Elements.Element> analyticalElements, string logFilePath, bool displaySolid = false)
        {
            // A null or empty path ends the call before any log is built.
            if (analyticalElements == null || analyticalElements.Count == 0 || string.IsNullOrEmpty(logFilePath))
                return;

            var assocManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (assocManager == null)
                return;

            List<string> strLog = new List<string>();

            foreach (Revit.Elements.Element aElem in analyticalElements)
            {
                if (aElem == null)
                    continue;

                // Only the first associated physical id is used.
                var physicalId = assocManager.GetAssociatedElementIds(aElem.InternalElement.Id);
                if (physicalId.Count == 0)
                    continue;

                Element physicalElem = RevitShared.Document.GetElement(physicalId.FirstOrDefault());
                if (physicalElem == null)
                    continue;

                // The Dynamo wrapper feeds GetActualLocation, and its Id appears in every log
                // message.
                var protoElem = Revit.Elements.ElementWrapper.ToDSType(physicalElem, true);

                // A null location curve skips the element with no message.
                var curvePhys = AnalyticalAutomation.RevitElements.Element.GetActualLocation(protoElem, out ActualLocationHelpers.LocationError error, out string msg);

                if (curvePhys == null)
                    continue;


                // for elements that are family instances, a solid is built from the symbol's base loop
                // along the location of the physical elem
                if (physicalElem is FamilyInstance physicalFamilyInstance)
                {
                    Autodesk.Revit.DB.Solid soL = null;
                    // check if intersection with the analytical member is valid
                    Autodesk.Revit.DB.Options opL = new Autodesk.Revit.DB.Options() { DetailLevel = ViewDetailLevel.Fine };
                    // The profile loop is read from the family symbol at fine detail and then
                    // moved onto the instance.
                    CurveLoop loop = EvaluationUtilities.GetBaseLoopFromSymbol(physicalFamilyInstance.Symbol, opL);

                    // Invalid ids for material and graphics style are passed, so the solid carries
                    // no material or style.
                    SolidOptions solOpt = new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);

                    // for lines, we can just translate the loop
                    if (curvePhys is Autodesk.DesignScript.Geometry.Line line)
                    {
                        // Edge points of the instance's own solids are sorted along upNormal, so
                        // the first is the lowest and the last the highest in that direction.
                        List<XYZ> edgePoints = DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt.Extensions.GetRvtElementSolids(physicalFamilyInstance, opL).SelectMany(EvaluationUtilities.GetSolidEdgePoints).ToList();
                        // upNormal serves both as the sort direction and as the extrusion
                        // direction.
                        XYZ upNormal = Revit.GeometryConversion.GeometryPrimitiveConverter.ToXyz(line.GetDefaultNormal(0), false);
                        edgePoints.Sort(new SortPointsByDir(upNormal));

                        XYZ bottomPt = edgePoints[0];
                        XYZ topPt = edgePoints[edgePoints.Count - 1];

                        // The plane passes through the lowest point and is normal to upNormal.
                        Plane planeBB = Plane.CreateByNormalAndOrigin(upNormal, bottomPt);
                        // The extrusion length is the distance of the top point from that plane.
                        // Example: a bottom at (0,0,0) and a top at (1,0,10) with upNormal along Z
                        // give a length of 10.
                        var length = DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt.Extensions.ProjectOnPlane(topPt, planeBB, planeBB.Normal).DistanceTo(topPt);
                        // The line's start point is projected onto the base plane to become the
                        // loop origin.
                        XYZ newStartPt = DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt.Extensions.ProjectOnPlane(line.StartPoint.ToXyz(true), planeBB, planeBB.Normal);
                        Transform tr = physicalFamilyInstance.GetTotalTransform();
                        // The instance's full transform keeps its rotation, with the origin
                        // replaced so the loop lands on the base plane.
                        tr.Origin = newStartPt;
                        loop.Transform(tr);

                        try
                        {
                            // A failed extrusion leaves the solid null; the inside check is then
                            // skipped, but length and orientation are still logged.
                            soL = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>() { loop }, upNormal, length, solOpt);
                        }
                        catch (Exception)
                        {
                            soL = null;
                        }
                    }
                    else if (curvePhys is Autodesk.DesignScript.Geometry.Arc arc)
                    {
                        // A frame is built at the curve start: nx from the default normal, ny =
                        // curve normal × nx, nz = nx × ny. The profile loop is placed in that
                        // frame.
                        Autodesk.Revit.DB.Transform tro = Autodesk.Revit.DB.Transform.Identity;
                        XYZ nx = Revit.GeometryConversion.GeometryPrimitiveConverter.ToXyz(curvePhys.GetDefaultNormal(0), false);
                        XYZ ny = Revit.GeometryConversion.GeometryPrimitiveConverter.ToXyz((curvePhys as Autodesk.DesignScript.Geometry.Curve).Normal, false).CrossProduct(nx);
                        XYZ nz = nx.CrossProduct(ny);
                        tro.set_Basis(0, nx);
                        tro.set_Basis(1, ny);
                        tro.set_Basis(2, nz);
                        tro.Origin = Revit.GeometryConversion.GeometryPrimitiveConverter.ToXyz((curvePhys as Autodesk.DesignScript.Geometry.Curve).StartPoint, true);
                        loop.Transform(tro);

                        try
                        {
                            Curve revitCurv = arc.ToRevitType(true);
                            Autodesk.Revit.DB.CurveLoop loopPath = Autodesk.Revit.DB.CurveLoop.Create(new List<Autodesk.Revit.DB.Curve>() { revitCurv });

                            // The profile is attached to the first path curve at parameter 0 and
                            // swept along the converted arc.
                            soL = GeometryCreationUtilities.CreateSweptGeometry(loopPath, 0, 0, new List<CurveLoop>() { loop });
                        }
                        catch (Exception)
                        {
                            soL = null;
                        }
                    }
                    else if (curvePhys is Autodesk.DesignScript.Geometry.EllipseArc eArc)
                    {
                        // Same frame and sweep steps as the arc branch, applied to an elliptical
                        // arc.
                        Autodesk.Revit.DB.Transform tro = Autodesk.Revit.DB.Transform.Identity;
                        XYZ nx = Revit.GeometryConversion.GeometryPrimitiveConverter.ToXyz(curvePhys.GetDefaultNormal(0), false);
                        XYZ ny = Revit.GeometryConversion.GeometryPrimitiveConverter.ToXyz((curvePhys as Autodesk.DesignScript.Geometry.Curve).Normal, false).CrossProduct(nx);
                        XYZ nz = nx.CrossProduct(ny);
                        tro.set_Basis(0, nx);
                        tro.set_Basis(1, ny);
                        tro.set_Basis(2, nz);
                        tro.Origin = Revit.GeometryConversion.GeometryPrimitiveConverter.ToXyz((curvePhys as Autodesk.DesignScript.Geometry.Curve).StartPoint, true);
                        loop.Transform(tro);

                        try
                        {
                            Curve revitCurv = eArc.ToRevitType(true);
                            Autodesk.Revit.DB.CurveLoop loopPath = Autodesk.Revit.DB.CurveLoop.Create(new List<Autodesk.Revit.DB.Curve>() { revitCurv });

                            soL = GeometryCreationUtilities.CreateSweptGeometry(loopPath, 0, 0, new List<CurveLoop>() { loop });
                        }
                        catch (Exception)
                        {
                            soL = null;
                        }
                    }
                    else
                    {
                        // Other curve types get no solid, so only the length and orientation
                        // checks run.
                        soL = null;
                    }

                    if (soL != null && displaySolid)
                    {
                        EvaluationUtilities.DebugDrawSolid(soL);
                    }

                    // Only analytical members are checked in this branch; other analytical types
                    // whose physical element is a family instance add no messages.
                    if (aElem.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalMember analyticalMember)
                    {
                        var curveAn = analyticalMember.GetCurve();
                        if (soL != null)
                        {
                            // CurveSegmentsInside keeps the parts of the curve inside the solid;
                            // none means the member lies fully outside.
                            var inters = soL.IntersectWithCurve(curveAn, new SolidCurveIntersectionOptions() { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });

                            if (inters == null || inters.SegmentCount == 0)
                            {
                                strLog.Add(@$"The analytical member is completely outside of the physical element boundaries with id: {protoElem.Id}");
                            }
                        }

                        // Formats the internal length in the document's display units.
                        var analyticalLengthStr = UnitFormatUtils.Format(RevitShared.Document.GetUnits(), SpecTypeId.Length, curveAn.Length, false);

                        strLog.Add(@$"The length of the analytical member associated with the physical counterpart with id :{protoElem.Id} is {analyticalLengthStr}");

                        // check direction is almost parallel
                        var dir1 = Revit.GeometryConversion.RevitToProtoCurve.ToProtoType(curveAn, true, null).GetDefaultNormal(0);
                        var dir2 = curvePhys.GetDefaultNormal(0);
                        if (!dir1.IsAlmostParallel(dir2))
                        {
                            strLog.Add(@$"The orientation of the analytical member is not the same as its physical counterpart with id: {protoElem.Id}");
                            continue;
                        }
                    }
                }
                else
                {
                    // Physical elements that are neither family instances nor host objects are
                    // skipped.
                    if (physicalElem is not Autodesk.Revit.DB.HostObject hostObject)
                        continue;

                    // get geom of physical elem without opening cutouts
                    IList<Autodesk.Revit.DB.Solid> geoms = hostObject.SuppsRvt().GetGeometryWithoutCutOuts();

                    if (geoms.Count == 0)
                        continue;

                    if(displaySolid)
                    {
                        foreach(var geom in geoms)
                            EvaluationUtilities.DebugDrawSolid(geom);
                    }

                    // Revit solids are converted to Dynamo solids so that a single union can be
                    // intersected with the Dynamo surface.
                    var converted = geoms.Select(x => x.ToProtoType(true)).ToList();

                    var union = Autodesk.DesignScript.Geometry.Solid.ByUnion(converted);

                    if(union is null)
                        continue;

                    if(aElem.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalPanel analyticalPanel)
                    {
                        // The panel's outer contour is turned into a surface; a null surface skips
                        // the element.
                        var srf = analyticalPanel.GetOuterContour().SuppsDynRvt().GetSurface(true);
                        if (srf is null)
                            continue;

                        // An empty intersection logs that the panel lies fully outside the
                        // physical element, and the area and orientation are still logged after
                        // it.
                        var intersections = union.Intersect(srf);
                        if(intersections is null || intersections.Length == 0)
                        {
                            strLog.Add(@$"The analytical panel is completely outside of the physical element boundaries with id: {protoElem.Id}");
                        }

                        // The surface area is converted before being formatted as an area in the
                        // document's units.
                        var analyticalAreaStr = UnitFormatUtils.Format(RevitShared.Document.GetUnits(), SpecTypeId.Area, srf.Area.ToRevit().ToRevit(), false);

                        strLog.Add(@$"The area of the analytical panel associated with the physical counterpart with id :{protoElem.Id} is {analyticalAreaStr}");

                        var dir1 = srf.GetDefaultNormal(0);
                        var dir2 = curvePhys.GetDefaultNormal(0);
                        if (!dir1.IsAlmostParallel(dir2))
                        {
                            strLog.Add(@$"The orientation of the analytical panel is not the same as its physical counterpart with id: {protoElem.Id}");
                            continue;
                        }
                    }
                }
            }

            // Default string sort, so messages are grouped by their leading text rather than by
            // element.
            strLog.Sort();

            // Opened in append mode, so earlier file content is kept.
            using (var writer = new System.IO.StreamWriter(logFilePath, true))
            {
                strLog.ForEach(writer.WriteLine);
            }
        }

        /// <summary>
        /// Collects the nodes of every analytical opening in the given panels and returns them
        /// sorted by id value. The list is not deduplicated, so a node shared by two openings
        /// appears twice. Null or empty input gives an empty list.
        /// </summary>
        [NodeName("Find Analytical Opening Nodes")]
        [NodeCategory("EvaluateConnectivity")]
        [IsVisibleInDynamoLibrary(true)]
        public static List<ElementId> CountOpeningNodes(List<Revit.Elements.Element> analyticalPanels)
        {
            List<ElementId> result = new List<ElementId>();

            if (analyticalPanels == null || analyticalPanels.Count == 0)
                return result;

            foreach (var analyticalPanel in analyticalPanels)
            {
                // check for element validity
                if (analyticalPanel.InternalElement is not Autodesk.Revit.DB.Structure.AnalyticalPanel panel)
                    continue;

                // get the openings of the panels of type void
                var voidOpeningsIds = panel.GetAnalyticalOpeningsIds();
                // Panels without openings add nothing.
                if (voidOpeningsIds == null || voidOpeningsIds.Count == 0)
                    continue;

                foreach (var voidOpeningId in voidOpeningsIds)
                {
                    // check for element validity
                    if (RevitShared.Document.GetElement(voidOpeningId) is not AnalyticalElement analElem)
                        continue;

                    // get the analytical nodes
                    ISet<ElementId> analyticalNodes = EvaluationUtilities.GetAnalyticalNodes(analElem);

                    // check if valid
                    if (analyticalNodes == null || analyticalNodes.Count == 0)
                        continue;

                    // All nodes of the opening are added, whatever their parameter value.
                    result.AddRange(analyticalNodes);
                }
            }

            return result.OrderBy(x => x.Value).ToList();
        }

        /// <summary>
        /// For panels with a floor or unset role, it collects the nodes whose parameter is 0,
        /// sorted by id value. A node shared by two panels is added twice.
        /// </summary>
        [NodeName("Find Floor Corners Nodes")]
        [NodeCategory("EvaluateConnectivity")]
        [IsVisibleInDynamoLibrary(true)]
        public static List<ElementId> CountUnconnectedFloorCorners(List<Revit.Elements.Element> analyticalPanels)
        {
            List<ElementId> result = new List<ElementId>();

            if (analyticalPanels == null || analyticalPanels.Count == 0)
                return result;

            foreach (var analyticalPanel in analyticalPanels)
            {
                // check for element validity
                if (analyticalPanel.InternalElement is not Autodesk.Revit.DB.Structure.AnalyticalPanel panel)
                    continue;

                // Panels with an unset role are treated the same as floors; walls and other roles
                // are skipped.
                if(panel.StructuralRole == AnalyticalStructuralRole.StructuralRoleFloor ||
                    panel.StructuralRole == AnalyticalStructuralRole.StructuralRoleUnset)
                {
                    // get analytical nodes
                    ISet<ElementId> analyticalNodes = EvaluationUtilities.GetAnalyticalNodes(panel);

                    // check if valid
                    if (analyticalNodes == null || analyticalNodes.Count == 0)
                        continue;

                    foreach (var analNodeId in analyticalNodes)
                    {
                        Element analRef = RevitShared.Document.GetElement(analNodeId);

                        // Only nodes whose parameter equals 0 are kept.
                        if (analRef == null || analRef.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() != 0)
                            continue;

                        result.Add(analRef.Id);
                    }
                }
            }

            return result.OrderBy(x => x.Value).ToList();
        }

        /// <summary>
        /// Appends a plain text report in which each section is written only when its input is
        /// non-null and non-empty. The boundary condition list is written one id per line, and each
        /// group as a comma-separated line.
        /// </summary>
        [NodeName("Evaluate Analytical Element")]
        [NodeCategory("EvaluateConnectivity")]
        [IsVisibleInDynamoLibrary(true)]
        public static void WriteConnectivityReport(int unconnectedNodesCount, Dictionary<string, List<ElementId>> nodesWithBC, List<List<ElementId>> closeNodes, List<List<ElementId>> closeAnalyticalElement, List<List<ElementId>> beamOnFloorWithCloseSupportNodes, double tolerance, string reportFilePath)
        {
            // write everything in the file
            using (var writer = new System.IO.StreamWriter(reportFilePath, true))
            {
                // Zero or a negative count writes nothing.
                if(unconnectedNodesCount > 0)
                    writer.WriteLine("Nodes that are not connected: " + unconnectedNodesCount.ToString() + "\n");

                // Only the "TotalNodes" key is read; "UnconnectedNodes" is not written here.
                if (nodesWithBC != null && nodesWithBC.ContainsKey("TotalNodes") && nodesWithBC["TotalNodes"] != null)
                {
                    writer.WriteLine("Nodes that need boundary conditions. Physical counterparts:");
                    // Each ElementId is written in its string form.
                    writer.WriteLine(string.Join("\n", nodesWithBC["TotalNodes"]) + "\n");
                }

                if(closeNodes != null && closeNodes.Count > 0)
                {
                    // The tolerance is formatted in project units and fills the {0} placeholder.
                    writer.WriteLine("Nodes that are close to each other within a tolerance of {0}. Physical counterpart groups:", EvaluationUtilities.GetProjectUnitsFormat(tolerance));
                    foreach (List<ElementId> idsList in closeNodes)
                    {
                        writer.WriteLine(string.Join(",", idsList));
                    }
                    writer.WriteLine();
                }

                // Each group is written on its own line, with a blank line after the section.
                if(closeAnalyticalElement != null && closeAnalyticalElement.Count > 0)
                {
                    writer.WriteLine("Unconnected analytical elements for which the physical counterparts are connected. Physical counterpart groups:");
                    foreach (List<ElementId> idsList in closeAnalyticalElement)
                    {
                        writer.WriteLine(string.Join(",", idsList));
                    }
                    writer.WriteLine();
                }

                if(beamOnFloorWithCloseSupportNodes != null && beamOnFloorWithCloseSupportNodes.Count > 0)
                {
                    writer.WriteLine("Beam nodes that are hosted on floors in the proximity of a column, wall or beam, but not connected to it. Physical counterpart groups:");
                    foreach (List<ElementId> idsList in beamOnFloorWithCloseSupportNodes)
                    {
                        writer.WriteLine(string.Join(",", idsList));
                    }
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Writes a connectivity summary, the identified situations, the ignored nodes and, when
        /// detailedInsights is set, analytical ids for each group. It returns a dictionary whose
        /// keys appear only when their section applies; values are strings, except the detailed
        /// ones, which are lists of strings. openingNodes and unconnectedFloorNodes are read
        /// without null checks, so callers pass empty lists instead of null.
        /// </summary>
        [NodeName("Evaluate Analytical Element")]
        [NodeCategory("EvaluateConnectivity")]
        [IsVisibleInDynamoLibrary(true)]
        public static Dictionary<string, object> AnalyticalModelConnectivityRaport(List<Revit.Elements.Element> analyticalNodes, List<Revit.Elements.Element> unconnectedNodes, List<List<ElementId>> unconnectedAElems, Dictionary<string, List<ElementId>> elementsWithBC, List<List<ElementId>> closeNodes, List<ElementId> openingNodes, List<ElementId> unconnectedFloorNodes, double tolerance, bool detailedInsights, string reportFilePath)
        {
            // associated dictionary for data transfer
            Dictionary<string, object> data = new Dictionary<string, object>();

            // write everything in the file
            using (var writer = new System.IO.StreamWriter(reportFilePath, true))
            {
                // store the total nodes
                List<ElementId> totalIdsProblematic = new List<ElementId>();

                // With no input nodes, no summary or percentage is written, and
                // totalIdsProblematic stays empty.
                if (analyticalNodes != null && analyticalNodes.Count > 0)
                {
                    // Example: 100 nodes, 20 unconnected, 4 opening nodes, 6 floor corners among
                    // the unconnected and 3 boundary condition nodes among the rest. Connected =
                    // 100 - 20 - 4 = 76 and problematic = 20 - 6 = 14. After the boundary
                    // condition step, problematic = 11 and connected = 79, out of 90, which gives
                    // 87.78%.
                    int idsNodesNotConnected = unconnectedNodes == null ? 0 : unconnectedNodes.Count;
                    int connected = analyticalNodes.Count - idsNodesNotConnected;
                    // Opening nodes are taken off the connected count, and floor corners are
                    // dropped from the problematic ones, so neither counts in the total.
                    connected -= openingNodes.Count;


                    // remove floor corners from the list of unconnected nodes
                    totalIdsProblematic = (unconnectedNodes ?? new List<Revit.Elements.Element>()).Select(x => new ElementId(x.Id)).Except(unconnectedFloorNodes).ToList();

                    // The Dynamo element ids have just been made into ElementIds; Except also
                    // removes duplicates. The boundary condition nodes come from the physical ids
                    // stored under "UnconnectedNodes".
                    if(elementsWithBC != null && elementsWithBC.ContainsKey("UnconnectedNodes") && elementsWithBC["UnconnectedNodes"] != null)
                    {
                        // proces unconnected nodes and retrive the ones that need BCs
                        var unconnNodesThatNeedBC = GetUnconnNodesThatNeedBC(elementsWithBC["UnconnectedNodes"]);
                        // Nodes that only lack a boundary condition move from the problematic list
                        // to the connected count.
                        totalIdsProblematic = totalIdsProblematic.Except(unconnNodesThatNeedBC).ToList();

                        connected += unconnNodesThatNeedBC.Count;

                        data.Add("UnconnectedNodesWithBC", string.Join(",", unconnNodesThatNeedBC.OrderBy(x => x.Value).ToList()));
                    }

                    // The total is the connected count plus the nodes still problematic.
                    var totalConnected = connected + totalIdsProblematic.Count;
                    // The result is written with two decimals, but stored in the dictionary with
                    // the default number format.
                    double procentageOfConnectivity = (double)connected / (double)totalConnected * 100.00;

                    writer.WriteLine($"Model Connectivity:");
                    writer.WriteLine($"\t* {procentageOfConnectivity.ToString("0.00")}% of the models' elements are connected");
                    writer.WriteLine($"\t* ({connected.ToString()} of {totalConnected.ToString()} identified connections)");

                    data.Add("ConnectedNodesCount", connected.ToString());
                    data.Add("TotalNodesCount", totalConnected.ToString());
                    data.Add("ConnectivityPercentage", procentageOfConnectivity.ToString());
                }

                // && binds tighter than ||, so the heading appears when problematic nodes remain
                // or there are non-empty groups.
                if (totalIdsProblematic.Count > 0 || unconnectedAElems != null && unconnectedAElems.Count > 0)
                    writer.WriteLine($"\nIdentified situations:");

                if (totalIdsProblematic.Count > 0)
                {
                    writer.WriteLine($"\t* Unconnected Analytical Nodes - {totalIdsProblematic.Count}");
                    data.Add("UnconnectedNodes", string.Join(",", totalIdsProblematic.OrderBy(x => x.Value).ToList()));
                }

                if(unconnectedAElems != null && unconnectedAElems.Count > 0)
                {
                    writer.WriteLine($"\t* Groups of Analytical Elements that are not connected, though their corresponding physical elements are in contact - {unconnectedAElems.Count}");
                }

                // The heading for further actions depends on the "TotalNodes" key and on
                // closeNodes only.
                if ((elementsWithBC != null && elementsWithBC.ContainsKey("TotalNodes") && elementsWithBC["TotalNodes"] != null) || (closeNodes != null && closeNodes.Count > 0))
                    writer.WriteLine("\nElements that require further actions:");

                if (elementsWithBC != null && elementsWithBC.ContainsKey("TotalNodes") && elementsWithBC["TotalNodes"] != null)
                {
                    // The count is the number of physical element ids stored under "TotalNodes".
                    writer.WriteLine($"\t* Identified Columns/Walls that may need Boundary Conditios - {elementsWithBC["TotalNodes"].Count} nodes of Columns/Walls.");
                }

                if (closeNodes != null && closeNodes.Count > 0)
                {
                    // The interpolated string turns {{0}} into a literal {0}, which WriteLine then
                    // fills with the formatted tolerance.
                    writer.WriteLine($"\t* Elements that connect in the immediate vicinity, within a tolerance of {{0}}, but not at the same point - {closeNodes.Count} situations.", EvaluationUtilities.GetProjectUnitsFormat(tolerance));
                }

                // Ignored nodes are listed only by count and stored as comma-joined ids.
                if(openingNodes.Count > 0 || unconnectedFloorNodes.Count > 0)
                {
                    writer.WriteLine($"\nIgnored nodes:");

                    if (unconnectedFloorNodes.Count > 0)
                    {
                        writer.WriteLine($"\t* {unconnectedFloorNodes.Count} Unconnected Floor corners nodes.");
                        data.Add("UnconnectedFloorNodes", string.Join(",", unconnectedFloorNodes));
                    }

                    if (openingNodes.Count > 0)
                    {
                        writer.WriteLine($"\t* {openingNodes.Count} Opening nodes.");
                        data.Add("OpeningNodes", string.Join(",", openingNodes));
                    }
                }

                // Detailed insights write analytical ids, converted from the stored physical
                // groups, and keep them in the dictionary.
                if (detailedInsights)
                {
                    if ((unconnectedAElems != null && unconnectedAElems.Count > 0) || ((elementsWithBC != null && elementsWithBC.ContainsKey("TotalNodes") && elementsWithBC["TotalNodes"] != null) || (closeNodes != null && closeNodes.Count > 0)))
                        writer.WriteLine("\nDetailed insights:");

                    if(unconnectedAElems != null && unconnectedAElems.Count > 0)
                    {
                        writer.WriteLine($"\t* Groups of Analytical Elements that are not connected, though their corresponding physical elements are in contact - {unconnectedAElems.Count}");
                        foreach(List<ElementId> aggElementsIds in unconnectedAElems)
                        {
                            // Each physical group becomes one line of analytical ids, and one list
                            // entry under "UnconnectedAElems".
                            var aElemsIds = EvaluationUtilities.GetAnalyticalElemIdsFromPhysical(aggElementsIds);
                            writer.WriteLine($"\t\t{string.Join(",", aElemsIds)}");

                            // The list under this key is created at first use and then added to.
                            if (!data.ContainsKey("UnconnectedAElems"))
                            {
                                data.Add("UnconnectedAElems", new List<string>());
                            }
                            (data["UnconnectedAElems"] as List<string>).Add(string.Join(",", aElemsIds));
                        }
                        writer.WriteLine();
                    }

                    if (elementsWithBC != null && elementsWithBC.ContainsKey("TotalNodes") && elementsWithBC["TotalNodes"] != null)
                    {
                        // The whole "TotalNodes" list becomes one line and one list entry.
                        var anElems = EvaluationUtilities.GetAnalyticalElemIdsFromPhysical(elementsWithBC["TotalNodes"]);
                        writer.WriteLine($"\t* Identified Columns/Walls that may need Boundary Conditios - {elementsWithBC["TotalNodes"].Count} nodes of Columns/Walls.");
                        writer.WriteLine($"\t\t{string.Join(",", anElems)}" + "\n");

                        if (!data.ContainsKey("AnElemsThatNeedBC"))
                        {
                            data.Add("AnElemsThatNeedBC", new List<string>());
                        }
                        (data["AnElemsThatNeedBC"] as List<string>).Add(string.Join(",", anElems));
                    }

                    if (closeNodes != null && closeNodes.Count > 0)
                    {
                        // The same literal {0} trick as the summary line fills in the tolerance.
                        writer.WriteLine($"\t* Elements that connect in the immediate vicinity, within a tolerance of {{0}}, but not at the same point - {closeNodes.Count} situations.", EvaluationUtilities.GetProjectUnitsFormat(tolerance));

                        foreach (List<ElementId> physElemsIds in closeNodes)
                        {
                            var anElemIds = EvaluationUtilities.GetAnalyticalElemIdsFromPhysical(physElemsIds);
                            writer.WriteLine($"\t\t{string.Join(",", anElemIds)}");

                            if (!data.ContainsKey("anElemsWithCloseNodes"))
                            {
                                data.Add("anElemsWithCloseNodes", new List<string>());
                            }
                            (data["anElemsWithCloseNodes"] as List<string>).Add(string.Join(",", anElemIds));
                        }
                        writer.WriteLine();
                    }
                }
            }

            // Keys such as "ConnectedNodesCount" exist only when input nodes were given; callers
            // check for keys before reading.
            return data;
        }
    }
}
