using System.Collections.Generic;

namespace Pelrenia.Math.Nodes;

/// <summary>
/// Records, while the derivatives of a value are computed, the contribution of each parameter
/// to a vector: the difference between the vector with the parameter raised and the vector with
/// it lowered, over twice its variation, times its esd.  Each term array has the length of the
/// vector; NaN stands for a contribution that could not be determined.
/// </summary>
public sealed class EsdVectorProbe(int length)
{
   private readonly double[] plus = new double[length];

   private readonly double[] minus = new double[length];

   public List<double[]> Terms { get; } = [ ];

   /// <summary>
   /// The vector the value is evaluated at.
   /// </summary>
   public double[] Current { get; } = new double[length];

   /// <summary>
   /// Must be called right after the value is evaluated with the parameter raised, while Current
   /// still holds that vector.
   /// </summary>
   internal void KeepPlus()
      => Current.CopyTo(plus , 0);

   /// <summary>
   /// Must be called right after the evaluation with the parameter lowered.
   /// </summary>
   internal void KeepMinus()
      => Current.CopyTo(minus , 0);

   internal void AddCentral(double twoDelta , double esd)
   {
      var contribution = new double[Current.Length];
      for (int i = 0 ; i < contribution.Length ; i++)
         contribution[i] = (plus[i] - minus[i]) / twoDelta * esd;
      Terms.Add(contribution);
   }

   internal void AddOneSided(bool plusOk , double delta , double esd)
   {
      var contribution = new double[Current.Length];
      for (int i = 0 ; i < contribution.Length ; i++)
         contribution[i] = (plusOk
                               ? plus[i] - Current[i]
                               : Current[i] - minus[i]) / delta * esd;
      Terms.Add(contribution);
   }

   internal void AddUndetermined()
   {
      var contribution = new double[Current.Length];
      // NaN keeps an undetermined contribution apart from a zero one. Terms gets one array per
      // parameter, in the order the parameters are probed.
      System.Array.Fill(contribution , double.NaN);
      Terms.Add(contribution);
   }
}
