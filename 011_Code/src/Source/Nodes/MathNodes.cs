/*
 * A formula node that gives the absolute value of its single operand. A NaN operand yields NaN
 * without raising an error.
 */
using System;
using System.Globalization;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Math.Nodes;

public class Absolute(string parfunc , in int parLine , INodeRuntime pools) : Node(parfunc , in parLine ,
                                                                                   pools)
{
   public sealed override double GetValue(CarrierToCalcule carrierCalc , CarrierReflection carrierRef ,
                                          CarrierAlias carrierAlias)
   {
      if (!double.IsNaN(Value))
         return Value;
      if (NodeUni == null)
         return double.NaN;
      // Abs returns NaN only for a NaN operand, and -3 gives 3 at once.
      double result = System.Math.Abs(NodeUni.GetValue(carrierCalc , carrierRef , carrierAlias));
      if (!double.IsNaN(result))
         return result;
      // The operand is evaluated again, so error 2210 is raised only when that second evaluation
      // gives a number.
      if (!double.IsNaN(NodeUni.GetValue(carrierCalc , carrierRef , carrierAlias)))
         RaiseNode(terminalLevel , Line , 2210 , GetType().Name ,
                   string.Format(CultureInfo.InvariantCulture , "The operation {0} returns NaN" ,
                                 GetType().Name));
      return double.NaN;
   }
}
