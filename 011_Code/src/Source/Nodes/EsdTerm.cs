namespace Pelrenia.Math.Nodes;

/// <summary>
/// One contribution to the standard deviation of a value: the key of a parameter, the
/// derivative of the value with respect to it, the esd of the parameter, and its esd corrected
/// for the active restraints.  <see cref="EsdPropagation.NoKey"/> in place of the key marks a
/// node with no refinable parameter, whose contribution is taken as is.
/// </summary>
public readonly record struct EsdTerm(int Key , double Derivative , double Esd , double EsdCorrected);
