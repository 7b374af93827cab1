// The host's part: the small structural model that the example and the tests build in the stand-in Revit document.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitServices.Persistence;

namespace Example
{
    /// <summary>
    /// A one-bay frame in metres: levels at 0 and 3 m, grids A, B (x = 0, 6 m) and 1, 2 (y = 0, 5 m), four 400x400 columns at
    /// the grid crossings (the one at B1 20 mm off its grids), 300x500 beams joining the column tops along the grids (the one
    /// on grid B stopping 50 mm short of B2), a 200 mm wall along grid 2 and a 250 mm floor at 3 m with a 1 x 1 m opening.
    /// </summary>
    public class Model
    {
        public Document Document { get; }
        public Level Ground { get; }
        public Level Roof { get; }
        public Dictionary<string, Grid> Grids { get; } = new Dictionary<string, Grid>();
        public Material Concrete { get; }
        public FamilySymbol BeamType { get; }
        public FamilySymbol ColumnType { get; }
        public WallType WallType { get; }
        public FloorType FloorType { get; }
        public Dictionary<string, FamilyInstance> Columns { get; } = new Dictionary<string, FamilyInstance>();
        public Dictionary<string, FamilyInstance> Beams { get; } = new Dictionary<string, FamilyInstance>();
        public Wall Wall { get; }
        public Floor Floor { get; }

        /// <summary>Metres to Revit's internal feet.</summary>
        public static double Ft(double metres) => UnitUtils.ConvertToInternalUnits(metres, UnitTypeId.Meters);

        public static XYZ At(double x, double y, double z) => new XYZ(Ft(x), Ft(y), Ft(z));

        /// <summary>A new document in metres, made the graph's current document, holding the model.</summary>
        public Model()
        {
            Document = new Document();
            var units = new Units();
            units.SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.Meters));
            Document.SetUnits(units);
            DocumentManager.Instance.CurrentDBDocument = Document;
            DynamoCoreExtensionsBTsut.Converter.LengthUnitTypeId = null;

            Ground = Document.AddElement(new Level { Name = "Level 0", Elevation = 0, IsStructural = true });
            Roof = Document.AddElement(new Level { Name = "Level 1", Elevation = Ft(3), IsStructural = true });
            Grids["A"] = Document.AddElement(new Grid { Name = "A", Curve = Line.CreateBound(At(0, -1, 0), At(0, 6, 0)) });
            Grids["B"] = Document.AddElement(new Grid { Name = "B", Curve = Line.CreateBound(At(6, -1, 0), At(6, 6, 0)) });
            Grids["1"] = Document.AddElement(new Grid { Name = "1", Curve = Line.CreateBound(At(-1, 0, 0), At(7, 0, 0)) });
            Grids["2"] = Document.AddElement(new Grid { Name = "2", Curve = Line.CreateBound(At(-1, 5, 0), At(7, 5, 0)) });

            Concrete = Document.AddElement(new Material { Name = "Concrete" });
            BeamType = Document.AddElement(new FamilySymbol(BuiltInCategory.OST_StructuralFraming, Ft(0.3), Ft(0.5)) { Name = "B300x500", MaterialId = Concrete.Id });
            ColumnType = Document.AddElement(new FamilySymbol(BuiltInCategory.OST_StructuralColumns, Ft(0.4), Ft(0.4)) { Name = "C400x400", MaterialId = Concrete.Id });
            WallType = Document.AddElement(new WallType(Layers(0.2)) { Name = "Wall 200" });
            FloorType = Document.AddElement(new FloorType(Layers(0.25)) { Name = "Floor 250" });

            Columns["A1"] = Document.AddElement(new FamilyInstance(ColumnType, At(0, 0, 0), Ground, Roof));
            Columns["B1"] = Document.AddElement(new FamilyInstance(ColumnType, At(6.02, 0.02, 0), Ground, Roof));
            Columns["A2"] = Document.AddElement(new FamilyInstance(ColumnType, At(0, 5, 0), Ground, Roof));
            Columns["B2"] = Document.AddElement(new FamilyInstance(ColumnType, At(6, 5, 0), Ground, Roof));

            Beams["1"] = Document.AddElement(new FamilyInstance(BeamType, Line.CreateBound(At(0, 0, 3), At(6.02, 0.02, 3)), Roof));
            Beams["2"] = Document.AddElement(new FamilyInstance(BeamType, Line.CreateBound(At(0, 5, 3), At(6, 5, 3)), Roof));
            Beams["A"] = Document.AddElement(new FamilyInstance(BeamType, Line.CreateBound(At(0, 0, 3), At(0, 5, 3)), Roof));
            Beams["B"] = Document.AddElement(new FamilyInstance(BeamType, Line.CreateBound(At(6.02, 0.02, 3), At(6, 4.95, 3)), Roof));

            Wall = Wall.Create(Document, Line.CreateBound(At(0.2, 5, 0), At(5.8, 5, 0)), WallType.Id, Ground.Id, Ft(3), 0, false, true);
            Wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(Roof.Id);

            var outline = CurveLoop.Create(Polygon(At(0, 0, 3), At(6, 0, 3), At(6, 5, 3), At(0, 5, 3)));
            Floor = Floor.Create(Document, new List<CurveLoop> { outline }, FloorType.Id, Roof.Id);
            var hole = new CurveArray();
            foreach (var curve in Polygon(At(2, 2, 3), At(3, 2, 3), At(3, 3, 3), At(2, 3, 3)))
            {
                hole.Append(curve);
            }
            Document.Create.NewOpening(Floor, hole, true);
        }

        /// <summary>A single structural concrete layer of the given thickness in metres.</summary>
        private CompoundStructure Layers(double thickness) => CompoundStructure.CreateSimpleCompoundStructure(
            new List<CompoundStructureLayer> { new CompoundStructureLayer(Ft(thickness), MaterialFunctionAssignment.Structure, Concrete.Id) });

        /// <summary>The closed polygon through the points.</summary>
        public static List<Curve> Polygon(params XYZ[] points) =>
            points.Select((p, i) => (Curve)Line.CreateBound(p, points[(i + 1) % points.Length])).ToList();
    }
}
