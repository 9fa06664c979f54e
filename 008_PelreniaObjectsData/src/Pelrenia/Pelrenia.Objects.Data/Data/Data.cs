using Pelrenia;
using Pelrenia.Results;

namespace Pelrenia.Objects.Data {
    /// <summary>
    /// Dados medidos (arquivos x y [e]) ajustados só com as funções de background, sem fases.
    /// </summary>
    public class Data : DataXYE {

        public Data(ObjectFields fields) : base(fields) {
        }

        /// <summary>
        /// Resultados: rótulo, arquivos, número de pontos e funções.
        /// </summary>
        public void GetResults(ref ResultsData results) {
            GetResultsData(results);
        }
    }
}
