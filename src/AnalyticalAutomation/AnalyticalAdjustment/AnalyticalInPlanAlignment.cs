/*
 * Turns structural columns, walls and framing into clustering inputs in plan.
 * ComputeDataForClustering takes each non-vertical line, or for surface geometry the element's
 * straight location line projected onto the surface plane, and turns it against the XY plane into
 * a DataPoint and a DirDataPoint. It then appends one heavily weighted pair for each straight grid
 * in the document. It also averages element widths and may overwrite the static
 * GridLineCluster.MinDistanceBetweenClustersInFeet. The new value comes from
 * ComputeInPlanClusterDistance, which measures in plan how far apart joined walls lie, so a run
 * changes state shared with later clustering. Aborting the operation stops the loops with
 * OperationCanceledException.
 */
using AnalyticalAutomation.InPlanAlignment;
using AnalyticalAutomation.Utilities;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DynamoCoreExtensionsBTsut;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using DynamoServices;
using Dynamo.Graph.Nodes;
using Revit.GeometryConversion;
using RevitExtensionsBTsut;
using System;
using System.Collections.Generic;
using System.Linq;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Element = Revit.Elements.Element;
using Line = Autodesk.DesignScript.Geometry.Line;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Surface = Autodesk.DesignScript.Geometry.Surface;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;
    /// <summary>
    /// Node that will allign and group elements in projection to plan.
    /// Useable for columns group/ wall foundation - they must be adjusted with respect to each-other.
    /// </summary>
    [RegisterForTrace]
    public class AnalyticalInPlanAlignment
    {
        /// <summary>
        /// Compute data for inplan alignment also taking into account scaling.
        /// </summary>
        /// <param name="structuralElements">Structural elements</param>
        /// <param name="geometry">Analytical geometry</param>
        /// <param name="geomData">Structural geometry</param>
        /// <returns></returns>
        [NodeName("Prepare Data For Clustering")]
        [MultiReturn("DataPoints", "DirDataPoints")]
        public static Dictionary<string, object> ComputeDataForClustering(
            List<Element> structuralElements,
            List<Geometry> geometry,
            List<ElementGeometricalData> geomData)
        {
            // Purges released Revit API objects before the pass; the same call is made again
            // before the normal return.
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            // Start timestamp later passed to RevitShared.TracingEnd.
            DateTime s = RevitShared.TracingStart();
            // Geometric data keyed by element id, read by the width and thickness lookups below.
            Dictionary<long, ElementGeometricalData> geomDataDict = AdjustmentUtilities.AsDictionary(geomData);
            List<DataPoint> dataPoints = new List<DataPoint>();
            List<DirDataPoint> dirDataPoints = new List<DirDataPoint>();
            // Maps each input element to its geometry; an empty map ends the method early with two
            // empty lists.
            Dictionary<Element, Geometry> ElemAndGeometry = AdjustmentUtilities.AsDictionary(structuralElements, geometry);
            RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(Properties.Resources.R177);
            // XY reference plane used for every verticality test and data point; the using block
            // disposes it.
            using (Plane refPlane = Plane.XY())
            {
                if (ElemAndGeometry.Count == 0)
                {
                    return new Dictionary<string, object>()
                    {
                        { "DataPoints", dataPoints },
                        { "DirDataPoints", dirDataPoints }
                    };
                }

                // Only structural columns, walls and structural framing are clustered; null
                // wrappers and wrappers without a Revit element are dropped.
                Func<global::Revit.Elements.Element, bool> structuralElemPredicate =
                    (elem) =>
                    {
                        if (elem == null || elem.InternalElement == null)
                            return false;
                        BuiltInCategory category = elem.InternalElement.Category.BuiltInCategory;
                        return category == BuiltInCategory.OST_StructuralColumns ||
                               category == BuiltInCategory.OST_Walls ||
                               category == BuiltInCategory.OST_StructuralFraming;
                    };
                var structuralElems = ElemAndGeometry
                                            .Where(x => structuralElemPredicate(x.Key))
                                            .ToDictionary(x => x.Key, y => y.Value);
                double totalWidth = 0;

                foreach (var pair in structuralElems)
                {
                    // Checked once per element, so a user abort stops the loop with
                    // OperationCanceledException instead of finishing it.
                    if(RevitExtensionsBTsut.Extensions.IsOperationAborted())
                        throw new OperationCanceledException();

                    var elem = pair.Key;

                    // Elements whose geometry has no bounding box yield no data point.
                    if(elem.InternalElement == null || ElemAndGeometry[pair.Key].BoundingBox == null)
                        continue;

                    Geometry elementGeom = ElemAndGeometry[elem];
                    // Line geometry is used as is; a line vertical on the XY plane would project
                    // to a single point in plan, so it is skipped.
                    if (elementGeom is Line)
                    {
                        Line line = elementGeom as Line;
                        if (line == null || Utils.IsVerticalOnPlane(refPlane, line))
                            continue;

                        // Get Data points
                        DirDataPoint dirDataPoint = null;
                        DataPoint dataPoint = null;
                        Utils.BuildDataPoints(refPlane, line, out dataPoint, out dirDataPoint);
                        if (dataPoint != null && dirDataPoint != null)
                        {
                            // Only the DataPoint receives the element id; its DirDataPoint is
                            // matched by sitting at the same index in the parallel list.
                            dataPoint.Id = elem.Id;
                            dataPoints.Add(dataPoint);
                            dirDataPoints.Add(dirDataPoint);
                        }

                        // Adds this element's width to the running total that is averaged after
                        // the loop.
                        totalWidth += ElementGeometricalData.GetWidth(elem.InternalElement, geomDataDict);
                    }
                    else if (elementGeom is Surface)
                    {
                        Surface surface = elementGeom as Surface;

                        if (surface != null)
                        {
                            // For surface geometry the element's location curve is used instead;
                            // only straight location lines are handled, and other shapes are
                            // skipped.
                            var curve = elem.GetLocation() as Curve;
                            if (curve is Line)
                            {
                                // The plane passes through the surface's default point and is
                                // normal to it; the location line is projected onto it along that
                                // normal.
                                using (Plane projectionPlane = Plane.ByOriginNormal(surface.GetDefaultPoint(0), surface.GetDefaultNormal(0)))
                                {
                                    // Project the location curve
                                    Line normalizedLocationCurve = null;
                                    // A failed projection is swallowed and leaves the curve null,
                                    // so the element is skipped.
                                    try
                                    {
                                        normalizedLocationCurve = curve.Project(projectionPlane, projectionPlane.Normal).First() as Line;
                                    }
                                    catch (Exception) { }

                                    if (normalizedLocationCurve != null)
                                    {
                                        // Same verticality test as for line geometry, applied to
                                        // the projected location line.
                                        if (Utils.IsVerticalOnPlane(refPlane, normalizedLocationCurve))
                                            continue;

                                        // Get Data points
                                        DirDataPoint dirDataPoint = null;
                                        DataPoint dataPoint = null;
                                        Utils.BuildDataPoints(refPlane, normalizedLocationCurve, out dataPoint, out dirDataPoint);
                                        if (dataPoint != null && dirDataPoint != null)
                                        {
                                            dataPoint.Id = elem.Id;
                                            dataPoints.Add(dataPoint);
                                            dirDataPoints.Add(dirDataPoint);
                                            // For surface elements thickness stands in for width,
                                            // and it is added only when a data point pair was
                                            // built.
                                            totalWidth += ElementGeometricalData.GetThickness(elem.InternalElement, geomDataDict);
                                        }

                                        normalizedLocationCurve.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }

                if (dataPoints.Count > 0)
                {
                    // Average width per data point, e.g. three elements of width 0.2, 0.3 and 0.4
                    // give 0.3; it is the floor for the cluster distance.
                    double mediumWidthValue = totalWidth / dataPoints.Count;
                    double maxDelimitation = ComputeInPlanClusterDistance(ElemAndGeometry, mediumWidthValue, geomDataDict);
                    // The computed distance is never below the average width, and it replaces the
                    // static minimum only when positive; otherwise the earlier value stays in
                    // effect for later clustering.
                    if (MathComparisonUtils.IsGreaterThan(maxDelimitation, 0))
                        GridLineCluster.MinDistanceBetweenClustersInFeet = maxDelimitation;
                }

                List<DirDataPoint> gridDirDataPoints = null;
                List<DataPoint> gridDataPoints = null;
                ComputeGridsDataPoints(refPlane, out gridDirDataPoints, out gridDataPoints);

                // Grid pairs are appended after the element pairs, keeping the two output lists
                // index-aligned.
                dataPoints.AddRange(gridDataPoints);
                dirDataPoints.AddRange(gridDirDataPoints);
            }
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            RevitShared.TracingEnd(s);
            return new Dictionary<string, object>()
            {
                { "DataPoints", dataPoints },
                { "DirDataPoints", dirDataPoints }
            };
        }

        /// <summary>
        /// Will compute grids data points.
        /// Data points are to be used to cluster analytical elements or others as well.
        /// But grids are to be revalued in order to take into account other rules.
        /// Resulted values for grids are weighted intentionally for grids as they can be aligned more easily and rapidly
        /// </summary>
        /// <param name="refPlane">Projection plane</param>
        /// <param name="dirDataPoints">Output computed direction data points</param>
        /// <param name="dataPoints">Output computed data points</param>
        private static void ComputeGridsDataPoints(Plane refPlane, out List<DirDataPoint> dirDataPoints, out List<DataPoint> dataPoints)
        {
            // Both lists start empty, so a document without grids adds nothing.
            dataPoints = new List<DataPoint>();
            dirDataPoints = new List<DirDataPoint>();
            // Collect all grids in the document
            List<Grid> grids = new FilteredElementCollector(RevitShared.Document).WherePasses(
                new ElementCategoryFilter(BuiltInCategory.OST_Grids)).WhereElementIsNotElementType().ToElements()
                .OfType<Grid>().ToList();
            foreach (var elem in grids)
            {
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    throw new OperationCanceledException();
                // Curved grids, grids without a curve and grids whose converted curve is not a
                // Line are skipped; the converted line is disposed at the end of each iteration.
                if (elem != null && !elem.IsCurved && elem.Curve != null)
                {
                    using Line c = elem.Curve.ToProtoType() as Line;
                    if (c == null)
                        continue;

                    // These instances are replaced by the out arguments of BuildDataPoints.
                    DirDataPoint dirDataPoint = new DirDataPoint();
                    DataPoint dataPoint = new DataPoint();

                    Utils.BuildDataPoints(refPlane, c, out dataPoint, out dirDataPoint);
                    if (dataPoint != null && dirDataPoint != null)
                    {
                        // we set a bigger weight for the grids as we do not want them to be moved

                        dataPoint.Weight = 10000;

                        // Grid data points hold the Revit element id value of the grid as their
                        // Id.
                        dataPoint.Id = elem.Id.Value;
                        dataPoints.Add(dataPoint);
                        dirDataPoints.Add(dirDataPoint);
                    }
                }
            }
        }

        /// <summary>
        /// Compute the distance between elements as a inplan clustering distance.
        /// Without a values higher than 0, the default minimum distance between two joined elements in plan is 0.1 (value defined in GridLineCluster class)
        /// </summary>
        /// <param name="results">Elements to analyze and compute the distance</param>
        /// <param name="mediumWidthValue">Average width of the analyzed elements, used as the minimum distance</param>
        /// <param name="geomDataDict">Geometrical data about elements</param>
        /// <returns>The in-plan clustering distance.</returns>
        private static double ComputeInPlanClusterDistance(Dictionary<global::Revit.Elements.Element, Geometry> results, double mediumWidthValue,
                                                            Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            // Starts from the average width, which is returned unless twice the largest qualifying
            // wall gap is greater.
            double localProximityThresholdDistance = mediumWidthValue;

            Func<global::Revit.Elements.Element, bool> structuralElemPredicate =
                (elem) => elem != null && elem.InternalElement != null &&
                         elem.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_Walls;
            var inflateOptions = new InflateOptions(InflateType.TopOnly);

            // Bounding boxes of all walls, which FindJoinedElements searches with the top-only
            // inflate options to find each wall's joined elements.
            var elementsBBoxMap = AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory> { BuiltInCategory.OST_Walls }, null);
            // we need higher elements first as we want them being pulled down to the lower ones
            var vertSortedResults = results.Where(x => structuralElemPredicate(x.Key))
                                           .ToDictionary(x => x.Key, x => x.Value)
                                           .OrderBy(x => x.Value.BoundingBox.MinPoint.Z)
                                           .ToDictionary(y => y.Key, z => z.Value);
            // Largest gap between the projected location curves of two joined walls that still
            // overlap within the thicker wall's thickness; walls are visited in ascending order of
            // bounding-box bottom Z.
            double BigestDistanceBetweenWalls = 0;

            foreach (var pair in vertSortedResults)
            {
                if(RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    throw new OperationCanceledException();

                // This wall and each joined wall are pulled onto the horizontal plane through this
                // wall's bounding-box top, so slanted walls are compared in plan at a single
                // height.
                global::Revit.Elements.Element strucElem = pair.Key;
                using Plane projectionPlane = Plane.ByOriginNormal(results[pair.Key].BoundingBox.MaxPoint, Vector.ZAxis()); // We must project down in case of slant
                using Curve wallCurve = GetProjectedWallLocationCurve(strucElem, projectionPlane);

                List<ElementId> joinedElementsIds = AdjustmentUtilities.FindJoinedElements(strucElem.InternalElement, elementsBBoxMap, inflateOptions);

                // Walls with no joined elements, or whose location curve could not be projected,
                // add nothing.
                if (joinedElementsIds.Count == 0 || wallCurve == null)
                    continue;

                // Compute the local maximum inplan distance
                double thickness = ElementGeometricalData.GetThickness(strucElem.InternalElement, geomDataDict);

                foreach (var id in joinedElementsIds)
                {
                    global::Revit.Elements.Element joinedElem = global::Revit.Elements.ElementWrapper.ToDSType(RevitShared.Document.GetElement(id), true);

                    // Joined elements missing from the input map or not wrappable are ignored;
                    // GetProjectedWallLocationCurve also returns null for non-wall joined
                    // elements, which are then skipped.
                    if (joinedElem == null || !results.ContainsKey(joinedElem))
                        continue;

                    double widthForJoinedElem = ElementGeometricalData.GetThickness(joinedElem.InternalElement, geomDataDict);
                    // The thicker of the two walls bounds the gap that counts as an overlap.
                    double maxThickness = Math.Max(thickness, widthForJoinedElem);

                    using Curve projectedWallCurve = GetProjectedWallLocationCurve(joinedElem, projectionPlane);
                    if (projectedWallCurve == null)
                        continue;

                    double distanceBetweenWalls = wallCurve.DistanceTo(projectedWallCurve);

                    // Example: thicknesses 0.2 and 0.3 with curves 0.25 apart give a gap below
                    // 0.3, so 0.25 becomes the new maximum if it exceeds the old one; curves 0.35
                    // apart are ignored.
                    if (MathComparisonUtils.IsGreaterThan(maxThickness, distanceBetweenWalls) && MathComparisonUtils.IsGreaterThan(distanceBetweenWalls, BigestDistanceBetweenWalls))
                        BigestDistanceBetweenWalls = distanceBetweenWalls;
                }
            }

            // The DesignScript distance is converted with Converter.ToRevit and then doubled, so a
            // converted gap of 0.25 becomes 0.5.
            BigestDistanceBetweenWalls = Converter.ToRevit(BigestDistanceBetweenWalls);
            BigestDistanceBetweenWalls *= 2;

            // The result is the larger of the doubled gap and the average width; with no
            // qualifying pair the gap stays 0 and the average width is returned.
            if (MathComparisonUtils.IsGreaterThan(BigestDistanceBetweenWalls, localProximityThresholdDistance))
                localProximityThresholdDistance = BigestDistanceBetweenWalls;

            return localProximityThresholdDistance;
        }

        internal static Curve GetProjectedWallLocationCurve(global::Revit.Elements.Element structuralElem, Plane projPlane)
        {
            // Returns null for null inputs and for elements that are not walls.
            if (structuralElem == null || projPlane == null || structuralElem.InternalElement.Category.BuiltInCategory != 
                BuiltInCategory.OST_Walls)
                return null;

            // The wall's location curve is converted to DesignScript geometry and pulled onto the
            // plane; a missing location curve, or a pull that yields no Curve, gives null.
            var wallLocationCurve = Extensions.GetLocationCurve(structuralElem.InternalElement, null, null);
            Curve wallCurve = wallLocationCurve != null ? wallLocationCurve.ToProtoType() : null;
            if (wallCurve != null)
                wallCurve = wallCurve.PullGeometryOntoPlane(projPlane) as Curve;
            return wallCurve;
        }
    }
}
