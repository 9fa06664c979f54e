using System.Collections.Generic;

namespace Pelrenia.Math.Nodes;

/// <summary>
/// The result of <see cref="AdpMarkerForm.Analyze"/>.
/// </summary>
/// <param name="Markers">The markers the formula uses, in the order they were found.</param>
/// <param name="ErrorLine">The line of the marker that makes the formula invalid.</param>
/// <param name="Error">The complete message, or <c>null</c> when the formula is valid.</param>
public sealed record AdpMarkerFormResult(IReadOnlyList<AdpMarkerNode> Markers,
                                         int ErrorLine, string Error)
{
   /// <summary>
   /// Whether the formula may be accepted.
   /// </summary>
   public bool IsValid => Error == null;
}

/// <summary>
/// Whether a formula uses the displacement parameter markers in a valid form.
///
/// Each marker must stand as a term of the sum that gives the displacement parameter.  A marker
/// that is subtracted, multiplied, divided, raised to a power, passed to a function, nested in
/// another marker or used in the limits of a variable makes the formula invalid.
/// </summary>
public static class AdpMarkerForm
{
   /// <summary>
   /// Tells whether a formula may include the markers, in the form they take in it.
   /// </summary>
   public static AdpMarkerFormResult Analyze(Node root)
   {
      // A null root throws here, before any search state is built.
      System.ArgumentNullException.ThrowIfNull(root);
      var search = new Search();
      search.markers = [ ];
      // Reference equality keeps apart two variables that compare equal. The set holds only the
      // variables on the current chain of aliases, not every variable seen so far.
      search.path = new HashSet<Variable>(ReferenceEqualityComparer.Instance);
      search.errorLine = 0;
      search.error = null;
      search.Look(root);
      return new AdpMarkerFormResult(search.markers, search.errorLine, search.error);
   }

   private sealed class Search
   {
      public string error;
      public List<AdpMarkerNode> markers;
      public HashSet<Variable> path;
      public int errorLine;
      internal void Look(Node node)
      {
         // Once an error is set, every call returns at once, so only the first invalid marker is
         // reported.
         if (node == null || error != null)
            return;
         switch (node)
         {
            case AdpMarkerNode marker:
               markers.Add(marker);
               // The marker itself is a valid term, but nothing below it may hold another marker.
               LookForMarkers(marker.NodeUni, "inside another marker");
               return;
            case Sum sum:
               Look(sum.Left);
               Look(sum.Right);
               return;
            case Subtract subtract:
               Look(subtract.Left);
               // Only the right side of a subtraction is subtracted. The left side is still a term
               // of the sum and is searched as one.
               LookForMarkers(subtract.Right, "subtracted");
               return;
            case Parenthesis parenthesis:
               Look(parenthesis.NodeUni);
               return;
            case VariableAlias alias:
               {
                  var variable = alias.ReferencedVariable();
                  // Add fails when the variable is already on the current chain, which stops a
                  // variable that reaches itself from recursing forever.
                  if (variable != null && path.Add(variable))
                  {
                     Look(variable.NodeUni);
                     LookForMarkers(variable.Min, "in the limits of a variable");
                     LookForMarkers(variable.Max, "in the limits of a variable");
                     // Removed on the way back, so the same variable reached through another
                     // branch is searched again.
                     path.Remove(variable);
                  }

                  return;
               }
            case Multiply:
               LookForMarkers(node, "inside a product");
               return;
            case Divide:
               LookForMarkers(node, "inside a quotient");
               return;
            case Power:
               LookForMarkers(node, "inside a power");
               return;
            default:
               // a plain node only wraps its operand, any other node is a function of it
               if (node.GetType() == typeof(Node))
                  Look(node.NodeUni);
               else
                  LookForMarkers(node, "inside a function");
               return;
         }
      }

      internal void LookForMarkers(Node node, string where)
      {
         if (node == null || error != null)
            return;
         node.ForEachNodeAcrossAliases(n =>
         {
            // The walk cannot be stopped from the callback, so later nodes are skipped here and
            // the first marker found stays the one reported.
            if (error != null)
               return;
            if (n is AdpMarkerNode marker)
            {
               errorLine = marker.Line;
               error = $"{marker.Name} must be a term of the sum that gives the displacement " +
                       $"parameter (U = {marker.Name}(u) + the thermal part), but here it is " +
                       $"{where}. Write any factor inside the marker, as in {marker.Name}(2*u)";
            }
         });
      }
   }
}
