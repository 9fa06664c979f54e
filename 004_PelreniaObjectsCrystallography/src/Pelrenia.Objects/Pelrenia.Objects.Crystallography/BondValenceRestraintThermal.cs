/*
 * Declares the thermal variant of the bond-valence restraint, with the same single decimal sigma
 * parameter and the same positive-value check as BondValenceRestraint. The static tables describe
 * sigma to the base class, and Sigma exposes its expression. VerifyProcess evaluates it through
 * pools and writes a ValueHigher0 error naming this class when the value is not positive.
 */
using System;
using System.Globalization;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

/// <summary>
/// Configures a bond-valence restraint whose contact distances carry a thermal correction.
/// </summary>
public sealed class BondValenceRestraintThermal : ObjectBase
{
    /// <summary>
    /// Each table holds one group with one entry, so Parameters[0] below is sigma.
    /// </summary>
    private static readonly PropertyType[][] _parametersType = [new[] { PropertyType.Decimal }];
    private static readonly string[][] _parameterIdentifier = [new[] { "sigma" }];
    private static readonly (int, object, bool)[][] _parameterMin =
    [
        new[] { (0, (object)0d, false) }
    ];

    /// <inheritdoc />
    protected override PropertyType[][] ParametersType => _parametersType;

    /// <inheritdoc />
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    /// <inheritdoc />
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;

    /// <summary>Initializes a new thermal restraint definition.</summary>
    public BondValenceRestraintThermal(ObjectFields fields) : base(fields) { }

    /// <summary>Expression for the bond-to-valence deviation normalization.</summary>
    public Node Sigma => Parameters[0].ValueDecimal;

    /// <inheritdoc />
    protected override void VerifyProcess()
    {
        // A missing or empty parameter list skips the check, and no error is written.
        if (Parameters == null || Parameters.Count < 1)
        {
            return;
        }

        double sigma = pools.EvaluateNode(Parameters[0].ValueDecimal);
        // Since NaN > 0 is false, an undefined value is reported like 0 or -2, while 0.1 passes.
        if (!(sigma > 0d))
        {
            pools.ErrorsWrite(
                Line,
                (int)ErrorCode.ValueHigher0,
                ObjectClass,
                string.Format(CultureInfo.InvariantCulture, "BondValenceRestraintThermal sigma must be more than 0: current {0}", sigma));
        }
    }
}
