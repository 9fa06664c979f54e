/*
 * Holds a reference cell of six decimal parameters (a, b, c, alpha, beta and gamma). VerifyProcess
 * rejects any refinable parameter. Evaluate computes the values, checks the edges and angles, and
 * caches the result in Values, which stays null until a call succeeds and goes back to null when
 * one fails.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using System.Globalization;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// Cela de referência (a, b, c, alpha, beta, gamma). Valores (Å e °) fixos, não refinaveis.
    /// </summary>
    public sealed class ReferenceCell : ObjectBase
    {
        private double[]? _values;

        protected override string[][]? ParametersIdentifier => _parameterIdentifier;

        protected override PropertyType[][]? ParametersType => _parametersType;

        public ReferenceCell(ObjectFields fields) : base(fields)
        {
        }

        public override string SyntaxParent => "RigidBody";

        /// <summary>Valores fixos da cela de referência em ordem {a, b, c, alpha, beta, gamma}; null se nao avaliada</summary>
        public double[]? Values => _values;

        /// <summary>
        /// Empty list when Parameters is null; otherwise one decimal node per parameter, in
        /// declaration order.
        /// </summary>
        public IReadOnlyList<Node> Nodes
        {
            get
            {
                return Parameters is not null
                    ? [.. Parameters.Select(p => p.ValueDecimal!)]
                    : [];
            }
        }

        protected override void VerifyProcess()
        {
            if (Parameters is null)
            {
                return;
            }
            // Stops at the first refinable parameter, so at most one 2250 error is written per
            // call.
            for (int i = 0; i < Parameters.Count; i++)
            {
                Node value = Parameters[i].ValueDecimal!;
                if (value is not null && NodeRefinable.IsRefinable(value))
                {
                    pools.ErrorsWrite(Line, 2250, ObjectClass,
                        string.Format(CultureInfo.InvariantCulture, "The {0} of the ReferenceCell is the cell of the reference structure and can't be refinable; remove @ or !", _parameterIdentifier[0][i]));
                    return;
                }
            }
        }

        /// <summary>Avalia os valores e valida a cela (cela invalida sinaliza erro e retorna null)</summary>
        public double[]? Evaluate(CarrierToCalcule carrierCalc)
        {
            // With no parameters the result is an empty array, which passes the checks and is
            // cached.
            int count = Parameters?.Count ?? 0;
            double[] vet = new double[count];
            for (int i = 0; i < count; i++)
            {
                vet[i] = pools.EvaluateNode(Parameters![i].ValueDecimal!, carrierCalc);
            }
            for (int i = 0; i < count; i++)
            {
                // Indices 0–2 are edges and must be finite and positive. Indices 3–5 are angles
                // and must also be below 180, so 90 passes but 180 or 0 fails.
                bool isEdge = i < 3;
                double value = vet[i];
                if (!double.IsFinite(value) || value <= 0 || (!isEdge && value >= 180))
                {
                    pools.ErrorsWrite(Line, 2220, ObjectClass,
                        string.Format(CultureInfo.InvariantCulture, isEdge
                            ? "The {0} of the ReferenceCell is {1:G6}; a cell edge is more than zero, in Å"
                            : "The {0} of the ReferenceCell is {1:G6}; a cell angle is between 0 and 180 degrees",
                            _parameterIdentifier[0][i], value));
                    // The first invalid value ends the check and clears any values cached by an
                    // earlier call.
                    _values = null;
                    return null;
                }
            }
            _values = vet;
            return vet;
        }

        private static readonly PropertyType[][] _parametersType = [[PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]];

        private static readonly string[][] _parameterIdentifier = [["a", "b", "c", "alpha", "beta", "gamma"]];

    }
}
