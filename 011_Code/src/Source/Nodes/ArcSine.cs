/*
 * A formula node that gives the arc sine, in radians, of its single operand. An operand outside -1
 * to 1 raises error 2220, naming the value, and the node yields NaN. A missing operand also gives
 * NaN.
 */
using System;
using System.Globalization;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Math.Nodes;

public class ArcSine(string parfunc , in int parLine , INodeRuntime pools) : Node(parfunc , in parLine ,
                                                                                  pools)
{
   public sealed override double GetValue(CarrierToCalcule carrierCalc , CarrierReflection carrierRef ,
                                          CarrierAlias carrierAlias)
   {
      // A Value that is already set, that is not NaN, is returned as is and the operand is not
      // evaluated.
      if (!double.IsNaN(Value))
         return Value;
      if (NodeUni == null)
         return double.NaN;
      double v = System.Math.Asin(NodeUni.GetValue(carrierCalc , carrierRef , carrierAlias));
      if (!double.IsNaN(v))
         return v;
      // Asin gives NaN both for -2 and for a NaN operand. The operand is evaluated again so that
      // only a real operand out of range raises an error.
      if (!double.IsNaN(NodeUni.GetValue(carrierCalc , carrierRef , carrierAlias)))
         RaiseNode(terminalLevel , Line , 2220 , GetType().Name ,
                   string.Format(CultureInfo.InvariantCulture ,
                                 "The function {0} calcule number between -1 and 1. Current value: {1}" ,
                                 GetType().Name ,
                                 NodeUni.GetValue(null , carrierRef , carrierAlias)));
      return double.NaN;
   }
}
