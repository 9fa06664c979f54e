/*
 * A formula node that gives the arc tangent, in radians, of its single operand. A NaN result from
 * a real operand raises error 2210, and the node yields NaN.
 */
using System;
using System.Globalization;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Math.Nodes;

public class ArcTangent(string parfunc , in int parLine , INodeRuntime pools) : Node(parfunc , in parLine ,
                                                                                     pools)
{
   public sealed override double GetValue(CarrierToCalcule carrierCalc , CarrierReflection carrierRef ,
                                          CarrierAlias carrierAlias)
   {
      // A Value that is already set, that is not NaN, is returned without the operand being
      // evaluated.
      if (!double.IsNaN(Value))
         return Value;
      if (NodeUni == null)
         return double.NaN;
      // Atan accepts any real operand, infinities included, and maps it into the range from -π/2
      // to π/2.
      double v = System.Math.Atan(NodeUni.GetValue(carrierCalc , carrierRef , carrierAlias));
      if (!double.IsNaN(v))
         return v;
      if (!double.IsNaN(NodeUni.GetValue(carrierCalc , carrierRef , carrierAlias)))
         RaiseNode(terminalLevel , Line , 2210 , GetType().Name ,
                   string.Format(CultureInfo.InvariantCulture , "The function {0} can't be calculated" ,
                                 GetType().Name));
      return double.NaN;
   }
}
