/*
 * Applies a one-sided response of width H to a sampled profile by numerical convolution on a grid
 * whose centre is index (Length-1)/2. NumericalConvolution sizes or clears YNC, then sends widths
 * no larger than one step to Case1G, a two-point blend. Wider widths go to Case2G, which counts
 * the whole steps N inside H and calls the negative or positive accumulator by the sign of H. The
 * accumulators sum j1 for the step next to each point, j2 for whole steps, and j3 for the last
 * partial step; subclasses such as CircleBase supply j1 and j3. Every walk goes outward from the
 * centre and stops at the first value at or below dCutOff.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Enumerators;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class CircleInverseBase : FPABase
{
    /// <summary>
    /// Both flags return false for this family, and CalculeYc and CalculeHS below do nothing, so
    /// the work here is in CalculeProfile and NumericalConvolution.
    /// </summary>
    public override bool CanRealSpace { get => false; }
    public override bool CanFFTSpace { get => false; }
    public CircleInverseBase(ObjectFields fields, ProfileLevel level)
        : base(fields, level)
    {

    }

    public override void CalculeYc(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
    }

    protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
    }

    /// <summary>
    /// Direct evaluation is the unconvolved kernel from CalculeProfileNC, such as CircleBase's
    /// piecewise form.
    /// </summary>
    protected override double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        return CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, x);
    }

    public override void NumericalConvolution(CarrierExperimental carrierExp, ProfileInfo info, ProfileInfo infoResult, bool isResult = false)
    {
        // YNC is reallocated to Y's length when it is missing or its length differs from XNC's;
        // otherwise it is cleared, so points no walk reaches stay 0.
        if (infoResult.YNC == null || infoResult.YNC.Length != carrierExp.XNC.Length)
            infoResult.YNC = new double[infoResult.Y.Length];
        else
            Array.Clear(infoResult.YNC, 0, infoResult.YNC.Length);

        // Example: H = -0.01 with step 0.02 goes to Case1G, and H = -0.5 goes to Case2G.
        if (System.Math.Abs(info.H) <= infoResult.Step)
            Case1G(carrierExp, info, infoResult);
        else
            Case2G(carrierExp, info, infoResult);

        // With isResult false, the convolved values overwrite Y in place; with isResult true, they
        // stay only in YNC.
        if (!isResult) infoResult.YNC.CopyTo(infoResult.Y, 0);
    }

    /// <summary>
    /// Calculates the accumulated response using a numerical convolution method 
    /// for profiles with H smaller or equal to the step size.
    /// </summary>
    /// <param name="info">Profile information object containing the profile parameters.</param>
    /// <param name="infoResult">Profile information object to store the convolution results.</param>
    /// <remarks>
    /// This method handles the special case where H is smaller than or equal to the step size,
    /// using a simplified convolution approach that only considers immediate neighboring points. 
    /// The calculation is done for both positive and negative sides from the center.
    /// </remarks>
    protected virtual void Case1G(CarrierExperimental carrierExp, ProfileInfo info, ProfileInfo infoResult)
    {
        double step = carrierExp.carrierCalc.StepCN;

        double an0;
        // an0 is the weight given to the neighbour. Example: H 0.01 and step 0.02 give 0.01 / 0.12
        // ≈ 0.083 for non-InverseProfile objects, so YNC = 0.917·Y[p] + 0.083·Y[p+1].
        if (this is InverseProfile)
        {
            an0 = System.Math.Abs(info.H) / (3 * step);
        }
        else
        {
            an0 = System.Math.Abs(info.H) / (6 * step);
        }

        int position;
        bool flag;
        // Zero or negative H blends in the right neighbour and positive H the left one. The stop
        // indexes (Length-2 on the first side, 1 on the second) keep that neighbour inside the
        // array.
        if (info.H <= 0)
        {
            // From the centre towards the start
            position = (infoResult.Y.Length - 1) / 2;
            flag = true;
            while (flag)
            {
                infoResult.YNC[position] = (1 - an0) * infoResult.Y[position] + an0 * infoResult.Y[position + 1];
                // The first value at or below dCutOff is still stored and ends this direction;
                // everything past it stays 0 from the clear.
                if (infoResult.YNC[position] <= carrierExp.dCutOff)
                {
                    flag = false;
                }
                if (flag)
                {
                    if (position <= 0) break;
                    position--;
                }
            }
            // From the centre towards the end
            position = (infoResult.Y.Length - 1) / 2 + 1;
            flag = true;
            while (flag)
            {
                infoResult.YNC[position] = (1 - an0) * infoResult.Y[position] + an0 * infoResult.Y[position + 1];
                if (infoResult.YNC[position] <= carrierExp.dCutOff)
                {
                    flag = false;
                }
                if (flag)
                {
                    if (position >= infoResult.YNC.Length - 2) break;
                    position++;
                }
            }
        }
        else
        {
            // From the centre towards the start
            position = (infoResult.Y.Length - 1) / 2;
            flag = true;
            while (flag)
            {
                infoResult.YNC[position] = (1 - an0) * infoResult.Y[position] + an0 * infoResult.Y[position - 1];
                if (infoResult.YNC[position] <= carrierExp.dCutOff)
                {
                    flag = false;
                }
                if (flag)
                {
                    if (position <= 1) break;
                    position--;
                }
            }
            // From the centre towards the end
            position = (infoResult.Y.Length - 1) / 2 + 1;
            flag = true;
            while (flag)
            {
                infoResult.YNC[position] = (1 - an0) * infoResult.Y[position] + an0 * infoResult.Y[position - 1];
                if (infoResult.YNC[position] <= carrierExp.dCutOff)
                {
                    flag = false;
                }
                if (flag)
                {
                    if (position >= infoResult.YNC.Length - 1) break;
                    position++;
                }
            }
        }
    }

    protected virtual void Case2G(CarrierExperimental carrierExp, ProfileInfo info, ProfileInfo infoResult)
    {
        // On cancel, or with a NaN or infinite H, the method returns with YNC zeroed, and
        // NumericalConvolution then copies those zeros into Y when isResult is false.
        if (pools.IsCancel || pools.isCancelOptimiation)
        {
            return;
        }
        if (double.IsNaN(info.H) || double.IsInfinity(info.H)) return;

        if (infoResult.YNC == null || infoResult.YNC.Length != infoResult.Y.Length)
            infoResult.YNC = new double[infoResult.Y.Length];
        else
            Array.Clear(infoResult.YNC, 0, infoResult.YNC.Length);

        double step = carrierExp.carrierCalc.StepCN;
        double[] infoResultY = infoResult.Y;
        double[] infoResultYNC = infoResult.YNC;
        double[] infoY = info.Y;
        double dCutOff = carrierExp.dCutOff;


        // Example: step 0.02 and H -0.5 give q = sqrt(0.04) = 0.2; j1n and j1p use q for the step
        // nearest each point.
        double q = System.Math.Sqrt(System.Math.Abs(step / info.H));
        int medium = (infoResultY.Length - 1) / 2;
        double h = System.Math.Abs(info.H);

        // GetIndexX sets v from XNC and H, starting at the centre index. For negative H, v moves
        // one index right when XNC[v] is still below H. N = |v - medium| is then the number of
        // whole steps inside H; on a grid centred on 0 with step 0.02, H = -0.5 gives N = 25.
        int v = medium;
        NumericMethods.GetIndexX(ref carrierExp.XNC, ref info.H, ref v);
        if (info.H < 0 && carrierExp.XNC[v] < info.H) v++;
        v = System.Math.Abs(v - medium);

        if (info.H <= 0)
        {
            Case2GAccumulateNegative(infoResultY, infoResultYNC, infoY, step, dCutOff, q, medium, v, h);
        }
        else
        {
            Case2GAccumulatePositive(infoResultY, infoResultYNC, infoY, step, dCutOff, q, medium, v, h);
        }
    }

    private void Case2GAccumulateNegative(double[] infoResultY, double[] infoResultYNC, double[] infoY, double step, double dCutOff, double q, int medium, int N, double h)
    {
        double[] framePhi;
        double framed0 = 0.0;
        double anminusN = 0.0, anminusNv1 = 0.0;
        double d0 = 0.0, d0plos1 = 0.0;
        int position;

        bool flag = true;
        // framePhi holds the weights of the final partial step, built from r = h - N·step.
        // Example: h 0.5, N 24 and step 0.02 give r 0.02 and CircleBase weights 0.0008/0.12 ≈
        // 0.00667 and 0.0004/0.12 ≈ 0.00333. Types other than CircleBase and InverseBase throw.
        if (this is CircleBase)
        {
            framePhi = new double[2]
                    {
                (h - N * step) * (3 * step - h + N * step) / (6 * step),
                MathMethods.IntPow(h - N * step, 2) / (6 * step)
                    };
        }
        else if (this is InverseBase)
        {
            framePhi = new double[4]
                    {
                (h - N * step) * (3 * step - h + N * step) / (6 * step),
                (h - N * step) * (3 * step - 2*h + 2*N * step) / (12 * step* h),
                MathMethods.IntPow(h - N * step, 2) / (6 * step),
                MathMethods.IntPow(h - N * step, 2) / (6 * step * h)
                    };
        }
        else
        {
            throw new NotImplementedException("tipo circle inverse errado");
        }

        // anminusN is info.Y at the H end of the negative side, or 0 before the array start, and
        // is the same for every output point.
        if (medium - N >= 0) { anminusN = infoY[medium - N]; }
        else { anminusN = 0; }

        // From the centre towards the start
        position = (infoResultY.Length - 1) / 2;
        flag = true;
        // Each point sums j1n over the step to its right, j2n over the whole steps after that, and
        // j3n over the step from p+N to p+N+1; samples past the array end read as 0.
        while (flag)
        {
            d0 = infoResultY[position];
            if (position + 1 < infoResultY.Length) { d0plos1 = infoResultY[position + 1]; }
            else { d0plos1 = 0; }
            if (position + N < infoResultY.Length) { anminusNv1 = infoResultY[position + N]; }
            else { anminusNv1 = 0; }
            if (position + N + 1 < infoResultY.Length) { framed0 = infoResultY[position + N + 1]; }
            else { framed0 = 0; }


            infoResultYNC[position] = j1n(in d0, in d0plos1, in q) + j2n(in infoY, in infoResultY, step, N, medium, position) + j3n(in anminusN, in anminusNv1, in framed0, in framePhi);

            // A negative stopping value is clamped to 0, but values above the cutoff are stored
            // exactly as computed.
            if (infoResultYNC[position] <= dCutOff)
            {
                if (infoResultYNC[position] < 0) infoResultYNC[position] = 0;
                flag = false;
            }
            if (flag)
            {
                if (position <= 0) break;
                position--;
            }
        }
        // From the centre towards the end
        position = (infoResultY.Length - 1) / 2 + 1;
        flag = true;
        while (flag)
        {
            d0 = infoResultY[position];
            if (position + 1 < infoResultY.Length) { d0plos1 = infoResultY[position + 1]; }
            else { d0plos1 = 0; }
            if (position + N < infoResultY.Length) { anminusNv1 = infoResultY[position + N]; }
            else { anminusNv1 = 0; }
            if (position + N + 1 < infoResultY.Length) { framed0 = infoResultY[position + N + 1]; }
            else { framed0 = 0; }


            infoResultYNC[position] = j1n(in d0, in d0plos1, in q) + j2n(in infoY, in infoResultY, step, N, medium, position) + j3n(in anminusN, in anminusNv1, in framed0, in framePhi);

            if (infoResultYNC[position] <= dCutOff)
            {
                if (infoResultYNC[position] < 0) infoResultYNC[position] = 0;
                flag = false;
            }
            if (flag)
            {
                if (position >= infoResultYNC.Length - 1) break;
                position++;
            }
        }
    }

    private void Case2GAccumulatePositive(double[] infoResultY, double[] infoResultYNC, double[] infoY, double step, double dCutOff, double q, int medium, int N, double h)
    {
        double[] framePhi;
        double framed0 = 0.0;
        double anminusN = 0.0, anminusNv1 = 0.0;
        double d0 = 0.0, d0plos1 = 0.0;
        int position;
        bool flag = true;
        // Mirrors the negative case: Circle gets the two weights in swapped order, and every other
        // type gets the four-weight set without a throw. Neighbours are read to the left (p-1,
        // p-N, p-N-1) and read as 0 before index 0.
        if (this is Circle)
        {
            framePhi = new double[2]
                    {
                MathMethods.IntPow(h - N * step, 2) / (6 * step),
                (h - N * step) * (3 * step - h + N * step) / (6 * step),
                    };
        }
        else
        {
            framePhi = new double[4]
                    {
                (h - N * step) * (3 * step - h + N * step) / (6 * step),
                (h - N * step) * (3 * step - 2*h + 2 * N * step) / (12 * step* h),
                MathMethods.IntPow(h - N * step, 2) / (6 * step),
                MathMethods.IntPow(h - N * step, 2) / (6 * step * h)
                    };
        }

        // On this side, the kernel end sample is read at medium + N.
        if (medium - N >= 0) { anminusN = infoY[medium + N]; }
        else { anminusN = 0; }

        // From the centre towards the start
        position = (infoResultY.Length - 1) / 2;
        flag = true;
        while (flag)
        {
            d0 = infoResultY[position];
            if (position - 1 >= 0) { d0plos1 = infoResultY[position - 1]; }
            else { d0plos1 = 0; }
            if (position - N >= 0) { anminusNv1 = infoResultY[position - N]; }
            else { anminusNv1 = 0; }
            if (position - N - 1 >= 0) { framed0 = infoResultY[position - N - 1]; }
            else { framed0 = 0; }

            infoResultYNC[position] = j1p(in d0, in d0plos1, in q) + j2p(in infoY, in infoResultY, step, N, medium, position) + j3p(in anminusN, in anminusNv1, in framed0, in framePhi);

            if (infoResultYNC[position] <= dCutOff)
            {
                if (infoResultYNC[position] < 0) infoResultYNC[position] = 0;
                flag = false;
            }
            if (flag)
            {
                if (position <= 0) break;
                position--;
            }
        }
        // From the centre towards the end
        position = (infoResultY.Length - 1) / 2 + 1;
        flag = true;
        while (flag)
        {
            d0 = infoResultY[position];
            if (position - 1 >= 0) { d0plos1 = infoResultY[position - 1]; }
            else { d0plos1 = 0; }
            if (position - N >= 0) { anminusNv1 = infoResultY[position - N]; }
            else { anminusNv1 = 0; }
            if (position - N - 1 >= 0) { framed0 = infoResultY[position - N - 1]; }
            else { framed0 = 0; }

            infoResultYNC[position] = j1p(in d0, in d0plos1, in q) + j2p(in infoY, in infoResultY, step, N, medium, position) + j3p(in anminusN, in anminusNv1, in framed0, in framePhi);

            if (infoResultYNC[position] <= dCutOff)
            {
                if (infoResultYNC[position] < 0) infoResultYNC[position] = 0;
                flag = false;
            }
            if (flag)
            {
                if (position >= infoResultYNC.Length - 1) break;
                position++;
            }
        }
    }

    /// <summary>
    /// Unless j1n, j3n, j1p and j3p are overridden, as CircleBase does, every point becomes NaN;
    /// NaN never passes the cutoff test, so the walks run to the array edges.
    /// </summary>
    protected virtual double j1n(in double an0, in double an1, in double q) => double.NaN;

    protected virtual double j2n(in double[] dn, in double[] an, double delta, int N, int medium, int i)
    {
        // calculation for j = -N .. -2
        double accumulateJ2N = 0.0;
        // Each term is the exact integral over one step of the product of the linearly
        // interpolated kernel dn, around medium, and the signal an, read backwards from i; that
        // gives the 1-2 and 2-1 weights and delta/6. Example: N 3 runs j = -3 and -2, and the loop
        // stops once i - j passes the end of an.
        for (int j = -N; j <= -2; j++)
        {
            if (i - j >= an.Length || j > medium)
                break;

            accumulateJ2N += an[i - j - 1] * (dn[medium + j] + dn[medium + j + 1] * 2) + an[i - j] * (dn[medium + j] * 2 + dn[medium + j + 1]);
        }

        return delta * accumulateJ2N / 6;
    }

    protected virtual double j3n(in double dn0, in double an2, in double an3, in double[] eta) => double.NaN;

    protected virtual double j1p(in double an0, in double an1, in double q) => double.NaN;

    protected double j2p(in double[] dx, in double[] ax, double deltax, int N, int medium, int i)
    {
        // calculation for j = 1 .. N-1
        double accumulateJ2N = 0.0;
        for (int j = 1; j <= N - 1; j++)
        {
            // Stops before i - j - 1 would reach index 0, or once medium + j + 1 leaves dx.
            if (j >= i - 1 || j + medium + 1 >= dx.Length)
                break;

            accumulateJ2N += ax[i - j - 1] * (dx[medium + j] + dx[medium + j + 1] * 2) + ax[i - j] * (dx[medium + j] * 2 + dx[medium + j + 1]);
        }

        return deltax * accumulateJ2N / 6;
    }

    protected virtual double j3p(in double dn0, in double an2, in double an3, in double[] eta) => double.NaN;

    protected override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // No intensity is computed for this family; I0 is set to positive infinity.
        info.I0 = double.PositiveInfinity;
    }
}
