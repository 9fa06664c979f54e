/*
 * Computes the exponential profile shared by exponential variants from the width/cutoff pair in
 * info.HPartial. It provides a point-wise value, an analytic Fourier transform that works on the
 * scaled HSPartial copy, and a direct numerical convolution over the sampled signal. CalculeHS
 * must run after HPartial is set, because CalculeProfileFT reads only HSPartial.
 */
using System.Numerics;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class ExponentialBase : FPABase
{ 
    public override bool IsCutoff => false;

    public ExponentialBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }


    protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info, double x)
    {
        // The tail lies only on the side opposite the width's sign; x = 0 is always included. It
        // is truncated where |x| reaches |HPartial[1]|.
        if (info.HPartial[0] > 0 && x < 0 || info.HPartial[0] < 0 && x > 0 || x == 0)
        {
            if (System.Math.Abs(x) < System.Math.Abs(info.HPartial[1]))
            {
                // exp(x/w) is divided by |w|(1 − exp(c/w)), which makes the kept tail integrate to
                // one when c has the opposite sign to w. For example, w = 0.02 and c = −0.18 give
                // a denominator of 0.02·(1 − e⁻⁹).
                return System.Math.Exp(x/info.HPartial[0]) / (System.Math.Abs(info.HPartial[0]) * (1- System.Math.Exp(info.HPartial[1]/info.HPartial[0])));
            }
            return 0;
        }
        else
        {
            return 0;
        }
    }

    protected override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info, double xL)
    {
        double h = info.HSPartial[0];
        double c = info.HSPartial[1];
        // At xL = 0 this reduces to (1 − exp(c/h), 0). The shared denominator (xL·h)² + 1 keeps it
        // finite for every xL.
        return new Complex(-(System.Math.Exp(c/h)*(System.Math.Cos(c*xL) + System.Math.Sin(c*xL)*h*xL) - 1) /
                        (System.Math.Pow(xL*h, 2) + 1),
            -(System.Math.Exp(c/h)*(System.Math.Sin(c*xL) - System.Math.Cos(c*xL)*h*xL) + h*xL) /
            (System.Math.Pow(xL*h, 2) + 1));
    }

    protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info)
    {
        // Without radiation data the method returns early and leaves HSPartial as it was. The
        // array is only created when null, and its length is not checked.
        if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
            return;
        if(info.HSPartial == null)
            info.HSPartial = new double[2];
        // Both values are negated, converted to radians and scaled by 4π/3, so their ratio c/h
        // equals that of HPartial.
        info.HSPartial[0] = MathMethods.Radians(-info.HPartial[0]) * System.Math.PI * 4.0 / 3.0;
        info.HSPartial[1] = MathMethods.Radians(-info.HPartial[1]) * System.Math.PI * 4.0 / 3.0;
    }

    public override void NumericalConvolution(CarrierExperimental carrierExp, ProfileInfo info, ProfileInfo infoResult, bool isResult = false)
    {
        // The method returns early on cancellation or a non-finite width, which leaves
        // infoResult.YNC and Y unchanged.
        if (pools.IsCancel || pools.isCancelOptimiation) return;
        if (double.IsNaN(info.HPartial[0]) || double.IsInfinity(info.HPartial[0])) return;

        if (infoResult.YNC == null || infoResult.YNC.Length!=carrierExp.XNC.Length)
        {
            infoResult.YNC = new double[infoResult.Y.Length];
        }
        else
        {
            Array.Clear(infoResult.YNC,0,infoResult.YNC.Length);
        }
        
        var y  = infoResult.Y;
        var yNC = infoResult.YNC;
        var yc = info.Y;
        var cutoff = carrierExp.dCutOff;

        var step = carrierExp.carrierCalc.StepCN;
        // This is the number of grid steps needed to cover the cutoff, rounded up. For example,
        // |c| = 0.18 and step = 0.01 give 18.
        double heightD= (int)System.Math.Abs(info.HPartial[1]/step);

        if (heightD < System.Math.Abs(info.HPartial[1]/step))
            heightD += 1;

        int yMid = (y.Length-1)/2;

        var absHPart = System.Math.Abs(info.HPartial[0]);
        // These weights integrate the exponential exactly across one step with linear
        // interpolation between neighbouring samples. Their sum is |w|(1 − exp(−step/|w|)).
        var factorN0 = absHPart*(1-absHPart/step +absHPart/step*System.Math.Exp(-step/ absHPart));
        var factorN1 = absHPart*((absHPart/step) -(1+absHPart/step)*System.Math.Exp(-step/absHPart));

        var tmpResult = new double[2];
        
        // For a positive width the kernel's left half is read (yc[yMid − t]). Output indices are
        // filled outward from the centre, first to the left and then to the right.
        if(info.HPartial[0]>0)
        {
            var i = (y.Length-1)/2;
            bool next = true;
            while (next)
            {
                for(int e = 0; e < tmpResult.Length; e++)tmpResult[e] = 0;

                // The sum stops at heightD terms, at the end of the signal, or at the kernel
                // centre, whichever comes first.
                for (int t = 0; t <= heightD - 1 &&
                                (i + t + 1 < y.Length && t <= yMid); t++)
                {
                    tmpResult[0] += yc[yMid - t] * y[i + t];
                    tmpResult[1] += yc[yMid - t] * y[i + t+1];
                }

                yNC[i] = factorN0 * tmpResult[0] + factorN1 * tmpResult[1];
                // Each sweep stops at the first value at or below dCutOff, and a negative value is
                // clamped to zero. Indices past that point keep the cleared zero.
                if (yNC[i] <= cutoff)
                {
                    if(yNC[i]<0) yNC[i] = 0;
                    next = false;
                }

                if(next)
                {
					if(i <= 0)
						break;
					i--;
				}
            }

            i = (y.Length - 1) / 2 + 1;
            next = true;
            while (next)
            {
                for(int e = 0; e < tmpResult.Length; e++)tmpResult[e] = 0;

                for (int t = 0; t <= heightD - 1 && 
                                (i + t + 1 < y.Length &&
                                 t <= yMid); t++)
                {
                    tmpResult[0] += yc[yMid - t] * y[i + t];
                    tmpResult[1] += yc[yMid - t] * y[i + t+1];

                }

                yNC[i] = factorN0 * tmpResult[0] + factorN1 * tmpResult[1];
                if (yNC[i] <= cutoff)
                {
                    if(yNC[i]<0) yNC[i] = 0;
                    next = false;
                }

                if(next)
                {
					if(i >= yNC.Length - 1)
						break;
					i++;
				}
            }
        } 
        else
        {
            // For a negative width the kernel's right half is read. Each result is stored at the
            // mirror of i about yMid, so this first sweep fills toward higher indices.
            int i = (y.Length - 1) / 2;
            bool next = true;
            while (next)
            {
                for(int e = 0; e < tmpResult.Length; e++)tmpResult[e] = 0;

                for (int t = 0; t <= heightD - 1 &&  (i + t + 1 < y.Length &&
                                                      yMid + t < yc.Length); t++)
                {
                    tmpResult[0] += yc[yMid + t] * y[i + t];
                    tmpResult[1] += yc[yMid + t] * y[i + t + 1];
                }

                yNC[yMid - (i - yMid)] = factorN0 * tmpResult[0] + factorN1 * tmpResult[1];
                if (yNC[yMid - (i - yMid)] <= cutoff)
                {
                    if (yNC[yMid - (i - yMid)] < 0) yNC[yMid - (i - yMid)] = 0;
                    next = false;
                }

                if (next)
                {
                    if(i <= 0)
                        break;
                    i--;
                }
            }

            i = (y.Length - 1) / 2 + 1;
            next = true;
            while (next)
            {
				for(int e = 0; e < tmpResult.Length; e++)tmpResult[e] = 0;

				for (int t = 0; t <= heightD - 1 && (i + t + 1 < y.Length &&
                                                     yMid + t < yc.Length); t++)
                {
                    tmpResult[0] += yc[yMid + t] * y[i + t];
                    tmpResult[1] += yc[yMid + t] * y[i + t + 1];

                }

                yNC[yMid - (i - yMid)] = factorN0 * tmpResult[0] + factorN1 * tmpResult[1];
                if (yNC[yMid - (i - yMid)] <= cutoff)
                {
                    if (yNC[yMid - (i - yMid)] < 0) 
                        yNC[yMid - (i - yMid)] = 0;
                    next = false;
                }

                if (next)
                {
                    if (i >= yNC.Length - 1)
                        break;
                    i++;
                }
            }
        }

        // Unless isResult is true, the convolved values overwrite infoResult.Y in place.
        if (!isResult)
        {
            yNC.CopyTo(y, 0);
        }
    }
}
