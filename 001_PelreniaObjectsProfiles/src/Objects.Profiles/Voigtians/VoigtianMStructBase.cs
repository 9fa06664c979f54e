/*
 * Provides the pseudo-Voigt base for profiles whose width comes from crystallite size or strain,
 * either isotropic or shaped along a direction. PreCalcule evaluates the width and tau nodes into
 * dWidth and dTau, derives whichever one is missing from the main parameter, and then lets the
 * derived class run CalculeShape. CalculeH fills eta and the C array, asks the derived class for
 * the reflection's size or strain, and then asks it to convert these into a FWHM. For anisotropic
 * shapes, GetSubcomponents splits a family of equivalent reflections into groups that share the
 * same angle to the direction. The static helpers average several reflections into one result and
 * turn a size or strain into a FWHM.
 */
using Pelrenia.Math;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Base class for voigtian profiles with crystalline size and strain microstructure.
    /// </summary>
    public abstract partial class VoigtianMStructBase : psVoigtBase, IMStructureAnis {
        
        /// <summary>
        /// Set from the width node in PreCalcule, or as dTau times the main parameter; it is NaN
        /// when neither source applies.
        /// </summary>
        protected double dWidth;
        /// <summary>
        /// Set from the tau node, or as dWidth divided by the main parameter; it is NaN when
        /// neither source applies.
        /// </summary>
        protected double dTau;
        protected double Volume = double.NaN;
        protected double SphereDiameterOrStrain = double.NaN;
        protected ISphericalHarmonic sh;
        protected const double SubFamilyCosTolerance = 1e-9; // Tolerance for grouping equivalent reflections by their squared direction cosine.
        public override bool CanFFTSpace => true;
        internal override bool IsSymmetric => true;
        public override bool AnalytConvVoigt => true;
        /// <summary>
        /// When this is true, CalculeH reads eta and C[1] from the precomputed dParameters and does
        /// not evaluate the nodes for each reflection.
        /// </summary>
        public override bool CanCalculateBefore => (this.Parameters is not null && 
            !this.Parameters.Any(c => c.ValueDecimal is not null && c.ValueDecimal.IsPeakDependent)) &&
            (this.nWidth is null || !this.nWidth.IsPeakDependent) &&
            (this.nTau is null || !this.nTau.IsPeakDependent);
        /// <summary>
        /// Drives NeedSubFamilyReflection, so only these shapes have their equivalent reflections
        /// split by angle.
        /// </summary>
        public bool IsAnis => (Shape is EnumeratorProperty.ELLIPSOIDAL) ||
           (Shape is EnumeratorProperty.MARCH_DOLLASE) ||
           (Shape is EnumeratorProperty.LOG_NORMAL) ||
           IsRealShape;
        /// <summary>
        /// True if Shape is roaming or blimp.
        /// </summary>
        protected bool IsRealShape => Shape is EnumeratorProperty.ROAMING or
            EnumeratorProperty.BLIMP;
        /// <summary>
        /// Covers the same five shapes as IsAnis; these are the shapes that need exactly one of
        /// Width or Tau.
        /// </summary>
        protected bool NeedsAspect => Shape is EnumeratorProperty.ELLIPSOIDAL or
            EnumeratorProperty.MARCH_DOLLASE or
            EnumeratorProperty.LOG_NORMAL or
            EnumeratorProperty.ROAMING or
            EnumeratorProperty.BLIMP;
        /// <summary>
        /// Gets the shape type of the profile.
        /// </summary>
        protected EnumeratorProperty Shape
        {
            get
            {
                // A missing shape property, or one set to VOIGTIAN, is treated as an isotropic
                // sphere.
                if (Properties is null || Properties.Length == 0
                    || Properties[1].IsNull || Properties[1].ValueEnumerator == EnumeratorProperty.VOIGTIAN)
                    return EnumeratorProperty.SPHERE;

                return Properties[1].ValueEnumerator;
            }
        }

        #region Statistic Parameters and properties
        /// <summary>
        /// Gets the microstructure parameter node.
        /// </summary>
        protected Node? nMainMStruct => Parameters[0].ValueDecimal;
        /// <summary>
        /// Gets the width node.
        /// </summary>
        protected Node? nWidth => Properties[3].ValueDecimal;
        /// <summary>
        /// Gets the tau node.
        /// </summary>
        protected Node? nTau => Properties[4].ValueDecimal;
        /// <summary>
        /// The hkl direction of the anisotropy; every consumer ignores it unless it has exactly
        /// three entries.
        /// </summary>
        protected int[]? Direction => this.Properties[2].ValueArrayInteger.GetValue();

        #endregion
        /// <inheritdoc/>
        public int[]? GetHKL()
        {
            return Direction;
        }
        /// <inheritdoc/>
        public VoigtianMStructBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {            
        }
        /// <inheritdoc/>
        protected override void VerifyProcess()
        {
            // Rejects a direction (property 2) or a width (property 3) on a sphere, because only
            // the shaped profiles read them.
            if (Shape is EnumeratorProperty.SPHERE && (!Properties[2].IsNull | !Properties[3].IsNull))
                pools.ErrorsWrite(Line, 1142, ObjectClass, $"Width and Direction properties can't be assigned for sphere shape");

            // The aspect shapes need one of the two so that CalculeTauAndWidth can derive the
            // other.
            if (Properties[3].IsNull && Properties[4].IsNull && NeedsAspect)
                pools.ErrorsWrite(Line, 1143, ObjectClass, $"Width or Tau property must be assigned for {EnumeratorPropertyExtensions.Name(Shape)} shape");

            // Setting both would make CalculeTauAndWidth ambiguous, so exactly one is allowed.
            if (!Properties[3].IsNull && !Properties[4].IsNull && NeedsAspect)
                pools.ErrorsWrite(Line, 1142, ObjectClass, $"Width and Tau properties can not be assigned simuntaneously");

        }
        /// <inheritdoc/>
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection? carrierRef)
        {
            // The base call fills dParameters, which the lines below read; with no parameters
            // there is nothing to derive.
            base.PreCalcule(carrierCalc, carrierRef);

            if (dParameters is null || dParameters.Length == 0)
                return;

            // When there is no width node, a value left from an earlier call is reset to NaN so
            // that it cannot leak into the derivation below.
            if (nWidth is not null)
                dWidth = pools.EvaluateNode(nWidth, carrierCalc, carrierRef);
            else if (!double.IsNaN(dWidth))
                dWidth = double.NaN;

            if (nTau is not null)
                dTau = pools.EvaluateNode(nTau, carrierCalc, carrierRef);
            else if (!double.IsNaN(dTau))
                dTau = double.NaN;

            // Runs after both nodes are evaluated, because it may overwrite the field whose node
            // is absent.
            CalculeTauAndWidth();

            // A negative size or strain, or a negative width, skips CalculeShape, and Volume and
            // SphereDiameterOrStrain are left as they were.
            if (dParameters[0] < 0 || dWidth < 0)
                return;

            CalculeShape();
        }
        /// <inheritdoc/>
        public override int  CountShapeKeyExtras => 2;
        /// <inheritdoc/>
        public override bool TryWriteShapeKeyExtras(Span<double> key, ref int k)
        {
            // Writes exactly CountShapeKeyExtras (2) slots. A value derived rather than given by a
            // node is written as NaN, so only node values take part in the key.
            key[k++] = nWidth is not null ? dWidth : double.NaN;
            key[k++] = nTau is not null ? dTau : double.NaN;
            return true;
        }
        /// <summary>
        /// Calculates the real size or strain and the volume of the shape from the parameters.
        /// </summary>
        protected abstract void CalculeShape();
        /// <summary>
        /// Calculates the apparent (info.C[0]) and real (info.C[2]) size or strain of the reflection.
        /// </summary>
        protected abstract void CalculeMStructureShape(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info);
        /// <summary>
        /// Calculates the FWHM from the microstructure of the reflection.
        /// </summary>
        protected abstract void CalculeHFromMStructure(ProfileInfo info, double Lambda);
        /// <summary>
        /// Calculates the tau and width values.
        /// </summary>
        protected void CalculeTauAndWidth()
        {
            // Example: a width node of 20 with a main parameter of 10 gives tau 2. A tau node of
            // 0.5 with a main parameter of 10 gives width 5. A zero or NaN source value leaves the
            // other field unchanged.
            if (nWidth is not null && !double.IsNaN(dWidth) && dWidth != 0 && NeedsAspect)
            {
                dTau = dWidth / dParameters[0];
            }
            if (nTau is not null && !double.IsNaN(dTau) && dTau != 0 && NeedsAspect)
            {
                dWidth = dTau * dParameters[0];
            }
        }
        /// <summary>
        /// Calculates the full width at half maximum (FWHM).
        /// </summary>
        /// <param name="carrierExp">The experimental data.</param>
        /// <param name="carrierPha">The phase data.</param>
        /// <param name="carrierRef">The reference data.</param>
        /// <param name="info">The profile information.</param>
        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection? carrierRef, ProfileInfo info)
        {
            // Cancellation is checked before and after each costly step, and processing stops
            // without touching the rest of info.
            if (pools.IsCancel) return;

            // The mixing factor eta of the pseudo-Voigt profile comes from the second parameter.
            if (CanCalculateBefore)
            {
                // ψ ∈ [0, 1]
                info.eta = dParameters[1];
            }
            else
            {
                var dV = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                info.eta = dV;
            }

            // C has three slots: C[0] is the apparent value, C[1] is the weight set below, and
            // C[2] is the real value.
            if (info.C is null || info.C.Length != 3)
                info.C = new double[3];

            // Shape
            CalculeMStructureShape(carrierExp.carrierCalc, carrierPha, carrierRef, info);

            if (pools.IsCancel) return;

            // Microstructure
            if (CanCalculateBefore)
            {
                // The optional third parameter sets the weight C[1], which defaults to 1 when only
                // two parameters are given.
                if (dParameters.Length == 3)
                    info.C[1] = dParameters[2];
                else
                    info.C[1] = 1;
            }
            else
            {
                if (Parameters.Count == 3)
                {
                    var dV = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    info.C[1] = dV;
                }
                else
                    info.C[1] = 1;
            }

            // Only NaN or a negative eta is rejected here; the error is reported against the eta
            // node and no width is produced.
            if (double.IsNaN(info.eta) || info.eta < 0)
            {
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture, $"Eta must be between 0 and 1 (including): Current {info.eta:G3} for {info.PeakToString()}"),
                    Parameters[1].ValueDecimal);
                return;
            }

            // Finish process
            if (double.IsNaN(info.eta) || info.eta < 0 ||
                double.IsNaN(info.C[0]) || info.C[0] < 0 ||
                double.IsNaN(info.C[1]) || info.C[1] < 0)
                return;

            // The wavelength used is the first Radiation entry of the radiation chosen by the
            // reflection's IndexLambda.
            CalculeHFromMStructure(info, carrierExp.carrierRad[info.IndexLambda].Radiation[0]);

            if (pools.IsCancel) return;

            VerifyInfo(info);
        }
        /// <inheritdoc/>
        public override bool NeedSubFamilyReflection => IsAnis;
        /// <inheritdoc/>
        public override IList<ReflectionToSubcomponent> GetSubcomponents(IList<int[]> equivalentReflections, CarrierPhase? carrierPha)
        {
            // Groups reflections by cos² of the angle to the direction. Squaring puts hkl and
            // -h-k-l, whose cosines differ only in sign, in the same group. Example: with
            // direction [001] in a cubic cell, (100), (010) and (001) give 0, 0 and 1, so they
            // form two groups.
            var result = new List<ReflectionToSubcomponent>();
            if (equivalentReflections is null || equivalentReflections.Count == 0)
                return result;

            int[]? direction = (Properties is not null && Properties.Length > 2 && !Properties[2].IsNull)
                ? Direction
                : null;

            // Without a usable direction or the phase's G and GS, every reflection falls into a
            // single group.
            if (direction is null || direction.Length != 3 || carrierPha?.G is null || carrierPha.GS is null)
            {
                AddSingleGroup(result, equivalentReflections);
                return result;
            }

            var cosCache = new List<double>();

            for (int i = 0; i < equivalentReflections.Count; i++)
            {
                double dV = CrystallographyMethods.CosPhiDirection(direction, equivalentReflections[i], carrierPha.G, carrierPha.GS);
                double cos2phi = dV * dV;

                int matchIndex = -1;
                // cosCache and result grow together, so a match at index j refers to group j; the
                // first group within the tolerance wins.
                for (int j = 0; j < cosCache.Count; j++)
                {
                    if (System.Math.Abs(cosCache[j] - cos2phi) <= SubFamilyCosTolerance)
                    {
                        matchIndex = j;
                        break;
                    }
                }

                if (matchIndex >= 0)
                {
                    result[matchIndex].EquivalentReflections.Add(equivalentReflections[i]);
                }
                else
                {
                    // The first reflection with a new cos² value becomes the representative of its
                    // group.
                    var sub = new ReflectionToSubcomponent(equivalentReflections[i]);
                    sub.EquivalentReflections.Add(equivalentReflections[i]);
                    sub.SetProfile(this);
                    cosCache.Add(cos2phi);
                    result.Add(sub);
                }
            }

            // Multiplicities for the angle groups are left to ApplyFriedelMultiplicity, whereas
            // AddSingleGroup sets its multiplicity directly.
            ApplyFriedelMultiplicity(result);
            return result;
        }

        protected void AddSingleGroup(List<ReflectionToSubcomponent> result, IList<int[]> equivalentReflections)
        {
            // Needs a non-empty list, because the first reflection is used as the representative.
            var sub = new ReflectionToSubcomponent(equivalentReflections[0]);
            for (int i = 0; i < equivalentReflections.Count; i++)
                sub.EquivalentReflections.Add(equivalentReflections[i]);
            sub.SetProfile(this);
            // Example: 6 equivalent reflections give a multiplicity of 12.
            sub.SetMult(equivalentReflections.Count * 2);
            result.Add(sub);
        }
        /// <summary>
        /// Calculates the ellipsoidal shape.
        /// </summary>
        protected double CalculeEllipsoidal(CarrierPhase carrierPha, CarrierReflection? carrierRef)
        {
            // Returns NaN when tau was never resolved or the direction, hkl or metrics are
            // missing. Otherwise the shape factor at the cosine to the direction is scaled by
            // dWidth.
            if (double.IsNaN(dTau) || Direction is null || Direction.Length != 3 || carrierRef?.HKL is null || carrierPha?.G is null || carrierPha.GS is null) return double.NaN;

            double dV = CrystallographyMethods.CosPhiDirection(Direction, carrierRef.HKL, carrierPha.G, carrierPha.GS);

            return Pelrenia.Math.DiffractionMethods.EllipsoidalEquation(dV, dTau) * dWidth;
        }
        /// <summary>
        /// Calculates the March–Dollase shape.
        /// </summary>
        protected double CalculeMarchDollase(CarrierPhase carrierPha, CarrierReflection? carrierRef)
        {
            if (double.IsNaN(dTau) || Direction is null || Direction.Length != 3 || carrierRef?.HKL is null || carrierPha?.G is null || carrierPha.GS is null) return double.NaN;

            // Tau is raised to 1/4.5 before it is used; for example, tau 1 stays 1 and tau 2^4.5
            // (about 22.63) becomes 2.
            double dutau = System.Math.Pow(dTau, 1.0 / 4.5);
            double dV = CrystallographyMethods.CosPhiDirection(Direction, carrierRef.HKL, carrierPha.G, carrierPha.GS);

            return Pelrenia.Math.DiffractionMethods.MarchDollaseEquation(dV, dutau) * dWidth;
        }
        #region Static Methods
        /// <summary>
        /// Converts the two partial FWHMs, given in degrees, to reciprocal units as
        /// 4·cos(xPeak/2)·sin(H/4)/λ. Example: xPeak 60, H 0.2 and λ 1.5406 give
        /// 4·0.8660·0.000873/1.5406 ≈ 0.00196. A null HPartial yields a NaN pair.
        /// </summary>
        public static void CalculeHSPartial(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection? carrierRef, ProfileInfo info)
        {
            VoigtianMethods.CalculeHSPsVoigt(carrierExp, carrierPha, carrierRef, info);

            if (info.HPartial is null)
            {
                info.HSPartial = new double[2] { double.NaN, double.NaN };
                return;
            }
            if (info.HSPartial is null)
                info.HSPartial = new double[2];

            info.HSPartial[0] = 4 * System.Math.Cos((info.xPeak / 2.0).Radians()) * System.Math.Sin((info.HPartial[0] / 4.0).Radians()) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
            info.HSPartial[1] = 4 * System.Math.Cos((info.xPeak / 2.0).Radians()) * System.Math.Sin((info.HPartial[1] / 4.0).Radians()) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
        }
        /// <summary>
        /// Combines several reflections into one: eta is averaged, C[1] is summed, and C[0] becomes
        /// the C[1]-weighted mean. Example: C[0] values of 100 and 200 with weights 1 and 3 give
        /// (100 + 600)/4 = 175. Then the FWHM is rebuilt from size or strain. Nothing is changed if
        /// any input has no C.
        /// </summary>
        public static void CalculeMStructureMean(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection? carrierRef, ProfileInfo result, List<ProfileInfo> infos, bool isSize)
        {
            // Verifiação
            foreach (var info in infos)
            {
                if (info.C is null)
                    return;
            }

            // Set results to zero
            if (result.C is null)
                result.C = new double[2];
            else
            {
                // The accumulators are zeroed because result may be reused from an earlier call.
                if (result.C[0] != 0)
                    result.C[0] = 0;
                if (result.C[1] != 0)
                    result.C[1] = 0;
            }
            result.eta = 0;

            foreach (var info in infos)
            {
                result.eta += info.eta;
                result.C[1] += info.C[1];

                // Each input gets its reciprocal-space partial widths before SplitSum combines the
                // inputs into result.
                CalculeHSPartial(carrierExp, carrierPha, carrierRef, info);
            }
            result.eta = result.eta / infos.Count;

            ProcessProfileMethods.SplitSum(result, infos);

            foreach (var info in infos)
                result.C[0] += info.C[0] * info.C[1];

            result.C[0] = result.C[0] / result.C[1];

            if (isSize)
                CalculeHFromSize(in result, carrierExp.carrierRad[result.IndexLambda].Radiation[0]);
            else
                CalculeHFromStrain(in result, carrierExp.carrierRad[result.IndexLambda].Radiation[0]);

            CalculeHSPartial(carrierExp, carrierPha, carrierRef, result);
        }
        /// <summary>
        /// Calculates the FWHM - with the size profile in Gaussian/Lorentzian contributions.
        /// </summary>
        /// <param name="info">A reference to the profile information object.</param>
        protected static void CalculeHFromSize(in ProfileInfo info, double Lambda)
        {
            // Both partial widths start at zero, and CalculePsVoigtInfo fills them from H and eta.
            if (info.HPartial is null || info.HPartial.Length != 2)
                info.HPartial = new double[2];
            else
            {
                info.HPartial[0] = 0;
                info.HPartial[1] = 0;
            }

            // Size broadening is λ/(D·cos θ) with θ = xPeak/2, converted to degrees. The factor
            // below mixes the two shapes: 2/π when eta is 1, and 2·√(π·ln 2)/π ≈ 0.939 when eta is
            // 0.
            double Th = (Lambda / (info.C[0] * System.Math.Cos((info.xPeak / 2.0).Radians()))).Degrees();
            info.H = Th * (2 * (info.eta + (1 - info.eta) * System.Math.Sqrt(System.Math.PI * System.Math.Log(2))) / System.Math.PI);

            VoigtianMethods.CalculePsVoigtInfo(info);
        }
        /// <summary>
        /// Calculates the FWHM - with the strain profile in Gaussian/Lorentzian contributions.
        /// </summary>
        /// <param name="info">A reference to the profile information object.</param>
        protected static void CalculeHFromStrain(in ProfileInfo info, double Lambda)
        {
            // As in the size case, the partial widths are cleared before CalculePsVoigtInfo fills
            // them.
            if (info.HPartial is null)
                info.HPartial = new double[2];
            else
            {
                info.HPartial[0] = 0;
                info.HPartial[1] = 0;
            }

            // Strain broadening is ε·tan θ with θ = xPeak/2, converted to degrees, and the same
            // eta mixing factor is then applied as for size.
            double Th = (info.C[0] * System.Math.Tan((info.xPeak / 2.0).Radians())).Degrees();
            info.H = Th * (2 * (info.eta + (1 - info.eta) * System.Math.Sqrt(System.Math.PI * System.Math.Log(2))) / System.Math.PI);
            
            VoigtianMethods.CalculePsVoigtInfo(info);
        }

        #endregion
    }
}
