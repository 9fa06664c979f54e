/*
 * Implements a unit-area Gaussian of FWHM H, with an optional Split that widens the right half to
 * H(1+Split) and narrows the left half to H(1−Split). CalculeH in a subclass must supply H first.
 * CalculeIntensity then sets the peak heights, which the split branches of the profile use to
 * rescale each half. The same H also gives the integral breadth, the reciprocal-space width HS and
 * the Fourier transform.
 */
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Gaussian peak shape family: peak formula, intensity, Beta and a FT direct method (exp(-k1 x²))
    /// shared by gauss/gaussWavelength.
    /// </summary>
    public class GaussBase : BellBase
    {
        public sealed override bool AnalytConvVoigt => true;

        public GaussBase(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected sealed override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            if (carrierExp.carrierRad is null || carrierExp.carrierRad.Count == 0)
                return;

            // For small H, 4·sin(H/4) is about H in radians, so HS ≈ H·cosθ/λ, using the first
            // radiation value of the peak's wavelength. Without radiation, HS is left as it was.
            info.HS = 4*System.Math.Cos(MathMethods.Radians(info.xPeak / 2))*System.Math.Sin(MathMethods.Radians(info.H / 4)) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
            info.k = 1;
        }

        protected sealed override double CalculeProfileNC(CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
        {
            if (info.Split == 0)
            {
                // Here x is already measured from the peak. The height 2√(ln2/π)/H, about 0.939/H,
                // falls to half at x = ±H/2.
                double value = x/info.H;
                return 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI)/info.H * System.Math.Exp(-4*System.Math.Log(2)* value*value);
            }
            else if (x <= 0)
            {
                // Each half uses its own width, then is scaled by I0/I0Left (or I0/I0Rigth). Both
                // halves therefore peak at I0 and meet without a step.
                double value = x/(info.H*(1 - info.Split));
                return 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI)/(info.H * (1 - info.Split)) * System.Math.Exp(-4 * System.Math.Log(2) * value * value) * info.I0 / info.I0Left;
            }
            else
            {
                double value = x/(info.H*(1 + info.Split));
                return 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI)/(info.H * (1 + info.Split)) * System.Math.Exp(-4 * System.Math.Log(2) * value * value) * info.I0 / info.I0Rigth;
            }
        }

        protected sealed override double CalculeProfile(CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
        {
            if (info.Split == 0)
            {
                // Same curve as CalculeProfileNC, but here x is absolute and is shifted by xPeak.
                double value = (x-info.xPeak)/info.H;
                return 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI)/info.H * System.Math.Exp(-4 * System.Math.Log(2) * value * value);
            }
            if (x <= info.xPeak)
            {
                double value = (x-info.xPeak)/(info.H * (1 -info.Split));
                return 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI)/(info.H * (1 - info.Split))*System.Math.Exp(-4*System.Math.Log(2)*value*value) * info.I0 / info.I0Left;
            }
            else
            {
                double value = (x-info.xPeak)/(info.H * (1 + info.Split));
                return 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI)/(info.H * (1 + info.Split))*System.Math.Exp(-4*System.Math.Log(2)*value*value) * info.I0 / info.I0Rigth;
            }
        }

        protected sealed override System.Numerics.Complex CalculeProfileFT(CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
        {
            // No transform is given for a split profile, so NaN is returned. Otherwise the value
            // is 1 at xL = 0, and about 0.028 when HS·xL = 1.
            if (info.Split != 0) return (System.Numerics.Complex)double.NaN;
            double value = info.HS * xL;
            return (System.Numerics.Complex)System.Math.Exp(-System.Math.PI*System.Math.PI*value*value/(4*System.Math.Log(2)));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
        protected sealed override void CalculeIntensity(CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // Peak height of a unit-area Gaussian. Example: H 0.1 gives I0 ≈ 9.39.
            info.I0 = 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI) / info.H;

            // Split heights are needed only by the split branches. With Split 0.2, the left width
            // is 0.8H and I0Left is I0/0.8.
            if(info.Split != 0)
            {
                info.I0Left = 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI) / (info.H*(1- info.Split));
                info.I0Rigth = 2*System.Math.Sqrt(System.Math.Log(2)/System.Math.PI) / (info.H *(1 + info.Split));
            }
        }

        protected sealed override void CalculeBeta(CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // Integral breadth is area over height, which is 1/I0 = H·√(π/(4ln2)) ≈ 1.0645H.
            info.Beta = info.H / (2 * System.Math.Sqrt(System.Math.Log(2) / System.Math.PI));
        }
    }
}
