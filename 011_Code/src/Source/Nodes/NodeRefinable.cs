namespace Pelrenia.Math.Nodes;

public static class NodeRefinable
{
   /// <summary>
   /// Whether the value of a node changes while leastsquare moves the refinable variables.
   ///
   /// <see cref="Node.IsFit"/> covers the direct reference to the vector being moved.  A value
   /// built on a <see cref="Variable"/> fitted one by one changes too, so the variables the node
   /// depends on are checked as well.
   /// </summary>
   public static bool IsRefinable(Node node)
   {
      // A direct reference to the moved vector settles it without looking at dependencies.
      if (node.IsFit)
         return true;
      // With no dependency list the node is not refinable. A null entry in the list is skipped.
      var dependencies = node.VariablesDependent;
      if (dependencies != null)
         for (int i = 0 ; i < dependencies.Count ; i++)
         {
            var variable = dependencies[i];
            if (variable != null && variable.OneByOneFit)
               return true;
         }

      return false;
   }
}
