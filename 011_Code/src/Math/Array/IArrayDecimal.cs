/*
 * Array-valued node contracts: the decimal form gives its element nodes by index and evaluates to
 * a double array, the integer form to an int array.
 */
namespace Pelrenia.Math
{
    public interface IArrayDecimal : Nodes.INode
    {
        public Nodes.Node GetNode(int i);
        public double[] GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias);
    }
    public interface IArrayInteger
    {
        public int[] GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias);
    }
}
