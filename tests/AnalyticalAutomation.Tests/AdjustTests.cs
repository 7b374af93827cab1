/*
 * Checks AnalyticalAdjustment.Adjust on a fresh Model in each test.
 * AnalyticalElementsTests.CreateAll gives the base analytical elements, and the helpers add more
 * from new physical elements. Each test runs one rule, a combined rule set or a rule with a
 * priority, then reads member ends and panel corners back in metres. List positions are fixed:
 * index 1 is column B1, 4 beam 1, 7 beam B, 8 the wall and 9 the floor, and added elements follow
 * them. The last tests cover preview mode, a single rule against a set, and null inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyticalAutomation.AnalyticalAdjustment;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Example;
using Revit.Elements;
using Xunit;
using Adjustment = AnalyticalAutomation.AnalyticalAdjustment.AnalyticalAdjustment;
using AnalyticalElement = AnalyticalAutomation.AnalyticalElements.AnalyticalElement;
using AnalyticalMember = AnalyticalAutomation.AnalyticalElements.AnalyticalMember;
using AnalyticalPanel = AnalyticalAutomation.AnalyticalElements.AnalyticalPanel;
using DS = Autodesk.DesignScript.Geometry;
using RevitElement = AnalyticalAutomation.RevitElements.Element;

namespace AnalyticalAutomation.Tests
{
    /// <summary>
    /// AnalyticalAdjustment.Adjust on the model's analytical elements (columns A1, B1, A2, B2, beams 1, 2, A, B, the wall, the
    /// floor, in that order), with members added where a rule needs them.
    /// </summary>
    public class AdjustTests
    {
        /// <summary>The analytical elements of the physical elements, from their actual location.</summary>
        private static List<AnalyticalElement> Analytical(IEnumerable<Autodesk.Revit.DB.Element> elements)
        {
            // Each Revit element is wrapped as a Dynamo element, and its actual location becomes
            // its analytical geometry, with both out values discarded. Both lists come from the
            // same source, so CreateAnalyticalElements can pair them by position.
            var physical = elements.Select(e => e.ToDSType(true)).ToList();
            return AnalyticalElement.CreateAnalyticalElements(physical, physical.Select(e => RevitElement.GetActualLocation(e, out _, out _)).ToList());
        }

        /// <summary>Structural framing along the lines (metres) with its analytical members, added to the analytical elements.</summary>
        private static List<AnalyticalMember> Framing(Model model, List<AnalyticalElement> analytical, params (double, double, double, double, double, double)[] lines)
        {
            // Each tuple holds two end points in metres, which Model.At turns into Revit
            // coordinates. Every beam uses the model's beam type on the roof level.
            var members = Analytical(lines.Select(l => model.Document.AddElement(new FamilyInstance(model.BeamType,
                Line.CreateBound(Model.At(l.Item1, l.Item2, l.Item3), Model.At(l.Item4, l.Item5, l.Item6)), model.Roof))));
            // The new analytical elements go both into the caller's list, so Adjust sees them, and
            // back to the caller for the assertions.
            analytical.AddRange(members);
            // Cast throws if any result is not an AnalyticalMember.
            return members.Cast<AnalyticalMember>().ToList();
        }

        /// <summary>
        /// Each coordinate is compared after rounding to 3 decimal places, a 1 mm grid in the
        /// model's metres.
        /// </summary>
        private static void At(DS.Point point, double x, double y, double z)
        {
            Assert.Equal(x, point.X, 3);
            Assert.Equal(y, point.Y, 3);
            Assert.Equal(z, point.Z, 3);
        }

        private static void Ends(AnalyticalMember member, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            At(member.Curve.StartPoint, x0, y0, z0);
            At(member.Curve.EndPoint, x1, y1, z1);
        }

        /// <summary>
        /// The start point of each perimeter curve lists every corner of a closed loop once, since
        /// each corner ends one curve and starts the next.
        /// </summary>
        private static List<DS.Point> Corners(AnalyticalPanel panel) => panel.Surface.PerimeterCurves().Select(c => c.StartPoint).ToList();

        /// <summary>
        /// True when any corner is almost equal to the point, so the checks do not depend on where
        /// the perimeter starts.
        /// </summary>
        private static bool HasCorner(AnalyticalPanel panel, double x, double y, double z) =>
            Corners(panel).Any(p => p.IsAlmostEqualTo(DS.Point.ByCoordinates(x, y, z)));

        [Fact]
        public void SnapToLevelMovesNodesWithinTheToleranceOfTheLevel()
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            var (post, wall) = Program.AddPostAndWallOffTheLevels(model);
            var added = Analytical(new Autodesk.Revit.DB.Element[] { post, wall });
            analytical.AddRange(added);

            // The roof level snaps within 0.1 m and the ground level within 0.035 m. The post's
            // bottom, 0.03 off, is within 0.035 and drops to 0; the wall's bottom, 0.04 off, is
            // not and stays at 0.04. Both tops, 0.04 under 3 m, are within 0.1 and reach it.
            Adjustment.Adjust(analytical, Rules.CombineRules(
                Rules.SnapToLevel((Revit.Elements.Level)model.Roof.ToDSType(true), 0.1),
                Rules.SnapToLevel((Revit.Elements.Level)model.Ground.ToDSType(true), 0.035)));

            // The post's ends were 30 mm above level 0 and 40 mm below level 1; the wall's 40 mm above level 0 and 40 mm below level 1.
            Ends((AnalyticalMember)added[0], 0, 2.5, 0, 0, 2.5, 3);
            var wallPanel = (AnalyticalPanel)added[1];
            Assert.True(HasCorner(wallPanel, 0.2, 0, 0.04) && HasCorner(wallPanel, 5.8, 0, 0.04));
            Assert.True(HasCorner(wallPanel, 0.2, 0, 3) && HasCorner(wallPanel, 5.8, 0, 3));
            // Column A1 already sits on both levels, so the rules leave it where it was.
            Ends((AnalyticalMember)analytical[0], 0, 0, 0, 0, 0, 3);
        }

        [Theory]
        [InlineData(false, 2.95)]
        [InlineData(true, 3)]
        public void SnapToClosestLevelSkipsNonStructuralLevelsWhenAsked(bool onlyStructuralLevels, double top)
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            // A non-structural level at 2.95 m. The post's top at 2.96 m is 0.01 from it and 0.04
            // from the 3 m level, so it snaps to 2.95 unless only structural levels count.
            model.Document.AddElement(new Autodesk.Revit.DB.Level { Name = "Level 1 finish", Elevation = Model.Ft(2.95), IsStructural = false });
            var member = (AnalyticalMember)Analytical(new[] { Program.AddPostAndWallOffTheLevels(model).post }).Single();
            analytical.Add(member);

            Adjustment.Adjust(analytical, Rules.SnapToClosestLevel(0.1, onlyStructuralLevels));

            // The bottom, 30 mm above level 0, snaps to 0 in both rows; only the top depends on
            // the flag.
            Ends(member, 0, 2.5, 0, 0, 2.5, top);
        }

        [Theory]
        [InlineData("B")]
        [InlineData(null)]
        public void SnapToGridMovesNodesOntoGridCrossingsAndLines(string grid)
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            // A null grid name picks SnapToClosestGrid; otherwise only grid B is passed. Both rows
            // expect the same positions within the 0.05 m tolerance.
            var rule = grid == null ? Rules.SnapToClosestGrid(0.05) : Rules.SnapToGrid(model.Grids[grid].ToDSType(true), 0.05);

            Adjustment.Adjust(analytical, rule);

            // Column B1, 20 mm off both grids, moves onto the crossing of B and 1, and the beams on it with it.
            Ends((AnalyticalMember)analytical[1], 6, 0, 0, 6, 0, 3);
            Ends((AnalyticalMember)analytical[4], 0, 0, 3, 6, 0, 3);
            Ends((AnalyticalMember)analytical[7], 6, 0, 3, 6, 5, 3);
            // The floor's corner over column B1 follows it to the grid crossing too.
            Assert.True(HasCorner((AnalyticalPanel)analytical[9], 6, 0, 3));
        }

        [Theory]
        [InlineData(0.2, false)]
        [InlineData(0.6, true)]
        public void ElementToElementJoinsCloseNodesAndKeepsColumnsInPlace(double tolerance, bool wallJoined)
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);

            // The set holds a single rule, so CombineRules with one entry is covered as well.
            var result = Adjustment.Adjust(analytical, Rules.CombineRules(Rules.ElementToElement(tolerance)));

            // Adjust returns as many analytical elements as it was given; none are dropped or
            // added.
            Assert.Equal(analytical.Count, ((List<AnalyticalElement>)result["AnalyticalElements"]).Count);
            // The floor corner joins column B1's top rather than the column moving; beam B's end, 50 mm short, joins B2's top.
            Ends((AnalyticalMember)analytical[1], 6.02, 0.02, 0, 6.02, 0.02, 3);
            Assert.True(HasCorner((AnalyticalPanel)analytical[9], 6.02, 0.02, 3));
            // The floor corner is moved, not duplicated: the old corner at (6, 0, 3) is gone.
            Assert.False(HasCorner((AnalyticalPanel)analytical[9], 6, 0, 3));
            Ends((AnalyticalMember)analytical[7], 6.02, 0.02, 3, 6, 5, 3);
            // The wall's corners are 0.2 m from the columns: within 0.6 of a column's 0.4 m, not within 0.2.
            var wall = (AnalyticalPanel)analytical[8];
            // With tolerance 0.6 all four wall corners land on the column axes at x = 0 and 6.
            // With 0.2 none does, and the corner at x = 0.2 stays.
            Assert.Equal(wallJoined, HasCorner(wall, 0, 5, 0) && HasCorner(wall, 6, 5, 0) && HasCorner(wall, 0, 5, 3) && HasCorner(wall, 6, 5, 3));
            Assert.Equal(!wallJoined, HasCorner(wall, 0.2, 5, 0));
        }

        [Fact]
        public void ElementToElementJoinsTheCornerOfATriangularFloor()
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            // The triangle's corner at (6, 0, 3) is 20 mm off column B1's top in both x and y,
            // √(0.02² + 0.02²) ≈ 0.028 m away, well within 0.2.
            var triangle = CurveLoop.Create(Model.Polygon(Model.At(6, 0, 3), Model.At(6, 5, 3), Model.At(0, 5, 3)));
            var panel = (AnalyticalPanel)Analytical(new[] { Autodesk.Revit.DB.Floor.Create(model.Document, new List<CurveLoop> { triangle }, model.FloorType.Id, model.Roof.Id) }).Single();
            analytical.Add(panel);

            Adjustment.Adjust(analytical, Rules.ElementToElement(0.2));

            // The corner joins B1's top rather than the column moving, as with the rectangular
            // floor.
            Assert.True(HasCorner(panel, 6.02, 0.02, 3));
            Assert.False(HasCorner(panel, 6, 0, 3));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MiddleConnectionsToCurvesMoveBeamEndsOntoOtherBeams(bool enabled)
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            // The secondary beam's analytical member comes back through the out value and is
            // appended by hand.
            Program.AddSecondaryBeam(model, out var secondary);
            analytical.Add(secondary);

            // Middle connections are switched on or off ahead of ElementToElement, with the same
            // 0.2 m tolerance in both rows.
            Adjustment.Adjust(analytical, Rules.CombineRules(Rules.AllowMiddleConnectionsToCurves(enabled), Rules.ElementToElement(0.2)));

            // 30 mm in plan and 30 mm below beams A and B: onto their axes at y = 2.5 m.
            if (enabled)
            {
                // The ends reach the axes of beams A and B. Beam B runs from (6.02, 0.02) to (6,
                // 5) once its start joins B1, so at y = 2.5 its x is about 6.02 − 0.02 × 2.48 /
                // 4.98 ≈ 6.01.
                Ends((AnalyticalMember)secondary, 0, 2.5, 3, 6.01, 2.5, 3);
            }
            else
            {
                // Without middle connections both ends keep their original positions.
                Ends((AnalyticalMember)secondary, 0.03, 2.5, 2.97, 5.98, 2.5, 2.97);
            }
        }

        [Theory]
        [InlineData(true, 3)]
        [InlineData(false, 2.97)]
        public void MiddleConnectionsToSurfacesMoveMemberEndsOntoPanels(bool enabled, double top)
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            // A vertical strut whose top, at (4, 2.5, 2.97), is 30 mm under the floor at z = 3 but
            // well away from the floor's corners.
            var strut = Framing(model, analytical, (4, 2.5, 0, 4, 2.5, 2.97)).Single();

            Adjustment.Adjust(analytical, Rules.CombineRules(Rules.AllowMiddleConnectionsToSurfaces(enabled), Rules.ElementToElement(0.2)));

            // The bottom stays on the ground. The top reaches z = 3 only when middle connections
            // to surfaces are allowed.
            Ends(strut, 4, 2.5, 0, 4, 2.5, top);
        }

        /// <summary>
        /// Rows 1 and 2 use a strut from (0.03, 0, 1) whose top joins A1's top at (0, 0, 3);
        /// keeping verticality also moves its bottom 30 mm to x = 0. Rows 3 and 4 use a beam from
        /// (3, 2.5, 2.97) whose end rises to A1's top; keeping horizontality also lifts its start
        /// to z = 3.
        /// </summary>
        [Theory]
        [InlineData(false, false, 0.03, 0, 1, 0, 0, 3, 0.03, 0, 1)]
        [InlineData(true, false, 0.03, 0, 1, 0, 0, 3, 0, 0, 1)]
        [InlineData(false, false, 3, 2.5, 2.97, 0, 0, 3, 3, 2.5, 2.97)]
        [InlineData(false, true, 3, 2.5, 2.97, 0, 0, 3, 3, 2.5, 3)]
        public void KeepVerticalityAndHorizontalityMoveTheWholeMember(bool vertical, bool horizontal,
            double x0, double y0, double z0, double x1, double y1, double z1, double fx, double fy, double fz)
        {
            // A strut whose top, or a beam whose end, is 30 mm from column A1's top; its other end is free.
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            (double, double, double) near = x0 == 3 ? (0, 0, 2.97) : (0.03, 0, 3);
            // x0 = 3 marks the beam rows, whose near end is 30 mm below A1's top. Other rows get a
            // strut whose near end is 30 mm beside it.
            var member = Framing(model, analytical, (x0, y0, z0, near.Item1, near.Item2, near.Item3)).Single();

            Adjustment.Adjust(analytical, Rules.CombineRules(
                Rules.KeepVerticalityOfElements(vertical), Rules.KeepHorizontalityOfElements(horizontal), Rules.ElementToElement(0.2)));

            // Every row expects the joined end at (0, 0, 3); only the free end changes with the
            // flags.
            Ends(member, fx, fy, fz, x1, y1, z1);
        }

        /// <summary>
        /// Each case names a priority and whether beam P moves to meet Q. The send-to-back cases
        /// move P as if there were no priority; the bring-to-front cases keep P and move Q's start
        /// instead.
        /// </summary>
        public static IEnumerable<object[]> PriorityCases() => new[]
        {
            new object[] { "none", false },
            new object[] { "BringElementsToFront", false },
            new object[] { "SendElementsToBack", true },
            new object[] { "BringCategoryToFront", false },
            new object[] { "SendCategoryToBack", true },
            new object[] { "BringBoundingBoxFront", false },
            new object[] { "SendBoundingBoxToBack", true },
        };

        [Theory]
        [MemberData(nameof(PriorityCases))]
        public void PrioritiesChooseWhichSideMoves(string priority, bool firstMoves)
        {
            // Beam P ends 40 mm from the start of beam Q, which has no structural role; the priorities act on P.
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);
            // P runs along x = 2 to y = 4 at z = 3, and Q starts 40 mm further on at y = 4.04, so
            // their nodes are within the 0.2 m tolerance.
            var beams = Framing(model, analytical, (2, 1, 3, 2, 4, 3), (2, 4.04, 3, 4, 4.04, 3));
            // Clearing Q's structural role leaves only P with the beam role, so the category
            // priorities single out P.
            beams[1].SetStructuralRole(null);
            var p = (Revit.Elements.Element)beams[0];
            // around spans y 0.9 to 4.01: it holds all of P, including its end at y = 4, but not
            // Q's start at 4.04. inside stops at y = 2, around P's start only.
            var around = DS.BoundingBox.ByCorners(DS.Point.ByCoordinates(1.9, 0.9, 2.9), DS.Point.ByCoordinates(2.1, 4.01, 3.1));
            var inside = DS.BoundingBox.ByCorners(DS.Point.ByCoordinates(1.9, 0.9, 2.9), DS.Point.ByCoordinates(2.1, 2, 3.1));
            AdjustmentPriority chosen = priority switch
            {
                "BringElementsToFront" => Priorities.BringElementsToFront(p),
                "SendElementsToBack" => Priorities.SendElementsToBack(p),
                "BringCategoryToFront" => Priorities.BringCategoryToFront(AnalyticalStructuralRole.StructuralRoleBeam),
                "SendCategoryToBack" => Priorities.SendCategoryToBack(AnalyticalStructuralRole.StructuralRoleBeam),
                "BringBoundingBoxFront" => Priorities.BringBoundingBoxFront(around, true),
                "SendBoundingBoxToBack" => Priorities.SendBoundingBoxToBack(inside),
                _ => null,
            };

            Adjustment.Adjust(analytical, Rules.ElementToElement(0.2, chosen));

            // The "none" case has no priority, so chosen is null, and it expects the same result
            // as the send-to-back cases.
            if (firstMoves || chosen == null)
            {
                // Without priorities the two beams at the same level meet at Q's line.
                Ends(beams[0], 2, 1, 3, 2, 4.04, 3);
                Ends(beams[1], 2, 4.04, 3, 4, 4.04, 3);
            }
            else
            {
                // P is kept, and Q's start comes back the 40 mm to (2, 4, 3).
                Ends(beams[0], 2, 1, 3, 2, 4, 3);
                Ends(beams[1], 2, 4, 3, 4, 4.04, 3);
            }
        }

        [Fact]
        public void PreviewReturnsTheTargetGeometryAndLeavesTheDocument()
        {
            var model = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(model, out _);

            // The third argument asks for a preview: target geometry comes back and the document
            // is left as it was.
            var result = Adjustment.Adjust(analytical, Rules.SnapToClosestGrid(0.05), true);

            // TargetGeometry holds one entry per analytical element in list order: a curve for a
            // member, a curve array for a panel.
            var target = (List<object>)result["TargetGeometry"];
            Assert.Equal(analytical.Count, target.Count);
            // Target 1, column B1, starts at the grid crossing, and target 9, the floor, has a
            // corner at (6, 0, 3).
            At(((DS.Curve)target[1]).StartPoint, 6, 0, 0);
            Assert.Contains(((DS.Curve[])target[9]).Select(c => c.StartPoint), p => p.IsAlmostEqualTo(DS.Point.ByCoordinates(6, 0, 3)));
            // In preview no analytical element comes back as changed, and B1 and the floor keep
            // their original positions.
            Assert.Empty((List<AnalyticalElement>)result["AnalyticalElements"]);
            Ends((AnalyticalMember)analytical[1], 6.02, 0.02, 0, 6.02, 0.02, 3);
            Assert.True(HasCorner((AnalyticalPanel)analytical[9], 6, 0, 3));
        }

        [Fact]
        public void RuleSetIsASetOrASingleRuleAndNullInputsComeBack()
        {
            var single = new Model();
            var analytical = AnalyticalElementsTests.CreateAll(single, out _);
            // The same rule given alone and inside CombineRules must give the same preview nodes.
            var targetOfOne = (List<object>)Adjustment.Adjust(analytical, Rules.SnapToClosestGrid(0.05), true)["TargetGeometry"];
            var targetOfSet = (List<object>)Adjustment.Adjust(analytical, Rules.CombineRules(Rules.SnapToClosestGrid(0.05)), true)["TargetGeometry"];
            // Turns each target into text, a curve's two ends or a panel's corner starts, so the
            // two lists compare by value.
            string Nodes(object g) => g is DS.Curve c ? $"{c.StartPoint} {c.EndPoint}" : string.Join(" ", ((DS.Curve[])g).Select(e => e.StartPoint));
            Assert.Equal(targetOfSet.Select(Nodes), targetOfOne.Select(Nodes));

            // A priority is not a rule set, and Adjust rejects it with an ArgumentException.
            Assert.Throws<ArgumentException>(() => Adjustment.Adjust(analytical, Priorities.SendCategoryToBack(AnalyticalStructuralRole.StructuralRoleBeam)));

            // A null rule set returns the very same input list. Null elements give a null entry.
            Assert.Same(analytical, Adjustment.Adjust(analytical, null)["AnalyticalElements"]);
            Assert.Null(Adjustment.Adjust(null, Rules.SnapToClosestGrid())["AnalyticalElements"]);
        }
    }
}
