/*
 * Two Dynamo nodes prepare structural elements for analytical work. TrimExtendGeometry works on a
 * copy of the geometry list, which is kept index-aligned with the element list. It first trims or
 * extends framing members where they meet each other, then fits framing members with at most one
 * adjusted end against braces, and returns the elements with the adjusted copy. A shared map of
 * element ids to adjusted end indices keeps an end from being moved twice. FilterForSelection
 * drops analytical objects and reference points, chooses elements by option, and in RecreateAll
 * mode deletes their associated elements in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Data.Common;
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit;
using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Structure;

using Dynamo.Graph.Nodes;

using Autodesk.DesignScript.Runtime;


using RevitServices.Transactions;
using RevitServices.Persistence;

using RevitServices;

using Revit.Elements;
using Revit.GeometryConversion;

using DynamoUnits;

using RevitExtensionsBTsut;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;

using AnalyticalAutomation.Utilities;

using Element = Revit.Elements.Element;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    public static partial class AnalyticalAdjustment
    {
        #region Main
        [NodeName("Trim or Extend Geometry")]
        [NodeCategory("Align")]
        [MultiReturn(new[] { "structuralElements", "geometry" })]
        public static Dictionary<string, object>
          TrimExtendGeometry
          (
            List<Element> structuralElements,
            List<Autodesk.DesignScript.Geometry.Geometry> geometry,
            List<ElementGeometricalData> geomData
          )
        {
            var t = RevitShared.TracingStart();
            var doc = RevitShared.Document;
            doc.Application.PurgeReleasedAPIObjects();

            // Bad or mismatched input returns the inputs unchanged, so the node passes them
            // through instead of failing.
            if (structuralElements == null || geometry == null || structuralElements.Count != geometry.Count || geomData == null)
            {
                return new Dictionary<string, object>()
                {
                    { "structuralElements", structuralElements },
                    { "geometry", geometry },
                };
            }

            RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(Properties.Resources.R182);
            
          

            // Only the list is copied, so the input list itself is never modified. Slots are
            // replaced as members are adjusted and are found through elementIdMap indices, which
            // match structuralElements.
            var geometryCopy = new List<Autodesk.DesignScript.Geometry.Geometry>(geometry);
            var gDictionary = AdjustmentUtilities.AsDictionary(geomData);
            // Keyed by element id, holding the end indices already adjusted; Contains(id, end)
            // tests a single end.
            var visitedElements = new Dictionary<long, List<int>>();
            var options = new InflateOptions(InflateType.LeftRight);
            var elementIdMap = AdjustmentUtilities.GetElementsIndexMap(structuralElements);

            //Step 1: Beams
            var beams = structuralElements.Where(x => x != null && x.InternalElement != null && x.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming).ToList();

            var bbMap = AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory> { BuiltInCategory.OST_StructuralFraming });
            // Nodes with the most children come first, so the busiest joints are settled before
            // simpler ones can claim their member ends.
            var intersectBeams = AdjustmentUtilities.BuildIntersections(beams, bbMap, geometry, elementIdMap, gDictionary, options).OrderByDescending(x => x.Children.Count).ToList();


            for (int i = 0; i < intersectBeams.Count; i++)
            {
                if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                {
                    throw new OperationCanceledException();
                }

                if (!visitedElements.Contains(intersectBeams[i].Id.Value, intersectBeams[i].End))
                {
                    // The node's own member and end join its children, so the trim data covers
                    // every member at the joint.
                    var tdata = TrimExtendDataUtils.GetTrimExtendData(new List<IntersectionNode>(intersectBeams[i].Children) { new IntersectionNode(intersectBeams[i].Id, intersectBeams[i].End) }, elementIdMap, geometryCopy);
                    var filteredTData = tdata.Where(x => x.End != -1).ToList();
                    // A pair is chosen only when more than two usable ends meet. With three
                    // members, the pair with the largest Angle from AsPairs is joined first, and
                    // the rest are handled by the loop below.
                    var pair = filteredTData.Count > 2 ? filteredTData.AsPairs().OrderByDescending(x => x.Angle).FirstOrDefault() : null;

                    if (pair != null)
                    {
                        // Clean up step:
                        var intersection = pair.Item1.Plane.IntersectPlane(pair.Item2.Plane);

                        if (intersection != null)
                        {
                            // -1 marks an element missing from the index map, and the
                            // canTrimExtend checks below reject it.
                            if (!elementIdMap.TryGetValue(pair.Item1.Id.Value, out var index1))
                            {
                                index1 = -1;
                            }

                            if (!elementIdMap.TryGetValue(pair.Item2.Id.Value, out var index2))
                            {
                                index2 = -1;
                            }

                            // This plane has the intersection line's direction as its normal and
                            // is used only to test which end of each member can reach the joint.
                            var intersectionPlane = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(intersection.Direction.ToXyz(false), intersection.StartPoint.ToXyz());
                            // IgnoreTol is set on a copy, so the shared options keep their
                            // tolerance for later calls.
                            var o = new InflateOptions(options); o.IgnoreTol = true;
                            int adjusted1 = -1;
                            int adjusted2 = -1;
                            var canTrimExtend1 = index1 != -1 && TrimExtendDataUtils.CanTrimExtend(structuralElements[index1].InternalElement, intersectionPlane, o, gDictionary, out adjusted1) && !visitedElements.Contains(pair.Item1.Id.Value, adjusted1);
                            var canTrimExtend2 = index2 != -1 && TrimExtendDataUtils.CanTrimExtend(structuralElements[index2].InternalElement, intersectionPlane, o, gDictionary, out adjusted2) && !visitedElements.Contains(pair.Item2.Id.Value, adjusted2);

                            // Both members must be adjustable. Each is cut to the other's plane
                            // using the other element's tolerance, and both ends are recorded as
                            // done.
                            if (canTrimExtend1 && canTrimExtend2)
                            {
                                geometryCopy[index1] = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(
                                    pair.Item2.Plane,
                                    geometryCopy[index1],
                                    ElementGeometricalData.GetTolerance(doc.GetElement(pair.Item2.Id), gDictionary));
                                visitedElements.Add(pair.Item1.Id.Value, adjusted1);

                                geometryCopy[index2] = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(
                                    pair.Item1.Plane,
                                    geometryCopy[index2],
                                    ElementGeometricalData.GetTolerance(doc.GetElement(pair.Item1.Id), gDictionary));
                                visitedElements.Add(pair.Item2.Id.Value, adjusted2);
                            }
                        }
                    }

                    // Every end at the joint still not adjusted, including those outside the
                    // chosen pair, is cut to its best target plane.
                    foreach (var data in tdata)
                    {
                        if (!visitedElements.Contains(data.Id.Value, data.End))
                        {
                            if (elementIdMap.TryGetValue(data.Id.Value, out var index))
                            {
                                var best = TrimExtendDataUtils.GetBestTrimExtendData(structuralElements, elementIdMap, geometryCopy, ref tdata, data, options, gDictionary);

                                if (best != null)
                                {
                                    var geomElement = doc.GetElement(best.Id);
                                    geometryCopy[index] = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(
                                         best.Plane,
                                         geometryCopy[index],
                                         ElementGeometricalData.GetTolerance(geomElement, gDictionary));
                                    // The end is recorded only when a target was found, so an end
                                    // with no best match can still be adjusted at a later joint.
                                    visitedElements.Add(data.Id.Value, data.End);
                                }
                            }
                        }
                    }
                }
            }

            // Step 2: Braces
            var braces = beams.Where(x => !visitedElements.ContainsKey(x.InternalElement.Id.Value) || visitedElements[x.Id].Count() == 1).ToList();

            if (braces.Count > 0)
            {
                // Intersections here use brace bounding boxes, and BuildIntersections receives the
                // input geometry, not geometryCopy.
                var bbMap2 = AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory> { BuiltInCategory.OST_BraceStraight });

                intersectBeams = AdjustmentUtilities.BuildIntersections(braces, bbMap2, geometry, elementIdMap, gDictionary, options).OrderByDescending(x => x.Children.Count).ToList();

                for (int i = 0; i < intersectBeams.Count; i++)
                {
                    if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
                    {
                        throw new OperationCanceledException();
                    }

                    if (!visitedElements.Contains(intersectBeams[i].Id.Value, intersectBeams[i].End))
                    {
                        // Children with End -1 are removed from the node in place; a node with
                        // none left is skipped.
                        intersectBeams[i].Children.RemoveAll(x => x.End == -1);

                        if (intersectBeams[i].Children.Count == 0) { continue; }

                        if (elementIdMap.TryGetValue(intersectBeams[i].Id.Value, out var index1))
                        {
                            // Describes the member's current adjusted geometry at this node's end,
                            // which is what gets cut.
                            var tdata = new TrimExtendData(intersectBeams[i].Id, geometryCopy[index1], intersectBeams[i].End, false, false);
                            var data = TrimExtendDataUtils.GetTrimExtendData(new List<IntersectionNode>(intersectBeams[i].Children), elementIdMap, geometryCopy);
                            // No closest brace, or one whose geometry is not a curve, leaves the
                            // member as it is.
                            var closest = TrimExtendDataUtils.GetClosestTrimExtendData(data, tdata, gDictionary);

                            if (closest == null)
                            {
                                continue;
                            }

                            if (closest.Geometry is not Autodesk.DesignScript.Geometry.Curve c) { continue; }

                            var inputPlane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(c.StartPoint, tdata.Plane.Normal);
                            // A null direction means no usable cut direction toward the brace
                            // plane, so the member is skipped.
                            var dir = tdata.GetDirection(closest.Plane, closest.Plane.Origin);

                            if (dir == null) continue;

                            // The cut plane passes through the brace curve's start point. The
                            // double.MaxValue tolerance keeps distance from limiting the trim or
                            // extension. This step adds nothing to visitedElements.
                            var referencePlane = Autodesk.DesignScript.Geometry.Plane.ByOriginNormal(c.StartPoint, dir);
                            geometryCopy[index1] = AdjustmentUtilities.TrimExtendGeometryOnReferencePlane(referencePlane, geometryCopy[index1], double.MaxValue);
                        }
                    }
                }
            }

            // Released API objects are purged again after the many geometry conversions above.
            doc.Application.PurgeReleasedAPIObjects();
            RevitShared.TracingEnd(t);

            // The element list is returned as given, with geometry in the same order and of the
            // same count.
            return new Dictionary<string, object>()
            {
                { "structuralElements", structuralElements },
                { "geometry", geometryCopy },
            };
        }


        [NodeName("Filter for Selection")]
        [NodeCategory("Query")]
        public static List<Element> FilterForSelection
           (
            List<Element> structuralElements,
            int option,
            string logFilePath
           )
        {
            // The log path and cache are reset before the null check, so they change even when the
            // node returns null.
            RevitShared.LogFilePath = logFilePath;
            RevitShared.ClearCache();

            if (structuralElements == null)
            {
                return null;
            }

            // The integer is cast without a range check; a value matching neither option adds no
            // elements and deletes nothing.
            var mode = (FilterForSelectionOption)option;

            var output = new List<Element>();
            var toDelete = new List<ElementId>();

            for (int i = 0; i < structuralElements.Count; i++)
            {
                var element = structuralElements[i];
                if (element == null)
                {
                    continue;
                }

                // Analytical panels, members, openings and reference points are never passed on.
                if (element.InternalElement is AnalyticalPanel)
                {
                    continue;
                }

                if (element.InternalElement is AnalyticalMember)
                {
                    continue;
                }

                if (element.InternalElement is AnalyticalOpening)
                {
                    continue;
                }

                if (element.InternalElement is Autodesk.Revit.DB.ReferencePoint)
                {
                    continue;
                }

                var associated = element.GetAssociatedElementsIfExists();

                // && binds tighter than ||, so RecreateAll keeps every remaining element, while
                // CreateOnlyNew keeps only elements without associated elements.
                if (associated == null && mode == FilterForSelectionOption.CreateOnlyNew || mode == FilterForSelectionOption.RecreateAll)
                {
                    output.Add(element);
                }

                if (associated != null && mode == FilterForSelectionOption.RecreateAll)
                {
                    // Associated element ids are gathered across all inputs, so the deletion below
                    // runs once rather than per element.
                    toDelete = toDelete.Concat(associated).ToList();
                }
            }

            // Deletion runs inside a Dynamo-managed transaction, and only in RecreateAll mode with
            // something to delete.
            if (toDelete.Count != 0 && mode == FilterForSelectionOption.RecreateAll)
            {
                TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
                RevitShared.Document.Delete(toDelete);
                TransactionManager.Instance.TransactionTaskDone();
            }

            // The filtered list holds the same element wrappers that were passed in; no copies are
            // made.
            RevitShared.Document.Application.PurgeReleasedAPIObjects();
            return output;
        }
        #endregion
    }
}
