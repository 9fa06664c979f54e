/*
 * Applies a March-Dollase preferred-orientation correction to reflection intensities and exposes
 * the same correction as a spherical pole-density function for 3D display. PreCalcule evaluates
 * the tau node once into dTau, and CalculeIntensity and SphericalFunction reuse that cached value,
 * evaluating the node again only when the cached value is NaN. Intensity uses the per-reflection
 * cosines stored under the direction that matches the uvw parameter, averaged by the virtual
 * Average. The 3D view samples the virtual Equation against the uvw direction converted to
 * Cartesian through G.
 */
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;
using System;
using System.Runtime.CompilerServices;
using static BaseLibrary.Math.MathMethods;

namespace Pelrenia.Objects.Diffraction
{
    public class MarchDollase : PreferredOrientationBase, I3DImage
    {
        #region Variaveis
        /// <summary>
        /// Parameter slot 0 is an integer array (uvw), slot 1 is tau and slot 2 is k; Direction,
        /// nTau and nK read these same indices, and KIndex reports 2 for k.
        /// </summary>
        private static PropertyType[][] _parametersType = [[PropertyType.ArrayInteger, PropertyType.Decimal, PropertyType.Decimal]];
        private static string[][] _parameterIdentifier = [["uvw", "tau", "k"]];
        /// <summary>
        /// Declares a minimum of 0 for tau (index 1) and for k (index 2), with different flags for
        /// each.
        /// </summary>
        private static (int index, object value, bool min)[][] _parameterMin = [[(1, 0, false), (2, 0, true)]];
        private static int[] arrayLength = [3];
        /// <summary>
        /// Fixes the uvw array to a length of 3, which Description and GetCosPhis rely on by
        /// reading indices 0 to 2.
        /// </summary>
        private static (int index, object value)[][] _parameterPossibilities = [[(0, arrayLength)]];
        private static (int, bool[])[][] _parameterSpecificDependences;
        protected double dTau;
        #endregion
        #region Propriedades
        protected override PropertyType[][] ParametersType => _parametersType;

        protected override string[][] ParametersIdentifier => _parameterIdentifier;

        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        protected override (int, object)[][] ParameterPossibilities => _parameterPossibilities;

        protected override (int, bool[])[][] ParameterDependences => _parameterSpecificDependences;

        public int[] Direction => Parameters[0].ValueArrayInteger.GetValue();

        public Node nTau => Parameters[1].ValueDecimal;

        public override Node nK => Parameters[2].ValueDecimal;

        public override int KIndex => 2;
        #endregion

        #region Construtores
        public MarchDollase(ObjectFields fields) : base(fields) { }
        #endregion

        #region Metodos
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);

            // Caches tau for this reflection so that later intensity calls can skip evaluating the
            // node.
            this.dTau = pools.EvaluateNode(this.nTau, carrierCalc, carrierRef);

            VerifyPreCalcule(carrierCalc, carrierRef);
        }

        public override double CalculeIntensity(CarrierToCalcule carrierCalc, Pelrenia.Objects.AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // A non-positive tau gives zero intensity. NaN fails the comparison, so it falls
            // through to the re-evaluation below.
            if (carrierRef.HKL == null || this.dTau <= 0) return 0;

            double tau;

            if (double.IsNaN(this.dTau))
            {
                // A NaN cache is retried per reflection; if the node still yields NaN, that NaN is
                // returned unchanged.
                tau = pools.EvaluateNode(this.nTau, carrierCalc, carrierRef);

                if (double.IsNaN(tau)) return double.NaN;
            }
            else 
                tau = this.dTau;

            double[]? cosPhis = GetCosPhis(this.Direction, carrierRef);
            // When no stored direction matches uvw, the factor is 1, so the intensity is left
            // uncorrected rather than zeroed.
            if (cosPhis == null || cosPhis.Length == 0) return 1;

            return this.dK * Average(cosPhis, tau);
        }

        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias? carrierAlias = null)
        {
            base.VerifyPreCalcule(carrierCalc, carrierRef, carrierAlias);
        }
        
        public override Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue)
        {
            // Simetria criada apenas na primeira chamada
            if (sh == null)
            {
                // The symmetry object is built on the first call from that call's laue, lattice
                // and axisChoice, and later calls reuse it.
                sh = new SHJarvinen();
                sh.SetSymmetry(laue, lattice, axisChoice);
            }

            // Direção de referência no frame do cristal
            double[] axis = CrystallographyMethods.PointFromLatticeToCartesian(this.Direction.ToDouble(), G, lattice);
            (double xDir, double yDir, double zDir) = (axis[0], axis[1], axis[2]);

            // The lambda captures the Cartesian direction and carrierCalc, and is only evaluated
            // when the consumer samples (theta, phi).
            Results3DData data = new(
                (theta, phi) => SphericalFunction(theta, phi, xDir, yDir, zDir, carrierCalc)
            )
            {
                Label       = "Preferred Orientation",
                Description = string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"March-Dollase PO [{this.Direction[0]} {this.Direction[1]} {this.Direction[2]}] tau={this.dTau:G3} k={this.dK:G3}"
                ),
                TypeData    = Results.ResultsEnumerators.Data3DType.SphericalFunction,
                Quantity    = Results.Results3DQuantity.PoleDensity
            };

            data.SetLatticeInfo(G, lattice, axisChoice, sh);

            return [data];
        }

        // Evalua a PO no ponto
        private double SphericalFunction(double theta, double phi, double xDir, double yDir, double zDir, CarrierToCalcule carrierCalc)
        {
            // Angulo entre direcao do ponto na figura e direcao de referencia
            double x    = MathMethods.XFromPointSpherical(1, theta, phi);
            // Builds a unit vector (radius 1), so CosPhi2Directions measures only the angle to the
            // reference direction.
            double y    = MathMethods.YFromPointSpherical(1, theta, phi);
            double z    = MathMethods.ZFromPointSpherical(1, theta);
            double cosPhi = MathMethods.CosPhi2Directions(x, y, z, xDir, yDir, zDir);

            double tau;
            if (double.IsNaN(this.dTau))
            {
                // Unlike CalculeIntensity, this path has no reflection to pass, so the node is
                // evaluated from carrierCalc alone.
                tau = pools.EvaluateNode(this.nTau, carrierCalc);
            }
            else
                tau = this.dTau;

            return this.dK * Equation(cosPhi, tau);
        }

        /// <summary>
        /// Virtual so that a subclass can replace the averaging formula while reusing the direction
        /// matching and tau handling.
        /// </summary>
        protected virtual double Average(double[] cosPhis, double tau) => DiffractionMethods.MarchDollase(cosPhis, tau);

        protected virtual double Equation(double cosPhi, double tau) => DiffractionMethods.MarchDollaseEquation(cosPhi, tau);

        /// <summary>
        /// The HKL argument receives the uvw Direction. The first AnglesDirection entry whose three
        /// indices equal it supplies the cosines; null comes back when the reflection has no HKL,
        /// no directions or no match.
        /// </summary>
        protected static double[]? GetCosPhis(int[] HKL, CarrierReflection carrierRef)
        {
            if (carrierRef.HKL == null)
                return null;

            var directions = carrierRef.AnglesDirection;
            double[]? cosPhis = null;

            if (directions != null)
            {
                for (int i = 0; i < directions.Count; i++)
                {
                    if (directions[i].HKL[0] == HKL[0] && directions[i].HKL[1] == HKL[1] && directions[i].HKL[2] == HKL[2])
                    {
                        cosPhis = directions[i].Angles;
                        break;
                    }
                }
            }

            return cosPhis;
        }
        #endregion
    }
}
