// The host's part for jobs 4 to 10: selection filter, analytical location geometry, geometrical data, in-plan alignment to
// grids, alignment to levels, roof beams and trim/extend, run on the model with a small gable roof added over the bay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnalyticalAutomation.AnalyticalAdjustment;
using AnalyticalAutomation.InPlanAlignment;
using AnalyticalAutomation.Utilities;
using Autodesk.Revit.DB;
using Revit.Elements;
using DS = Autodesk.DesignScript.Geometry;
using Element = Revit.Elements.Element;
using Wall = Autodesk.Revit.DB.Wall;
using Category = Revit.Elements.Category;

namespace Example
{
    /// <summary>The gable roof the example adds over the bay.</summary>
    public class Roof
    {
        /// <summary>
        /// The framing symbol for rafters and purlins: a 100 x 200 section in the model's concrete,
        /// made by AddRoof. The ridge uses the model's 300 x 500 beam type instead.
        /// </summary>
        public FamilySymbol RafterType { get; set; }
        /// <summary>Rafters by name: "S1", "S3", "S5" on the south slope (from beam 1 up to the ridge), "N1", "N3", "N5" on the north slope, at x = 1, 3, 5 m.</summary>
        public Dictionary<string, FamilyInstance> Rafters { get; } = new Dictionary<string, FamilyInstance>();
        /// <summary>
        /// The one beam along x at y = 2.5 m, z = 4.5 m that every rafter runs up to. It stays null
        /// until AddRoof sets it.
        /// </summary>
        public FamilyInstance Ridge { get; set; }
        /// <summary>Purlins by name: "S" and "N", halfway up each slope.</summary>
        public Dictionary<string, FamilyInstance> Purlins { get; } = new Dictionary<string, FamilyInstance>();

        /// <summary>
        /// Rafters, then the ridge, then the purlins: nine elements once AddRoof has filled the
        /// roof. Selection converts them like the model's own elements.
        /// </summary>
        public IEnumerable<Autodesk.Revit.DB.Element> Elements => Rafters.Values.Append(Ridge).Concat(Purlins.Values);
    }

    public static partial class Program
    {
        /// <summary>
        /// Adds a gable roof over the bay (ridge along x at y = 2.5 m, z = 4.5 m; rafters 100x200 at x = 1, 3, 5 m from the eave beams
        /// to the ridge; a purlin halfway up each slope), with a few ends a few centimetres off.
        /// </summary>
        public static Roof AddRoof(Model model)
        {
            var doc = model.Document;
            var roof = new Roof();
            roof.RafterType = doc.AddElement(new FamilySymbol(BuiltInCategory.OST_StructuralFraming, Model.Ft(0.1), Model.Ft(0.2)) { Name = "R100x200", MaterialId = model.Concrete.Id });
            // Places every roof member on level 1 by a straight line, whether sloped or level, so
            // they all share the same level reference.
            FamilyInstance Beam(FamilySymbol type, XYZ a, XYZ b) => doc.AddElement(new FamilyInstance(type, Line.CreateBound(a, b), model.Roof));

            // S1 rises 1.5 m over a 2.5 m run, from beam 1 (y = 0, z = 3) to the ridge (y = 2.5, z
            // = 4.5). S5, N1 and N5 follow the same slope, mirrored for the north side.
            roof.Rafters["S1"] = Beam(roof.RafterType, Model.At(1, 0, 3), Model.At(1, 2.5, 4.5));
            roof.Rafters["S3"] = Beam(roof.RafterType, Model.At(3, 0, 3.02), Model.At(3, 2.46, 4.48));   // short of the ridge, 2 cm above the beam
            roof.Rafters["S5"] = Beam(roof.RafterType, Model.At(5, 0, 3), Model.At(5, 2.5, 4.5));
            roof.Rafters["N1"] = Beam(roof.RafterType, Model.At(1, 5, 3), Model.At(1, 2.5, 4.5));
            roof.Rafters["N3"] = Beam(roof.RafterType, Model.At(3, 5, 3), Model.At(3, 2.53, 4.52));       // 3 cm past the ridge
            roof.Rafters["N5"] = Beam(roof.RafterType, Model.At(5, 5, 3), Model.At(5, 2.5, 4.5));
            // Runs the full 6 m between grids A and B.
            roof.Ridge = Beam(model.BeamType, Model.At(0, 2.5, 4.5), Model.At(6, 2.5, 4.5));
            // Halfway up a slope, y = 1.25 m gives z = 3 + 1.5 × 1.25 / 2.5 = 3.75 m, so both
            // purlins lie in the rafters' planes. Only the south one is pulled off at its end.
            roof.Purlins["S"] = Beam(roof.RafterType, Model.At(1.03, 1.25, 3.75), Model.At(5, 1.25, 3.75));  // 3 cm short of rafter S1
            roof.Purlins["N"] = Beam(roof.RafterType, Model.At(1, 3.75, 3.75), Model.At(5, 3.75, 3.75));
            return roof;
        }

        /// <summary>Adds a column halfway along grid A from 30 mm above level 0 to 40 mm below level 1, and a wall along grid 1 from 40 mm above level 0 to 2.96 m.</summary>
        public static (FamilyInstance post, Wall wall) AddPostAndWallOffTheLevels(Model model)
        {
            // The base offset of 0.03 m and top offset of −0.04 m keep the post's ends off level 0
            // and level 1. It stands on grid A midway between A1 (y = 0) and A2 (y = 5).
            var post = model.Document.AddElement(new FamilyInstance(model.ColumnType, Model.At(0, 2.5, 0), model.Ground, model.Roof, Model.Ft(0.03), Model.Ft(-0.04)));
            // The wall starts 0.04 m above level 0 and is 2.92 m tall, so its top is at 0.04 +
            // 2.92 = 2.96 m. It runs from x = 0.2 to 5.8 m, stopping half a 400 mm column short of
            // each grid crossing.
            var wall = Wall.Create(model.Document, Line.CreateBound(Model.At(0.2, 0, 0), Model.At(5.8, 0, 0)), model.WallType.Id, model.Ground.Id, Model.Ft(2.92), Model.Ft(0.04), false, true);
            return (post, wall);
        }

        /// <summary>
        /// Gives geometry a text form used both for printing and, through Same, for deciding what
        /// changed. Curves show their end points, surfaces their bounding box, and anything else
        /// its ToString or "null".
        /// </summary>
        private static string Show(DS.Geometry geometry)
        {
            switch (geometry)
            {
                case DS.Curve curve:
                    return $"{P(curve.StartPoint)} -> {P(curve.EndPoint)}";
                case DS.Surface surface:
                    var box = surface.BoundingBox;
                    return $"surface {P(box.MinPoint)} .. {P(box.MaxPoint)}";
                default:
                    return geometry?.ToString() ?? "null";
            }
        }

        /// <summary>
        /// Rounds each coordinate to three decimals. Adding 0.0 turns a −0 left by rounding (e.g.
        /// −0.0001) into 0, so it prints as "0". The invariant format keeps '.' as the decimal
        /// point.
        /// </summary>
        private static string P(DS.Point p) => FormattableString.Invariant($"({Math.Round(p.X, 3) + 0.0}, {Math.Round(p.Y, 3) + 0.0}, {Math.Round(p.Z, 3) + 0.0})");

        /// <summary>
        /// Geometries count as equal when they print alike, so shifts that vanish at three decimals
        /// are not reported as changes.
        /// </summary>
        private static bool Same(DS.Geometry a, DS.Geometry b) => Show(a) == Show(b);

        /// <summary>Reads a node's (structuralElements, geometry) outputs and prints the elements whose geometry changed.</summary>
        private static void Changed(Dictionary<string, object> result, ref List<Element> elements, ref List<DS.Geometry> geometry)
        {
            // A lambda cannot use a ref parameter, so the earlier geometry list is copied into a
            // local first.
            var old = geometry;
            // Pairs each id with its earlier geometry by position, so elements and geometry must
            // be index-aligned. Duplicate ids make ToDictionary throw.
            var before = elements.Select((e, i) => (e.Id, old[i])).ToDictionary(x => x.Id, x => x.Item2);
            // Replaces the caller's lists with the node's outputs, so the next step starts from
            // this step's result.
            elements = ((IEnumerable<Element>)result["structuralElements"]).ToList();
            geometry = ((IEnumerable<DS.Geometry>)result["geometry"]).ToList();
            int changed = 0;
            for (int i = 0; i < elements.Count; i++)
            {
                // Matching by id means the node may reorder its output. Elements that were not in
                // the earlier list are neither printed nor counted.
                if (before.TryGetValue(elements[i].Id, out var previous) && !Same(previous, geometry[i]))
                {
                    Console.WriteLine($"  {elements[i].InternalElement.Category.Name} {elements[i].Id}: {Show(previous)}  =>  {Show(geometry[i])}");
                    changed++;
                }
            }
            Console.WriteLine($"  {changed} of {elements.Count} elements changed");
        }

        /// <summary>
        /// Columns, beams, the wall and the floor, then the added elements, each wrapped by
        /// ToDSType(true).
        /// </summary>
        private static List<Element> Selection(Model model, IEnumerable<Autodesk.Revit.DB.Element> added) =>
            model.Columns.Values.Concat<Autodesk.Revit.DB.Element>(model.Beams.Values)
                .Concat(new Autodesk.Revit.DB.Element[] { model.Wall, model.Floor }).Concat(added)
                .Select(e => e.ToDSType(true)).ToList();

        private static string Ids<T>(IEnumerable<T> ids) => "[" + string.Join(", ", ids) + "]";

        /// <summary>Jobs 4 to 10 on the model with the roof, then the analytical elements from the final geometry, then a new selection that recreates all.</summary>
        private static void Alignment(Model model)
        {
            // After the two Prepend calls the added list reads post, wall, then the roof's nine
            // members.
            var (post, wall) = AddPostAndWallOffTheLevels(model);
            var added = AddRoof(model).Elements.Prepend(wall).Prepend(post).ToList();
            Title("Filter for selection (create only new)");
            // The same log path is reused by both FilterForSelection calls.
            string log = Path.Combine(Path.GetTempPath(), "AnalyticalAutomation-alignment.log");
            var selection = Selection(model, added);
            var elements = AnalyticalAdjustment.FilterForSelection(selection, 1, log);
            Console.WriteLine($"{elements.Count} of {selection.Count} selected elements kept; log file {log}");

            Title("Elements' analytical location geometry");
            var categories = new[] { "Structural Columns", "Structural Framing", "Walls", "Floors" }.Select(Category.ByName).ToList();
            var located = AnalyticalAdjustment.GetElementsGeometry(elements, categories);
            // ToList copies the node's lists, so later reassignment through Changed leaves
            // located's own lists untouched for the second trim/extend run.
            elements = ((List<Element>)located["structuralElements"]).ToList();
            var geometry = ((List<DS.Geometry>)located["geometry"]).ToList();
            for (int i = 0; i < elements.Count; i++)
            {
                Console.WriteLine($"  {elements[i].InternalElement.Category.Name} {elements[i].Id}: {Show(geometry[i])}");
            }

            Title("Geometrical data");
            var geomData = AnalyticalAdjustment.ComputeGeometricalData(elements);
            // Keyed by element id, which GetWidth and GetThickness look up. A duplicate id would
            // make ToDictionary throw.
            var dict = geomData.ToDictionary(d => d.Id);
            // Prints one line per geometrical-data key, using the first element in each group.
            foreach (var e in elements.GroupBy(e => ElementGeometricalData.GetGeometricalDataKey(e.InternalElement)).Select(g => g.First()))
            {
                double width = ElementGeometricalData.GetWidth(e.InternalElement, dict);
                // Dividing by Ft(1) turns internal feet back into metres. A negative width is
                // printed as "none".
                Console.WriteLine($"  key {ElementGeometricalData.GetGeometricalDataKey(e.InternalElement)} ({e.InternalElement.Category.Name}): thickness {ElementGeometricalData.GetThickness(e.InternalElement, dict) / Model.Ft(1):0.###} m, width {(width < 0 ? "none" : $"{width / Model.Ft(1):0.###} m")}");
            }

            Title("In-plan alignment to grids");
            var data = AnalyticalInPlanAlignment.ComputeDataForClustering(elements, geometry, geomData);
            var dataPoints = (List<DataPoint>)data["DataPoints"];
            var dirDataPoints = (List<DirDataPoint>)data["DirDataPoints"];
            Console.WriteLine($"data points: {dataPoints.Count} (ids {Ids(dataPoints.Select(d => d.Id))})");
            var clusters = KMeansClustering.ComputeClustersLocations(dataPoints, dirDataPoints, 1, 1);
            var planes = ((IEnumerable<DS.Plane>)clusters["Reference Planes"]).ToList();
            var clusterIds = ((IEnumerable<List<long>>)clusters["Ids"]).ToList();
            // Planes and their id lists are read as index-aligned.
            for (int i = 0; i < planes.Count; i++)
            {
                Console.WriteLine($"  plane origin {P(planes[i].Origin)} normal {planes[i].Normal} ids {Ids(clusterIds[i])}");
            }
            foreach (var line in KMeansClustering.ComputeLinesInElementsBoundaries(geometry, planes))
            {
                Console.WriteLine($"  grid line {Show(line)}");
            }
            var aligned = AnalyticalAdjustment.AlignInPlan(elements, geometry, planes, geomData);
            var alignedIds = (HashSet<long>)aligned["alignedElements"];
            Console.WriteLine($"AlignInPlan: aligned elements {Ids(alignedIds)}");
            // Changed replaces elements and geometry with the aligned output, so
            // ComputeAlignedGeometry works from it together with the aligned ids.
            Changed(aligned, ref elements, ref geometry);
            Console.WriteLine("ComputeAlignedGeometry:");
            Changed(AnalyticalAdjustment.ComputeAlignedGeometry(elements, geometry, alignedIds), ref elements, ref geometry);

            Title("Alignment to levels");
            Changed(AnalyticalAdjustment.AdjustElementsToNearestLevel(1, 1, 1, elements, geometry, 0.1, 0.1, 0.1, geomData), ref elements, ref geometry);

            Title("Inclined roofs");
            var roofs = AnalyticalAdjustment.DetectInclinedRoofs(elements, geometry, geomData);
            // The values have different list and set types (see the casts below), so each is read
            // through the non-generic IEnumerable just for printing.
            foreach (var key in new[] { "Rafters", "HorizontalBracings", "Purlins", "BeamsToBeConnected", "BeamsToBeConnectedEnd", "BeamsSupport", "BeamsFromRoof", "RoofPlanesIds" })
            {
                Console.WriteLine($"  {key}: {Ids(((System.Collections.IEnumerable)roofs[key]).Cast<object>())}");
            }
            foreach (var plane in (List<DS.Plane>)roofs["RoofPlanes"])
            {
                Console.WriteLine($"  roof plane origin {P(plane.Origin)} normal {plane.Normal}");
            }
            Console.WriteLine("AlignBeamsGeometry:");
            // Each value is cast to the exact type read here, so any other collection type in the
            // result throws InvalidCastException.
            Changed(AnalyticalAdjustment.AlignBeamsGeometry(elements, geometry,
                (HashSet<long>)roofs["Rafters"], (HashSet<long>)roofs["HorizontalBracings"], (HashSet<long>)roofs["Purlins"],
                (List<long>)roofs["BeamsToBeConnected"], (List<int>)roofs["BeamsToBeConnectedEnd"], (List<long>)roofs["BeamsSupport"],
                (List<long>)roofs["BeamsFromRoof"], (List<List<int>>)roofs["BeamsPlanesIds"], (List<int>)roofs["RoofPlanesIds"],
                (List<DS.Plane>)roofs["RoofPlanes"], geomData), ref elements, ref geometry);

            Title("Trim or extend framing");
            // Runs on the geometry after in-plan, level and roof alignment.
            Changed(AnalyticalAdjustment.TrimExtendGeometry(elements, geometry, geomData), ref elements, ref geometry);

            Console.WriteLine("TrimExtendGeometry on the geometry as located:");
            // Fresh copies of the geometry as first located. Comparing this run with the one above
            // shows what trim/extend does without the earlier alignment.
            var asLocated = ((List<Element>)located["structuralElements"]).ToList();
            var asLocatedGeometry = ((List<DS.Geometry>)located["geometry"]).ToList();
            Changed(AnalyticalAdjustment.TrimExtendGeometry(asLocated, asLocatedGeometry, geomData), ref asLocated, ref asLocatedGeometry);

            Title("Analytical elements from the aligned geometry");
            // Built from the final elements and geometry left by the trim/extend step.
            var analytical = AnalyticalAutomation.AnalyticalElements.AnalyticalElement.CreateAnalyticalElements(elements, geometry);
            Console.WriteLine($"{analytical.Count} analytical elements created: {Ids(analytical.Select(a => a.Id))}");

            Title("Filter for selection (recreate all)");
            // The physical selection again, followed by the analytical elements just created.
            var withAnalytical = Selection(model, added).Concat(analytical.Select(a => (Element)a)).ToList();
            var recreate = AnalyticalAdjustment.FilterForSelection(withAnalytical, 0, log);
            // Counts analytical members plus panels still in the document after the filter.
            var left = new FilteredElementCollector(model.Document).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalMember)).GetElementCount()
                + new FilteredElementCollector(model.Document).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalPanel)).GetElementCount();
            Console.WriteLine($"{recreate.Count} of {withAnalytical.Count} selected elements kept (analytical ones skipped); analytical elements left in the document: {left}");
        }
    }
}
