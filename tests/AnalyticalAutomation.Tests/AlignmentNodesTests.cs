/*
 * Exercises the pipeline nodes of AnalyticalAdjustment, aliased Nodes, together with the in-plan
 * clustering, on the example model. FilterForSelection prepares a selection. GetElementsGeometry
 * keeps the elements of chosen categories with their located geometry in two parallel lists, and
 * ComputeGeometricalData measures their types. The alignment, level, roof and trim nodes take
 * those lists and return dictionaries of the same shape. Located runs the first steps for a test,
 * and Of reads one element's geometry from any result by its position in structuralElements.
 * Several tests also check that a geometry list one item short, or missing data, makes a node hand
 * back its input.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnalyticalAutomation.AnalyticalAdjustment;
using AnalyticalAutomation.InPlanAlignment;
using AnalyticalAutomation.Utilities;
using Autodesk.Revit.DB;
using Example;
using Revit.Elements;
using Revit.GeometryConversion;
using Xunit;
using Category = Revit.Elements.Category;
using DS = Autodesk.DesignScript.Geometry;
using Element = Revit.Elements.Element;
using Nodes = AnalyticalAutomation.AnalyticalAdjustment.AnalyticalAdjustment;

namespace AnalyticalAutomation.Tests
{
    public class AlignmentNodesTests
    {
        /// <summary>
        /// Columns come first, then beams, the wall, the floor and any extras, wrapped as Dynamo
        /// elements. The first Concat names the Revit base type so the column and beam collections
        /// can join.
        /// </summary>
        private static List<Element> Physical(Model model, params Autodesk.Revit.DB.Element[] extra) =>
            model.Columns.Values.Concat<Autodesk.Revit.DB.Element>(model.Beams.Values)
                .Concat(new Autodesk.Revit.DB.Element[] { model.Wall, model.Floor }).Concat(extra).Select(e => e.ToDSType(true)).ToList();

        /// <summary>
        /// Looks each category up by its name through Category.ByName.
        /// </summary>
        private static List<Category> Categories(params string[] names) => names.Select(Category.ByName).ToList();

        /// <summary>The located elements and geometry (GetElementsGeometry with the four categories) and their geometrical data.</summary>
        private static (List<Element> elements, List<DS.Geometry> geometry, List<ElementGeometricalData> geomData) Located(Model model, params Autodesk.Revit.DB.Element[] extra)
        {
            // structuralElements and geometry are parallel lists, and the geometrical data is
            // computed from the kept elements only.
            var result = Nodes.GetElementsGeometry(Physical(model, extra), Categories("Structural Columns", "Structural Framing", "Walls", "Floors"));
            var elements = (List<Element>)result["structuralElements"];
            return (elements, (List<DS.Geometry>)result["geometry"], Nodes.ComputeGeometricalData(elements));
        }

        private static List<Element> Elements(Dictionary<string, object> result) => ((IEnumerable<Element>)result["structuralElements"]).ToList();

        /// <summary>The geometry a node gives for an element.</summary>
        private static DS.Geometry Of(Dictionary<string, object> result, Autodesk.Revit.DB.Element element)
        {
            var geometry = ((IEnumerable<DS.Geometry>)result["geometry"]).ToList();
            // The element's geometry sits at the same index as the element. FindIndex gives -1 for
            // an element the node did not return, and the list indexer then throws.
            return geometry[Elements(result).FindIndex(e => e.InternalElement.Id == element.Id)];
        }

        private static void AssertLine(DS.Geometry geometry, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var line = Assert.IsAssignableFrom<DS.Curve>(geometry);
            // The tolerance of 1e-3 is 1 mm in the model's metres, and the message shows the
            // actual point on failure.
            Assert.True(line.StartPoint.DistanceTo(DS.Point.ByCoordinates(x0, y0, z0)) < 1e-3, $"start {line.StartPoint}");
            Assert.True(line.EndPoint.DistanceTo(DS.Point.ByCoordinates(x1, y1, z1)) < 1e-3, $"end {line.EndPoint}");
        }

        private static void AssertHeights(DS.Geometry geometry, double bottom, double top)
        {
            // Heights are read from the geometry's bounding box and compared to 6 decimal places,
            // which suits surfaces and solids as well as curves.
            Assert.Equal(bottom, geometry.BoundingBox.MinPoint.Z, 6);
            Assert.Equal(top, geometry.BoundingBox.MaxPoint.Z, 6);
        }

        [Fact]
        public void FilterForSelectionKeepsNewElementsSkipsAnalyticalOnesAndNodesAndRecreatesAll()
        {
            var model = new Model();
            // The log path goes to every FilterForSelection call, and the node records it as
            // RevitShared.LogFilePath.
            string log = Path.Combine(Path.GetTempPath(), "aa-filter-test.log");
            var physical = Physical(model);
            // An extra analytical member far from the model, at (20, 20, 0). The document's first
            // reference point is then wrapped to mix into the selection.
            AnalyticalElements.AnalyticalMember.ByCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(20, 20, 0), DS.Point.ByCoordinates(21, 20, 0)));
            var node = new FilteredElementCollector(model.Document).OfClass(typeof(ReferencePoint)).FirstElement().ToDSType(true);
            Assert.Null(Nodes.FilterForSelection(null, 1, log));

            // Null items and the reference point are dropped, and the physical elements come back
            // in their order.
            var kept = Nodes.FilterForSelection(physical.Concat(new[] { null, node }).ToList(), 1, log);
            Assert.Equal(physical, kept);
            Assert.Equal(log, RevitShared.LogFilePath);

            var beams = physical.Where(e => e.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming).ToList();
            // Analytical elements for the beams, made from their location curves, give those beams
            // associations.
            var analytical = AnalyticalElements.AnalyticalElement.CreateAnalyticalElements(beams, beams.Select(b => (DS.Geometry)((LocationCurve)b.InternalElement.Location).Curve.ToProtoType()).ToList());
            var selection = physical.Concat(analytical).Append(node).ToList();

            // With 1, beams that already have analytical elements are left out along with the
            // analytical elements and the reference point, and the analytical elements stay valid.
            Assert.Equal(physical.Except(beams), Nodes.FilterForSelection(selection, 1, log));
            Assert.All(analytical, a => Assert.True(a.InternalElement.IsValidObject));

            // With 0, all physical elements are kept, the existing analytical elements are deleted
            // and the beams lose their associations.
            Assert.Equal(physical, Nodes.FilterForSelection(selection, 0, log));
            Assert.All(analytical, a => Assert.False(a.InternalElement.IsValidObject));
            Assert.All(beams, b => Assert.False(AnalyticalElements.AnalyticalElement.HasAssociation(b)));
        }

        [Fact]
        public void GetElementsGeometryLocatesOnlyTheElementsOfTheCategories()
        {
            var model = new Model();
            // Only columns and the wall are asked for, so beams and the floor are left out; the
            // kept elements keep the input order.
            var result = Nodes.GetElementsGeometry(Physical(model), Categories("Structural Columns", "Walls"));

            Assert.Equal(model.Columns.Values.Select(c => c.Id).Append(model.Wall.Id), Elements(result).Select(e => e.InternalElement.Id));
            // Geometry is the actual location: column B1 keeps its 20 mm offset, as no alignment
            // runs here.
            AssertLine(Of(result, model.Columns["B1"]), 6.02, 0.02, 0, 6.02, 0.02, 3);
            // The wall locates as a vertical surface at y = 5, between x = 0.2 and 5.8 and from z
            // = 0 to 3.
            var wall = Assert.IsAssignableFrom<DS.Surface>(Of(result, model.Wall));
            Assert.True(wall.BoundingBox.MinPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(0.2, 5, 0)));
            Assert.True(wall.BoundingBox.MaxPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(5.8, 5, 3)));

            // Null categories give two empty lists rather than null.
            var none = Nodes.GetElementsGeometry(Physical(model), null);
            Assert.Empty((List<Element>)none["structuralElements"]);
            Assert.Empty((List<DS.Geometry>)none["geometry"]);
        }

        [Fact]
        public void ComputeGeometricalDataGivesTheThicknessAndWidthOncePerType()
        {
            var model = new Model();
            var physical = Physical(model);
            // The appended null item is skipped.
            var geomData = Nodes.ComputeGeometricalData(physical.Append(null).ToList());

            // Four entries for all these elements, keyed by Id: the data is held per type, not per
            // element.
            Assert.Equal(4, geomData.Count);
            var byKey = geomData.ToDictionary(d => d.Id);
            // Values are in Revit feet, and Model.Ft converts the metre sizes: beam A has 0.5 m as
            // thickness and 0.3 m as width, the wall 0.2 m and the floor 0.25 m.
            Assert.Equal(Model.Ft(0.5), ElementGeometricalData.GetThickness(model.Beams["A"], byKey), 9);
            Assert.Equal(Model.Ft(0.3), ElementGeometricalData.GetWidth(model.Beams["A"], byKey), 9);
            Assert.Equal(Model.Ft(0.2), ElementGeometricalData.GetThickness(model.Wall, byKey), 9);
            Assert.Equal(Model.Ft(0.25), ElementGeometricalData.GetThickness(model.Floor, byKey), 9);
            // Null input gives an empty list.
            Assert.Empty(Nodes.ComputeGeometricalData(null));
        }

        [Fact]
        public void ComputeGeometricalDataMeasuresAnIsolatedFootingAndAnInPlaceWallFromTheirTypes()
        {
            var model = new Model();
            // A foundation type with both sizes 1.5 m, placed at a point on the ground level.
            var type = model.Document.AddElement(new FamilySymbol(BuiltInCategory.OST_StructuralFoundation, Model.Ft(1.5), Model.Ft(1.5)) { Name = "F1500" });
            var footing = model.Document.AddElement(new FamilyInstance(type, Model.At(0, 0, 0), model.Ground));
            // An in-place family of the wall category with sizes 0.2 m and 3 m, placed along a 6 m
            // line at z = 1.5 m.
            var wallType = model.Document.AddElement(new FamilySymbol(BuiltInCategory.OST_Walls, Model.Ft(0.2), Model.Ft(3)) { Family = new Family { IsInPlace = true } });
            var inPlace = model.Document.AddElement(new FamilyInstance(wallType, Line.CreateBound(Model.At(0, 2, 1.5), Model.At(6, 2, 1.5)), model.Ground));

            var geomData = Nodes.ComputeGeometricalData(new List<Element> { footing.ToDSType(true), inPlace.ToDSType(true) }).ToDictionary(d => d.Id);

            Assert.Equal(Model.Ft(1.5), ElementGeometricalData.GetThickness(footing, geomData), 9);
            // The in-place wall's thickness comes out as its type's second size, 3 m, not 0.2 m.
            Assert.Equal(Model.Ft(3), ElementGeometricalData.GetThickness(inPlace, geomData), 9);
        }

        [Fact]
        public void AlignInPlanBringsTheColumnOffItsGridsAndAShortPurlinOntoTheClusterPlanes()
        {
            var model = new Model();
            // The roof's rafters, purlins and ridge join the located elements as extras.
            var roof = Program.AddRoof(model);
            var (elements, geometry, geomData) = Located(model, roof.Elements.ToArray());

            var data = AnalyticalInPlanAlignment.ComputeDataForClustering(elements, geometry, geomData);
            var dataPoints = (List<DataPoint>)data["DataPoints"];
            // Purlin S gives a data point and grid B weighs 10000, while column B1, 20 mm off its
            // grids, gives none.
            Assert.Contains(dataPoints, d => d.Id == roof.Purlins["S"].Id.Value);
            Assert.Equal(10000, dataPoints.Single(d => d.Id == model.Grids["B"].Id.Value).Weight);
            Assert.DoesNotContain(dataPoints, d => d.Id == model.Columns["B1"].Id.Value);
            // The data points and direction points, with parameters 1 and 1, become the reference
            // planes AlignInPlan snaps to.
            var clusters = KMeansClustering.ComputeClustersLocations(dataPoints, (List<DirDataPoint>)data["DirDataPoints"], 1, 1);
            var planes = ((IEnumerable<DS.Plane>)clusters["Reference Planes"]).ToList();

            var aligned = Nodes.AlignInPlan(elements, geometry, planes, geomData);
            // B1 moves onto the grid crossing (6, 0), and purlin S onto y = 1.25 at z = 3.75; A1,
            // already on its grids, stays.
            AssertLine(Of(aligned, model.Columns["B1"]), 6, 0, 0, 6, 0, 3);
            AssertLine(Of(aligned, roof.Purlins["S"]), 1, 1.25, 3.75, 5, 1.25, 3.75);
            AssertLine(Of(aligned, model.Columns["A1"]), 0, 0, 0, 0, 0, 3);
            // B1's id is recorded in alignedElements.
            Assert.Contains(model.Columns["B1"].Id.Value, (HashSet<long>)aligned["alignedElements"]);

            // Geometry one item short no longer lines up with the elements, so the node returns
            // the same elements list and no aligned ids.
            var mismatched = Nodes.AlignInPlan(elements, geometry.Skip(1).ToList(), planes, geomData);
            Assert.Same(elements, mismatched["structuralElements"]);
            Assert.Empty((HashSet<long>)mismatched["alignedElements"]);
        }

        [Fact]
        public void ComputeDataForClusteringPassesOverAWallWithoutALocationCurve()
        {
            var model = new Model();
            // A wall imported as a direct shape, standing on the model's wall.
            var imported = DirectShape.CreateElement(model.Document, new ElementId(BuiltInCategory.OST_Walls));
            imported.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(Model.Polygon(
                Model.At(0.2, 4.9, 3), Model.At(5.8, 4.9, 3), Model.At(5.8, 5.1, 3), Model.At(0.2, 5.1, 3))) }, XYZ.BasisZ, Model.Ft(1), null) });
            var elements = new List<Element> { model.Wall.ToDSType(true), imported.ToDSType(true) };
            // The model wall's actual location, and a hand-made surface at y = 5 from z = 3 to 4
            // for the direct shape.
            var geometry = new List<DS.Geometry> { AnalyticalAutomation.RevitElements.Element.GetActualLocation(elements[0], out _, out _),
                DS.Surface.ByPerimeterPoints(new[] { DS.Point.ByCoordinates(0.2, 5, 3), DS.Point.ByCoordinates(5.8, 5, 3), DS.Point.ByCoordinates(5.8, 5, 4), DS.Point.ByCoordinates(0.2, 5, 4) }) };

            var data = AnalyticalInPlanAlignment.ComputeDataForClustering(elements, geometry, Nodes.ComputeGeometricalData(elements));

            var dataPoints = (List<DataPoint>)data["DataPoints"];
            Assert.Contains(dataPoints, d => d.Id == model.Wall.Id.Value);
            // The direct shape is passed over without error and gives no data point, while the
            // located wall does.
            Assert.DoesNotContain(dataPoints, d => d.Id == imported.Id.Value);
        }

        [Fact]
        public void ComputeAlignedGeometryPutsAColumnOnTheAxisOfTheColumnBelowUnlessAlreadyAligned()
        {
            var model = new Model();
            // A second level at 6 m, and a column from the roof level up to it, 50 mm and 30 mm
            // off column A1's axis.
            var upperLevel = model.Document.AddElement(new Autodesk.Revit.DB.Level { Name = "Level 2", Elevation = Model.Ft(6) });
            var upper = model.Document.AddElement(new FamilyInstance(model.ColumnType, Model.At(0.05, 0.03, 0), model.Roof, upperLevel));
            var (elements, geometry, _) = Located(model, upper);

            // An empty aligned set lets the node move the upper column onto the axis of A1 below
            // it; A1 stays.
            var result = Nodes.ComputeAlignedGeometry(elements, geometry, new HashSet<long>());
            AssertLine(Of(result, upper), 0, 0, 3, 0, 0, 6);
            AssertLine(Of(result, model.Columns["A1"]), 0, 0, 0, 0, 0, 3);

            // Listing the upper column's id as already aligned makes the node leave it where it
            // was.
            var skipped = Nodes.ComputeAlignedGeometry(elements, geometry, new HashSet<long> { upper.Id.Value });
            AssertLine(Of(skipped, upper), 0.05, 0.03, 3, 0.05, 0.03, 6);
        }

        [Fact]
        public void AdjustElementsToNearestLevelBringsEndsWithinTheToleranceOntoTheLevels()
        {
            var model = new Model();
            var roof = Program.AddRoof(model);
            var (post, wall) = Program.AddPostAndWallOffTheLevels(model);
            // The roof, the post and the wall join the located elements.
            var (elements, geometry, geomData) = Located(model, roof.Elements.Append(post).Append(wall).ToArray());

            // With 1 in the first three arguments and 0.1 m tolerances, the post's and wall's
            // ends, 30 and 40 mm off the levels, snap to 0 and 3. Rafter S3 keeps its top at 4.48
            // m, and B1 keeps its plan offset.
            var result = Nodes.AdjustElementsToNearestLevel(1, 1, 1, elements, geometry, 0.1, 0.1, 0.1, geomData);
            AssertLine(Of(result, post), 0, 2.5, 0, 0, 2.5, 3);
            AssertHeights(Of(result, wall), 0, 3);
            AssertLine(Of(result, roof.Rafters["S3"]), 3, 0, 3, 3, 2.46, 4.48);
            AssertLine(Of(result, model.Columns["B1"]), 6.02, 0.02, 0, 6.02, 0.02, 3);

            // With 0.001 m tolerances no end is within reach, and the post and wall keep their
            // heights.
            var tight = Nodes.AdjustElementsToNearestLevel(1, 1, 1, elements, geometry, 0.001, 0.001, 0.001, geomData);
            AssertLine(Of(tight, post), 0, 2.5, 0.03, 0, 2.5, 2.96);
            AssertHeights(Of(tight, wall), 0.04, 2.96);

            // With a roof attached at the wall's top, the top stays at 2.96 m while the bottom
            // still snaps to 0.
            wall.AddAttachment(model.Document.AddElement(new FootPrintRoof()).Id, AttachmentLocation.Top);
            AssertHeights(Of(Nodes.AdjustElementsToNearestLevel(1, 1, 1, elements, geometry, 0.1, 0.1, 0.1, geomData), wall), 0, 2.96);

            // A 0 in the first argument leaves the post where it was, at 0.03 and 2.96 m.
            var columnsAndWallsOff = Nodes.AdjustElementsToNearestLevel(0, 1, 1, elements, geometry, 0.1, 0.1, 0.1, geomData);
            AssertLine(Of(columnsAndWallsOff, post), 0, 2.5, 0.03, 0, 2.5, 2.96);

            // Geometry one item short, or null geometrical data, makes the node return its input
            // elements list as it is.
            var mismatched = Nodes.AdjustElementsToNearestLevel(1, 1, 1, elements, geometry.Skip(1).ToList(), 0.1, 0.1, 0.1, geomData);
            Assert.Same(elements, mismatched["structuralElements"]);
            Assert.Same(elements, Nodes.AdjustElementsToNearestLevel(1, 1, 1, elements, geometry, 0.1, 0.1, 0.1, null)["structuralElements"]);
        }

        [Fact]
        public void DetectInclinedRoofsFindsRaftersAndPurlinsAndAlignBeamsGeometryJoinsTheRaftersAtTheRidge()
        {
            var model = new Model();
            var roof = Program.AddRoof(model);
            var (elements, geometry, geomData) = Located(model, roof.Elements.ToArray());

            // The detected rafters must be exactly the roof's rafters, compared in id order.
            var detected = Nodes.DetectInclinedRoofs(elements, geometry, geomData);
            Assert.Equal(roof.Rafters.Values.Select(r => r.Id.Value).OrderBy(i => i), ((HashSet<long>)detected["Rafters"]).OrderBy(i => i));
            var purlins = (HashSet<long>)detected["Purlins"];
            // The ridge, purlin S and beam 1 count as purlins; beam A does not.
            Assert.Contains(roof.Ridge.Id.Value, purlins);
            Assert.Contains(roof.Purlins["S"].Id.Value, purlins);
            Assert.Contains(model.Beams["1"].Id.Value, purlins);
            Assert.DoesNotContain(model.Beams["A"].Id.Value, purlins);
            var planes = (List<DS.Plane>)detected["RoofPlanes"];
            Assert.Equal(2, planes.Count);
            // There are two roof planes, each rising 1.5 m over 2.5 m, so the normal's z part is
            // 2.5 / √(6.25 + 2.25) = 2.5 / 2.915 ≈ 0.857.
            Assert.All(planes, p => Assert.Equal(2.5 / System.Math.Sqrt(2.5 * 2.5 + 1.5 * 1.5), System.Math.Abs(p.Normal.Normalized().Z), 6));

            // Feeds every detection output back in with the given geometry, so the same call can
            // also run with a list one item short.
            Dictionary<string, object> Align(List<DS.Geometry> g) => Nodes.AlignBeamsGeometry(elements, g,
                (HashSet<long>)detected["Rafters"], (HashSet<long>)detected["HorizontalBracings"], purlins,
                (List<long>)detected["BeamsToBeConnected"], (List<int>)detected["BeamsToBeConnectedEnd"], (List<long>)detected["BeamsSupport"],
                (List<long>)detected["BeamsFromRoof"], (List<List<int>>)detected["BeamsPlanesIds"], (List<int>)detected["RoofPlanesIds"], planes, geomData);
            var aligned = Align(geometry);
            // After alignment, rafters S3 and N3 share their top point, which lies within 10 mm of
            // the ridge and at 4.5 m.
            var top = ((DS.Curve)Of(aligned, roof.Rafters["S3"])).EndPoint;
            Assert.True(top.IsAlmostEqualTo(((DS.Curve)Of(aligned, roof.Rafters["N3"])).EndPoint));
            Assert.True(top.DistanceTo(Of(aligned, roof.Ridge)) < 0.01);
            Assert.Equal(4.5, top.Z, 2);
            // Beam B starts on B1's top and ends at (6, 5, 3).
            AssertLine(Of(aligned, model.Beams["B"]), 6.02, 0.02, 3, 6, 5, 3);

            var mismatched = Align(geometry.Skip(1).ToList());
            Assert.Same(elements, mismatched["structuralElements"]);
            // Null geometry gives no rafters.
            Assert.Empty((HashSet<long>)Nodes.DetectInclinedRoofs(elements, null, geomData)["Rafters"]);
        }

        [Fact]
        public void TrimExtendGeometryBringsTheShortBeamToItsPartnerButNotABeamFarFromIt()
        {
            var model = new Model();
            // A beam at y = 2.5 ending at x = 5, about 1 m short of beam B.
            var farBeam = model.Document.AddElement(new FamilyInstance(model.BeamType, Line.CreateBound(Model.At(0, 2.5, 3), Model.At(5, 2.5, 3)), model.Roof));
            var (elements, geometry, geomData) = Located(model, farBeam);

            // Beam B reaches B1's top and (6, 5, 3), while the far beam and column A1 keep their
            // located lines.
            var result = Nodes.TrimExtendGeometry(elements, geometry, geomData);
            AssertLine(Of(result, model.Beams["B"]), 6.02, 0.02, 3, 6, 5, 3);
            AssertLine(Of(result, farBeam), 0, 2.5, 3, 5, 2.5, 3);
            AssertLine(Of(result, model.Columns["A1"]), 0, 0, 0, 0, 0, 3);

            // Without geometrical data the node returns the very geometry list it was given.
            var noData = Nodes.TrimExtendGeometry(elements, geometry, null);
            Assert.Same(geometry, noData["geometry"]);
        }
    }
}
