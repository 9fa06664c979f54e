using System.Numerics;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Shape fold of a composition-slice phase, kept in <see cref="CarrierProfile.Fold"/>. The slices of a
    /// composition distribution repeat every reflection many times, so while the fold is engaged the
    /// reciprocal-space shapes of a reflection (or peak) live in shared spectra only while it is in the
    /// calculation pipeline: after the convolution they are given back, and they are computed again when
    /// the results need them.
    /// </summary>
    public sealed class CompositionFold
    {
        private IExecutionContext pools;
        private ProfileInfo rentedResult;

        /// <summary>
        /// True when the whole run folds (the experimental's decision for this pass), false when only the phase does.
        /// </summary>
        public bool IsRunFold { get; private set; }

        /// <summary>
        /// True from <see cref="Prepare"/> until the shapes are released.
        /// </summary>
        public bool InPipeline { get; private set; }

        /// <summary>
        /// True for the carrier of a peak: the convolution itself releases the shapes.
        /// </summary>
        public bool PeakMode { get; private set; }

        /// <summary>
        /// True while the shapes are released and not restored.
        /// </summary>
        public bool Released { get; private set; }

        /// <summary>
        /// Engages (or drops) the fold of a carrier for this pass. Returns false when the phase does not fold;
        /// the reciprocal-space infos then keep buffers of their own.
        /// </summary>
        public static bool Prepare(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf, IExecutionContext pools)
        {
            // The fold is dropped for a missing phase, for a phase that is not a composition
            // slice, or for a pass where neither the run nor the phase folds. Clearing Fold keeps
            // a fold from an earlier pass from being used.
            if (carrierPha == null || !carrierPha.IsCompositionSlice || !(carrierExp.ShapeFoldThisPass || carrierPha.FoldThisPass))
            {
                carrierProf.Fold = null;
                return false;
            }

            // An existing fold is reused, so a result spectrum rented earlier and not yet released
            // is still given back by the next Release.
            var fold = carrierProf.Fold ??= new CompositionFold();
            fold.pools = pools;
            fold.IsRunFold = carrierExp.ShapeFoldThisPass;
            fold.PeakMode = carrierProf.IsCalculationInPeak;
            fold.InPipeline = true;
            fold.Released = false;
            return true;
        }

        /// <summary>
        /// A pass that evaluates only the nodes computes no shape: the fold gives back what it holds.
        /// </summary>
        public static void ReleaseShapesAfterNodePass(CarrierProfile carrierProf)
        {
            // Only a fold still in the pipeline releases. Once it has released, a second call does
            // nothing.
            if (carrierProf?.Fold is { InPipeline: true } fold)
            {
                fold.Release(carrierProf);
            }
        }

        /// <summary>
        /// The convolution can be reused when every shape is unchanged and the real-space result is still on the
        /// grid; the result spectrum itself is not kept by a fold.
        /// </summary>
        public bool CanReuseConvolution(CarrierExperimental carrierExp, CarrierProfile carrierProf)
        {
            var info = carrierProf.infoResult;
            // Reuse is refused when it is disabled, when there is no result, when the result
            // length differs from the XNC grid, when the area is NaN, or when the grid has changed
            // since the result was made.
            if (carrierExp.pools.DisableShapeReuse || info?.Y == null || info.Y.Length != carrierExp.XNC.Length ||
                double.IsNaN(info.Area) || info.ResultGridGeneration != carrierExp.GridGeneration)
            {
                return false;
            }

            // With a null list the comparison with Count is false, so the loop is skipped.
            for (int j = 0; j < carrierProf.infosFT?.Count; j++)
            {
                if (!carrierProf.infosFT[j].ProfileCalculated || carrierProf.infosFT[j].ShapeRecomputed)
                    return false;
            }

            for (int j = 0; j < carrierProf.infos?.Count; j++)
            {
                if (!carrierProf.infos[j].ProfileCalculated || carrierProf.infos[j].ShapeRecomputed)
                    return false;
            }

            // With no shapes at all there is nothing to reuse, so the answer is false.
            return carrierProf.infosFT?.Count > 0 || carrierProf.infos?.Count > 0;
        }

        /// <summary>
        /// A shared spectrum for the convolution result, given back on release.
        /// </summary>
        public Complex[] RentResult(ProfileInfo info, int length)
        {
            // Only the last info rented for is remembered and given back on release.
            this.rentedResult = info;
            return CompositionFoldArrays.RentSpectrum(length);
        }

        /// <summary>
        /// Product of the reciprocal-space shapes into yft, computing again any shape already given back.
        /// </summary>
        public void ConvolutionFFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf, Complex[] yft)
        {
            // Released shapes have no YFT, so they must be computed again before the product.
            CalculeReleasedShapes(carrierExp, carrierPha, carrierRef, carrierProf);
            ProfileMethods.ConvolutionFFT(carrierProf.infosFT, yft);
        }

        /// <summary>
        /// Gives back the reciprocal-space shapes (and their fine-grid shapes) and the result spectrum. The shared
        /// Voigt results are computed once per reflection and stay.
        /// </summary>
        public void Release(CarrierProfile carrierProf)
        {
            for (int i = 0; i < carrierProf.infosFT?.Count; i++)
            {
                var info = carrierProf.infosFT[i];
                // The shared Voigt results stay across a release.
                if (info == carrierProf.infoVoigtResult || info == carrierProf.infoPsVoigtResult)
                    continue;

                // The result is passed so that it drops a spectrum it shares before the array goes
                // back.
                ReleaseSpectrum(info, carrierProf.infoResult);
                info.ReleaseAxShape();
            }

            if (this.rentedResult != null)
            {
                ReleaseSpectrum(this.rentedResult, null);
                this.rentedResult = null;
            }

            this.InPipeline = false;
            this.Released = true;
        }

        /// <summary>
        /// Computes again the shapes given back, for the results.
        /// </summary>
        public void Restore(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf)
        {
            // Without a preceding release there is nothing to compute again.
            if (!this.Released)
                return;

            CalculeReleasedShapes(carrierExp, carrierPha, carrierRef, carrierProf);
            this.Released = false;
        }

        private static void CalculeReleasedShapes(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf)
        {
            for (int i = 0; i < carrierProf.infosFT?.Count; i++)
            {
                var info = carrierProf.infosFT[i];
                // Only shapes without a spectrum are computed again; kept spectra are left as they
                // are.
                if (info.YFT == null)
                {
                    info.Profile.CalculeYFT(carrierExp, carrierPha, carrierRef, info);
                    info.ProfileCalculated = true;
                }
            }
        }

        private void ReleaseSpectrum(ProfileInfo info, ProfileInfo result)
        {
            if (info.YFT is not { } spectrum)
                return;

            // The result may share the spectrum of its only shape.
            if (result != null && result != info && result.YFT == spectrum)
                result.YFT = null;

            CompositionFoldArrays.Return(spectrum);
            info.YFT = null;
            // Clearing ProfileCalculated makes CanReuseConvolution refuse reuse until the shape is
            // computed again.
            info.YFTStale = true;
            info.ProfileCalculated = false;
            // Counting is skipped when no context was given.
            this.pools?.ShapeFold.CountReleased();
        }
    }
}
