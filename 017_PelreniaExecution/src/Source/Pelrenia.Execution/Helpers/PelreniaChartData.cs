namespace Pelrenia.Execution.Helpers
{
    /// <summary>
    /// Chart payload for a single plot: the TSV table and the optional JSON5 series.
    /// </summary>
    public class PelreniaChartData
    {
        /// <summary>
        /// The Json* properties stay null unless the charts were built with JSON output. Tsv is
        /// never null.
        /// </summary>
        public string JsonExperimental { get; set; }

        public string JsonCalculated { get; set; }

        public string JsonBackground { get; set; }

        public string JsonResidual { get; set; }

        public string Tsv { get; set; } = string.Empty;
    }
}
