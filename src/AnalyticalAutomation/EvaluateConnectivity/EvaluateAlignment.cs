/*
 * Two Dynamo nodes inspect analytical elements of the shared Revit document and write their
 * findings to a text log. The vertical check keeps analyticals whose physical counterpart is a
 * wall or column and sorts them by bounding-box bottom. For each host it looks up nearby physical
 * elements in a bounding-box map of walls and columns, then logs pairs whose analyticals are
 * neither connected nor vertically aligned, and returns the flagged analyticals. The level check
 * reads offset and reference-level parameters on each element's analytical nodes, groups them per
 * level, and appends a summary and per-category listings to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnalyticalAutomation.Utilities;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Dynamo.Graph.Nodes;
using Element = Revit.Elements.Element;

namespace AnalyticalAutomation.EvaluateConnectivity
{
    /// <summary>
    /// Evaluation nodes for the alignment of analytical elements
    /// </summary>
    public static class EvaluateAlignment
    {
        /// <summary>
        /// Evalutes whether analytical are vertically aligned to their physical counterparts
        /// </summary>
        /// <param name="analyticalElements">Input analytical elements. Returns null when missing or empty.</param>
        /// <param name="logFilePath">Log file path. The file is overwritten.</param>
        [NodeName("Evaluate Vertical Alignment")]
        [NodeCategory("Evaluate")]
        [IsVisibleInDynamoLibrary(true)]
        public static List<Element> EvaluateVerticalAlignment(List<Element> analyticalElements, string logFilePath)
        {
            // walk trough input analyticals
            if (analyticalElements == null || analyticalElements.Count == 0)
                return default;

            // containers to collect situations
            List<Element> non_verticals = new List<Element>();

            // One manager serves the predicate and the main loop; if the document has none, the
            // node returns null.
            var managerAnalytical = Autodesk.Revit.DB.Structure.AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
            if (managerAnalytical == default)
                return default;

            // a function to evaluate one is host like object and the other - analytical element
            Func<Element, bool> predicateWallsColumns = elem =>
            {
                // Returning default yields false here, so null inputs are filtered out rather than
                // throwing.
                if (elem is null || elem.InternalElement is null)
                    return default;
                // Maps the analytical id to its physical element; an unassociated analytical gives
                // an element that fails the next check and is excluded.
                var associatedElemId = managerAnalytical.GetAssociatedElementId(elem.InternalElement.Id);
                var associatedElem = RevitShared.Document.GetElement(associatedElemId);
                if (associatedElem == default)
                    return default;

                // Only walls, architectural columns and structural columns pass; for example the
                // analytical of a beam or floor is dropped.
                var bic = associatedElem.Category.BuiltInCategory;
                if (bic == Autodesk.Revit.DB.BuiltInCategory.OST_Walls || bic == Autodesk.Revit.DB.BuiltInCategory.OST_Columns || bic == Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns)
                    return true;
                return false;
            };

            // Filtering happens before sorting, so the sort below touches only candidate elements.
            var analyticalColumnsWallsFloors = analyticalElements.Where(x => predicateWallsColumns(x)).ToList();

            // inflate bounding boxes
            InflateOptions inflateOptions = new InflateOptions(InflateType.TopOnly);
            // The map covers walls and columns of the whole document and is built once, then
            // reused for every host in the loop.
            Dictionary<ElementId, BoundingBoxXYZ> elementBoundingMap = AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory>()
            {
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralColumns
            });

            // order elements by ascending elevation
            analyticalColumnsWallsFloors = analyticalColumnsWallsFloors.OrderBy(x => x.BoundingBox.MinPoint.Z).ToList();
            // False overwrites the file, so a previous log is lost and the file exists even when
            // nothing is flagged.
            using (StreamWriter writeHandle = new StreamWriter(logFilePath, false))
            {
                foreach (var le in analyticalColumnsWallsFloors)
                {
                    // Only true AnalyticalElement instances can be queried for connections and
                    // alignment.
                    if (le.InternalElement is not Autodesk.Revit.DB.Structure.AnalyticalElement ale)
                        continue;

                    // Filled by the helper; connectedAnalyticals later exempts joined neighbours
                    // that are already analytically connected to this element.
                    HashSet<ElementId> connectedAnalyticals = new HashSet<ElementId>();
                    HashSet<ElementId> referenceElems = new HashSet<ElementId>();
                    EvaluationUtilities.GetConnectedAnalyticalElements(ale, managerAnalytical, connectedAnalyticals, referenceElems, true);

                    // The physical host is needed because neighbours are found through physical
                    // bounding boxes, not analytical geometry.
                    var currentAssocId = managerAnalytical.GetAssociatedElementId(ale.Id);
                    Autodesk.Revit.DB.Element currentAssocHost = RevitShared.Document.GetElement(currentAssocId);
                    if (currentAssocHost is null)
                        continue;

                    // A host with no neighbours has nothing to compare against and is skipped.
                    var joinedElements = AdjustmentUtilities.FindJoinedElements(currentAssocHost, elementBoundingMap, inflateOptions);
                    if (joinedElements.Count == 0)
                        continue;
                    // Entries are ordered ascending by their Value, which sets the order of log
                    // lines for this host.
                    joinedElements = joinedElements.OrderBy(x => x.Value).ToList();

                    foreach (var el in joinedElements)
                    {
                        // A physical neighbour may carry several analyticals; one with none cannot
                        // be compared.
                        var joinedAnalyticalIds = managerAnalytical.GetAssociatedElementIds(el);
                        if (joinedAnalyticalIds.Count == 0)
                            continue;

                        // check whether the associated physical also share common references with the 'current' host element
                        if (connectedAnalyticals.Intersect(joinedAnalyticalIds).Any())
                            continue;

                        // we still need to test for not vertically aligned connected elements
                        if (EvaluationUtilities.GeometriesAreVerticallyAligned(ale, RevitShared.Document.GetElement(joinedAnalyticalIds.First()) as Autodesk.Revit.DB.Structure.AnalyticalElement))
                            continue;

                        // report the misaligned pair
                        writeHandle.WriteLine("Analytical counterparts of these physical elements are not vertically aligned: {0} - {1}", currentAssocId, el);
                        // An analytical appears once in the result even when several neighbours
                        // are misaligned, while the log still gets one line per pair.
                        if (!non_verticals.Contains(le))
                            non_verticals.Add(le);
                    }
                }
            }

            // No findings give an empty list, unlike the null returned for missing input.
            return non_verticals;
        }


        /// <summary>
        /// Gathers and evalute information for level alignment with respect to element visibility - hidden/visible.
        /// </summary>
        /// <param name="analyticalElements">Input analytical elements. Nothing is evaluated when missing or empty.</param>
        /// <param name="logFilePath">Log file path. The log is appended; nothing is evaluated when missing.</param>
        [NodeName("Evaluate Level Alignment")]
        [NodeCategory("Evaluate")]
        [IsVisibleInDynamoLibrary(true)]
        public static void EvaluateLevelAlignment(List<Element> analyticalElements, string logFilePath)
        {
            // walk trough analytical linear elements
            if (analyticalElements == null || analyticalElements.Count == 0 || string.IsNullOrEmpty(logFilePath))
                return;

            // elements offset from their level
            Dictionary<ElementId, List<long>> offsetters = new Dictionary<ElementId, List<long>>();

            // elements assigned to hidden levels
            Dictionary<ElementId, List<long>> hidders = new Dictionary<ElementId, List<long>>();

            // All levels of the document are collected, not only those in the active view.
            var levels = new FilteredElementCollector(RevitShared.Document).OfClass(typeof(Autodesk.Revit.DB.Level)).ToElements();
            var currentView = RevitShared.Document.ActiveView;
            // Hidden means hidden in the active view; this is a deferred query, so it re-runs
            // IsHidden over all levels on each Contains call below.
            var hiddenLevels = levels.Where(x => x.IsHidden(currentView)).Select(y => y.Id);

            // collect level alignment status for all analytical elements
            foreach (Element el in analyticalElements)
            {
                // Nodes are the reference points bounding the analytical element; an element with
                // none is skipped.
                ISet<ElementId> analyticalNodes = EvaluationUtilities.GetAnalyticalNodes(el.InternalElement as Autodesk.Revit.DB.Structure.AnalyticalElement);
                if (analyticalNodes.Count == 0)
                    continue;

                // Holds one entry per node that is offset or sits on a hidden level; unaffected
                // nodes add nothing.
                List<LevelAlignment> groups = new List<LevelAlignment>();

                foreach (ElementId nodeId in analyticalNodes)
                {
                    // Only ReferencePoint nodes carry the offset and level parameters read below.
                    if (RevitShared.Document.GetElement(nodeId) is not ReferencePoint refNode)
                        continue;

                    var offsetParameter = refNode.GetParameterById(BuiltInParameter.ANALYTICAL_OFFSET_PARAM);
                    var levelParameter = refNode.GetParameterById(BuiltInParameter.ANALYTICAL_REFERENCE_LEVEL_PARAM);
                    

                    // Both parameters must exist and hold values, otherwise the node cannot be
                    // judged and is ignored.
                    if (offsetParameter is not null && offsetParameter.HasValue && levelParameter is not null && levelParameter.HasValue)
                    {
                        var currentParamLevelId = levelParameter.AsElementId();
                        bool isLevelHidden = hiddenLevels.Contains(currentParamLevelId);
                        // A tolerance test rather than == 0, so tiny floating-point offsets still
                        // count as aligned.
                        bool isOffsetted = !MathComparisonUtils.IsAlmostZero(offsetParameter.AsDouble());
                        if (isLevelHidden || isOffsetted)
                        {
                            groups.Add(new LevelAlignment(currentParamLevelId, isOffsetted, isLevelHidden));
                        }
                    }
                }

                // Groups node findings by level; for example two nodes on level A, one offset and
                // one on a hidden level, form one group that feeds both dictionaries.
                var targetLevels = groups.GroupBy(x => x.Id).ToList();
                if (targetLevels.Count > 0)
                {
                    // record offset and hidden level situations per level
                    foreach(var combo in targetLevels)
                    {
                        // Each group is checked against each predicate separately, so an element
                        // can be recorded under a level as offset, hidden, or both; the helper
                        // updates the dictionaries passed by ref.
                        EvaluationUtilities.CheckAndAddElement(combo, x => x.IsNonZeroOffset, el.Id, ref offsetters);
                        EvaluationUtilities.CheckAndAddElement(combo, x => x.IsLevelHidden, el.Id, ref hidders);
                    }
                }
            }

            // True appends, so repeated runs or the vertical check can share one log file.
            using (StreamWriter writeHandle = new StreamWriter(logFilePath, true))
            {
                // Totals sum list lengths across levels, so an element recorded under two levels
                // counts twice.
                int offsetCount = offsetters.Sum(y => y.Value.Count);
                int hiddenCount = hidders.Sum(y => y.Value.Count);
                // When nothing was found, the log gets no lines at all.
                if (offsetCount > 0 || hiddenCount > 0)
                {
                    writeHandle.WriteLine($"Identified situations:");
                    // assess overall statistics
                    if (offsetCount > 0)
                        writeHandle.WriteLine($"\t* Elements not aligned to levels - {offsetCount}");
                    if (hiddenCount > 0)
                        writeHandle.WriteLine($"\t* Elements aligned to hidden levels - {hiddenCount}");

                    writeHandle.WriteLine("Detailed insights:");
                    if (offsetCount > 0)
                    {
                        writeHandle.WriteLine("\tLevel Alignment:");
                        foreach (var record in offsetters)
                        {
                            // Levels that no longer resolve, or have no name, are left out of the
                            // detail section but still counted in the totals above.
                            var level = RevitShared.Document.GetElement(record.Key);
                            if (level == default)
                                continue;

                            var levelName = level.Name;
                            if (string.IsNullOrEmpty(levelName))
                                continue;

                            writeHandle.WriteLine("\t\t* [" + levelName + "]:");
                            // Stored long ids are turned back into elements and grouped by
                            // category, giving lines such as "3 - Walls : 101,102,103".
                            foreach (var combo in record.Value.Select(x => { return RevitShared.Document.GetElement(new ElementId(x)); }).GroupBy(y => y.Category.BuiltInCategory))
                            {
                                var list = combo.ToList();
                                var category = RevitShared.Document.Settings.Categories[combo.Key];
                                writeHandle.WriteLine($"\t\t\t* {list.Count} - {category.Name} : {string.Join(",", list.Select(x => { return x.Id.Value; }))}");
                            }
                        }
                    }

                    if (hiddenCount > 0)
                    {
                        writeHandle.WriteLine("\tAligned to hidden levels:");
                        foreach (var record in hidders)
                        {
                            // Same per-level and per-category listing as above, built from the
                            // hidden-level records.
                            var level = RevitShared.Document.GetElement(record.Key);
                            if (level == default)
                                continue;

                            var levelName = level.Name;
                            if (string.IsNullOrEmpty(levelName))
                                continue;

                            writeHandle.WriteLine("\t\t* [" + levelName + "]:");
                            foreach (var combo in record.Value.Select(x => { return RevitShared.Document.GetElement(new ElementId(x)); }).GroupBy(y => y.Category.BuiltInCategory))
                            {
                                var list = combo.ToList();
                                var category = RevitShared.Document.Settings.Categories[combo.Key];
                                writeHandle.WriteLine($"\t\t\t* {list.Count} - {category.Name} : {string.Join(",", list.Select(x => { return x.Id.Value; }))}");
                            }
                        }
                        // Returning inside the using block still disposes the writer, so the
                        // appended text is flushed.
                        return;
                    }
                }
            }
        }
    }
}
