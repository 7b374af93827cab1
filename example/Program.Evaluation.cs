// The host's part for the evaluation jobs: the connectivity of the analytical nodes, analytical against physical elements and
// the alignment checks, run on the model's analytical elements; prints what each node returns and each report file's text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnalyticalAutomation.EvaluateConnectivity;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Revit.Elements;
using AnalyticalElement = AnalyticalAutomation.AnalyticalElements.AnalyticalElement;
using DS = Autodesk.DesignScript.Geometry;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// Adds what the evaluation nodes look for to the model: a boundary condition at column A1's base, a level at 6 m and a
        /// column on top of A1 up to it whose analytical member is shifted 0.3 m in x and y and stops at 5.8 m (a node off its
        /// level), and hides level 0 in the active view. Returns the analytical elements with the new column's.
        /// </summary>
        public static List<AnalyticalElement> EvaluationModel(Model model, List<AnalyticalElement> analytical)
        {
            var doc = model.Document;
            // Looks up the analytical element associated with column A1, so the boundary condition
            // goes on the analytical side.
            var manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(doc);
            var columnA1 = manager.GetAssociatedElementId(model.Columns["A1"].Id);
            // Placed at (0, 0, 0), the base of A1.
            doc.AddElement(new BoundaryConditions(columnA1, Model.At(0, 0, 0)));

            var top = doc.AddElement(new Autodesk.Revit.DB.Level { Name = "Level 2", Elevation = Model.Ft(6) });
            // The new column stands at (0, 0) on top of A1 and runs from level 1 to level 2.
            var upper = doc.AddElement(new FamilyInstance(model.ColumnType, Model.At(0, 0, 0), model.Roof, top)).ToDSType(true);
            // The line starts and ends at 0.3 m off in x and y and ends at 5.8 m, 0.2 m below
            // level 2's 6 m.
            var shifted = DS.Line.ByStartPointEndPoint(DS.Point.ByCoordinates(0.3, 0.3, 3), DS.Point.ByCoordinates(0.3, 0.3, 5.8));
            doc.ActiveView.HideElements(new List<ElementId> { model.Ground.Id });
            // Concat builds a new list, so the caller's list is left as it was.
            return analytical.Concat(AnalyticalElement.CreateAnalyticalElements(new List<Revit.Elements.Element> { upper }, new List<DS.Geometry> { shifted })).ToList();
        }

        /// <summary>
        /// A null collection prints as "null" rather than throwing.
        /// </summary>
        private static string Ids(IEnumerable<ElementId> ids) => ids == null ? "null" : $"[{string.Join(", ", ids)}]";

        private static string Groups(List<List<ElementId>> groups) => groups == null ? "null" : $"[{string.Join(", ", groups.Select(Ids))}]";

        private static void PrintFile(string path)
        {
            Console.WriteLine($"--- {Path.GetFileName(path)}");
            // The "(no file)" text carries its own line break because Console.Write adds none.
            Console.Write(File.Exists(path) ? File.ReadAllText(path) : "(no file)\n");
        }

        private static void Evaluation(Model model, List<AnalyticalElement> analyticalElements)
        {
            Title("Evaluate the analytical model");
            var analytical = EvaluationModel(model, analyticalElements).Cast<Revit.Elements.Element>().ToList();
            var doc = model.Document;
            // The "N" format gives the Guid without hyphens, and a fresh Guid keeps each run's
            // reports apart. The folder is deleted with all its files at the end.
            var folder = Path.Combine(Path.GetTempPath(), "AnalyticalAutomation-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            // Every ReferencePoint in the document is taken as an analytical node.
            var nodes = new FilteredElementCollector(doc).OfClass(typeof(ReferencePoint)).Select(e => e.ToDSType(true)).ToList();
            // A node counts as unconnected when its EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL parameter
            // reads 0.
            var unconnected = nodes.Where(n => n.InternalElement.get_Parameter(BuiltInParameter.EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL).AsInteger() == 0).ToList();
            Console.WriteLine($"analytical nodes {nodes.Count}, unconnected {Ids(unconnected.Select(n => n.InternalElement.Id))}");

            var needBC = EvaluateConnectivity.FindElementsThatNeedBC(nodes);
            foreach (var pair in needBC)
            {
                Console.WriteLine($"FindElementsThatNeedBC {pair.Key}: {Ids(pair.Value)}");
            }
            // 60 mm in internal feet (about 0.197 ft). The same value goes to FindCloseNodes and
            // to both reports.
            double tolerance = Model.Ft(0.06);
            var closeNodes = EvaluateConnectivity.FindCloseNodes(nodes, tolerance);
            Console.WriteLine($"FindCloseNodes (60 mm): {Groups(closeNodes)}");
            var beamOnFloor = EvaluateConnectivity.BeamNodeOnFloorWithoutSupport(nodes);
            Console.WriteLine($"BeamNodeOnFloorWithoutSupport: {Groups(beamOnFloor)}");
            // Only the unconnected nodes are passed in.
            var closeElements = EvaluateConnectivity.FindCloseAnalyticalElements(unconnected);
            Console.WriteLine($"FindCloseAnalyticalElements: {Groups(closeElements)}");
            // The panels are the analytical elements whose Revit element is an AnalyticalPanel.
            var panels = analytical.Where(e => e.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalPanel).ToList();
            var openingNodes = EvaluateConnectivity.CountOpeningNodes(panels);
            Console.WriteLine($"CountOpeningNodes: {Ids(openingNodes)}");
            var floorCorners = EvaluateConnectivity.CountUnconnectedFloorCorners(panels);
            Console.WriteLine($"CountUnconnectedFloorCorners: {Ids(floorCorners)}");

            var report = Path.Combine(folder, "connectivity.txt");
            EvaluateConnectivity.WriteConnectivityReport(unconnected.Count, needBC, closeNodes, closeElements, beamOnFloor, tolerance, report);
            PrintFile(report);
            var raport = Path.Combine(folder, "model-connectivity.txt");
            var data = EvaluateConnectivity.AnalyticalModelConnectivityRaport(nodes, unconnected, closeElements, needBC, closeNodes, openingNodes, floorCorners, tolerance, true, raport);
            foreach (var pair in data)
            {
                // List values are joined with " | "; other values print as they are.
                Console.WriteLine($"data {pair.Key}: {(pair.Value is List<string> list ? string.Join(" | ", list) : pair.Value)}");
            }
            PrintFile(raport);

            var log = Path.Combine(folder, "analytical-physical.log");
            EvaluateConnectivity.EvaluateAnalyticalElement(analytical, log);
            PrintFile(log);
            // The count is taken before the display run so the line below shows how many direct
            // shapes that run adds.
            int shapes = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).GetElementCount();
            EvaluateConnectivity.EvaluateAnalyticalElement(analytical.Take(1).ToList(), Path.Combine(folder, "display.log"), true);
            // Takes the last DirectShape the collector yields. Last throws if there is none.
            var shape = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Last();
            var color = doc.ActiveView.GetElementOverrides(shape.Id).SurfaceForegroundPatternColor;
            Console.WriteLine($"displaySolid: direct shapes {shapes} -> {new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).GetElementCount()}, " +
                $"{shape.Category.Name} {shape.get_BoundingBox(null).Min} - {shape.get_BoundingBox(null).Max}, colour ({color.Red}, {color.Green}, {color.Blue})");

            var vertical = Path.Combine(folder, "vertical.log");
            var nonVertical = EvaluateAlignment.EvaluateVerticalAlignment(analytical, vertical);
            Console.WriteLine($"EvaluateVerticalAlignment returned {nonVertical.Count} elements");
            PrintFile(vertical);
            var levels = Path.Combine(folder, "levels.log");
            EvaluateAlignment.EvaluateLevelAlignment(analytical, levels);
            PrintFile(levels);
            Directory.Delete(folder, true);
        }
    }
}
