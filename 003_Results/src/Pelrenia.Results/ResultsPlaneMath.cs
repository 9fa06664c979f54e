/*
 * Builds an in-plane frame for a Miller plane and draws level contours of a 3D point grid in that
 * frame. The resolver turns hkl indices and a metric into a Cartesian normal, two perpendicular
 * in-plane axes and their lattice-coordinate forms. BasisFromLattice rebuilds such axes from
 * chosen lattice vectors, and NormalDirection finds an integer direction perpendicular to a plane.
 * The projector takes a ResultsPlaneGeometry, rewrites each grid point as in-plane coordinates
 * plus height along the normal, and cuts neighbouring-point quads at evenly spaced heights. It
 * then returns the cut points as polylines, using NaN points to separate pieces.
 */
namespace Pelrenia.Results;

using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using GeometryMethods = BaseLibrary.Math.GeometryMethods;

/// <summary>Resolves a concise Miller request into Cartesian axes and canonical crystal-lattice axes using the supplied metric only.</summary>
public sealed record ResultsPlaneGeometry(Point3D Normal, Point3D AxisX, Point3D AxisY, Point3D AxisXLattice, Point3D AxisYLattice);

public sealed class ResultsPlaneGeometryResolver : IResultsPlaneGeometryResolver
{
    public ResultsPlaneGeometry Resolve(double[] hkl, iMatrix metric, byte lattice)
    {
        // An all-zero index triple defines no plane, so it is rejected together with wrong lengths
        // and non-finite values.
        if (hkl is null || hkl.Length != 3 || hkl.Any(v => !double.IsFinite(v)) || hkl.All(v => v == 0.0))
            throw new ArgumentException("Select three finite HKL values with at least one nonzero value.", nameof(hkl));
        ArgumentNullException.ThrowIfNull(metric);
        iMatrix g = metric;
        // Reciprocals give the axis intercepts of the plane, and a zero index stays 0 to mark an
        // axis the plane never meets.
        double[] d = hkl.Select(v => v == 0.0 ? 0.0 : 1.0 / v).ToArray();
        // When an intercept is missing, the fallback points step along the parallel axis and stay
        // on the plane. For (1,0,0) this gives a=(1,0,0), b=(1,1,0) and c=(1,0,1), all with x=1;
        // for (0,0,1) it gives (1,0,1), (0,1,1) and (0,0,1).
        Point3D a = d[0] != 0 ? new(d[0], 0, 0) : d[1] != 0 ? new(d[1], d[1], 0) : new(d[2], 0, d[2]);
        Point3D b = d[1] != 0 ? new(0, d[1], 0) : d[0] != 0 ? new(d[0], d[0], 0) : new(0, d[2], d[2]);
        Point3D c = d[2] != 0 ? new(0, 0, d[2]) : d[0] != 0 ? new(d[0], 0, d[0]) : new(0, d[1], d[1]);
        // All three points go through the same metric and lattice code, so the normal computed
        // next belongs to the physical plane.
        a = new(CrystallographyMethods.PointFromLatticeToCartesian(a.PointToArray(), g, lattice));
        b = new(CrystallographyMethods.PointFromLatticeToCartesian(b.PointToArray(), g, lattice));
        c = new(CrystallographyMethods.PointFromLatticeToCartesian(c.PointToArray(), g, lattice));
        Point3D n = Point3D.NormalFromAPlane3Points(a, b, c);
        double distance = Point3D.DistanceOfAPointToAPlane(new(0, 0, 0), a, n);
        // A plane that misses the origin has its three points moved along n by the measured
        // distance; below 1E-12 the points are left as they are.
        if (System.Math.Abs(distance) > 1E-12)
        {
            Point3D shift = n * distance;
            a += shift; b += shift; c += shift;
        }
        // u is the reference in-plane direction and falls back to b only when a is the zero
        // vector.
        Point3D u = a.X != 0 || a.Y != 0 || a.Z != 0 ? a : b;
        Point3D v = GeometryMethods.Cross(n, u).Normalize();
        // Since v is perpendicular to n, v×n is a second in-plane axis perpendicular to both, so
        // v, w and n form an orthogonal frame.
        Point3D w = GeometryMethods.Cross(v, n).Normalize();
        // For lattice codes other than 0, 1, 4 and 10–12, a v lying exactly on Cartesian Z or Y is
        // swapped into w, and an axis with no positive component is flipped.
        if (lattice is not (0 or 1 or 4 or (>= 10 and <= 12)))
        {
            if (v.Z == 1 || v.Z == -1) (w, v) = (v, w);
            else if (v.Y == 1 || v.Y == -1) (w, v) = (v, w);
            if (v.X <= 0 && v.Y <= 0 && v.Z <= 0) v = (-1 * v).RemoveZeroNegative();
            if (w.X <= 0 && w.Y <= 0 && w.Z <= 0) w = (-1 * w).RemoveZeroNegative();
        }
        else
        {
            // For the listed lattice codes, axes are ordered by their dominant lattice component.
            // For example, a pv dominated by z (index 2) and a pw dominated by x (index 0) are
            // swapped, and each sign is then set so that the dominant component is positive.
            Point3D pv = new(CrystallographyMethods.PointFromCartesianToLattice(v.PointToArray(), g, lattice));
            Point3D pw = new(CrystallographyMethods.PointFromCartesianToLattice(w.PointToArray(), g, lattice));
            if (DominantAxisIndex(pv) > DominantAxisIndex(pw))
            {
                (v, w) = (w, v);
                (pv, pw) = (pw, pv);
            }
            if (DominantComponent(pv) < 0) v = -1 * v;
            if (DominantComponent(pw) < 0) w = -1 * w;
        }
        // Flipping w, rather than v, keeps the chosen first axis and makes v×w point along n, so
        // the frame is right-handed.
        if (GeometryMethods.Dot(GeometryMethods.Cross(v, w), n) < 0) w = -1 * w;
        // Only the reported lattice axes are converted back; AxisX and AxisY stay Cartesian.
        Point3D lv = new(CrystallographyMethods.PointFromCartesianToLattice(v.PointToArray(), g, lattice));
        Point3D lw = new(CrystallographyMethods.PointFromCartesianToLattice(w.PointToArray(), g, lattice));
        lv = lv.TryInteger().RemoveZeroNegative();
        lw = lw.TryInteger().RemoveZeroNegative();
        // A zero or non-finite vector anywhere, for instance from a degenerate metric, fails the
        // whole request instead of returning a partial basis.
        if (!Usable(n) || !Usable(v) || !Usable(w) || !Usable(lv) || !Usable(lw))
            throw new ArgumentException("The selected plane does not define a finite basis at this crystal scale.", nameof(hkl));
        return new(n, v, w, lv, lw);
    }

    /// <summary>Converts selected crystal-lattice coordinates into the same orthonormal physical frame used by the results plane.</summary>
    /// <returns>Returns null when either axis is unusable or lies along the plane normal.</returns>
    public (Point3D axisX, Point3D axisY)? BasisFromLattice(iMatrix metric, byte lattice, Point3D x, Point3D y)
    {
        // Null is returned for zero or non-finite lattice input before any conversion happens.
        if (!Usable(x) || !Usable(y)) return null;
        x = new(CrystallographyMethods.PointFromLatticeToCartesian(x.PointToArray(), metric, lattice));
        y = new(CrystallographyMethods.PointFromLatticeToCartesian(y.PointToArray(), metric, lattice));
        // Squared lengths under 1E-20, about 1E-10 in length, count as collapsed by the metric.
        if (!Usable(x) || !Usable(y) || GeometryMethods.Dot(x, x) < 1E-20 || GeometryMethods.Dot(y, y) < 1E-20)
            return null;
        x = x.Normalize();
        // Gram–Schmidt keeps x's direction exactly and removes y's x component. With an identity
        // metric, x=(1,0,0) and y=(1,1,0) give y=(0,1,0).
        y -= x * GeometryMethods.Dot(y, x);
        // Null is also returned when y was nearly parallel to x, leaving a squared remainder below
        // 1E-12.
        return Usable(y) && GeometryMethods.Dot(y, y) >= 1E-12 ? (x, y.Normalize()) : null;
    }

    /// <summary>
    /// A vector counts as usable only if all components are finite and it is not the zero vector.
    /// </summary>
    static bool Usable(Point3D p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z) && (p.X != 0 || p.Y != 0 || p.Z != 0);
    /// <summary>
    /// Ties go to the lower index, so (1,-1,0) yields 0 and (0,2,-2) yields 1.
    /// </summary>
    static int DominantAxisIndex(Point3D p)
    { double ax=System.Math.Abs(p.X), ay=System.Math.Abs(p.Y), az=System.Math.Abs(p.Z); return ax>=ay&&ax>=az?0:ay>=az?1:2; }
    /// <summary>
    /// Returns the signed value of the dominant component, which callers use to choose a flip.
    /// </summary>
    static double DominantComponent(Point3D p) => DominantAxisIndex(p) is 0 ? p.X : DominantAxisIndex(p) is 1 ? p.Y : p.Z;

    /// <summary>Derives an orthogonal integer Miller direction from the inverse metric, avoiding triple-product cancellation.</summary>
    public int[]? NormalDirection(double[] hkl, iMatrix metric, int largestIndex = 12)
    {
        // A null metric throws, but bad hkl input only returns null.
        ArgumentNullException.ThrowIfNull(metric);
        if (hkl is null || hkl.Length != 3 || hkl.Any(v => !double.IsFinite(v)) || hkl.All(v => v == 0.0)) return null;
        // Only the upper triangle is read, so the metric is treated as symmetric.
        double g11 = metric[0,0], g12 = metric[0,1], g13 = metric[0,2], g22 = metric[1,1], g23 = metric[1,2], g33 = metric[2,2];
        double c11 = g22 * g33 - g23 * g23, c12 = g13 * g23 - g12 * g33, c13 = g12 * g23 - g13 * g22;
        double c22 = g11 * g33 - g13 * g13, c23 = g12 * g13 - g11 * g23, c33 = g11 * g22 - g12 * g12;
        // The determinant is expanded along the first row using the same cofactors, which form the
        // adjugate used below.
        double det = g11 * c11 + g12 * c12 + g13 * c13;
        if (!double.IsFinite(det) || System.Math.Abs(det) < 1E-300) return null;

        // raw is the inverse metric times hkl, built as adjugate·hkl/det. With an identity metric,
        // (1,1,0) stays (1,1,0).
        double[] raw = [(c11 * hkl[0] + c12 * hkl[1] + c13 * hkl[2]) / det,
                        (c12 * hkl[0] + c22 * hkl[1] + c23 * hkl[2]) / det,
                        (c13 * hkl[0] + c23 * hkl[1] + c33 * hkl[2]) / det];
        // Dividing by the largest magnitude keeps signs and puts that component at ±1.
        double max = raw.Max(System.Math.Abs);
        if (!double.IsFinite(max) || max == 0.0) return null;
        // Each multiplier is tried in turn with a tolerance that grows with it. A raw value
        // proportional to (2,1,0) becomes (1,0.5,0), fails at 1 and returns (2,1,0) at 2. Null is
        // returned when no multiplier up to largestIndex fits, including when largestIndex is
        // below 1.
        for (int scale = 1; scale <= largestIndex; scale++)
        {
            double[] scaled = raw.Select(x => x / max * scale).ToArray();
            if (scaled.All(x => System.Math.Abs(x - System.Math.Round(x)) < 1E-6 * scale))
                return scaled.Select(x => (int)System.Math.Round(x)).ToArray();
        }
        return null;
    }
}

/// <summary>Projects a finite 3D level-set field onto an oriented 2D plane and initiates contour traversal.</summary>
public sealed class ResultsPlaneProjector : IResultsPlaneProjector
{
    /// <summary>
    /// Returns one line per contour level, or an empty array when the data holds no finite point.
    /// </summary>
    public Projection2DLine[] Project(Point3D[][] data, ResultsPlaneGeometry geometry, int resolutionLevel, bool? positiveSide)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(geometry);
        if (resolutionLevel < 2) throw new ArgumentOutOfRangeException(nameof(resolutionLevel), "At least two levels are required.");
        if (!data.SelectMany(r => r).Any(Finite)) return [];
        Point3D e1=geometry.AxisX,e2=geometry.AxisY,e3=geometry.Normal;
        // Any empty row or non-finite point switches the output from chained curves to per-quad
        // segments.
        bool disjointGrid = data.Any(r => r.Length == 0 || r.Any(p => !Finite(p)));
        Point3D[][] rd = new Point3D[data.Length][];
        double maxHeight=double.MinValue,minHeight=double.MaxValue;
        for(int i=0;i<data.Length;i++){rd[i]=new Point3D[data[i].Length];for(int j=0;j<data[i].Length;j++){
            var point=data[i][j];
            // x and y are in-plane coordinates and z is the height along the normal, which is the
            // value contoured.
            double z=GeometryMethods.Dot(point, e3), x=GeometryMethods.Dot(e1, point), y=GeometryMethods.Dot(e2, point);
            rd[i][j]=new Point3D(x,y,z);
            // Non-finite points are kept in rd but do not affect the height range.
            if(Finite(rd[i][j]) && z>maxHeight) maxHeight=z;
            if(Finite(rd[i][j]) && z<minHeight) minHeight=z;
        }}
        // Worked case with positiveSide null, heights 0 to 10 and resolutionLevel 5: max becomes
        // 8, min becomes 1.6 from the updated range, spacing is 1.6, and the levels are 1.6, 3.2,
        // 4.8, 6.4 and 8. With true, only max shrinks, and with false, only min rises.
        if(positiveSide == true) minHeight=NumbersMethods.Bigger(0.0,minHeight); else if(positiveSide == false) maxHeight=NumbersMethods.Smaller(0.0,maxHeight);
        if(positiveSide != false) maxHeight-=(maxHeight-minHeight)/resolutionLevel;
        if(!positiveSide.GetValueOrDefault()) minHeight+=(maxHeight-minHeight)/resolutionLevel;
        var result=new Projection2DLine[resolutionLevel];
        // Spacing can be zero or negative, for example when a side clamp crosses the data;
        // non-finite spacing throws.
        double spacing=System.Math.Round((maxHeight-minHeight)/(resolutionLevel-1),12);
        if(!double.IsFinite(minHeight) || !double.IsFinite(maxHeight) || !double.IsFinite(spacing))
            throw new ArgumentException("The surface scale does not define finite contour heights.", nameof(data));
        for(int lvl=0;lvl<resolutionLevel;lvl++){
            double lv = System.Math.Round(minHeight + lvl * spacing, 12);
            // Levels within a millionth of a spacing of zero are snapped to exactly 0, and the
            // zero-height artefacts they produce are filtered below.
            bool degenerateLevel = System.Math.Abs(lv) <= System.Math.Abs(spacing) * 1E-6;
            if(degenerateLevel) lv = 0.0;
            var listResult=new List<Point2D>();
            var segmentedResult=new List<Point2D>();
            for(int row=0;row<rd.Length-1;row++)
            {
                // A single-point row cannot form a surface quad. Skip it rather
                // than forcing the p+1 diagonal to be its only available point.
                if(rd[row].Length == 0 || rd[row + 1].Length == 0 || rd[row].Length == 1) continue;
                for(int p=0;p<rd[row].Length-1;p++){
                    Point3D t1=rd[row][p], t2=rd[row][p+1];
                    // A shorter next row is clamped to its last point, so ragged rows still form
                    // quads.
                    Point3D t3 = p >= rd[row+1].Length ? rd[row+1][^1] : rd[row+1][p];
                    Point3D t4 = p + 1 >= rd[row+1].Length ? rd[row+1][^1] : rd[row+1][p+1];
                    // Quads need four finite points and must not have all four points equal.
                    if(Finite(t1) && Finite(t2) && Finite(t3) && Finite(t4) && (t1 != t2 || t2 != t3 || t3 != t4))
                    {
                        var rp=Point3D.QuadratureForCurveLevel(t1,t2, t3, t4, lv);
                        if(disjointGrid)
                        {
                            var segment = rp.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)
                                && (!degenerateLevel || p.X != 0.0 || p.Y != 0.0)).ToArray();
                            if(segment.Length >= 2)
                            {
                                // A NaN point separates successive segments, so they are not
                                // joined when drawn.
                                if(segmentedResult.Count > 0) segmentedResult.Add(new Point2D(double.NaN, double.NaN));
                                segmentedResult.AddRange(segment);
                            }
                        }
                        else
                        {
                            listResult.AddRange(rp);
                        }
                    }
                }
            }
            // Exact duplicates shared by neighbouring quads are removed before chaining.
            listResult=listResult.Distinct().ToList();
            if(degenerateLevel) listResult.RemoveAll(p => (p.X == 0.0 && p.Y == 0.0) || double.IsNaN(p.X) || double.IsNaN(p.Y));
            if(disjointGrid) { result[lvl]=new Projection2DLine(lv, segmentedResult.ToArray()); continue; }
            // Fewer than two points cannot form a line, so such a level gets an empty array.
            if(listResult.Count<2){result[lvl]=new Projection2DLine(lv, new Point2D[0]); continue;}
            if(listResult.Count>0)
            {
                var resultPoints=new List<Point2D>();
                // Chaining is greedy: the walk starts at the first pooled point and always moves
                // to the remaining point nearest to the last drawn one.
                var firstPoint=listResult[0];
                resultPoints.Add(firstPoint);
                listResult.RemoveAt(0);
                // Contour-edge intersections can arrive as reversed or packed
                // stacks. Closure checks must use distances to the drawn prefix,
                // not to the unvisited pool, or they often miss the true join.
                double distFirstPointMax = double.MinValue, distFirstPointMin = double.MaxValue, distFirstPointLast = double.NaN, distToClosePointLast = double.NaN, distToClosePointMin = double.MinValue;
                // The flag turns on once the distance to the current start begins shrinking, which
                // means the walk is heading back around.
                bool distFirstPointFlag = false;
                while(listResult.Count>0)
                {
                    double distFromFirst;
                    var closerPoint=listResult[0];
                    // Closes the current curve with its start point and a NaN break. closerPoint,
                    // appended after this call, then becomes the start of the next curve.
                    void ReiniciaVariáveisFechaCurva(){
                        resultPoints.Add(firstPoint);
                        resultPoints.Add(new Point2D(double.NaN, double.NaN));
                        distFirstPointFlag = false;
                        firstPoint = closerPoint;
                        distFirstPointMax = double.MinValue;
                        distFirstPointMin = double.MaxValue;
                        distFirstPointLast = double.NaN;
                        distFromFirst = double.NaN;
                    }
                    int closerIndex=0;
                    double distPntToClsrPnt=Point2D.DistanceBetweenPoints(closerPoint, resultPoints[^1]);
                    // A strict comparison keeps the earliest point among equally near candidates.
                    for(int p2=1;p2<listResult.Count;p2++)
                    {
                        var pnt=listResult[p2];
                        double testValuePnt=Point2D.DistanceBetweenPoints(pnt, resultPoints[^1]);
                        if(testValuePnt<distPntToClsrPnt){
                            distPntToClsrPnt=testValuePnt;
                            closerPoint=listResult[p2];
                            closerIndex=p2;
                        }
                    }
                    // A point that rounds to zero distance is dropped without drawing; if it was
                    // the last one, the curve is still closed.
                    if(System.Math.Round(distPntToClsrPnt,15)==0)
                    {
                        listResult.RemoveAt(closerIndex);
                        if(listResult.Count==0) resultPoints.Add(firstPoint);
                        continue;
                    }
                    distFromFirst=Point2D.DistanceBetweenPoints(closerPoint, firstPoint);
                    if(distFirstPointMin > distFromFirst && distFromFirst != 0.0) distFirstPointMin=distFromFirst;
                    // The heuristics run only after a step has recorded both distances. A closure
                    // sets distFromFirst to NaN, so the next step only records values.
                    if(NumbersMethods.IsNotNaN(distToClosePointLast) && NumbersMethods.IsNotNaN(distFirstPointLast))
                    {
                        if(distToClosePointMin==double.MinValue) distToClosePointMin=distPntToClsrPnt;
                        else if(distToClosePointMin < distPntToClsrPnt && System.Math.Abs(distToClosePointMin-distPntToClsrPnt)>1E-12)
                            if( distFirstPointFlag && distPntToClsrPnt > distFirstPointLast && distFirstPointMax > distToClosePointMin)
                                ReiniciaVariáveisFechaCurva();
                            else
                                distToClosePointMin=distPntToClsrPnt;

                        if(NumbersMethods.IsNotNaN(distFromFirst))
                        {
                            if(distFirstPointMax==double.MinValue) distFirstPointMax=distFromFirst;
                            else if(distFirstPointMax < distFromFirst && System.Math.Abs(distFirstPointMax-distFromFirst)>1E-12)
                                if (distFirstPointFlag && distFirstPointMax > distFirstPointMin * 2 && distFromFirst > 0 && distFirstPointLast > 0 && distFromFirst > distFirstPointLast * 2)
                                    ReiniciaVariáveisFechaCurva();
                                else
                                {
                                    distFirstPointMax=distFromFirst;
                                    // A new farthest distance that stays under twice the minimum
                                    // clears the flag again.
                                    if (distFirstPointFlag && distFirstPointMax < distFirstPointMin * 2)
                                        distFirstPointFlag = false;
                                }
                            else if (distFromFirst < distFirstPointLast && System.Math.Abs(distFromFirst-distFirstPointLast) > 1E-12 && !distFirstPointFlag)
                                distFirstPointFlag = true;
                        }
                    }
                    // distToClosePointMin starts at MinValue and is never NaN, so every accepted
                    // step records its distances here.
                    if(NumbersMethods.IsNotNaN(distToClosePointMin)) { distToClosePointLast=distPntToClsrPnt; distFirstPointLast=distFromFirst; }
                    listResult.RemoveAt(closerIndex);
                    resultPoints.Add(closerPoint);
                    // Emptying the pool closes the final curve with its start point.
                    if(listResult.Count==0) resultPoints.Add(firstPoint);
                }
                result[lvl]=new Projection2DLine(lv, resultPoints.ToArray());
            }
            else
                result[lvl]=new Projection2DLine(lv, new Point2D[0]);
        }
        // Levels are stored in index order, from minHeight in steps of spacing.
        return result;
    }
    static bool Finite(Point3D p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}
