/*
 * Checks how KMeansClustering groups element axes into reference planes and stretches those planes
 * into lines across the elements' extents, and checks the project length-unit conversions.
 * Clustering input is built either by hand through AddAxis, or through AnalyticalAdjustment's
 * geometry and data nodes and ComputeDataForClustering. The results come back in a dictionary,
 * where "Reference Planes" and "Ids" share one index, so a plane is found by looking up the id
 * list that contains an element. Each test first creates a document in the unit it needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyticalAutomation.AnalyticalAdjustment;
using AnalyticalAutomation.InPlanAlignment;
using AnalyticalAutomation.Utilities;
using Autodesk.Revit.DB;
using Example;
using Revit.Elements;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;
using Nodes = AnalyticalAutomation.AnalyticalAdjustment.AnalyticalAdjustment;

namespace AnalyticalAutomation.Tests
{
    public class ClusteringAndUnitsTests
    {
        // Axes along X (a horizontal line y = c) and along Y (x = c), in metres.
        private static void AddAxis(List<DataPoint> points, List<DirDataPoint> dirs, long id, bool alongY, double offset, double from, double to)
        {
            // The axis is stored as line coefficients (a, b, c) of a·x + b·y + c = 0. An axis
            // along X at offset 0.02 gives (0, 1, -0.02), that is y = 0.02, and an axis along Y at
            // offset 6 gives (1, 0, -6), that is x = 6.
            var point = new DataPoint { Id = id, StartPoint = alongY ? DS.Point.ByCoordinates(offset, from) : DS.Point.ByCoordinates(from, offset) };
            point.Lines.Add(alongY ? Tuple.Create(1.0, 0.0, -offset) : Tuple.Create(0.0, 1.0, -offset));
            points.Add(point);
            // The angle is 0 along X and 90 along Y, and the length is to − from.
            dirs.Add(new DirDataPoint { Angle = alongY ? 90 : 0, prLength = Tuple.Create(to - from, 1) });
        }

        [Fact]
        public void NearbyParallelAxesShareAPlaneAndFarOnesDoNot()
        {
            TestDocument.Create(UnitTypeId.Meters);
            var points = new List<DataPoint>();
            var dirs = new List<DirDataPoint>();
            // Axes 1 and 2 lie 0.03 apart near y = 0, and axis 3 lies far off at y = 5. The Y axes
            // 4 to 6 repeat the same pattern around x = 0 and x = 6.
            AddAxis(points, dirs, 1, false, 0.02, 0, 6);
            AddAxis(points, dirs, 2, false, -0.01, 6, 12);
            AddAxis(points, dirs, 3, false, 5.0, 0, 12);
            AddAxis(points, dirs, 4, true, 0.0, 0, 5);
            AddAxis(points, dirs, 5, true, 0.03, 5, 10);
            AddAxis(points, dirs, 6, true, 6.0, 0, 10);

            var result = KMeansClustering.ComputeClustersLocations(points, dirs, 1, 1);
            var planes = ((IEnumerable<DS.Plane>)result["Reference Planes"]).ToList();
            var ids = ((IEnumerable<List<long>>)result["Ids"]).ToList();

            Assert.Equal(4, planes.Count);
            int Plane(long id) => ids.FindIndex(list => list.Contains(id));
            Assert.Equal(Plane(1), Plane(2));
            Assert.NotEqual(Plane(1), Plane(3));
            Assert.Equal(Plane(4), Plane(5));
            Assert.NotEqual(Plane(4), Plane(6));
            // Both axes are 6 long, so the plane sits at the plain mean (0.02 − 0.01) / 2 = 0.005.
            Assert.Equal(0.005, planes[Plane(1)].Origin.Y, 6);
            Assert.Equal(1, Math.Abs(planes[Plane(1)].Normal.Y), 6);
            Assert.Equal(6.0, planes[Plane(6)].Origin.X, 6);

            // A single diagonal line sets a (0, 0)–(12, 10) extent. The result has one line per
            // plane, in the same index order as the planes.
            var lines = KMeansClustering.ComputeLinesInElementsBoundaries(
                new List<DS.Geometry> { DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0, 0), DS.Point.ByCoordinates(12, 10)) }, planes);
            Assert.Equal(4, lines.Count);
            var line = lines[Plane(6)];
            Assert.Equal(6.0, line.StartPoint.X, 6);
            Assert.Equal(6.0, line.EndPoint.X, 6);
            // The line at x = 6 reaches past both y = 0 and y = 10, so it is longer than the box.
            Assert.True(Math.Min(line.StartPoint.Y, line.EndPoint.Y) < 0 && Math.Max(line.StartPoint.Y, line.EndPoint.Y) > 10);
        }

        /// <summary>
        /// The y of the plane that ComputeClustersLocations gives each of 6 m beams along x at the given y (m), added to the example's
        /// model and prepared by ComputeDataForClustering: their 300 mm width makes the clusters' distance 0.3 m and their tolerance 0.165 m.
        /// </summary>
        private static List<double> PlanesOfBeamsAt(params double[] ys)
        {
            var model = new Model();
            // Each beam is a 6 m beam along X at height 3 on the roof level, using the model's
            // beam type.
            var beams = ys.Select(y => model.Document.AddElement(new FamilyInstance(model.BeamType, Line.CreateBound(Model.At(0, y, 3), Model.At(6, y, 3)), model.Roof))).ToList();
            var located = Nodes.GetElementsGeometry(beams.Select(b => b.ToDSType(true)).ToList(), new List<Revit.Elements.Category> { Revit.Elements.Category.ByName("Structural Framing") });
            var elements = (List<Revit.Elements.Element>)located["structuralElements"];
            var data = AnalyticalInPlanAlignment.ComputeDataForClustering(elements, (List<DS.Geometry>)located["geometry"], Nodes.ComputeGeometricalData(elements));
            var result = KMeansClustering.ComputeClustersLocations((List<DataPoint>)data["DataPoints"], (List<DirDataPoint>)data["DirDataPoints"], 1, 1);
            var planes = ((IEnumerable<DS.Plane>)result["Reference Planes"]).ToList();
            var ids = ((IEnumerable<List<long>>)result["Ids"]).ToList();
            // The plane's Y is returned for each beam in input order, by looking up the beam's id
            // in the cluster id lists.
            return beams.Select(b => planes[ids.FindIndex(list => list.Contains(b.Id.Value))].Origin.Y).ToList();
        }

        [Fact]
        public void ClustersNearerThanTheClusterDistanceMergeWithoutLosingAny()
        {
            // The cluster at 1.965 m may merge with the one at 2.04 m and with the one at 2.26 m: it merges with the first, the other stays.
            Assert.Equal(new[] { 2.0025, 2.0025, 2.0025, 2.26 }, PlanesOfBeamsAt(1.96, 1.97, 2.04, 2.26).Select(y => Math.Round(y, 4)));

            // Merging 2.74 m and 2.785 m gives 2.7625 m, 0.2775 m from 3.04 m: those two merge too, every beam staying within 0.165 m.
            Assert.Equal(2.90125, Assert.Single(PlanesOfBeamsAt(2.74, 2.78, 2.79, 3.04).Distinct()), 6);
        }

        [Fact]
        public void APlaneAlongTheDiagonalOfASquareLayoutGivesItsLineThroughTheBoxCorners()
        {
            TestDocument.Create(UnitTypeId.Meters);
            var diagonal = DS.Plane.ByOriginNormal(DS.Point.ByCoordinates(0, 0), DS.Vector.ByCoordinates(1, -1, 0));

            var lines = KMeansClustering.ComputeLinesInElementsBoundaries(
                new List<DS.Geometry> { DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0, 0), DS.Point.ByCoordinates(10, 10)) }, new List<DS.Plane> { diagonal });

            var line = Assert.Single(lines);
            // √200 ≈ 14.142 is the diagonal of the 10 × 10 box, so each corner lies 1.414 beyond
            // the box on both x and y.
            double corner = -0.1 * Math.Sqrt(200);
            Assert.True(line.StartPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(corner, corner)), $"start {line.StartPoint}");
            Assert.True(line.EndPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(10 - corner, 10 - corner)), $"end {line.EndPoint}");
        }

        [Fact]
        public void EmptyInputGivesEmptyOutputs()
        {
            TestDocument.Create(UnitTypeId.Meters);

            // With no data points, a null direction list is accepted.
            var result = KMeansClustering.ComputeClustersLocations(new List<DataPoint>(), null, 1, 1);

            Assert.Empty((IEnumerable<DS.Plane>)result["Reference Planes"]);
            Assert.Empty((IEnumerable<List<long>>)result["Ids"]);
            Assert.Empty(KMeansClustering.ComputeLinesInElementsBoundaries(new List<DS.Geometry>(), new List<DS.Plane>()));
        }

        [Fact]
        public void LengthsConvertToTheProjectUnit()
        {
            TestDocument.Create(UnitTypeId.Millimeters);

            Assert.Equal(UnitTypeId.Millimeters.TypeId, UnitsUtilities.GetCurrentProjectLengthUnit());
            // Without a source unit, 1.5 becomes 1500 mm, so the default input unit is metres.
            // With feet given, 1 becomes 304.8.
            Assert.Equal(1500, UnitsUtilities.ConvertToCurrentProjectLengthUnit(1.5), 9);
            Assert.Equal(304.8, UnitsUtilities.ConvertToCurrentProjectLengthUnit(1, UnitTypeId.Feet.TypeId), 9);
        }
    }
}
