/*
 * Tests the connectivity and alignment evaluation nodes on the example model. The constructor
 * creates analytical elements for the model's columns, beams, wall and floor and passes them
 * through Program.EvaluationModel, whose result is kept in analytical. Most tests query the
 * ReferencePoint nodes that are left in the document, call one evaluation method and compare the
 * result with the physical elements' ids, sorted. Report writers are run through Written, which
 * gives each writer a unique temporary file and returns its text. xUnit creates a new instance for
 * every test, so every test starts from a fresh Model and deletions or hidden elements do not
 * carry over to other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnalyticalAutomation.EvaluateConnectivity;
using Connectivity = AnalyticalAutomation.EvaluateConnectivity.EvaluateConnectivity;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Example;
using Revit.Elements;
using Xunit;
using AnalyticalElement = AnalyticalAutomation.AnalyticalElements.AnalyticalElement;
using DBElement = Autodesk.Revit.DB.Element;
using RevitElement = AnalyticalAutomation.RevitElements.Element;

namespace AnalyticalAutomation.Tests
{
    /// <summary>The evaluation nodes on the shared model with the example's additions: a boundary condition at A1's base, a column on
    /// top of A1 whose analytical member is shifted and stops off level 2, level 0 hidden.</summary>
    public class EvaluationTests
    {
        private readonly Model model = new Model();
        private readonly List<Revit.Elements.Element> analytical;
        private readonly DBElement upper;

        public EvaluationTests()
        {
            // Physical elements are collected in the order columns, beams, wall, floor, so the
            // geometry list built next lines up with this list index for index.
            var physical = model.Columns.Values.Concat<DBElement>(model.Beams.Values).Concat(new DBElement[] { model.Wall, model.Floor })
                .Select(e => e.ToDSType(true)).ToList();
            // Both out values of GetActualLocation are discarded; only the returned location
            // geometry is passed to CreateAnalyticalElements.
            var geometry = physical.Select(e => RevitElement.GetActualLocation(e, out _, out _)).ToList();
            analytical = Program.EvaluationModel(model, AnalyticalElement.CreateAnalyticalElements(physical, geometry)).Cast<Revit.Elements.Element>().ToList();
            // The last element from EvaluationModel is taken as the added column's analytical
            // member. Its associated physical element is the column standing on A1, which the
            // expected messages below refer to as upper.
            upper = Doc.GetElement(Manager.GetAssociatedElementId(analytical.Last().InternalElement.Id));
        }

        private Document Doc => model.Document;
        private AnalyticalToPhysicalAssociationManager Manager => AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(Doc);
        private DBElement Column(string name) => model.Columns[name];
        private DBElement Beam(string name) => model.Beams[name];

        /// <summary>
        /// Sorting by ElementId value makes the expected lists independent of argument order, so
        /// the evaluation results must come back in the same ascending order.
        /// </summary>
        private static List<ElementId> Ids(params DBElement[] elements) => elements.Select(e => e.Id).OrderBy(i => i.Value).ToList();
        /// <summary>
        /// Comma-joined ids match the format of one group line in the connectivity report.
        /// </summary>
        private static string Text(params DBElement[] elements) => string.Join(",", Ids(elements));

        /// <summary>
        /// With unconnectedOnly set, this keeps only the reference points whose
        /// EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL parameter reads 0.
        /// </summary>
        private List<Revit.Elements.Element> Nodes(bool unconnectedOnly = false) => new FilteredElementCollector(Doc).OfClass(typeof(ReferencePoint))
            .Where(n => !unconnectedOnly || n.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() == 0)
            .Select(n => n.ToDSType(true)).ToList();

        /// <summary>
        /// Selects the analytical elements that wrap a Revit AnalyticalPanel, which are the opening
        /// and floor-corner counts' input.
        /// </summary>
        private List<Revit.Elements.Element> Panels => analytical.Where(e => e.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalPanel).ToList();

        /// <summary>
        /// Each id is cast to ReferencePoint, so an id of any other element type throws an
        /// InvalidCastException.
        /// </summary>
        private static List<XYZ> Positions(Document doc, IEnumerable<ElementId> ids) => ids.Select(id => ((ReferencePoint)doc.GetElement(id)).Position).ToList();

        /// <summary>
        /// Returns null when the writer creates no file, so a test can assert that nothing was
        /// written. The file is deleted after it is read, so temporary files do not pile up.
        /// </summary>
        private static string Written(Action<string> write)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            write(path);
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }

        [Fact]
        public void ColumnsAndWallsWithoutBoundaryConditionOrSupportBelowNeedOne()
        {
            // The result is a dictionary keyed by "TotalNodes" and "UnconnectedNodes", each
            // holding physical element ids.
            var result = Connectivity.FindElementsThatNeedBC(Nodes());

            // A1 has a boundary condition, the upper column stands on A1.
            var expected = Ids(Column("B1"), Column("A2"), Column("B2"), model.Wall);
            Assert.Equal(expected, result["TotalNodes"]);
            Assert.Equal(expected, result["UnconnectedNodes"]);

            // Deleting every boundary condition adds A1 to the list, which shows that A1 was left
            // out only because of its boundary condition.
            Doc.Delete(new FilteredElementCollector(Doc).OfClass(typeof(BoundaryConditions)).ToElementIds());
            Assert.Equal(Ids(Column("A1"), Column("B1"), Column("A2"), Column("B2"), model.Wall), Connectivity.FindElementsThatNeedBC(Nodes())["TotalNodes"]);
        }

        [Fact]
        public void ColumnHiddenInTheActiveViewIsLeftOutOfTheBoundaryConditionSearch()
        {
            // Hiding B1 in the active view removes it from the result, even though its base has no
            // support.
            Doc.ActiveView.HideElements(new List<ElementId> { Column("B1").Id });

            Assert.Equal(Ids(Column("A2"), Column("B2"), model.Wall), Connectivity.FindElementsThatNeedBC(Nodes())["TotalNodes"]);
        }

        [Fact]
        public void NodesCloserThanTheToleranceAreGrouped()
        {
            // The floor's corner is 28 mm from B1's top, the short beam's end 50 mm from B2's top.
            var groups = Connectivity.FindCloseNodes(Nodes(), Model.Ft(0.06));
            // At 0.06 m both gaps (28 mm and 50 mm) are within tolerance, so two groups form. At
            // 0.04 m only the 28 mm gap qualifies, which leaves the B1 group alone.
            Assert.Equal(new[] { Ids(Column("B1"), Beam("1"), Beam("B"), model.Floor), Ids(Column("B2"), Beam("2"), Beam("B"), model.Floor) }, groups);

            Assert.Equal(new[] { Ids(Column("B1"), Beam("1"), Beam("B"), model.Floor) }, Connectivity.FindCloseNodes(Nodes(), Model.Ft(0.04)));
        }

        [Fact]
        public void BeamEndOnTheFloorIsGroupedWithTheElementsAroundIt()
        {
            var groups = Connectivity.BeamNodeOnFloorWithoutSupport(Nodes());

            // This group contains the wall, not the floor, unlike the close-node group around B2.
            Assert.Equal(new[] { Ids(Column("B2"), Beam("2"), Beam("B"), model.Wall) }, groups);
        }

        [Fact]
        public void TouchingElementsWithUnconnectedAnalyticalElementsAreGrouped()
        {
            // Only the unconnected reference points are passed in, so groups are formed from those
            // nodes alone.
            var groups = Connectivity.FindCloseAnalyticalElements(Nodes(true));

            Assert.Contains(Ids(Column("B1"), model.Floor), groups);
            Assert.Contains(Ids(Column("A2"), model.Wall), groups);
            Assert.Contains(Ids(Beam("1"), Beam("A"), upper), groups);
            // A1 appears in no group.
            Assert.DoesNotContain(groups, g => g.Contains(Column("A1").Id));
        }

        [Fact]
        public void OpeningNodesAndUnconnectedFloorCornersAreFound()
        {
            var openingNodes = Connectivity.CountOpeningNodes(Panels);
            var corners = Connectivity.CountUnconnectedFloorCorners(Panels);

            // The expected corners are those of a 1 m square opening in the floor at z = 3. Both
            // sides are sorted by X then Y and compared with a 1e-6 tolerance, because positions
            // are doubles.
            Assert.Equal(new[] { Model.At(2, 2, 3), Model.At(3, 2, 3), Model.At(3, 3, 3), Model.At(2, 3, 3) }.OrderBy(p => p.X).ThenBy(p => p.Y),
                Positions(Doc, openingNodes).OrderBy(p => p.X).ThenBy(p => p.Y), new XyzComparer());
            // Exactly one unconnected floor corner is expected, at (6, 0, 3).
            Assert.True(Positions(Doc, corners).Single().IsAlmostEqualTo(Model.At(6, 0, 3)));
        }

        [Fact]
        public void ConnectivityReportListsEachFinding()
        {
            var nodes = Nodes();
            var needBC = Connectivity.FindElementsThatNeedBC(nodes);
            var close = Connectivity.FindCloseNodes(nodes, Model.Ft(0.06));
            var beamOnFloor = Connectivity.BeamNodeOnFloorWithoutSupport(nodes);
            var closeElements = new List<List<ElementId>> { Ids(Column("B1"), model.Floor) };

            // The node count is passed as 8 explicitly, together with the four finding lists, the
            // tolerance and the output path.
            string text = Written(path => Connectivity.WriteConnectivityReport(8, needBC, close, closeElements, beamOnFloor, Model.Ft(0.06), path));

            // Entries are joined with Environment.NewLine, but some entries end in "\n" and the BC
            // ids are joined with "\n". The expected text therefore mixes line endings, and each
            // group section is followed by a blank line.
            Assert.Equal(string.Join(Environment.NewLine,
                "Nodes that are not connected: 8\n",
                "Nodes that need boundary conditions. Physical counterparts:",
                string.Join("\n", Ids(Column("B1"), Column("A2"), Column("B2"), model.Wall)) + "\n",
                "Nodes that are close to each other within a tolerance of 0.060 m. Physical counterpart groups:",
                Text(Column("B1"), Beam("1"), Beam("B"), model.Floor), Text(Column("B2"), Beam("2"), Beam("B"), model.Floor), "",
                "Unconnected analytical elements for which the physical counterparts are connected. Physical counterpart groups:",
                Text(Column("B1"), model.Floor), "",
                "Beam nodes that are hosted on floors in the proximity of a column, wall or beam, but not connected to it. Physical counterpart groups:",
                Text(Column("B2"), Beam("2"), Beam("B"), model.Wall), "", ""), text);
        }

        [Fact]
        public void ModelConnectivityReportCountsTheConnectedNodes()
        {
            var nodes = Nodes();
            var unconnected = Nodes(true);
            var needBC = Connectivity.FindElementsThatNeedBC(nodes);
            var close = Connectivity.FindCloseNodes(nodes, Model.Ft(0.06));
            var closeElements = new List<List<ElementId>> { Ids(Column("B1"), model.Floor) };
            var openings = Connectivity.CountOpeningNodes(Panels);
            var corners = Connectivity.CountUnconnectedFloorCorners(Panels);
            Dictionary<string, object> data = null;

            string text = Written(path => data = Connectivity.AnalyticalModelConnectivityRaport(
                nodes, unconnected, closeElements, needBC, close, openings, corners, Model.Ft(0.06), true, path));

            // 20 nodes, 8 unconnected (4 column bases, 2 wall bases, the floor corner, the upper column's top), 4 opening nodes;
            // the bases of B1, A2, B2 and the wall need a boundary condition: 20 - 8 - 4 + 5 connected of 13 + (8 - 1 - 5).
            Assert.Equal(20, nodes.Count);
            Assert.Equal(8, unconnected.Count);
            // Connected and total counts come back as strings, not numbers.
            Assert.Equal("13", data["ConnectedNodesCount"]);
            Assert.Equal("15", data["TotalNodesCount"]);
            // Floor corner ids are reported as one comma-joined string.
            Assert.Equal(string.Join(",", corners), data["UnconnectedFloorNodes"]);
            // The close-element group is reported as the associated analytical ids of B1 and the
            // floor, comma-joined, inside a list.
            Assert.Equal(new List<string> { string.Join(",", Ids(Column("B1"), model.Floor).Select(Manager.GetAssociatedElementId)) }, data["UnconnectedAElems"]);
            // 13 / 15 = 0.8667, shown with two decimals as 86.67%.
            Assert.Contains("\t* 86.67% of the models' elements are connected", text);
            Assert.Contains("\t* (13 of 15 identified connections)", text);
            // 15 identified connections less 13 connected gives 2 unconnected.
            Assert.Contains("\t* Unconnected Analytical Nodes - 2", text);
            Assert.Contains("\t* Identified Columns/Walls that may need Boundary Conditios - 4 nodes of Columns/Walls.", text);
            Assert.Contains("within a tolerance of 0.060 m, but not at the same point - 2 situations.", text);
            // Carriage returns are stripped, so the check holds whatever Environment.NewLine is.
            Assert.Contains("\t* 1 Unconnected Floor corners nodes.\n\t* 4 Opening nodes.", text.Replace("\r", string.Empty));
        }

        [Fact]
        public void ModelConnectivityReportWithoutUnconnectedNodesCountsEveryNodeConnected()
        {
            Dictionary<string, object> data = null;
            // Null unconnected, close-element, BC and close-node inputs, an empty corner list and
            // a false flag still produce a report.
            string text = Written(path => data = Connectivity.AnalyticalModelConnectivityRaport(
                Nodes(), null, null, null, null, Connectivity.CountOpeningNodes(Panels), new List<ElementId>(), Model.Ft(0.06), false, path));

            // 20 nodes less the 4 opening nodes.
            Assert.Equal("16", data["ConnectedNodesCount"]);
            // With nothing counted as unconnected, the share is 100%.
            Assert.Contains("\t* 100.00% of the models' elements are connected", text);
        }

        [Fact]
        public void AnalyticalElementsAreComparedWithTheirPhysicalElements()
        {
            string text = Written(path => Connectivity.EvaluateAnalyticalElement(analytical, path));
            var lines = text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            // The upper column's shifted member is reported first as lying outside its physical
            // element.
            Assert.Equal($"The analytical member is completely outside of the physical element boundaries with id: {upper.Id}", lines[0]);
            Assert.Contains($"The length of the analytical member associated with the physical counterpart with id :{Beam("B").Id} is 4.930", lines);
            Assert.Contains($"The length of the analytical member associated with the physical counterpart with id :{upper.Id} is 2.800", lines);
            Assert.Contains($"The area of the analytical panel associated with the physical counterpart with id :{model.Wall.Id} is 16.800", lines);
            Assert.Contains($"The area of the analytical panel associated with the physical counterpart with id :{model.Floor.Id} is 30.000", lines);
            // One line per analytical element, plus the outside-boundaries line.
            Assert.Equal(1 + analytical.Count, lines.Length);
        }

        [Fact]
        public void MemberOutsideItsBeamIsLoggedAndTheSolidsDrawn()
        {
            var member = (Autodesk.Revit.DB.Structure.AnalyticalMember)Doc.GetElement(Manager.GetAssociatedElementId(Beam("2").Id));
            // Beam 2's member is moved to y = 4, away from the beam, before only that member is
            // evaluated with drawing enabled.
            member.SetCurve(Line.CreateBound(Model.At(0, 4, 3), Model.At(6, 4, 3)));
            var beam = analytical.Where(e => e.InternalElement == member).ToList();

            string text = Written(path => Connectivity.EvaluateAnalyticalElement(beam, path, true));

            Assert.StartsWith($"The analytical member is completely outside of the physical element boundaries with id: {Beam("2").Id}", text);
            var shape = new FilteredElementCollector(Doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Single();
            var box = shape.get_BoundingBox(null);
            // The drawn DirectShape spans x 0 to 6, y 4.85 to 5.15 and z 2.75 to 3.25, which is
            // the beam's physical extent around y = 5, not the moved member at y = 4.
            Assert.True(box.Min.IsAlmostEqualTo(Model.At(0, 4.85, 2.75), 1e-6) && box.Max.IsAlmostEqualTo(Model.At(6, 5.15, 3.25), 1e-6));
            // The shape is overridden in the active view with a surface foreground colour whose
            // red channel is 255.
            Assert.Equal(255, Doc.ActiveView.GetElementOverrides(shape.Id).SurfaceForegroundPatternColor.Red);
        }

        [Fact]
        public void ColumnOnAColumnWithAShiftedAnalyticalMemberIsNotVerticallyAligned()
        {
            List<Revit.Elements.Element> result = null;
            string text = Written(path => result = EvaluateAlignment.EvaluateVerticalAlignment(analytical, path));

            // Only A1's analytical member is returned, because the upper column's shifted member
            // no longer lines up with it.
            Assert.Equal(Manager.GetAssociatedElementId(Column("A1").Id), Assert.Single(result).InternalElement.Id);
            Assert.Equal($"Analytical counterparts of these physical elements are not vertically aligned: {Column("A1").Id} - {upper.Id}{Environment.NewLine}", text);
        }

        [Fact]
        public void NodesOffTheirLevelAndOnHiddenLevelsAreReported()
        {
            string text = Written(path => EvaluateAlignment.EvaluateLevelAlignment(analytical, path));

            // The column members' ids are comma-joined in the model's column order, as the report
            // lists them.
            var columns = string.Join(",", new[] { "A1", "B1", "A2", "B2" }.Select(c => Manager.GetAssociatedElementId(Column(c).Id)));
            // One element, the upper member, sits off Level 1. Five elements sit on hidden Level
            // 0: the four column members and the wall panel.
            Assert.Equal(string.Join(Environment.NewLine, "Identified situations:", "\t* Elements not aligned to levels - 1", "\t* Elements aligned to hidden levels - 5",
                "Detailed insights:", "\tLevel Alignment:", "\t\t* [Level 1]:", $"\t\t\t* 1 - Analytical Member : {analytical.Last().Id}",
                "\tAligned to hidden levels:", "\t\t* [Level 0]:", $"\t\t\t* 4 - Analytical Member : {columns}",
                $"\t\t\t* 1 - Analytical Panel : {Manager.GetAssociatedElementId(model.Wall.Id)}", ""), text);
        }

        [Fact]
        public void EmptyInputsGiveWhatTheNodesReturnForThem()
        {
            var none = new List<Revit.Elements.Element>();
            Assert.Empty(Connectivity.FindElementsThatNeedBC(none));
            // Unlike the other finders, the close-node finder returns null for an empty list.
            Assert.Null(Connectivity.FindCloseNodes(none, 1));
            Assert.Null(Connectivity.BeamNodeOnFloorWithoutSupport(null));
            Assert.Empty(Connectivity.FindCloseAnalyticalElements(none));
            Assert.Empty(Connectivity.CountOpeningNodes(none));
            // The unconnected-corner count accepts null and returns an empty result.
            Assert.Empty(Connectivity.CountUnconnectedFloorCorners(null));
            Assert.Null(Written(path => Connectivity.EvaluateAnalyticalElement(none, path)));
            // Vertical alignment returns null and writes no file for empty input.
            Assert.Null(Written(path => Assert.Null(EvaluateAlignment.EvaluateVerticalAlignment(none, path))));
            Assert.Null(Written(path => EvaluateAlignment.EvaluateLevelAlignment(none, path)));
            // Even with zero nodes and null findings the report file is created, but it is left
            // empty.
            Assert.Equal(string.Empty, Written(path => Connectivity.WriteConnectivityReport(0, null, null, null, null, 1, path)));
        }

        private sealed class XyzComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b, 1e-6);
            /// <summary>
            /// A constant hash sends every comparison to Equals, because a tolerance-based equality
            /// cannot be hashed consistently.
            /// </summary>
            public int GetHashCode(XYZ p) => 0;
        }
    }
}
