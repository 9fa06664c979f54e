/*
 * Turns a result object and its child results into indented plain text. GetResultText writes a
 * header line with the result's name and its parameters, which GetConstructionString takes in
 * index order from GetParametersStringList. It then writes the properties, which
 * GetPropertiesString takes sorted by name from GetPropertiesStringList, and then renders each
 * child recursively. Properties and children are indented one level through the shared
 * PelreniaTextServices instance. Caller-supplied labels, units and ResultLabelInfoModel entries
 * rename and annotate only the top-level result, because children are rendered through the
 * one-argument overload, which passes nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.DependencyInjection;
using BaseLibrary.Numbers;
using BaseLibrary.Text;
using Pelrenia.Objects;
using Pelrenia.Results;

namespace Pelrenia.Results.Text
{
    /// <summary>
    /// General implementation for getting the text of all derivated <see cref="IResultsText{T}"/> classes from <see cref="Pelrenia.Results.ResultsObjectsGeneral"/>.
    /// </summary>
    public class ResultsObjectsGeneralText : IResultsText<ResultsObjectsGeneral>
    {
        #region Attributes

        /// <summary>
        /// One static instance shared by every object of this class; its ChangeIndentation call
        /// shifts property blocks and child texts one level to the right.
        /// </summary>
        protected static readonly PelreniaTextServices pelreniaServices = new PelreniaTextServices();
        /// <summary>
        /// Whitespace stripped from both ends of finished text, so the newline that each AppendLine
        /// adds does not end up as a blank line inside a parent's indented block.
        /// </summary>
        protected static readonly char[] trimChar = new char[] { ' ', '\r', '\n', '\t' };
        private readonly INumberServices numberServices;

        #endregion Attributes

        #region Constructors

        /// <summary>
        /// Constructor of the text class.
        /// With it, we set the numberServices to a given one or a resolved one, if it is not given.
        /// </summary>
        /// <param name="numberServices"><see cref="INumberServices"/> if not null, this will be used. </param>
        public ResultsObjectsGeneralText(INumberServices? numberServices = null)
        {
            // The given service wins; otherwise one is resolved from the locator's container, and
            // only when both are null does construction fail with ArgumentNullException.
            this.numberServices = numberServices
                ?? Locator.ConstantContainer.Resolve<INumberServices>()
                ?? throw new ArgumentNullException(nameof(numberServices));
        }

        #endregion Constructors

        #region Interface Methods

        /// <summary>
        /// Get the text for the calculations.
        /// </summary>
        /// <param name="iresults">
        /// A Calculation as must to create a text.
        /// </param>
        /// <returns>Get the text as a string.</returns>
        /// <exception cref="ArgumentNullException">iresults</exception>
        public string GetResultText(ResultsObjectsGeneral iresults)
        {
            // Passing nulls here means the recursive child calls in the overload below also run
            // without labels or units, so those arguments affect only the outermost result.
            return GetResultText(iresults, null, null, null);
        }

        public string GetResultText(ResultsObjectsGeneral iresults, string[]? labels, string[]? units, ResultLabelInfoModel[]? propUnits)
        {
            // A null result is rejected before any text is built.
            var results = iresults ?? throw new ArgumentNullException(nameof(iresults));

            if (results is not ResultsObjectsGeneral)
            {
                throw new InvalidCastException(nameof(iresults));
            }

            var resultStringBuilder = new System.Text.StringBuilder();

            // The first line is always the construction string: the name followed by the
            // comma-separated parameters.
            resultStringBuilder.AppendLine(GetConstructionString(results, labels, units));
            var text = GetPropertiesString(results, propUnits);
            // An empty or whitespace-only property block is skipped, so a result without
            // properties gets no empty indented line.
            if (!string.IsNullOrWhiteSpace(text))
            {
                resultStringBuilder.AppendLine(pelreniaServices.ChangeIndentation(text, 1));
            }
            // When Children is null, the comparison with null is false and the loop runs zero
            // times. Each child is rendered in full (header, properties, its own children) and
            // then indented once more, so a grandchild is indented once by its parent's call and
            // again by the grandparent's.
            for (var j = 0; j < results.Children?.Count; j++)
            {
                resultStringBuilder.AppendLine(pelreniaServices.ChangeIndentation(GetResultText(results.Children[j]), 1));
            }
            // Trimming removes the final newline left by the last AppendLine, so a parent can
            // indent the result without a trailing empty line.
            return resultStringBuilder.ToString().Trim(trimChar);
        }

        #endregion Interface Methods

        #region Methods

        /// <summary>
        /// Get the text for the construction.
        /// </summary>
        /// <param name="results">
        /// A Calculation as must to create a text.
        /// </param>
        /// <param name="labels">
        /// Labels or null. If it is not null, each label will be written instead of the parameters id
        /// </param>
        /// <param name="units">
        /// units for the parameters
        /// </param>
        /// <returns>
        /// The construction string of this results with parameters.
        /// </returns>
        /// <exception cref="ArgumentNullException">results</exception>
        public string GetConstructionString(ResultsObjectsGeneral results, string[]? labels, string[]? units)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }
            // Parameters come back ordered by their index, which is also the position used to pick
            // a label and a unit below.
            var parameters = GetParametersStringList(results);
            var text = new System.Text.StringBuilder();
            for (var i = 0; i < parameters?.Count; i++)
            {
                if (i != 0)
                {
                    text.Append(", ");
                }
                // Labels and units are read by parameter position, so a non-null array needs at
                // least as many entries as there are parameters. The unit follows the value with
                // no space: a parameter ("radius", "2.5") with unit "nm" becomes "radius 2.5nm",
                // or "R 2.5nm" when labels[0] is "R".
                text.Append(System.Globalization.CultureInfo.InvariantCulture, $"{(labels == null ? parameters[i].Name : labels[i])} {parameters[i].Value}{(units == null ? "" : units[i])}");
            }
            // The name and the parameter list are joined by a space. A result named "Sphere" with
            // no parameters therefore yields "Sphere " with a trailing space.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", results.Name, text);
        }

        /// <summary>
        /// Get the text for the properties.
        /// </summary>
        /// <param name="results">
        /// A Calculation as must to create a text.
        /// </param>
        /// <param name="propUnits">The new units which are changed. </param>
        /// <returns>
        /// The properties string of results.
        /// </returns>
        public string GetPropertiesString(ResultsObjectsGeneral results, ResultLabelInfoModel[]? propUnits)
        {
            var propertiesString = new System.Text.StringBuilder();

            var properties = GetPropertiesStringList(results);

            for (var j = 0; j < properties?.Count; j++)
            {
                // Stays -1 when no ResultLabelInfoModel entry matches this property, so the
                // default label is used and no unit or comment is added.
                var unitsIndex = -1;
                for (var i = 0; i < propUnits?.Length; i++)
                {
                    // The match ignores case by upper-casing both sides with the invariant
                    // culture, and the first matching entry wins because of the break.
                    if (propUnits[i].Identifier.ToUpperInvariant() == properties[j].Item1.ToUpperInvariant())
                    {
                        unitsIndex = i;
                        break;
                    }
                }
                // The label is NewIdentifier when a matching entry has a non-blank one; otherwise
                // it is the property name run through the chain of text extension methods. A
                // non-blank Unit follows the value directly, and a non-blank Comment follows in
                // parentheses. For example, property ("radius", "3") with a matching entry of
                // blank NewIdentifier, Unit "nm" and Comment "core" ends in ": 3nm (core)".
                propertiesString.Append(System.Globalization.CultureInfo.InvariantCulture, $"{(unitsIndex < 0 || string.IsNullOrWhiteSpace(propUnits![unitsIndex].NewIdentifier) ? properties[j].Item1.FirstLetterToUpper().CamelCaseWithSpace().TextToNumberBetweenSpaces().TextToGreekBetweenSpaces().RemoveSpaceBetweenNumberGreek() : propUnits![unitsIndex].NewIdentifier)}: {properties[j].Item2}{(unitsIndex < 0 ? "" : (string.IsNullOrWhiteSpace(propUnits![unitsIndex].Unit) ? "" : propUnits![unitsIndex].Unit) + (string.IsNullOrWhiteSpace(propUnits![unitsIndex].Comment) ? "" : " (" + propUnits![unitsIndex].Comment + ")"))}");
                // Entries are separated by line breaks, and no break follows the last one.
                if (j != properties.Count - 1)
                {
                    propertiesString.AppendLine();
                }
            }
            return propertiesString.ToString().Trim(trimChar);
        }

        /// <summary>
        /// Get the list of all parameters in order of the index.
        /// In this list, all parameters are given as strings.
        /// In the case of arrays, these strings are set in brackets and separated by spaces.
        /// </summary>
        /// <param name="results">
        /// A Calculation as must to create a text.
        /// </param>
        /// <returns>
        /// List with all parameters for this result as strings.
        /// </returns>
        public List<(string Name, string Value)>? GetParametersStringList(ResultsObjectsGeneral results)
        {
            if (results is null)
            {
                return null;
            }

            var retList = new List<(string Name, string Value)>();

            // The total number of parameters across all six lists. Indices are expected to run
            // from 0 to counter-1 with no gaps; an entry whose index is counter or higher is never
            // reached by the loop below.
            var counter = (results.ParametersOthers == null ? 0 : results.ParametersOthers.Count)
                + (results.ParametersBoolean == null ? 0 : results.ParametersBoolean.Count)
                + (results.ParametersArrayInteger == null ? 0 : results.ParametersArrayInteger.Count)
                + (results.ParametersInteger == null ? 0 : results.ParametersInteger.Count)
                + (results.ParametersArrayNumber == null ? 0 : results.ParametersArrayNumber.Count)
                + (results.ParametersNumber == null ? 0 : results.ParametersNumber.Count);

            // For each index, the lists are searched in a fixed order: others, boolean, integer
            // array, integer, number array, number. The first list holding that index supplies the
            // entry, and continue skips the rest. An index found in no list adds nothing. Example:
            // ParametersInteger [(0,"n",4)] and ParametersNumber [(1,"r",x)] give counter 2, so
            // index 0 yields ("n","4") and index 1 yields ("r", x.NumberText).
            for (var j = 0; j < counter; j++)
            {
                if (results.ParametersOthers?.Count > 0)
                {
                    (int, string, string)? other;
                    // Enumerable.First throws InvalidOperationException when no element has the
                    // index, and that case is treated as "not in this list". The same pattern
                    // repeats for every list below.
                    try
                    {
                        other = results.ParametersOthers?.First(x => x.Item1 == j);
                    }
                    catch (InvalidOperationException)
                    {
                        other = null;
                    }
                    if (other.HasValue)
                    {
                        retList.Add((other?.Item2, other?.Item3));
                        continue;
                    }
                }
                if (results.ParametersBoolean?.Count > 0)
                {
                    (int, string, bool)? boolean;
                    try
                    {
                        boolean = results.ParametersBoolean?.First(x => x.Item1 == j);
                    }
                    catch (InvalidOperationException)
                    {
                        boolean = null;
                    }
                    if (boolean.HasValue)
                    {
                        // A bool formats as "True" or "False".
                        retList.Add((boolean?.Item2, boolean?.Item3.ToString()));
                        continue;
                    }
                }
                if (results.ParametersArrayInteger?.Count > 0)
                {
                    (int, string, int[])? intA;
                    try
                    {
                        intA = results.ParametersArrayInteger?.First(x => x.Item1 == j);
                    }
                    catch (InvalidOperationException)
                    {
                        intA = null;
                    }
                    // An entry whose array is null does not match, so the same index falls through
                    // to the later lists.
                    if (intA?.Item3 is not null && intA.HasValue)
                    {
                        // The elements go in square brackets, separated by single spaces: {1, 2,
                        // 3} becomes "[1 2 3]" and an empty array becomes "[]".
                        var text = "[";
                        for (var i = 0; i < intA?.Item3.Length; i++)
                        {
                            if (i != 0)
                            {
                                text += " " + intA?.Item3[i].ToString();
                            }
                            else
                            {
                                text += intA?.Item3[i].ToString();
                            }
                        }
                        text += "]";
                        retList.Add((intA?.Item2, text));
                        continue;
                    }
                }
                if (results.ParametersInteger?.Count > 0)
                {
                    (int, string, int)? integer;
                    try
                    {
                        integer = results.ParametersInteger?.First(x => x.Item1 == j);
                    }
                    catch (InvalidOperationException)
                    {
                        integer = null;
                    }
                    if (integer.HasValue)
                    {
                        retList.Add((integer?.Item2, integer?.Item3.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                        continue;
                    }
                }
                if (results.ParametersArrayNumber?.Count > 0)
                {
                    (int, string, NumberESD[])? decimalA;
                    try
                    {
                        decimalA = results.ParametersArrayNumber?.First(x => x.Item1 == j);
                    }
                    catch (InvalidOperationException)
                    {
                        decimalA = null;
                    }
                    if (decimalA.HasValue)
                    {
                        // The same bracket format as for integer arrays, with each element written
                        // as its NumberText.
                        var text = "[";
                        for (var i = 0; i < decimalA?.Item3.Length; i++)
                        {
                            if (i != 0)
                            {
                                text += " " + decimalA?.Item3[i].NumberText;
                            }
                            else
                            {
                                text += decimalA?.Item3[i].NumberText;
                            }
                        }
                        text += "]";
                        retList.Add((decimalA?.Item2, text));
                        continue;
                    }
                }
                if (results.ParametersNumber?.Count > 0)
                {
                    (int, string, NumberESD)? number;
                    try
                    {
                        number = results.ParametersNumber?.First(x => x.Item1 == j);
                    }
                    catch (InvalidOperationException)
                    {
                        number = null;
                    }

                    if (number.HasValue)
                    {
                        // This is the last list searched, so no continue is needed.
                        retList.Add((number?.Item2, number?.Item3.NumberText));
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// Get the list of all properties in order.
        /// In this list, all properties are given as strings.
        /// In the case of arrays, these strings are set in brackets and separated by spaces.
        /// </summary>
        /// <param name="results">
        /// A Calculation as must to create a text.
        /// </param>
        /// <returns>
        /// List with all properties for this result as strings.
        /// </returns>
        public List<(string Name, string Value)>? GetPropertiesStringList(ResultsObjectsGeneral results)
        {
            if (results is null)
            {
                return null;
            }

            // One builder is shared by integer arrays and number arrays. It is created on first
            // use and cleared before each entry, so no text carries over from one entry to the
            // next.
            System.Text.StringBuilder? intArray = null;

            var retList = new List<(string Name, string Value)>();

            // Entries are gathered by type (others, booleans, integer arrays, integers, number
            // arrays, numbers); the sort at the end replaces this order.
            for (var j = 0; j < results.PropertiesOthers?.Count; j++)
            {
                retList.Add((results.PropertiesOthers[j].Name, results.PropertiesOthers[j].Value));
            }
            for (var j = 0; j < results.PropertiesBoolean?.Count; j++)
            {
                retList.Add((results.PropertiesBoolean[j].Name, results.PropertiesBoolean[j].Value.ToString()));
            }
            for (var j = 0; j < results.PropertiesArrayInteger?.Count; j++)
            {
                intArray ??= new System.Text.StringBuilder();
                if (intArray.Length > 0)
                { intArray.Clear(); }
                intArray.Append("[");
                for (var i = 0; i < results.PropertiesArrayInteger[j].Value.Length; i++)
                {
                    if (i != 0)
                    {
                        intArray.Append(" ");
                    }
                    intArray.Append(results.PropertiesArrayInteger[j].Value[i]);
                }
                intArray.Append("]");
                retList.Add((results.PropertiesArrayInteger[j].Name, intArray.ToString()));
            }
            for (var j = 0; j < results.PropertiesInteger?.Count; j++)
            {
                retList.Add((results.PropertiesInteger[j].Name, results.PropertiesInteger[j].Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            for (var j = 0; j < results.PropertiesArrayNumber?.Count; j++)
            {
                intArray ??= new System.Text.StringBuilder();
                if (intArray.Length > 0)
                { intArray.Clear(); }
                intArray.Append("[");
                for (var i = 0; i < results.PropertiesArrayNumber[j].Value.Length; i++)
                {
                    if (i != 0)
                    {
                        intArray.Append(" ");
                    }
                    intArray.Append(results.PropertiesArrayNumber[j].Value[i].NumberText);
                }
                intArray.Append("]");
                retList.Add((results.PropertiesArrayNumber[j].Name, intArray.ToString()));
            }
            for (var j = 0; j < results.PropertiesNumber?.Count; j++)
            {
                retList.Add((results.PropertiesNumber[j].Name, results.PropertiesNumber[j].Value.NumberText));
            }

            // OrderBy uses the default string comparer, which is culture-sensitive. Because the
            // sort is stable, properties with equal names keep the type order in which they were
            // gathered.
            return retList.OrderBy(x => x.Item1).ToList();
        }

        #endregion Methods
    }
}
