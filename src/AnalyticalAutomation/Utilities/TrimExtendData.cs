/*
 * Models one end of a Revit element taking part in a trim or extend. It keeps the element's
 * location or grid curve converted to Dynamo geometry. It also keeps a Plane taken from the
 * supplied geometry at that end, which Update rebuilds whenever the geometry changes.
 * TrimExtendDataPair takes two such ends, intersects their planes and records the angle between
 * the elements, measured across the planes' border line. TrimIntersectionData only carries a
 * distance, an intersection flag and a point. TrimExtendData disposes PhysicalCurve and Plane but
 * leaves Geometry to whoever supplied it.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.DesignScript.Geometry;
using AnalyticalAutomation.MvvmModels;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using Revit.GeometryConversion;
using Point = Autodesk.DesignScript.Geometry.Point;
using Plane = Autodesk.DesignScript.Geometry.Plane;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Line = Autodesk.DesignScript.Geometry.Line;
using Arc = Autodesk.DesignScript.Geometry.Arc;

namespace AnalyticalAutomation.Utilities
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;

    internal class TrimExtendData : IDisposable
    {
        /// <summary>
        /// Reads the element from RevitShared.Document; PhysicalCurve is set only for elements with
        /// a LocationCurve or for grids, and stays null otherwise. The final Update call is what
        /// gives Plane a value.
        /// </summary>
        public TrimExtendData(ElementId id, Geometry geometry, int end, bool isReadOnly = false, bool hasAssociation = false)
        {
            Id = id;
            Geometry = geometry;
            End = end;
            IsReadOnly = isReadOnly;
            HasAssociation = hasAssociation;
            var element = RevitShared.Document.GetElement(Id);
            if (element != null)
            {
                if (element.Location is LocationCurve lc)
                {
                    Autodesk.Revit.DB.Curve curve = lc.Curve;
                    if (curve != null)
                    {
                        PhysicalCurve = curve.ToProtoType();
                    }
                }
                else if (element is Grid grid)
                {
                    Autodesk.Revit.DB.Curve curve = grid.Curve;
                    if (curve != null)
                    {
                        PhysicalCurve = curve.ToProtoType();
                    }
                }
            }

            Update(Geometry);
        }

        private bool disposedValue;

        public ElementId Id { get; set; }

        public Plane Plane { get; set; }

        public Geometry Geometry { get; set; }

        /// <summary>
        /// Get-only and set only in the constructor, so the physical curve is fixed for the
        /// object's lifetime.
        /// </summary>
        public Curve PhysicalCurve { get; }

        public bool IsReadOnly { get; set; }

        public bool HasAssociation { get; set; }

        /// <summary>
        /// End is the end index handed to GetDefaultPoint; Update may swap it to match the physical
        /// curve's orientation.
        /// </summary>
        public int End { get; set; }

        /// <summary>
        /// Returns a unit vector along the physical curve, projected onto projPlane, that points
        /// away from the end nearer to point. Example: a curve from (0,0) to (10,0) with point near
        /// (0,0) gives +X, and with point near (10,0) gives -X. Any null input, or no physical
        /// curve, returns null. The caller owns the result.
        /// </summary>
        public Vector GetDirection(Plane projPlane, Point point)
        {
            if (projPlane == null || point == null || PhysicalCurve == null)
            {
                return null;
            }

            Vector dir = null;
            using (Point StartPoint = PhysicalCurve.StartPoint)
            using (Point EndPoint = PhysicalCurve.EndPoint)
            using (Point startOnPlane = StartPoint.ProjectOnPlane(projPlane))
            using (Point endOnPlane = EndPoint.ProjectOnPlane(projPlane))
            using (Vector startOnPlaneVector = startOnPlane.AsVector())
            using (Point vecDirPoint = endOnPlane.Subtract(startOnPlaneVector))
            using (Vector vecDir = vecDirPoint.AsVector())
            {
                dir = vecDir.Normalized();
                double distStart = point.DistanceTo(startOnPlane);
                double distEnd = point.DistanceTo(endOnPlane);

                if (distStart.IsGreaterThan(distEnd))
                {
                    // The first normalized vector is disposed once Reverse has produced the
                    // flipped one.
                    using (Vector forward = dir)
                    {
                        dir = forward.Reverse();
                    }
                }
            }
            return dir;
        }

        /// <summary>
        /// Sets Plane to pass through the geometry's default point at the aligned end, with that
        /// end's normal. Arc curves take their normal from the physical curve, and structural
        /// framing gets a horizontal normal.
        /// </summary>
        public void Update(Geometry geometry)
        {
            Geometry = geometry;
            // Without this step an element whose geometry runs against its location curve would
            // get the plane of the wrong end.
            int end = GetEndAlignedWithCurve(PhysicalCurve, geometry, End);
            Point defaultPoint = geometry.GetDefaultPoint(end);
            Vector normal = geometry.GetDefaultNormal(end);
            if (PhysicalCurve is Arc)
            {
                normal?.Dispose();
                normal = PhysicalCurve.GetDefaultNormal(end);
            }
            var element = RevitShared.Document.GetElement(Id);
            if (element != null && element.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming)
            {
                using (Vector zAxis = Vector.ZAxis())
                {
                    // Example: a normal of (1,0,0) crossed with Z gives (0,-1,0), so framing
                    // planes turn vertical and run along the beam's plan direction. A normal
                    // already parallel to Z is kept as is.
                    if (!normal.IsAlmostParallel(zAxis))
                    {
                        using (Vector tangent = normal)
                        using (Vector cross = tangent.Cross(zAxis))
                        {
                            normal = cross.Normalized();
                        }
                        using (Plane horizPlane = Plane.ByOriginNormal(defaultPoint, zAxis))
                        using (Vector unprojected = normal)
                        {
                            normal = unprojected.ProjectVec(horizPlane);
                        }
                    }
                }
            }
            // If the point or normal is missing, Plane keeps its earlier value, which is null on
            // first construction.
            if (defaultPoint != null && normal != null)
            {
                Plane = Plane.ByOriginNormal(defaultPoint, normal);
            }
            defaultPoint?.Dispose();
            normal?.Dispose();
        }

        /// <summary>
        /// Projects the geometry's default point at desiredEnd onto a plane through the curve
        /// start, then checks which curve end it lies nearer. Example: with a normal along X the
        /// projection plane is horizontal, so the check compares plan distances. If end 0 is asked
        /// for but the point lies nearer the curve end, CurveExtendEnd.End is returned, and end 1
        /// is handled the other way round. Otherwise desiredEnd comes back unchanged.
        /// </summary>
        public static int GetEndAlignedWithCurve(Curve physicalCurve, Geometry geometry, int desiredEnd)
        {
            if (physicalCurve == null)
            {
                // With no physical curve there is nothing to align against, so the requested end
                // is kept.
                return desiredEnd;
            }

            int result = desiredEnd;

            using (Point defaultPoint = geometry.GetDefaultPoint(desiredEnd))
            {
                Vector docNormal = geometry.GetDefaultNormal();
                if (physicalCurve is Arc)
                {
                    docNormal?.Dispose();
                    docNormal = physicalCurve.GetDefaultNormal();
                }

                // Z is the reference axis unless the normal is itself vertical, where the cross
                // product would collapse; Y is then used.
                Vector oppositeNormal = Vector.ZAxis();
                if (docNormal.IsAlmostParallel(oppositeNormal))
                {
                    oppositeNormal.Dispose();
                    oppositeNormal = Vector.YAxis();
                }

                // Example: docNormal X and Z give projDir (0,-1,0), then pp2 = projDir × X =
                // (0,0,1), a horizontal projection plane.
                using (Vector projDir = docNormal.Cross(oppositeNormal))
                using (projDir.Normalized())
                using (Vector pp2 = projDir.Cross(docNormal))
                using (Vector projDirN = pp2.Normalized())
                using (Point curveStart = physicalCurve.StartPoint)
                using (Point curveEnd = physicalCurve.EndPoint)
                using (Plane planeRef = Plane.ByOriginNormal(curveStart, projDirN))
                using (Point defaultProjPoint = defaultPoint.ProjectOnPlane(planeRef))
                {
                    double startDist = defaultProjPoint.DistanceTo(curveStart);
                    double endDist = defaultProjPoint.DistanceTo(curveEnd);

                    if (desiredEnd == 0 && endDist.IsLessThan(startDist))
                    {
                        result = (int)CurveExtendEnd.End;
                    }
                    else if (desiredEnd == 1 && startDist.IsLessThan(endDist))
                    {
                        result = (int)CurveExtendEnd.Start;
                    }
                }

                // Both vectors were created in this method and are released here.
                docNormal.Dispose();
                oppositeNormal.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Releases the curve and plane this object created; Geometry is not disposed, and repeated
        /// calls do nothing after the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    PhysicalCurve?.Dispose();
                    Plane?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Holds a pair of TrimExtendData, an angle between them and a point, if any.
    /// </summary>
    internal class TrimExtendDataPair
    {
        /// <summary>
        /// Both items and both of their planes must be non-null, or ArgumentNullException is thrown
        /// before any geometry work. Angle is then set on every path that follows.
        /// </summary>
        public TrimExtendDataPair(TrimExtendData first, TrimExtendData second) 
        {
            Item1 = first;
            Item2 = second;

            if (Item1 == null)
            {
                throw new ArgumentNullException("Item1");
            }

            if (Item2 == null)
            {
                throw new ArgumentNullException("Item2");
            }

            if (Item1.Plane == null)
            {
                throw new ArgumentNullException("Plane");
            }

            if (Item2.Plane == null)
            {
                throw new ArgumentNullException("Plane");
            }

            // A border line exists when the planes are not parallel; its direction serves as the
            // normal of the plane the two directions are measured on.
            using (Line borderLine = Item1.Plane.IntersectPlane(Item2.Plane))
            {
                if (borderLine != null)
                {
                    // what if there isn't a default point among passed ones?
                    // for now, we assume that there's always one as we are trying to trim/extend already aligned (more or less), coincident with default start/end point

                    using (Point defPointPlane = borderLine.StartPoint)
                    using (Vector lineDir = borderLine.Direction)
                    using (Plane projPlane = Plane.ByOriginNormal(defPointPlane, lineDir))
                    using (Vector thisDirOnProjPlane = Item1.GetDirection(projPlane, defPointPlane))
                    using (Vector otherDirOnProjPlane = Item2.GetDirection(projPlane, defPointPlane))
                    {
                        // DocData line always will sit perpendicular to projPlane, so we are good to use the projected directions as is and compute angle between them
                        if (thisDirOnProjPlane != null && otherDirOnProjPlane != null)
                        {
                            // Uses the angle between the two elements' directions, each pointing
                            // away from the shared border point, rather than the angle between the
                            // plane normals.
                            Angle = thisDirOnProjPlane.AngleWithVector(otherDirOnProjPlane);
                            return;
                        }
                        // if, for some reason, any of the two vectors can't be computed, fallback to the angle between planes
                        Angle = Item1.Plane.GetAngleBetweenPlane(Item2.Plane);
                        return;
                    }
                }

                // Reached only when the planes gave no border line.
                using (Vector n1 = Item1.Plane.Normal)
                using (Vector n2 = Item2.Plane.Normal)
                {
                    if (n1.IsAlmostParallel(n2))
                    {
                        // Parallel planes are treated as a straight run of 180.
                        Angle = 180;
                        return;
                    }

                    // Normals that are not almost parallel but still gave no line fall back to the
                    // plane-to-plane angle.
                    Angle = Item1.Plane.GetAngleBetweenPlane(Item2.Plane);
                }
            }
        }

        public TrimExtendData Item1 { get; set; }

        public TrimExtendData Item2 { get; set; }

        public double Angle { get; private set; }
    }

    /// <summary>
    /// With the defaults, the data means no intersection at double.MaxValue distance, so any
    /// measured distance is smaller.
    /// </summary>
    internal class TrimIntersectionData
    {
        public TrimIntersectionData(
            double distance = double.MaxValue,
            bool isIntersecting = false,
            Point point = null)
        {
            Distance = distance;
            IsIntersecting = isIntersecting;
            Point = point;
        }

        public double Distance { get; set; }

        public bool IsIntersecting { get; set; }

        public Point Point { get; set; }
    }
}
