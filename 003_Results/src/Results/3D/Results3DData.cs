using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;

namespace Pelrenia.Results
{
    //This class is for 3D Data to be shows as spectra or plot methods!!!
    public class Results3DData : IResults
    {
        /// <summary>
        /// Source grid of the current spherical function; _data is derived from it and rebuilt
        /// lazily whenever it is reset to null.
        /// </summary>
        private PointSpherical[][] _dataSpherical;
        private Point3D[][] _data;

        private iMatrix G;
        private byte lattice, axisCHoice;
        private ISphericalHarmonic sh;

        private readonly IResultsPlaneGeometryResolver planeGeometry;
        private readonly IResultsPlaneProjector planeProjector;
        //changed to FUNCTION of THETA and PHI // should be not linear for one spherical function.

        private readonly Func<double, double, object, double> _sphericalFunction;
        /// <summary>
        /// Set only by the two-argument constructors. It stays null when the instance was built
        /// from a three-argument function.
        /// </summary>
        private readonly Func<double, double, double>? _sphericalFunctionNoArgument;

        public string Label { get; set; }
        public string Description { get; set; }

        public ResultsEnumerators.Data3DType TypeData { get; set; }

        public Point3D[][] Data
        {
            get
            {
                // The first read after new spherical data converts it to Cartesian and also
                // refreshes MaxDistance. Returns null while neither form exists.
                EnsureCartesianDataComputed();
                return _data;
            }
        }
        public PointSpherical[][] DataSpherical { get { return _dataSpherical; } }

        //result of projection in plane demanded by user
        public Projection2DLine[] Projections { get; private set; }
        //expression that precises, contains the information one the plane (hkl), where it is projected
        public double[] PlaneProjectionHKL { get; private set; }

        //coordinates of the Cartesian lattice axis (i,j)
        public Point3D AxisXLattice { get; private set; }
        public Point3D AxisYLattice { get; private set; }

        //max distance between the center of coordinates and the point represent the intensity
        public double MaxDistance { get; private set; }

        //argument of the spherical function
        public object Argument { get; set; }

        public string ArgumentLabel { get; init; }

        public Results3DData(Func<double, double, double> sphericalFunction)
            : this(sphericalFunction, null, null) { }

        public Results3DQuantity Quantity { get; init; } = Results3DQuantity.Unknown;


        public Results3DData(Func<double, double, double> sphericalFunction,
            IResultsPlaneGeometryResolver? planeGeometry,
            IResultsPlaneProjector? planeProjector)
        {
            if (sphericalFunction == null) throw new ArgumentNullException(nameof(sphericalFunction));

            _sphericalFunctionNoArgument = sphericalFunction;
            // Both constructor paths store a three-argument delegate, so the sampling code has one
            // signature. The argument is ignored here.
            _sphericalFunction = (theta, phi, _) => sphericalFunction(theta, phi);
            this.planeGeometry = planeGeometry ?? new ResultsPlaneGeometryResolver();
            this.planeProjector = planeProjector ?? new ResultsPlaneProjector();
        }

        public Results3DData(Func<double, double, object, double> sphericalFunction)
            : this(sphericalFunction, null, null) { }

        public Results3DData(Func<double, double, object, double> sphericalFunction,
            IResultsPlaneGeometryResolver? planeGeometry,
            IResultsPlaneProjector? planeProjector)
        {
            if (sphericalFunction == null) throw new ArgumentNullException(nameof(sphericalFunction));

            _sphericalFunction = sphericalFunction;
            this.planeGeometry = planeGeometry ?? new ResultsPlaneGeometryResolver();
            this.planeProjector = planeProjector ?? new ResultsPlaneProjector();
        }

        public Func<double, double, double> GetSphericalFunction()
        {
            if (_sphericalFunctionNoArgument != null) return _sphericalFunctionNoArgument;
            // The closure reads Argument at each call, not when this method runs, so later changes
            // to Argument affect the returned function.
            return (theta, phi) => _sphericalFunction(theta, phi, Argument);
        }

        public Func<double, double, object, double> GetSphericalFunctionWithArgument()
        {
            return _sphericalFunction;
        }

        /// <summary>
        /// Accepts a double as is, a string parsed with invariant culture, or any other
        /// IConvertible. NaN and infinities are rejected. On false, value is always NaN.
        /// </summary>
        public static bool TryArgumentToDouble(object argument, out double value)
        {
            value = Double.NaN;
            if (argument is null) return false;

            switch (argument)
            {
                case double d:
                    value = d;
                    break;

                case string text:
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        value = Double.NaN;
                        return false;
                    }
                    break;

                case IConvertible convertible:
                    try
                    {
                        // A bool converts to 1 or 0. A char or DateTime throws
                        // InvalidCastException, which is caught below, leaving value as NaN.
                        value = convertible.ToDouble(CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                    {
                        return false;
                    }
                    break;

                default:
                    return false;
            }

            if (Double.IsNaN(value) || Double.IsInfinity(value))
            {
                value = Double.NaN;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Samples with the current Argument. Clearing _data makes the next Data read derive
        /// Cartesian points and MaxDistance from the new grid.
        /// </summary>
        public void ProcessSphericalFunction(int angularResolution, bool negativeIsZero)
        {
            //spherical coordinates to meke array of Points
            _dataSpherical = ProcessSphericalFunction(angularResolution,_sphericalFunction, Argument, negativeIsZero);
            //derivated data in cartesian coordinates
            _data = null;
        }

        public void ClearDataSpherical()
        {
            // Cartesian data must be built first, because once the spherical grid is gone it can
            // no longer be derived.
            EnsureCartesianDataComputed();
            _dataSpherical = null;
        }

        private void EnsureCartesianDataComputed()
        {
            if (_data == null && _dataSpherical != null)
            {
                // _data must be assigned before CalculeMaxDistance, which reads Data. Otherwise
                // that read would re-enter this method.
                _data = ProcessDataCartesian();
                CalculeMaxDistance();
            }
        }

        private Point3D[][] ProcessDataCartesian()
        {
            return DataSpherical.
                Select(x => x.Select(point => point.ToCartesian()).ToArray())
                .ToArray();
        }

        public void SetLatticeInfo(iMatrix g, byte lattice, byte axisChoice, ISphericalHarmonic sh)
        {
            G = g;
            this.lattice = lattice;
            axisCHoice = axisChoice;
            // Falls back to SHJarvinen when no harmonic is given.
            this.sh = sh ?? new SHJarvinen();
        }


        //this method projects the Data array into given plane represented with hkl
        public async Task ProjectionInPlaneAsync(double[] planeProjectionHKL, int resolutionLevel, bool? positiveSide)
        {
            await Task.Run(() => ProjectionInPlane(planeProjectionHKL, resolutionLevel, positiveSide));
        }

        public void ProjectionInPlane(double[] planeProjectionHKL, int resolutionLevel, bool? positiveSide)
        {
            // Each guard returns silently and leaves the previous projection untouched. Reading
            // Data can trigger the Cartesian conversion.
            if (planeProjectionHKL == null || planeProjectionHKL.Length == 0) return;
            if (G == null) return;
            if (Data == null) return;

            var geometry = planeGeometry.Resolve(planeProjectionHKL, G, lattice);
            var projections = planeProjector.Project(Data, geometry, resolutionLevel, positiveSide);

            // Results are published only after both resolve and project have returned, so an
            // exception keeps the old projection.
            PlaneProjectionHKL = planeProjectionHKL;
            AxisXLattice = geometry.AxisXLattice;
            AxisYLattice = geometry.AxisYLattice;
            Projections = projections;
        }

        //calculate max distance of projected points. later to be set as max limit for plot.
        private void CalculeMaxDistance()
        {
            double maxDistance = 0;

            maxDistance = BaseLibrary.Math.Point3DMaxDistance.MaxDistanceByProjection(Data, 50);

            MaxDistance = maxDistance;
        }

        //calcuate sperical coordinates from spherical function
        public static PointSpherical[][] ProcessSphericalFunction(int angularResolution, Func<double, double, double> sphericalFunc, bool negativeIsZero)
        {
            return ProcessSphericalFunction(angularResolution, (theta, phi, _) => sphericalFunc(theta, phi), null, negativeIsZero);
        }

        /// <summary>
        /// Grid with step = π/n: n+1 theta rows from 0 to π, one sample at each pole, and 2n phi
        /// samples from 0 to 2π−step in the other rows. For n = 180 the step is 1°, giving 179·360
        /// + 2 = 64442 points.
        /// </summary>
        public static PointSpherical[][] ProcessSphericalFunction(int angularResolution, Func<double, double, object, double> sphericalFunc, object argument, bool negativeIsZero)
        {
            //the mesured parameter
            double MesuredPar = 0;

            //spherical coordinates
            double theta = 0, phi = 0;

            //devide uniformly sphere on angularResolution parts, where is angularResolution = 180 by default
            double step = System.Math.PI / angularResolution;

            //two loops increse theta and phi independantly // how many internal loops depends on size of theta
            int thetaDimesion = angularResolution + 1;
            int fiDimesion = 2 * angularResolution;

            PointSpherical[][] point = new PointSpherical[thetaDimesion][];
            for (int i = 0; i < thetaDimesion; i++)
            {
                int jfi = 0;

                //north pole and south pole has one row and therfore can be presented by only one fi angle
                if (i == 0 || i == thetaDimesion -1) {
                    point[i] = new PointSpherical[1];
                }else
                {
                    point[i] = new PointSpherical[fiDimesion];
                }

                //flip spehrical coordinates beacause spherical function is symetric for theta and +pi for phi
                phi = 0;

                while (jfi < fiDimesion)
                {
                    //calculate mesured parameter
                    MesuredPar = sphericalFunc(theta, phi, argument);

                    double theta2 = theta, phi2 = phi;

                    //take into account that can be negative for some function (calculate opposite value)!!!
                    if (MesuredPar < 0)
                    {
                        if (negativeIsZero)
                        {
                            MesuredPar = 0;
                        }
                        else
                        {
                            MesuredPar = -MesuredPar;

                            // Example: θ = π/4, φ = 3π/2 gives θ2 = 3π/4 and φ2 = 5π/2, which is
                            // wrapped below to π/2. Rounding to 12 digits removes accumulated
                            // float noise.
                            theta2 = System.Math.Round(System.Math.PI - theta, digits: 12);
                            phi2 = System.Math.Round(phi + System.Math.PI, digits: 12);

                            if (theta2 < 0) theta2 = 0;
                            else if (theta2 > System.Math.PI) theta2 = System.Math.PI;

                            if (phi2 < 0) phi2 = 0;
                            else if (phi2 >= 2 * System.Math.PI) phi2 = System.Math.Round(phi2 - (2 * System.Math.PI), digits: 12);
                        }
                    }

                    //store spherical coordinate with mesured parameter
                    point[i][jfi] = new PointSpherical(MesuredPar, theta2, phi2);

                    //increment phi
                    phi = System.Math.Round(phi + step, digits: 12);

                    jfi++;
                    // Ends the pole rows after their single sample.
                    if (jfi >= point[i].Length) break;
                }

                //increment theta
                theta = System.Math.Round(theta + step, digits: 12);
            }

            return point;
        }
    }
}
