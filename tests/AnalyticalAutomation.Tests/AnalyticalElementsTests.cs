/*
 * Checks that analytical members and panels are created from the example model's physical
 * elements, linked to those elements, and built on their actual locations. Checks too that they
 * can be edited through their node methods, that invalid input is refused with the matching
 * resource message, and that geometric data is read as expected. The shared CreateAll helper fixes
 * an input order that several tests rely on when they index into its results. A bare new Model()
 * is constructed even where its value is unused, because later calls in those tests work against
 * the document it sets up.
 */
using System.Collections.Generic;
using System.Linq;
using AnalyticalAutomation.AnalyticalElements;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Example;
using Revit.Elements;
using Xunit;
using AnalyticalMember = AnalyticalAutomation.AnalyticalElements.AnalyticalMember;
using AnalyticalPanel = AnalyticalAutomation.AnalyticalElements.AnalyticalPanel;
using AnalyticalOpening = AnalyticalAutomation.AnalyticalElements.AnalyticalOpening;
using DS = Autodesk.DesignScript.Geometry;
using Resources = AnalyticalAutomation.Properties.Resources;
using RevitElement = AnalyticalAutomation.RevitElements.Element;

namespace AnalyticalAutomation.Tests
{
    public class AnalyticalElementsTests
    {
        /// <summary>
        /// Builds an axis-aligned rectangle at height z from the corners (x0, y0) and (x1, y1). For
        /// example, Rectangle(4, 1, 5, 1.5, 3) covers 1 × 0.5 = 0.5.
        /// </summary>
        private static DS.Surface Rectangle(double x0, double y0, double x1, double y1, double z) => DS.Surface.ByPerimeterPoints(new[]
        {
            DS.Point.ByCoordinates(x0, y0, z), DS.Point.ByCoordinates(x1, y0, z), DS.Point.ByCoordinates(x1, y1, z), DS.Point.ByCoordinates(x0, y1, z),
        });

        /// <summary>
        /// Gathers columns, then beams, then the wall and the floor, and builds an analytical
        /// element for each. The asserts below read the 8 members first, the wall at index 8 and
        /// the floor at index 9.
        /// </summary>
        internal static List<AnalyticalElements.AnalyticalElement> CreateAll(Model model, out List<Revit.Elements.Element> physical)
        {
            physical = model.Columns.Values.Concat<Autodesk.Revit.DB.Element>(model.Beams.Values)
                .Concat(new Autodesk.Revit.DB.Element[] { model.Wall, model.Floor }).Select(e => e.ToDSType(true)).ToList();
            // The geometry list must stay aligned with physical index by index, because
            // CreateAnalyticalElements takes the two lists in parallel. The two out values of
            // GetActualLocation are not needed here.
            var geometry = physical.Select(e => RevitElement.GetActualLocation(e, out _, out _)).ToList();
            return AnalyticalElements.AnalyticalElement.CreateAnalyticalElements(physical, geometry);
        }

        [Fact]
        public void CreatesAndAssociatesAnAnalyticalElementPerPhysicalElement()
        {
            var model = new Model();
            var beam = model.Beams["B"].ToDSType(true);
            // Showing that no association exists beforehand proves that the True assert below
            // comes from CreateAll.
            Assert.False(AnalyticalElements.AnalyticalElement.HasAssociation(beam));

            var analytical = CreateAll(model, out var physical);

            Assert.Equal(physical.Count, analytical.Count);
            Assert.True(AnalyticalElements.AnalyticalElement.HasAssociation(beam));
            var manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(model.Document);
            // Each analytical element maps back to the physical element at the same index, which
            // shows that the output order follows the input order.
            for (int i = 0; i < physical.Count; i++)
            {
                Assert.Equal(physical[i].InternalElement.Id, manager.GetAssociatedElementId(analytical[i].InternalElement.Id));
            }

            var column = (AnalyticalMember)analytical[1];
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleColumn, column.StructuralRole);
            // The column axis runs at the column's actual location (6.02, 0.02) from z 0 to 3, not
            // at a rounded grid point.
            Assert.True(column.Curve.StartPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(6.02, 0.02, 0)));
            Assert.True(column.Curve.EndPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(6.02, 0.02, 3)));
            var shortBeam = (AnalyticalMember)analytical[7];
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleBeam, shortBeam.StructuralRole);
            Assert.True(shortBeam.Curve.EndPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(6, 4.95, 3)));

            var wall = (AnalyticalPanel)analytical[8];
            var floor = (AnalyticalPanel)analytical[9];
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleWall, wall.StructuralRole);
            // The wall surface is 5.6 by 3, giving 16.8. Thickness is read off the Revit panel
            // itself, not off the wrapper.
            Assert.Equal(5.6 * 3, wall.Surface.Area, 6);
            Assert.Equal(Model.Ft(0.2), ((Autodesk.Revit.DB.Structure.AnalyticalPanel)wall.InternalElement).Thickness, 6);
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleFloor, floor.StructuralRole);
            // The panel surface keeps the full 30 m² outline, and the floor's 1 m² hole shows up
            // only as a separate opening.
            Assert.Equal(30, floor.Surface.Area, 6);
            Assert.Equal(Model.Ft(0.25), ((Autodesk.Revit.DB.Structure.AnalyticalPanel)floor.InternalElement).Thickness, 6);
            Assert.Equal(1, floor.Openings.Single().Surface.Area, 6);

            // ByElement on an associated element updates its member rather than making a second one.
            var again = AnalyticalMember.ByElement(beam);
            // The beam named "B" is the one whose analytical member sits at index 7, so the same
            // Id means it was reused.
            Assert.Equal(shortBeam.Id, again.Id);
            // The member count stays at 8 (columns plus beams), so no second member was added.
            Assert.Equal(8, new FilteredElementCollector(model.Document).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalMember)).GetElementCount());
            // The floor is last because CreateAll appends it after the wall.
            var floorElement = physical.Last();
            var panelAgain = AnalyticalPanel.ByElement(floorElement);
            Assert.Equal(floor.Id, panelAgain.Id);
            Assert.Equal(floorElement.InternalElement.Id, manager.GetAssociatedElementId(floor.InternalElement.Id));
            // The wall and the floor still give only 2 panels.
            Assert.Equal(2, new FilteredElementCollector(model.Document).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalPanel)).GetElementCount());

            // addAssociation null leaves the association, false removes it.
            Assert.True(AnalyticalElements.AnalyticalElement.HasAssociation(AnalyticalMember.ByElement(beam, addAssociation: null)));
            // This call comes after the null call, so it shows the False result is caused by
            // passing false, not by an earlier state.
            Assert.False(AnalyticalElements.AnalyticalElement.HasAssociation(AnalyticalMember.ByElement(beam, addAssociation: false)));
            Assert.False(AnalyticalElements.AnalyticalElement.HasAssociation(AnalyticalPanel.ByElement(floorElement, addAssociation: false)));
        }

        [Fact]
        public void ActualLocationsKeepToThePhysicalElements()
        {
            var model = new Model();

            // Levels measured from a survey point 10 m below the model's origin: the column stays where it is.
            model.Ground.ElevationBaseHeight = model.Roof.ElevationBaseHeight = Model.Ft(-10);
            // Even with both levels' base height moved 10 m down, the axis still runs from z 0 to
            // 3.
            var axis = (DS.Curve)RevitElement.GetActualLocation(model.Columns["A1"].ToDSType(true), out _, out _);
            Assert.True(axis.StartPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(0, 0, 0)) && axis.EndPoint.IsAlmostEqualTo(DS.Point.ByCoordinates(0, 0, 3)));

            // A fixture standing on the floor is no opening of it.
            var fixtureType = model.Document.AddElement(new FamilySymbol(BuiltInCategory.OST_GenericModel, Model.Ft(0.5), Model.Ft(0.5)));
            model.Document.AddElement(new FamilyInstance(fixtureType, Model.At(4, 4, 3), model.Floor));
            // The floor's actual location must be a surface. The cast also feeds the area check.
            var floor = Assert.IsAssignableFrom<DS.Surface>(RevitElement.GetActualLocation(model.Floor.ToDSType(true), out _, out _));
            // 29 is the 30 m² outline less the floor's existing 1 m² opening, so the fixture cut
            // no further hole.
            Assert.Equal(29, floor.Area, 6);

            // A wall's rectangular opening becomes its panel's opening.
            model.Document.Create.NewOpening(model.Wall, Model.At(2, 5, 0.5), Model.At(3, 5, 2));
            // The opening spans x 2 to 3 and z 0.5 to 2, so its area is 1 × 1.5 = 1.5.
            Assert.Equal(1.5, AnalyticalPanel.ByElement(model.Wall.ToDSType(true)).Openings.Single().Surface.Area, 6);
        }

        [Fact]
        public void AnInPlaceWallGetsAnAssociatedPanelOnItsSurface()
        {
            var model = new Model();
            // An in-place family in the Walls category is placed as a line-based instance from (0,
            // 2) to (6, 2).
            var type = model.Document.AddElement(new FamilySymbol(BuiltInCategory.OST_Walls, 1, 1) { Family = new Family { IsInPlace = true } });
            var inPlace = model.Document.AddElement(new FamilyInstance(type, Line.CreateBound(Model.At(0, 2, 0), Model.At(6, 2, 0)), model.Ground)).ToDSType(true);
            // The caller supplies the panel geometry directly as a 6 × 3 vertical rectangle on y =
            // 2, instead of using GetActualLocation.
            var surface = DS.Surface.ByPerimeterPoints(new[] { DS.Point.ByCoordinates(0, 2, 0), DS.Point.ByCoordinates(6, 2, 0), DS.Point.ByCoordinates(6, 2, 3), DS.Point.ByCoordinates(0, 2, 3) });

            var panel = (AnalyticalPanel)AnalyticalElements.AnalyticalElement.CreateAnalyticalElements(
                new List<Revit.Elements.Element> { inPlace }, new List<DS.Geometry> { surface }).Single();

            // The Wall role follows from the element's category, even though the element is a
            // family instance.
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleWall, panel.StructuralRole);
            Assert.True(AnalyticalElements.AnalyticalElement.HasAssociation(inPlace));
        }

        [Fact]
        public void EditingAnAssociationWithANullInTheListKeepsTheExistingOne()
        {
            var model = new Model();
            var analytical = CreateAll(model, out var physical);

            // physical[8] and analytical[8] are the wall and its panel. The null entry in the list
            // must not clear the association passed alongside it.
            AnalyticalElements.AnalyticalElement.AssociateElements(physical[8], new List<AnalyticalElements.AnalyticalElement> { analytical[8], null }, true);

            var manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(model.Document);
            // The manager is queried here with the physical id and returns the analytical one.
            Assert.Equal(analytical[8].InternalElement.Id, manager.GetAssociatedElementId(physical[8].InternalElement.Id));
        }

        [Fact]
        public void MembersAndPanelsAreEditedThroughTheirNodes()
        {
            var model = new Model();
            var member = AnalyticalMember.ByCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(1, 1, 3), DS.Point.ByCoordinates(4, 1, 3)));
            member.SetStructuralRole(AnalyticalStructuralRole.StructuralRoleBeam);
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleBeam, member.StructuralRole);
            // Passing null resets the role to Unset rather than leaving it unchanged.
            member.SetStructuralRole(null);
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleUnset, member.StructuralRole);

            var panel = AnalyticalPanel.ByElement(model.Floor.ToDSType(true));
            panel.SetStructuralRole(AnalyticalStructuralRole.StructuralRoleFoundation);
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleFoundation, panel.StructuralRole);

            // The 1 × 0.5 rectangle lies in the floor plane at z 3. It joins the floor's existing
            // 1 m² opening, so the sorted areas become 0.5 and 1.0.
            panel.AddOpeningsBySurfaces(new List<DS.Surface> { Rectangle(4, 1, 5, 1.5, 3) });
            // The areas are rounded to 6 decimals so the sequence can be compared exactly.
            Assert.Equal(new[] { 0.5, 1.0 }, panel.Openings.Select(o => System.Math.Round(o.Surface.Area, 6)).OrderBy(a => a));

            var outside = Rectangle(7, 1, 8, 2, 3);
            // The validity check refuses the x 7 to 8 rectangle for this panel. Adding it anyway
            // leaves the opening count at 2.
            Assert.False((bool)Geometry.Surface.IsValidForAnalyticalOpening(outside, panel)["bool"]);
            panel.AddOpeningsBySurfaces(new List<DS.Surface> { outside });
            Assert.Equal(2, panel.Openings.Length);

            // The area below 0.75 picks the 0.5 opening, so only the 1 m² one remains.
            panel.RemoveOpenings(new List<AnalyticalOpening> { panel.Openings.First(o => o.Surface.Area < 0.75) });
            Assert.Equal(1, panel.Openings.Single().Surface.Area, 6);
        }

        [Fact]
        public void InvalidElementsAreRefusedWithTheirMessage()
        {
            var model = new Model();
            // A level belongs to neither the member nor the panel categories. Results come back as
            // dictionaries keyed "bool" and "exceptionMessage".
            var level = model.Roof.ToDSType(true);
            var member = RevitElement.IsValidForAnalyticalMember(level);
            Assert.False((bool)member["bool"]);
            Assert.Equal(Resources.ElementValidForAnalyticalMemberStatus_CategotyNotValid, member["exceptionMessage"]);
            Assert.Equal(Resources.ElementValidForAnalyticalPanelStatus_CategotyNotValid, RevitElement.IsValidForAnalyticalPanel(level)["exceptionMessage"]);

            var inPlaceType = model.Document.AddElement(new FamilySymbol(BuiltInCategory.OST_StructuralColumns, 1, 1) { Family = new Family { IsInPlace = true } });
            var inPlace = model.Document.AddElement(new FamilyInstance(inPlaceType, Model.At(3, 3, 0), model.Ground, model.Roof)).ToDSType(true);
            var result = RevitElement.IsValidForAnalyticalMember(inPlace);
            Assert.False((bool)result["bool"]);
            // The message joins the no-actual-location status and the in-place-column reason with
            // a newline.
            Assert.Equal(Resources.ElementValidForAnalyticalMemberStatus_HasNoActualLocation + "\n" + Resources.ColumnIsInPlaceModel, result["exceptionMessage"]);
            Assert.False((bool)RevitElement.HasActualLocation(inPlace)["bool"]);
            // ByElement throws instead of creating a member for an element without an actual
            // location.
            Assert.Throws<System.ArgumentException>(() => AnalyticalMember.ByElement(inPlace));

            // Valid elements serve as the positive cases for both checks.
            Assert.True((bool)RevitElement.IsValidForAnalyticalMember(model.Beams["1"].ToDSType(true))["bool"]);
            Assert.True((bool)RevitElement.IsValidForAnalyticalPanel(model.Wall.ToDSType(true))["bool"]);
        }

        [Fact]
        public void CurvesAndSurfacesAreCheckedForAnalyticalUse()
        {
            new Model();
            // An arc and a closing line form a closed loop, which is refused with the R120
            // message. The open straight line below is accepted.
            var closed = DS.PolyCurve.ByJoinedCurves(new DS.Curve[]
            {
                DS.Arc.ByThreePoints(DS.Point.ByCoordinates(0, 0), DS.Point.ByCoordinates(1, 1), DS.Point.ByCoordinates(2, 0)),
                DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(2, 0), DS.Point.ByCoordinates(0, 0)),
            });
            var curve = Geometry.Curve.IsValidForAnalyticalMember(closed);
            Assert.False((bool)curve["bool"]);
            Assert.Equal(Resources.R120, curve["exceptionMessage"]);
            Assert.True((bool)Geometry.Curve.IsValidForAnalyticalMember(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0, 0), DS.Point.ByCoordinates(2, 0)))["bool"]);

            // A hole with an edge shorter than Revit accepts: the panel is valid only when its openings are not checked.
            var outer = DS.PolyCurve.ByJoinedCurves(Rectangle(0, 0, 4, 4, 0).PerimeterCurves());
            // The edge from (2, 1) to (2, 1.0005) is 0.0005 long.
            var hole = DS.PolyCurve.ByJoinedCurves(DS.Surface.ByPerimeterPoints(new[]
            {
                DS.Point.ByCoordinates(1, 1), DS.Point.ByCoordinates(2, 1), DS.Point.ByCoordinates(2, 1.0005), DS.Point.ByCoordinates(1, 2),
            }).PerimeterCurves());
            // The patch is trimmed with the outer loop and the hole, leaving a square with one
            // hole.
            var withHole = DS.Surface.ByPatch(outer).TrimWithEdgeLoops(new[] { outer, hole });
            // The second argument turns the opening checks on (true) or off (false).
            Assert.False((bool)Geometry.Surface.IsValidForAnalyticalPanel(withHole, true)["bool"]);
            Assert.True((bool)Geometry.Surface.IsValidForAnalyticalPanel(withHole, false)["bool"]);
        }

        [Fact]
        public void GeometricalDataGivesSectionDepthAsThicknessAndPlanWidthAsWidth()
        {
            var model = new Model();
            // The same dictionary is passed to every call, keyed by element id.
            var data = new Dictionary<long, Utilities.ElementGeometricalData>();

            // For beam "1", thickness is its 0.5 section depth and width is its 0.3 plan width.
            Assert.Equal(Model.Ft(0.5), Utilities.ElementGeometricalData.GetThickness(model.Beams["1"], data), 9);
            Assert.Equal(Model.Ft(0.3), Utilities.ElementGeometricalData.GetWidth(model.Beams["1"], data), 9);
            Assert.Equal(Model.Ft(0.2), Utilities.ElementGeometricalData.GetThickness(model.Wall, data), 9);
            Assert.Equal(Model.Ft(0.25), Utilities.ElementGeometricalData.GetThickness(model.Floor, data), 9);
            // A level has no thickness, so the call returns -1.
            Assert.Equal(-1, Utilities.ElementGeometricalData.GetThickness(model.Roof, data));
        }

        [Fact]
        public void MetresAndFeetDocumentsGiveTheSameRevitGeometry()
        {
            var line = DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0, 0, 3), DS.Point.ByCoordinates(6, 0, 3));
            new Model();
            // The first member is created in the document set up by new Model(). The second is
            // created after switching to a feet document.
            var inMetres = AnalyticalMember.ByCurve(line).InternalElement as Autodesk.Revit.DB.Structure.AnalyticalMember;

            TestDocument.Create(UnitTypeId.Feet);
            // This is the same 6 m line written in feet, so both members should match in Revit's
            // internal coordinates.
            var feet = DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0, 0, Model.Ft(3)), DS.Point.ByCoordinates(Model.Ft(6), 0, Model.Ft(3)));
            var inFeet = AnalyticalMember.ByCurve(feet).InternalElement as Autodesk.Revit.DB.Structure.AnalyticalMember;

            Assert.True(inMetres.GetCurve().GetEndPoint(1).IsAlmostEqualTo(inFeet.GetCurve().GetEndPoint(1)));
            // The length comes out as 6 m expressed in internal feet.
            Assert.Equal(Model.Ft(6), inFeet.GetCurve().Length, 9);
        }
    }
}
