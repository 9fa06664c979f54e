/*
 * Lists the flags a node exposes about which kinds of variable it depends on.
 */
namespace Pelrenia.Math.Nodes
{
    internal interface IVariableDependent
    {
        bool IsExpDependent { get; }
        bool IsXPeakDependent { get; }
        bool IsXDependent { get; }
        bool IsFwhmDependent { get; }
        bool IsInternalDependent { get; }
        bool IsCalculeDerivative { get; set; }
        bool IsFit { get; }
        bool IsHKLDependent { get; }
        bool IsPeakDependent { get; }
        bool IsDependentOtherInternalVariable { get; }

        /// <summary>
        /// The empty default body lets implementers skip overriding ProcessDependence when they
        /// have nothing to gather.
        /// </summary>
        void ProcessDependence() { }
    }
}
