// The host's part: builds a small model in the stand-in Revit document and runs the library's nodes
// in the order a Dynamo graph does, printing what they return.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using AnalyticalAutomation.AnalyticalAdjustment;
using AnalyticalAutomation.AnalyticalElements;
using AnalyticalElement = AnalyticalAutomation.AnalyticalElements.AnalyticalElement;
using AnalyticalOpening = AnalyticalAutomation.AnalyticalElements.AnalyticalOpening;
using AnalyticalAutomation.InPlanAlignment;
using AnalyticalAutomation.Utilities;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Revit.Elements;
using RevitElement = AnalyticalAutomation.RevitElements.Element;
using DS = Autodesk.DesignScript.Geometry;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// The steps share one model, so their order matters. Alignment adds a post, a wall and a
        /// roof, and creates analytical elements that later steps find in the document. Adjustment
        /// and Evaluation then add their own elements and analytical members to the same model.
        /// </summary>
        public static void Main()
        {
            // The invariant culture makes formats such as {Area:0.###} print '.' as the decimal
            // point.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // The constructor makes this model's document the current one, and every later step
            // depends on that.
            var model = new Model();

            RulesAndPriorities();
            Alignment(model);
            ProjectUnits();
            var analyticalElements = AnalyticalElements(model);
            Adjustment(model, analyticalElements);
            Evaluation(model, analyticalElements);
            PhysicalElements(model, analyticalElements);
        }

        /// <summary>
        /// The leading "\n" leaves a blank line before each heading.
        /// </summary>
        private static void Title(string text) => Console.WriteLine($"\n== {text} ==");

        private static void RulesAndPriorities()
        {
            Title("Rules and priorities");
            var priorities = Priorities.CombinePriorities(
                Priorities.BringCategoryToFront(AnalyticalStructuralRole.StructuralRoleBeam),
                Priorities.SendCategoryToBack(AnalyticalStructuralRole.StructuralRoleColumn));
            var ruleSet = Rules.CombineRules(
                Rules.SnapToClosestLevel(0.1, true),
                Rules.SnapToClosestGrid(0.05),
                Rules.ElementToElement(0.2, priorities),
                Rules.AllowMiddleConnectionsToCurves(),
                Rules.KeepVerticalityOfElements(false),
                Rules.EmptyRule());
            foreach (var rule in ruleSet.AdjustmentRules)
            {
                // Rules built without priorities have no PrioritySet, and they print a count of 0.
                Console.WriteLine($"rule {rule.Type} tolerance {rule.Tolerance} priorities {rule.PrioritySet?.AdjustmentPriorities.Count ?? 0}");
            }
            foreach (var priority in priorities.AdjustmentPriorities)
            {
                Console.WriteLine($"priority {priority.Type} role {priority.StructuralRole}");
            }
        }

        private static void ProjectUnits()
        {
            Title("Project length units");
            Console.WriteLine($"project length unit {UnitsUtilities.GetCurrentProjectLengthUnit()}");
            Console.WriteLine($"250 mm in the project unit: {UnitsUtilities.ConvertToCurrentProjectLengthUnit(250, UnitTypeId.Millimeters.TypeId)}");
        }

        private static string Describe(AnalyticalElement element)
        {
            // Elements that are neither members nor panels get empty geometry text.
            string geometry = element is AnalyticalAutomation.AnalyticalElements.AnalyticalMember member
                ? $"curve {member.Curve} role {member.StructuralRole}"
                : element is AnalyticalAutomation.AnalyticalElements.AnalyticalPanel panel
                    ? $"surface of {panel.Surface.PerimeterCurves().Length} edges, area {panel.Surface.Area:0.###} m2, openings {panel.Openings.Length}, role {panel.StructuralRole}"
                    : string.Empty;
            // Reads the physical element associated through the manager of the analytical
            // element's own document.
            var associated = Autodesk.Revit.DB.Structure.AnalyticalToPhysicalAssociationManager
                .GetAnalyticalToPhysicalAssociationManager(element.InternalElement.Document).GetAssociatedElementId(element.InternalElement.Id);
            return $"analytical {element.Id} {geometry} associated with {associated}";
        }

        private static List<AnalyticalElement> AnalyticalElements(Model model)
        {
            Title("Analytical elements from the Revit model");
            var physical = model.Columns.Values.Concat<Autodesk.Revit.DB.Element>(model.Beams.Values)
                .Concat(new Autodesk.Revit.DB.Element[] { model.Wall, model.Floor })
                .Select(e => e.ToDSType(true)).ToList();
            foreach (var element in physical)
            {
                var linear = RevitElement.IsValidForAnalyticalMember(element);
                var planar = RevitElement.IsValidForAnalyticalPanel(element);
                var location = RevitElement.HasActualLocation(element);
                // Each check returns a dictionary whose "bool" entry holds the verdict.
                Console.WriteLine($"{element.InternalElement.Category.Name} {element.Id}: member {linear["bool"]}, panel {planar["bool"]}, actual location {location["bool"]}");
            }

            var geometry = physical.Select(e => RevitElement.GetActualLocation(e, out _, out _)).ToList();
            // The geometry list is index-aligned with physical, one actual location per element.
            var analytical = AnalyticalElement.CreateAnalyticalElements(physical, geometry);
            foreach (var element in analytical)
            {
                Console.WriteLine(Describe(element));
            }

            // Finds beam 2 by reference to the model's instance.
            var beam = physical.First(e => e.InternalElement == model.Beams["2"]);
            var again = AnalyticalAutomation.AnalyticalElements.AnalyticalMember.ByElement(beam);
            // The member count in the document shows whether ByElement on an already converted
            // beam adds another member.
            Console.WriteLine($"ByElement again on beam {beam.Id}: member {again.Id}, members in the document {new Autodesk.Revit.DB.FilteredElementCollector(model.Document).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalMember)).GetElementCount()}");
            again.SetStructuralRole(Autodesk.Revit.DB.Structure.AnalyticalStructuralRole.StructuralRoleColumn);
            Console.WriteLine($"role set: {again.StructuralRole}");
            // With addAssociation false the member starts unassociated, and the same line then
            // associates it to compare HasAssociation before and after.
            var unassociated = AnalyticalAutomation.AnalyticalElements.AnalyticalMember.ByElement(beam, addAssociation: false);
            Console.WriteLine($"ByElement on beam {beam.Id} with addAssociation false: member {unassociated.Id} associated {AnalyticalElement.HasAssociation(unassociated)}, after AssociateElement {AnalyticalElement.HasAssociation(unassociated.AssociateElement(beam))}");
            var floor = physical.Last();
            var panel = AnalyticalAutomation.AnalyticalElements.AnalyticalPanel.ByElement(floor);
            Console.WriteLine($"ByElement again on floor {floor.Id}: panel {panel.Id} associated {AnalyticalElement.HasAssociation(panel)}, panels in the document {new Autodesk.Revit.DB.FilteredElementCollector(model.Document).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalPanel)).GetElementCount()}");

            // By the model's outlines the floor is 6 × 5 m = 30 m², while the wall is 5.6 × 3 m =
            // 16.8 m², so an area above 20 picks the floor's panel.
            var floorPanel = analytical.OfType<AnalyticalAutomation.AnalyticalElements.AnalyticalPanel>().First(p => p.Surface.Area > 20);
            // A 1 × 0.5 m opening, 0.5 m², at z = 3 m in the floor's plane.
            floorPanel.AddOpeningsBySurfaces(new List<DS.Surface>
            {
                DS.Surface.ByPerimeterPoints(new[] { DS.Point.ByCoordinates(4, 1, 3), DS.Point.ByCoordinates(5, 1, 3), DS.Point.ByCoordinates(5, 1.5, 3), DS.Point.ByCoordinates(4, 1.5, 3) }),
            });
            foreach (var opening in floorPanel.Openings)
            {
                Console.WriteLine($"opening {opening.Id}: area {opening.Surface.Area:0.###} m2");
            }
            // Removes whichever opening the panel lists last.
            floorPanel.RemoveOpenings(new List<AnalyticalOpening> { floorPanel.Openings.Last() });
            Console.WriteLine($"openings after removing one: {floorPanel.Openings.Length}");

            // The arc passes through (0, 0), (1, 1) and (2, 0), a half circle of radius 1 about
            // (1, 0). The line back to (0, 0) closes it into a single closed curve.
            var circle = DS.PolyCurve.ByJoinedCurves(new DS.Curve[]
            {
                DS.Arc.ByThreePoints(DS.Point.ByCoordinates(0, 0), DS.Point.ByCoordinates(1, 1), DS.Point.ByCoordinates(2, 0)),
                DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(2, 0), DS.Point.ByCoordinates(0, 0)),
            });
            var valid = AnalyticalAutomation.Geometry.Curve.IsValidForAnalyticalMember(circle);
            // Prints the verdict together with the message stored under "exceptionMessage".
            Console.WriteLine($"closed curve valid for an analytical member: {valid["bool"]} ({valid["exceptionMessage"]})");
            return analytical;
        }
    }
}
