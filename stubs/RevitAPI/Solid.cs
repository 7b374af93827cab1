// Stand-in for the Revit API (Autodesk.Revit.DB): element geometry as polyhedral solids with planar faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject { }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    /// <summary>What get_Geometry returns; the stand-in always gives the full model geometry.</summary>
    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    /// <summary>The geometry of an element: solids for physical elements, curves for analytical ones.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }

        internal static IEnumerable<XYZ> Vertices(GeometryObject geometryObject) =>
            geometryObject is Solid solid ? solid.Vertices : geometryObject is Curve curve ? curve.Tessellate()
            : geometryObject is GeometryInstance instance ? instance.GetInstanceGeometry().SelectMany(Vertices) : Enumerable.Empty<XYZ>();

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family instance's geometry as the instance's element geometry holds it, nested in this.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement geometry;

        internal GeometryInstance(IEnumerable<GeometryObject> objects) { geometry = new GeometryElement(objects); }

        /// <summary>The nested geometry in model coordinates.</summary>
        public GeometryElement GetInstanceGeometry() => geometry;
    }

    /// <summary>A closed polyhedron; its faces are planar polygons, possibly with holes.</summary>
    public partial class Solid : GeometryObject
    {
        private readonly List<PlanarFace> faces;
        private readonly List<Edge> edges;

        internal Solid(List<List<List<XYZ>>> faceLoops)
        {
            // Orient every loop outward: the signed volume must be positive.
            if (SignedVolume(faceLoops) < 0)
            {
                faceLoops = faceLoops.Select(face => face.Select(loop => Enumerable.Reverse(loop).ToList()).ToList()).ToList();
            }
            Volume = SignedVolume(faceLoops);

            var unique = new Dictionary<string, Edge>();
            faces = new List<PlanarFace>();
            foreach (var face in faceLoops)
            {
                var loops = new List<List<Edge>>();
                foreach (var loop in face)
                {
                    var loopEdges = new List<Edge>();
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var a = loop[i];
                        var b = loop[(i + 1) % loop.Count];
                        if (a.DistanceTo(b) < 1e-9) continue;
                        var edge = new Edge(Line.CreateBound(a, b));
                        loopEdges.Add(edge);
                        string key = string.Join("|", new[] { Key(a), Key(b) }.OrderBy(k => k, StringComparer.Ordinal));
                        if (!unique.ContainsKey(key)) unique.Add(key, edge);
                    }
                    loops.Add(loopEdges);
                }
                faces.Add(new PlanarFace(face, loops));
            }
            edges = unique.Values.ToList();
        }

        private static string Key(XYZ p) => string.Format(CultureInfo.InvariantCulture, "{0:0.000000},{1:0.000000},{2:0.000000}", p.X, p.Y, p.Z);

        /// <summary>The volume of the region the loops bound, from the tetrahedra they make with the origin; their orientation gives the sign.</summary>
        private static double SignedVolume(List<List<List<XYZ>>> faceLoops)
        {
            double volume = 0;
            foreach (var loop in faceLoops.SelectMany(face => face))
            {
                for (int i = 1; i + 1 < loop.Count; i++)
                {
                    var a = loop[0]; var b = loop[i]; var c = loop[i + 1];
                    volume += a.DotProduct(b.CrossProduct(c)) / 6;
                }
            }
            return volume;
        }

        internal IEnumerable<XYZ> Vertices => faces.SelectMany(f => f.Polygons.SelectMany(p => p));

        public FaceArray Faces => new FaceArray(faces.Cast<Face>().ToList());

        public EdgeArray Edges => new EdgeArray(edges);

        public double Volume { get; }

    }

    public abstract class Face : GeometryObject
    {
        internal Face(List<List<Edge>> loops) { Loops = loops; }

        internal List<List<Edge>> Loops { get; }

        public IList<CurveLoop> GetEdgesAsCurveLoops() => Loops.Select(l => CurveLoop.Create(l.Select(e => e.AsCurve()).ToList())).ToList();

        public abstract double Area { get; }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(List<List<XYZ>> polygons, List<List<Edge>> loops) : base(loops)
        {
            Polygons = polygons;
            var newell = GeometryMath.Newell(polygons[0]);
            FaceNormal = newell.Normalize();
            Origin = polygons[0][0];
            XVector = loops[0].Count > 0 ? ((Line)loops[0][0].AsCurve()).Direction : XYZ.BasisX;
            YVector = FaceNormal.CrossProduct(XVector);
            Area = newell.GetLength() / 2 - polygons.Skip(1).Sum(p => GeometryMath.Newell(p).GetLength() / 2);
        }

        internal List<List<XYZ>> Polygons { get; }

        /// <summary>The unit normal, pointing out of the solid.</summary>
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area { get; }
    }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;

        internal Edge(Curve curve) { this.curve = curve; }

        public Curve AsCurve() => curve;

        /// <summary>The point at a normalised parameter (0 at the start, 1 at the end).</summary>
        public XYZ Evaluate(double parameter) => curve.Evaluate(parameter, true);

        public IList<XYZ> Tessellate() => curve.Tessellate();
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> edges;

        internal EdgeArray(List<Edge> edges) { this.edges = edges; }

        public bool IsEmpty => edges.Count == 0;
        public IEnumerator GetEnumerator() => edges.GetEnumerator();
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> faces;

        internal FaceArray(List<Face> faces) { this.faces = faces; }

        public IEnumerator GetEnumerator() => faces.GetEnumerator();
    }

    /// <summary>Builds the stand-in's solids (not a Revit type).</summary>
    internal static class SolidBuilder
    {
        /// <summary>A prism: a planar polygon (the first loop; the others are holes in it) swept along a vector.</summary>
        public static Solid Extrude(IList<IList<XYZ>> loops, XYZ vector)
        {
            var outer = loops[0];
            var normal = GeometryMath.Newell(outer);
            // Outer loop counterclockwise and holes clockwise around the vector's side of the polygon.
            var oriented = loops.Select((loop, i) =>
            {
                bool ccw = GeometryMath.Newell(loop).DotProduct(vector) > 0;
                bool wantCcw = i == 0;
                return ccw == wantCcw ? loop.ToList() : loop.Reverse().ToList();
            }).ToList();
            if (normal.DotProduct(vector) == 0) throw new ArgumentException("The sweep is parallel to the polygon.");

            var faces = new List<List<List<XYZ>>>
            {
                oriented.Select(l => Enumerable.Reverse(l).ToList()).ToList(),
                oriented.Select(l => l.Select(p => p + vector).ToList()).ToList(),
            };
            foreach (var loop in oriented)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = loop[i];
                    var b = loop[(i + 1) % loop.Count];
                    faces.Add(new List<List<XYZ>> { new List<XYZ> { a, b, b + vector, a + vector } });
                }
            }
            return new Solid(faces);
        }

        /// <summary>A sweep of a polygon section through a chain of sections with the same number of corners.</summary>
        public static Solid Sweep(IList<IList<XYZ>> sections)
        {
            var faces = new List<List<List<XYZ>>>
            {
                new List<List<XYZ>> { sections[0].Reverse().ToList() },
                new List<List<XYZ>> { sections[sections.Count - 1].ToList() },
            };
            for (int s = 0; s + 1 < sections.Count; s++)
            {
                var a = sections[s];
                var b = sections[s + 1];
                for (int k = 0; k < a.Count; k++)
                {
                    int k1 = (k + 1) % a.Count;
                    faces.Add(new List<List<XYZ>> { new List<XYZ> { a[k], a[k1], b[k1], b[k] } });
                }
            }
            // A sweep made of consistent quads: if they face inward, the whole solid is turned over by the Solid constructor.
            return new Solid(faces);
        }
    }
}
