/*
 * Expression node that holds an ordered list of argument nodes parsed from function argument text.
 * Process repeatedly matches NodeRegex.NodeUni against the text that remains. Each Coefficients
 * group becomes a child Node, and children that already exist are reused by position. Surplus
 * children are then trimmed, and the verifyCondictionsProcess hook runs so a subclass can check
 * the argument count. Dependency flags are true when any child reports them, and the other tree
 * operations visit the children in list order. The random and pseudo-Voigt subclasses read Nodes
 * by index in GetValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
	public class NodeList : Node
	{
		/// <summary>
		/// Children in argument order. Process keeps existing instances by position and updates
		/// them instead of replacing them.
		/// </summary>
		protected List<Node> Nodes = new List<Node>();

		public sealed override bool IsExpDependent
		{
			get
			{
				for (int a = 0; a < Nodes.Count; a++)
				{
					if (Nodes[a].IsExpDependent)
						return true;
				}
				return false;
			}
		}

		public sealed override bool IsXPeakDependent
		{
			get
			{
				for (int a = 0; a < Nodes.Count; a++)
				{
					if (Nodes[a].IsXPeakDependent)
						return true;
				}
				return false;
			}
		}

		public sealed override bool IsDReflectionDependent
		{
			get
			{
                  // With an empty list Any returns false, so a function with no arguments reports
                  // no dependence.
                  return Nodes?.Any(x => x.IsDReflectionDependent) == true;
			}
		}

		public sealed override bool IsIPeakDependent
		{
			get
			{
                  return Nodes?.Any(x => x.IsIPeakDependent) == true;
			}
		}

		public sealed override bool IsXDependent
		{
			get
			{
				for (int a = 0; a < Nodes.Count; a++)
				{
					if (Nodes[a].IsXDependent)
						return true;
				}
				return false;
			}
		}

		public sealed override bool IsHKLDependent
		{
			get
			{
				for (int a = 0; a < Nodes.Count; a++)
				{
					if (Nodes[a].IsHKLDependent)
						return true;
				}
				return false;
			}
		}

		public sealed override bool IsFwhmDependent
		{
			get
			{
				for (int a = 0; a < Nodes.Count; a++)
				{
					if (Nodes[a].IsFwhmDependent)
						return true;
				}
				return false;
			}
		}


		public NodeList(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools)
		{
		}

		protected sealed override void Process(string parFunc, int parline)
		{
			Line = parline;

            if (pools.IsCancel)
				return;

            int count = 0;

            // str holds the text still to be parsed. removeStr shortens it after each argument,
            // and the loop ends once only whitespace remains.
            string str = parFunc.Substring(0);

			while (!string.IsNullOrWhiteSpace(str))
			{
                Match m = NodeRegex.NodeUni.Match(str);

                // A match that succeeds on the Quotes or Bracket group is reported as a syntax
                // error instead of becoming an argument.
                if (!(m.Groups["Quotes"].Success || m.Groups["Bracket"].Success))
				{
                    count++;

                    // For example, with 3 existing children and new text holding 2 arguments, the
                    // first two children are updated here and the third is removed after the loop.
                    if (count > Nodes.Count)
                        Nodes.Add(new Node(m.Groups["Coefficients"].Value, Line, pools));
                    else
                        Nodes[count - 1].Update(m.Groups["Coefficients"].Value, Line);

                    Group g = m.Groups["Coefficients"];
                    NodeRegex.removeStr(ref str, ref g);
                }
				else
					RaiseGlobal(Line, 1210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "Syntax Error in {0} function: \"{1}\"", GetType().Name, parFunc));
			}

			// Drops children left over from a previous parse that had more arguments than the
			// current one.
			if (Nodes.Count > count)
				Nodes.RemoveRange(count, Nodes.Count - count);

			// The hook runs only after Nodes holds exactly the parsed arguments, so subclasses can
			// rely on Nodes.Count.
			verifyCondictionsProcess();
		}

		public sealed override void ClearDependence()
		{
            if (pools.IsCancel)
				return;

            if (VariablesDependent != null)
				VariablesDependent = null;

			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a]?.ClearDependence();
		}

		public sealed override void SetIndexParameter(int index)
		{
			base.SetIndexParameter(index);

			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a]?.SetIndexParameter(index);
		}

		public sealed override void SetOwnerObjectClass(string objectClass)
		{
			base.SetOwnerObjectClass(objectClass);
			for (int a = 0; a < Nodes.Count; a++)
			    Nodes[a]?.SetOwnerObjectClass(objectClass);
		}

		public override void ProcessDependence()
		{
			// Unlike NodeBin, this always allocates a new list, does not check for cancel, and
			// skips children whose list is null.
			VariablesDependent = new List<Variable>();

			if (Nodes != null)
			{
				for (int a = 0; a < Nodes.Count; a++)
				{
					Nodes[a].ProcessDependence();
					if (Nodes[a].VariablesDependent != null)
						VariablesDependent.AddRange(Nodes[a].VariablesDependent);
				}
			}
		}

		public override void PreCalculeNode()
		{
			// With no arguments the method returns early, leaving _value untouched and skipping
			// pre-calculation.
			if (Nodes == null || Nodes.Count == 0)
				return;

			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a].PreCalculeNode();

			_value = double.NaN;

			if (!IsInternalDependent)
				_value = GetValue(null, null, null);
		}

		internal override void GetNodeWithESD(Queue<Node> nodesWithESD)
		{
			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a].GetNodeWithESD(nodesWithESD);
		}

		internal sealed override void CleanESD()
		{
			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a].CleanESD();

			if (!ESD.IsNaN())
				ESD = double.NaN;
		}

		public sealed override void VerifyVariableAlias()
		{
            // If Nodes is null, the lifted comparison is false and the loop does not run.
            for (int a = 0; a < Nodes?.Count; a++)
                Nodes[a]?.VerifyVariableAlias();
		}

		protected sealed override bool ChildrenHaveError
		{
			get
			{
				for (int a = 0; a < Nodes.Count; a++)
                 	 if (Nodes[a] is not null && Nodes[a].HasErrorTree)
                        return true;

                return false;
			}
		}

		protected sealed override void VisitChildrenErrors(Action<Node> action)
		{
			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a]?.ForEachErroringNode(action);
		}

		protected sealed override void ClearChildrenErrors()
		{
			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a]?.ClearErrorsTree();
		}

		protected sealed override void VisitChildNodes(Action<Node> action)
		{
			for (int a = 0; a < Nodes.Count; a++)
				Nodes[a]?.ForEachNode(action);
		}

        /// <summary>
        /// Called at the end of Process. By default it checks nothing; the random and pseudo-Voigt
        /// subclasses raise an error unless exactly two arguments were parsed.
        /// </summary>
        protected virtual void verifyCondictionsProcess()
		{
		}

		/// <summary>
		/// By default it checks nothing. The pseudo-Voigt subclasses call it from GetValue after
		/// computing their shape parameters.
		/// </summary>
		protected virtual void verifyCondictions()
		{
		}
	}
}
