/*
 * Adjusts analytical nodes against the physical model and their neighbours. Connection tests map
 * analytical elements to their physical counterparts through the document's
 * AnalyticalToPhysicalAssociationManager, and any missing manager reads as "not connected".
 * Node-to-surface resolution snaps nodes onto nearby surfaces, then rebuilds geometry and hands
 * off to node-to-node resolution. Free-node resolution shifts unconstrained nodes by the movement
 * of constrained ones. All helpers read and write the shared static Nodes and NodalElements
 * collections. After points change, UpdateGeometries must run so elements pick up the new node
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using AnalyticalAutomation.AnalyticalElements;
using AnalyticalAutomation.Utilities;



using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using DynamoRevitExtensionsBTsut;

using DynamoServices;

using RevitServices.Persistence;


using RevitExtensionsBTsut;



namespace AnalyticalAutomation.AnalyticalAdjustment
{
   public static partial class AnalyticalAdjustment
   {
      #region AUXILIARY METHODS

      /// <summary>
      /// Returns true at the first analytical element joined at main whose physical counterpart is
      /// in secondary's PhysicalJoinedElements; a node with no joining elements yields false.
      /// </summary>
      static bool PhysicalElementsAreConnected(Node main, Node secondary)
      {
         AnalyticalToPhysicalAssociationManager analyticalToPhysicalAssociationManager =
          AnalyticalToPhysicalAssociationManager.
          GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
         if (analyticalToPhysicalAssociationManager == null) { return false; }

         foreach (NodalElement nodalElement in main.JoiningElements)
         {
            var physElementId = analyticalToPhysicalAssociationManager.GetAssociatedElementId(nodalElement.Element.InternalElement.Id);

            // InvalidElementId marks an analytical element with no physical counterpart, so it is
            // never matched.
            if (physElementId != ElementId.InvalidElementId && secondary.PhysicalJoinedElements.Contains(physElementId))
            {
               return true;
            }
         }
         return false;
      }



      /// <summary>
      /// Single-element form of the check above: true only if the element's physical counterpart is
      /// among the node's physically joined elements.
      /// </summary>
      static bool PhysicalElementConnectedToNode(NodalElement element, Node node)
      {
         AnalyticalToPhysicalAssociationManager analyticalToPhysicalAssociationManager =
          AnalyticalToPhysicalAssociationManager.
          GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
         if (analyticalToPhysicalAssociationManager == null) { return false; }

         var physElementId = analyticalToPhysicalAssociationManager.GetAssociatedElementId(element.Element.InternalElement.Id);

         return physElementId != ElementId.InvalidElementId && node.PhysicalJoinedElements.Contains(physElementId);
      }

      /// <summary>
      /// Both elements need physical counterparts. The test is symmetric: either element listing
      /// the other's physical id as nearby is enough.
      /// </summary>
      static bool PhysicalElementConnectedToPhysicalElement(NodalElement main, NodalElement secondary)
      {
         AnalyticalToPhysicalAssociationManager analyticalToPhysicalAssociationManager =
          AnalyticalToPhysicalAssociationManager.
          GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
         if (analyticalToPhysicalAssociationManager == null) { return false; }

         var physElementId1 = analyticalToPhysicalAssociationManager.GetAssociatedElementId(main.Element.InternalElement.Id);

         var physElementId2 = analyticalToPhysicalAssociationManager.GetAssociatedElementId(secondary.Element.InternalElement.Id);

         if (physElementId1 != ElementId.InvalidElementId && physElementId2 != ElementId.InvalidElementId)
         {
            if (main.Element.NearbyPhysicalElements.Contains(physElementId2) || secondary.Element.NearbyPhysicalElements.Contains(physElementId1))
            {
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Candidate surfaces exclude those already containing the node. With
      /// preserveElementsVerticality set, nodes whose first joining element is vertical skip
      /// horizontal surfaces. With preserveElementsHorizontality set, nodes whose first joining
      /// element is horizontal also skip horizontal surfaces. Nodes whose first element's physical
      /// counterpart is joined at the node are skipped entirely. Reading JoiningElements[0] assumes
      /// every node has at least one joining element.
      /// </summary>
      static void ResolveNodeToSurfaceRelations(double tolerance, bool preserveElementsVerticality, bool preserveElementsHorizontality)
      {
         bool nodeMoved = false;
         // Lazy query, re-enumerated for every node, so it reflects the current NodalElements
         // contents.
         var surfaces = NodalElements.Where(nodalElement => nodalElement is NodalSurface).Select(s => s as NodalSurface);

         foreach (var node in Nodes)
         {
            bool nodeWasMoved = false;
            var orderedSurfaces = surfaces.Where(s =>

            !s.Contains(node)
            &&
            (!preserveElementsVerticality || !(IsElementVertical(node.JoiningElements[0]) && IsElementHorizontal(s)))
            &&
            (!preserveElementsHorizontality || !(IsElementHorizontal(node.JoiningElements[0]) && IsElementHorizontal(s)))
            &&
            !PhysicalElementConnectedToNode(node.JoiningElements[0], node)).OrderBy(s => node.Point.DistanceTo(s.Surface));

            // Surfaces come nearest first, so the closest one in range wins and the loop stops
            // there.
            foreach (NodalSurface surface in orderedSurfaces)
            {
               // Example: tolerance 2 with SurroundingTolerance 0.25 gives k = 0.5, so a node 0.3
               // away snaps and one 0.6 away does not. A distance of 0 means the node already lies
               // on the surface.
               double k = tolerance * surface.Element.SurroundingTolerance;
               double distToSurface = node.Point.DistanceTo(surface.Surface);

               if (distToSurface <= k && distToSurface > 0 && node.AllowedToBeMoved)
               {
                  // Projects the node onto the surface rather than moving it by a fixed offset.
                  node.Point = surface.Surface.ClosestPointTo(node.Point);
                  nodeWasMoved = true;
                  break;
               }
            }

            if (nodeWasMoved)
            {
               nodeMoved = true;
               node.UpdateElements(false);
            }
         }

         // With no moves, cleanup, the geometry rebuild and node-to-node resolution are all
         // skipped.
         if (!nodeMoved) return;

         // Nodes left without joining elements are dropped before the geometry rebuild, which
         // iterates Nodes.
         Nodes.RemoveAll(n => n.JoiningElements.Count == 0);
         UpdateGeometries();

         ResolveNodeToNodeRelations(tolerance, preserveElementsVerticality, preserveElementsHorizontality);
      }

      /// <summary>
      /// For a curve, only one end is handled, and the start is checked first. The free end moves
      /// by the gap between the other node's point and the curve's stored endpoint. Example: end
      /// node at (3,0,5), curve end at (2,0,5), translation (1,0,0), so a free start at (0,0,0)
      /// goes to (1,0,0).
      /// </summary>
      static void ResolveFreeNodes(NodalElement nodalElement)
      {
         if (nodalElement is NodalCurve nodalCurve)
         {
            if (nodalCurve.StartNode.IsFreeNode)
            {
               var translation = (nodalCurve.EndNode.Point.X - nodalCurve.Curve.EndPoint.X, nodalCurve.EndNode.Point.Y - nodalCurve.Curve.EndPoint.Y, nodalCurve.EndNode.Point.Z - nodalCurve.Curve.EndPoint.Z);

               // A vertical curve keeps the free end's height and follows only in plan.
               if (IsElementVertical(nodalElement))
                  translation.Item3 = 0;

               nodalCurve.StartNode.Point = Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                   nodalCurve.StartNode.Point.X + translation.Item1,
                   nodalCurve.StartNode.Point.Y + translation.Item2,
                   nodalCurve.StartNode.Point.Z + translation.Item3);
            }
            else if (nodalCurve.EndNode.IsFreeNode)
            {
               var translation = (nodalCurve.StartNode.Point.X - nodalCurve.Curve.StartPoint.X, nodalCurve.StartNode.Point.Y - nodalCurve.Curve.StartPoint.Y, nodalCurve.StartNode.Point.Z - nodalCurve.Curve.StartPoint.Z);

               if (IsElementVertical(nodalElement))
                  translation.Item3 = 0;

               nodalCurve.EndNode.Point = Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                   nodalCurve.EndNode.Point.X + translation.Item1,
                   nodalCurve.EndNode.Point.Y + translation.Item2,
                   nodalCurve.EndNode.Point.Z + translation.Item3);
            }
            return;
         }

         if (nodalElement is NodalSurface nodalSurface)
         {
            // PreviousSurfaces holds the earlier boundary points by position, so a count mismatch
            // stops the method before the index-by-index comparison.
            if (!PreviousSurfaces.ContainsKey(nodalSurface)) return;
            var previousNodePoints = PreviousSurfaces[nodalSurface];

            if (previousNodePoints.Count != nodalSurface.BoundaryNodes.Count) return;

            List<(double, double, double)> translations = new List<(double, double, double)>();

            for (int i = 0; i < previousNodePoints.Count; i++)
            {
               // Only constrained boundary nodes that actually moved contribute a translation.
               if (!nodalSurface.BoundaryNodes[i].IsFreeNode && !nodalSurface.BoundaryNodes[i].Point.IsAlmostEqualTo(previousNodePoints[i]))
               {
                  translations.Add((
                  nodalSurface.BoundaryNodes[i].Point.X - previousNodePoints[i].X,
                  nodalSurface.BoundaryNodes[i].Point.Y - previousNodePoints[i].Y,
                  nodalSurface.BoundaryNodes[i].Point.Z - previousNodePoints[i].Z));
               }
            }

            if (translations.Count == 0)
               return;

            var translation = translations.First();

            // On a horizontal surface, every collected translation must share the first one's Z
            // change within 0.001. Only that vertical shift is applied. Example: (1,0,0.5) and
            // (0,2,0.5) give (0,0,0.5).
            if (IsElementHorizontal(nodalElement))
            {
               if (translations.Count(t => Math.Abs(t.Item3 - translation.Item3) < 0.001) != translations.Count())
               {
                  return;
               }
               translation.Item1 = 0;
               translation.Item2 = 0;
            }
            else if (IsElementVertical(nodalElement))
            {
               // On a vertical surface, all translations must share X and Y within 0.001.
               if (translations.Count(t => Math.Abs(t.Item1 - translation.Item1) < 0.001 && Math.Abs(t.Item2 - translation.Item2) < 0.001) != translations.Count())
               {
                  return;
               }
               Autodesk.DesignScript.Geometry.Vector normal = nodalSurface.Surface.NormalAtParameter(0.5, 0.5);
               Autodesk.DesignScript.Geometry.Vector translationVector = Autodesk.DesignScript.Geometry.Vector.ByCoordinates(translation.Item1, translation.Item2, 0);

               // A move parallel to the wall's plan direction (the normal rotated 90° about Z)
               // leaves the free nodes where they are.
               if (translationVector.IsParallel(normal.Rotate(Autodesk.DesignScript.Geometry.Vector.ZAxis(), 90)))
                  return;

               // Projects the plan translation onto the normal as dot/|n|². Example: normal
               // (0,2,0) and translation (1,3,0) give 6/4 = 1.5, so the move is (0,3,0).
               var tempLength = (translationVector.X * normal.X + translationVector.Y * normal.Y) / Math.Pow(normal.Length, 2);

               translation.Item1 = tempLength * normal.X;
               translation.Item2 = tempLength * normal.Y;
               translation.Item3 = 0;
            }
            else
            {
               // On a sloped surface, all three components must agree, and the translation is
               // applied unchanged.
               if (translations.Count(t => Math.Abs(t.Item1 - translation.Item1) < 0.001 && (Math.Abs(t.Item2 - translation.Item2) < 0.001) && (Math.Abs(t.Item3 - translation.Item3) < 0.001)) != translations.Count())
               {
                  return;
               }
            }

            foreach (var node in nodalSurface.BoundaryNodes.Where(n => n.IsFreeNode))
            {
               node.Point = Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                   node.Point.X + translation.Item1,
                   node.Point.Y + translation.Item2,
                   node.Point.Z + translation.Item3);
            }

            return;
         }
      }

      /// <summary>
      /// Resolves each element in turn, then rebuilds geometry once for all of them.
      /// </summary>
      static void ResolveFreeNodes()
      {
         foreach (var nodalElement in NodalElements)
         {
            ResolveFreeNodes(nodalElement);
         }
         UpdateGeometries();
      }
      #endregion
      /// <summary>
      /// Matches by value rather than reference: true if Nodes holds a non-null node with the same
      /// Weight and an almost-equal point.
      /// </summary>
      static bool IsNodeValid(Node node)
      {
         if (node == null) { return false; }
         foreach (Node n in Nodes)
         {
            if (n != null && n.Weight == node.Weight && n.Point.IsAlmostEqualTo(node.Point))
            {
               return true;
            }
         }

         return false;
      }

      #region HORIZONTALITY AND VERTICALITY HELPERS

      /// <summary>
      /// A curve counts as vertical only if it is a Line whose endpoints share X and Y within
      /// 0.0001; arcs never do. A surface counts if its mid-parameter normal has |Z| ≤ 0.0001 and
      /// the normal at every vertex equals it. Other element types return false.
      /// </summary>
      static bool IsElementVertical(NodalElement nodalElement)
      {
         double tolerance = 0.0001;

         if (nodalElement is NodalCurve nodalCurve)
         {
            var curve = nodalCurve.Curve;

            return curve is Autodesk.DesignScript.Geometry.Line && Math.Abs(curve.StartPoint.X - curve.EndPoint.X) < tolerance && Math.Abs(curve.StartPoint.Y - curve.EndPoint.Y) < tolerance;
         }

         if (nodalElement is NodalSurface nodalSurface)
         {
            var surface = nodalSurface.Surface;

            var normal = surface.NormalAtParameter(0.5, 0.5);

            if (Math.Abs(normal.Z) > tolerance)
               return false;

            foreach (var point in surface.Vertices.Select(v => v.PointGeometry))
            {
               if (!surface.NormalAtPoint(point).IsAlmostEqualTo(normal))
               {
                  return false;
               }
            }
            return true;
         }
         return false;
      }

      static bool IsElementHorizontal(NodalElement nodalElement)
      {
         double tolerance = 0.0001;

         if (nodalElement is NodalCurve nodalCurve)
         {
            var curve = nodalCurve.Curve;

            return curve is Autodesk.DesignScript.Geometry.Line && Math.Abs(curve.StartPoint.Z - curve.EndPoint.Z) < tolerance;
         }

         if (nodalElement is NodalSurface nodalSurface)
         {
            var surface = nodalSurface.Surface;

            var normal = surface.NormalAtParameter(0.5, 0.5);

            // Accepts a normal pointing either up or down.
            if (Math.Abs(1 - Math.Abs(normal.Z)) > tolerance)
               return false;

            foreach (var point in surface.Vertices.Select(v => v.PointGeometry))
            {
               if (!surface.NormalAtPoint(point).IsAlmostEqualTo(normal))
               {
                  return false;
               }
            }
            return true;
         }
         return false;
      }

      /// <summary>
      /// Depth-first walk through joining elements that collects nodes within 0.0001 of (x, y) in
      /// plan. The shared inspected list prevents revisiting an element and so ends the recursion,
      /// and it is mutated for the caller. Distinct removes nodes reached along several paths.
      /// </summary>
      static List<Node> GetVerticalChain(Node node, double x, double y, List<NodalElement> inspected)
      {
         List<Node> chain = new List<Node>();

         foreach (var element in node.JoiningElements)
         {
            if (!inspected.Contains(element))
            {
               inspected.Add(element);

               foreach (var el_node in element.Nodes)
               {
                  if (Math.Abs(x - el_node.Point.X) <= 0.0001 && Math.Abs(y - el_node.Point.Y) <= 0.0001)
                  {
                     chain.Add(el_node);
                     chain.AddRange(GetVerticalChain(el_node, x, y, inspected));
                  }
               }
            }
         }
         return chain.Distinct().ToList();
      }

      /// <summary>
      /// Same walk as the vertical chain, keyed on Z within 0.0001.
      /// </summary>
      static List<Node> GetHorizontalChain(Node node, double z, List<NodalElement> inspected)
      {
         List<Node> chain = new List<Node>();

         foreach (var element in node.JoiningElements)
         {
            if (!inspected.Contains(element))
            {
               inspected.Add(element);

               foreach (var el_node in element.Nodes)
               {
                  if (Math.Abs(z - el_node.Point.Z) <= 0.0001)
                  {
                     chain.Add(el_node);
                     chain.AddRange(GetHorizontalChain(el_node, z, inspected));
                  }
               }
            }
         }
         return chain.Distinct().ToList();
      }

      static void UpdateGeometries()
      {
         // Clears every element's Updated flag before the per-node pass, which calls
         // UpdateElements(true).
         NodalElements.ForEach(n => n.Updated = false);
         foreach (var node in Nodes)
         {
            node.UpdateElements(true);
         }
      }
      #endregion

      /// <summary>
      /// Overload that passes null as the second argument.
      /// </summary>
      static void PrepareNodalElements(List<AnalyticalAutomation.AnalyticalElements.AnalyticalElement> analyticalElements)
      {
         PrepareNodalElements(analyticalElements, null);
      }
   }
}
