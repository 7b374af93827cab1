/*
 * Tests RevitElement.ByAnalyticalMember and ByAnalyticalPanel, which make or update physical
 * beams, columns, walls and floors from analytical elements. A typical test builds a fresh Model
 * and picks one analytical element by its fixed index in the list from
 * AnalyticalElementsTests.CreateAll. It then changes that element's section, material, curve,
 * thickness or role, or deletes its physical counterpart. The tests then check the returned
 * element's category, type, levels, location, openings, joins and association back to the
 * analytical element. Failures come back as resource message strings rather than elements, and
 * several tests assert that no element was made or that the existing one was kept. The Panel
 * helper builds raw Revit panels for cases that the model does not contain.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Example;
using Revit.Elements;
using Revit.GeometryConversion;
using Xunit;
using AnalyticalMember = AnalyticalAutomation.AnalyticalElements.AnalyticalMember;
using AnalyticalPanel = AnalyticalAutomation.AnalyticalElements.AnalyticalPanel;
using DS = Autodesk.DesignScript.Geometry;
using Resources = AnalyticalAutomation.Properties.Resources;
using RevitElement = AnalyticalAutomation.RevitElements.Element;

namespace AnalyticalAutomation.Tests
{
    /// <summary>Job 13: physical elements made from analytical members and panels.</summary>
    public class PhysicalElementsTests
    {
        // The analytical elements of the model, in the model's order: columns A1, B1, A2, B2, beams 1, 2, A, B, the wall, the floor.
        private static List<AnalyticalElements.AnalyticalElement> Analytical(Model model) => AnalyticalElementsTests.CreateAll(model, out _);

        /// <summary>
        /// This looks up the association from either side: a physical result gives the analytical
        /// id, and an analytical element gives the physical id.
        /// </summary>
        private static ElementId AssociatedWith(Document document, Revit.Elements.Element element) =>
            AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(document).GetAssociatedElementId(element.InternalElement.Id);

        /// <summary>
        /// Throws InvalidCastException for elements located by a point, such as columns.
        /// </summary>
        private static Curve LocationCurve(Autodesk.Revit.DB.Element element) => ((LocationCurve)element.Location).Curve;

        /// <summary>
        /// Compares against a point given in metres with a 1e-6 tolerance and prints both points on
        /// failure.
        /// </summary>
        private static void AssertPoint(double x, double y, double z, XYZ actual) => Assert.True(actual.IsAlmostEqualTo(Model.At(x, y, z), 1e-6), $"{actual} is not {Model.At(x, y, z)}");

        /// <summary>A Revit analytical panel through the points (metres), of a role, thickness (metres) and material.</summary>
        private static Autodesk.Revit.DB.Structure.AnalyticalPanel Panel(Model model, AnalyticalStructuralRole role, double thickness, params XYZ[] points)
        {
            // The structural role, thickness (converted from metres) and concrete material are set
            // after Create, on the new panel.
            var panel = Autodesk.Revit.DB.Structure.AnalyticalPanel.Create(model.Document, CurveLoop.Create(Model.Polygon(points)));
            panel.StructuralRole = role;
            panel.Thickness = Model.Ft(thickness);
            panel.MaterialId = model.Concrete.Id;
            return panel;
        }

        [Fact]
        public void AHorizontalMemberWithNoCounterpartGivesABeamOfItsSectionAndMaterialOnItsLevel()
        {
            var model = new Model();
            // Index 4 is beam 1. Beam 1 is deleted below so that the member has no counterpart and
            // a new beam must be created.
            var member = (AnalyticalMember)Analytical(model)[4];
            var steel = model.Document.AddElement(new Material { Name = "Steel" });
            ((Autodesk.Revit.DB.Structure.AnalyticalMember)member.InternalElement).MaterialId = steel.Id;
            model.Document.Delete(model.Beams["1"].Id);

            // A beam comes back wrapped as StructuralFraming.
            var beam = Assert.IsType<StructuralFraming>(RevitElement.ByAnalyticalMember(member));

            var instance = (FamilyInstance)beam.InternalElement;
            Assert.Equal(BuiltInCategory.OST_StructuralFraming, instance.Category.BuiltInCategory);
            // The type follows the member's section type, and the structural material follows the
            // steel material set on the member.
            Assert.Equal(model.BeamType.Id, instance.GetTypeId());
            Assert.Equal(steel.Id, instance.StructuralMaterialId);
            // The member lies at z = 3, so the beam is placed on the Roof level.
            Assert.Equal(model.Roof.Id, instance.LevelId);
            AssertPoint(0, 0, 3, LocationCurve(instance).GetEndPoint(0));
            // The beam takes the member's end points as they are, including the offset far end.
            AssertPoint(6.02, 0.02, 3, LocationCurve(instance).GetEndPoint(1));
            Assert.Equal(member.InternalElement.Id, AssociatedWith(model.Document, beam));
            // Joins stay allowed at both ends of the new beam.
            Assert.True(StructuralFramingUtils.IsJoinAllowedAtEnd(instance, 0) && StructuralFramingUtils.IsJoinAllowedAtEnd(instance, 1));
        }

        [Fact]
        public void AVerticalMemberWithNoCounterpartGivesAColumnRisingBetweenItsLevels()
        {
            var model = new Model();
            // Drawn downwards: the column still rises from its base.
            var member = AnalyticalMember.ByCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(3, 2.5, 3), DS.Point.ByCoordinates(3, 2.5, 0)));
            var memberRvt = (Autodesk.Revit.DB.Structure.AnalyticalMember)member.InternalElement;
            // A column section type on a vertical member leads to a structural column.
            memberRvt.SectionTypeId = model.ColumnType.Id;
            memberRvt.MaterialId = model.Concrete.Id;

            var column = Assert.IsType<StructuralFraming>(RevitElement.ByAnalyticalMember(member));

            var instance = (FamilyInstance)column.InternalElement;
            Assert.Equal(BuiltInCategory.OST_StructuralColumns, instance.Category.BuiltInCategory);
            Assert.Equal(model.ColumnType.Id, instance.GetTypeId());
            // The member spans z = 0 to 3, so the column runs from Ground to Roof with zero
            // offsets.
            Assert.Equal(model.Ground.Id, instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).AsElementId());
            Assert.Equal(model.Roof.Id, instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).AsElementId());
            Assert.Equal(0, instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM).AsDouble(), 9);
            Assert.Equal(0, instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM).AsDouble(), 9);
            // The column's location point is the lower end, (3, 2.5, 0), even though the member
            // starts at the top.
            AssertPoint(3, 2.5, 0, ((LocationPoint)instance.Location).Point);
            Assert.Equal(member.InternalElement.Id, AssociatedWith(model.Document, column));

            // The section type's category decides beam or column: a column section on a horizontal member is refused.
            var horizontal = AnalyticalMember.ByCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(1, 1, 3), DS.Point.ByCoordinates(4, 1, 3)));
            ((Autodesk.Revit.DB.Structure.AnalyticalMember)horizontal.InternalElement).SectionTypeId = model.ColumnType.Id;
            // The error string is returned in place of an element.
            Assert.Equal(Resources.AnalyticalMemberOfStructuralColumnWithInvalidGeometry, RevitElement.ByAnalyticalMember(horizontal));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithUpdateGeometryAMovedMemberReplacesItsElement(bool updateParameters)
        {
            var model = new Model();
            // Index 6 is beam A. The member is given a deeper 300x600 section and moved to x = 0.5
            // before conversion.
            var member = (AnalyticalMember)Analytical(model)[6];
            var deeper = model.Document.AddElement(new FamilySymbol(BuiltInCategory.OST_StructuralFraming, Model.Ft(0.3), Model.Ft(0.6)) { Name = "B300x600", MaterialId = model.Concrete.Id });
            ((Autodesk.Revit.DB.Structure.AnalyticalMember)member.InternalElement).SectionTypeId = deeper.Id;
            member.SetCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0.5, 0, 3), DS.Point.ByCoordinates(0.5, 5, 3)));

            // With updateGeometry the original beam A is deleted (checked next) and a new beam
            // follows the moved curve.
            var beam = Assert.IsType<StructuralFraming>(RevitElement.ByAnalyticalMember(member, updateGeometry: true, updateParameters: updateParameters));

            Assert.Null(model.Document.GetElement(model.Beams["A"].Id));
            AssertPoint(0.5, 0, 3, LocationCurve(beam.InternalElement).GetEndPoint(0));
            AssertPoint(0.5, 5, 3, LocationCurve(beam.InternalElement).GetEndPoint(1));
            Assert.Equal(member.InternalElement.Id, AssociatedWith(model.Document, beam));
            // The new beam takes the member's section type only when updateParameters is true;
            // otherwise it keeps the model's beam type.
            Assert.Equal(updateParameters ? deeper.Id : model.BeamType.Id, beam.InternalElement.GetTypeId());
        }

        [Fact]
        public void AReplacementThatCannotBeMadeKeepsTheElementAndItsAssociation()
        {
            var model = new Model();
            var analytical = Analytical(model);
            // With the levels deleted the analytical elements have none, so no beam or floor can be made for them.
            model.Document.Delete(new List<ElementId> { model.Ground.Id, model.Roof.Id });

            // With both levels deleted, the member gives the properties-not-generated message and
            // the panel gives some message string.
            Assert.Equal(Resources.AnalyticalMemberPropertiesNotFullyGenerated, RevitElement.ByAnalyticalMember(analytical[6]));
            Assert.IsType<string>(RevitElement.ByAnalyticalPanel(analytical[9]));

            // After the failed replacements, beam A and the floor are still associated with their
            // original analytical elements.
            Assert.Equal(analytical[6].InternalElement.Id, AssociatedWith(model.Document, model.Beams["A"].ToDSType(true)));
            Assert.Equal(analytical[9].InternalElement.Id, AssociatedWith(model.Document, model.Floor.ToDSType(true)));
        }

        [Fact]
        public void WithoutUpdateGeometryOnlyTheParametersFollow()
        {
            var model = new Model();
            var member = (AnalyticalMember)Analytical(model)[6];
            var deeper = model.Document.AddElement(new FamilySymbol(BuiltInCategory.OST_StructuralFraming, Model.Ft(0.3), Model.Ft(0.6)) { Name = "B300x600", MaterialId = model.Concrete.Id });
            ((Autodesk.Revit.DB.Structure.AnalyticalMember)member.InternalElement).SectionTypeId = deeper.Id;
            member.SetCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0.5, 0, 3), DS.Point.ByCoordinates(0.5, 5, 3)));

            // Only updateGeometry is passed here, and the beam's type still follows the new
            // section.
            var beam = Assert.IsType<StructuralFraming>(RevitElement.ByAnalyticalMember(member, updateGeometry: false));

            // The same beam element is kept, and its location stays at the old curve starting at
            // (0, 0, 3).
            Assert.Equal(model.Beams["A"].Id, beam.InternalElement.Id);
            AssertPoint(0, 0, 3, LocationCurve(beam.InternalElement).GetEndPoint(0));
            Assert.Equal(deeper.Id, beam.InternalElement.GetTypeId());
            Assert.Equal(member.InternalElement.Id, AssociatedWith(model.Document, beam));

            // With both flags false, beam B keeps the model's beam type.
            Assert.Equal(model.BeamType.Id, ((StructuralFraming)RevitElement.ByAnalyticalMember(Analytical(model)[7], false, false)).InternalElement.GetTypeId());
        }

        [Fact]
        public void AMemberWithoutSectionTypeGetsTheMessage()
        {
            new Model();
            var member = AnalyticalMember.ByCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(1, 1, 3), DS.Point.ByCoordinates(4, 1, 3)));
            // A member made by ByCurve has no section type set, so the message string comes back.
            Assert.Equal(Resources.AnalyticalMemberDoesntHaveSectionType, RevitElement.ByAnalyticalMember(member));
        }

        [Fact]
        public void AVerticalPanelGivesAWallOfTheMatchingTypeBetweenItsLevelsWithItsRectangularOpenings()
        {
            var model = new Model();
            var panel = (AnalyticalPanel)Analytical(model)[8];
            // A 0.3 m wall type is added and the panel's thickness is set to 0.3 m, so the type is
            // matched by thickness (checked below).
            var thicker = model.Document.AddElement(new Autodesk.Revit.DB.WallType(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
            {
                new CompoundStructureLayer(Model.Ft(0.3), MaterialFunctionAssignment.Structure, model.Concrete.Id),
            })) { Name = "Wall 300" });
            ((Autodesk.Revit.DB.Structure.AnalyticalPanel)panel.InternalElement).Thickness = Model.Ft(0.3);
            // The opening is a 1 m wide by 1.5 m high rectangle in the wall's plane y = 5.
            panel.AddOpeningsBySurfaces(new List<DS.Surface>
            {
                DS.Surface.ByPerimeterPoints(new[] { DS.Point.ByCoordinates(2, 5, 0.5), DS.Point.ByCoordinates(3, 5, 0.5), DS.Point.ByCoordinates(3, 5, 2), DS.Point.ByCoordinates(2, 5, 2) }),
            });
            // The wall is deleted, so a new wall must be created.
            model.Document.Delete(model.Wall.Id);

            var wall = Assert.IsType<Revit.Elements.Wall>(RevitElement.ByAnalyticalPanel(panel));

            var wallRvt = (Autodesk.Revit.DB.Wall)wall.InternalElement;
            Assert.Equal(thicker.Id, wallRvt.GetTypeId());
            // The panel spans z = 0 to 3, so the wall is constrained from Ground to Roof with zero
            // base and top offsets.
            Assert.Equal(model.Ground.Id, wallRvt.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
            Assert.Equal(model.Roof.Id, wallRvt.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
            Assert.Equal(0, wallRvt.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(), 9);
            Assert.Equal(0, wallRvt.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble(), 9);
            // The ends are sorted by X, so the check does not depend on the direction the wall was
            // drawn.
            var ends = new[] { LocationCurve(wallRvt).GetEndPoint(0), LocationCurve(wallRvt).GetEndPoint(1) }.OrderBy(p => p.X).ToList();
            AssertPoint(0.2, 5, 0, ends[0]);
            AssertPoint(5.8, 5, 0, ends[1]);
            // FindInserts with only openings requested must find exactly one insert.
            var opening = (Opening)model.Document.GetElement(wallRvt.FindInserts(true, false, false, false).Single());
            // BoundaryRect holds two opposite corners; sorting by X gives the lower-left corner
            // and then the upper-right one.
            var corners = opening.BoundaryRect.OrderBy(p => p.X).ToList();
            AssertPoint(2, 5, 0.5, corners[0]);
            AssertPoint(3, 5, 2, corners[1]);
            Assert.Equal(panel.InternalElement.Id, AssociatedWith(model.Document, wall));
            Assert.True(WallUtils.IsWallJoinAllowedAtEnd(wallRvt, 0) && WallUtils.IsWallJoinAllowedAtEnd(wallRvt, 1));
        }

        [Fact]
        public void AHorizontalPanelReplacesItsFloorWithOneOfTheMatchingTypeAtItsElevationWithItsOpenings()
        {
            var model = new Model();
            var panel = (AnalyticalPanel)Analytical(model)[9];

            var floor = Assert.IsType<Revit.Elements.Floor>(RevitElement.ByAnalyticalPanel(panel));

            var floorRvt = (Autodesk.Revit.DB.Floor)floor.InternalElement;
            // The original floor is deleted and replaced by a new one.
            Assert.Null(model.Document.GetElement(model.Floor.Id));
            Assert.Equal(model.FloorType.Id, floorRvt.GetTypeId());
            Assert.Equal(model.Roof.Id, floorRvt.LevelId);
            var box = floorRvt.get_BoundingBox(null);
            // The top lies at the panel's elevation of 3 and the bottom at 2.75, which puts the
            // floor's thickness below the panel plane.
            AssertPoint(0, 0, 2.75, box.Min);
            AssertPoint(6, 5, 3, box.Max);
            var opening = (Opening)model.Document.GetElement(floorRvt.FindInserts(true, false, false, false).Single());
            // Start points of the opening's boundary curves are sorted by X then Y, so the first
            // and last are the opening's opposite corners.
            var corners = opening.BoundaryCurves.Cast<Curve>().Select(c => c.GetEndPoint(0)).OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            AssertPoint(2, 2, 3, corners.First());
            AssertPoint(3, 3, 3, corners.Last());
            Assert.Equal(panel.InternalElement.Id, AssociatedWith(model.Document, floor));

            // A panel above its level gives a floor raised above the level.
            var raised = Panel(model, AnalyticalStructuralRole.StructuralRoleFloor, 0.25, Model.At(0, 0, 3.2), Model.At(6, 0, 3.2), Model.At(6, 5, 3.2), Model.At(0, 5, 3.2));
            var raisedFloor = (Revit.Elements.Floor)RevitElement.ByAnalyticalPanel(raised.ToDSType(true));
            Assert.Equal(model.Roof.Id, raisedFloor.InternalElement.LevelId);
            Assert.Equal(Model.Ft(0.2), raisedFloor.InternalElement.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 9);
        }

        [Theory]
        [InlineData(0.0, 0.2)]
        [InlineData(0.1, 0.2)]
        public void ASlopedPanelGivesASlantedFloorThroughItsVertices(double slopeX, double slopeY)
        {
            var model = new Model();
            // Each corner's height is 3 + slopeX·x + slopeY·y. For example, with slopeX 0.1 and
            // slopeY 0.2 the corner (6, 5) sits at 3 + 0.6 + 1.0 = 4.6.
            var corners = new[] { (0.0, 0.0), (6.0, 0.0), (6.0, 5.0), (0.0, 5.0) }.Select(c => Model.At(c.Item1, c.Item2, 3 + slopeX * c.Item1 + slopeY * c.Item2)).ToArray();
            var panel = Panel(model, AnalyticalStructuralRole.StructuralRoleFloor, 0.25, corners);

            var floor = Assert.IsType<Revit.Elements.Floor>(RevitElement.ByAnalyticalPanel(panel.ToDSType(true)));

            var floorRvt = (Autodesk.Revit.DB.Floor)floor.InternalElement;
            Assert.Equal(model.Roof.Id, floorRvt.LevelId);
            // The centre (3, 2.5) is added to the four corners. With slopes 0.1 and 0.2 it is
            // expected at 3.8, so the top face must be planar through the corners, not only touch
            // them.
            foreach (var corner in corners.Concat(new[] { Model.At(3, 2.5, 3 + 3 * slopeX + 2.5 * slopeY) }))
            {
                Assert.Equal(corner.Z, floorRvt.GetVerticalProjectionPoint(corner, FloorFace.Top).Z, 6);
            }
        }

        [Fact]
        public void APanelWithAnEllipseArcIsRefused()
        {
            var model = new Model();
            // Half an ellipse from angle 0 to π, centred at (2, 0, 3) with radii 2 and 1. It runs
            // from (4, 0, 3) to (0, 0, 3), and the straight line closes the loop.
            var ellipse = Ellipse.CreateCurve(Model.At(2, 0, 3), Model.Ft(2), Model.Ft(1), XYZ.BasisX, XYZ.BasisY, 0, System.Math.PI);
            var loop = CurveLoop.Create(new List<Curve> { ellipse, Line.CreateBound(Model.At(0, 0, 3), Model.At(4, 0, 3)) });
            var panel = Autodesk.Revit.DB.Structure.AnalyticalPanel.Create(model.Document, loop);
            panel.StructuralRole = AnalyticalStructuralRole.StructuralRoleFloor;
            panel.Thickness = Model.Ft(0.25);
            panel.MaterialId = model.Concrete.Id;

            var result = RevitElement.ByAnalyticalPanel(panel.ToDSType(true));

            // The message is formatted with the panel's id value.
            Assert.Equal(string.Format(Resources.AnalyticalPanelGeometryNotSupported_EllipseArcsNotSupported, panel.Id.Value), result);
            // Only the model's own floor remains, so nothing was created for the refused panel.
            Assert.Equal(1, new FilteredElementCollector(model.Document).OfClass(typeof(Autodesk.Revit.DB.Floor)).GetElementCount());
        }

        [Fact]
        public void APanelWithNoMatchingTypeGetsTheMessage()
        {
            var model = new Model();
            // No floor type in the model is 0.3 m thick, so the floor-specific message comes back.
            var floorPanel = Panel(model, AnalyticalStructuralRole.StructuralRoleFloor, 0.3, Model.At(0, 0, 3), Model.At(6, 0, 3), Model.At(6, 5, 3), Model.At(0, 5, 3));
            Assert.Equal(Resources.AnalyticalPanelOfFloorNotMathingType, RevitElement.ByAnalyticalPanel(floorPanel.ToDSType(true)));

            // A 0.3 m wall panel likewise finds no wall type and gets the wall-specific message.
            var wallPanel = Panel(model, AnalyticalStructuralRole.StructuralRoleWall, 0.3, Model.At(0, 2, 0), Model.At(6, 2, 0), Model.At(6, 2, 3), Model.At(0, 2, 3));
            Assert.Equal(Resources.AnalyticalPanelOfWallNotMathingType, RevitElement.ByAnalyticalPanel(wallPanel.ToDSType(true)));

            floorPanel.StructuralRole = AnalyticalStructuralRole.StructuralRoleUnset;
            // With the role unset, a generic message carrying the panel id comes back instead.
            Assert.Equal(string.Format(Resources.AnalyticalPanelNotMatchingType, floorPanel.Id.Value), RevitElement.ByAnalyticalPanel(floorPanel.ToDSType(true)));
        }

        [Fact]
        public void APanelWithoutRoleMatchingAWallAndAFloorTypeKeepsItsElementsCategory()
        {
            var model = new Model();
            var panel = (AnalyticalPanel)Analytical(model)[8];
            // A 0.2 m floor type is added, and the wall panel's role is unset.
            model.Document.AddElement(new Autodesk.Revit.DB.FloorType(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
            {
                new CompoundStructureLayer(Model.Ft(0.2), MaterialFunctionAssignment.Structure, model.Concrete.Id),
            })) { Name = "Floor 200" });
            ((Autodesk.Revit.DB.Structure.AnalyticalPanel)panel.InternalElement).StructuralRole = AnalyticalStructuralRole.StructuralRoleUnset;

            // Without updateGeometry the existing wall is kept with its own type rather than being
            // turned into a floor.
            var wall = Assert.IsType<Revit.Elements.Wall>(RevitElement.ByAnalyticalPanel(panel, updateGeometry: false));

            Assert.Equal(model.Wall.Id, wall.InternalElement.Id);
            Assert.Equal(model.WallType.Id, wall.InternalElement.GetTypeId());
        }
    }
}
