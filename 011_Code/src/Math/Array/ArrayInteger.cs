/*
 * Holds an array of integers taken from bracketed text or from an int[]. The values never depend
 * on the carriers. Parsing fills the Integers list, and PreCalculeNode copies it into the cached
 * _value array that GetValue returns. The carrier arguments of GetValue are not used. A token that
 * is not an Int32 records error 1131 in the local list and stops parsing.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pelrenia.ProcessCodeBasic;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Math
{
    public class ArrayInteger : IArrayInteger
    {
        protected List<int> Integers;
        protected INodeRuntime? pools { get; private set; }

        // Local parse diagnostics, as in Node.
        private List<NodeError>? _errors;

        /// <summary>
        /// Raises a Global error onto this ArrayInteger.
        /// </summary>
        private void RaiseGlobal(int line, int code, string type, string message)
        {
            if (NodeMethods.InEsdProbe) return; // esd probe: discard, don't log.
            (_errors ??= new List<NodeError>()).Add(
                new NodeError(NodeErrorChannel.Global, 0, line, code, type, message));
        }

        public IReadOnlyList<NodeError>? LocalErrors => _errors;

        public void ClearLocalErrors() { _errors?.Clear(); }

        /// <summary>
        /// Update does not refresh this array, so GetValue keeps returning the old values until
        /// PreCalculeNode copies the new list in.
        /// </summary>
        protected int[] _value;

        public int Count
        {
            get
            {
                if (Integers != null)
                    return Integers.Count;
                else
                    return 0;
            }
        }

        private string funcString;
        private string _objText;
        public int Line;

        /// <summary>
        /// Process array
        /// </summary>
        /// <param name="parFunc">text array contains from a of file</param>
        /// <param name="parLine">number of line</param>
        public ArrayInteger(string parFunc, int parLine, INodeRuntime _pools)
        {
            this.pools = _pools;
            Process(parFunc, parLine);
        }

		public void Update(string parFunc, int parLine)
		{
			Process(parFunc, parLine);
		}

        public ArrayInteger(int[] value)
        {
            Process(value);
        }

		public void Update(int[] value)
		{
			Process(value);
		}

        /// <summary>
        /// Parse the integers of the array text
        /// </summary>
        /// <param name="parFunc">text array contains from a of file</param>
        /// <param name="parLine">number of line</param>
        protected void Process(string parFunc, int parLine)
        {
            // Spaces and brackets are trimmed from both ends, so "[1 2 3]" becomes "1 2 3" and
            // "[[4]]" becomes "4".
            parFunc = parFunc.Trim([' ', '[', ']']);
            // For the same text, only the line changes and the existing integers are kept.
            if (_objText == parFunc)
            {
                Line = parLine;
                return;
            }
            Line = parLine;
            _objText = parFunc[..];
            funcString = parFunc[..];
            Integers = [];
            if (pools?.IsCancel == true)
                return;
            int countTextNode = 0;
            var arrayT = funcString;
            while (!String.IsNullOrWhiteSpace(arrayT))
            {
                var mm = NodeRegex.NodeUni.Match(arrayT);
                // Quoted or bracketed tokens cannot be integers and raise error 1131.
                if (mm.Groups["Quotes"].Success == false && mm.Groups["Bracket"].Success == false)
                {
                    // Each token must parse as an Int32 in invariant culture. "1.5" or
                    // "2147483648" fails, and the integers parsed before it remain in the list.
                    if (Int32.TryParse(mm.Groups["Coefficients"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    {
                        countTextNode++;
                        if (countTextNode > Integers.Count)
                            Integers.Add(value);
                        else
                            Integers[countTextNode - 1] = value;
                        var mmgroup = mm.Groups["Coefficients"];
                        NodeRegex.removeStr(ref arrayT, ref mmgroup);
                    }
                    else
                    {
                        RaiseGlobal(Line, 1131, GetType().Name, String.Format(CultureInfo.InvariantCulture, "Syntax Error: \"{0}\"", funcString));
                        return;
                    }
                } 
                else
                {
                    RaiseGlobal(Line, 1131, GetType().Name, String.Format(CultureInfo.InvariantCulture, "Syntax Error: \"{0}\"", funcString));
                    return;
                }
            }
            // Removes entries beyond the number of integers parsed in this pass.
            if (Integers.Count > countTextNode)
                Integers.RemoveRange(countTextNode, Integers.Count - countTextNode);
			verifyCondictionsProcess();
        }

        /// <summary>
        /// Take the integers of the given array
        /// </summary>
        /// <param name="value">Array value</param>
        private void Process(int[] value)
        {
            // Copies the given values into the existing list by position and then cuts it to the
            // same length. Copying [4, 5] onto [1, 2, 3] gives [4, 5], and null empties the list.
            Integers ??= [];
            if (value == null)
            {
                Integers.Clear();
                return;
            }
            for (int i = 0; i < value.Length; i++)
            {
                if (Integers.Count < i + 1)
                    Integers.Add(value[i]);
                else
                    Integers[i] = value[i];
            }
            if (Integers.Count > value.Length)
                Integers.RemoveRange(value.Length, Integers.Count - value.Length);
        }

        /// <summary>
        /// The cache is reallocated only when its length differs from the list, and then each
        /// element is copied. An empty or missing list yields an empty array.
        /// </summary>
        public void PreCalculeNode()
        {
            if (Integers == null || Integers.Count == 0)
            {
                _value = [];
                return;
            }
            if (_value == null || _value.Length != Integers.Count)
				_value = new int[Integers.Count];
			for (int i = 0; i < Integers.Count; i++)
			{
				if (_value[i] != Integers[i])
					_value[i] = Integers[i];
			}
        }

        /// <summary>
        /// Get value the array
        /// - Values are not recalculated dynamically !
        /// - Updates are performed with the Update() method at procedure start
        /// </summary>
        public int[] GetValue(CarrierToCalcule carrierCalc = null, CarrierReflection carrierRef = null, CarrierAlias carrierAlias = null)
        {
            // Without a prior PreCalculeNode, the cache is filled from the list on the first call
            // and then kept.
            if (_value == null)
                _value = Integers.ToArray();
            return _value;
        }

        public int GetIndex(int i)
        {
            // A position outside the list makes the List indexer throw
            // ArgumentOutOfRangeException.
            return Integers[i];
        }

        private void verifyCondictionsProcess()
        {
        }

        /// <summary>
        /// Gives space-separated values in brackets, for example "[1 2 3]", or "[]" when empty.
        /// </summary>
        override public string ToString()
        {
            string text = "[";
            for (int i = 0; i < Integers.Count; i++)
            {
                if (i != 0)
                    text += " " + Integers[i].ToString();
                else
                    text += Integers[i].ToString();
            }
            return text + "]";
        }
    }
}
