using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

public static class CellMethods
{
    #region CalculeF^2 for statistics tests

    /// <summary>
    /// Returns ∑f_j^real^2 + ∑f_j^imAG^2 without temperature factor 
    /// </summary>
    public static double CalculeF2Verify(int[] hkl, double d, List<AtomBase>  atoms)
    {
        // hkl is not checked here, so it must have at least three entries.
        if (atoms == null || atoms.Count == 0)
        {
            return 1d;
        }
        //sa=1/(2d)
        double sa = 1d / (d * 2d);
        double fReal, fImag;
        fReal = fImag = 0;
        for(int i = 0; i < atoms.Count; i++)
        {
            double _fReal = 0, _fImag = 0;
            for (int j = 0; j <atoms[i].AllPositions.Count; j++ )
            {
                _fReal += System.Math.Cos(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * hkl[0] + atoms[i].AllPositions[j][1, 0] * hkl[1] + atoms[i].AllPositions[j][2, 0] * hkl[2]));
                _fImag += System.Math.Sin(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * hkl[0] + atoms[i].AllPositions[j][1, 0] * hkl[1] + atoms[i].AllPositions[j][2, 0] * hkl[2]));                 
            }
            // Neither occupation nor atomic displacement enters this variant. Every site element
            // is weighted only by its f₀.
            if (atoms[i].IsSite)
            {
                // f(Site) = Σ_e f₀_e(sa)
                var elements = atoms[i].Elements;
                for (int e = 0; e < elements.Count; e++)
                {
                    double f0 = ElementF0(elements[e], sa);
                    fReal += f0 * _fReal;
                    fImag += f0 * _fImag;
                }
            }
            else
            {
                double f0;
                f0 = atoms[i].ScateringFactor.Item6;
                for (int j = 0; j < atoms[i].ScateringFactor.Item4.Length; j++)
                {
                    // f₀(s) = c + Σ a_j·exp(−b_j·s²). Item5 must be at least as long as Item4,
                    // because it is indexed by Item4's length.
                    f0 += atoms[i].ScateringFactor.Item4[j] 
                        * System.Math.Exp(-atoms[i].ScateringFactor.Item5[j] * MathMethods.IntPow( sa,2));
                }
                fReal += f0 * _fReal;
                fImag += f0 * _fImag;
            }
        }
        return MathMethods.IntPow(fReal,2)+MathMethods.IntPow(fImag, 2);
    }
    #endregion

    #region CalcularF^2

    /// <summary>
    /// Returns ∑f_j^real^2 + ∑f_j^imAG^2
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static double CalculeStructureFactor(int[] hkl, double d, List<AtomBase> atoms, double aS, double bS, double cS)
    {
        if (hkl == null || hkl.Length != 3)
        {
            return 1d;
        }
        if (atoms == null || atoms.Count == 0)
        {
            return 1d;
        }
        //sa=1/(2d)
        double sa = 1d / (d * 2d);
        double fReal, fImag;
        fReal = fImag = 0;

        int h=hkl[0], k=hkl[1], l=hkl[2];

        for (int i = 0; i < atoms.Count; i++)
        {
            double _fReal = 0, _fImag = 0;

            for (int j = 0; j < atoms[i].AllPositions.Count; j++)
            {
                _fReal += System.Math.Cos(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] *h + atoms[i].AllPositions[j][1, 0]*k + atoms[i].AllPositions[j][2, 0]*l));
                _fImag += System.Math.Sin(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] *h + atoms[i].AllPositions[j][1, 0]*k + atoms[i].AllPositions[j][2, 0]*l));
            }

            if (atoms[i].IsSite)
            {
                // Atomic displacement depends only on (h, k, l), not on the scattering factor,
                // so it is factored out of the per-element sum.
                double displacementFactor = CalculeAtomicDisplacement(atoms[i], h, k, l, sa, aS, bS, cS);
                var elements = atoms[i].Elements;
                for (int e = 0; e < elements.Count; e++)
                {
                    double f0 = ElementF0(elements[e], sa);
                    double weight = displacementFactor * elements[e].Occupation * f0;
                    fReal += weight * _fReal;
                    fImag += weight * _fImag;
                }
            }
            else
            {
                double f0 = atoms[i].ScateringFactor.Item6;
                for (int j = 0; j < atoms[i].ScateringFactor.Item4.Length; j++)
                {
                    f0 += atoms[i].ScateringFactor.Item4[j]
                        * System.Math.Exp(-atoms[i].ScateringFactor.Item5[j] * MathMethods.IntPow(sa, 2));
                }

                double displacementFactor = CalculeAtomicDisplacement(atoms[i], h, k, l, sa, aS, bS, cS);
                fReal += displacementFactor * atoms[i].Occupation * f0 * _fReal;
                fImag += displacementFactor * atoms[i].Occupation * f0 * _fImag;
            }
        }
        return MathMethods.IntPow(fReal, 2) + MathMethods.IntPow(fImag, 2);
    }

    #endregion

    #region CalculeF²asf / atomic scattering factor file

    /// <summary>
    /// Computes |F|² using the full asf (atomic scattering factor) formulation,
    /// which substitutes f = f₀ + f′ + i·f″ into the structure factor:
    ///
    ///   |F|² = (fRR − fII)² + (fRI + fIR)²                                   (centrosymmetric)
    ///   |F|² = ½ [ (fRR − fII)² + (fRI + fIR)² + (fRRm − fIIm)² + (fRIm + fIRm)² ]   (non-centrosymmetric)
    ///
    /// where
    ///   fRR = Σ dw·occ·(f₀ + f′)·cos φ,   fRI = Σ dw·occ·(f₀ + f′)·sin φ
    ///   fIR = Σ dw·occ·f″·cos φ,           fII = Σ dw·occ·f″·sin φ
    /// and the "m" sums are the same with φ → −φ (Friedel mate).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static double CalculeStructureFactorASF(int[] hkl, double d, List<AtomBase> atoms, double aS, double bS, double cS, bool isCentroSymetric)
    {
        if (hkl == null || hkl.Length != 3)
        {
            return 1d;
        }
        double structureFactor = 0;
        if (atoms == null || atoms.Count == 0)
        {
            return 1d;
        }

        double sa = 1d / (d * 2d);

        // Accumulate plus and minus phase sums separately.
        // fRR, fIR, fRI, fII use +φ.
        // fRRm, fIRm, fRIm, fIIm use −φ (Friedel mate, only needed for acentric).
        double fRR = 0, fIR = 0, fRI = 0, fII = 0;
        double fRRm = 0, fIRm = 0, fRIm = 0, fIIm = 0;

        int h = hkl[0], k = hkl[1], l = hkl[2];

        for (int i = 0; i < atoms.Count; i++)
        {
            // Per-atom phase accumulators over all symmetry-equivalent positions.
            double cosSumPlus = 0, sinSumPlus = 0;
            double cosSumMinus = 0, sinSumMinus = 0;

            // When AllPositions is null, the null-conditional comparison is false and the loop is
            // skipped. The atom then has zero phase sums and adds nothing.
            for (int j = 0; j < atoms[i].AllPositions?.Count; j++)
            {
                cosSumPlus += System.Math.Cos(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * hkl[0]
                                                 + atoms[i].AllPositions[j][1, 0] * hkl[1]
                                                 + atoms[i].AllPositions[j][2, 0] * hkl[2]));
                sinSumPlus += System.Math.Sin(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * hkl[0]
                                                 + atoms[i].AllPositions[j][1, 0] * hkl[1]
                                                 + atoms[i].AllPositions[j][2, 0] * hkl[2]));

                if (!isCentroSymetric)
                {
                    // Friedel mate: phase angle is negated.
                    cosSumMinus += System.Math.Cos(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * -hkl[0]
                                                      + atoms[i].AllPositions[j][1, 0] * -hkl[1]
                                                      + atoms[i].AllPositions[j][2, 0] * -hkl[2]));
                    sinSumMinus += System.Math.Sin(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * -hkl[0]
                                                      + atoms[i].AllPositions[j][1, 0] * -hkl[1]
                                                      + atoms[i].AllPositions[j][2, 0] * -hkl[2]));
                }
            }

            if (atoms[i].IsSite)
            {
                // Atomic displacement depends only on (h, k, l), not on f₀/f′/f″,
                // so it is factored out of the ordered per-element accumulation.
                double displacementFactor = CalculeAtomicDisplacement(atoms[i], h, k, l, sa, aS, bS, cS);
                var elements = atoms[i].Elements;
                for (int e = 0; e < elements.Count; e++)
                {
                    var element = elements[e];
                    double f0 = ElementF0(element, sa);

                    // Occupation-weighted total scattering: occ × dw × (f₀ + f′)
                    double scalePhi = displacementFactor * element.Occupation * (f0 + element.Fn1);
                    // Occupation-weighted anomalous imaginary: occ × dw × f″
                    double scalePhi2 = displacementFactor * element.Occupation * element.Fn2;

                    fRR += scalePhi * cosSumPlus;
                    fIR += scalePhi2 * cosSumPlus;
                    fRI += scalePhi * sinSumPlus;
                    fII += scalePhi2 * sinSumPlus;

                    if (!isCentroSymetric)
                    {
                        fRRm += scalePhi * cosSumMinus;
                        fIRm += scalePhi2 * cosSumMinus;
                        fRIm += scalePhi * sinSumMinus;
                        fIIm += scalePhi2 * sinSumMinus;
                    }
                }
            }
            else
            {
                // Isolated atom: scattering factor from file parameters.
                double f0 = atoms[i].ScateringFactor.Item6;
                for (int j = 0; j < atoms[i].ScateringFactor.Item4.Length; j++)
                {
                    f0 += atoms[i].ScateringFactor.Item4[j]
                        * System.Math.Exp(-atoms[i].ScateringFactor.Item5[j] * MathMethods.IntPow(sa, 2));
                }

                double displacementFactor = CalculeAtomicDisplacement(atoms[i], h, k, l, sa, aS, bS, cS);
                double scalePhi = displacementFactor * atoms[i].Occupation * (f0 + atoms[i].Fn1);
                double scalePhi2 = displacementFactor * atoms[i].Occupation * atoms[i].Fn2;

                fRR += scalePhi * cosSumPlus;
                fIR += scalePhi2 * cosSumPlus;
                fRI += scalePhi * sinSumPlus;
                fII += scalePhi2 * sinSumPlus;

                if (!isCentroSymetric)
                {
                    fRRm += scalePhi * cosSumMinus;
                    fIRm += scalePhi2 * cosSumMinus;
                    fRIm += scalePhi * sinSumMinus;
                    fIIm += scalePhi2 * sinSumMinus;
                }
            }
        }

        // |F|² = (fRR − fII)² + (fRI + fIR)²; acentric: mean of this and its Friedel mate.
        if (isCentroSymetric)
        {
            // The expansion of (fRR − fII)² + (fRI + fIR)². Real part is (f₀ + f′)·cos − f″·sin,
            // imaginary part is (f₀ + f′)·sin + f″·cos.
            structureFactor = MathMethods.IntPow(fRR, 2) + MathMethods.IntPow(fRI, 2) + MathMethods.IntPow(fIR, 2) + MathMethods.IntPow(fII, 2)
                            + 2 * fRI * fIR - 2 * fRR * fII;
        }
        else
        {
            structureFactor = (MathMethods.IntPow(fRR, 2) + MathMethods.IntPow(fRI, 2) + MathMethods.IntPow(fIR, 2) + MathMethods.IntPow(fII, 2)
                             + 2 * fRI * fIR - 2 * fRR * fII)
                            + MathMethods.IntPow(fRRm, 2) + MathMethods.IntPow(fRIm, 2) + MathMethods.IntPow(fIRm, 2) + MathMethods.IntPow(fIIm, 2)
                            + 2 * fRIm * fIRm - 2 * fRRm * fIIm;
            // The mean of the two Friedel intensities. In centrosymmetric mode the minus sums stay
            // zero and are never read.
            structureFactor /= 2;
        }
        return structureFactor;
    }

    #endregion

    #region Per-element contributions (λ_i decomposition of |F|²)

    /// <summary>
    /// Computes |F|² (identical to <see cref="CalculeStructureFactorASF"/> when
    /// <paramref name="isASF"/> is true, or <see cref="CalculeStructureFactor"/> otherwise)
    /// while also decomposing the total phasor additively by result line
    /// (one line per atom, one line per element of a Site):
    ///
    ///   F_total = Σ_i F_i
    ///
    /// For every line the share N_i = Re(F_i · conj(F_total)) is stored
    /// (for non-centrosymmetric groups in ASF mode, the mean of the reflection and its Friedel mate),
    /// so that Σ_i N_i = |F|² and λ_i = N_i / |F|².
    /// Each contribution also carries |F_i| and the phase angle between F_i and F_total.
    ///
    /// <paramref name="cancellationIndex"/> receives Σ_i |N_i| / |F|².
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static double CalculeStructureFactorSiteContributions(int[] hkl, double d,
        List<AtomBase> atoms, double aS, double bS, double cS, bool isCentroSymmetric, bool isASF,
        ResultsSiteContribution[] contributions, out double cancellationIndex)
    {
        // Single source of truth — the contribution and the total are assembled in the
        // same accumulation pass.
        cancellationIndex = double.NaN;

        // Invalid hkl or an empty atom list returns 1, not 0. In that case cancellationIndex stays
        // NaN and contributions is not written.
        if (hkl == null || hkl.Length != 3)
        {
            return 1d;
        }
        if (atoms == null || atoms.Count == 0)
        {
            return 1d;
        }
        if (contributions == null)
        {
            throw new ArgumentNullException(nameof(contributions));
        }
        // Slots past expectedCount are left untouched. A longer array is accepted.
        int expectedCount = CountResultLines(atoms);
        if (contributions.Length < expectedCount)
        {
            throw new ArgumentException("contributions must have one slot per result line (atom or Site element)", nameof(contributions));
        }

        int channelsPerAtom = isASF ? 8 : 2;
        // 512 doubles (4 KB) is the limit for stack allocation; larger cell lists fall back to a
        // heap array. The layout is one block of channelsPerAtom slots per result line: [real,
        // imag] without ASF, [SR, IR, SI, II, SR′, IR′, SI′, II′] with ASF.
        Span<double> cellTerms = expectedCount * channelsPerAtom <= 512
            ? stackalloc double[expectedCount * channelsPerAtom]
            : new double[expectedCount * channelsPerAtom];
        // Zeroes every slot whichever allocation path was taken. In centrosymmetric ASF mode the
        // Friedel slots 4..7 are never written, so they must already hold zero.
        cellTerms.Clear();

        double dStar = 1d / (d * 2d);
        int h = hkl[0], k = hkl[1], l = hkl[2];

        double structureFactor;
        int ri;

        if (!isASF)
        {
            double fReal = 0, fImag = 0;
            int ci = 0;
            for (int i = 0; i < atoms.Count; i++)
            {
                double cosSum = 0, sinSum = 0;
                for (int j = 0; j < atoms[i].AllPositions.Count; j++)
                {
                    cosSum += System.Math.Cos(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * h + atoms[i].AllPositions[j][1, 0] * k + atoms[i].AllPositions[j][2, 0] * l));
                    sinSum += System.Math.Sin(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * h + atoms[i].AllPositions[j][1, 0] * k + atoms[i].AllPositions[j][2, 0] * l));
                }

                if (atoms[i].IsSite)
                {
                    double weight = CalculeAtomicDisplacement(atoms[i], h, k, l, dStar, aS, bS, cS);
                    var elements = atoms[i].Elements;
                    for (int e = 0; e < elements.Count; e++)
                    {
                        double f0 = ElementF0(elements[e], dStar);
                        double termReal = weight * elements[e].Occupation * f0 * cosSum;
                        double termImag = weight * elements[e].Occupation * f0 * sinSum;
                        fReal += termReal;
                        fImag += termImag;
                        // Slot index ci follows the same order as CountResultLines: atoms in list
                        // order, with a Site's elements in element order. Contributions[i]
                        // therefore always refers to the same atom or element line.
                        cellTerms[2 * ci] = termReal;
                        cellTerms[2 * ci + 1] = termImag;
                        ci++;
                    }
                }
                else
                {
                    double f0 = atoms[i].ScateringFactor.Item6;
                    for (int j = 0; j < atoms[i].ScateringFactor.Item4.Length; j++)
                    {
                        f0 += atoms[i].ScateringFactor.Item4[j]
                            * System.Math.Exp(-atoms[i].ScateringFactor.Item5[j] * MathMethods.IntPow(dStar, 2));
                    }

                    double weight = CalculeAtomicDisplacement(atoms[i], h, k, l, dStar, aS, bS, cS);
                    double termReal = weight * atoms[i].Occupation * f0 * cosSum;
                    double termImag = weight * atoms[i].Occupation * f0 * sinSum;
                    fReal += termReal;
                    fImag += termImag;
                    cellTerms[2 * ci] = termReal;
                    cellTerms[2 * ci + 1] = termImag;
                    ci++;
                }
            }

            structureFactor = MathMethods.IntPow(fReal, 2) + MathMethods.IntPow(fImag, 2);

            // Per-line share: N_i = Re(F_i · conj(F)), λ_i = N_i / |F|².
            cancellationIndex = 0;
            for (int i = 0; i < expectedCount; i++)
            {
                double termReal = cellTerms[2 * i];
                double termImag = cellTerms[2 * i + 1];
                double numerator = termReal * fReal + termImag * fImag;
                double magnitude = System.Math.Sqrt(termReal * termReal + termImag * termImag);
                // Im(F_i · conj(F)): (a + ib)(c − id) has imaginary part bc − ad. Only its sign is
                // used, to orient the phase angle.
                double imagProjection = termImag * fReal - termReal * fImag;
                contributions[i] = new ResultsSiteContribution(numerator, magnitude,
                    PhaseDeltaDegrees(numerator, magnitude, System.Math.Sqrt(structureFactor), imagProjection),
                    numerator / structureFactor);
                cancellationIndex += System.Math.Abs(numerator);
            }
            // Σ|N_i| / |F|² equals 1 when every line adds in phase. It grows above 1 as positive
            // and negative shares cancel.
            cancellationIndex /= structureFactor;

            return structureFactor;
        }

        // ASF branch — twin-channel phasor accumulators (see CalculeStructureFactorASF).
        double fRR = 0, fIR = 0, fRI = 0, fII = 0;
        double fRRm = 0, fIRm = 0, fRIm = 0, fIIm = 0;
        ri = 0;
        for (int i = 0; i < atoms.Count; i++)
        {
            double cosSumPlus = 0, sinSumPlus = 0, cosSumMinus = 0, sinSumMinus = 0;
            for (int j = 0; j < atoms[i].AllPositions?.Count; j++)
            {
                cosSumPlus += System.Math.Cos(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * hkl[0] + atoms[i].AllPositions[j][1, 0] * hkl[1] + atoms[i].AllPositions[j][2, 0] * hkl[2]));
                sinSumPlus += System.Math.Sin(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * hkl[0] + atoms[i].AllPositions[j][1, 0] * hkl[1] + atoms[i].AllPositions[j][2, 0] * hkl[2]));
                if (!isCentroSymmetric)
                {
                    cosSumMinus += System.Math.Cos(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * -hkl[0] + atoms[i].AllPositions[j][1, 0] * -hkl[1] + atoms[i].AllPositions[j][2, 0] * -hkl[2]));
                    sinSumMinus += System.Math.Sin(System.Math.Tau * (atoms[i].AllPositions[j][0, 0] * -hkl[0] + atoms[i].AllPositions[j][1, 0] * -hkl[1] + atoms[i].AllPositions[j][2, 0] * -hkl[2]));
                }
            }

            if (atoms[i].IsSite)
            {
                double weight = CalculeAtomicDisplacement(atoms[i], h, k, l, dStar, aS, bS, cS);
                var elements = atoms[i].Elements;
                for (int e = 0; e < elements.Count; e++)
                {
                    var element = elements[e];
                    double f0 = ElementF0(element, dStar);
                    double scalePhi = weight * element.Occupation * (f0 + element.Fn1);
                    double scalePhi2 = weight * element.Occupation * element.Fn2;

                    double termSR = scalePhi * cosSumPlus;         // SR
                    double termIR = scalePhi2 * cosSumPlus;       // IR
                    double termSI = scalePhi * sinSumPlus;         // SI
                    double termII = scalePhi2 * sinSumPlus;       // II

                    fRR += termSR; fIR += termIR; fRI += termSI; fII += termII;

                    cellTerms[8 * ri] = termSR; cellTerms[8 * ri + 1] = termIR; cellTerms[8 * ri + 2] = termSI; cellTerms[8 * ri + 3] = termII;

                    if (!isCentroSymmetric)
                    {
                        double termSRm = scalePhi * cosSumMinus;         // SR'
                        double termIRm = scalePhi2 * cosSumMinus;       // IR'
                        double termSIm = scalePhi * sinSumMinus;         // SI'
                        double termIIm = scalePhi2 * sinSumMinus;       // II'

                        fRRm += termSRm; fIRm += termIRm; fRIm += termSIm; fIIm += termIIm;

                        cellTerms[8 * ri + 4] = termSRm; cellTerms[8 * ri + 5] = termIRm; cellTerms[8 * ri + 6] = termSIm; cellTerms[8 * ri + 7] = termIIm;
                    }
                    ri++;
                }
            }
            else
            {
                double f0 = atoms[i].ScateringFactor.Item6;
                for (int j0 = 0; j0 < atoms[i].ScateringFactor.Item4.Length; j0++)
                {
                    f0 += atoms[i].ScateringFactor.Item4[j0] * System.Math.Exp(-atoms[i].ScateringFactor.Item5[j0] * MathMethods.IntPow(dStar, 2));
                }

                double weight = CalculeAtomicDisplacement(atoms[i], h, k, l, dStar, aS, bS, cS);
                double scalePhi = weight * atoms[i].Occupation * (f0 + atoms[i].Fn1);
                double scalePhi2 = weight * atoms[i].Occupation * atoms[i].Fn2;

                double termSR = scalePhi * cosSumPlus;
                double termIR = scalePhi2 * cosSumPlus;
                double termSI = scalePhi * sinSumPlus;
                double termII = scalePhi2 * sinSumPlus;

                fRR += termSR; fIR += termIR; fRI += termSI; fII += termII;

                cellTerms[8 * ri] = termSR; cellTerms[8 * ri + 1] = termIR; cellTerms[8 * ri + 2] = termSI; cellTerms[8 * ri + 3] = termII;

                if (!isCentroSymmetric)
                {
                    double termSRm = scalePhi * cosSumMinus;
                    double termIRm = scalePhi2 * cosSumMinus;
                    double termSIm = scalePhi * sinSumMinus;
                    double termIIm = scalePhi2 * sinSumMinus;

                    fRRm += termSRm; fIRm += termIRm; fRIm += termSIm; fIIm += termIIm;

                    cellTerms[8 * ri + 4] = termSRm; cellTerms[8 * ri + 5] = termIRm; cellTerms[8 * ri + 6] = termSIm; cellTerms[8 * ri + 7] = termIIm;
                }
                ri++;
            }
        }

        if (isCentroSymmetric)
        {
            structureFactor = MathMethods.IntPow(fRR, 2) + MathMethods.IntPow(fRI, 2) + MathMethods.IntPow(fIR, 2) + MathMethods.IntPow(fII, 2)
                            + 2 * fRI * fIR - 2 * fRR * fII;
        }
        else
        {
            structureFactor = (MathMethods.IntPow(fRR, 2) + MathMethods.IntPow(fRI, 2) + MathMethods.IntPow(fIR, 2) + MathMethods.IntPow(fII, 2)
                             + 2 * fRI * fIR - 2 * fRR * fII)
                            + MathMethods.IntPow(fRRm, 2) + MathMethods.IntPow(fRIm, 2) + MathMethods.IntPow(fIRm, 2) + MathMethods.IntPow(fIIm, 2)
                            + 2 * fRIm * fIRm - 2 * fRRm * fIIm;
            structureFactor /= 2;
        }

        double m00 = fRR - fII;
        double m11 = fRI + fIR;
        double m00m = fRRm - fIIm;
        double m11m = fRIm + fIRm;

        // Per-line share: N_i = Re(F_i · conj(F)) with F_i = (SR_i − II_i) + i·(SI_i + IR_i);
        // acentric: mean over the reflection and its Friedel mate. λ_i = N_i / |F|².
        cancellationIndex = 0;
        for (int i = 0; i < expectedCount; i++)
        {
            // F_i is assembled the same way as the total, real = SR − II and imag = SI + IR.
            // Because of this the N_i add up exactly to (m00² + m11²), or to the Friedel mean,
            // which is |F|².
            double termRR = cellTerms[8 * i] - cellTerms[8 * i + 3];
            double termRI = cellTerms[8 * i + 2] + cellTerms[8 * i + 1];
            double num, magnitude, imagProjection;

            if (isCentroSymmetric)
            {
                num = termRR * m00 + termRI * m11;
                magnitude = System.Math.Sqrt(termRR * termRR + termRI * termRI);
            }
            else
            {
                double termRRm = cellTerms[8 * i + 4] - cellTerms[8 * i + 7];
                double termRIm = cellTerms[8 * i + 6] + cellTerms[8 * i + 5];
                num = (termRR * m00 + termRI * m11
                     + termRRm * m00m + termRIm * m11m) / 2d;
                // In acentric mode |F_i| is the root-mean-square over the reflection and its
                // Friedel mate. This keeps it consistent with fCell = sqrt of the averaged |F|²
                // handed to PhaseDeltaDegrees.
                magnitude = System.Math.Sqrt((termRR * termRR + termRI * termRI + termRRm * termRRm + termRIm * termRIm) / 2d);
            }

            // The sign of the phase is taken only from the +hkl reflection, even in acentric mode.
            imagProjection = termRI * m00 - termRR * m11;
            contributions[i] = new ResultsSiteContribution(num, magnitude,
                PhaseDeltaDegrees(num, magnitude, System.Math.Sqrt(structureFactor), imagProjection),
                num / structureFactor);
            cancellationIndex += System.Math.Abs(num);
        }
        cancellationIndex /= structureFactor;

        return structureFactor;
    }

    /// <summary>
    /// Atom-to-peak phase difference in degrees.
    /// Phase angle between the atom's diffracted beam and the total reflection peak,
    /// computed as acos(clamp(c/(f·f_hkl), -1, 1)) so the magnitude is in [0°, 180°].
    /// Sign convention: negative when the sine term (imagProjection) is negative.
    /// Returns 0 when the magnitude product is not positive.
    /// </summary>
    private static double PhaseDeltaDegrees(double c, double fSite, double fCell, double imagProjection)
    {
        // Magnitude of the angle between the site's diffracted beam and the total reflection peak.
        // Range [0°, 180°].  When c ≥ 0 the angle is at most 90° (constructive overlap);
        // when c < 0 the angle is > 90°.
        double product = fSite * fCell;
        // Written as !(product > 0) so that NaN magnitudes also return 0, not only zero or
        // negative products.
        if (!(product > 0))
        {
            return 0;
        }
        // Rounding can push c / product slightly outside [−1, 1], where Acos would return NaN.
        double clamped = System.Math.Clamp(c / product, -1.0, 1.0);
        double magnitude = System.Math.Acos(clamped) * 180.0 / System.Math.PI; // [0°, 180°]

        // Determine sign: negative when the sine (imag) term is negative.
        return imagProjection < 0 ? -magnitude : magnitude;
    }

    #endregion

    #region Auxiliars

    /// <summary>
    /// Computes the atomic scattering factor f₀ for a site element:
    ///   f₀(s) = c + Σ_j a_j · exp(−b_j · s²)
    ///
    /// Parameters come from the element's ScateringFactor tuple,
    /// which stores (string, short, short, a[], b[], c).
    /// Returns a scalar suitable for multiplying by occupation (and, when contributing to the
    /// full structure factor, the atomic displacement weight):
    ///   occupation · f₀(s)   or   displacementWeight · occupation · f₀(s)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double ElementF0(SiteElement element, double sa)
    {
        var sf = element.ScateringFactor;
        double f0 = sf.Item6; // c_offset (baseline)
        for (int j = 0; j < sf.Item4.Length; j++)
        {
            // Item5 is indexed with Item4's length, so the b array must be at least as long as the
            // a array.
            f0 += sf.Item4[j] * System.Math.Exp(-sf.Item5[j] * MathMethods.IntPow(sa, 2));
        }
        return f0;
    }

    /// <summary>
    /// Total number of position-expanded terms the phasor sums over for a set of atoms —
    /// Σ (positions per atom × element rows for sites).
    /// </summary>
    public static int CountPositionTerms(List<AtomBase> atoms)
    {
        var terms = 0;
        for (var i = 0; i < atoms?.Count; i++)
        {
            // A Site with 2 elements and 4 symmetry positions counts 8 terms, while a plain atom
            // with 4 positions counts 4. A null list gives 0.
            terms += (atoms[i].IsSite ? atoms[i].Elements.Count : 1) * atoms[i].AllPositions.Count;
        }
        return terms;
    }

    /// <summary>
    /// Number of result lines — exactly 1 per atom; a Site atom expands into one line per
    /// element atom. (Symmetry positions fold into each line only.)
    /// </summary>
    public static int CountResultLines(List<AtomBase> atoms)
    {
        var lines = 0;
        for (var i = 0; i < atoms?.Count; i++)
        {
            // Must use the same ordering and count as the slot fill in
            // CalculeStructureFactorSiteContributions. A null list gives 0 lines.
            lines += atoms[i].IsSite ? atoms[i].Elements.Count : 1;
        }
        return lines;
    }

    /// <summary>
    /// Atomic displacement (also called "temperature factor" or "Debye–Waller factor")
    /// for a given atom and reflection index (h, k, l):
    ///
    ///   d_j = exp(−8 · π² · s² · U_iso)   …for Uiso
    ///   d_j = exp(−2π² · (U₁₁·h²·a*² + U₂₂·k²·b*² + U₃₃·l²·c*² + 2·U₁₂·h·k·a*·b* + 2·U₁₃·h·l·a*·c* + 2·U₂₃·k·l·b*·c*)) …for Uanis
    ///
    /// Used as the dwc term in structure factor calculations.
    /// </summary>
    public static double CalculeAtomicDisplacement(AtomBase atom, int h, int k, int l, double sa, double aS, double bS, double cS)
    {
        double temperatureFactor;
        if (!atom.HasUanis) // Uiso formulation
        {
            // −8·(π·s)²·Uiso. For example, U = 0.01 Å² and s = 0.25 give exp(−0.0493) ≈ 0.952.
            temperatureFactor = System.Math.Exp(-8 * MathMethods.IntPow(System.Math.PI * sa, 2) * atom.Uiso);
        }
        else // Uanis formulation
        {
            // In this branch sa is ignored, and aS, bS and cS are the reciprocal cell lengths. The
            // exponent is −2π²·(hᵀ·U·h) in reciprocal-lattice units.
            temperatureFactor = System.Math.Exp(-2 * MathMethods.IntPow(System.Math.PI, 2) *
              (atom.U11 * MathMethods.IntPow(h * aS, 2) +
               atom.U22 * MathMethods.IntPow(k * bS, 2) +
               atom.U33 * MathMethods.IntPow(l * cS, 2) +
               2 * atom.U12 * h * k * aS * bS +
               2 * atom.U13 * h * l * aS * cS +
               2 * atom.U23 * k * l * bS * cS));
        }

        return temperatureFactor;
    }
    #endregion

    #region Another extension

    /// <summary>
    /// Debye–Waller factor from a single systematic U across all atoms:
    ///   dw = exp(−16 · π² · s² · U)
    /// where s = 1/(2d).
    /// </summary>
    public static double USystematicF2Factor(double d, double uSystematic)
    {
        double sa = 1 / (d * 2);
        // The factor 16 is twice the 8 used for amplitudes, so this is the intensity factor, the
        // square of the Uiso amplitude factor. For example, U = 0.01 and d = 2 give exp(−0.0987) ≈
        // 0.906 ≈ 0.952².
        return System.Math.Exp(-16 * MathMethods.IntPow(System.Math.PI * sa, 2) * uSystematic);
    }

    #endregion

    #region CalculeF^2ESD (error propagation through structure factors)

    /// <summary>
    /// Propagates occupancy, coordinate, and displacement ESDs through the
    /// structure-factor calculation (CalculeStructureFactor or CalculeStructureFactorASF)
    /// via NodeMethods.CalculeESD.
    ///
    /// Returns ESD(F2).
    /// </summary>
    public static double calculeF2Esd(CarrierToCalcule carrierCalc, int[] hkl, double d, double dEsd,
        List<AtomBase> atoms, double f2, double aS, double bS, double cS,
        bool isCentroSymmetric, bool IsASF)
    {
        return calculeF2Esd(carrierCalc, hkl, d, dEsd, atoms, f2, aS, bS, cS,
            isCentroSymmetric, IsASF, null);
    }

    /// <summary>
    /// Same as the sibling overload; when <paramref name="shareTerms"/> is non-null, every
    /// sample also records the per-result-line shares (plus the total in the last slot),
    /// and the recorded terms are appended to it.
    /// </summary>
    public static double calculeF2Esd(CarrierToCalcule carrierCalc, int[] hkl, double d, double dEsd,
        List<AtomBase> atoms, double f2, double aS, double bS, double cS,
        bool isCentroSymmetric, bool IsASF, List<double[]> shareTerms)
    {
        // Returns f2 itself as the ESD, so zero F² gives ESD 0 and NaN gives NaN, and no sampling
        // is done.
        if (double.IsNaN(f2) || f2 == 0)
        {
            return f2;
        }

        // The probe collects the per-line shares of every sample.
        EsdVectorProbe contributionProbe = null;
        ResultsSiteContribution[] contributions = null;
        // Shares are only recorded when a target list is given and atoms are present. Otherwise
        // the plain sampler is used.
        if (shareTerms != null && atoms != null && atoms.Count > 0)
        {
            var resultLines = CountResultLines(atoms);
            contributionProbe = new EsdVectorProbe(resultLines + 1);
            contributions = new ResultsSiteContribution[resultLines];
        }

        // Root-sum-square across atoms.
        double esdF2 = 0;
        for (var i = 0; i < atoms?.Count; i++)
        {
            var atom = atoms[i];

            // One sample = fresh PreCalcule of the atom + IsASF dispatch on the nodes' current values.
            System.Func<double> sampler = contributionProbe == null
                ? () =>
                {
                    // PreCalcule is rerun inside every sample, so positions derived from the
                    // perturbed node values are refreshed before F² is evaluated.
                    atom.PreCalcule(carrierCalc, null);
                    return IsASF
                        ? CalculeStructureFactorASF(hkl, d, atoms, aS, bS, cS, isCentroSymmetric)
                        : CalculeStructureFactor(hkl, d, atoms, aS, bS, cS);
                }
                : () =>
                {
                    atom.PreCalcule(carrierCalc, null);

                    // Shares are recorded from this very sample.
                    var value = CalculeStructureFactorSiteContributions(hkl, d, atoms, aS, bS, cS,
                        isCentroSymmetric, IsASF, contributions, out _);
                    for (int s = 0; s < contributions.Length; s++)
                    {
                        contributionProbe.Current[s] = contributions[s].Share;
                    }
                    // The probe vector holds resultLines + 1 slots, and the last one carries the
                    // total F² of this sample.
                    contributionProbe.Current[^1] = value;
                    return value;
                };

            var occSamples = atom.IsSite
                ? atom.Elements.Select(e => e.nFraction).ToArray()
                : null;
            // The Uiso node is sampled only for isotropic atoms. For anisotropic atoms null is
            // passed.
            var uSample = atom.HasUanis ? null : atom.nUiso;

            var esd = NodeMethods.CalculeESD(sampler,
                contributionProbe,
                carrierCalc,
                null,
                null,
                occSamples,
                atom.nX, atom.nY, atom.nZ, atom.nOccupation, uSample);

            // Atoms are treated as independent, so their ESDs add in quadrature: atom ESDs 3 and 4
            // give a total of 5.
            esdF2 += esd * esd;

            // Restore the atom's state after the sampling.
            atom.PreCalcule(carrierCalc, null);
        }

        // sqrt(Σ_atom ESD²)
        var f2Esd = System.Math.Sqrt(esdF2);

        if (contributionProbe != null)
        {
            shareTerms.AddRange(contributionProbe.Terms);
        }

        // When d also has an ESD, propagate it into the F² ESD as well.
        if (!double.IsNaN(dEsd) && dEsd != 0)
        {
            // The atom ESD computed so far is passed in along with the d sample. The d variation
            // uses the structure factor as it stands, without a PreCalcule.
            f2Esd = Pelrenia.Math.Statistic.CalculeESD(
                dValue => IsASF
                    ? CalculeStructureFactorASF(hkl, dValue, atoms, aS, bS, cS, isCentroSymmetric)
                    : CalculeStructureFactor(hkl, dValue, atoms, aS, bS, cS),
                d, dEsd, f2Esd);
        }

        return f2Esd;
    }

    #endregion
}
