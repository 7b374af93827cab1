/*
 * Builds a Revit profile wall from a DesignScript surface. A slanted surface is first rotated
 * upright about a horizontal axis through a point at base-level height, and its perimeter becomes
 * the wall profile. Base and top constraints and offsets come from the heights of the unrotated
 * perimeter. A slanted wall is then switched to a single-slant cross section with the measured
 * angle, negated if the wall's orientation matches neither the surface normal nor its reverse.
 * Several EnsureInTransaction and TransactionTaskDone pairs split the document edits, and the wall
 * type is applied last before the wall is wrapped for Dynamo.
 */
using System;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using DynamoUnits;
using Revit.Elements;
using Revit.GeometryConversion;
using RevitServices.Transactions;

namespace AnalyticalAutomation.Geometry
{
    /// <summary>
    /// Hidden from the Dynamo library, so the class is reachable only from code.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public static class Wall
    {
        /// <summary>
        /// Create a wall using a DesignScript surface.
        /// </summary>
        /// <param name="surface">The design-script surface.</param>
        /// <param name="wallType">WallType.</param>
        /// <param name="baseLevel">Level of the base of the wall.</param>
        /// <param name="topLevel">Level of the top of the wall.</param>
        /// <returns name="wall">Revit Wall</returns>
        public static Revit.Elements.Wall BySurface(Autodesk.DesignScript.Geometry.Surface surface, Revit.Elements.WallType wallType,
            Revit.Elements.Level baseLevel, Revit.Elements.Level topLevel)
        {
            // A null surface or any ellipse-arc edge is rejected here, before any curve is
            // converted to a Revit curve.
            if (surface == null || surface.PerimeterCurves().Any(curveDyn => curveDyn is EllipseArc))
            {
                throw new NotSupportedException(Properties.Resources.SurfacesContainingEllipseArcsNotSupported);
            }

            // Takes the start point height of each perimeter curve after conversion to Revit
            // curves. For a loop of straight edges these are all the corners; points inside a
            // curved edge are not sampled.
            var zValues = surface.PerimeterCurves()
                .Select(curveDyn => curveDyn.ToRevitType())
                .Select(curveRvt => curveRvt.GetEndPoint(0).Z).ToList();

            // For corners at heights 0, 0, 10 and 10, the maximum is 10 and the minimum is 0. An
            // empty perimeter would make Max throw.
            var maximumElevation = zValues.Max();
            var minimumElevation = zValues.Min();

            // The normal at the middle of the parameter range decides whether the wall is slanted
            // and is reused later to check the wall's orientation.
            Vector surfaceNormalAtParameter = surface.NormalAtParameter(0.5, 0.5);

            // slanted surfaces only (vertical ones don't need rotation)
            bool needsRotationCorrection = !surfaceNormalAtParameter.Z.AlmostEquals(0, RevitShared.Tolerance);
            // Stays 0 when the normal's Z is within RevitShared.Tolerance of zero, meaning the
            // surface is vertical.
            double angleInDegrees = 0;
            if (needsRotationCorrection)
            {
                // the line of steepest slope (downhill when the normal points up) and the horizontal line across it, whatever the surface's U and V
                var slopeDirection = surfaceNormalAtParameter.Scale(surfaceNormalAtParameter.Z).Subtract(Autodesk.DesignScript.Geometry.Vector.ZAxis()).Scale(surfaceNormalAtParameter.Z).Normalized();
                // Cross of the normal and the slope direction gives a horizontal axis lying in the
                // surface, which is the rotation axis.
                var horizontalDirection = surfaceNormalAtParameter.Cross(slopeDirection);
                var surfacePointAtParameter = surface.PointAtParameter(0.5, 0.5);
                
                // rotate the surface to a vertical position around the base level
                angleInDegrees = slopeDirection.AngleWithVector(Autodesk.DesignScript.Geometry.Vector.ZAxis());
                // For normal (0, -0.6, 0.8), the slope direction is (0, -0.8, -0.6) and its angle
                // with Z is about 126.87 degrees. The sign flag is set, and the angle folds to
                // about 53.13 degrees, which is the surface's tilt from vertical.
                bool negativeSign = angleInDegrees > 90;
                if (angleInDegrees > 90)
                {
                    angleInDegrees = 180 - angleInDegrees;
                }
                // Without a base level, elevation 0 is used as the pivot height.
                var baseLevelInternal = baseLevel != null ? baseLevel.ProjectElevation : 0;

                var cos = Math.Cos((angleInDegrees * Math.PI) / 180);
                // Distance along the slope line from the midpoint down to base height. With base 0
                // and midpoint z 3, this is (0 - 3) / 0.6 = -5, negated to 5; moving 5 along (0,
                // -0.8, -0.6) lowers z by 3 to 0.
                var translationVectorMagnitude = (baseLevelInternal - surfacePointAtParameter.Z) / cos;
                if (negativeSign)
                {
                    translationVectorMagnitude = -translationVectorMagnitude;
                }

                var translatedPoint = surfacePointAtParameter.Translate(slopeDirection,
                    translationVectorMagnitude) as Autodesk.DesignScript.Geometry.Point;

                // The pivot sits at base-level height, so the surface's line at that height stays
                // in place while the surface is turned about the horizontal axis.
                surface = surface.Rotate(translatedPoint, horizontalDirection, angleInDegrees) as Autodesk.DesignScript.Geometry.Surface;
            }

            // get the curve loop profile using PerimeterCurves
            var curvesProfile = surface.PerimeterCurves().Select(curveDyn => curveDyn.ToRevitType()).ToList();

            TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);

            // The final argument marks the wall as structural. For a slanted surface the profile
            // is the rotated, upright outline.
            var wallRvt = Autodesk.Revit.DB.Wall.Create(RevitShared.Document, curvesProfile, true);

            var baseLevelRvt = baseLevel != null ? (baseLevel.InternalElement as Autodesk.Revit.DB.Level) : null;
            var topLevelRvt = topLevel != null ? (topLevel.InternalElement as Autodesk.Revit.DB.Level) : null;

            double baseOffset = 0, topOffset = 0;
            // Constraints and offsets are set only when both levels resolve to Revit levels;
            // otherwise both offsets are written as 0. With minimum 0, maximum 10, base at 0 and
            // top at 12, the offsets are 0 and -2.
            if (baseLevelRvt != null && topLevelRvt != null)
            {
                wallRvt.GetParameterById(BuiltInParameter.WALL_BASE_CONSTRAINT).Set(baseLevelRvt.Id);
                wallRvt.GetParameterById(BuiltInParameter.WALL_HEIGHT_TYPE).Set(topLevelRvt.Id);

                baseOffset = minimumElevation - baseLevelRvt.ProjectElevation;
                topOffset = maximumElevation - topLevelRvt.ProjectElevation;
            }
            wallRvt.GetParameterById(BuiltInParameter.WALL_BASE_OFFSET)
                .Set(baseOffset);
            wallRvt.GetParameterById(BuiltInParameter.WALL_TOP_OFFSET)
                .Set(topOffset);

            // Regenerating makes the wall reflect the new constraints and offsets before the
            // transaction task ends and the slant is applied.
            RevitShared.Document.Regenerate();

            TransactionManager.Instance.TransactionTaskDone();

            // rotate back wall respecting position metadata
            if (needsRotationCorrection)
            {
                // rotate Revit wall to original angle
                TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);

                // The slant needs the single-slanted cross section set first. The angle parameter
                // is in radians, so 53.13 degrees becomes about 0.927.
                wallRvt.CrossSection = WallCrossSection.SingleSlanted;
                var angleInRads = (angleInDegrees * Math.PI) / 180;

                wallRvt.GetParameterById(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL)
                    .Set(angleInRads);

                RevitShared.Document.Regenerate();

                TransactionManager.Instance.TransactionTaskDone();

                // if wall orientation matches neither the original surface normal nor its reverse, slant the wall the other way
                // orientation gives us vector start pointing outside and end pointing inside
                TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);

                // Each component of the wall's orientation is compared with the surface normal and
                // with its reverse, within 0.01. The slant is negated only when neither matches.
                XYZ wallOrientation = wallRvt.Orientation;
                var EPSILON = 0.01;

                if (!wallOrientation.X.AlmostEquals(surfaceNormalAtParameter.X, EPSILON)
                    || !wallOrientation.Y.AlmostEquals(surfaceNormalAtParameter.Y, EPSILON)
                    || !wallOrientation.Z.AlmostEquals(surfaceNormalAtParameter.Z, EPSILON))
                {
                    if (!wallOrientation.X.AlmostEquals(surfaceNormalAtParameter.Reverse().X, EPSILON)
                        || !wallOrientation.Y.AlmostEquals(surfaceNormalAtParameter.Reverse().Y, EPSILON)
                        || !wallOrientation.Z.AlmostEquals(surfaceNormalAtParameter.Reverse().Z, EPSILON))
                    {
                        {
                            wallRvt.GetParameterById(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL)
                                .Set(-angleInRads);
                        }
                    }
                }

                TransactionManager.Instance.TransactionTaskDone();
            }

            if (wallType != null)
            {
                // Builds the Revit id from the Dynamo wall type's Id and looks the type up in the
                // document. A null wallType keeps the type chosen by Wall.Create.
                var wallTypeId = new ElementId(wallType.Id);
                wallRvt.WallType = RevitShared.Document.GetElement(wallTypeId) as Autodesk.Revit.DB.WallType;
            }
            TransactionManager.Instance.TransactionTaskDone();

            // Wraps the Revit wall as a Dynamo Revit element for the caller.
            return wallRvt.ToDSType(true) as Revit.Elements.Wall;
        }
    }
}
