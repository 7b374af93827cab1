/*
 * Builds per-end trim/extend records for structural and analytical elements, then moves line and
 * surface ends so that elements which meet share a common point or lie on shared reference planes.
 * GetTrimExtendData turns intersection nodes into records. It takes geometry from the caller's
 * working list, or from Revit for elements missing from the index. The index maps element id
 * values to slots in that working list; the adjusting methods rewrite those slots in place, and
 * records refresh their geometry from them before each comparison. CanTrimExtend picks the end
 * nearest a plane and serves both the pair adjustment and the intersection test behind the
 * best-partner search.
 */
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DynSurface = Autodesk.DesignScript.Geometry.Surface;
using DynCurve = Autodesk.DesignScript.Geometry.Curve;
using System;
using System.Collections.Generic;
using System.Linq;
using DynamoRevitExtensionsBTsut.DynHelpers;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using Revit.Elements;
using Revit.GeometryConversion;
using RevitServices.Persistence;
using DynamoCoreExtensionsBTsut;
using AnalyticalAutomation.RevitElements;

namespace AnalyticalAutomation.Utilities
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;

    /// <summary>
    /// Holds no state of its own: the index dictionary, the working geometry list, the visited-ends
    /// map and the per-element geometrical data are all passed in, and several methods change them
    /// through ref or in place.
    /// </summary>
    internal static class TrimExtendDataUtils
    {
        /// <summary>
        /// Turns each intersection node into at most one record and drops nodes whose geometry
        /// cannot be found or converted. An empty node list returns an empty list without reading
        /// the document.
        /// </summary>
        internal static List<TrimExtendData> GetTrimExtendData(this List<IntersectionNode> intersectionNodes, Dictionary<long, int> structuralElementsIndex, List<Geometry> geometryList)
        {
            List<TrimExtendData> retVal = new List<TrimExtendData>();

            if (intersectionNodes.Count == 0)
                return retVal;

            // Created once per call and reused for every node that is missing from the index.
            AnalyticalToPhysicalAssociationManager analyticalToPhysicalAssociationManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            foreach (IntersectionNode node in intersectionNodes)
            {
                TrimExtendData trimExtendData = null;
                int geomIndex = -1;
                // A missing key and an index of -1 both lead to the Revit lookup below. Only such
                // nodes read geometry from the document.
                if (!structuralElementsIndex.TryGetValue(node.Id.Value, out geomIndex))
                {
                    geomIndex = -1;
                }

                if (geomIndex == -1)
                {
                    // When the node's element has an associated element, only an analytical member
                    // (curve) or an analytical panel (outer contour) on that side gives a record.
                    // Any other associated element gives nothing for this node.
                    ElementId elementId = analyticalToPhysicalAssociationManager.GetAssociatedElementId(node.Id);
                    if (elementId != ElementId.InvalidElementId)
                    {
                        AnalyticalElement analyticalElement = RevitShared.Document.GetElement(elementId) as AnalyticalElement;
                        if (analyticalElement != null)
                        {
                            AnalyticalMember member = analyticalElement as AnalyticalMember;
                            if (member != null)
                            {
                                Autodesk.Revit.DB.Curve curve = member.GetCurve();
                                if (curve != null)
                                {
                                    // A curve that fails to convert is swallowed here, so the node
                                    // is silently left out of the result.
                                    try
                                    {
                                        DynCurve convertedCurve = RevitToProtoCurve.ToProtoType(curve);
                                        if (convertedCurve != null)
                                        {
                                            // Records built from Revit geometry pass true for both
                                            // trailing flags. Records built from the working list
                                            // further down pass false for both.
                                            trimExtendData = new TrimExtendData(node.Id, convertedCurve, node.End, true, true);
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                            else
                            {
                                AnalyticalPanel panel = analyticalElement as AnalyticalPanel;
                                if (panel != null)
                                {
                                    Autodesk.Revit.DB.CurveLoop curveLoop = panel.GetOuterContour();
                                    if (curveLoop != null)
                                    {
                                        // The panel's outer contour loop is turned into a surface
                                        // through the helper. A null surface leaves the node out.
                                        DynSurface surface = RvtElementsSuppsDynRvtApplier.SuppsDynRvt(curveLoop).GetSurface(true);

                                        if (surface != null)
                                        {
                                            trimExtendData = new TrimExtendData(node.Id, surface, node.End, true, true);
                                        }
                                    }
                                }
                            }
                        }                       
                    }
                    else
                    {
                        // No association was found, so the node's own element is wrapped and its
                        // actual location geometry is used. This is the only path that passes true
                        // then false as the trailing flags.
                        Revit.Elements.Element structuralElement = RevitShared.Document.GetElement(node.Id)?.ToDSType(true);
                        if (structuralElement != null)
                        {
                            try
                            {
                                ActualLocationHelpers.LocationError locationError;
                                // The location error and message are discarded. Only a non-null
                                // geometry counts, and any exception drops the node.
                                Geometry geom = AnalyticalAutomation.RevitElements.Element.GetActualLocation(structuralElement, out locationError, out string _);
                                if (geom != null)
                                {
                                    trimExtendData = new TrimExtendData(node.Id, geom, node.End, true, false);
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                else
                {
                    if (geometryList != null)
                    {
                        // Only the upper bound is checked. The index value comes from the
                        // dictionary, so it is expected to be non-negative.
                        if (geomIndex < geometryList.Count)
                        {
                            if (geometryList[geomIndex] != null)
                            {
                                trimExtendData = new TrimExtendData(node.Id, geometryList[geomIndex], node.End, false, false);
                            }
                        }
                    }
                }

                if (trimExtendData != null)
                {
                    retVal.Add(trimExtendData);
                }
            }

            // Sorting by element id value makes the output order independent of the node order.
            // Two nodes with the same id both stay in the list.
            return retVal.OrderBy(x => x.Id.Value).ToList();
        }

        /// <summary>
        /// Decides which end of an element's location curve faces a plane and whether that end lies
        /// close enough. Both endpoints are projected onto the plane along its normal, so each
        /// distance is measured within the plane from its origin. With the planes built by the
        /// callers (normal along an intersection line, origin on it), this is the distance from the
        /// line.
        /// </summary>
        internal static bool CanTrimExtend(
            Autodesk.Revit.DB.Element structuralElement, 
            Autodesk.Revit.DB.Plane projPlane, 
            InflateOptions options, 
            Dictionary<long, ElementGeometricalData> geomDataDict,
            out int closestEnd)
        {
            // closestEnd stays -1 only on the early null or non-curve returns. Every later path
            // sets it before testing the tolerance, so a false result can still report an end.
            closestEnd = -1;
            if (structuralElement == null || projPlane == null || options == null)
            {
                return false;
            }

            LocationCurve locationCurve = structuralElement.Location as Autodesk.Revit.DB.LocationCurve;
            if (locationCurve == null)
            {
                return false;
            }

            Autodesk.Revit.DB.Curve curve = locationCurve.Curve;
            if (curve == null)
            {
                return false;
            }

            Autodesk.Revit.DB.XYZ startPoint = curve.GetEndPoint(0).ProjectOnPlane(projPlane, projPlane.Normal);
            Autodesk.Revit.DB.XYZ endPoint = curve.GetEndPoint(1).ProjectOnPlane(projPlane, projPlane.Normal);

            double startPointDist = startPoint.DistanceTo(projPlane.Origin);
            double endPointDist = endPoint.DistanceTo(projPlane.Origin);

            // Ties go to end 1, because end 0 is chosen only when the start is strictly closer.
            // Example: start 2.0 and end 5.0 give end 0; start 3.0 and end 3.0 give end 1.
            closestEnd = !MathComparisonUtils.IsLessThan(startPointDist, endPointDist) ? 1 : 0;

            // IgnoreTol turns the call into a pure nearest-end query that succeeds for any element
            // with a location curve.
            if (options.IgnoreTol)
            {
                return true;
            }

            // The reach is the element's thickness plus the default tolerance. Example: thickness
            // 0.5 and tolerance 0.1 give 0.6, so ends at 2.0 and 5.0 both fail and false is
            // returned even though closestEnd is 0.
            double thick = ElementGeometricalData.GetThickness(structuralElement, geomDataDict) + options.DefaultTolerance;

            if (MathComparisonUtils.IsLessThanOrAlmostEqual(startPointDist, thick) ||
                MathComparisonUtils.IsLessThanOrAlmostEqual(endPointDist, thick))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fallback test for multi-face solids. It looks for an outer face near the reference point
        /// whose default point, joined to the default point of the next face in distance order,
        /// crosses the reference plane.
        /// </summary>
        internal static bool CanTrimExtendMultiSurface(
            Geometry geom,       
            Geometry refPoint,
            ref TrimIntersectionData data,
            Autodesk.DesignScript.Geometry.Plane refPlane,
            double tolerance)
        {
            PolySurface polysurface = geom as PolySurface;
            // Only a polysurface with at least two faces can take part. Any other geometry returns
            // false and leaves data unchanged.
            if (polysurface == null || polysurface.Faces.Length < 2)
            {
                return false;
            }

            List<DynSurface> outerSurfaces = SuppsDynCoreApplier.SuppsDynCore(polysurface, true).GetOuterSurfaces();
            int outerSurfaceCount = outerSurfaces.Count;
            if (outerSurfaceCount == 0)
            {
                return false;
            }

            // The faces are ordered nearest first, and the count taken above still applies after
            // reordering. The "next" face is the next one in this distance order, not necessarily
            // a neighbouring face.
            outerSurfaces = outerSurfaces.OrderBy(x => x.DistanceTo(refPoint)).ToList();
            for (int j = 0; j < outerSurfaceCount; j++)
            {
                // data.Distance is overwritten on every pass. On success it holds the matching
                // face's distance; otherwise it holds the distance of the last face tested.
                data.Distance = outerSurfaces[j].DistanceTo(refPoint);
                if (MathComparisonUtils.IsLessThanOrAlmostEqual(data.Distance, tolerance))
                { 
                    Autodesk.DesignScript.Geometry.Point p1 = outerSurfaces[j].GetDefaultPoint(-1);
                    // The modulo wraps the last face back to the first. With three faces, face 2
                    // pairs with face 0.
                    Autodesk.DesignScript.Geometry.Point p2 = outerSurfaces[(j + 1) % outerSurfaceCount].GetDefaultPoint(-1);

                    // Coincident default points are skipped because no segment can be formed
                    // between them. The segment must actually cross the plane for the face pair to
                    // count.
                    if (!p1.IsAlmostEqualTo(p2) && Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(p1, p2).Intersect(refPlane).Length > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Picks, for one non-read-only record with a known end, the partner in dataList whose
        /// intersection with it is nearest. Before each comparison, both this record and every
        /// non-read-only partner are refreshed from the working geometry list, so earlier edits to
        /// that list are taken into account.
        /// </summary>
        internal static TrimExtendData GetBestTrimExtendData(
            List<Revit.Elements.Element> structuralElements, 
            Dictionary<long, int> structuralElementsIndex, 
            List<Geometry> modifiedGeomList, 
            ref List<TrimExtendData> dataList, 
            TrimExtendData trimExtendData, 
            InflateOptions options,
            Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            if (structuralElements == null || 
                structuralElementsIndex == null ||
                modifiedGeomList == null || 
                dataList == null || 
                trimExtendData == null || 
                trimExtendData.IsReadOnly || trimExtendData.End == -1)
            {
                return null;
            }

            int index = -1;
            if (!structuralElementsIndex.TryGetValue(trimExtendData.Id.Value, out index))
            {
                return null;
            }

            // Geometry is refreshed only when the slot exists. The index is also used on
            // structuralElements below without a bounds check, so the two lists are expected to be
            // aligned with the index.
            if (index < modifiedGeomList.Count)
            {
                trimExtendData.Update(modifiedGeomList[index]);
            }

            int minIndex = -1;
            double minDist = Double.MaxValue;
            // The tolerance comes from this record's element, not from each partner's, and is used
            // for every comparison in the loop.
            double trimExtendDataTolerance = ElementGeometricalData.GetTolerance(structuralElements[index].InternalElement, geomDataDict);
            for (int i = 0; i < dataList.Count; i++)
            {
                if (dataList[i] == null)
                {
                    continue;
                }

                ElementId elemId = dataList[i].Id;
                // A record never pairs with itself or with another record for the same element.
                if (elemId == trimExtendData.Id)
                {
                    continue;
                }

                if (!dataList[i].IsReadOnly)
                {
                    int otherIndex = -1;
                    if (!structuralElementsIndex.TryGetValue(elemId.Value, out otherIndex))
                    {
                        otherIndex = -1;
                    }

                    if (otherIndex != -1)
                    {
                        // Partners found in the index are refreshed without a bounds check on the
                        // working list.
                        dataList[i].Update(modifiedGeomList[otherIndex]);
                    }
                }

                TrimIntersectionData intersectionData = IntersectTrimExtendData(trimExtendData, dataList[i], options, trimExtendDataTolerance, geomDataDict);
                // Only intersecting results compete. The strict less-than keeps the earliest
                // partner when distances tie.
                if (intersectionData.IsIntersecting && intersectionData.Distance < minDist)
                {
                    minDist = intersectionData.Distance;
                    minIndex = i;
                }
            }

            if (minIndex != -1)
            {
                return dataList[minIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the record nearest to this record's plane origin, within the larger of the two
        /// elements' tolerances. Example: tolerances 0.2 and 0.5 accept a partner up to 0.5 away.
        /// </summary>
        internal static TrimExtendData GetClosestTrimExtendData(
            this List<TrimExtendData> dataList, 
            TrimExtendData trimExtendData, 
            Dictionary<long, ElementGeometricalData> geomDataDict,
            Autodesk.DesignScript.Geometry.Point point = null)
        {
            // Read-only records and records without a chosen end never get a partner.
            if (dataList.Count == 0 || trimExtendData == null || trimExtendData.IsReadOnly || trimExtendData.End == -1)
            {
                return null;
            }

            TrimExtendData retVal = null;
            double minDist = Double.MaxValue;
            Autodesk.DesignScript.Geometry.Point trimExtendDataPoint = trimExtendData.Plane.Origin;
            double trimExtendDataTolerance = ElementGeometricalData.GetTolerance(RevitShared.Document.GetElement(trimExtendData.Id), geomDataDict);
            for (int j = 0; j < dataList.Count; j++)
            {
                TrimExtendData data = dataList[j];
                if (data == null || data.Geometry == null)
                {
                    continue;
                }

                if (trimExtendData.Id == data.Id)
                {
                    continue;
                }

                // When a point is supplied, the distance is measured to that point for every
                // entry, so all candidates get the same distance. The first entry whose combined
                // tolerance admits it is then returned.
                double dist = trimExtendDataPoint.DistanceTo(point != null ? point : data.Geometry);
                double tolerance = ElementGeometricalData.GetTolerance(RevitShared.Document.GetElement(data.Id), geomDataDict);
                double maxTol = Math.Max(trimExtendDataTolerance, tolerance);
                if (MathComparisonUtils.IsLessThan(dist, minDist) && MathComparisonUtils.IsLessThanOrAlmostEqual(dist, maxTol))
                {
                    minDist = dist;
                    retVal = data;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Moves one end of a line in the working list so that it meets another element. It either
        /// snaps the end to a nearby vertex of the other element, or trims or extends the element
        /// to a reference plane taken from the other record and uses the resulting end. Non-line
        /// geometry in the slot is left unchanged.
        /// </summary>
        internal static void AdjustGeometryEnd(
            Dictionary<long, int> structuralElementsIndex,
            ref List<Geometry> modifiedGeomList, 
            TrimExtendData trimExtendData, 
            TrimExtendData otherTrimExtendData,
            Dictionary<long, ElementGeometricalData> geomDataDict,
            bool slopedBeamsDirectionCanBeChanged = true)
        {
            // The equal-count check ties the working list to the index. Any mismatch, or an id
            // missing from the index, returns without changes.
            if (structuralElementsIndex == null ||
                modifiedGeomList == null || 
                trimExtendData == null || otherTrimExtendData == null || 
                modifiedGeomList.Count != structuralElementsIndex.Count)
            {
                return;
            }

            int index = -1;
            if (!structuralElementsIndex.TryGetValue(trimExtendData.Id.Value, out index))
            {
                return;
            }

            int otherIndex = -1;
            if (!structuralElementsIndex.TryGetValue(otherTrimExtendData.Id.Value, out otherIndex))
            {
                return;
            }

            // Read-only records keep their own geometry. The others are refreshed so the plane and
            // geometry below reflect earlier edits.
            if (index < modifiedGeomList.Count && !trimExtendData.IsReadOnly)
            {
                trimExtendData.Update(modifiedGeomList[index]);
            }

            if (otherIndex < modifiedGeomList.Count && !otherTrimExtendData.IsReadOnly)
            {
                otherTrimExtendData.Update(modifiedGeomList[otherIndex]);
            }

            // The tolerance comes from the other element, unlike GetBestTrimExtendData, which uses
            // this record's element.
            double trimExtendDataTolerance = ElementGeometricalData.GetTolerance(RevitShared.Document.GetElement(otherTrimExtendData.Id), geomDataDict);

            Autodesk.DesignScript.Geometry.Point commonPoint = null;
            DynCurve trimExtendDataCurve = trimExtendData.Geometry as DynCurve;
            // Vertex snapping is tried only for sloped curves, and only when the caller allows the
            // direction of sloped beams to change.
            if (trimExtendDataCurve != null && 
                !trimExtendDataCurve.IsVertical() && 
                !trimExtendDataCurve.IsHorizontal() && 
                slopedBeamsDirectionCanBeChanged)
            {
                commonPoint = GetPointInTolerance(trimExtendData, otherTrimExtendData, trimExtendDataTolerance);
            }

            if (commonPoint == null)
            {

                // Parallel end planes have no usable crossing, so the geometry is left as it is.
                if (otherTrimExtendData.Plane.Normal.IsAlmostParallel(trimExtendData.Plane.Normal))
                {
                    return;
                }

                Autodesk.DesignScript.Geometry.Plane refPlane = otherTrimExtendData.Plane;
                if (refPlane == null)
                {
                    return;
                }

                Vector tedGeomNormal = otherTrimExtendData.Geometry.GetDefaultNormal(otherTrimExtendData.End);
                // When the other element's end normal is vertical, the reference plane is rebuilt
                // as a vertical plane through the same origin. Its axes are this record's plane
                // normal and the Z axis.
                if (tedGeomNormal.IsAlmostParallel(Vector.ZAxis()))
                {
                    refPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginXAxisYAxis(refPlane.Origin, trimExtendData.Plane.Normal, Vector.ZAxis());
                }

                Geometry newGeometry;
                // If this element's end normal lies almost in the reference plane (dot product at
                // most 0.0001), trimming to that plane would not cut it. The plane is replaced by
                // one whose normal is perpendicular to both the other element's end normal and the
                // current plane normal.
                if (MathComparisonUtils.IsLessThanOrAlmostEqual(Math.Abs(trimExtendData.Geometry.GetDefaultNormal(trimExtendData.End).Dot(refPlane.Normal)), 0.0001))
                {
                    Vector normal = tedGeomNormal.Cross(refPlane.Normal).Normalized();
                    // A near-zero cross product means the two normals are parallel. In that case
                    // no replacement plane exists and nothing changes.
                    if (MathComparisonUtils.IsLessThanOrAlmostEqual(normal.Length, 0.0001))
                    {
                        return;
                    }
                    refPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(refPlane.Origin, normal);
                }
                newGeometry = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(refPlane, modifiedGeomList[index], trimExtendDataTolerance);
                if (newGeometry != null)
                {
                    // Vertical, horizontal, non-curve, or fixed-direction elements take the
                    // trimmed geometry's end. Sloped curves instead take the point on the other
                    // element's geometry closest to the trimmed result.
                    commonPoint =
                        trimExtendDataCurve == null
                        || trimExtendDataCurve.IsVertical()
                        || trimExtendDataCurve.IsHorizontal()
                        || !slopedBeamsDirectionCanBeChanged
                        ? newGeometry.GetDefaultPoint(trimExtendData.End)
                        : otherTrimExtendData.Geometry.ClosestPointTo(newGeometry);
                }
            }

            if (commonPoint != null)
            {
                Autodesk.DesignScript.Geometry.Line line = modifiedGeomList[index] as Autodesk.DesignScript.Geometry.Line;
                if (line != null)
                {
                    // End 0 moves the start and end 1 moves the end. A common point equal to the
                    // opposite endpoint is ignored, because it would collapse the line to zero
                    // length.
                    if (trimExtendData.End == 0)
                    {
                        if (!commonPoint.IsAlmostEqualTo(line.EndPoint))
                        {
                            modifiedGeomList[index] = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(commonPoint, line.EndPoint);
                        }
                    }
                    else
                    {
                        if (!commonPoint.IsAlmostEqualTo(line.StartPoint))
                        {
                            modifiedGeomList[index] = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(line.StartPoint, commonPoint);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the vertex of the other element that lies nearest to this curve's chosen end,
        /// provided it is within tolerance. Curves give their two endpoints as vertices; surfaces
        /// give the start point of each segment of their outer polycurves.
        /// </summary>
        private static Autodesk.DesignScript.Geometry.Point GetPointInTolerance(TrimExtendData trimExtendData, TrimExtendData otherTrimExtendData, double tolerance)
        {
            if (trimExtendData == null || otherTrimExtendData == null)
            {
                return null;
            }

            DynCurve trimExtendDataCurve = trimExtendData.Geometry as DynCurve;
            if (trimExtendDataCurve == null)
            {
                return null;
            }

            List<Autodesk.DesignScript.Geometry.Point> otherTrimExtendPoints = new List<Autodesk.DesignScript.Geometry.Point>();
            DynCurve otherTrimExtendDataCurve = otherTrimExtendData.Geometry as DynCurve;
            if (otherTrimExtendDataCurve != null)
            {
                otherTrimExtendPoints.Add(otherTrimExtendDataCurve.StartPoint);
                otherTrimExtendPoints.Add(otherTrimExtendDataCurve.EndPoint);
            }
            else
            {
                Autodesk.DesignScript.Geometry.Surface otherTrimExtendDataSurface = otherTrimExtendData.Geometry as Autodesk.DesignScript.Geometry.Surface;
                if (otherTrimExtendDataSurface != null)
                {
                    IReadOnlyList<PolyCurve> outerCurves = SuppsDynCoreApplier.SuppsDynCore(otherTrimExtendDataSurface, true).GetOuterPolyCurves();
                    if (outerCurves.Count > 0)
                    {
                        otherTrimExtendPoints.AddRange(outerCurves.SelectMany(x => x.Curves().Select(y => y.StartPoint).ToList()));
                    }
                }
            }

            if (otherTrimExtendPoints.Count > 0)
            {
                // End is used directly as the curve parameter, so 0 picks the start and 1 picks
                // the end. A normalized parameter range is assumed.
                Autodesk.DesignScript.Geometry.Point endPoint = trimExtendDataCurve.PointAtParameter(trimExtendData.End);
                if (endPoint != null)
                {
                    var minDistance = otherTrimExtendPoints.Select(p => new { Point = p, Distance = p.DistanceTo(endPoint) })
                                                            .OrderBy(x => x.Distance)
                                                            .FirstOrDefault();
                    // Example: an end at (0,0,0), vertices at (0.1,0,0) and (5,0,0), and tolerance
                    // 0.2 return (0.1,0,0). With tolerance 0.05, null is returned and the caller
                    // falls back to plane trimming.
                    if (minDistance != null && MathComparisonUtils.IsLessThanOrAlmostEqual(minDistance.Distance, tolerance))
                    {
                        return minDistance.Point;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Joins the facing ends of two lines at one point on their intersection line, writes both
        /// adjusted lines into the working list, and records each used end as visited. Returns the
        /// common point, or null when either element cannot take part, so callers can tell whether
        /// anything changed.
        /// </summary>
        internal static Autodesk.DesignScript.Geometry.Point AdjustTrimExtendDataPairGeometries(
            this TrimExtendDataPair pair, 
            InflateOptions options, 
            List<Revit.Elements.Element> structuralElements,
            Dictionary<long, int> structuralElementsIndex,
            ref List<Geometry> modifiedGeomList,
            ref Dictionary<long, List<int>> visitedElements,
            Dictionary<long, ElementGeometricalData> geomDataDict,
            Autodesk.DesignScript.Geometry.Line intersectionLine = null,
            HashSet<long> raftersMainBeams = null)
        {
            if (pair == null ||
                pair.Item1.End == -1 || pair.Item2.End == -1 ||
                options == null ||
                structuralElements == null ||
                structuralElementsIndex == null ||
                modifiedGeomList == null ||
                visitedElements == null ||
                geomDataDict == null)
            {
                return null;
            }

            // A line supplied by the caller also turns on the projection step below. A line
            // computed here from the two records' planes skips that step.
            bool isLineFromOutside = (intersectionLine != null);
            if (intersectionLine == null)
            {
                intersectionLine = GetIntersectionLine(pair.Item1, pair.Item2);
            }

            if (intersectionLine == null)
            {
                return null;
            }

            int pair1Index = -1;
            if (!structuralElementsIndex.TryGetValue(pair.Item1.Id.Value, out pair1Index))
            {
                pair1Index = -1;
            }

            int pair2Index = -1;
            if (!structuralElementsIndex.TryGetValue(pair.Item2.Id.Value, out pair2Index))
            {
                pair2Index = -1;
            }

            // A plane whose normal is the intersection line direction makes CanTrimExtend measure
            // each end's distance from that line.
            Autodesk.Revit.DB.Plane plane = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(
                intersectionLine.Direction.ToXyz(false),
                intersectionLine.StartPoint.ToXyz());

            // A copy with IgnoreTol set leaves the caller's options unchanged. CanTrimExtend is
            // then used only to pick each element's nearest end, with no distance limit.
            InflateOptions option = new InflateOptions(options)
            {
                IgnoreTol = true
            };

            int closestEnd1 = -1;
            int closestEnd2 = -1;
            // An end already recorded as visited is skipped, so repeated passes do not move the
            // same end again. Elements in raftersMainBeams are the exception and may be adjusted
            // at the same end repeatedly.
            bool trimExtend1 = pair1Index != -1 && CanTrimExtend(structuralElements[pair1Index].InternalElement, plane, option, geomDataDict, out closestEnd1) &&
                (!visitedElements.Contains(pair.Item1.Id.Value, closestEnd1) || (raftersMainBeams != null && raftersMainBeams.Contains(pair.Item1.Id.Value)));
            bool trimExtend2 = pair2Index != -1 && CanTrimExtend(structuralElements[pair2Index].InternalElement, plane, option, geomDataDict, out closestEnd2) &&
                (!visitedElements.Contains(pair.Item2.Id.Value, closestEnd2) || (raftersMainBeams != null && raftersMainBeams.Contains(pair.Item2.Id.Value)));
            if (!(trimExtend1 && trimExtend2))
            {
                return null;
            }

            Autodesk.DesignScript.Geometry.Line line1 = modifiedGeomList[pair1Index] as Autodesk.DesignScript.Geometry.Line;
            Autodesk.DesignScript.Geometry.Line line2 = modifiedGeomList[pair2Index] as Autodesk.DesignScript.Geometry.Line;
            if (line1 == null || line2 == null)
            {
                return null;
            }

            // closestEnd is 0 or 1 and serves directly as the line parameter for the facing
            // endpoint.
            Autodesk.DesignScript.Geometry.Point point1 = line1.PointAtParameter(closestEnd1);
            Autodesk.DesignScript.Geometry.Point point2 = line2.PointAtParameter(closestEnd2);

            Autodesk.DesignScript.Geometry.Point commonPoint;
            if (isLineFromOutside)
            {
                try
                {
                    // Each endpoint slides along its own line onto the vertical plane that
                    // contains the supplied intersection line. If that line is horizontal, the
                    // points are then dropped straight down or up to its height. An exception
                    // keeps whichever projections had already succeeded.
                    Autodesk.DesignScript.Geometry.Plane refPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginXAxisYAxis(intersectionLine.StartPoint, intersectionLine.Direction, Autodesk.DesignScript.Geometry.Vector.ZAxis());
                    point1 = point1.ProjectOnPlane(refPlane, line1.Direction);
                    point2 = point2.ProjectOnPlane(refPlane, line2.Direction);
                    if (intersectionLine.IsHorizontal())
                    {
                        refPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(intersectionLine.StartPoint, Autodesk.DesignScript.Geometry.Vector.ZAxis());
                        point1 = point1.ProjectOnPlane(refPlane, Autodesk.DesignScript.Geometry.Vector.ZAxis());
                        point2 = point2.ProjectOnPlane(refPlane, Autodesk.DesignScript.Geometry.Vector.ZAxis());
                    }
                }
                catch (Exception) { }
            }

            commonPoint = point1;
            // Points within 0.0001 (converted from Revit units) count as one point. Otherwise the
            // midpoint is moved onto the intersection line at the same station. Example: line
            // start (0,0,0), direction X, ends (2,1,1) and (4,1,1) give midpoint (3,1,1) and
            // common point (3,0,0).
            if (!MathComparisonUtils.IsLessThanOrAlmostEqual(point1.DistanceTo(point2), 0.0001.FromRevit()))
            {
                Autodesk.DesignScript.Geometry.Vector vec = point2.Subtract(point1.AsVector()).AsVector();
                commonPoint = point1.Add(vec.Scale(0.5));
                Autodesk.DesignScript.Geometry.Plane refPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(commonPoint, intersectionLine.Direction);
                commonPoint = intersectionLine.StartPoint.ProjectOnPlane(refPlane);
            }

            modifiedGeomList[pair1Index] = AdjustLine(commonPoint, line1, closestEnd1);
            modifiedGeomList[pair2Index] = AdjustLine(commonPoint, line2, closestEnd2);
            // Visited ends are recorded only after both lines have been written. A failed or
            // rejected pair leaves the map unchanged.
            visitedElements.Add(pair.Item1.Id.Value, closestEnd1);
            visitedElements.Add(pair.Item2.Id.Value, closestEnd2);

            return commonPoint;
        }

        /// <summary>
        /// Collects every record whose geometry lies within the larger of currentTol and that
        /// record's own tolerance from this record's plane origin. Unlike GetClosestTrimExtendData,
        /// it skips neither read-only entries nor entries with the same id, so the reference record
        /// can appear in the result.
        /// </summary>
        internal static List<TrimExtendData> GetAllTrimExtendDataInTolerance(
            this List<TrimExtendData> dataList, 
            TrimExtendData trimExtendData,
            double currentTol,
            Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            List<TrimExtendData> retVal = new List<TrimExtendData>();

            if (dataList == null || trimExtendData == null)
            {
                return retVal;
            }

            Autodesk.DesignScript.Geometry.Point trimExtendDataPoint = trimExtendData.Plane.Origin;
            for (int i = 0; i < dataList.Count; i++)
            {
                TrimExtendData data = dataList[i];
                if (data != null && data.Geometry != null)
                {
                    double tolerance = ElementGeometricalData.GetTolerance(RevitShared.Document.GetElement(data.Id), geomDataDict);
                    double maxTol = Math.Max(currentTol, tolerance);
                    if (MathComparisonUtils.IsLessThanOrAlmostEqual(trimExtendDataPoint.DistanceTo(data.Geometry), maxTol))
                    {
                        retVal.Add(data);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Tests whether this record's end can reach the other record. The result always carries a
        /// distance of Double.MaxValue and is marked as not intersecting unless every step below
        /// succeeds.
        /// </summary>
        internal static TrimIntersectionData IntersectTrimExtendData(
            TrimExtendData trimExtendData,
            TrimExtendData otherTrimExtendData,
            InflateOptions options,
            double tolerance,
            Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            TrimIntersectionData ret = new TrimIntersectionData(Double.MaxValue, false, null);
            if (trimExtendData == null || otherTrimExtendData == null || options == null)
            {
                return ret;
            }

            // The other element must actually cross this record's end plane. Only the first
            // intersection piece is used, taken as a point or, for a curve, its start point.
            List<Geometry> intersectionGeomList = otherTrimExtendData.Geometry.IntersectGeometryWithPlane(trimExtendData.Plane, true);
            if (intersectionGeomList.Count == 0)
            {
                return ret;
            }

            Autodesk.DesignScript.Geometry.Line intersectionLine = GetIntersectionLine(trimExtendData, otherTrimExtendData);
            if (intersectionLine == null)
            {
                return ret;
            }

            Autodesk.DesignScript.Geometry.Point intersectionPoint = null;
            Autodesk.DesignScript.Geometry.Point intersectionPointAsPoint = intersectionGeomList[0] as Autodesk.DesignScript.Geometry.Point;
            if (intersectionPointAsPoint != null)
            {
                intersectionPoint = intersectionPointAsPoint;
            }
            else
            {
                DynCurve intersectionGeomListCurve = intersectionGeomList[0] as DynCurve;
                if (intersectionGeomListCurve != null)
                {
                    intersectionPoint = intersectionGeomListCurve.StartPoint;
                }
            }
            if (intersectionPoint == null)
            {
                return ret;
            }

            // Both the crossing point and this record's plane origin are projected onto the plane
            // perpendicular to the intersection line. Their separation, measured across that line,
            // becomes the ranking distance, and it is set even when the test below fails.
            Autodesk.DesignScript.Geometry.Plane intersectionPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(intersectionLine.StartPoint, intersectionLine.Direction);
            intersectionPoint = intersectionPoint.ProjectOnPlane(intersectionPlane);
            Autodesk.DesignScript.Geometry.Point otherTrimExtendDataPoint = trimExtendData.Plane.Origin.ProjectOnPlane(intersectionPlane);
            ret.Distance = intersectionPoint.DistanceTo(otherTrimExtendDataPoint);
            ret.Point = intersectionPoint;

            // The caller's options apply here, so the tolerance check is active unless IgnoreTol
            // is set. The end nearest the intersection line must be the same end this record
            // describes.
            if (CanTrimExtend(RevitShared.Document.GetElement(trimExtendData.Id),
                intersectionPlane.ToPlane(), options, geomDataDict, out int end) &&
                end == trimExtendData.End)
            {
                ret.IsIntersecting = true;
            }
            else
            {
                PolySurface polysurface = trimExtendData.Geometry as PolySurface;
                if (polysurface != null && polysurface.Faces.Length > 1) 
                {
                    // For multi-face solids the fallback test can overwrite ret.Distance with a
                    // face distance before it marks the result as intersecting.
                    if (CanTrimExtendMultiSurface(polysurface, intersectionGeomList[0], ref ret, otherTrimExtendData.Plane, tolerance))
                    {
                        ret.IsIntersecting = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Intersects the two records' planes. Only when that gives nothing and both geometries are
        /// curves, it retries with planes built from each curve's end normal crossed with its plane
        /// normal.
        /// </summary>
        private static Autodesk.DesignScript.Geometry.Line GetIntersectionLine(TrimExtendData ted1, TrimExtendData ted2)
        {
            if (ted1 == null || ted2 == null)
            {
                return null;
            }

            Autodesk.DesignScript.Geometry.Line intersectionLine = ted1.Plane.IntersectPlane(ted2.Plane);
            if (intersectionLine == null && ted1.Geometry is DynCurve && ted2.Geometry is DynCurve)
            {
                Vector ted1Normal = ted1.Geometry.GetDefaultNormal(ted1.End).Cross(ted1.Plane.Normal).Normalized();
                Vector ted2Normal = ted2.Geometry.GetDefaultNormal(ted2.End).Cross(ted2.Plane.Normal).Normalized();
                // A near-zero crossed normal, or two parallel ones, leaves nothing to intersect,
                // so the null first result is returned.
                if (MathComparisonUtils.IsLessThanOrAlmostEqual(ted1Normal.Length, 0.0001) ||
                    MathComparisonUtils.IsLessThanOrAlmostEqual(ted2Normal.Length, 0.0001) ||
                    ted1Normal.IsAlmostParallel(ted2Normal))
                {
                    return intersectionLine;
                }

                Autodesk.DesignScript.Geometry.Plane refPlane1 = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(ted1.Plane.Origin, ted1Normal);
                Autodesk.DesignScript.Geometry.Plane refPlane2 = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(ted2.Plane.Origin, ted2Normal);
                intersectionLine = refPlane1.IntersectPlane(refPlane2);
            }

            return intersectionLine;
        }

        /// <summary>
        /// Moves the chosen end of a line to the common point. Horizontal lines are instead trimmed
        /// or extended to the plane through that point perpendicular to the line, with
        /// Double.MaxValue as the tolerance, and the helper decides which end moves.
        /// </summary>
        private static Autodesk.DesignScript.Geometry.Line AdjustLine(Autodesk.DesignScript.Geometry.Point commonPoint, Autodesk.DesignScript.Geometry.Line line, int closestEnd)
        {
            if (commonPoint == null || line == null || closestEnd == -1)
            {
                return line;
            }

            Autodesk.DesignScript.Geometry.Line newLine = line;
            if (line.IsHorizontal())
            {
                newLine = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(commonPoint, line.Direction), line, Double.MaxValue);
            }
            else
            {
                // The endpoint at closestEnd is replaced. The move is skipped when the common
                // point matches the opposite end, since that would give a zero-length line.
                if (closestEnd == 0)
                {
                    if (!commonPoint.IsAlmostEqualTo(line.EndPoint))
                    {
                        newLine = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(commonPoint, line.EndPoint);
                    }
                }
                else
                {
                    if (!commonPoint.IsAlmostEqualTo(line.StartPoint))
                    {
                        newLine = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(line.StartPoint, commonPoint);
                    }
                }
            }

            return newLine;
        }

        /// <summary>
        /// Snaps an element's geometry onto nearby reference planes and to the points where those
        /// planes meet. Lines, and surfaces whose normal is horizontal, are handled; other surfaces
        /// are returned unchanged. Ids of elements that get moved by a pull onto a shared plane or
        /// by reference alignment are added to alignedElements.
        /// </summary>
        internal static Geometry AlignGeometryOnReferencePlanes(
            this Revit.Elements.Element elem,
            Dictionary<int, List<PlaneIntersection>> planesMap, Dictionary<int, PlaneEquation> planesEq,
            Geometry geomToAlign,
            double tolerance,
            HashSet<long> alignedElements,
            Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            Geometry retGeom = geomToAlign;
            if (elem == null)
            {
                return retGeom;
            }

            if (retGeom is Autodesk.DesignScript.Geometry.Surface)
            {
                // A surface counts as vertical when its normal is perpendicular to Z. Any surface
                // with a vertical component to its normal is left alone.
                if (!MathComparisonUtils.IsAlmostZero(retGeom.GetDefaultNormal(-1).Dot(Autodesk.DesignScript.Geometry.Vector.ZAxis())))
                {
                    return retGeom;
                }
            }

            Autodesk.DesignScript.Geometry.Line geomToAlignAsLine = geomToAlign as Autodesk.DesignScript.Geometry.Line;
            bool isVertical = (geomToAlignAsLine != null && geomToAlignAsLine.IsVertical());
            // A vertical line is aligned from one end only. Everything else checks both ends.
            int iterations = isVertical ? 1 : 2;

            List<Dictionary<int, double>> planesDistances = new List<Dictionary<int, double>>();
            DynCurve locationCurve = null;
            LocationCurve elementLocation = elem.InternalElement.Location as LocationCurve;
            if (elementLocation != null)
            {
                Autodesk.Revit.DB.Curve curve = elementLocation.Curve;
                if (curve != null)
                {
                    // The location curve is passed to GetEndAlignedWithCurve so that pass i reads
                    // the geometry end matching location end i, even if the geometry runs the
                    // other way.
                    locationCurve = RevitToProtoCurve.ToProtoType(curve);
                }
            }

            for (int i = 0; i < iterations; i++)
            {
                using (Autodesk.DesignScript.Geometry.Point point = retGeom.GetDefaultPoint(TrimExtendData.GetEndAlignedWithCurve(locationCurve, retGeom, i)))
                {
                    // One dictionary per pass, keyed like planesEq and holding the distances that
                    // CalculatePointPlaneDistances returns for that end's point.
                    planesDistances.Add(PlaneIntersectionUtils.CalculatePointPlaneDistances(planesEq, point, tolerance));
                }
            }

            if (isVertical)
            {
                if (planesDistances[0].Count > 1)
                {
                    // With several planes near the base, the vertical line is aligned to their
                    // closest intersection point. A one-unit downward line at that point's X and
                    // Y, at the line's start height, is used as the reference.
                    var intersections = PlaneIntersectionUtils.GetIntersections(planesMap, planesDistances[0].ToDictionary(x => x.Key, y => planesEq[y.Key]));
                    using (Autodesk.DesignScript.Geometry.Point startPoint = retGeom.GetDefaultPoint(TrimExtendData.GetEndAlignedWithCurve(locationCurve, retGeom, 0)))
                    using (Autodesk.DesignScript.Geometry.Point intersectionPoint = PlaneIntersectionUtils.FindClosestPlaneIntersectionsTo(intersections, startPoint, tolerance))
                    {
                        if (intersectionPoint != null)
                        {
                            using (Autodesk.DesignScript.Geometry.Point lineStart = geomToAlignAsLine.StartPoint)
                            using (Autodesk.DesignScript.Geometry.Point refPoint = Autodesk.DesignScript.Geometry.Point.ByCoordinates(intersectionPoint.X, intersectionPoint.Y, lineStart.Z))
                            using (Autodesk.DesignScript.Geometry.Vector zAxis = Autodesk.DesignScript.Geometry.Vector.ZAxis())
                            using (Autodesk.DesignScript.Geometry.Vector direction = zAxis.Reverse())
                            using (Autodesk.DesignScript.Geometry.Line refLine = Autodesk.DesignScript.Geometry.Line.ByStartPointDirectionLength(refPoint, direction, 1))
                            {
                                Geometry newGeom = AdjustmentUtilities.AlignGeometryWithReference(refLine, retGeom);
                                if (newGeom != null)
                                {
                                    retGeom = newGeom;
                                    alignedElements.Add(elem.Id);
                                }
                            }
                        }
                    }
                }
                else if (planesDistances[0].Count > 0)
                {
                    // With a single nearby plane, the line is pulled onto it instead.
                    using (Autodesk.DesignScript.Geometry.Plane closestPlane = planesEq[planesDistances[0].FirstOrDefault().Key].AsPlane())
                    {
                        retGeom = retGeom.PullGeometryOntoPlane(closestPlane);
                    }
                }

                return retGeom;
            }

            // Only planes near both ends are treated as common, and their distances are those of
            // end 0. Example: end 0 near planes 1 and 2, end 1 near planes 2 and 3, leaves plane 2
            // alone.
            Dictionary<int, double> commonPlanesDistances = planesDistances[0].Where(x => planesDistances[1].ContainsKey(x.Key))
                                        .ToDictionary(x => x.Key, x => x.Value);
            if (commonPlanesDistances.Count > 1)
            {
                // Among several common planes, the one nearest end 0 is chosen.
                using (Autodesk.DesignScript.Geometry.Plane closestPlane = planesEq[commonPlanesDistances.OrderBy(x => x.Value).FirstOrDefault().Key].AsPlane())
                {
                    retGeom = retGeom.PullGeometryOntoPlane(closestPlane);
                    alignedElements.Add(elem.Id);
                }
            }
            else if (commonPlanesDistances.Count > 0)
            {
                using (Autodesk.DesignScript.Geometry.Plane closestPlane = planesEq[commonPlanesDistances.FirstOrDefault().Key].AsPlane())
                {
                    retGeom = retGeom.PullGeometryOntoPlane(closestPlane);
                    alignedElements.Add(elem.Id);
                }
            }

            if (geomToAlignAsLine != null)
            {
                Autodesk.DesignScript.Geometry.Line newLine = retGeom as Autodesk.DesignScript.Geometry.Line;
                if (newLine != null)
                {
                    // Trim\extend line ends separately, because a common plane might not exist
                    var startIntersections = PlaneIntersectionUtils.GetIntersections(planesMap, planesDistances[0].ToDictionary(x => x.Key, y => planesEq[y.Key]));
                    // The start side takes the intersection of the planes near end 0 that is
                    // closest to the aligned start, and keeps the current end point.
                    using (Autodesk.DesignScript.Geometry.Point newLineStart = newLine.GetDefaultPoint(TrimExtendData.GetEndAlignedWithCurve(locationCurve, newLine, 0)))
                    using (Autodesk.DesignScript.Geometry.Point newLineEnd = newLine.EndPoint)
                    using (Autodesk.DesignScript.Geometry.Point intersectionPoint = PlaneIntersectionUtils.FindClosestPlaneIntersectionsTo(startIntersections, newLineStart, tolerance))
                    {
                        if (intersectionPoint != null && !newLineEnd.IsAlmostEqualTo(intersectionPoint))
                        {
                            newLine = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(intersectionPoint, newLineEnd);
                        }
                    }

                    // The end side then keeps the possibly new start and moves the end to the
                    // intersection of the planes near end 1 that is closest to the aligned end.
                    using (Autodesk.DesignScript.Geometry.Point newLineO = newLine.StartPoint)
                    using (Autodesk.DesignScript.Geometry.Point newLineE = newLine.GetDefaultPoint(TrimExtendData.GetEndAlignedWithCurve(locationCurve, newLine, 1)))
                    using (Autodesk.DesignScript.Geometry.Point intersectionPoint = PlaneIntersectionUtils.FindClosestPlaneIntersectionsTo(
                        PlaneIntersectionUtils.GetIntersections(planesMap, planesDistances[1].ToDictionary(x => x.Key, y => planesEq[y.Key])),
                        newLineE, tolerance))
                    {
                        if (intersectionPoint != null && !newLineO.IsAlmostEqualTo(intersectionPoint))
                        {
                            newLine = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(newLineO, intersectionPoint);
                        }
                    }

                    using (Vector newLineNormal = newLine.GetDefaultNormal(0))
                    using (Vector geomToAlignNormal = geomToAlignAsLine.GetDefaultNormal(0))
                    {
                        // Sloped and vertical lines always take the trimmed line. A horizontal
                        // line takes it only if its normal stays parallel to the original, so a
                        // result that rotated it falls back to the plane-pulled geometry.
                        if (!geomToAlignAsLine.IsHorizontal() || (geomToAlignAsLine.IsHorizontal() && newLineNormal.IsAlmostParallel(geomToAlignNormal)))
                        {
                            retGeom = newLine;
                        }
                    }
                }
            }
            else if (retGeom is Autodesk.DesignScript.Geometry.Surface)
            {
                Geometry alignedGeom = retGeom;
                if (alignedGeom != null)
                {
                    // Each pass aligns the surface to the plane intersection closest to end i,
                    // using the point at the opposite end, (i + 1) % 2, to fix the horizontal
                    // direction from the intersection to that end.
                    for (int i = 0; i < iterations; i++)
                    {
                        var intersections = PlaneIntersectionUtils.GetIntersections(planesMap, planesDistances[i].ToDictionary(x => x.Key, y => planesEq[y.Key]));
                        using (Autodesk.DesignScript.Geometry.Point surfaceIntersectionPoint = PlaneIntersectionUtils.FindClosestPlaneIntersectionsTo(intersections,
                            alignedGeom.GetDefaultPoint(TrimExtendData.GetEndAlignedWithCurve(locationCurve, alignedGeom, i)), tolerance))
                        {
                            if (surfaceIntersectionPoint != null)
                            {
                                // Example: opposite point (10,0,3) and intersection (0,0,5)
                                // project to (0,0,3), giving direction (1,0,0). The surface is
                                // pulled onto the vertical plane y = 0 through both points, then
                                // trimmed or extended to the plane x = 0 through the intersection.
                                using (Autodesk.DesignScript.Geometry.Point surfacePoint = alignedGeom.GetDefaultPoint(TrimExtendData.GetEndAlignedWithCurve(locationCurve, alignedGeom, (i + 1) % iterations)))
                                using (Autodesk.DesignScript.Geometry.Vector zAxis = Autodesk.DesignScript.Geometry.Vector.ZAxis())
                                using (Autodesk.DesignScript.Geometry.Plane zPlaneAtSurfacePoint = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(surfacePoint, zAxis))
                                using (Autodesk.DesignScript.Geometry.Point intersectionPointOnSurfacePlane = surfaceIntersectionPoint.ProjectOnPlane(zPlaneAtSurfacePoint))
                                using (Autodesk.DesignScript.Geometry.Vector vec = intersectionPointOnSurfacePlane.AsVector())
                                using (Autodesk.DesignScript.Geometry.Point negIntersectionPointOnSurfacePlane = surfacePoint.Subtract(vec))
                                using (Autodesk.DesignScript.Geometry.Vector diffVector = negIntersectionPointOnSurfacePlane.AsVector())
                                using (Autodesk.DesignScript.Geometry.Vector normVector = diffVector.Normalized())
                                using (Autodesk.DesignScript.Geometry.Vector crossProduct = zAxis.Cross(normVector))
                                using (Autodesk.DesignScript.Geometry.Plane planeCross = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(intersectionPointOnSurfacePlane, crossProduct))
                                {
                                    alignedGeom = alignedGeom.PullGeometryOntoPlane(planeCross);
                                    using (Autodesk.DesignScript.Geometry.Plane planeHoriz = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(surfaceIntersectionPoint, normVector))
                                    {
                                        // The trim uses the element's own tolerance from the
                                        // geometrical data, not the tolerance passed in.
                                        alignedGeom = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(planeHoriz, alignedGeom, ElementGeometricalData.GetTolerance(elem.InternalElement, geomDataDict));
                                    }
                                }
                            }
                        }
                    }

                    using (Autodesk.DesignScript.Geometry.Vector normalAligned = alignedGeom.GetDefaultNormal(0))
                    using (Autodesk.DesignScript.Geometry.Vector normalPoint = retGeom.GetDefaultNormal(0))
                    {
                        // The aligned surface replaces the pulled one only if its normal stays
                        // parallel to it, so a flipped or rotated result is discarded.
                        if (normalAligned.IsAlmostParallel(normalPoint))
                        {
                            retGeom = alignedGeom;
                        }
                    }
                }
            }

            return retGeom;
        }
    }
}
