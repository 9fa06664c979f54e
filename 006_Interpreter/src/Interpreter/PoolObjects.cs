using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.Data;

namespace Pelrenia
{
    /// <summary>
    /// Container grouping the diffraction objects for an Pelrenia cycle.
    /// </summary>
    public class PoolObjects
    {
        /// <summary>
        /// The calculation object.
        /// </summary>
        public Calculation Calculation { get; private set; }

        /// <summary>
        /// The experimental data list.
        /// </summary>
        public List<ICalculeYc> Experimentals { get; private set; } = [];

        /// <summary>
        /// The simulation data list.
        /// </summary>
        public List<ICalculeYc> Simulation { get; private set; } = [];

        /// <summary>
        /// Initializes a new instance of the <see cref="PoolObjects"/> class.
        /// </summary>
        public PoolObjects(IPools pools) =>
            Calculation = new Calculation(new ObjectFields(pools));

        /// <summary>
        /// Re-instantiate all objects.
        /// </summary>
        public void Reset(IPools pools)
        {
            // Fresh lists are assigned rather than cleared, so a list a caller obtained before the
            // reset keeps its contents and is no longer the one this pool fills.
            Experimentals = new List<ICalculeYc>();
            Simulation = new List<ICalculeYc>();
            // The calculation is rebuilt from the given pools, so fields from an earlier pools
            // instance are dropped.
            Calculation = new Calculation(new ObjectFields(pools));
        }

        /// <summary>
        /// Instantiate a new calculation object.
        /// </summary>
        public void NewCalculation(IPools pools) =>
            Calculation = new Calculation(new ObjectFields(pools));
    }
}
