/*
 * Adds a Chebyshev series Σ c_k·T_k(q) to Yc, with the coefficients c_k taken from dNodes and q
 * being x rescaled from the current range [XMin, XMax] onto [-1, 1]. PreCalcule must run before
 * the other two methods because it caches the range ends and their sum and difference, which both
 * CalculeYc and ComputeCoefficientDerivative read to rescale x. ComputeCoefficientDerivative
 * writes T_k(q) itself, which is the partial derivative of the sum with respect to coefficient k.
 */
using Pelrenia.Enumerators;

namespace Pelrenia.Objects.Functions
{
    /// <summary>
    /// Chebyshev polynomial.
    /// </summary>
    public class Chebyshev : FunctionBase
    {
        private double xMin;
        private double xMax;
        private double xSum;
        private double xSub;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Chebyshev(ObjectFields fields) : base(fields) { }
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierReflec)
        {
            base.PreCalcule(carrierCalc, carrierReflec);
            if (xMin != carrierCalc.XMin.X || xMax != carrierCalc.XMax.X)
            {//Only calcule this when x changes
                if (xMin != carrierCalc.XMin.X) xMin = carrierCalc.XMin.X;

                if (xMax != carrierCalc.XMax.X) xMax = carrierCalc.XMax.X;

                xSub = xMax - xMin;
                xSum = xMax + xMin;
            }
        }
        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            //From Wikipedia
            //Computing via contracted recurrence relation
            double[] y = new double[dNodes.Length];
            double[] coef = new double[dNodes.Length];
            for (int c = 0; c < dNodes.Length; c++)
            {
                coef[c] = dNodes[c];
                // A NaN coefficient reports the parameter expression and stops before any point is
                // added, so Yc stays untouched.
                if (double.IsNaN(coef[c]))
                {
                    pools.AddErrorNode(TerminalLevel, Line, 2210, ObjectClass, "", Parameters[c].ValueDecimal);
                    return;
                }
            }
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    // Rescaling example: with xMin = 10 and xMax = 30, xSum = 40 and xSub = 20.
                    // Then x = 25 gives q = (50 - 40) / 20 = 0.5, and T_2 = 2·0.5·0.5 - 1 = -0.5.
                    var x = (2 * carrierCalc.X[i][j] - xSum) / xSub;

                    for (int k = 0; k < dNodes.Length; k++)
                    {
                        if (k == 0) y[0] = 1;
                        else if (k == 1) y[1] = x;
                        else y[k] = 2 * x * y[k - 1] - y[k - 2];
                        Yc[i][j] = Yc[i][j] + coef[k] * y[k];
                    }
                }
            }
        }
        public override bool ComputeCoefficientDerivative(int basisIndex, double[][] X, double[][] outDeriv)
        {
            // q = (2x - a) / b
            if (xSub == 0 || double.IsNaN(xSub)) return false;
            for (int i = 0; i < X.Length; i++)
            {
                var row = X[i];
                var outArr = outDeriv[i];
                for (int j = 0; j < row.Length; j++)
                {
                    var q = (2.0 * row[j] - xSum) / xSub;
                    double val;
                    //Recurrence T_0 = 1, T_1 = x, T_{n} = 2xT_{n-1} - T_{n-2}
                    
                    if (basisIndex == 0) val = 1.0;
                    else if (basisIndex == 1) val = q;
                    else
                    {
                        double Tnm2 = 1.0; // T_0
                        double Tnm1 = q;  // T_1
                        double Tn = q;
                        for (int n = 2; n <= basisIndex; n++)
                        {
                            Tn = 2.0 * q * Tnm1 - Tnm2;
                            Tnm2 = Tnm1;
                            Tnm1 = Tn;
                        }
                        val = Tn;
                    }
                    outArr[j] = val;
                }
            }
            return true;
        }
    }
}
