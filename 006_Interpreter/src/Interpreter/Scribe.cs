namespace Pelrenia
{
    using System;
    using System.Collections.Concurrent;
    using Pelrenia.Objects;
    using Pelrenia.Results;
    using Pelrenia.Results.Text;

    /// <summary>
    /// Generate results.
    /// </summary>
    internal class Scribe
    {
        /// <summary>
        /// Print the programs of the results.
        /// </summary>
        private IResultsText<ResultsMain> resultsMainText;

        /// <summary>
        /// Instantiate a new <see cref="Scribe"/>.
        /// </summary>
        public Scribe(IResultsText<ResultsMain> resultsMainText = null)
        {
            // An injected formatter wins; otherwise one is resolved from the container, and a
            // missing one throws.
            this.resultsMainText = resultsMainText
                ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IResultsText<ResultsMain>>()
                ?? throw new ArgumentNullException(nameof(resultsMainText));

            // Only ResultsMainText is accepted. Any other implementation throws
            // InvalidCastException, including an injected one.
            if (!(this.resultsMainText is ResultsMainText))
                throw new InvalidCastException(nameof(resultsMainText));
        }

        /// <summary>
        /// Print the results from the default programs of Pelrenia processing as <see cref="System.String"/>.
        /// </summary>
        /// <param name="results">The results.</param>
        /// <returns> Result as <see cref="System.String"/>. </returns>
        internal string GetResultText(ResultsMain results)
            => resultsMainText.GetResultText(results);
    }
}
