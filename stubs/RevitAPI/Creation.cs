// Stand-in for the Revit API (Autodesk.Revit.Creation): the document's factory for openings.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document document;

        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

        /// <summary>A rectangular opening through a straight wall between two opposite corners (along the wall and in height).</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            CheckHost(wall);
            if (!wall.IsStraight) throw new ArgumentException("Openings are cut in straight walls only.");
            double u1 = Math.Min(wall.AlongOf(pntStart), wall.AlongOf(pntEnd)), u2 = Math.Max(wall.AlongOf(pntStart), wall.AlongOf(pntEnd));
            double z1 = Math.Min(pntStart.Z, pntEnd.Z), z2 = Math.Max(pntStart.Z, pntEnd.Z);
            if (u2 - u1 < Tolerances.ShortCurve || z2 - z1 < Tolerances.ShortCurve) throw new ArgumentException("The opening is too small.");
            var rectangle = new List<(double U, double V)> { (u1, z1), (u2, z1), (u2, z2), (u1, z2) };
            CheckInside(wall.Outline(), rectangle);
            return document.AddElement(new Opening(wall, rectangle, true, null));
        }

        /// <summary>An opening through a floor (its loop seen from above) or a straight wall (its loop on the wall's plane).</summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            var curves = profile.Cast<Curve>().ToList();
            var polygon = HostObject.ClosedPolygon(curves);
            List<(double U, double V)> local;
            switch (hostElement)
            {
                case Floor floor:
                    CheckHost(floor);
                    local = polygon.Select(p => (p.X, p.Y)).ToList();
                    break;
                case Wall wall:
                    CheckHost(wall);
                    if (!wall.IsStraight) throw new ArgumentException("Openings are cut in straight walls only.");
                    local = polygon.Select(p => (wall.AlongOf(p), p.Z)).ToList();
                    CheckInside(wall.Outline(), local);
                    break;
                default:
                    throw new ArgumentException("Openings are cut in walls and floors.");
            }
            if (!GeometryMath.IsSimple(local) || Math.Abs(GeometryMath.SignedArea(local)) < Tolerances.ShortCurve * Tolerances.ShortCurve)
            {
                throw new ArgumentException("The opening's loop is not a simple region.");
            }
            var copy = new CurveArray();
            foreach (var curve in curves) copy.Append(curve);
            // bPerpendicularFace is never read in this stub, so every opening is built the same
            // way; in Revit, true makes the opening perpendicular to the host's face and false
            // makes it vertical.
            return document.AddElement(new Opening((HostObject)hostElement, local, false, copy));
        }

        private void CheckHost(Element host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            if (host.Document != document) throw new ArgumentException("The host is not in this document.");
        }

        private static void CheckInside(IList<(double U, double V)> outline, IList<(double U, double V)> polygon)
        {
            if (polygon.Any(p => GeometryMath.Classify(p, outline) < 0)) throw new ArgumentException("The opening is not inside the wall.");
        }
    }
}
