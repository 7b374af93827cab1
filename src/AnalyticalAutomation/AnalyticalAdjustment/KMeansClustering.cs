using System;
using Autodesk.DesignScript.Geometry;
using System.Collections.Generic;
using Autodesk.DesignScript.Runtime;
using System.Linq;
using Dynamo.Graph.Nodes;
using Revit.GeometryConversion;
using RevitExtensionsBTsut;
using static AnalyticalAutomation.Properties.Resources;
using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;
using CurveOverlapPointType = Autodesk.Revit.DB.CurveOverlapPointType;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Extensions = RevitExtensionsBTsut.Extensions;

    /// <summary>
    /// This class provides the KMeans Clustering nodes.
    /// </summary>
    public static class KMeansClustering
    {
        /// <summary>
        /// This node computes grid locations from the given points.
        /// </summary>
        /// <param name="dataPoints">The data points used for clustering grid lines.</param>
        /// <param name="dirDataPoints">The directional data points used for clustering grid lines.</param>
        /// <param name="factorForClustersDistance">Factor for Clusters Distance: This refers to the merging distance of a cluster. A greater value 
        /// indicates that data points locations can vary more to be part of the same grid line cluster.
        /// </param>
        /// <param name="factorForAngleDeviation">Factor for Angle Deviation: This refers to the merging angle of a cluster. A greater value 
        /// indicates that grid lines can vary more to be part of the same grid line cluster.
        /// </param>
        [NodeName("Compute Clusters Locations")]
        [IsVisibleInDynamoLibrary(true)]
        [NodeCategory("KMeansClustering")]
        [MultiReturn(new[] { "Reference Planes", "Ids" })]
        public static Dictionary<string, object> ComputeClustersLocations(List<InPlanAlignment.DataPoint> dataPoints, List<InPlanAlignment.DirDataPoint> dirDataPoints, double factorForClustersDistance, double factorForAngleDeviation)
        {
            // The start time is passed to TracingEnd only on the normal path. An empty input or
            // cancellation returns or throws before TracingEnd runs.
            DateTime startTime = RevitShared.TracingStart();

            // Disposes of currently inactive Revit API wrapper objects when an element is created or deleted. 
            // This frees up memory, but has an inexpensive performance hit. 
            RevitShared.Document.Application.PurgeReleasedAPIObjects();

            Extensions.UpdateStatusWindowMessage(R178);

            // Tolerances are set through the type, not an instance, so they apply to every cluster
            // built later. This call runs even when the input turns out empty.
            InPlanAlignment.GridLineCluster.ComputeTolerances(factorForClustersDistance, factorForAngleDeviation);

            var ids = new Dictionary<Plane, List<long>>();

            // Both lists must be non-empty. Otherwise both outputs come back empty and still line
            // up with each other.
            if (dataPoints == null || !dataPoints.Any() || dirDataPoints == null || !dirDataPoints.Any())
            {
                return new Dictionary<string, object>
                {
                    {"Reference Planes", ids.Keys },
                    {"Ids", ids.Values }
                };
            }

            var gridLineCluster = new InPlanAlignment.GridLineCluster(Plane.XY());
            foreach (var dataPoint in dataPoints)
            {
                gridLineCluster.AddNewDataPoint(dataPoint);
            }

            foreach (var dirDataPoint in dirDataPoints)
            {
                gridLineCluster.AddNewDirDataPoint(dirDataPoint);
            }

            // Directions are clustered first. Each direction then gets its own location clustering
            // below.
            List<Tuple<double, double, double>> clusterLocationsList = gridLineCluster.RunGridLineDirClustering();
            foreach (var clusterLocation in clusterLocationsList)
            {
                // The abort check runs once per direction cluster and ends the node by throwing.
                if (Extensions.IsOperationAborted())
                {
                    throw new OperationCanceledException();
                }

                InPlanAlignment.ClusterDistribution clusterDistribution = gridLineCluster.RunGridLineClustering(clusterLocation);

                if (clusterDistribution is not null)
                {
                    for (int j = 0; j < clusterDistribution.Clusters.Count(); j++)
                    {
                        InPlanAlignment.ClusterCentre cluster = clusterDistribution.Clusters[j];
                        var elementIds = new List<long>();

                        // The coefficients describe the line a·x + b·y + c = 0.
                        var (a, b, c) = cluster.ClusterLocation.LineCoefficients;

                        // The line direction crossed with Z gives the plane normal, so the plane
                        // is vertical and contains the line.
                        var vectorFromLine = InPlanAlignment.Utils.GetVectorFromLine(cluster.ClusterLocation.LineCoefficients).Cross(Vector.ZAxis());

                        // If b is about 0, the line is vertical and its origin is (-c/a, 0).
                        // Otherwise the origin is the y-intercept (0, -c/b). For example, a=1,
                        // b=0, c=-5 gives x=5.
                        double x = InPlanAlignment.Utils.AlmostEqual(b, 0, InPlanAlignment.Utils.DoublePrecision) ? -c / a : 0;
                        double y = InPlanAlignment.Utils.AlmostEqual(b, 0, InPlanAlignment.Utils.DoublePrecision) ? 0 : -c / b;
                        var plane = Plane.ByOriginNormal(Point.ByCoordinates(x, y, 0), vectorFromLine);

                        // A cluster with no data points assigned produces no plane. This keeps
                        // Keys and Values the same length.
                        if (clusterDistribution.DataPointDistribution.ContainsKey(j))
                        {
                            elementIds.AddRange(clusterDistribution.DataPointDistribution[j]);
                            ids.Add(plane, elementIds);
                        }
                    }
                }
            }

            // Disposes of currently inactive Revit API wrapper objects when an element is created or deleted. 
            // This frees up memory, but has an inexpensive performance hit. 
            RevitShared.Document.Application.PurgeReleasedAPIObjects();

            RevitShared.TracingEnd(startTime);

            // Keys and Values of one dictionary enumerate in matching order, so each plane pairs
            // with its ids by index.
            return new Dictionary<string, object>
            {
                {"Reference Planes", ids.Keys },
                {"Ids", ids.Values }
            };
        }

        /// <summary>
        /// This method computes the lines that are located on the boundaries of an elements.
        /// </summary>
        /// <param name="geometry">The element geometries</param>
        /// <param name="planes">The planes intersecting the element geomteries</param>
        public static List<Autodesk.DesignScript.Geometry.Line> ComputeLinesInElementsBoundaries(List<Autodesk.DesignScript.Geometry.Geometry> geometry, List<Autodesk.DesignScript.Geometry.Plane> planes)
        {
            var lines = new List<Autodesk.DesignScript.Geometry.Line>();
            Extensions.UpdateStatusWindowMessage(R179);

            var boundingBox = Autodesk.DesignScript.Geometry.BoundingBox.ByGeometry(geometry);

            // With no geometry bounding box, no lines are produced.
            if (boundingBox is null)
            {
                return lines;
            }

            BoundingBoxXYZ boundaryBBox = GeometryPrimitiveConverter.ToRevitType(boundingBox, true);

            // This is the XY diagonal of the box, because the Z is held at Max.Z.
            double offset = boundaryBBox.Max.DistanceTo(new Autodesk.Revit.DB.XYZ(boundaryBBox.Min.X, boundaryBBox.Min.Y,
                boundaryBBox.Max.Z));

            // The margin is 10% of the diagonal. A 30 by 40 footprint gives a diagonal of 50 and
            // an offset of 5.
            offset *= 0.1;

            // The enlarged rectangle lies at Z = 0, so only each plane's horizontal trace is
            // intersected.
            var pnt1 = new Autodesk.Revit.DB.XYZ(boundaryBBox.Min.X - offset, boundaryBBox.Min.Y - offset, 0);
            var pnt2 = new Autodesk.Revit.DB.XYZ(boundaryBBox.Max.X + offset, boundaryBBox.Max.Y + offset, 0);

            var horizontalBoundingBoxLines = new List<Autodesk.Revit.DB.Line>();
            // The four edges run corner to corner and form a closed loop.
            horizontalBoundingBoxLines.Add(Autodesk.Revit.DB.Line.CreateBound(pnt1, new Autodesk.Revit.DB.XYZ(pnt1.X, pnt2.Y, 0)));
            horizontalBoundingBoxLines.Add(Autodesk.Revit.DB.Line.CreateBound(new Autodesk.Revit.DB.XYZ(pnt1.X, pnt2.Y, 0), pnt2));
            horizontalBoundingBoxLines.Add(Autodesk.Revit.DB.Line.CreateBound(pnt2, new Autodesk.Revit.DB.XYZ(pnt2.X, pnt1.Y, 0)));
            horizontalBoundingBoxLines.Add(Autodesk.Revit.DB.Line.CreateBound(new Autodesk.Revit.DB.XYZ(pnt2.X, pnt1.Y, 0), pnt1));

            foreach (var plane in planes)
            {
                if (Extensions.IsOperationAborted())
                {
                    throw new OperationCanceledException();
                }

                var planeOrigin = GeometryPrimitiveConverter.ToRevitType(plane.Origin, true);
                var planeNormal = GeometryPrimitiveConverter.ToRevitType(plane.Normal, false);

                // This unbound line is the plane's horizontal trace through its origin.
                var revitPlaneLine = Autodesk.Revit.DB.Line.CreateUnbound(planeOrigin, planeNormal.CrossProduct(XYZ.BasisZ));

                var intersectionPoints = new XYZ[2];
                int intersectCount = 0;
                foreach (var line in horizontalBoundingBoxLines)
                {
                    var intersectionResult = line.Intersect(revitPlaneLine, Autodesk.Revit.DB.CurveIntersectResultOption.Detailed);

                    if (intersectionResult != null && intersectionResult.GetOverlaps().Count > 0)
                    {
                        // Points already found are dropped, so a corner shared by two edges counts
                        // once.
                        var pnts = intersectionResult.GetOverlaps().Where(x => x.Type == CurveOverlapPointType.Intersection).Select(y => y.Point)
                            .Where(p => !intersectionPoints.Any(q => q != null && q.IsAlmostEqualTo(p))).ToList();
                        if (pnts.Count > 0)
                        {
                            intersectionPoints[intersectCount] = pnts[0];
                            intersectCount++;
                        }
                    }
                }

                // A trace that does not cross the rectangle twice yields no line for that plane.
                if (intersectionPoints[0] != null && intersectionPoints[1] != null)
                {
                    var line = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(intersectionPoints[0].ToPoint(true), intersectionPoints[1].ToPoint(true));

                    lines.Add(line);
                }
            }

            return lines;
        }
    }
}
