using System;

namespace Pelrenia.Math.Nodes;

public sealed class AdpMarkerNode : Node
{
   public AdpMarkerNode(AdpMarkerKind kind , string parFunc , in int parLine , INodeRuntime pools)
      : base(parFunc , in parLine , pools)
   {
      Kind = kind;
   }

   /// <summary>
   /// Which of the two displacement parameters the node stands for.
   /// </summary>
   public AdpMarkerKind Kind { get; }

   /// <summary>
   /// The name the marker carries in the formula.
   /// </summary>
   public string Name => NameOf(Kind);

   /// <summary>
   /// Any kind other than UStatic is named UStaticCorrelated.
   /// </summary>
   public static string NameOf(AdpMarkerKind kind)
      => kind == AdpMarkerKind.UStatic ? "UStatic" : "UStaticCorrelated";

   /// <summary>
   /// Whether the node stands where it may hold a displacement parameter.  A marker that is not
   /// bound is an error when the formula is evaluated.
   /// </summary>
   public bool IsBound { get; private set; }

   public void Bind() => IsBound = true;

   public void Unbind() => IsBound = false;

   /// <summary>
   /// An unbound marker raises an error and gives NaN; a bound one gives the value of its
   /// formula.
   /// </summary>
   public override double GetValue(CarrierToCalcule carrierCalc , CarrierReflection carrierRef = null ,
                                   CarrierAlias carrierAlias = null)
   {
      // Binding is checked before the cached value, so an unbound marker raises 1113 and gives NaN
      // even when a value is set.
      if (!IsBound)
      {
         RaiseGlobal(Line , 1113 , Name ,
                     Name +
                     " can only be used in the Uiso or in a Uanis component of an atom or Site");
         return double.NaN;
      }

      // A value already held takes precedence over evaluating the formula.
      if (!double.IsNaN(Value))
         return Value;
      return NodeUni != null ? NodeUni.GetValue(carrierCalc , carrierRef , carrierAlias) :
                               double.NaN;
   }
}
