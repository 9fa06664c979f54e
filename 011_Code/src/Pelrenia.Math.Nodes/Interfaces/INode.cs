/*
 * Core node contracts: nodes can be pre-calculated, decimal nodes also evaluate to a double from
 * three carriers, the runtime joins the cancel/reader context with the variable pool, and a hook
 * reacts to refinement cycle starts.
 */
namespace Pelrenia.Math.Nodes
{
    public interface INodeDecimal : INode
    {
        public double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias);
    }
    public interface INode
    {
        void PreCalculeNode();
    }
    public interface INodeContext
    {
        bool IsCancel { get; }
        bool IsReader { get; }
        Pelrenia.ProcessCodeBasic.IProcessTextServices TextServices { get; }
    }
    public interface INodeRuntime : INodeContext, IVariablePool
    {
        public bool IsCorrectedEsdPass { get; }
    }
    public interface IRefinementCycleHook
    {
        bool OnCycleStart();
    }
}
