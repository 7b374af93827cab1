// The host's part for job 13: physical elements made again from the analytical ones.
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyticalElement = AnalyticalAutomation.AnalyticalElements.AnalyticalElement;
using Autodesk.Revit.DB.Structure;
using RevitElement = AnalyticalAutomation.RevitElements.Element;
using DS = Autodesk.DesignScript.Geometry;
using DB = Autodesk.Revit.DB;
using Revit.GeometryConversion;

namespace Example
{
    public static partial class Program
    {
        /// <summary>What a physical element made from an analytical one is: category, type, location, level, associated analytical element.</summary>
        public static string DescribePhysical(object result)
        {
            // A result that is not a wrapped Revit element, such as a message returned in place of
            // an element, is printed as text.
            if (!(result is Revit.Elements.Element element)) return $"message: {result}";
            var revit = element.InternalElement;
            // A location curve prints both ends and a location point prints the point; an element
            // with neither prints "no location".
            string location = revit.Location is DB.LocationCurve curve
                ? $"curve {curve.Curve.GetEndPoint(0).ToPoint()} -> {curve.Curve.GetEndPoint(1).ToPoint()}"
                : revit.Location is DB.LocationPoint point ? $"point {point.Point.ToPoint()}" : "no location";
            var box = revit.get_BoundingBox(null);
            // Only host objects such as walls and floors get a count. The flags include
            // rectangular openings but leave out shadows, embedded walls and shared inserts.
            string openings = revit is DB.HostObject host ? $", openings {host.FindInserts(true, false, false, false).Count}" : string.Empty;
            // The association manager gives the id of the analytical element linked to this
            // physical one.
            var associated = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(revit.Document).GetAssociatedElementId(revit.Id);
            return $"{revit.Category.Name} {element.Id} type {revit.Document.GetElement(revit.GetTypeId()).Name}, {location}, box {box.Min.ToPoint()} - {box.Max.ToPoint()}{openings}, " +
                $"level {revit.Document.GetElement(revit.LevelId)?.Name}, associated with analytical {associated}";
        }

        private static void PhysicalElements(Model model, List<AnalyticalElement> analytical)
        {
            Title("Physical elements from analytical ones");
            // The fixed indexes below (members[4], members[6], panels[0]) depend on the order in
            // which the analytical list was built.
            var members = analytical.OfType<AnalyticalAutomation.AnalyticalElements.AnalyticalMember>().ToList();
            var panels = analytical.OfType<AnalyticalAutomation.AnalyticalElements.AnalyticalPanel>().ToList();

            // Adds an opening 1 m wide and 1.5 m high in the plane y = 5 m, from x 2 to 3 m and z
            // 0.5 to 2 m, in the model's metres.
            panels[0].AddOpeningsBySurfaces(new List<DS.Surface>
            {
                DS.Surface.ByPerimeterPoints(new[] { DS.Point.ByCoordinates(2, 5, 0.5), DS.Point.ByCoordinates(3, 5, 0.5), DS.Point.ByCoordinates(3, 5, 2), DS.Point.ByCoordinates(2, 5, 2) }),
            });
            // Deleting the physical beam and wall leaves their analytical member and panel with no
            // physical element, so the loops below must make new ones.
            model.Document.Delete(new List<DB.ElementId> { model.Beams["1"].Id, model.Wall.Id });
            Console.WriteLine($"deleted beam {model.Beams["1"].Id} and wall {model.Wall.Id}; their analytical member {members[4].Id} and panel {panels[0].Id} stay");

            // The member now runs 5 m along y at x = 0.5 m and z = 3 m, so its new physical
            // element should follow this curve.
            members[6].SetCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0.5, 0, 3), DS.Point.ByCoordinates(0.5, 5, 3)));
            Console.WriteLine($"moved member {members[6].Id} to {members[6].Curve}");

            foreach (var member in members)
            {
                Console.WriteLine($"ByAnalyticalMember({member.Id}): {DescribePhysical(RevitElement.ByAnalyticalMember(member))}");
            }
            foreach (var panel in panels)
            {
                Console.WriteLine($"ByAnalyticalPanel({panel.Id}): {DescribePhysical(RevitElement.ByAnalyticalPanel(panel))}");
            }

            // A member made from a bare curve, 3 m along y = 1 m at z = 3 m, has no section type
            // assigned.
            var unsized = AnalyticalAutomation.AnalyticalElements.AnalyticalMember.ByCurve(DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(1, 1, 3), DS.Point.ByCoordinates(4, 1, 3)));
            Console.WriteLine($"ByAnalyticalMember({unsized.Id}) without a section type: {DescribePhysical(RevitElement.ByAnalyticalMember(unsized))}");
        }
    }
}
