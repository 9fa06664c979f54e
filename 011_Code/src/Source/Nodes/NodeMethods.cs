using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Math.Nodes;

public static class NodeMethods
{
   /// <summary>
   /// True while the derivatives of a value are being computed for its esd.
   /// </summary>
   [ThreadStatic]
   public static bool InEsdProbe;

   public static double CalculeESD(Func<double> func ,
                                   CarrierToCalcule carrierCalc ,
                                   CarrierReflection carrierRef ,
                                   CarrierAlias carrierAlias ,
                                   Node[] nodeArray , params Node[] nodes)
      => CalculeESD(func , vectorProbe: null , carrierCalc , carrierRef , carrierAlias , nodeArray ,
                    nodes);

   /// <summary>
   /// The esd of a value from its leaves, recording the contribution of each parameter of the
   /// vector in the probe when one is given, one-sided and undetermined contributions included.
   /// </summary>
   public static double CalculeESD(Func<double> func , EsdVectorProbe vectorProbe ,
                                   CarrierToCalcule carrierCalc ,
                                   CarrierReflection carrierRef ,
                                   CarrierAlias carrierAlias ,
                                   Node[] nodeArray , params Node[] nodes)
   {
      // The previous value is restored in finally, so a nested call leaves the outer probe marked
      // and an exception never leaves the flag set.
      var wasInProbe = InEsdProbe;
      InEsdProbe = true;
      try
      {
         double sum = 0;
         // With a null array, i < null is false and the loop is skipped.
         for (int i = 0 ; i < nodes?.Length ; i++)
         {
            var node = nodes[i];
            // A zero or NaN esd is skipped and adds nothing, whereas CalculeESDOfSum gives NaN for
            // a NaN esd.
            if (node != null && node.ESD != 0 && !double.IsNaN(node.ESD))
               sum += CalculeESDOneNode(func , vectorProbe , carrierCalc , carrierRef , carrierAlias ,
                                        node);
         }

         for (int i = 0 ; i < nodeArray?.Length ; i++)
         {
            var node = nodeArray[i];
            if (node != null && node.ESD != 0 && !double.IsNaN(node.ESD))
               sum += CalculeESDOneNode(func , vectorProbe , carrierCalc , carrierRef , carrierAlias ,
                                        node);
         }

         // Contributions are added in quadrature with no covariance between leaves. Contributions
         // 9 and 16 give 5.
         return System.Math.Sqrt(sum);
      }
      finally
      {
         InEsdProbe = wasInProbe;
      }
   }

   /// <summary>
   /// The standard deviation of the sum of the terms of a formula, taking into account what
   /// they have in common.
   /// </summary>
   /// <remarks>
   /// Each leaf carrying an esd is taken once, however many terms reach it.  The total of the
   /// sum is evaluated from the terms themselves, and the terms are recalculated before every
   /// evaluation, so that none of them keeps the value it had before the leaf was moved.
   /// </remarks>
   public static double CalculeESDOfSum(IReadOnlyList<Node> terms , CarrierToCalcule carrierCalc)
   {
      double Total()
      {
         double total = 0;
         foreach (var term in terms)
            total += term.GetValue(carrierCalc , null , null);
         return total;
      }

      void Refresh()
      {
         foreach (var term in terms)
            term.PreCalculeNode();
      }

      double sum = 0;
      foreach (var node in LeafNodesWithEsd(terms))
      {
         // A single NaN esd makes the whole result NaN.
         if (double.IsNaN(node.ESD))
            return double.NaN;
         var wasInProbe = InEsdProbe;
         InEsdProbe = true;
         try
         {
            // Raised, lowered, then restored. Each move is followed by Refresh, or Total would
            // read values cached before the leaf moved.
            node.BeforeCalculeDerivative(carrierCalc , null , null , false);
            Refresh();
            double plus = Total();
            node.BeforeCalculeDerivative(carrierCalc , null , null , true);
            Refresh();
            double minus = Total();
            node.AfterCalculeDerivative(carrierCalc , null , null);
            Refresh();
            double derivative;
            bool plusOk = !double.IsNaN(plus);
            bool minusOk = !double.IsNaN(minus);
            if (plusOk && minusOk)
               derivative = (plus - minus) / (2 * node.DeltaDeriv);
            else if (plusOk || minusOk)
            {
               // Evaluated only after the leaf is restored and refreshed, so it is the value at
               // the point itself.
               double current = Total();
               derivative = plusOk
                               ? (plus - current) / System.Math.Abs(node.DeltaDeriv)
                               : (current - minus) / System.Math.Abs(node.DeltaDeriv);
            }
            else
               derivative = double.NaN;

            // A NaN derivative makes the sum, and so the result, NaN.
            sum += System.Math.Pow(node.ESD * derivative , 2);
         }
         finally
         {
            InEsdProbe = wasInProbe;
         }
      }

      return System.Math.Sqrt(sum);
   }

   /// <summary>
   /// Every node carrying an esd, once each, however many roots they are reached from.
   /// </summary>
   public static List<Node> LeafNodesWithEsd(IEnumerable<Node> roots)
   {
      var collected = new Queue<Node>();
      foreach (var root in roots)
         root?.GetNodeWithESD(collected);

      // Duplicates are removed by reference, keeping the order first reached. The cost grows with
      // the square of the count.
      var unique = new List<Node>(collected.Count);
      foreach (var node in collected)
         if (!unique.Any(n => ReferenceEquals(n , node)))
            unique.Add(node);
      return unique;
   }

   private static double CalculeESDOneNode(Func<double> func , EsdVectorProbe vectorProbe ,
                                           CarrierToCalcule carrierCalc ,
                                           CarrierReflection carrierRef ,
                                           CarrierAlias carrierAlias , Node node)
   {
      node.BeforeCalculeDerivative(carrierCalc , carrierRef , carrierAlias , isDerivNegative: false);
      // Each KeepPlus and KeepMinus follows its own func call, so the probe copies the vector of
      // that side before the leaf moves again.
      double value1 = func();
      vectorProbe?.KeepPlus();
      node.BeforeCalculeDerivative(carrierCalc , carrierRef , carrierAlias , isDerivNegative: true);
      double value2 = func();
      vectorProbe?.KeepMinus();
      node.AfterCalculeDerivative(carrierCalc , carrierRef , carrierAlias);
      // Recalculated after the restore, so the node keeps no value from the moved leaf.
      node.PreCalculeNode();

      double derivative;
      bool plusOk = !double.IsNaN(value1);
      bool minusOk = !double.IsNaN(value2);
      if (plusOk && minusOk)
      {
         // For value1 10.2, value2 9.8 and DeltaDeriv 0.1: 0.4 / 0.2 = 2.
         derivative = (value1 - value2) / (2 * node.DeltaDeriv);
         vectorProbe?.AddCentral(2 * node.DeltaDeriv , node.ESD);
      }
      else if (plusOk || minusOk)
      {
         // One side of the symmetric difference is defined and the other is not: what is
         // known of the value at the point itself is taken as that side, which is the
         // first-order formula of the side that holds the value.
         double current = func();
         double step = System.Math.Abs(node.DeltaDeriv);
         derivative = plusOk ? (value1 - current) / step : (current - value2) / step;
         vectorProbe?.AddOneSided(plusOk , node.DeltaDeriv , node.ESD);
      }
      else
      {
         // An undetermined derivative makes the returned square NaN, and with it the whole esd.
         derivative = double.NaN;
         vectorProbe?.AddUndetermined();
      }

      return System.Math.Pow(derivative * node.ESD , 2);
   }
}
