/*
 * Profile component that shifts a peak. It takes one parameter in degrees, works only in Fourier
 * space and has no children. CalculeH copies the parameter into info.H, and CalculeHS converts it
 * to Fourier-space units. CalculeProfileFT returns exp(-2πi·HS·xL), a unit-magnitude phase factor
 * that moves the profile by HS without changing its area.
 */
using System.Numerics;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;
using BaseLibrary.Math;
using Pelrenia.Objects;
using ComplexM = System.Numerics.Complex;

namespace Pelrenia.Objects.Profiles
{
    public class ShiftFT : ProfileBase
    {
        protected override PropertyType[][] ParametersType
        {
            get => _parametersType;
        }

        private static PropertyType[][] _parametersType =
        [
            [PropertyType.Degrees]
        ];

        protected override bool IsFPA
        {
            get => true;
        }

        public override bool IsCutoff
        {
            get => false;
        }

        public override bool CanRealSpace
        {
            get => false;
        }

        public override bool CanFFTSpace
        {
            get => true;
        }

        public override bool HasSpecialNumConv
        {
            get => false;
        }

        internal override bool IsSymmetric
        {
            get => false;
        }

        protected override bool? SpaceDefault
        {
            get => true;
        }

        public ShiftFT(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        protected override bool ProcessChildren(ObjectFields field)
        {
            return false;
        }

        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            info.H = dParameters[0];
        }

        protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            // With no radiation entries, HS keeps its previous value.
            if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
                return;
            // HS reads info.H, so CalculeH must run first for the same info. For small H,
            // 4·sin(H/4) is about H in radians, matching the tRad scale in ProfileMethods.
            // Example: xPeak = 60°, H = 0.04° and wavelength 1.5 give 4 · 0.866 · 1.745e-4 / 1.5 ≈
            // 4.03e-4.
            info.HS = 4 * System.Math.Cos(MathMethods.Radians(info.xPeak / 2)) *
                      System.Math.Sin(MathMethods.Radians(info.H / 4)) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
        }

        protected override ComplexM CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info, double xL)
        {
            return new ComplexM(System.Math.Cos(info.HS * 2 * System.Math.PI * xL), -System.Math.Sin(info.HS * 2 * System.Math.PI * xL));
        }
    }
}
