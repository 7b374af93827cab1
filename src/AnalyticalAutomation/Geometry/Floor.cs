using AnalyticalAutomation.Properties;

using DynamoCoreExtensionsBTsut;
using DynamoCoreExtensionsBTsut.SuppsDynCore;

using RevitServices.Persistence;
using RevitServices.Transactions;
using Revit.GeometryConversion;
using Revit.Elements;

using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Geometry;

using Autodesk.Revit.DB;

using DynamoUnits;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;
using Dynamo.Graph.Nodes;

using Plane = Autodesk.DesignScript.Geometry.Plane;
using Point = Autodesk.DesignScript.Geometry.Point;

namespace AnalyticalAutomation.Geometry
{
	/// <summary>
	/// Floor Operations
	/// </summary>
	[IsVisibleInDynamoLibrary(false)]
	public static class Floor
	{
		private enum SlantingOption
		{
			NotSlanted,
			SlantedOnOneMainAxis,
			SlantedOnBothMainAxes
		}
		
		/// <summary>
		/// Create floor from surface
		/// </summary>
		/// <param name="surface"></param>
		/// <param name="floorType"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		/// <search>
		/// surface,floor,from
		/// </search>
		public static Revit.Elements.Floor BySurface(
			Autodesk.DesignScript.Geometry.Surface surface,
			Revit.Elements.FloorType floorType,
			Revit.Elements.Level level)
		{
			#region Input Args Check

			if (surface == null)
				throw new ArgumentNullException(nameof(surface));

			if (floorType == null)
				throw new ArgumentNullException(nameof(floorType));

			if (level == null)
				throw new ArgumentNullException(nameof(level));

			#endregion

			// Ellipse arcs are rejected before the document is touched.
			if (surface.PerimeterCurves().Any(curveDyn => curveDyn is EllipseArc))
				throw new NotSupportedException(Resources.SurfacesContainingEllipseArcsNotSupported);

			var surfaceSuppsDynCore = surface.SuppsDynCore();
			var outerPolyCurveList = surfaceSuppsDynCore.GetOuterPolyCurves();
			var innerPolyCurvesList = surfaceSuppsDynCore.GetInnerPolyCurves();
			var xyzList = new List<XYZ>();
			foreach (var polyCurve in outerPolyCurveList)
				xyzList.AddRange(polyCurve.GetAllPointAsRvt());

			// Sorting by Z makes First the lowest outer boundary point. First throws if the outer
			// loops yield no points.
			xyzList = xyzList.OrderBy(xyz => xyz.Z).ToList();
			XYZ lowestElevationPoint = xyzList.First();

			List<PolyCurve> allPolyCurvesList = new List<PolyCurve>();
			allPolyCurvesList.AddRange(outerPolyCurveList);
			foreach (var innerCurveList in innerPolyCurvesList)
				allPolyCurvesList.AddRange(innerCurveList);
			SlantingOption slantingOption = DetermineSlanting(surface);

			var curveLoopList = new List<CurveLoop>();
			foreach (var nextPolyCurve in allPolyCurvesList)
			{
				var polyCurveAfterTransformation = nextPolyCurve;

				// Eliminate the double-sloping and draw all at sloping 0
				// Then the Floor created and set-up the slab shape editor
				// Can draw shape on the sloped surface and not be a trouble
				// By Doing this we could use the same code for all options for slanting (0,1,2)
				if (slantingOption != SlantingOption.NotSlanted)
				{
					// Boundaries are flattened to the level elevation so Floor.Create always gets
					// horizontal loops. Slope is added later by the slant arrow or the shape
					// editor.
					var sourcePlane = Plane.ByOriginNormal(Point.ByCoordinates(0, 0, level.ProjectElevation), Vector.ZAxis());
					polyCurveAfterTransformation = nextPolyCurve.PullOntoPlane(sourcePlane) as PolyCurve;
				}

				var curveLoop = new CurveLoop();
				polyCurveAfterTransformation.Curves().ForEach(
					curveDyn =>
					{
						curveLoop.Append(ProtoToRevitCurve.ToRevitType(curveDyn));
					});

				curveLoopList.Add(curveLoop);
			}

			//
			// Bug in revit: When we determine the slantcurve and also try to set Maintain slop
			// Revit will change the slope to a different value, and sets the elevation as exactly
			// what we had - That is what makes revit wants to reprint a message as:
			// "The specified floor is slanted... setting ayx parameter could affect..."
			// And if we want to ignore and continue it goes with a different degree
			// That's why we firt create it with no slant and no elevation and then revit cannot reset it for us
			// Of course because we set the value by ourselves we will get what we wanted from the start
			TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
			Autodesk.Revit.DB.Line slantCurve = null;
			double rotationInRadian = 0.0;
			if (slantingOption == SlantingOption.SlantedOnOneMainAxis)
			{
				var isoCurveForSMinusOne0dot5 = surface.GetIsoline(0, 0.5);
				var isoCurveForTMinusOne0dot5 = surface.GetIsoline(1, 0.5);
				var isoCurveVector1 = isoCurveForSMinusOne0dot5.TangentAtParameter(0.5);
				var isoCurveVector2 = isoCurveForTMinusOne0dot5.TangentAtParameter(0.5);
				// The isoline whose mid tangent has the larger vertical part runs down the slope.
				// On a floor slanted on one axis, the other isoline lies level.
				var isoLine2Z = System.Math.Abs(isoCurveVector1.Z) > System.Math.Abs(isoCurveVector2.Z) ? isoCurveForSMinusOne0dot5 : isoCurveForTMinusOne0dot5;
				var sourcePlane = Plane.ByOriginNormal(Point.ByCoordinates(0, 0, level.ProjectElevation), Vector.ZAxis());
				var projectedSlantCurveDyn = isoLine2Z.PullOntoPlane(sourcePlane);
				// For a straight isoline, rise over length is the sine of its incline. A rise of 3
				// over a length of 5 gives 0.6, and Asin(0.6) is about 0.6435 rad, the slope
				// passed to Floor.Create.
				var yDiff = (isoLine2Z.EndPoint.Z - isoLine2Z.StartPoint.Z) / isoLine2Z.Length;
				slantCurve = projectedSlantCurveDyn.ToRevitType() as Autodesk.Revit.DB.Line;
				rotationInRadian = System.Math.Asin(yDiff);
			}

			// For the not-slanted and both-axes cases, slantCurve stays null and the angle stays
			// 0, so the floor is created flat.
			var floorRvt = Autodesk.Revit.DB.Floor.Create(RevitShared.Document, curveLoopList, floorType.InternalElement.Id, level.InternalElement.Id, true, slantCurve, rotationInRadian);
			RevitShared.Document.Regenerate();

			#region Set Elevation From End Curve

			var lowestElevationRvtProjPointAtLastPeCu = floorRvt.GetVerticalProjectionPoint(lowestElevationPoint, FloorFace.Top);
			// This is the offset that puts the top face through the lowest boundary point. A
			// lowest point at Z 12 over a top face at Z 10 gives 2.
			var elevationDiff = lowestElevationPoint.Z - lowestElevationRvtProjPointAtLastPeCu.Z;
			floorRvt.SetParameterById(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, elevationDiff);

			#endregion

			if (slantingOption == SlantingOption.SlantedOnBothMainAxes)
			{
				// Regenerate so the shape editor sees the floor at its new height offset.
				RevitShared.Document.Regenerate();

				var slabShapeEditor = floorRvt.GetSlabShapeEditor();
				slabShapeEditor.Enable();
				// Regenerate again after Enable, before the vertices are read.
				RevitShared.Document.Regenerate();

				// Divide each vertex
				var xyzsList = new List<XYZ>();
				// Inner loop points are added so vertices around openings also find a target
				// elevation.
				xyzsList.AddRange(xyzList);
				foreach (var interiorPolyCurve in innerPolyCurvesList.SelectMany(innerPolyCurves => innerPolyCurves))
					xyzsList.AddRange(interiorPolyCurve.GetAllPointAsRvt());

				var slabShapeVertices = slabShapeEditor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList();
				xyzsList = xyzsList.OrderBy(xyz => xyz.X).ThenBy(xyz => xyz.Y).ToList();
				foreach (var slabShapeVertex in slabShapeVertices.OrderBy(vertex => vertex.Position.X).ThenBy(vertex => vertex.Position.Y).ToList())
				{
					// Every slab vertex needs a source point at the same X and Y within tolerance.
					// The value is how far to move the vertex: a target Z of 5.2 over a vertex at
					// 4.0 gives 1.2.
					var elevation = xyzsList.Find(
						rvtPoint => slabShapeVertex.Position.X.AlmostEquals(rvtPoint.X, RevitShared.Tolerance)
								 && slabShapeVertex.Position.Y.AlmostEquals(rvtPoint.Y, RevitShared.Tolerance)).Z
								- slabShapeVertex.Position.Z;

					slabShapeEditor.ModifySubElement(slabShapeVertex, elevation);
				}
			}

			// This closes the transaction opened before Floor.Create.
			TransactionManager.Instance.TransactionTaskDone();

			return floorRvt.ToDSType(true) as Revit.Elements.Floor;
		}

		private static SlantingOption DetermineSlanting(Autodesk.DesignScript.Geometry.Surface surfaceDyn)
		{
			// Only the normal at the parametric centre is sampled, so the surface is classified by
			// its middle alone.
			Vector normalVectorOfCentralPoint = surfaceDyn.NormalAtParameter(0.5, 0.5);
			// A vertical normal means horizontal. One near-zero horizontal component means a tilt
			// about one main axis; otherwise it tilts on both.
			if (normalVectorOfCentralPoint.X.AlmostEquals(0, RevitShared.Tolerance) && normalVectorOfCentralPoint.Y.AlmostEquals(0, RevitShared.Tolerance))
				return SlantingOption.NotSlanted;
			else if (normalVectorOfCentralPoint.X.AlmostEquals(0, RevitShared.Tolerance) || normalVectorOfCentralPoint.Y.AlmostEquals(0, RevitShared.Tolerance))
				return SlantingOption.SlantedOnOneMainAxis;
			else
				return SlantingOption.SlantedOnBothMainAxes;
		}
	}
}
