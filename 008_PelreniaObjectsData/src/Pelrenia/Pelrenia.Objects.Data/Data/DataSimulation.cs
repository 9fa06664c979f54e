/*
 * Simulates a pattern from the background functions over the written intervals and records whether
 * its fields changed. Each simulation step checks for cancellation before the next one runs.
 */
using System.Collections.Generic;
using Pelrenia;

namespace Pelrenia.Objects.Data {
    /// <summary>
    /// Simulação só com as funções de background nos intervalos; o padrão é escrito no arquivo de cada intervalo.
    /// </summary>
    public class DataSimulation : DataXYE {

        public bool Changed { get; set; }

        public DataSimulation(ObjectFields fields) : base(fields) {
            Changed = true;
        }

        public override void Update(ObjectFields fields) {
            // This is compared before the base update replaces the stored fields; a newly built
            // object starts as changed.
            Changed = !ObjectFields.Equals(fields);
            base.Update(fields);
        }

        public override void WriteXYInterval() {
            base.WriteXYInterval();
            if(pools.IsCancel) return;
            for(int i = 0; i < intervals?.Count; i++) {
                intervals[i].PreCalculateNode();
                intervals[i].PreCalcule(carrierExp.carrierCalc, null);
            }
            BuildUniformGridFromIntervals();
        }

        public override void CalculeSymulation() {
            if(pools.IsCancel) return;
            // The simulation flag stays set for the whole run and the finally block clears it,
            // even after a cancel return or an exception.
            pools.SetIsSimulation(true);
            try {
                verifyCondictionsSimulation();
                // If X is still null after the checks, nothing is calculated or written.
                if(pools.IsCancel || X == null) return;
                PreCalculateNode();
                if(pools.IsCancel) return;
                PreCalculate();
                if(pools.IsCancel) return;
                CalculateYc();
                if(pools.IsCancel) return;
                GetXYMinMax();
                AddNoise();
                if(pools.IsCancel) return;
                if(!pools.NoWriteSimulationXYEFiles) {
                    CreateFileXYE();
                }
            } finally {
                pools.SetIsSimulation(false);
            }
        }
    }
}
