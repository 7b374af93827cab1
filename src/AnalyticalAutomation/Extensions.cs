/*
 * Static extension helpers that connect Dynamo geometry with Revit analytical and physical
 * elements. Geometry checks decide whether a surface or curve suits a wall, floor, framing member
 * or column by testing a sampled normal or tangent against RevitShared.Tolerance. Association
 * helpers read, add and remove analytical-to-physical links through the
 * AnalyticalToPhysicalAssociationManager of RevitShared.Document, and the panel matcher uses those
 * links to break ties when both a wall type and a floor type fit a panel. Further helpers resolve
 * location curves and material ids through chains of fallbacks, build trim/extend pairs, track
 * visited element ends, and test bounding boxes for overlap.
 */
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DynamoRevitExtensionsBTsut.DynHelpers;
using Revit.Elements;
using Revit.GeometryConversion;

using RevitServices.Persistence;

using static DynamoUnits.UnitExtensions;

using System;
using System.Collections.Generic;
using System.Linq;
using AnalyticalAutomation.AnalyticalElements;
using AnalyticalAutomation.Utilities;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using RevitElements = AnalyticalAutomation.RevitElements;

namespace AnalyticalAutomation
{
    /// <summary>
    /// Internal extension class.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    internal static class Extensions
    {
        /// <summary>
        /// Fixed tolerance of 0.0001 available to callers; the geometry checks in this class
        /// compare against RevitShared.Tolerance instead.
        /// </summary>
        public const double DOUBLE_EPS = 0.0001;

        /// <summary>
        /// Takes the start point of each segment, so a closed polycurve yields each vertex once,
        /// while an open polycurve omits its final end point; a null polycurve gives an empty list.
        /// </summary>
        internal static List<Autodesk.Revit.DB.XYZ> GetAllPointAsRvt(this PolyCurve polyCurve)
        {
            if (polyCurve != null)
            {
                return polyCurve.Curves().Select(x => x.StartPoint.ToXyz()).ToList();
            }
            return new List<Autodesk.Revit.DB.XYZ>();
        }

        /// <summary>
        /// A surface suits a wall unless its normal at the parameter midpoint (0.5, 0.5) is
        /// vertical, meaning |Z| is within tolerance of 1; a normal of (0,0,-1) is rejected and
        /// (1,0,0) passes. Only that one normal is sampled, so a curved surface is judged at its
        /// midpoint alone.
        /// </summary>
        internal static bool HasGeometryProperForWall(this Autodesk.DesignScript.Geometry.Surface surface)
        {
            return surface != null && Math.Abs(surface.NormalAtParameter(0.5, 0.5).Z).AlmostEquals(1, RevitShared.Tolerance) == false;
        }

        /// <summary>
        /// A surface suits a floor unless its midpoint normal has Z near 0, which means the surface
        /// stands vertical; tilted and horizontal surfaces are both accepted.
        /// </summary>
        internal static bool HasGeometryProperForFloor(this Autodesk.DesignScript.Geometry.Surface surface)
        {
            return surface != null && surface.NormalAtParameter(0.5, 0.5).Z.AlmostEquals(0, RevitShared.Tolerance) == false;
        }

        internal static bool HasGeometryValidForStructuralFraming(this Autodesk.DesignScript.Geometry.Curve curve)
        {
            // A straight member is rejected only when its tangent is vertical, because that
            // direction belongs to a column.
            if (curve is Autodesk.DesignScript.Geometry.Line)
            {
                return Math.Abs(curve.TangentAtParameter(0).Z).AlmostEquals(1, RevitShared.Tolerance) == false;
            }
            else
            {
                // For a non-straight curve, the plane through start, parameter midpoint and end
                // stands for the curve's plane; a normal with Z near 0 means the curve lies in a
                // vertical plane and is rejected.
                Autodesk.DesignScript.Geometry.Plane plane = Autodesk.DesignScript.Geometry.Plane.ByThreePoints(curve.StartPoint, curve.PointAtParameter(0.5), curve.EndPoint);
                return plane.Normal.Z.AlmostEquals(0, RevitShared.Tolerance) == false;
            }
        }

        internal static bool HasGeometryValidForColumn(this Autodesk.DesignScript.Geometry.Curve curve)
        {
            // Only lines qualify, and any line whose tangent has a vertical component passes,
            // including sloped ones; a tangent of (0.7, 0, 0.7) is accepted, while (1, 0, 0) is
            // rejected.
            return curve is Autodesk.DesignScript.Geometry.Line && curve.TangentAtParameter(0).Z.AlmostEquals(0, RevitShared.Tolerance) == false;
        }

        internal static Revit.Elements.Element GetAssociatedElementIfExists(this Revit.Elements.Element element)
        {
            // Null comes back for a missing element, a missing internal element, or an element
            // with no association.
            if (element == null || element.InternalElement == null) return null;
            AnalyticalToPhysicalAssociationManager rvtAssociationManager =
                AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (!rvtAssociationManager.HasAssociation(element.InternalElement.Id)) return null;
            // Resolves the single associated id in the active document and wraps it as a Dynamo
            // element, passing true to ToDSType.
            return RevitShared.Document.GetElement(
                    rvtAssociationManager.GetAssociatedElementId(element.InternalElement.Id)).ToDSType(true);
        }

        /// <summary>
        /// Same guards as GetAssociatedElementIfExists, but returns every associated id; callers
        /// get null rather than an empty list when nothing is linked.
        /// </summary>
        internal static List<Autodesk.Revit.DB.ElementId> GetAssociatedElementsIfExists(this Revit.Elements.Element element)
        {
            if (element == null || element.InternalElement == null) return null;
            AnalyticalToPhysicalAssociationManager rvtAssociationManager =
                AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (!rvtAssociationManager.HasAssociation(element.InternalElement.Id)) return null;
            return rvtAssociationManager.GetAssociatedElementIds(element.InternalElement.Id).ToList();
        }

        /// <summary>
        /// Does nothing when either the wrapper or its internal element is null.
        /// </summary>
        internal static void RemoveAssociation(this Revit.Elements.Element element)
        {
            if (element != null && element.InternalElement != null)
            {
                AnalyticalToPhysicalAssociationManager rvtAssociationManager =
                    AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
                rvtAssociationManager.RemoveAssociation(element.InternalElement.Id);
            }
        }

        /// <summary>
        /// Reads the analytical top level parameter as an element id.
        /// </summary>
        internal static ElementId GetHighestAssociatedLevel(this Autodesk.Revit.DB.Structure.AnalyticalElement analyticalElementRvt)
        {
            return analyticalElementRvt.GetParameterById(BuiltInParameter.STRUCTURAL_ANALYTICAL_TOP_LEVEL_PARAM).AsElementId();
        }

        /// <summary>
        /// Reads the analytical bottom level parameter as an element id.
        /// </summary>
        internal static ElementId GetLowestAssociatedLevel(this Autodesk.Revit.DB.Structure.AnalyticalElement analyticalElementRvt)
        {
            return analyticalElementRvt.GetParameterById(BuiltInParameter.STRUCTURAL_ANALYTICAL_BOTTOM_LEVEL_PARAM).AsElementId();
        }
        /// <summary>
        /// Decides whether a panel maps to a wall or a floor and outputs the matching type. Wall
        /// and floor roles fix the kind from the role alone, so matchingType can be null while Wall
        /// or Floor is returned. Other roles try both type classes and fall back to None.
        /// </summary>
        internal static AnalyticalPanelMatchingTypeEnum DetermineMatchingElementType(this AnalyticalElements.AnalyticalPanel analyticalPanelDyn, out HostObjAttributes matchingType)
        {
            AnalyticalStructuralRole role = (analyticalPanelDyn.InternalElement as Autodesk.Revit.DB.Structure.AnalyticalPanel).StructuralRole;
            matchingType = null;
            // The associated physical element is looked up up front but only consulted when both a
            // wall type and a floor type match.
            Revit.Elements.Element associatedElement = analyticalPanelDyn.GetAssociatedElementIfExists();
            if (role == AnalyticalStructuralRole.StructuralRoleWall)
            {
                matchingType = LookForMatchingType<Autodesk.Revit.DB.WallType>(analyticalPanelDyn);
                return AnalyticalPanelMatchingTypeEnum.Wall;
            }
            else if (role == AnalyticalStructuralRole.StructuralRoleFloor)
            {
                matchingType = LookForMatchingType<Autodesk.Revit.DB.FloorType>(analyticalPanelDyn);
                return AnalyticalPanelMatchingTypeEnum.Floor;
            }
            else
            {
                Autodesk.Revit.DB.WallType matchingWallType = LookForMatchingType<Autodesk.Revit.DB.WallType>(analyticalPanelDyn);
                Autodesk.Revit.DB.FloorType matchingFloorType = LookForMatchingType<Autodesk.Revit.DB.FloorType>(analyticalPanelDyn);

                // Exactly one kind matching decides the result; for example a matching wall type
                // and no matching floor type yields Wall.
                if (matchingWallType != null && matchingFloorType == null)
                {
                    matchingType = matchingWallType;
                    return AnalyticalPanelMatchingTypeEnum.Wall;
                }

                if (matchingWallType == null && matchingFloorType != null)
                {
                    matchingType = matchingFloorType;
                    return AnalyticalPanelMatchingTypeEnum.Floor;
                }

                // With both kinds matching, the kind of the associated physical element breaks the
                // tie; an associated element that is neither wall nor floor, or none at all, leads
                // to None.
                if (matchingWallType != null && matchingFloorType != null)
                {
                    if (associatedElement is Revit.Elements.Wall)
                    {
                        matchingType = matchingWallType;
                        return AnalyticalPanelMatchingTypeEnum.Wall;
                    }

                    if (associatedElement is Revit.Elements.Floor)
                    {
                        matchingType = matchingFloorType;
                        return AnalyticalPanelMatchingTypeEnum.Floor;
                    }
                }
                matchingType = null;
                return AnalyticalPanelMatchingTypeEnum.None;
            }
        }

        /// <summary>
        /// Returns the first type of T, in collector order, whose structural layer width equals the
        /// panel thickness within tolerance and whose layer material id equals the panel material
        /// id; default(T), which is null, when no type matches. For example a panel 0.5 thick
        /// matches a type whose structural layer is 0.5 wide with the same material.
        /// </summary>
        internal static T LookForMatchingType<T>(AnalyticalElements.AnalyticalPanel analyticalPanelDyn) where T : Autodesk.Revit.DB.HostObjAttributes
        {
            Autodesk.Revit.DB.Structure.AnalyticalPanel analyticalPanelRvt = analyticalPanelDyn.InternalElement as Autodesk.Revit.DB.Structure.AnalyticalPanel;
            double analyticalPanelThickness = analyticalPanelRvt.Thickness;
            Autodesk.Revit.DB.ElementId analyticalPanelMaterialId = analyticalPanelRvt.MaterialId;
            FilteredElementCollector collector = new FilteredElementCollector(RevitShared.Document);
            collector.OfClass(typeof(T));
            IList<T> allHostElements = collector.ToElements().Cast<T>().ToList();

            foreach (T hostElem in allHostElements)
            {
                CompoundStructure structure = hostElem.GetCompoundStructure();
                if (structure != null)
                {
                    // An index of -1 means the compound structure has no structural layer, so that
                    // type is skipped.
                    int materialIndex = structure.StructuralMaterialIndex;
                    if (materialIndex != -1)
                    {
                        // The compound structure is fetched again here and the structural index
                        // selects the layer compared against the panel.
                        CompoundStructureLayer layer = hostElem.GetCompoundStructure().GetLayers()[materialIndex];
                        if (layer.Width.AlmostEquals(analyticalPanelThickness, RevitShared.Tolerance) &&
                            layer.MaterialId == analyticalPanelMaterialId)
                        {
                            return hostElem;
                        }
                    }
                }
            }

            return default(T);
        }

        /// <summary>
        /// A null element gives a null parameter instead of throwing, which lets the setters below
        /// skip missing elements.
        /// </summary>
        internal static Autodesk.Revit.DB.Parameter GetParameterById(this Autodesk.Revit.DB.Element element, BuiltInParameter parameterId)
        {
            if (element != null)
            {
                return element.get_Parameter(parameterId);
            }
            return null;
        }

        /// <summary>
        /// The value is dynamic, so the Parameter.Set overload (double, int, string or ElementId)
        /// is chosen at run time from the value's actual type; a missing parameter makes this a
        /// no-op.
        /// </summary>
        internal static void SetParameterById(this Autodesk.Revit.DB.Element elementRvt, BuiltInParameter parameterId, dynamic valueRvt)
        {
            Autodesk.Revit.DB.Parameter parameter = elementRvt.GetParameterById(parameterId);
            if (parameter != null)
            {
                parameter.Set(valueRvt);
            }
        }

        /// <summary>
        /// Sets the instance parameter when it exists and has a value; otherwise, if
        /// maybeTypeParameter is true, sets the same built-in parameter on the element's type,
        /// which changes it for every instance of that type.
        /// </summary>
        internal static void SetElemDynParameterById(this Revit.Elements.Element elementDyn, BuiltInParameter parameterId, dynamic valueRvt, bool maybeTypeParameter = false)
        {
            if (elementDyn.InternalElement == null) return;
            Autodesk.Revit.DB.Parameter parameter = elementDyn.InternalElement.GetParameterById(parameterId);
            if (parameter != null && parameter.HasValue)
            {
                parameter.Set(valueRvt);
            }
            else if (maybeTypeParameter)
            {
                Autodesk.Revit.DB.Element type = elementDyn.InternalElement.Document.GetElement(elementDyn.InternalElement.GetTypeId());
                if (type != null)
                {
                    parameter = type.GetParameterById(parameterId);
                    if (parameter != null && parameter.HasValue)
                    {
                        parameter.Set(valueRvt);
                    }
                }
            }
        }

        /// <summary>
        /// Links the two elements without checking their kinds; nothing happens if either wrapper
        /// or internal element is null.
        /// </summary>
        internal static void AssociateElementWithNoElementTypeCheck(this Revit.Elements.Element thisElement, Revit.Elements.Element element)
        {
            if (thisElement != null && element != null &&
                thisElement.InternalElement != null && element.InternalElement != null)
            {
                AnalyticalToPhysicalAssociationManager rvtAssociationManager =
                    AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
                rvtAssociationManager.AddAssociation(thisElement.InternalElement.Id,
                    element.InternalElement.Id);
            }
        }

        /// <summary>
        /// Builds every unordered pair of distinct entries in index order; three items give (0,1),
        /// (0,2), (1,2), and n items give n(n-1)/2 pairs. An empty or single-item list gives no
        /// pairs.
        /// </summary>
        internal static List<TrimExtendDataPair> AsPairs(this List<TrimExtendData> data)
        {
            List<TrimExtendDataPair> pairList = new List<TrimExtendDataPair>();
            if (data.Count == 0) return pairList;

            for (int i = 0; i < data.Count; i++)
            {
                // j starts at i and the partner is data[j + 1], so partner indices run from i + 1
                // to Count - 1 and no entry is paired with itself.
                for (int j = i; j < data.Count - 1; j++)
                {
                    pairList.Add(new TrimExtendDataPair(data[i], data[j + 1]));
                }
            }
            return pairList;
        }

        /// <summary>
        /// Returns the element's location curve when it has one. For point-located elements it
        /// builds a Revit line from cached geometry or from the element's computed actual location.
        /// Any other case, non-line geometry, or an exception returns null.
        /// </summary>
        internal static Autodesk.Revit.DB.Curve GetLocationCurve(this Autodesk.Revit.DB.Element element,
            List<Autodesk.DesignScript.Geometry.Geometry> geometry, Dictionary<long, int> structuralElementsIndex)
        {
            if (element == null || element.Location == null) return null;
            LocationCurve locCurve = element.Location as LocationCurve;
            if (locCurve != null)
            {
                if (locCurve.Curve != null)
                {
                    return locCurve.Curve;
                }
            }
            else
            {
                if (element.Location is LocationPoint)
                {
                    try
                    {
                        string error;
                        ActualLocationHelpers.LocationError locationError = ActualLocationHelpers.LocationError.None;
                        Autodesk.DesignScript.Geometry.Geometry currentGeom = null;
                        int index = -1;
                        // structuralElementsIndex maps an element id value to a position in
                        // geometry, so cached geometry is reused instead of recomputing the actual
                        // location.
                        if (structuralElementsIndex.TryGetValue(element.Id.Value, out index))
                        {
                            currentGeom = geometry[index];
                        }
                        else
                        {
                            currentGeom = RevitElements.Element.GetActualLocation(element.ToDSType(true), out locationError, out error);
                        }

                        if (currentGeom != null)
                        {
                            Autodesk.DesignScript.Geometry.Line geomLine = currentGeom as Autodesk.DesignScript.Geometry.Line;
                            if (geomLine != null)
                            {
                                // Only a Dynamo line converts; a point or any other geometry type
                                // falls through to null, and an exception from line creation is
                                // swallowed by the catch below.
                                return Autodesk.Revit.DB.Line.CreateBound(geomLine.StartPoint.ToXyz(), geomLine.EndPoint.ToXyz());
                            }
                        }
                    }
                    catch(Exception)
                    {
                        //Do nothing
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Records which ends of an element have been visited, ignoring duplicates: Add(5, 0) twice
        /// keeps [0], then Add(5, 1) gives [0, 1]. Dictionary's own Add takes a list, so a call
        /// with an int end binds to this extension.
        /// </summary>
        internal static void Add(this Dictionary<long, List<int>> visitedElements, long id, int end)
        {
            List<int> ends = null;
            if (!visitedElements.ContainsKey(id))
            {
                ends = new List<int>();
            }
            else
            {
                ends = visitedElements[id];
            }

            if (ends.Contains(end)) return;

            ends.Add(end);
            // Storing the list is needed for a new id; for an existing id it writes back the same
            // list.
            visitedElements[id] = ends;
        }

        /// <summary>
        /// False for an unknown id; otherwise checks whether that end was recorded by the Add
        /// extension above.
        /// </summary>
        internal static bool Contains(this Dictionary<long, List<int>> visitedElements, long id, int end)
        {
            if (!visitedElements.ContainsKey(id)) return false;

            return visitedElements[id].Contains(end);
        }

        /// <summary>
        /// Resolves a material id through fallbacks: walls, floors and host types use the first
        /// layer whose function is Structure; family instances use StructuralMaterialId, then their
        /// type's parameters; next the element's own parameters; last the category material.
        /// InvalidElementId is returned when every step fails or the element is null.
        /// </summary>
        internal static Autodesk.Revit.DB.ElementId GetMaterialId(this Autodesk.Revit.DB.Element element)
        {
            Autodesk.Revit.DB.ElementId materialId = Autodesk.Revit.DB.ElementId.InvalidElementId;
            if (element == null) return materialId;

            HostObjAttributes hostObjAttributes = null;
            // Host objects other than walls and floors leave hostObjAttributes null and go
            // straight to the parameter fallback.
            if (element is Autodesk.Revit.DB.HostObject || element is Autodesk.Revit.DB.HostObjAttributes)
            {
                //Wall or Floor
                if (element is Autodesk.Revit.DB.HostObjAttributes)
                {
                    hostObjAttributes = element as HostObjAttributes;
                }
                else if (element is Autodesk.Revit.DB.Wall)
                {
                    hostObjAttributes = (element as Autodesk.Revit.DB.Wall).WallType;
                }
                else if (element is Autodesk.Revit.DB.Floor)
                {
                    hostObjAttributes = (element as Autodesk.Revit.DB.Floor).FloorType;
                }

                if (hostObjAttributes != null)
                {
                    Autodesk.Revit.DB.CompoundStructure cs = hostObjAttributes.GetCompoundStructure();
                    if (cs != null)
                    {
                        // The layer is chosen by its Structure function here, whereas
                        // LookForMatchingType uses StructuralMaterialIndex.
                        Autodesk.Revit.DB.CompoundStructureLayer layer = cs.GetLayers().Where(
                            x => x.Function == MaterialFunctionAssignment.Structure).FirstOrDefault();
                        if (layer != null)
                        {
                            materialId = layer.MaterialId;
                        }
                    }
                }
            }
            //Other Family Instances
            //For primary family instances (Column, Structural Foundation)
            else if (element is Autodesk.Revit.DB.FamilyInstance)
            {
                materialId = (element as Autodesk.Revit.DB.FamilyInstance).StructuralMaterialId;

                if (materialId == Autodesk.Revit.DB.ElementId.InvalidElementId)
                {
                    materialId = GetMaterialIdFromParameters(element.Document.GetElement(
                        element.GetTypeId()).GetOrderedParameters());
                }
            }

            if (materialId == Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                materialId = GetMaterialIdFromParameters(element.GetOrderedParameters());
            }

            if (materialId == Autodesk.Revit.DB.ElementId.InvalidElementId &&
                element.Category != null && element.Category.Material != null)
            {
                materialId = element.Category.Material.Id;
            }

            return materialId;
        }

        internal static Autodesk.Revit.DB.ElementId GetMaterialIdFromParameters(
            IList<Autodesk.Revit.DB.Parameter> parameters)
        {
            // Keeps only ElementId-valued parameters whose id resolves, in RevitShared.Document,
            // to a Material element.
            List<Autodesk.Revit.DB.Material> materialElems = parameters.Where(
                                                    p => p.StorageType == StorageType.ElementId).Select(x =>
                                                    RevitShared.Document.GetElement(x.AsElementId())).Where(
                                                    y => y != null).OfType<Autodesk.Revit.DB.Material>().ToList();
            if (materialElems.Count > 0)
            {
                // Prefers the first material in parameter order with a non-empty name, falling
                // back to the first material found.
                Autodesk.Revit.DB.Material materialElem = materialElems.Where(
                                                    x => !string.IsNullOrEmpty(x.Name)).FirstOrDefault();
                if (materialElem != null)
                {
                    return materialElem.Id;
                }
                else
                {
                    return materialElems.FirstOrDefault().Id;
                }
            }

            return Autodesk.Revit.DB.ElementId.InvalidElementId;
        }

        /// <summary>
        /// Axis-aligned overlap test over X, Y and Z; the comparisons are strict, so boxes that
        /// only touch count as intersecting, e.g. one box with max X 2 and another with min X 2.
        /// </summary>
        internal static bool Intersects(this BoundingBoxXYZ boundingBox, BoundingBoxXYZ other)
        {
            for (int index = 0; index < 3; ++index)
            {
                if (other.Max[index] < boundingBox.Min[index])
                    return false;
                if (boundingBox.Max[index] < other.Min[index])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets intersections of a BBox by a map of BBoxes
        /// </summary>
        /// <param name="boundingBox">The bounding box to intersect with</param>
        /// <param name="boundingBoxMap">The bounding boxes by element id</param>
        /// <returns>The ids of the intersecting elements</returns>
        internal static List<Autodesk.Revit.DB.ElementId> GetIntersections(this BoundingBoxXYZ boundingBox,
            Dictionary<Autodesk.Revit.DB.ElementId, BoundingBoxXYZ> boundingBoxMap)
        {
            // Null inputs or an empty map give an empty list.
            if (boundingBox == null || boundingBoxMap == null || boundingBoxMap.Count == 0)
            {
                return new List<Autodesk.Revit.DB.ElementId>();
            }

            // The loop runs sequentially, and the ids come out of the bag in an order that need
            // not follow the map's order.
            ConcurrentBag<Autodesk.Revit.DB.ElementId> indices = new ConcurrentBag<Autodesk.Revit.DB.ElementId>();
            foreach (var keyPair in boundingBoxMap)
            {
                if (keyPair.Value.Intersects(boundingBox))
                {
                    indices.Add(keyPair.Key);
                }
            }

            return indices.ToList();
        }

        /// <summary>
        /// Maps each non-null item to its original index, so keys keep their positions with gaps:
        /// [a, null, b] becomes {0: a, 2: b}.
        /// </summary>
        internal static Dictionary<int, T> AsDictionary<T>(this List<T> list) where T : class
        {
            Dictionary<int, T> map = new Dictionary<int, T>();
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index] != null)
                {
                    map.Add(index, list[index]);
                }
            }
            return map;
        }
    }
}
