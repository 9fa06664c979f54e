/*
 * Holds one function's label, class and refined values, stored either as single NumberESD values
 * or as arrays of them; nothing in the class fills or reads these lists.
 */
using System.Collections.Generic;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    #nullable disable

    public class ResultsFunction : IResults
    {
        #region Fields

        /// <summary>
        /// Backing field for ObjectClass; the property reads and writes it with no checks, so it
        /// stays null until set.
        /// </summary>
        private string _class;

        #endregion //Fields

        #region PublicProperties

        /// <summary>
        /// Gets class of the object
        /// </summary>
        public string ObjectClass
        {
            get { return _class; }

            set { _class = value; }
        }

        public string Label { get; set; }

        public List<NumberESD> Parameters { get; set; }

        public List<NumberESD[]> ParametersArray { get; set; }

        #endregion

        #region Constructors

        public ResultsFunction() { }

        #endregion //Constructors
    }
}
