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

    }
}
