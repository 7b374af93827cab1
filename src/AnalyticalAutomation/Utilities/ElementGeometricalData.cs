/*
 * Caches each Revit element's thickness and width in a dictionary the caller owns. Values are
 * computed once per key by AdjustmentUtilities.ComputeThickness and reused by later calls. The key
 * is the element's type id, or its own id when it has no type, so elements sharing a type share
 * one entry. GetThickness and GetWidth both go through GetOrComputeGeometricalData, and
 * GetTolerance passes the cached thickness on to AdjustmentUtilities.GetSurroundingTolerance. A
 * null element or dictionary yields -1.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AnalyticalAutomation.MvvmModels;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
namespace AnalyticalAutomation.Utilities
{
    public class ElementGeometricalData
    {
        /// <summary>
        /// Holds the dictionary key the data was computed for; it keeps InvalidElementId.Value only
        /// when built through the empty constructor.
        /// </summary>
        public long Id { get; private set; } = ElementId.InvalidElementId.Value;

        public static double GetTolerance(Element element, Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            // The thickness passed on can be -1 when the element or dictionary is null; it is
            // handed over unchanged.
            return AdjustmentUtilities.GetSurroundingTolerance(element, GetThickness(element, geomDataDict));
        }

        public static double GetThickness(Element element, Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            var geomData = GetOrComputeGeometricalData(element, geomDataDict);
            if (geomData == null)
            {
                return -1;
            }

            return geomData._thickness;
        }

        public static double GetWidth(Element element, Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            var geomData = GetOrComputeGeometricalData(element, geomDataDict);
            if (geomData == null)
            {
                return -1;
            }

            return geomData._width;
        }

        /// <summary>
        /// Example: two walls of one wall type both get that type's id, so the second lookup hits
        /// the entry the first created; a null element gives -1.
        /// </summary>
        public static long GetGeometricalDataKey(Element element)
        {
            if (element == null)
            {
                return -1;
            }
            
            long key = element.Id.Value;
            var typeId = element.GetTypeId();
            // Elements with no type fall back to their own id, so each of them gets a separate
            // cache entry.
            if (typeId != ElementId.InvalidElementId)
            {
                key = typeId.Value;
            }

            return key;
        }

        /// <summary>
        /// Check if element's structural data has already been processed, if yes then return existing one
        /// else process analytical data.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private static ElementGeometricalData GetOrComputeGeometricalData(Element element, Dictionary<long, ElementGeometricalData> geomDataDict)
        {
            if (element == null)
            {
                return null;
            }

            if (geomDataDict == null)
            {
                return null;
            }

            // Any lookup that reaches this line has a non-null element, so the key is never the -1
            // null marker here.
            long key = GetGeometricalDataKey(element);

            // Computes only on a miss, so ComputeThickness runs once per key for the dictionary's
            // lifetime; a stored entry is never refreshed.
            if (!geomDataDict.ContainsKey(key))
            {
                var geomData = ComputeGeometricalData(key, element);
                geomDataDict.Add(key, geomData);
            }

            return geomDataDict[key];
        }
        public ElementGeometricalData() { }
        public static ElementGeometricalData ComputeGeometricalData(long key, Element element)
        {
            if (element == null)
            {
                return null;
            }

            // Item1 is stored as thickness and Item2 as width, with no check on either value.
            var thickness = AdjustmentUtilities.ComputeThickness(element);
            ElementGeometricalData result = new ElementGeometricalData
            {
                Id = key,
                _thickness = thickness.Item1,
                _width = thickness.Item2,
            };
            return result;
        }

        /// <summary>
        /// -1 is the value both getters return when no data could be computed, so callers must
        /// treat it as "unknown" rather than a size.
        /// </summary>
        private double _thickness = -1;
        private double _width = -1;
    }
}
