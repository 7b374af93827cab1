using System;
using System.Linq;

using Autodesk.DesignScript.Geometry;

using DoublePair = System.Tuple<double, double>;
using Coefficients = System.Tuple<double, double, double>;

namespace AnalyticalAutomation.InPlanAlignment
{
	// Assist class that defines functions that are helpful
	// in handling of input geometry in the rest of the classes.
	internal static class Utils
	{
		/// <summary>
		/// Tolerance used by AlmostEqual, and also the grid step GetPreciseVal rounds to, so
		/// changing it changes both.
		/// </summary>
		public const double DoublePrecision = 0.001;

		// Function to check the equality of two number
		// within a certain tolerance.
		public static bool AlmostEqual(double d1, double d2, double tol = DoublePrecision)
		{
			// The bound is inclusive: a difference of exactly tol counts as equal.
			return Math.Abs(d1 - d2) <= tol;
		}

		// Function to check if the first number is less than
		// the second one making sure that the 2 numbers are not
		// nearly equal within a certain tolerance.
		public static bool IsLessThan(double d1, double d2, double tol = DoublePrecision)
		{
			// True only when d1 is below d2 by more than tol, so 1.0 against 1.0005 gives false.
			return (d1 < d2) && !AlmostEqual(d1, d2, tol);
		}

		// Function to improve the numbers computed to 3 decimal positions.
		public static double GetPreciseVal(double val)
		{
			// Rounds to the nearest multiple of DoublePrecision: 12.34567 gives 12346 steps, so
			// 12.346. Math.Round sends ties to even, and the product can still carry binary
			// representation error.
			return DoublePrecision * Math.Truncate(Math.Round(val / DoublePrecision));
		}

		// Function to ensure that we always deal with angles computed
		// of the range from 0-180 as the notion of directions is not needed
		public static double NormaliseAngle(double angle)
		{
			// The result lies in [0, 180): -30 becomes 330, then 150. An angle and its opposite
			// direction map to the same value.
			if (angle < 0)
				return NormaliseAngle(angle + 360);
			else if (angle >= 180)
				return NormaliseAngle(angle - 180);
			else return angle;
		}

		// Funciton to round the computed angle to
		// 90, 0 or 180 if the angle is considered to
		// be proximate to any of them.
		public static double GetAproximateAngle(double angle)
		{
			// Rounding must come before normalising. 179.9996 rounds to 180 and only then folds to
			// 0, while the other order would return 180.
			angle = GetPreciseVal(angle);
			angle = NormaliseAngle(angle);

			// Snaps within GridLineCluster.AngleDeviation degrees. An angle near 180 goes to 0,
			// since opposite directions are not distinguished.
			if (AlmostEqual(angle, 90, GridLineCluster.AngleDeviation))
				angle = 90;
			else if (AlmostEqual(angle, 0, GridLineCluster.AngleDeviation) || AlmostEqual(angle, 180, GridLineCluster.AngleDeviation))
				angle = 0;

			return angle;

		}

		// Computes the shortest distance from a Dynamo point
		// to a line given in the form: ax + by + c = 0.
		public static double DistanceFromPointToLine(Autodesk.DesignScript.Geometry.Point pt
			, Coefficients line)
		{
			line.Deconstruct(out double A, out double B, out double C);
			// A and B must not both be zero, or the division yields NaN or infinity instead of
			// throwing.
			double dist = Math.Abs((A * pt.X) + (B * pt.Y) + C) / Math.Sqrt(Math.Pow(A, 2) + Math.Pow(B, 2));
			return dist;
		}

		// Calculate the vector along a line given
		// in (ax + by + c = 0) form.
		public static Vector GetVectorFromLine(Coefficients line)
		{
			line.Deconstruct(out double a, out double b, out double _);

			bool aVal = AlmostEqual(a, 0, DoublePrecision);
			bool bVal = AlmostEqual(b, 0, DoublePrecision);

			// Computed before the checks. With b at zero the division gives infinity rather than
			// throwing, and the value is used only in the last branch.
			double slope = -a / b;

			Vector v = null;

			// When a is near zero the line is by + c = 0, a horizontal line, so its direction is
			// X; when b is near zero the line is vertical. Otherwise the direction is (1, -a/b),
			// so a = 1, b = -1 gives (1, 1, 0). The zero tests are absolute, so they depend on the
			// scale of the coefficients.
			if (aVal)
				v = Vector.XAxis();
			else if (bVal)
				v = Vector.YAxis();
			else
				v = Vector.ByCoordinates(1, slope, 0);

			v = v.Normalized();
			return v;
		}

		// Compute the line coefficients of a line at a given angle
		// passing through the origin 0,0
		public static Coefficients GetLineInDirection(double angleRef)
		{
			Coefficients tupXDir = new Coefficients(1, 0, 0);
			Coefficients tupYDir = new Coefficients(0, 1, 0);

			double angle = (angleRef * Math.PI) / 180;
			double deviation = (GridLineCluster.AngleDeviation * Math.PI) / 180;

			// Near ±90 degrees tan would blow up, so the vertical line x = 0 is returned directly.
			// Near 0 or 180 degrees the line y = 0 is returned.
			if (AlmostEqual(Math.Abs(angle), Math.PI / 2, deviation))
				return tupXDir;
			else if (AlmostEqual(Math.Abs(angle), 0, deviation) || AlmostEqual(Math.Abs(angle), Math.PI, deviation))
				return tupYDir;
			
			// -tan(angle)x + y = 0 is the line y = tan(angle)x. For 60 degrees, (-1.732, 1, 0)
			// normalises to (-1, 0.577, 0).
			Coefficients line = new Coefficients(-Math.Tan(angle), 1, 0);
			line = NormalizeLineCoefficients(line);

			return line;
		}

		// Function takes two points and calculates
		// the cofficients of the line between the two points
		// in the form Ax + By + C = 0
		public static Coefficients ComputeLineCoefficients(Autodesk.DesignScript.Geometry.Point A
			, Autodesk.DesignScript.Geometry.Point B)
		{
			// For Vertical Lines X2-X1 ~ 0
			if (AlmostEqual(A.X, B.X, DoublePrecision) || AlmostEqual(B.X - A.X, 0, DoublePrecision))
			{
				// Vertical is tested first, so two coincident points yield x = A.X.
				double DefCofA = 1, DefCofB = 0;
				double DefCofC = -A.X;

				return new Coefficients(DefCofA, DefCofB, DefCofC);
			}

			// For Horizontal Lines Y2-Y1 ~ 0
			if (AlmostEqual(A.Y, B.Y, DoublePrecision) || AlmostEqual(B.Y - A.Y, 0, DoublePrecision))
			{
				double DefCofA = 0, DefCofB = 1;
				double DefCofC = -A.Y;

				return new Coefficients(DefCofA, DefCofB, DefCofC);
			}

			// General form (A.Y - B.Y)x + (B.X - A.X)y + (B.Y·A.X - B.X·A.Y) = 0. For A = (0, 0),
			// B = (2, 1) this gives (-1, 2, 0). The result is not normalised, so its scale grows
			// with the segment length.
			double cofC = B.Y * A.X - B.X * A.Y;
			double cofB = B.X - A.X;
			double cofA = A.Y - B.Y;

			return new Coefficients(cofA, cofB, cofC);
		}

		// Get rational to represent as departments for line clusters centre
		// around which the line coeff exist.
		public static int GetRationalVal(double val, double dPrecision)
		{
			// Truncation goes toward zero, so bucket 0 covers (-dPrecision, dPrecision), twice the
			// width of the others. 2.3456 at 0.01 gives 234, and -2.3456 gives -234.
			return (int)(Math.Truncate(val / dPrecision));
		}

		// Function to get the values in the rational notation
		// with a certain precision.
		public static Tuple<int, int, int> GetRational(Coefficients lc, double dPrecision)
		{
			// Each coefficient is bucketed on its own, so two lines share a tuple only when their
			// coefficients were scaled alike beforehand.
			int a = GetRationalVal(lc.Item1, dPrecision);
			int b = GetRationalVal(lc.Item2, dPrecision);
			int c = GetRationalVal(lc.Item3, dPrecision);

			return new Tuple<int, int, int>(a, b, c);
		}

		// Divides the ABC of a plane by the absolute max of A and B,
		// in order to create bundled lines.
		public static Coefficients NormalizeLineCoefficients(Coefficients line)
		{
			double A = line.Item1;
			double B = line.Item2;
			double C = line.Item3;

			// The larger of |A| and |B| becomes 1 and the line itself is unchanged: (2, -4, 6)
			// gives (0.5, -1, 1.5). Signs are kept, so (1, -1, 0) and (-1, 1, 0) stay distinct. A
			// and B both zero gives NaN or infinity.
			double maxVal = Math.Max(Math.Abs(A), Math.Abs(B));
			return new Coefficients(A / maxVal, B / maxVal, C / maxVal);
		}

		// Get SIGNED distance to plane
		public static double SignedDistanceTo(this Plane plane, Autodesk.DesignScript.Geometry.Point p)
		{
			// Null input returns 0, the same value as a point lying on the plane.
			if (p == null || plane == null)
				return 0;

			// The dot product equals a distance only when Normal has unit length.
			using (Autodesk.DesignScript.Geometry.Point diff = p.Subtract(plane.Origin.AsVector()))
				return plane.Normal.Dot(diff.AsVector());
		}

		// Project onto plane
		public static Autodesk.DesignScript.Geometry.Point ProjectOnto(this Plane plane, Autodesk.DesignScript.Geometry.Point p)
		{
			if ((plane == null) || (p == null))
				return null;

			// Subtracting the normal scaled by the signed distance removes the out-of-plane
			// component.
			double signedDist = plane.SignedDistanceTo(p);
			Vector displacementVec = plane.Normal.Scale(signedDist);
			return p.Subtract(displacementVec);
		}

		// Function to calculate the distance between
		// two parallel lines.
		public static double DistanceBetweenLines(Coefficients l1, Coefficients l2)
		{
			l1.Deconstruct(out double a, out double b, out double c1);
			l2.Deconstruct(out double _, out _, out double c2);

			// Only l1's a and b are used, so both lines must share a and b, for example after
			// normalising. x = 0 and x - 3 = 0 give 3.
			double distance = Math.Abs(c2 - c1) / Math.Sqrt(Math.Pow(a, 2) + Math.Pow(b, 2));

			return distance;
		}

		// Get the line corresponding to merger of the two
		// line clusters.
		public static Coefficients GetClustersMergeLine(ClusterCentre cc1, ClusterCentre cc2)
		{
			if (cc1 == null || cc2 == null) return null;
			// A high-priority cluster keeps its own line. cc1 is checked first, so it wins when
			// both are high priority.
			if (cc1.IsHighPriorityCluster) return cc1.ClusterLocation.LineCoefficients;
			else if (cc2.IsHighPriorityCluster) return cc2.ClusterLocation.LineCoefficients;

			cc1.ClusterLocation.LineCoefficients.Deconstruct(out double cA1, out double cB1, out double cC1);
			cc2.ClusterLocation.LineCoefficients.Deconstruct(out double cA2, out double cB2, out double cC2);
			
			// The coefficients are averaged: (1, 0, -2) and (1, 0, -4) give (1, 0, -3), the line
			// midway at x = 3. This holds only when both lines share scale and sign.
			double newCA = cA1 + cA2, newCB = cB1 + cB2, newCC = cC1 + cC2;

			return new Coefficients(newCA / 2, newCB / 2, newCC / 2);
		}

		// Function to check if a line is a vertical
		// by comparing the X or Y coordinates of
		// its projected start and end points on the
		// main reference plane given.
		public static bool IsVerticalOnPlane(Plane refPlane, Line line)
		{
			// Project the two points on the plane
			using (var pt1 = refPlane.ProjectOnto(line.StartPoint))
			using (var pt2 = refPlane.ProjectOnto(line.EndPoint))
			{
				// True only when both ends project to the same point, that is, when the line is
				// perpendicular to the plane. refPlane must be non-null, because ProjectOnto then
				// returns null and this call would throw.
				if (pt1.IsAlmostEqualTo(pt2)) return true;
				else return false;
			}
		}

		// Calculate the equation of a line in ax + by + c = 0 form
		// computing the values a, b and c; then the angle from 0-180
		// is calculated by taking atan(-a/b) in radians.
		public static Coefficients ComputeLineEquation(Plane refPlane, Line line, ref double angle)
		{
			if (line == null || refPlane == null) return null;

			Coefficients cof = new Coefficients(0, 0, 0);
			// First project the points on the plane
			using (var startPt = refPlane.ProjectOnto(line.StartPoint))
			using (var endPt = refPlane.ProjectOnto(line.EndPoint))
				cof = Utils.ComputeLineCoefficients(startPt, endPt);

			cof.Deconstruct(out double A, out double B, out double _);
			// The direction of Ax + By + C = 0 is (B, -A), and Atan2 also covers B = 0: (1, 0, c)
			// gives -90, which folds to 90. (-1, 2, 0) gives 26.565.
			angle = Math.Atan2(-A, B) * 180 / Math.PI;
			angle = Utils.GetAproximateAngle(angle);

			return cof;
		}

		// Dot product of two 2D vectors. (UV)
		public static double Dot(this UV p1, UV val)
		{
			return p1.U * val.U + p1.V * val.V;
		}

		// Distance between two points in 2D space. (UV)
		public static double DistanceTo(this UV p1, UV val)
		{
			double diffX = Math.Pow(p1.U - val.U, 2);
			double diffY = Math.Pow(p1.V - val.V, 2);
			return Math.Sqrt(diffX + diffY);
		}

		// Build the data points from the plane and line given.
		public static void BuildDataPoints(Plane refPlane, Line line
			, out DataPoint dataPoint, out DirDataPoint dirDataPoint)
		{
			dataPoint = null;
			dirDataPoint = null;

			// Both outputs stay null for null input or when no equation is found.
			if (refPlane == null || line == null) return;

			double angle = 0;
			Coefficients cof = Utils.ComputeLineEquation(refPlane, line, ref angle);
			if (cof == null) return;

			dataPoint = new DataPoint();
			dirDataPoint = new DirDataPoint();

			// The projected point is kept in dataPoint, so it is not disposed here.
			dataPoint.StartPoint = refPlane.ProjectOnto(line.StartPoint);
			dataPoint.Lines.Add(cof);

			dirDataPoint.Angle = angle;
			// This is the length of the original 3D line, not of its projection.
			double tLength = line.Length;
			dirDataPoint.prLength = new Tuple<double, int>(tLength, 1);
		}
	}
}
