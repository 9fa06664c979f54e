/*
 * Serves as the base for FPA profiles that keep their shape in the profile info. Its convolution
 * runs the result's Y against this profile's sampled Y through a normalized convolution into the
 * YNC buffer. Unless isResult is set, the output is then written back into Y. Recomputation is
 * driven by the info's AxShapeChanged flag, and a released shape is rebuilt through CalculeH.
 */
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
    #region Profiles
    /// <summary>
    /// FPA profile whose shape is evaluated on its own fine grid and kept in the profile
    /// info (AxShape / AxGrid0 / AxStep).
    /// </summary>
    public abstract class AxShapeFPABase : FPABase
    {
        protected AxShapeFPABase(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        public override void NumericalConvolution(CarrierExperimental carrierExp, ProfileInfo info, ProfileInfo infoResult,
            bool isResult = false)
        {
            if (pools.IsCancel || pools.isCancelOptimiation)
                return;

            double[] Hratio = info.Y;
            double[] Y = infoResult.Y;

            if (Hratio == null || Y == null)
                return;

            int sizeY = Y.Length;
            // YNC is reallocated only when its length differs from Y; otherwise it is zeroed and
            // reused, since the convolution writes into it.
            if (infoResult.YNC == null || infoResult.YNC.Length != sizeY)
                infoResult.YNC = new double[sizeY];
            else
                Array.Clear(infoResult.YNC);

            double[] YNC = infoResult.YNC;

            ConvolutionMethods.NormalizedConvolution(Hratio, Y, YNC);

            // With isResult set, Y keeps its input and the convolved values stay only in YNC.
            if (!isResult)
                YNC.CopyTo(Y, 0);
        }

        protected override bool NeedRecomputeShape(ProfileInfo info) => info.AxShapeChanged;

        protected override void RestoreReleasedShape(CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            info.ForgetReleasedAxShape();
            CalculeH(carrierExp, carrierPha, carrierRef, info);
        }
    }
    #endregion
}
