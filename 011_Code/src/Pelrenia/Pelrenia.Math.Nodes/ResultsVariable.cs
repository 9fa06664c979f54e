using BaseLibrary.Numbers;

namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// Results of one variable of the input file
    /// </summary>
    public class ResultsVariable
    {
        public string Identifier { get; set; }

        public string DisplayIdentifier { get; set; }

        public int Line { get; set; }

        public bool Fit { get; set; }

        public bool IsImplicit { get; set; }

        /// <summary>
        /// Value with its esd; NaN when the variable depends on X, Y or the peak
        /// </summary>
        public NumberESD Value { get; set; } = new NumberESD();

        /// <summary>
        /// Equation attributed to the variable
        /// </summary>
        public string Attribution { get; set; }

        public ResultsVariable() { }

        public void GetResult(Variable variable)
        {
            this.Identifier = variable.Identifier;
            this.DisplayIdentifier = variable.IdentifierToDisplay();
            this.Line = variable.Line;
            this.Fit = variable.IsFit;
            this.IsImplicit = variable.IsImplicit;
            this.Attribution = variable.Fields.Equation;
            double value = variable.IsInternalDependent ? double.NaN : variable.GetValue(null, null, null);
            this.Value = new NumberESD(value, variable.ESD, "G6", this.Attribution) { ESDCorrected = variable.ESDCorrected };
        }

        public override string ToString() => this.Identifier;
    }
}
