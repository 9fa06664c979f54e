/*
 * Binary expression node that keeps two optional children, Left and Right, and passes each of its
 * tree-wide operations down to both of them. Each dependency flag is true when either child
 * reports it, and a missing child counts as false. Configuration calls run on the base first and
 * then on Left before Right. The dependence, ESD and error walks also visit Left before Right.
 * ProcessDependence rebuilds this node's variable list by joining the children's lists, so it has
 * to run again after the children change. The shared runtime's IsCancel flag stops clearing and
 * dependence processing early.
 */
using System;
using System.Collections.Generic;

using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
	public class NodeBin : Node, IVariableDependent
	{
		/// <summary>
		/// First operand. It may be null, and every traversal below skips it when it is.
		/// </summary>
		public Node Left;

		/// <summary>
		/// Second operand. It may be null, with the same skipping rule as Left.
		/// </summary>
		public Node Right;

		public sealed override bool IsExpDependent
		{
			get
			{
                // A null Left gives false through the ?? fallback, and a null Right is not equal
                // to true, so a node with no children reports no dependence.
                return (Left?.IsExpDependent ?? false) || Right?.IsExpDependent==true;
            }
		}

		public sealed override bool IsXPeakDependent
		{
			get
			{
                return (Left?.IsXPeakDependent ?? false) || Right?.IsXPeakDependent == true;
            }
		}

		public sealed override bool IsDReflectionDependent
		{
			get
			{
                  return (Left?.IsDReflectionDependent ?? false) || Right?.IsDReflectionDependent == true;
            }
		}

		public sealed override bool IsIPeakDependent
		{
			get
			{
                  return (Left?.IsIPeakDependent ?? false) || Right?.IsIPeakDependent == true;
            }
		}

		public sealed override bool IsXDependent
		{
			get
			{
                  return (Left?.IsXDependent ?? false) || Right?.IsXDependent == true;
            }
		}

		public sealed override bool IsHKLDependent
		{
			get
			{
                  return (Left?.IsHKLDependent ?? false) || Right?.IsHKLDependent == true;
            }
		}

		/// <summary>
		/// Unlike the other flags this one is not sealed, so a subclass can replace the
		/// either-child rule.
		/// </summary>
		public override bool IsFwhmDependent
		{
			get
			{
                  return (Left?.IsFwhmDependent ?? false) || Right?.IsFwhmDependent == true;
            }
		}

		/// <summary>
		/// Takes no expression text, so Left and Right stay unset until they are assigned through
		/// their public fields.
		/// </summary>
		protected NodeBin(in int parLine, INodeRuntime pools) : base(in parLine, pools)
		{
		}

		public NodeBin(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools)
		{
		}

		public sealed override void ClearDependence()
		{
            // On cancel this returns before the children are visited, so the subtree may be left
            // partly cleared.
            if (pools.IsCancel)
				return;

            // Setting the list to null instead of emptying it makes the next ProcessDependence
            // allocate a fresh list.
            if (VariablesDependent != null)
				VariablesDependent = null;

			if (Left != null)
				Left.ClearDependence();

			if (Right != null)
				Right.ClearDependence();
		}

		public sealed override void SetIndexParameter(int index)
		{
			base.SetIndexParameter(index);

			if (Left != null)
				Left.SetIndexParameter(index);

			if (Right != null)
				Right.SetIndexParameter(index);
		}

		public sealed override void SetOwnerObjectClass(string objectClass)
		{
			base.SetOwnerObjectClass(objectClass);

			if (Left != null)
				Left.SetOwnerObjectClass(objectClass);

			if (Right != null)
				Right.SetOwnerObjectClass(objectClass);
		}

		public sealed override void ProcessDependence()
		{
            if (pools.IsCancel)
				return;

            // An existing list is reused and emptied, so repeated calls do not pile up old
            // entries.
            if (VariablesDependent == null)
				VariablesDependent = new List<Variable>();
			else
				VariablesDependent.Clear();

			if (Left != null)
			{
				Left.ProcessDependence();
				// The cancel check after each child keeps a half-processed child's list from being
				// merged.
				if (pools.IsCancel)
					return;
				// Left's variables come first and Right's follow. The lists are joined without
				// filtering, so a variable used by both children appears twice.
				VariablesDependent.AddRange(Left.VariablesDependent);
			}

            if (pools.IsCancel)
				return;

            if (Right != null)
			{
				Right.ProcessDependence();
				if (pools.IsCancel)
					return;
				VariablesDependent.AddRange(Right.VariablesDependent);
			}
		}

		/// <summary>
		/// The children are pre-calculated first so their own caches are ready before this node
		/// evaluates itself.
		/// </summary>
		public sealed override void PreCalculeNode()
		{
			Left?.PreCalculeNode();

			Right?.PreCalculeNode();

			// NaN marks "no cached value". The value is computed once with null carriers only when
			// the subtree has no internal dependence.
			_value = double.NaN;
			if (!IsInternalDependent)
				_value = GetValue(null, null, null);
		}

        /// <summary>
        /// Only the children are searched; a binary node never enqueues itself.
        /// </summary>
        internal sealed override void GetNodeWithESD(Queue<Node> nodesWithESD)
		{
			Left?.GetNodeWithESD(nodesWithESD);
			Right?.GetNodeWithESD(nodesWithESD);
		}

		/// <summary>
		/// The children are reset first, then this node's ESD goes back to NaN. The check skips the
		/// write when the ESD is already NaN.
		/// </summary>
		internal sealed override void CleanESD()
		{
			Left?.CleanESD();
			Right?.CleanESD();
			if ( !ESD.IsNaN())
				ESD = double.NaN;
		}

		public sealed override void VerifyVariableAlias()
		{
			if (Left != null)
				Left.VerifyVariableAlias();
			if (Right != null)
				Right.VerifyVariableAlias();
		}
		/// <summary>
		/// True as soon as either subtree reports an error; a null child counts as error-free.
		/// </summary>
		protected sealed override bool ChildrenHaveError => Left?.HasErrorTree == true || Right?.HasErrorTree == true;

		protected sealed override void VisitChildrenErrors(Action<Node> action)
		{
			Left?.ForEachErroringNode(action);
			Right?.ForEachErroringNode(action);
		}

		protected sealed override void ClearChildrenErrors()
		{
			Left?.ClearErrorsTree();
			Right?.ClearErrorsTree();
		}

		protected sealed override void VisitChildNodes(Action<Node> action)
		{
			Left?.ForEachNode(action);
			Right?.ForEachNode(action);
		}
	}
}
