// The host's part for job 3: adjusting the analytical model by rules and priorities, run on the model's analytical elements
// with a secondary beam added a little below level 1 and short of its supports, and a non-structural level beside level 1.
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyticalAutomation.AnalyticalAdjustment;
using Autodesk.Revit.DB;
using Revit.Elements;
using AnalyticalElement = AnalyticalAutomation.AnalyticalElements.AnalyticalElement;
using AnalyticalMember = AnalyticalAutomation.AnalyticalElements.AnalyticalMember;
using AnalyticalPanel = AnalyticalAutomation.AnalyticalElements.AnalyticalPanel;
using RevitElement = AnalyticalAutomation.RevitElements.Element;
using DS = Autodesk.DesignScript.Geometry;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// Adds a non-structural level at 2.95 m and a secondary beam along y = 2.5 m at 2.97 m, from 30 mm off beam A to 30 mm
        /// short of beam B, with its analytical member. Returns the beam.
        /// </summary>
        public static FamilyInstance AddSecondaryBeam(Model model, out AnalyticalElement analytical)
        {
            model.Document.AddElement(new Autodesk.Revit.DB.Level { Name = "Level 1 finish", Elevation = Model.Ft(2.95), IsStructural = false });
            return AddBeam(model, Model.At(0.03, 2.5, 2.97), Model.At(5.98, 2.5, 2.97), out analytical);
        }

        /// <summary>Adds a beam of the model's beam type on level 1 with its analytical member. Returns the beam.</summary>
        private static FamilyInstance AddBeam(Model model, XYZ start, XYZ end, out AnalyticalElement analytical)
        {
            var beam = model.Document.AddElement(new FamilyInstance(model.BeamType, Line.CreateBound(start, end), model.Roof));
            var element = beam.ToDSType(true);
            analytical = AnalyticalElement.CreateAnalyticalElements(new List<Revit.Elements.Element> { element }, new List<DS.Geometry> { RevitElement.GetActualLocation(element, out _, out _) }).Single();
            return beam;
        }

        /// <summary>A member's end points or a panel's corners.</summary>
        private static string Nodes(object geometry) => geometry switch
        {
            DS.Curve curve => $"{P(curve.StartPoint)} -> {P(curve.EndPoint)}",
            IEnumerable<DS.Curve> perimeter => string.Join(" ", perimeter.Select(c => P(c.StartPoint))),
            _ => geometry?.ToString() ?? "null",
        };

        private static string Nodes(AnalyticalElement element) =>
            element is AnalyticalMember member ? Nodes(member.Curve) : Nodes(((AnalyticalPanel)element).Surface.PerimeterCurves());

        private static void Adjustment(Model model, List<AnalyticalElement> analyticalElements)
        {
            Title("Adjust the analytical model by rules and priorities");
            var beam = AddSecondaryBeam(model, out var secondary);
            // A brace in plan whose end stops 60 mm short of the secondary beam: the priority decides how it meets it.
            AddBeam(model, Model.At(2, 4, 3), Model.At(3, 2.56, 3), out var brace);
            var elements = analyticalElements.Append(secondary).Append(brace).ToList();
            var before = elements.Select(Nodes).ToList();

            AdjustmentRuleSet RuleSet(AdjustmentPriority priority) => Rules.CombineRules(
                Rules.SnapToClosestLevel(0.05, true),
                Rules.AllowMiddleConnectionsToCurves(),
                Rules.ElementToElement(0.2, priority));
            var withoutPriority = (List<object>)AnalyticalAdjustment.Adjust(elements, RuleSet(null), true)["TargetGeometry"];
            var ruleSet = RuleSet(Priorities.SendElementsToBack(secondary));
            Console.WriteLine($"rules: {string.Join(", ", ruleSet.AdjustmentRules.Select(r => r.Type))}; secondary beam {beam.Id}'s analytical member {secondary.Id} sent to back");
            var adjusted = AnalyticalAdjustment.Adjust(elements, ruleSet);
            Console.WriteLine($"adjusted elements {((List<AnalyticalElement>)adjusted["AnalyticalElements"]).Count}, target geometries {((List<object>)adjusted["TargetGeometry"]).Count}");
            for (int i = 0; i < elements.Count; i++)
            {
                var after = Nodes(elements[i]);
                if (after != before[i])
                {
                    Console.WriteLine($"  analytical {elements[i].Id}: {before[i]}  =>  {after}");
                }
                if (Nodes(withoutPriority[i]) != after)
                {
                    Console.WriteLine($"  the priority changed analytical {elements[i].Id}: {Nodes(withoutPriority[i])} without it, {after} with it");
                }
            }

            var document = elements.Select(Nodes).ToList();
            var preview = AnalyticalAdjustment.Adjust(elements, Rules.SnapToClosestGrid(0.05), true);
            var target = (List<object>)preview["TargetGeometry"];
            Console.WriteLine($"preview of SnapToClosestGrid(0.05): elements written {((List<AnalyticalElement>)preview["AnalyticalElements"]).Count}, target geometries {target.Count}");
            for (int i = 0; i < elements.Count; i++)
            {
                if (Nodes(target[i]) != document[i])
                {
                    Console.WriteLine($"  analytical {elements[i].Id}: target {Nodes(target[i])}, in the document {Nodes(elements[i])}");
                }
            }
            Console.WriteLine($"document unchanged by the preview: {elements.Select(Nodes).SequenceEqual(document)}");
        }
    }
}
