/*
 * Checks that the Rules and Priorities factory methods build entries with the expected type and
 * targets, and that CombineRules and CombinePriorities keep argument order while dropping entries
 * that carry nothing. Tests that need Revit elements first call TestDocument.Create, which makes a
 * new document current, then add elements and wrap them with ToDSType so that the factories
 * receive wrapped elements.
 */
using System.Linq;
using AnalyticalAutomation.AnalyticalAdjustment;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Revit.Elements;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;

namespace AnalyticalAutomation.Tests
{
    public class RulesAndPrioritiesTests
    {
        [Fact]
        public void CombineRulesKeepsEveryRuleButTheEmptyOne()
        {
            var doc = TestDocument.Create(UnitTypeId.Meters);
            var level = (Revit.Elements.Level)doc.AddElement(new Autodesk.Revit.DB.Level { Name = "L1", Elevation = 10 }).ToDSType(true);
            var grid = doc.AddElement(new Autodesk.Revit.DB.Grid { Name = "A", Curve = Autodesk.Revit.DB.Line.CreateBound(XYZ.Zero, new XYZ(0, 20, 0)) }).ToDSType(true);

            // Ten arguments go in, but only nine types are expected: EmptyRule adds nothing.
            // Called without arguments, the four Allow/Keep factories produce their Enable
            // variants, in contrast to the false calls in DisabledRulesGiveTheirDisableType.
            var set = Rules.CombineRules(
                Rules.SnapToLevel(level, 0.05), Rules.SnapToClosestLevel(0.2, true), Rules.SnapToGrid(grid),
                Rules.SnapToClosestGrid(), Rules.ElementToElement(), Rules.AllowMiddleConnectionsToCurves(),
                Rules.AllowMiddleConnectionsToSurfaces(), Rules.KeepVerticalityOfElements(), Rules.KeepHorizontalityOfElements(),
                Rules.EmptyRule());

            Assert.Equal(new[]
            {
                AdjustmentRuleType.SnapToLevel, AdjustmentRuleType.SnapToClosestLevel, AdjustmentRuleType.SnapToGrid,
                AdjustmentRuleType.SnapToClosestGrid, AdjustmentRuleType.ElementToElement, AdjustmentRuleType.EnableMiddleConnectionsToCurves,
                AdjustmentRuleType.EnableMiddleConnectionsToSurfaces, AdjustmentRuleType.EnableVerticalityPreservation,
                AdjustmentRuleType.EnableHorizontalityPreservation,
            }, set.AdjustmentRules.Select(r => r.Type));
            // Assert.Same requires the rule to hold the very wrapper that was passed in, not an
            // equal object.
            Assert.Same(level, set.AdjustmentRules[0].Level);
            // The tolerance must come back exactly as given (0.05), even though the document's
            // length unit is meters.
            Assert.Equal(0.05, set.AdjustmentRules[0].Tolerance);
            // The true passed as SnapToClosestLevel's second argument must surface as
            // OnlyStructuralLevels.
            Assert.True(set.AdjustmentRules[1].OnlyStructuralLevels);
            Assert.Same(grid, set.AdjustmentRules[2].Grid);
            // With no arguments, CombineRules must return a set whose list is empty rather than
            // null.
            Assert.Empty(Rules.CombineRules().AdjustmentRules);
        }

        [Fact]
        public void SnapToGridRefusesAnElementThatIsNotAGridAndCombineRulesDropsThatNull()
        {
            var doc = TestDocument.Create(UnitTypeId.Meters);
            // A level is used on purpose here, so that SnapToGrid receives an element of the wrong
            // kind.
            var level = doc.AddElement(new Autodesk.Revit.DB.Level { Name = "L1" }).ToDSType(true);

            Assert.Null(Rules.SnapToGrid(level));
            // The null from the refused SnapToGrid call must be skipped, leaving only the valid
            // rule in the set.
            Assert.Equal(new[] { AdjustmentRuleType.SnapToClosestGrid },
                Rules.CombineRules(Rules.SnapToGrid(level), Rules.SnapToClosestGrid()).AdjustmentRules.Select(r => r.Type));
        }

        [Fact]
        public void ElementToElementWrapsItsPriorities()
        {
            var priority = Priorities.BringCategoryToFront(AnalyticalStructuralRole.StructuralRoleBeam);
            var set = Priorities.CombinePriorities(priority, Priorities.SendCategoryToBack(AnalyticalStructuralRole.StructuralRoleColumn));

            // A single priority must be wrapped in a new set that holds exactly that instance.
            Assert.Same(priority, Rules.ElementToElement(0.3, priority).PrioritySet.AdjustmentPriorities.Single());
            // A priority set must be used as given, not wrapped again.
            Assert.Same(set, Rules.ElementToElement(0.3, set).PrioritySet);
            // With no priority argument, ElementToElement must still supply a set, but an empty
            // one.
            Assert.Empty(Rules.ElementToElement(0.3).PrioritySet.AdjustmentPriorities);
        }

        [Fact]
        public void DisabledRulesGiveTheirDisableType()
        {
            Assert.Equal(AdjustmentRuleType.DisableMiddleConnectionsToCurves, Rules.AllowMiddleConnectionsToCurves(false).Type);
            Assert.Equal(AdjustmentRuleType.DisableMiddleConnectionsToSurfaces, Rules.AllowMiddleConnectionsToSurfaces(false).Type);
            Assert.Equal(AdjustmentRuleType.DisableVerticalityPreservation, Rules.KeepVerticalityOfElements(false).Type);
            Assert.Equal(AdjustmentRuleType.DisableHorizontalityPreservation, Rules.KeepHorizontalityOfElements(false).Type);
        }

        [Fact]
        public void PrioritiesCarryTheirTargets()
        {
            var doc = TestDocument.Create(UnitTypeId.Meters);
            var level = doc.AddElement(new Autodesk.Revit.DB.Level { Name = "L1" }).ToDSType(true);
            // A unit cube is enough, since only identity and flags are checked, not geometry.
            var box = DS.BoundingBox.ByCorners(DS.Point.ByCoordinates(0, 0, 0), DS.Point.ByCoordinates(1, 1, 1));

            var set = Priorities.CombinePriorities(
                Priorities.BringElementsToFront(level), Priorities.BringCategoryToFront(AnalyticalStructuralRole.StructuralRoleFloor),
                Priorities.BringBoundingBoxFront(box, true), Priorities.SendElementsToBack(level),
                Priorities.SendCategoryToBack(AnalyticalStructuralRole.StructuralRoleWall), Priorities.SendBoundingBoxToBack(box));

            // The method BringBoundingBoxFront must yield the type BringBoundingBoxToFront.
            Assert.Equal(new[]
            {
                AdjustmentPriorityType.BringElementsToFront, AdjustmentPriorityType.BringCategoryToFront, AdjustmentPriorityType.BringBoundingBoxToFront,
                AdjustmentPriorityType.SendElementsToBack, AdjustmentPriorityType.SendCategoryToBack, AdjustmentPriorityType.SendBoundingBoxToBack,
            }, set.AdjustmentPriorities.Select(p => p.Type));
            Assert.Same(level, set.AdjustmentPriorities[0].Elements.Single());
            Assert.Equal(AnalyticalStructuralRole.StructuralRoleFloor, set.AdjustmentPriorities[1].StructuralRole);
            // The true passed to BringBoundingBoxFront must surface as InclusiveBoundingBox.
            Assert.True(set.AdjustmentPriorities[2].InclusiveBoundingBox);
            // SendBoundingBoxToBack was called without the flag, so its default must be
            // non-inclusive.
            Assert.False(set.AdjustmentPriorities[5].InclusiveBoundingBox);
            Assert.Empty(Priorities.CombinePriorities().AdjustmentPriorities);
        }
    }
}
