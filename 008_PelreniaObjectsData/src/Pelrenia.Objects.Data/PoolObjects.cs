using Pelrenia;
using Pelrenia.Objects.Data;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects
{
    /// <summary>
    /// The PoolObjects class holds the objects that are in the Global Pools.
    /// </summary>
    public class PoolObjects
    {

        /// <summary>
        /// The calculated objects.
        /// </summary>
        public Calculation Calculation { get; private set; }

        /// <summary>
        /// The list of experimental DataXYE objects.
        /// </summary>
        public List<DataXYE> Experimentals { get; private set; } = new List<DataXYE>();

        /// <summary>
        /// The list of simulation DataXYE objects.
        /// </summary>
        public List<DataXYE> Simulation { get; private set; } = new List<DataXYE>();

        /// <summary>
        /// The lists start empty from their initializers, so only the calculation needs the pools.
        /// </summary>
        public PoolObjects(IPools pools)
        {
            Calculation = new Calculation(new ObjectFields(pools));
        }

        public void Reset(IPools pools)
        {
            // New lists are assigned rather than the old ones cleared, so any caller still holding
            // a previous list keeps its old contents.
            Experimentals = new List<DataXYE>();
            Simulation = new List<DataXYE>();
            Calculation = new Calculation(new ObjectFields(pools));
        }

        /// <summary>
        /// Instantiates a new calculation object.
        /// </summary>
        public void NewCalculation(IPools pools)
        {
            // Only the calculation is replaced; the experimental and simulation lists are kept as
            // they are.
            Calculation = new Calculation(new ObjectFields(pools));
        }

    }
}
