/*
 * Adds a pseudo-Voigt peak, a mix of a Lorentzian and a Gaussian term, to the calculated values.
 * It is either symmetric with four parameters, or split at x0 into two halves by a fifth asymmetry
 * parameter. After the base fills dNodes, PreCalcule works out the scale factors c0 and c1 for the
 * two halves. Both CalculeYc overloads read dNodes, c0 and c1, so PreCalcule must run first.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;
using System;

namespace Pelrenia.Objects.Functions
{
    public class FunctionPsVoigt : FunctionBase
    {
        /// <summary>
        /// Either four parameters (x0, inten, fwhm, eta) or five with mu, matching the identifier
        /// lists below; dNodes holds them in this order.
        /// </summary>
        private static readonly PropertyType[][] _parametersType =
            [
                [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal],
                [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]
            ];
        protected override PropertyType[][] ParametersType => _parametersType;

        /// <summary>
        /// Lower bounds are fwhm at 0, eta at 0 and mu at -1, and the upper bounds below cap eta
        /// and mu at 1. The boolean in each entry is interpreted by the base class.
        /// </summary>
        private static (int, object, bool)[][] _parameterMin =
            [
                [(2, 0, false), (3, 0, true)],
                [(2, 0, false), (3, 0, true), (4, -1, false)]
            ];
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        private static (int, object, bool)[][] _parameterMax =
            [
                [(3, 1, true)],
                [(3, 1, true), (4, 1, false)]
            ];
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;

        private static string[][] _parameterIdentifier =
            [
                ["x0", "inten", "fwhm", "eta"],
                ["x0", "inten", "fwhm", "eta", "mu"]
            ];
        protected override string[][] ParametersIdentifier => _parameterIdentifier;

        private double c0, c1;
        public FunctionPsVoigt(ObjectFields fields) : base(fields) { }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);

            // With four parameters the peak is symmetric, so both halves use a factor of 1.
            if (Parameters.Count == 4) { c0 = 1.0; c1 = 1.0; }
            if (Parameters.Count == 5)
            {
                // The left and right halves get widths fwhm(1 - mu) and fwhm(1 + mu).
                double gammaL = dNodes[2] * (1.0 - dNodes[4]);
                double gammaR = dNodes[2] * (1.0 + dNodes[4]);

                // Each value is one half's unscaled height at x0, (eta*aL + (1 - eta)*aG)/gamma,
                // so their ratio is gammaR/gammaL.
                double integralG = dNodes[3] * Constants.aL / gammaL + (1 - dNodes[3]) * Constants.aG / gammaL;
                double integralD = dNodes[3] * Constants.aL / gammaR + (1 - dNodes[3]) * Constants.aG / gammaR;

                // These reduce to c0 = 1 - mu and c1 = 1 + mu; for mu = 0.2, c0 = 0.8 and c1 =
                // 1.2. Because c0/gammaL equals c1/gammaR, both halves reach the same height at
                // x0.
                c0 = 2.0 / (1 + integralG / integralD);
                c1 = 2.0 / (1 + integralD / integralG);
            }
        }

        public override void CalculeYc(in double parX, ref double parY)
        {
            // Adds nothing when cancelled, or while dNodes has not been filled by PreCalcule.
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;

            if (dNodes.Length == 4)
            {
                parY += dNodes[1] * DiffractionMethods.psVoigt(parX - dNodes[0], dNodes[2], dNodes[3]);
            }
            else if (dNodes.Length == 5)
            {
                // An x exactly at x0 takes the left half; both halves give the same value there.
                // Each half is eta times a Lorentzian plus (1 - eta) times a Gaussian, both scaled
                // by that half's width.
                if (parX <= dNodes[0])
                    parY += dNodes[1] * c0 *
                        (dNodes[3] * (Constants.aL / (dNodes[2] * (1 - dNodes[4]))) / (1 + 4 * System.Math.Pow((parX - dNodes[0]) / (dNodes[2] * (1 - dNodes[4])), 2)) +
                        (1 - dNodes[3]) * (Constants.aG / (dNodes[2] * (1 - dNodes[4])) * System.Math.Exp(-Constants.bG * System.Math.Pow((parX - dNodes[0]) / (dNodes[2] * (1 - dNodes[4])), 2))));
                else
                    parY += dNodes[1] * c1 *
                        (dNodes[3] * (Constants.aL / (dNodes[2] * (1 + dNodes[4]))) / (1 + 4 * System.Math.Pow((parX - dNodes[0]) / (dNodes[2] * (1 + dNodes[4])), 2)) +
                        (1 - dNodes[3]) * (Constants.aG / (dNodes[2] * (1 + dNodes[4])) * System.Math.Exp(-Constants.bG * System.Math.Pow((parX - dNodes[0]) / (dNodes[2] * (1 + dNodes[4])), 2))));
            }
        }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;

            double[][] X = carrierCalc.X;
            if (dNodes.Length == 4)
            {
                for (int i = 0; i < X.Length; i++)
                {
                    for (int j = 0; j < X[i].Length; j++)
                    {
                        Yc[i][j] += dNodes[1] * DiffractionMethods.psVoigt(X[i][j] - dNodes[0], dNodes[2], dNodes[3]);
                    }
                }
            }
            else if (dNodes.Length == 5)
            {
                // Same formulas as the single-point overload, applied to every point of every row
                // of the grid.
                for (int i = 0; i < X.Length; i++)
                {
                    for (int j = 0; j < X[i].Length; j++)
                    {
                        if (X[i][j] <= dNodes[0])
                            Yc[i][j] += dNodes[1] * c0 *
                                (dNodes[3] * (Constants.aL / (dNodes[2] * (1 - dNodes[4]))) / (1 + 4 * System.Math.Pow((X[i][j] - dNodes[0]) / (dNodes[2] * (1 - dNodes[4])), 2)) +
                                (1 - dNodes[3]) * (Constants.aG / (dNodes[2] * (1 - dNodes[4])) * System.Math.Exp(-Constants.bG * System.Math.Pow((X[i][j] - dNodes[0]) / (dNodes[2] * (1 - dNodes[4])), 2))));
                        else
                            Yc[i][j] += dNodes[1] * c1 *
                                (dNodes[3] * (Constants.aL / (dNodes[2] * (1 + dNodes[4]))) / (1 + 4 * System.Math.Pow((X[i][j] - dNodes[0]) / (dNodes[2] * (1 + dNodes[4])), 2)) +
                                (1 - dNodes[3]) * (Constants.aG / (dNodes[2] * (1 + dNodes[4])) * System.Math.Exp(-Constants.bG * System.Math.Pow((X[i][j] - dNodes[0]) / (dNodes[2] * (1 + dNodes[4])), 2))));
                    }
                }
            }
        }

    }
}
