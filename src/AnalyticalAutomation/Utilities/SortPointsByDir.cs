/*
 * Orders Revit XYZ points along a fixed direction, using the sign of (x − y)·direction. Example:
 * with direction (1,0,0), x=(2,5,0) against y=(1,9,0) gives a dot of 1, so x sorts after y.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
namespace AnalyticalAutomation.Utilities
{
    internal class SortPointsByDir : IComparer<XYZ>
    {
        private XYZ _sortDir = XYZ.Zero;

        public SortPointsByDir(XYZ sortDirection)
        {
            _sortDir = sortDirection;
        }

        public int Compare(XYZ x, XYZ y)
        {
            // Points whose difference is perpendicular to the direction compare as equal, whatever
            // their other coordinates.
            double dot = x.Subtract(y).DotProduct(_sortDir);
            if (dot > 0)
            {
                return 1;
            }

            if (dot < 0)
            {
                return -1;
            }

            return 0;
        }
    }
}
