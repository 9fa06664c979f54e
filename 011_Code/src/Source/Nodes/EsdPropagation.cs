using System;

namespace Pelrenia.Math.Nodes;

/// <summary>
/// A thin instance wrapper over the static propagation, for callers that need an IEsdPropagator.
/// </summary>
public sealed class EsdPropagator : IEsdPropagator
{
   public (double Esd, double EsdCorrected) Propagate(
      ReadOnlySpan<EsdTerm> terms , ParameterCovariance covariance ,
      ParameterCovariance correctedCovariance)
      => EsdPropagation.Propagate(terms , covariance , correctedCovariance);
}

/// <summary>
/// The propagation of the standard deviation of a value along its derivatives, over the
/// covariance of the parameters.
/// </summary>
public static partial class EsdPropagation
{
   /// <summary>
   /// The key a node that takes part in the calculation but carries no refinable parameter is
   /// written with, its contribution being taken as is.
   /// </summary>
   public const int NoKey = int.MinValue;

   /// <summary>
   /// The diagonal contribution of one parameter.
   /// </summary>
   /// <param name="esd">The standard deviation of the parameter.</param>
   /// <param name="derivative">The derivative of the value with respect to it.</param>
   /// <returns>The square of the product of the standard deviation and the derivative.</returns>
   public static double DiagonalTerm(double esd , double derivative)
      => System.Math.Pow(esd * derivative , 2);

   /// <summary>
   /// The standard deviation of the value and its corrected form, along its derivatives.  The
   /// corrected one uses the corrected covariance and the esd the parameters carry while a
   /// restraint is active.
   /// </summary>
   public static (double Esd, double EsdCorrected) Propagate(
      ReadOnlySpan<EsdTerm> terms , ParameterCovariance covariance ,
      ParameterCovariance correctedCovariance)
      => (System.Math.Sqrt(Variance(terms , covariance , corrected: false)) ,
          System.Math.Sqrt(Variance(terms , correctedCovariance , corrected: true)));

   /// <summary>
   /// The variance of the value: the derivatives over the covariance of the active parameters,
   /// plus the diagonal contribution of the terms with no active parameter (or of all terms
   /// when there is no covariance).
   /// </summary>
   public static double Variance(ReadOnlySpan<EsdTerm> terms , ParameterCovariance covariance , bool corrected = false)
   {
      double variance = 0;
      for (int i = 0 ; i < terms.Length ; i++)
      {
         // With no covariance every term counts only on the diagonal. A NoKey term, an absent key
         // or an inactive key gives -1 as well.
         int a = covariance is null ? -1 : ActiveIndex(covariance , terms[i].Key);
         if (a < 0)
         {
            // The corrected variance uses EsdCorrected, the plain one Esd.
            variance += DiagonalTerm(corrected ? terms[i].EsdCorrected : terms[i].Esd , terms[i].Derivative);
            continue;
         }
         // The inner loop includes j == i, which gives the diagonal covariance term. Each cross
         // pair is counted from both sides, as in d·C·d. For derivatives 1 and 2 and covariance
         // [[1, 0.5], [0.5, 4]]: 1 + 2·(1·2·0.5) + 2·2·4 = 19.
         for (int j = 0 ; j < terms.Length ; j++)
         {
            int b = ActiveIndex(covariance , terms[j].Key);
            // A term with no active parameter joins no cross product. It contributes only its own
            // diagonal term at the outer loop.
            if (b >= 0)
               variance += terms[i].Derivative * terms[j].Derivative * covariance.Covariance[a][b];
         }
      }
      return variance;
   }

   /// <summary>
   /// The index of a parameter in the covariance, or -1 when it is absent or not active.
   /// </summary>
   private static int ActiveIndex(ParameterCovariance covariance , int key)
   {
      // NoKey is never looked up, even if Keys holds int.MinValue.
      if (key == NoKey)
         return -1;
      for (int i = 0 ; i < covariance.Keys.Count ; i++)
         if (covariance.Keys[i] == key)
            return covariance.Active[i] ? i : -1;
      return -1;
   }
}
