using System.Collections.Generic;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects
{
    /// <summary>
    /// The restraint block of the cost function: each term is a pseudo-observation with y = target, yc = the value of
    /// its expression and weight = Weight / sigma², added to the least squares after the pattern points.
    /// </summary>
    public sealed class RestraintSet : IRestraintBlock
    {
        private readonly IPools pools;
        private readonly List<RestraintTerm> terms;
        private readonly int terminalLevel;
        private readonly double[][] x;
        private readonly double[][] y;
        private readonly double[][] yc;
        private readonly double[][] yb;
        private readonly double[][] w;

        public RestraintSet(IPools pools, List<RestraintTerm> terms, double weight, int terminalLevel)
        {
            this.pools = pools;
            this.terms = terms;
            this.Weight = weight;
            this.terminalLevel = terminalLevel;
            int n = terms.Count;
            x = [new double[n]];
            y = [new double[n]];
            yc = [new double[n]];
            yb = [new double[n]];
            w = [new double[n]];
            for (int i = 0; i < n; i++)
            {
                x[0][i] = i;
                double sigma = pools.EvaluateNode(terms[i].Sigma);
                y[0][i] = pools.EvaluateNode(terms[i].Target);
                w[0][i] = sigma > 0 ? weight / (sigma * sigma) : 0;
            }
        }

        public IReadOnlyList<RestraintTerm> Terms => terms;

        public int Count => terms.Count;

        public double Weight { get; }

        public double[][] X => x;

        public double[][] Y => y;

        public double[][] Yc => yc;

        public double[][] Yb => yb;

        public double[][] W => w;

        public int NPoints => terms.Count;

        /// <summary>
        /// The targets and weights are read when the block is composed, once per run.
        /// </summary>
        public bool XYEChanged => true;

        public void PreCalculateNode() { }

        public void PreCalculate() { }

        public void CalculateYc(bool isDerivate = false)
        {
            for (int i = 0; i < terms.Count; i++)
                yc[0][i] = Value(i);
        }

        /// <summary>
        /// The derivatives of the terms are central differences: no one-sided base is kept.
        /// </summary>
        public void SaveYcBeforeOptimization() { }

        /// <summary>
        /// The derivative of each term's expression by the variable, by central difference with the variable's delta.
        /// </summary>
        public bool CalculeYDeriv(int varToDeriv, int indexExperimental, bool isDualSide, int localTerminalLevel)
        {
            Variable variable = pools.VariablesReadNotThreadSafe(varToDeriv);
            bool dependOf = pools.HasVariablesThatDependOf(varToDeriv);
            double[] plus = new double[terms.Count];
            double[][] deriv = [new double[terms.Count]];
            bool isGoof = true;
            try
            {
                variable.IsCalculeDerivative = true;
                variable.CalculeDeltaDerivative(false);
                double delta = variable.DeltaDeriv;
                if (dependOf)
                    pools.CalculeAllVariablesThatDependOf(varToDeriv);
                for (int i = 0; i < terms.Count; i++)
                    plus[i] = Value(i);
                variable.CalculeDeltaDerivative(true);
                delta -= variable.DeltaDeriv;
                if (dependOf)
                    pools.CalculeAllVariablesThatDependOf(varToDeriv);
                for (int i = 0; i < terms.Count; i++)
                {
                    deriv[0][i] = (plus[i] - Value(i)) / delta;
                    if (double.IsNaN(deriv[0][i]))
                    {
                        pools.TerminalWrite(terminalLevel + localTerminalLevel, $"The derivative of the restraint {terms[i].Label} (line {terms[i].Line}) by {variable.IdentifierToTerminal()} could not be calculated");
                        deriv[0][i] = 0;
                    }
                    if (deriv[0][i] != 0)
                        isGoof = false;
                }
            }
            finally
            {
                variable.IsCalculeDerivative = false;
                if (dependOf)
                    pools.CalculeAllVariablesThatDependOf(varToDeriv);
            }
            variable.DerivY[indexExperimental] = deriv;
            return isGoof;
        }

        /// <summary>
        /// The value of a term's expression with the current variables (its nodes keep the last value until pre-calculated).
        /// </summary>
        private double Value(int i)
        {
            terms[i].Expression.PreCalculeNode();
            return pools.EvaluateNode(terms[i].Expression);
        }

        public IReadOnlyList<RestraintEvaluation> Evaluate()
        {
            var evaluations = new List<RestraintEvaluation>(terms.Count);
            for (int i = 0; i < terms.Count; i++)
            {
                double value = Value(i);
                double target = pools.EvaluateNode(terms[i].Target);
                double sigma = pools.EvaluateNode(terms[i].Sigma);
                double residual = (value - target) / sigma;
                evaluations.Add(new RestraintEvaluation(terms[i].Label, terms[i].Line, value, target, sigma, residual, Weight * residual * residual));
            }
            return evaluations;
        }
    }
}
