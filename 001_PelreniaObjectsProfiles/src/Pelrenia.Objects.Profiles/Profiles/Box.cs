using System;
using System.Buffers;
using System.Collections.Generic;
using BaseLibrary;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.ObjectsBase;
using BaseLibrary.Math;
using Pelrenia.Objects.FPACarriers;

#pragma warning disable CS0660 // O tipo define o operador == ou o operador !=, mas não substitui Object.Equals(object o)

namespace Pelrenia.Objects.Profiles
{
    using Math = System.Math;

    #region Profiles
    /// <summary>
    /// Represents the Box profile.
    /// </summary>
    public class Box : BoxBase
    {
        /// <summary>
        /// Defines the parameters types.
        /// </summary>
        private static PropertyType[][] _parametersType = {
            new PropertyType[]
            {
                PropertyType.Real
            }
        };
        /// <summary>
        /// Defines the parameters identifier.
        /// </summary>
        private static string[][] _parameterIdentifier = {
            new string[] { "wBox" }
        };
        /// <summary>
        /// Defines the parameter min.
        /// </summary>
        private static (int iMin, object oMin, bool include)[][] _parameterMin = {
            new (int, object, bool)[]
            {
                (0, 0, false)
            }
        };

        /// <summary>
        /// Parameters' types accessor.
        /// </summary>
        protected override PropertyType[][] ParametersType => _parametersType;
        /// <summary>
        /// Parameters' identifier accessor.
        /// </summary>
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        /// <summary>
        /// Parameters' min accessor.
        /// </summary>
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        /// <summary>
        /// Initializes a new instance of the <see cref="Box"/> class.
        /// </summary>
        /// <param name="fields">The fields<see cref="ObjectFields"/>.</param>
        /// <param name="level">The level<see cref="ProfileLevel"/>.</param>
        public Box(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        /// <summary>
        /// Calculates the H value.
        /// </summary>
        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (CanCalculateBefore)
            {
                info.H = dParameters[0];
                return;
            }

            double dParameter = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            info.H = dParameter;
        }
    }

    /// <summary>
    /// Base of the rectangular (box) profile: value 1/H inside a window of width H
    /// around the peak.
    /// </summary>
    public class BoxBase : FPABase
    {
        /// <summary>
        /// Gets a value indicating whether real space is used for transformation.
        /// Always <c>false</c>.
        /// </summary>
        public override bool CanRealSpace => false;

        /// <summary>
        /// Gets a value indicating whether this Profile is symmetric in relation to its peak.
        /// </summary>
        internal override bool IsSymmetric => true;

        /// <summary>
        /// Initializes a new instance of the <see cref="BoxBase"/> class.
        /// </summary>
        public BoxBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        /// <summary>
        /// Processes the children.
        /// </summary>
        protected override bool ProcessChildren(ObjectFields field)
        {
            return false;
        }

        /// <summary>
        /// Calculates the profile H value for the position NC.
        /// </summary>
        /// <param name="x">The x<see cref="double"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
            ProfileInfo info, double x)
        {
            if (x < info.H / 2 && x > -info.H / 2)
                return 1 / info.H;
            else
                return 0;
        }

        /// <summary>
        /// Calculates the Profile value in position x.
        /// </summary>
        /// <param name="x">The x<see cref="double"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        protected override double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
            ProfileInfo info, double x)
        {
            if (info.Split == 0)
            {
                if (x < info.xPeak + info.H / 2 && x > info.xPeak - info.H / 2)
                    return 1 / info.H;
                else
                    return 0;
            }
            else
            {
                if (x < info.xPeak + info.H * (1 + info.Split) / 2 && x > info.xPeak - info.H * (1 + info.Split) / 2)
                    return 1 / info.H;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Calculates the profile in the FT space.
        /// </summary>
        /// <returns>The <see cref="System.Numerics.Complex"/>.</returns>
        protected override System.Numerics.Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
            ProfileInfo info, double xL)
        {
            if (xL == 0d) return 1;
            if (info.Split == 0)
                return Math.Sin(Math.PI * xL * info.HS) / (Math.PI * xL * info.HS);
            else
            {
                return Math.Sin(Math.PI * xL * info.HS * (1 + info.Split)) / (Math.PI * xL * info.HS);
            }
        }

        /// <summary>
        /// Calculates the HS.
        /// </summary>
        protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
            ProfileInfo info)
        {
            if (carrierExp.carrierRad is null || carrierExp.carrierRad.Count == 0)
                return;

            info.HS = 4d * Math.Cos(MathMethods.Radians(info.xPeak / 2d))
                * Math.Sin(MathMethods.Radians(info.H / 4d))
                / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
        }

        /// <summary>
        /// Calculates the intensity I0.
        /// </summary>
        protected override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
            ProfileInfo info)
        {
            info.I0 = 1 / info.H;
        }

        /// <summary>
        /// Calculates the beta of current profile.
        /// </summary>
        protected override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
            ProfileInfo info)
        {
            info.Beta = info.H;
        }

        /// <summary>
        /// Calculates the FWHM.
        /// </summary>
        protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
            ProfileInfo info)
        {
            info.Fwhm = info.H;
        }

        /// <summary>
        /// Numerically convolutes the profile with Y.
        /// </summary>
        public override void NumericalConvolution(CarrierExperimental carrierExp, ProfileInfo info, ProfileInfo infoResult, bool isResult = false)
        {
            if (pools.IsCancel || pools.isCancelOptimiation) return;

            if (double.IsNaN(info.H) || info.H < 0 || double.IsInfinity(info.H))
                return;

            if (infoResult.YNC == null || infoResult.YNC.Length != infoResult.Y.Length)
                infoResult.YNC = new double[infoResult.Y.Length];
            else
                Array.Clear(infoResult.YNC, 0, infoResult.YNC.Length);

            double[] Y = infoResult.Y;
            double[] YNC = infoResult.YNC;
            double[] Hratio = info.Y;

            double dCutOff = carrierExp.dCutOff;
            double dStep = carrierExp.carrierCalc.StepCN;
            int segHalf = (int)(info.H / (2 * dStep));
            double frac = info.H / (2 * dStep) - segHalf;

            double Sum;
            int i = (Hratio.Length - 1) / 2;
            double Acum1, Acum2;
            double a1, a2, a3, a4;
            bool isCutOff = true;

            while (isCutOff)
            {
                if (i + segHalf < Hratio.Length)
                    a1 = Y[i + segHalf];
                else
                    a1 = 0;

                if (i - segHalf >= 0)
                    a2 = Y[i - segHalf];
                else
                    a2 = 0;

                if (i + segHalf + 1 < Hratio.Length)
                    a3 = Y[i + segHalf + 1];
                else
                    a3 = 0;

                if (i - segHalf - 1 >= 0)
                    a4 = Y[i - segHalf - 1];
                else
                    a4 = 0;

                Acum1 = 0.5 * (-(1 - 2 * frac + MathMethods.IntPow(frac, 2)) * (a1 + a2) + MathMethods.IntPow(frac, 2) * (a3 + a4));

                Sum = 0;
                for (int j = -segHalf; j <= segHalf; j++)
                {
                    if (i + j < Hratio.Length && i + j >= 0)
                        Sum += Y[i + j];
                }

                Acum2 = Sum;

                YNC[i] = dStep / info.H * (Acum2 + Acum1);

                if (YNC[i] <= dCutOff)
                    isCutOff = false;

                if (isCutOff)
                {
                    if (i > 0)
                        i--;
                    else
                        break;
                }
            }

            i = (Hratio.Length - 1) / 2 + 1;
            isCutOff = true;
            while (isCutOff)
            {
                if (i + segHalf < Hratio.Length)
                    a1 = Y[i + segHalf];
                else
                    a1 = 0;

                if (i - segHalf >= 0)
                    a2 = Y[i - segHalf];
                else
                    a2 = 0;

                if (i + segHalf + 1 < Hratio.Length)
                    a3 = Y[i + segHalf + 1];
                else
                    a3 = 0;

                if (i - segHalf - 1 >= 0)
                    a4 = Y[i - segHalf - 1];
                else
                    a4 = 0;

                Acum1 = 0.5 * (-(1 - 2 * frac + MathMethods.IntPow(frac, 2)) * (a1 + a2) + MathMethods.IntPow(frac, 2) * (a3 + a4));

                Sum = 0;
                for (int j = -segHalf; j <= segHalf; j++)
                {
                    if (i + j < Hratio.Length && i + j >= 0)
                        Sum += Y[i + j];
                }

                Acum2 = Sum;
                YNC[i] = dStep / info.H * (Acum2 + Acum1);

                if (YNC[i] <= dCutOff)
                    isCutOff = false;

                if (isCutOff)
                {
                    if (i < Hratio.Length - 1)
                        i++;
                    else
                        break;
                }
            }

            if (!isResult)
                YNC.CopyTo(Y, 0);
        }
    }
    #endregion
}
