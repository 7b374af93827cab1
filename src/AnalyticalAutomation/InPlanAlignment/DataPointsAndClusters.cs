/*
 * Plain data holders for clustering: DirDataPoint and DirClusterCentre carry angles for direction
 * clustering, while DataPoint, ClusterCentre and ClusterDistribution carry line-based points,
 * centres and their assignment. LineSegment keeps a line's ax + by + c = 0 coefficients and turns
 * them into a rotated UV frame aligned with the line's direction.
 */
using System.Collections.Generic;
using Autodesk.DesignScript.Geometry;
using System;

namespace AnalyticalAutomation.InPlanAlignment
{
    /// <summary>
    ///     Direction data of a single line, used for clustering base directions
    /// </summary>
    public class DirDataPoint
    {
        public double Angle;
        public Tuple<double, int> prLength;
        public double Weight;
        public int NearestClusterIndex;

        public DirDataPoint()
        {
            Angle = 0;
            prLength = new Tuple<double, int>(0, 0);
            Weight = 1;
            // Starting at int.MaxValue keeps a point that has not been assigned yet distinct from
            // one assigned to cluster 0.
            NearestClusterIndex = int.MaxValue;
        }
    }

    public class DirClusterCentre
    {
        public long ClusterId { get; set; } = long.MaxValue;
        public double Angle { get; set; } = double.MaxValue;
    }

    internal class BaseDirectionClusters
    {
        public List<int> vctElbowMethod = new List<int>();
        public Dictionary<double, List<DirClusterCentre>> mpClusters = new Dictionary<double, List<DirClusterCentre>>();
    }

    internal class ClusterCentre
    {
        public int ClusterId { get; set; } = int.MaxValue;
        public LineSegment ClusterLocation { get; set; }
        public double Variance { get; set; }
        public bool IsHighPriorityCluster { get; set; } = false;

        public ClusterCentre(LineSegment ls)
        {
            ClusterLocation = ls;
        }

        /// <summary>
        /// LineSegment is a class, so the copy shares the same ClusterLocation object rather than
        /// duplicating it.
        /// </summary>
        public ClusterCentre(ClusterCentre cc)
        {
            ClusterLocation = cc.ClusterLocation;
            ClusterId = cc.ClusterId;
            IsHighPriorityCluster = cc.IsHighPriorityCluster;
            Variance = cc.Variance;
        }
    }

    internal class ClusterDistribution
    {
        public List<ClusterCentre> Clusters = new List<ClusterCentre>();
        public Dictionary<int, List<long>> DataPointDistribution = new Dictionary<int, List<long>>();
        public double Objective { get; set; }
    }

    /// <summary>
    ///     Class hold objective distance value of the data
    ///     with all the clusters
    /// </summary>
    public class DataPoint
    {
        public long Id { get; set; } = -1;
        public HashSet<Tuple<double, double, double>> Lines { get; set; } = new HashSet<Tuple<double, double, double>>();
        public double Objective { get; set; }
        public Point StartPoint { get; set; }
        public double Weight { get; set; } = 1;
        public double NearestClusterDistance { get; set; }
        public int NearestClusterIndex { get; set; } = int.MaxValue;

        public DataPoint()
        {
            Lines = new HashSet<Tuple<double, double, double>>();
        }

        /// <summary>
        /// Lines gets a fresh set from its initializer, filled with the same immutable tuples, so
        /// adding or removing lines on the copy leaves the original's set unchanged; StartPoint is
        /// shared by reference.
        /// </summary>
        public DataPoint(DataPoint other)
        {
            Id = other.Id;
            Objective = other.Objective;
            StartPoint = other.StartPoint;
            foreach (var l in other.Lines)
            {
                Lines.Add(l);
            }

            Weight = other.Weight;
            NearestClusterDistance = other.NearestClusterDistance;
            NearestClusterIndex = other.NearestClusterIndex;
        }
    }

    // Structure containing representing the coefficients 
    // of the line in the form
    // ax + by + c = 0
    internal class LineSegment
    {
        Tuple<double, double, double> Coefficients = new Tuple<double, double, double>(0, 0, 0);

        public LineSegment(Tuple<double, double, double> l)
        {
            Coefficients = l;
            var (a, b, c) = l;

            // (b, -a) is the direction of ax + by + c = 0, and Atan2(-a, b) is its angle. For a=0,
            // b=1 the angle is 0, giving U=(1,0) and V=(0,1). For a=1, b=0 it is -π/2, giving
            // U=(0,-1) and V=(1,0).
            var angle = Math.Atan2(-a, b);
            m_transformU = UV.ByCoordinates(Math.Cos(angle), Math.Sin(angle));
            m_transformV = UV.ByCoordinates(-Math.Sin(angle), Math.Cos(angle));
        }

        public Tuple<double, double, double> LineCoefficients => Coefficients;
        UV m_transformU;
        UV m_transformV;

        /// <summary>
        /// Each output is the Dot of xy with one axis: u runs along the line and v across it. The
        /// offset c is never applied, so the result is a rotation only, with no shift onto the
        /// line.
        /// </summary>
        public UV UVTransform(UV xy)
        {
            return UV.ByCoordinates(Utils.Dot(m_transformU, xy), Utils.Dot(m_transformV, xy));
        }
    }
}
