/*
 * Groups planar elements into grid lines, first by direction and then by offset along each
 * direction. Direction points go through AddNewDirDataPoint, which pools near-equal angles, and
 * RunGridLineDirClustering turns the pooled angles into direction lines. For each such direction,
 * RunGridLineClustering keeps the points that have a line close to it and seeds line clusters
 * across the offset range. It refines them with a weighted k-means-style loop and then merges
 * clusters that lie too close together. ComputeTolerances fills the static tolerances that
 * filtering, seeding and verification read, so it needs to run before either clustering pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.DesignScript.Geometry;

namespace AnalyticalAutomation.InPlanAlignment
{
    internal class GridLineCluster
    {
        /// <summary>
        /// Raw points from AddNewDataPoint; clustering reads them only through the fresh DataPoint
        /// objects built by FilterDataPointsBasedOnDirection.
        /// </summary>
        private List<DataPoint> DataPoints = new();
        /// <summary>
        /// Maps each index in DirDataPoints to that entry's first angle; new angles are compared
        /// against these stored values, which are never updated when points are pooled.
        /// </summary>
        private Dictionary<int, double> m_mpLineDirections = new();
        private List<DirDataPoint> DirDataPoints = new();
        /// <summary>
        /// Filled by RunGridLineDirClustering, which stores its direction clusters under key 0.
        /// </summary>
        private BaseDirectionClusters m_directionClusteringData = new();

        /// <summary>
        /// Base angle tolerance; ComputeTolerances multiplies it by factorForDeviation to get
        /// AngleDeviation.
        /// </summary>
        private const double AngleTol = 1d;
        /// <summary>
        /// Rounding tolerance handed to Utils.GetRational so that nearly identical cluster lines
        /// collapse to one key during deduplication.
        /// </summary>
        private const double m_ClusterSnapTol = 0.01;
        /// <summary>
        /// Fraction of a region's width added on both sides of each region, and the fraction by
        /// which the minimum cluster count is reduced.
        /// </summary>
        private const double RegionOverlap = 0.1;

        /// <summary>
        /// Converted with Converter.FromRevit and scaled in ComputeTolerances to give
        /// MinimumDistBetweenClusters.
        /// </summary>
        public static double MinDistanceBetweenClustersInFeet = 1d;

        public Plane RefPlane { get; set; }
        public BaseDirectionClusters DirectionClusteringData => m_directionClusteringData;
        /// <summary>
        /// These three statics are set by ComputeTolerances and shared by every instance and by
        /// every parallel iteration of RunGridLineClustering.
        /// </summary>
        public static double MinimumDistBetweenClusters { get; set; }
        public static double MaximumDistanceFromElementToCluster { get; set; }
        public static double AngleDeviation { get; set; }

        public GridLineCluster(Plane refPlane)
        {
            // A null plane leaves RefPlane unset rather than throwing.
            if (refPlane != null)
            {
                RefPlane = refPlane;
            }
        }

        /// <summary>
        /// Tries every cluster count from the minimum up to ceil(minimum × 1.5) in parallel and
        /// picks one result. For example, a minimum of 4 tries 4, 5 and 6. It returns the smallest
        /// count whose verified clusters keep every point within
        /// MaximumDistanceFromElementToCluster. If no count manages that, it returns the largest
        /// count tried. It returns null when there are no points or fewer than two match the
        /// direction.
        /// </summary>
        public ClusterDistribution? RunGridLineClustering(Tuple<double, double, double> dir)
        {
            if (!DataPoints.Any())
            {
                return null;
            }
            List<DataPoint> vctSubsetDataPts = new();

            FilterDataPointsBasedOnDirection(dir, ref vctSubsetDataPts);

            // At least two matching points are needed for a meaningful offset range and for
            // seeding.
            if (vctSubsetDataPts.Count() < 2)
            {
                return null;
            }


            ConcurrentBag<Tuple<int, ClusterDistribution?, bool>> mpClusters = new ();

            var minNumberOfClusters = CalculateMinimumNumberOfClusters(dir, vctSubsetDataPts);
            // Example: a minimum of 5 gives ceil(7.5) = 8, so the counts 5 to 8 are tried; the
            // upper bound passed to Parallel.For is exclusive, hence the +1.
            var maxNumberOfClusters = (int)Math.Ceiling(minNumberOfClusters * 1.5);

            // Each iteration builds its own DataPoint objects and ClusterDistribution, because
            // OptimiseClusters and VerifyClusters write NearestClusterIndex on the points they
            // receive.
            Parallel.For(minNumberOfClusters, maxNumberOfClusters + 1, (n, loopState) =>

            {
                // Receives VerifyClusters' all-within-tolerance result, so it ends up true when
                // every point lies within MaximumDistanceFromElementToCluster of its cluster.
                bool outOfTol = false;

                List<DataPoint> vctClusterableDataPts = new();

                foreach (var dataPt in vctSubsetDataPts)
                {
                    vctClusterableDataPts.Add(new DataPoint(dataPt));
                }

                ClusterDistribution? cluster = new ClusterDistribution();

                // Seeds are chosen deterministically (the first point of each region), so the same
                // input gives the same starting clusters.
                InitiateRegionalClusters(dir, n, vctClusterableDataPts, cluster.Clusters, false);

                // The objective is measured after optimisation but before VerifyClusters merges
                // anything.
                cluster.Objective = OptimiseClusters(vctClusterableDataPts, ref cluster.Clusters);
                // VerifyClusters may merge clusters and reassign NearestClusterIndex on every
                // point, so the grouping below uses indices into this verified list.
                cluster.Clusters = VerifyClusters(cluster.Clusters, ref vctClusterableDataPts, ref outOfTol);

                // Groups point Ids by final cluster index, creating each list the first time an
                // index appears.
                for (int i = 0; i < vctClusterableDataPts.Count(); i++)
                {
                    if (cluster.DataPointDistribution.ContainsKey(vctClusterableDataPts[i].NearestClusterIndex))
                    {
                        cluster.DataPointDistribution[vctClusterableDataPts[i].NearestClusterIndex].Add(vctClusterableDataPts[i].Id);
                    }
                    else
                    {
                        cluster.DataPointDistribution[vctClusterableDataPts[i].NearestClusterIndex] = new List<long>()
                            { vctClusterableDataPts[i].Id };
                    }
                }

                mpClusters.Add(Tuple.Create(n, cluster, outOfTol));

                // Break stops iterations with higher counts from starting, while lower counts
                // still finish; higher counts that already started may also add results, which the
                // ordering below tolerates.
                if (outOfTol) loopState.Break();
            });

            // The bag's order depends on thread timing, so results are sorted by cluster count
            // before one is chosen.
            var orderedClusters = mpClusters.ToList().OrderBy(x => x.Item1);

            if (orderedClusters == null || orderedClusters.Count() == 0)
            {
                return null;
            }

            // Picks the smallest count whose clusters kept every point within tolerance.
            var cluster_distribution = orderedClusters.FirstOrDefault(x => x.Item3);

            if (cluster_distribution != null)
            {
                return cluster_distribution.Item2;
            }
            // Falls back to the largest count tried, which has the most clusters available to
            // absorb outlying points.
            return orderedClusters.Last().Item2;
        }

        /// <summary>
        /// Runs a weighted Lloyd-style loop in which each centre is a line (a, b, c). Each movable
        /// centre is reset to the weighted mean of the coefficients of its points' first lines, and
        /// points are then reassigned. This repeats until no assignment changes, for at most 11
        /// passes. Centres that round to the same coefficients are then collapsed and renumbered.
        /// The method returns the weighted mean squared point-to-line distance and stores a
        /// per-cluster variance.
        /// </summary>
        public double OptimiseClusters(List<DataPoint> vctDataPts, ref List<ClusterCentre> vctClusters)
        {
            // Captured before deduplication, so the accumulator lists sized from it stay at least
            // as long as the deduplicated cluster list.
            int nNumClusters = vctClusters.Count();

            foreach (var dataPt in vctDataPts)
            {
                // Only this first pass records NearestClusterDistance; later reassignments update
                // the index alone.
                var result = FindNearestCluster(dataPt, vctClusters);
                dataPt.NearestClusterIndex = result.Item1;
                dataPt.NearestClusterDistance = result.Item2;
            }

            bool updated = true;

            int nCount = 0;

            while (updated)
            {
                // Caps the loop: nCount runs 0 to 10, giving 11 passes before the break.
                if (nCount > 10) break;
                updated = false;

                // Create variables to hold the sum of weights, weighted numerators and weighted denominators
                List<double> numerators_sum_a = new(new double[nNumClusters]);
                List<double> numerators_sum_b = new(new double[nNumClusters]);
                List<double> numerators_sum_c = new(new double[nNumClusters]);
                List<double> denominators_sum = new(new double[nNumClusters]);

                for (int i = 0; i < vctDataPts.Count(); i++)
                {
                    DataPoint? dataPt = vctDataPts.ElementAt(i);
                    // Filtered points carry lines that all come from the same start point and
                    // direction, so the first line represents the point.
                    var (dpt_num_a, dpt_num_b, dpt_num_c) = dataPt.Lines.First();

                    double weight = dataPt.Weight;

                    numerators_sum_a[dataPt.NearestClusterIndex] += dpt_num_a * weight;
                    numerators_sum_b[dataPt.NearestClusterIndex] += dpt_num_b * weight;
                    numerators_sum_c[dataPt.NearestClusterIndex] += dpt_num_c * weight;

                    denominators_sum[dataPt.NearestClusterIndex] += weight;
                }

                for (int i = 0; i < nNumClusters; i++)
                {
                    // Clusters with no assigned points keep their previous line, and high-priority
                    // clusters are never moved.
                    if (denominators_sum[i] != 0 && !vctClusters[i].IsHighPriorityCluster)
                    {
                        // When the points' a and b agree, averaging leaves the direction alone and
                        // gives a weighted mean of c, that is, of the offset.
                        var _a = numerators_sum_a[i] / denominators_sum[i];
                        var _b = numerators_sum_b[i] / denominators_sum[i];
                        var _c = numerators_sum_c[i] / denominators_sum[i];

                        vctClusters[i].ClusterLocation = new LineSegment(new Tuple<double, double, double>(_a, _b, _c));
                    }
                }

                foreach (var dataPt in vctDataPts)
                {
                    var result = FindNearestCluster(dataPt, vctClusters);

                    // Any reassignment schedules another pass; a pass with none ends the loop.
                    if (dataPt.NearestClusterIndex != result.Item1)
                    {
                        updated = true;
                    }

                    dataPt.NearestClusterIndex = result.Item1;
                }
                nCount += 1;
            }

            List<ClusterCentre> distinctClusters = new();
            HashSet<Tuple<int, int, int>> found = new();

            foreach (var cluster in vctClusters)
            {
                // Centres that converged onto effectively the same line share a rounded key; the
                // first occurrence is kept and ClusterIds are renumbered from 0 in list order.
                var (x, y, z) = Utils.GetRational(cluster.ClusterLocation.LineCoefficients,m_ClusterSnapTol);

                if (!found.Contains(new(x, y, z)))
                {
                    found.Add(new(x, y, z));

                    cluster.ClusterId = distinctClusters.Count();

                    distinctClusters.Add(cluster);
                }
            }

            // Replaces the caller's list through ref, so later index lookups refer to the
            // deduplicated clusters.
            vctClusters = distinctClusters;

            // Reassignment is needed because the old indices pointed into the list before
            // deduplication.
            foreach (var dataPt in vctDataPts)
            {
                var tmp = FindNearestCluster(dataPt, vctClusters);
                dataPt.NearestClusterIndex = tmp.Item1;
            }

            double objValue = 0d, denominator = 0d;

            // Create variables to hold the sum of weights, weighted numerators and weighted denominators (sum of weighted distances)
            List<double> objective_sum = new(new double[nNumClusters]);
            List<double> denominators_sum_2 = new(new double[nNumClusters]);

            for (int i = 0; i < vctDataPts.Count(); i++)
            {
                DataPoint dataPt = vctDataPts[i];

                var (a, b, c) = vctClusters[dataPt.NearestClusterIndex].ClusterLocation.LineCoefficients;

                // Perpendicular distance |ax + by + c| / sqrt(a² + b²). For example, the line (1,
                // 0, −5), which is x = 5, and a start point with x = 8 give 3.
                var distance = Math.Abs(a * dataPt.StartPoint.X + b * dataPt.StartPoint.Y + c) / (Math.Sqrt(Math.Pow(a, 2) + Math.Pow(b, 2)));

                var weight = dataPt.Weight;

                // Distance is squared before weighting; a distance of 3 with weight 2 adds 18.
                var colVal = Math.Pow(distance, 2) * dataPt.Weight;

                objValue += colVal;
                denominator += weight;

                objective_sum[dataPt.NearestClusterIndex] += colVal;
                denominators_sum_2[dataPt.NearestClusterIndex] += weight;
            }

            // Weighted mean squared distance. For example, distances 1 and 2 with weights 1 and 2
            // give (1 + 8) / 3 = 3.
            objValue /= denominator;

            for (int i = 0; i < vctClusters.Count(); i++)
            {
                // Clusters with no assigned points keep their previous Variance.
                if (denominators_sum_2[i] != 0)
                    vctClusters[i].Variance = objective_sum[i] / denominators_sum_2[i];
            }

            return objValue;
        }

        /// <summary>
        /// Returns the index and distance of the closest cluster line to the point's start point,
        /// or (−1, double.MaxValue) for an empty list; a later cluster replaces the best only when
        /// Utils.IsLessThan reports it nearer.
        /// </summary>
        public Tuple<int, double> FindNearestCluster(DataPoint dataPt, List<ClusterCentre> vctClusters)
        {
            double dMinDist = double.MaxValue;
            int indMin = -1;

            for (int i = 0; i < vctClusters.Count(); i++)
            {
                var tmp = vctClusters[i].ClusterLocation.LineCoefficients;
                var dist = Utils.DistanceFromPointToLine(dataPt.StartPoint, tmp);
                if (Utils.IsLessThan(dist, dMinDist))
                {
                    dMinDist = dist;
                    indMin = i;
                }
            }
            return new(indMin, dMinDist);
        }

        /// <summary>
        /// Turns each given point into a cluster fixed on its first line; OptimiseClusters will not
        /// move these.
        /// </summary>
        private List<ClusterCentre> ComputeHighPriorityClusters(Tuple<double, double, double> dir, List<DataPoint> dataPoints)
        {
            List<ClusterCentre> vctClusters = new();
            for (int i = 0; i < dataPoints.Count; i++)
            {
                ClusterCentre clusterCentre = new(new LineSegment(dataPoints[i].Lines.First()))
                {
                    IsHighPriorityCluster = true
                };
                vctClusters.Add(clusterCentre);
            }
            return vctClusters;
        }

        /// <summary>
        /// Adds a fixed cluster for every point weighted above 1.01, then one seed line per
        /// non-empty offset region. The total can therefore differ from nNumClusters: empty regions
        /// add nothing and high-priority clusters come on top. Each seed uses dir's a and b with c
        /// = −a·x − b·y, so it passes through the chosen point's start point parallel to dir.
        /// </summary>
        public void InitiateRegionalClusters(Tuple<double, double, double> dir, int nNumClusters, List<DataPoint> vctDataPts, List<ClusterCentre> vctClusters, bool useRandomAsignement = false)
        {
            var (vLower, vUpper) = ComputeVBounds(dir, vctDataPts);

            double dVBase = vLower;
            // Example: V running from 0 to 30 with 3 clusters gives regions 10 wide.
            var deltaV = (vUpper - dVBase) / nNumClusters;

            List<List<int>> vctRegionalDataPts = FindRegions(dir, vctDataPts, nNumClusters, deltaV);

            var vctHighPriorityDataPts = vctDataPts.Where(x => x.Weight > 1.01).ToList();
            var vctHighPriorityCentres = ComputeHighPriorityClusters(dir, vctHighPriorityDataPts);

            for (int i = 0; i < vctHighPriorityCentres.Count; i++)
            {
                var pCentre = vctHighPriorityCentres[i];
                pCentre.ClusterId = i;
                vctClusters.Add(pCentre);
            }

            var (a, b, _) = dir;

            Random random = new();

            for (int idx = 0; idx < nNumClusters; idx++)
            {
                var vctRegionDataPts = vctRegionalDataPts[idx];
                if (vctRegionDataPts.Any())
                {
                    int selectedIndex;

                    if (useRandomAsignement)
                    {
                        // Index in [0, Count), since NextDouble is below 1.
                        int randomIndex = (int)(random.NextDouble() * vctRegionDataPts.Count);
                        selectedIndex = vctRegionDataPts[randomIndex];
                    }
                    else
                    {
                        // Picks the region's lowest-index point, keeping seeding repeatable.
                        selectedIndex = vctRegionDataPts[0];
                    }

                    var selectedDataPt = vctDataPts[selectedIndex];

                    ClusterCentre pCentre = new(new LineSegment(new Tuple<double, double, double>(a, b, -a * selectedDataPt.StartPoint.X - b * selectedDataPt.StartPoint.Y)));

                    pCentre.ClusterId = vctClusters.Count + idx;
                    vctClusters.Add(pCentre);
                }
            }
        }

        /// <summary>
        /// Estimates how many grid lines fit across the points' offset span. It divides the span by
        /// MinimumDistBetweenClusters, rounds, and removes RegionOverlap of the result, truncating.
        /// For example, span 30 with spacing 3 gives 10 − 1 = 9; span 15 gives 5 − 0.5 = 4.5, which
        /// truncates to 4.
        /// </summary>
        private int CalculateMinimumNumberOfClusters(Tuple<double, double, double> refDir, List<DataPoint> vctDataPts)
        {
            var (vLower, vUpper) = ComputeVBounds(refDir, vctDataPts);
            double dVBase = vLower;
            var nNumClusters = (int)Math.Round((vUpper - dVBase) / MinimumDistBetweenClusters);

            // A span under half the spacing rounds to 0 and is lifted to one cluster here.
            if (nNumClusters < 1) return 1;

            nNumClusters = (int)Math.Max(1, nNumClusters - nNumClusters * RegionOverlap);

            return nNumClusters;
        }

        /// <summary>
        /// Splits the V range into numClusters equal bands, each widened by RegionOverlap × delta
        /// on both sides. For example, base 0 and delta 10 give [−1, 11] and [9, 21]. Each point
        /// goes only to the first band that contains it, so a point at V = 10 belongs to band 0.
        /// The result lists point indices per band.
        /// </summary>
        private List<List<int>> FindRegions(Tuple<double, double, double> refDir, List<DataPoint> vctDataPts, int numClusters, double delta)
        {
            // Calculate region bounds
            var (vLower, vUpper) = ComputeVBounds(refDir, vctDataPts);
            double dVBase = vLower;
            List<(double, double)> vctRegionBounds = new();

            for (int i = 0; i < numClusters; i++)
            {
                double lower = dVBase + i * delta - delta * RegionOverlap;
                double upper = dVBase + (i + 1) * delta + delta * RegionOverlap;
                vctRegionBounds.Add((lower, upper));
            }

            // Create Line in ref dir
            LineSegment refDirLine = new(refDir);

            // Create the structues to hold points associated to a region
            var result = Enumerable.Range(0, numClusters).Select(i => new List<int>(numClusters)).ToList();

            // Allocate points to each region
            for (int i = 0; i < vctDataPts.Count(); i++)
            {
                var dataPt = vctDataPts[i];
                UV newUv = UV.ByCoordinates(dataPt.StartPoint.X, dataPt.StartPoint.Y);
                // This is the same V coordinate ComputeVBounds measures, so the bands line up with
                // the computed bounds.
                var dV = refDirLine.UVTransform(newUv).V;

                for (int j = 0; j < numClusters; j++)
                {
                    var (lower, upper) = vctRegionBounds[j];
                    if (lower <= dV && dV <= upper)
                    {
                        result[j].Add(i);
                        break;
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Null points are ignored.
        /// </summary>
        public void AddNewDataPoint(DataPoint loc)
        {
            if (loc == null)
            {
                return;
            }

            DataPoints.Add(loc);
        }

        /// <summary>
        /// Pools a direction point into the first stored direction whose angle is within
        /// AngleDeviation of it, or stores it as a new direction. Pooling adds the new Item1 to the
        /// stored one and increments Item2 by one. For example, a stored (5, 1) at 0° with a new
        /// point at 0.5° carrying 3, under a deviation of 1, becomes (8, 2).
        /// </summary>
        public void AddNewDirDataPoint(DirDataPoint pt)
        {
            if (pt == null)
            {
                return;
            }

            int indexPresent = -1;

            foreach (var d in m_mpLineDirections)
            {
                if (Utils.AlmostEqual(d.Value, pt.Angle, AngleDeviation))
                {
                    indexPresent = d.Key;
                    break;
                }
            }

            if (indexPresent == -1)
            {
                // The index is read before adding, so the map key equals the new entry's position
                // in DirDataPoints.
                int count = DirDataPoints.Count();
                DirDataPoints.Add(pt);
                m_mpLineDirections[count] = pt.Angle;
            }
            else
            {
                var prevData = DirDataPoints[indexPresent];
                var (a, b) = prevData.prLength;
                prevData.prLength = new(pt.prLength.Item1 + a, b + 1);
            }
        }

        /// <summary>
        /// Keeps only directions whose Item2 counter exceeds 1, makes each one a direction cluster
        /// numbered in order, records them, and returns a line in each cluster's angle; without
        /// direction points it returns an empty list.
        /// </summary>
        public List<Tuple<double, double, double>> RunGridLineDirClustering()
        {
            List<Tuple<double, double, double>> dirs = new();

            if (!DirDataPoints.Any())
            {
                return dirs;
            }

            List<DirDataPoint> vctSubsetDataPts = new();

            foreach (var dataPt in DirDataPoints)
            {
                if (dataPt.prLength.Item2 > 1) vctSubsetDataPts.Add(dataPt);
            }

            List<DirClusterCentre> vctClusters = new();

            for (int i = 0; i < vctSubsetDataPts.Count(); i++)
            {
                var pDataPt = vctSubsetDataPts[i];

                DirClusterCentre pCluster = new()
                {
                    Angle = pDataPt.Angle,
                    ClusterId = i
                };

                vctClusters.Add(pCluster);
            }

            m_directionClusteringData.mpClusters.Add(0d, vctClusters);

            foreach (var cluster in vctClusters)
            {
                dirs.Add(Utils.GetLineInDirection(cluster.Angle));
            }

            return dirs;
        }


        /// <summary>
        /// Returns the minimum and maximum V of the points relative to a line built from dir; an
        /// empty list gives (double.MaxValue, double.MinValue).
        /// </summary>
        private Tuple<double, double> ComputeVBounds(Tuple<double, double, double> dir, List<DataPoint> vctSubset)
        {
            LineSegment refDirLine = new(dir);
            Tuple<double, double> uvBounds = new(double.MaxValue, double.MinValue);

            foreach (DataPoint dataPt in vctSubset)
            {
                UV newUv = UV.ByCoordinates(dataPt.StartPoint.X, dataPt.StartPoint.Y);
                var dV = refDirLine.UVTransform(newUv).V;
                uvBounds = new(Math.Min(uvBounds.Item1, dV), Math.Max(uvBounds.Item2, dV));
            }

            return uvBounds;
        }

        /// <summary>
        /// Builds a new DataPoint for each stored point that has at least one line within
        /// AngleDeviation of lineDir, copying its Objective, StartPoint, Weight and Id. Its
        /// matching lines are replaced by a line through its start point parallel to lineDir.
        /// Points with no matching line are left out. It returns the kept points' indices in
        /// DataPoints.
        /// </summary>
        private List<int> FilterDataPointsBasedOnDirection(Tuple<double, double, double> lineDir, ref List<DataPoint> vctSubset)
        {
            List<int> indices = new();

            using var lineDirVector = Utils.GetVectorFromLine(lineDir);

            for (int i = 0; i < DataPoints.Count(); i++)
            {
                DataPoint dataPt = DataPoints[i];
                DataPoint data = new();

                data.Objective = dataPt.Objective;
                data.StartPoint = dataPt.StartPoint;
                data.Weight = dataPt.Weight;
                data.Id = dataPt.Id;

                HashSet<Tuple<double, double, double>> found = new();

                foreach (var line in dataPt.Lines)
                {
                    using var tmpVector = Utils.GetVectorFromLine(line);

                    var angle = Utils.GetAproximateAngle(lineDirVector.AngleWithVector(tmpVector));

                    // Matching lines are snapped to the exact reference direction through the
                    // start point, so every point in the subset shares one direction.
                    if (Utils.IsLessThan(angle, AngleDeviation))
                    {
                        using var endPoint = dataPt.StartPoint.Add(lineDirVector);
                        found.Add(Utils.ComputeLineCoefficients(dataPt.StartPoint, endPoint));
                    }
                }

                // Entries in the set are computed from the same start point and direction, which
                // the set reduces to distinct coefficients.
                if (found.Count() > 0)
                {
                    foreach (var tmp in found)
                    {
                        data.Lines.Add(tmp);
                    }

                    vctSubset.Add(data);
                    indices.Add(i);
                }
            }

            return indices;
        }

        /// <summary>
        /// Combines two clusters into the line given by Utils.GetClustersMergeLine; the result is
        /// high priority if either input was, and null when no merge line is returned.
        /// </summary>
        private ClusterCentre MergeClusters(ClusterCentre cc1, ClusterCentre cc2)
        {
            var lineCo = Utils.GetClustersMergeLine(cc1, cc2);

            if (lineCo != null)
            {
                var lineCluster = new ClusterCentre(new LineSegment(lineCo))
                {
                    IsHighPriorityCluster = cc1.IsHighPriorityCluster || cc2.IsHighPriorityCluster
                };

                return lineCluster;
            }
            return null;
        }

        /// <summary>
        /// Greedily pairs clusters closer than MinimumDistBetweenClusters, skipping pairs where
        /// both are high priority. A pair is accepted only if every point assigned to either
        /// cluster lies within MaximumDistanceFromElementToCluster of their merge line. Unpaired
        /// clusters are copied into the result, each group's key is merged with its first partner,
        /// and points are reassigned. The method then recurses until a pass merges nothing, and
        /// finally sets the flag from whether every point is within tolerance.
        /// </summary>
        private List<ClusterCentre> VerifyClusters(List<ClusterCentre> clusters, ref List<DataPoint> vctSubsetDataPts, ref bool allPointsWithinTolerance)
        {
            allPointsWithinTolerance = true;

            List<ClusterCentre> result = new();

            Dictionary<int, List<int>> found = new();

            for (int idx = 0; idx < clusters.Count(); idx++)
            {
                // Clusters already recorded as another cluster's partner are not examined again as
                // a group key.
                if (!found.Values.Where(x => x.Contains(idx)).Any())
                {
                    var c1IsHighPriority = clusters[idx].IsHighPriorityCluster;
                    var noMergeInAllOptions = true;
                    var l1_coef = clusters[idx].ClusterLocation.LineCoefficients;

                    for (int jdx = idx + 1; jdx < clusters.Count(); jdx++)
                    {
                        var c2IsHighPriority = clusters[jdx].IsHighPriorityCluster;

                        if (c1IsHighPriority && c2IsHighPriority) continue;

                        var l2_coef = clusters[jdx].ClusterLocation.LineCoefficients;

                        if (Utils.IsLessThan(Utils.DistanceBetweenLines(l1_coef, l2_coef), MinimumDistBetweenClusters))
                        {
                            bool okToMerge = true;

                            // Reads NearestClusterIndex, so points must be assigned to indices in
                            // this same clusters list; the caller and the recursion both ensure
                            // that.
                            var idxPoints = vctSubsetDataPts.Where(x => x.NearestClusterIndex == idx).ToList();
                            idxPoints.AddRange(vctSubsetDataPts.Where(x => x.NearestClusterIndex == jdx).ToList());

                            var mergedLine = Utils.GetClustersMergeLine(clusters[idx], clusters[jdx]);

                            if (mergedLine != null)
                            {
                                foreach (var pt in idxPoints)
                                {
                                    if (Utils.IsLessThan(MaximumDistanceFromElementToCluster, Utils.DistanceFromPointToLine(pt.StartPoint, mergedLine)))
                                    {
                                        okToMerge = false;
                                        break;
                                    }
                                }

                                if (okToMerge)
                                {
                                    if (found.ContainsKey(idx))
                                    {
                                        found[idx].Add(jdx);
                                        noMergeInAllOptions = false;
                                    }
                                    else if (!found.Values.Where(x => x.Contains(jdx)).Any())
                                    {
                                        found.Add(idx, new List<int> { jdx });
                                        noMergeInAllOptions = false;
                                    }
                                }
                            }
                        }
                    }

                    if (noMergeInAllOptions)
                    {
                        // Clusters without an accepted partner are copied unchanged, and their ids
                        // count from 1.
                        var cluster = new ClusterCentre(clusters[idx])
                        {
                            ClusterId = result.Count() + 1
                        };
                        result.Add(cluster);
                    }
                }
            }

            if (found.Any())
            {
                foreach (var f in found)
                {
                    var mergedCluster = MergeClusters(clusters[f.Key], clusters[f.Value.First()]);

                    if (mergedCluster != null)
                    {
                        mergedCluster.ClusterId = result.Count() + 1;
                        result.Add(mergedCluster);
                    }

                    // Partners beyond the first are kept unchanged, so they can pair again on the
                    // next pass.
                    result.AddRange(f.Value.Skip(1).Select(jdx => new ClusterCentre(clusters[jdx])));
                }

                // The recursive pass reads NearestClusterIndex, so points must first point into
                // the new result list.
                foreach (var dataPt in vctSubsetDataPts)
                {
                    var tmp = FindNearestCluster(dataPt, result);
                    dataPt.NearestClusterIndex = tmp.Item1;
                }

                // Each merged group turns two clusters into one, so the list shrinks on every pass
                // that merges and the recursion ends.
                result = VerifyClusters(result, ref vctSubsetDataPts, ref allPointsWithinTolerance);
            }

            foreach (var tmp in vctSubsetDataPts)
            {
                var val = FindNearestCluster(tmp, result);
                // A point at or beyond the limit clears the flag; the same loop leaves every point
                // assigned to the returned list.
                if (!Utils.IsLessThan(val.Item2, MaximumDistanceFromElementToCluster))
                {
                    allPointsWithinTolerance = false;
                }
                tmp.NearestClusterIndex = val.Item1;
            }

            return result;
        }

        /// <summary>
        /// Derives all three shared tolerances. The cluster spacing is the converted base distance
        /// times factorForClusterDistance. The maximum point-to-cluster distance is 0.55 of that
        /// spacing, so a spacing of 2 gives 1 + 0.1 = 1.1. The angle deviation is AngleTol times
        /// factorForDeviation.
        /// </summary>
        internal static void ComputeTolerances(double factorForClusterDistance, double factorForDeviation)
        {
            MinimumDistBetweenClusters = DynamoCoreExtensionsBTsut.Converter.FromRevit(MinDistanceBetweenClustersInFeet) * factorForClusterDistance;
            MaximumDistanceFromElementToCluster = (MinimumDistBetweenClusters / 2) + (MinimumDistBetweenClusters * 0.05);
            AngleDeviation = AngleTol * factorForDeviation;
        }
    }
}
