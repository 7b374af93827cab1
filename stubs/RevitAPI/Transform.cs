// Stand-in for the Revit API (Autodesk.Revit.DB): affine transforms (a basis and an origin) in internal feet.
using System;

namespace Autodesk.Revit.DB
{
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin;
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
        }

        private Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin;
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
        }

        /// <summary>A new identity transform.</summary>
        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        /// <summary>Sets a basis vector: 0 for X, 1 for Y, 2 for Z.</summary>
        public void set_Basis(int index, XYZ basis)
        {
            if (index == 0) BasisX = basis;
            else if (index == 1) BasisY = basis;
            else if (index == 2) BasisZ = basis;
            else throw new ArgumentOutOfRangeException(nameof(index));
        }

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>A rotation by an angle (radians, counterclockwise around the axis) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        /// <summary>A rotation by an angle (radians, counterclockwise around the axis) about an axis through a point.</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            var k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var rotation = new Transform(XYZ.Zero, Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
            rotation.Origin = point - rotation.OfVector(point);
            return rotation;
        }

        /// <summary>A transform whose basis and origin are given (the basis is taken as is).</summary>
        internal static Transform CreateFromBasis(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) => new Transform(origin, basisX, basisY, basisZ);

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        /// <summary>This transform applied after the other one.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                // Rows of the inverse of the 3x3 basis matrix, from the cofactors.
                var x = BasisX; var y = BasisY; var z = BasisZ;
                double det = x.DotProduct(y.CrossProduct(z));
                if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("The transform cannot be inverted.");
                var r0 = y.CrossProduct(z) / det;
                var r1 = z.CrossProduct(x) / det;
                var r2 = x.CrossProduct(y) / det;
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inverse = new Transform(XYZ.Zero, bx, by, bz);
                inverse.Origin = -inverse.OfVector(Origin);
                return inverse;
            }
        }
    }
}
