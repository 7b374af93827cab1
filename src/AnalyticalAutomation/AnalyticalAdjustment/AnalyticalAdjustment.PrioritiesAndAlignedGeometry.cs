/*
 * Rebuilds the shared nodal model and aligns the geometry of elements joined to structural
 * columns. PrepareNodalElements first copies the curve or surface held by each existing nodal
 * element and then clears the static Nodes, NodalElements, PreviousCurves and PreviousSurfaces
 * collections. It creates a NodalCurve for each analytical member and a NodalSurface for each
 * analytical panel, puts the saved geometry back, records node positions and assigns weights from
 * the priority set. ComputeAlignedGeometry pairs the input elements with their geometry and visits
 * the structural columns by the lowest point of their bounding box. For each element joined to a
 * column, it replaces that element's geometry with a version aligned to the column, writing
 * results back into the same map.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;

using Revit.Elements;

using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Dynamo.Graph.Nodes;

using RevitServices.Persistence;
using RevitServices.Transactions;
using RevitExtensionsBTsut;
using AnalyticalAutomation.Utilities;

using AnalyticalAutomation.AnalyticalElements;
using Document = Autodesk.Revit.DB.Document;
using Point = Autodesk.DesignScript.Geometry.Point;
using Vector = Autodesk.DesignScript.Geometry.Vector;
using Element = Revit.Elements.Element;
using Curve = Autodesk.DesignScript.Geometry.Curve;
using Surface = Autodesk.DesignScript.Geometry.Surface;
using Plane = Autodesk.DesignScript.Geometry.Plane;
#endregion

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    using Geometry = Autodesk.DesignScript.Geometry.Geometry;
    public static partial class AnalyticalAdjustment
    {
        #region [Private Methods]
        /// <summary>
        /// Elements left out of analyticalElements drop out of the nodal model, because only their
        /// geometry bindings survive the clear. Bring and send counters are shared by the element,
        /// category and bounding-box priorities, so the order of the set decides the weights: a set
        /// of Bring, Send, Bring gives 1, -1 and 2.
        /// </summary>
        private static void PrepareNodalElements(List<AnalyticalElement> analyticalElements, AdjustmentPrioritySet prioritySet)
        {
            #region preserve previously assigned curves/surfaces

            // Bindings are keyed by the analytical element rather than the nodal wrapper, because
            // the wrappers are recreated below. Dictionary.Add throws if the same element appears
            // in two existing nodal elements.
            Dictionary<AnalyticalElement, Curve> previousCurveBindings = new Dictionary<AnalyticalElement, Curve>();
            Dictionary<AnalyticalElement, Surface> previousSurfaceBindings = new Dictionary<AnalyticalElement, Surface>();

            if (NodalElements.Count > 0)
            {
                foreach (var nodalElem in NodalElements)
                {
                    if (nodalElem is NodalCurve)
                    {
                        NodalCurve curve = nodalElem as NodalCurve;
                        previousCurveBindings.Add(curve.Element, curve.Curve);
                    }
                    else if (nodalElem is NodalSurface)
                    {
                        NodalSurface surface = nodalElem as NodalSurface;
                        previousSurfaceBindings.Add(surface.Element, surface.Surface);
                    }
                }
            }

            #endregion

            // The clear must come after the bindings are copied, or the saved geometry would be
            // lost before it can be reapplied.
            Nodes.Clear();
            NodalElements.Clear();
            PreviousCurves.Clear();
            PreviousSurfaces.Clear();

            foreach (AnalyticalElement analyticalElement in analyticalElements)
            {
                if (analyticalElement == null) continue;

                if (analyticalElement is AnalyticalMember)
                {
                    AnalyticalMember analyticalMember = analyticalElement as AnalyticalMember;
                    NodalCurve nodalElement = new NodalCurve(analyticalMember, 0);
                    
                    //set previous curve as element curve
                    if (previousCurveBindings.Count > 0 && previousCurveBindings.ContainsKey(analyticalElement))
                    {
                        // Restoring the curve alone would leave the nodes where the constructor
                        // put them. Moving the start and end nodes onto the curve's endpoints
                        // keeps the nodes consistent with the geometry that was kept.
                        nodalElement.Curve = previousCurveBindings[analyticalElement];
                        nodalElement.MoveNode(nodalElement.StartNode, nodalElement.Curve.StartPoint);
                        nodalElement.MoveNode(nodalElement.EndNode, nodalElement.Curve.EndPoint);
                    }
                    
                    NodalElements.Add(nodalElement);

                    // The snapshot holds new points built from the coordinates as they are now,
                    // after any restore, rather than the node point objects themselves.
                    PreviousCurves.Add(nodalElement, new List<Point>());

                    foreach (Point point in nodalElement.Nodes.Select(n => n.Point))
                    {
                        PreviousCurves[nodalElement].Add(Point.ByCoordinates(point.X, point.Y, point.Z));
                    }
                }
                else if (analyticalElement is AnalyticalPanel)
                {
                    AnalyticalPanel analyticalPanel = analyticalElement as AnalyticalPanel;
                    NodalSurface nodalElement = new NodalSurface(analyticalPanel, 0);
                    
                    //set previous surface as element surface
                    if (previousSurfaceBindings.Count > 0 && previousSurfaceBindings.ContainsKey(analyticalElement))
                    {
                        nodalElement.Surface = previousSurfaceBindings[analyticalElement];
                        var previousPoints = nodalElement.Surface.Vertices.Select(v => v.PointGeometry).ToList();
                        // The count check sits in the loop condition. If the saved surface has a
                        // different number of vertices than the panel has boundary nodes, no node
                        // moves, yet the saved surface stays assigned. Vertices and nodes are
                        // paired by index, so vertex 2 moves boundary node 2.
                        for (int i = 0; i < previousPoints.Count && previousPoints.Count == nodalElement.BoundaryNodes.Count; i++)
                        {
                            nodalElement.MoveNode(nodalElement.BoundaryNodes[i], previousPoints[i]);
                        }
                    }

                    NodalElements.Add(nodalElement);
                    PreviousSurfaces.Add(nodalElement, new List<Point>());

                    foreach (Point point in nodalElement.Nodes.Select(n => n.Point))
                    {
                        PreviousSurfaces[nodalElement].Add(Point.ByCoordinates(point.X, point.Y, point.Z));
                    }
                }
            }

            // With no priority set, every element keeps the weight it received at construction.
            if (prioritySet == null) return;

            // Bring priorities take 1, 2, 3 and so on in the order they appear in the set, and
            // send priorities take -1, -2 and so on. A later bring therefore gets a larger weight,
            // and a later send a smaller one.
            double bringIndex = 0.0;
            double sendIndex = 0.0;
            foreach (AdjustmentPriority priority in prioritySet.AdjustmentPriorities)
            {
                switch (priority.Type)
                {
                    case AdjustmentPriorityType.BringElementsToFront:
                    case AdjustmentPriorityType.SendElementsToBack:
                        double weight;
                        if (priority.Type == AdjustmentPriorityType.BringElementsToFront)
                        {
                            bringIndex++;
                            weight = bringIndex;
                        }
                        else
                        {
                            sendIndex--;
                            weight = sendIndex;
                        }
                        foreach (Element element in priority.Elements)
                        {
                            // Matching is done on the underlying Revit element, so separate
                            // wrapper objects for the same element still match. A listed element
                            // that is not in the nodal model is ignored.
                            foreach (NodalElement nodalElement in NodalElements.Where(x => x.Element.InternalElement == element.InternalElement))
                            {
                                nodalElement.UpdateWeight(weight);
                            }
                        }
                        break;
                    case AdjustmentPriorityType.BringCategoryToFront:
                    case AdjustmentPriorityType.SendCategoryToBack:
                        if(priority.Type == AdjustmentPriorityType.BringCategoryToFront)
                        {
                            bringIndex++;
                            weight = bringIndex;
                        }
                        else
                        {
                            sendIndex--;
                            weight = sendIndex;
                        }

                        foreach (NodalElement nodalElement in NodalElements)
                        {
                            // IsPlanar decides the cast: planar elements are read as panels and
                            // the others as members. Either way, the element is weighted when its
                            // structural role equals the priority's role.
                            if (nodalElement.IsPlanar && ((AnalyticalPanel)nodalElement.Element).InternalAnalyticalPanel.StructuralRole.Equals(priority.StructuralRole))
                            {
                                nodalElement.UpdateWeight(weight);
                            }
                            else if (!nodalElement.IsPlanar && ((AnalyticalMember)nodalElement.Element).InternalAnalyticalMember.StructuralRole.Equals(priority.StructuralRole))
                            {
                                nodalElement.UpdateWeight(weight);
                            }
                        }
                        break;

                    case AdjustmentPriorityType.BringBoundingBoxToFront:
                    case AdjustmentPriorityType.SendBoundingBoxToBack:
                        if (priority.Type == AdjustmentPriorityType.BringBoundingBoxToFront)
                        {
                            bringIndex++;
                            weight = bringIndex;
                        }
                        else
                        {
                            sendIndex--;
                            weight = sendIndex;
                        }

                        foreach (NodalElement nodalElement in NodalElements)
                        {
                            if (nodalElement is NodalCurve)
                            { 
                                NodalCurve curve = nodalElement as NodalCurve;

                                //bbox is inclusive
                                if (priority.InclusiveBoundingBox)
                                {
                                    if (priority.BoundingBox.Contains(curve.Curve.StartPoint) && priority.BoundingBox.Contains(curve.Curve.EndPoint))
                                    {
                                        curve.UpdateWeight(weight);
                                    }
                                }
                                else
                                {
                                    if(priority.BoundingBox.ToCuboid().DoesIntersect(curve.Curve))
                                    {
                                        curve.UpdateWeight(weight);
                                    }
                                }
                            }
                            else if (nodalElement is NodalSurface)
                            {
                                NodalSurface surface = nodalElement as NodalSurface;
                                if (priority.InclusiveBoundingBox)
                                {
                                    // Every boundary node must lie inside the box. A surface with
                                    // no boundary nodes leaves isInclusive true and still receives
                                    // the weight.
                                    bool isInclusive = true;
                                    foreach (Node node in surface.BoundaryNodes)
                                    {
                                        if (!priority.BoundingBox.Contains(node.Point))
                                        {
                                            isInclusive = false;
                                            break;
                                        }
                                    }

                                    if (isInclusive)
                                    {
                                        surface.UpdateWeight(weight);
                                    }
                                }
                                else
                                {
                                    if (priority.BoundingBox.ToCuboid().DoesIntersect(surface.Surface))
                                    {
                                        surface.UpdateWeight(weight);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the input elements with their geometry. The geometry of each input element that
        /// is joined to a column, and whose id value is not in alignedElements, is replaced by its
        /// alignment to that column's geometry.
        /// </summary>
        [NodeName("Compute Aligned Geometry")]
        [NodeCategory("Align")]
        [MultiReturn("structuralElements", "geometry")]

        public static Dictionary<string, object> ComputeAlignedGeometry(List<Element> structuralElements, List<Geometry> geometry, HashSet<long> alignedElements)
        {
            var startTimeWatch = RevitShared.TracingStart();
            // Revit API objects that managed code has already released are purged here and again
            // before returning.
            Document.Application.PurgeReleasedAPIObjects();
            Dictionary<Element, Geometry> elements = structuralElements.AsDictionary(geometry);


            // Empty input returns two empty collections straight away, with no status message and
            // no column pass.
            if (elements.Count == 0)
            {
                return new Dictionary<string, object>
                {
                    {"structuralElements", elements.Keys},
                    {"geometry", elements.Values}
                };
            }

            RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(AnalyticalAutomation.Properties.Resources.R185);

            // Only entries with a non-null element in the structural columns category serve as
            // references. They are ordered ascending by the minimum Z of their bounding box. A
            // column with no bounding box gives null, which OrderBy places before any value.
            Dictionary<Element, Geometry> elementsS = (from x in elements
                                                       where x.Key!= null && x.Key.InternalElement != null && x.Key.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns
                                        select x).ToDictionary(x => x.Key, y=>y.Value).OrderBy(x=>x.Value.BoundingBox?.MinPoint.Z).
                                        ToDictionary(y=>y.Key, z=>z.Value);



            List<BuiltInCategory> builtInCategoriesS = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralColumns
            };
            // The bounding-box map covers columns only. FindJoinedElements searches it with
            // top-only inflation for each column.
            Dictionary<ElementId, BoundingBoxXYZ> structuralBBoxMap = AdjustmentUtilities.GetElementsBoundingBoxMap(builtInCategoriesS, null);
            InflateOptions sOptions = new InflateOptions(InflateType.TopOnly);

            foreach (KeyValuePair<Element, Geometry> elementS in elementsS)
            {
                // The abort check runs once per column. Throwing ends the node without returning
                // any of the geometry aligned so far.
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted()) throw new OperationCanceledException();

                Element eS = elementS.Key;
                // A column whose geometry has no bounding box is skipped. The category test
                // repeats the filter applied when elementsS was built.
                if (eS.InternalElement != null && elements[elementS.Key].BoundingBox != null && builtInCategoriesS.Contains(eS.InternalElement.Category.BuiltInCategory))
                {
                    Plane refPlane = Plane.ByOriginNormal(elements[elementS.Key].BoundingBox.MaxPoint, Vector.ZAxis());
                    List<ElementId> foundElements = eS.InternalElement.FindJoinedElements(structuralBBoxMap, sOptions);
                    if (foundElements.Count == 0) continue;

                    foreach (ElementId id in foundElements)
                    {
                        Element nE = Revit.Elements.ElementWrapper.ToDSType(RevitShared.Document.GetElement(id), true);
                        // A joined element is aligned only if it is one of the inputs, so that it
                        // has geometry to replace, and its ElementId.Value is not in
                        // alignedElements.
                        if (nE != null && elements.ContainsKey(nE) && !alignedElements.Contains(id.Value))
                        {
                            // The reference comes from the live map, not from elementsS. For
                            // example, if a column at Z 0 is joined to a column at Z 3, the upper
                            // column is aligned first. Its new geometry then becomes the reference
                            // for whatever is joined to it.
                            Geometry nG = elements[eS].AlignGeometryWithReference(elements[nE]);
                            // A null result keeps the element's previous geometry.
                            if (nG != null)
                            {
                                elements[nE] = nG;

                            }
                        }
                    }
                }
            }
            
            Document.Application.PurgeReleasedAPIObjects();
            RevitShared.TracingEnd(startTimeWatch);
            // Keys and Values enumerate the same dictionary, so entry i of structuralElements
            // pairs with entry i of geometry.
            return new Dictionary<string, object>
            {
                {"structuralElements", elements.Keys},
                {"geometry", elements.Values}
            };

        }



    }
}
