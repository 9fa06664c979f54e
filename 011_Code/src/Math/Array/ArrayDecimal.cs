/*
 * Parses the text of an array either into one expression Node per element or into a single
 * predefined alias (xmin, xmax, ymin, ymax) that resolves to an X,Y pair of the calculation
 * carrier. Process runs from the constructor and from Update; it reuses existing Nodes by
 * position, trims surplus ones and records syntax errors in a local list. ProcessDependence then
 * rebuilds the dependent variables and ORs the dependency flags of all nodes. PreCalculeNode reads
 * those flags to decide whether to cache the values. GetValue returns that cache or evaluates each
 * node with the supplied carriers, so ProcessDependence is expected to run before PreCalculeNode
 * and GetValue.
 */
using Pelrenia.Math.Nodes;
using Pelrenia.ProcessCodeBasic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelrenia.Math
{
    public class ArrayDecimal : IVariableDependent, IArrayDecimal, INode
    {
        protected List<Node>? Nodes; // Nodes[0] = first element of array, Nodes[1] = second element of array, and so on.
        protected INodeRuntime? pools { get; private set; }

        // Local parse diagnostics, as in Node.
        private List<NodeError>? _errors;

        /// <summary>
        /// Cache of the last computed values. GetValue returns it directly while the array depends
        /// on no carrier data, and PreCalculeNode fills it ahead of time.
        /// </summary>
        private double[]? _array;

        /// <summary>
        /// Raises a Global error onto this ArrayDecimal.
        /// </summary>
        private void RaiseGlobal(int line, int code, string type, string message)
        {
            // During an ESD probe, errors are dropped, so LocalErrors is left as it was.
            if (NodeMethods.InEsdProbe) return; // esd probe: discard, don't log.
            (_errors ??= new List<NodeError>()).Add(
                new NodeError(NodeErrorChannel.Global, 0, line, code, type, message));
        }

        /// <summary>
        /// Errors raised by this array's own parsing.
        /// </summary>
        public IReadOnlyList<NodeError>? LocalErrors
        {
            get => _errors;
        }

        public void ClearLocalErrors() { _errors?.Clear(); }

        public int Count
        {
            get
            {
                // An alias always resolves to an (X, Y) pair, so it counts as two elements. Text
                // that produced neither nodes nor an alias counts as zero.
                if (Nodes == null && ArrayInternal == null) return 0;
                else if (Nodes == null) return 2;
                else return Nodes.Count;
            }
        }
        /// <summary>
        /// Assigned only by ProcessDependence, so IsFit and IsCalculeDerivative need that call
        /// first. It is the concatenation of every node's list and is not de-duplicated.
        /// </summary>
        public List<Variable> VariablesDependet { get; set; }
        public bool IsExpDependent { get; protected set; }
        public bool IsXPeakDependent { get; protected set; }
		public bool IsDReflectionDependent { get; protected set; }
		public bool IsIPeakDependent { get; protected set; }
        public bool IsXDependent { get; protected set; }
        public bool IsHKLDependent { get; protected set; }
        public bool IsFwhmDependent { get; protected set; }
        /// <summary>
        /// D-reflection and I-peak dependence are left out here. GetValue tests those two flags
        /// separately before it serves the cache.
        /// </summary>
        public bool IsInternalDependent => IsXPeakDependent || IsExpDependent || IsXDependent || IsFwhmDependent || IsHKLDependent;
		public bool IsPeakDependent => IsXPeakDependent || IsFwhmDependent || IsHKLDependent;
		/// <summary>
		/// True as soon as one dependent variable is being fitted. The setter discards what it is
		/// given.
		/// </summary>
		public virtual bool IsFit 
		{
			get
			{
				if (VariablesDependet.Count == 0)
					return false;
				for (int i = 0; i < VariablesDependet.Count; i++)
					if (VariablesDependet[i].IsFit)
						return true;
				return false;
			}
			protected set {}
		}
		public bool IsCalculeDerivative
		{
			get
			{
				if (VariablesDependet.Count == 0)
					return false;
				for (int i = 0; i < VariablesDependet.Count; i++)
					if (VariablesDependet[i].IsCalculeDerivative)
						return true;
				return false;
			}
			set
			{}
		}
		public bool IsDependentOtherInternalVariable
		{
			get
			{
				// When Nodes is null, `i < Nodes?.Count` is false, so an alias array reports no
				// internal dependence.
				for (int i = 0; i < Nodes?.Count; i++)
				{
					if (Nodes[i].IsDependentOtherInternalVariable)
						return true;
				}
				return false;
			}
		}

        /// <summary>
        /// Stays -1 until SetIndexParameter runs, and that call also pushes the index into every
        /// node.
        /// </summary>
        public int IndexParameter { get; private set; } = -1;

        private string funcString;
        private string _objText;
        public int Line;

        // Types of predefined arrays
        VarialbeAliasType? ArrayInternal = null;
        public bool IsArrayInternal => ArrayInternal != null;

        /// <summary>
        /// Process array
        /// </summary>
        /// <param name="parFunc">text array contains from a of file</param>
        /// <param name="parLine">number of line</param>
        public ArrayDecimal(string parFunc, int parLine, INodeRuntime _pools)
        {
            this.pools = _pools;
            Process(parFunc, parLine);
        }

		public void Update(string parFunc, int parLine)
		{
			Process(parFunc, parLine);
		}

		/// <summary>
		/// Bracketed text is a list of element expressions. Unbracketed text is accepted only when
		/// it is a single alias name, and anything else reaches the syntax error at code 1210.
		/// </summary>
		protected void Process(string parFunc, int parLine)
        {
            bool arrayFromCode = false;
            parFunc = parFunc.Trim();
            // Unchanged text is not parsed again. Only the stored line is moved, which keeps the
            // existing nodes and their state.
            if (_objText == parFunc)
            {
                this.RelocateLine(this.Line, parLine);
                return;
            }
            // For example, "[a 2*b]" becomes "a 2*b" with arrayFromCode set. "xmax" keeps
            // arrayFromCode false and can only be taken as an alias.
            if (parFunc[0] == '[' && parFunc.Last() == ']')
            {
                arrayFromCode = true;
                parFunc = parFunc.Remove(0, 1);
                parFunc = parFunc.Remove(parFunc.Length - 1, 1);
            }
            Line = parLine;
            _objText = parFunc[..];
            funcString = parFunc[..];
			// The alias is cleared before each parse, so switching from an alias to a list does
			// not keep the old alias.
			this.ArrayInternal = null;
            // On cancel, parsing stops and Nodes is left as it was before this call.
            if (pools?.IsCancel == true)
                return;
            int countTextNode = 0;
            
			// Nodes
            var funcObjText = funcString;
            // Each pass matches one token at the front of the remaining text. NodeRegex.removeStr
            // receives the text and the matched Coefficients group by reference so that the next
            // pass moves on.
            while (!String.IsNullOrWhiteSpace(funcObjText))
            {
                if (pools?.IsCancel == true)
                    return;
                var mm = NodeRegex.NodeUni.Match(funcObjText);
                // Tokens that match as quoted text or a bracketed group are not valid elements and
                // fall through to the syntax error.
                if (mm.Success && !mm.Groups["Quotes"].Success && !mm.Groups["Bracket"].Success)
				{
                    countTextNode++;
					if (arrayFromCode == false)
					{
						// Only the first token may be an alias. With "xmax" the alias becomes xMax
						// and Count is 2. With "xmax ymin" the second token is not bracketed, so
						// it reaches the error.
						if (countTextNode == 1 && mm.Groups["Variable"].Success)
						{
							switch (mm.Groups["Variable"].Value)
							{
								case "xmin":
									this.ArrayInternal = VarialbeAliasType.xMin;
									break;
								case "xmax":
									this.ArrayInternal = VarialbeAliasType.xMax;
									break;
								case "ymin":
									this.ArrayInternal = VarialbeAliasType.yMin;
									break;
								case "ymax":
									this.ArrayInternal = VarialbeAliasType.yMax;
									break;
								default:
									this.ArrayInternal = null;
									break;
							}
							if (this.ArrayInternal != null)
							{
								var mmgroup = mm.Groups["Coefficients"];
								NodeRegex.removeStr(ref funcObjText, ref mmgroup);
								continue;
							}
						}
					}
					else
					{
						// Node Array
						if (this.Nodes == null)
							this.Nodes = [];

						// Nodes are matched by position. Reparsing "[a b]" as "[a b c]" updates
						// nodes 0 and 1 in place and adds node 2.
						if (countTextNode > this.Nodes.Count)
							this.Nodes.Add(new Node(mm.Groups["Coefficients"].Value, parLine, pools));// body des formules fonction , number of line
						else
							this.Nodes[countTextNode - 1].Update(mm.Groups["Coefficients"].Value, parLine);

						var mmgroup = mm.Groups["Coefficients"];
						NodeRegex.removeStr(ref funcObjText, ref mmgroup);
						continue;
					}
				} 
                // The whole array text is reported, not just the bad token. The method returns
                // before trimming, so nodes already updated in this pass stay.
                RaiseGlobal(Line, 1210, GetType().Name, String.Format(CultureInfo.InvariantCulture, "Syntax Error: \"{0}\"", funcString));
				return;
			}

            if (pools?.IsCancel == true)
                return;
			
			// Error condiction detecte 
			if (this.ArrayInternal != null && this.Nodes != null)
				this.Nodes = null;
			// Drops nodes left over from a longer earlier text. A previous count of 3 and a new
			// count of 2 removes index 2.
			if (this.Nodes?.Count > countTextNode)
				this.Nodes.RemoveRange(countTextNode, this.Nodes.Count - countTextNode);
			verifyCondictionsProcess();
        }

        /// <summary>
        /// IndexParameter of varialbe vector
        /// </summary>
        public void SetIndexParameter(int index)
        {
            IndexParameter = index;
            if (Nodes != null)
                for (int i = 0; i < Nodes.Count; i++)
                    Nodes[i]?.SetIndexParameter(index);
        }
        public void SetOwnerObjectClass(string objectClass)
        {
            if (Nodes != null)
                for (int i = 0; i < Nodes.Count; i++)
                    Nodes[i]?.SetOwnerObjectClass(objectClass);
        }
        public void RelocateLine(int oldLine, int newLine)
        {
            // This array's own Line moves only if it was on oldLine. Each node applies the same
            // test to its own line.
            if (oldLine == newLine)
                return;
            if (Line == oldLine)
                Line = newLine;
            if (Nodes != null)
                for (int i = 0; i < Nodes.Count; i++)
                    Nodes[i]?.RelocateLine(oldLine, newLine);
        }

        /// <summary>
        /// With nodes, each flag becomes true when any node has it. With an alias, only experiment
        /// dependence is set, because alias values come from the carrier on every call.
        /// </summary>
        public void ProcessDependence()
        {
            VariablesDependet = new List<Variable>();
            if (Nodes != null)
            {
                IsExpDependent = false;
                IsXPeakDependent = false;
                IsXDependent = false;

                for (int i = 0; i < Nodes.Count; i++)
                {
                    // The node's list is cleared so that its own ProcessDependence rebuilds it
                    // before it is gathered below.
                    Nodes[i].VariablesDependent = null;
                    Nodes[i].ProcessDependence();
                    if (Nodes[i]!.VariablesDependent != null)
                        VariablesDependet.AddRange(Nodes[i]!.VariablesDependent);
                    if (Nodes[i].IsExpDependent && IsExpDependent == false)
                        IsExpDependent = Nodes[i].IsExpDependent;
                    if (IsXPeakDependent == false && Nodes[i].IsXPeakDependent)
                        IsXPeakDependent = Nodes[i].IsXPeakDependent;
                    if(IsDReflectionDependent == false && Nodes[i].IsDReflectionDependent)
						IsDReflectionDependent = Nodes[i].IsDReflectionDependent;
                    if(IsIPeakDependent == false && Nodes[i].IsIPeakDependent)
						IsIPeakDependent = Nodes[i].IsIPeakDependent;
                    if (IsXDependent == false && Nodes[i].IsXDependent)
                        IsXDependent = Nodes[i].IsXDependent;
                    if (IsFwhmDependent == false && Nodes[i].IsFwhmDependent)
                        IsFwhmDependent = Nodes[i].IsFwhmDependent;
                    if (IsHKLDependent == false && Nodes[i].IsHKLDependent)
                        IsHKLDependent = Nodes[i].IsHKLDependent;
                }
            }
            else if (ArrayInternal != null)
            {
                VariablesDependet = new List<Variable>();
                if (IsExpDependent == false)
                    IsExpDependent = true;
                if (IsXPeakDependent == true)
                    IsXPeakDependent = false;
				if (IsDReflectionDependent == true)
					IsDReflectionDependent = false;
				if (IsIPeakDependent == true)
					IsIPeakDependent = false;
				if (IsXDependent == true)
                    IsXDependent = false;
                if (IsFwhmDependent)
                    IsFwhmDependent = false;
                if (IsHKLDependent)
                    IsHKLDependent = false;
            }
        }

        /// <summary>
        /// Nodes are precalculated first because GetValue evaluates them. When nothing internal is
        /// involved, the values are computed once with no carriers and kept in _array.
        /// </summary>
        public void PreCalculeNode()
        {
            if (Nodes == null || Nodes.Count == 0)
                return;
            for (int i = 0; i < Nodes.Count; i++)
				Nodes[i].PreCalculeNode();
            if (!IsInternalDependent)
            {
                // The cache is cleared first so that GetValue does not return the old values and
                // evaluates the nodes again.
                _array = null;
                _array = this.GetValue(null, null, null);
            }
            else
                if (_array != null)
				_array = null;
        }

        /// <summary>
        /// Get value of array
        /// </summary>
        public double[] GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias = null)
        {
            if (Nodes == null && this.ArrayInternal == null) return null;
            // The cache is reused only when the array depends on no peak, experiment, x, FWHM,
            // HKL, d-reflection or I-peak data.
            if (_array != null && !IsInternalDependent && !IsDReflectionDependent && !IsIPeakDependent) return _array;
            else if (Nodes != null && Nodes.Count > 0)
            {
                // A new array is allocated on each evaluation, so arrays returned earlier are not
                // overwritten.
                _array = new double[Nodes.Count];
                for (int i = 0; i < Nodes.Count; i++)
                    _array[i] = Nodes[i].GetValue(carrierCalc, carrierRef, carrierAlias);
                return _array;
            }
            else if (this.ArrayInternal != null)
            {
                // An alias cannot be resolved without a carrier. A carrier fresh from the
                // CarrierToCalcule constructor has NaN points, so for example xmax yields [NaN,
                // NaN].
                if (carrierCalc == null || carrierCalc.XMin == null || carrierCalc.XMax == null || carrierCalc.YMin == null || carrierCalc.YMax == null) return null;
                if (this.ArrayInternal != null)
					_array = this.ArrayInternal switch
					{
						VarialbeAliasType.xMin => [carrierCalc.XMin.X, carrierCalc.XMin.Y],
						VarialbeAliasType.xMax => [carrierCalc.XMax.X, carrierCalc.XMax.Y],
						VarialbeAliasType.yMin => [carrierCalc.YMin.X, carrierCalc.YMin.Y],
						VarialbeAliasType.yMax => [carrierCalc.YMax.X, carrierCalc.YMax.Y],
						_ => null,
					};
				else
					_array = null;
				// The alias pair is stored in _array as well, but because ProcessDependence marks
				// aliases as experiment-dependent, the cache shortcut is not taken for them.
				return _array;
            }
            return null;
        }


        /// <summary>
        /// Get index from array
        /// </summary>
        public Node GetNode(int i)
        {
            // An alias array has no nodes and returns null. An index outside Nodes makes the list
            // indexer throw ArgumentOutOfRangeException.
            if (Nodes == null)
                return null;
            return Nodes[i];
        }

        private void verifyCondictionsProcess()
        {
            if (ArrayInternal != null)
            {
                if (Nodes?.Count > 0)
                    RaiseGlobal(Line, 1210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "syntax: \"{0}\"", funcString));
            }
        }
    }
}
