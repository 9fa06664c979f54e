/*
 * Holds the explicit and implicit variable token lists and the object token list produced by one
 * read of a syntax text, so later steps can fetch them through the getters. The setters store the
 * lists they are given rather than copies, so Clear empties those same lists in place.
 */
namespace Pelrenia
{
    using System.Collections.Generic;
    using Pelrenia.Objects;

    /// <summary>
    /// Store information of referenced objects and variables and tokens in an Pelrenia syntax text.
    /// </summary>
    internal class PoolPelreniaToken
    {
        private List<ObjectFields> tokenObjects;
        private List<VariableFields> tokenVariablesExplicit;
        private List<VariableFields> tokenVariablesImplicit;

        /// <summary>
        /// The fields stay null until a setter runs, so the null checks let Clear run first, and
        /// each getter returns null in that state.
        /// </summary>
        internal void Clear()
        {
            tokenObjects?.Clear();
            tokenVariablesExplicit?.Clear();
            tokenVariablesImplicit?.Clear();
        }

        internal void SetTokenVariables(List<VariableFields> _variableTokenExplicit, List<VariableFields> _variableTokenImplicit)
        {
            tokenVariablesExplicit = _variableTokenExplicit;
            tokenVariablesImplicit = _variableTokenImplicit;
        }

        internal List<VariableFields> GetTokenVariablesExplicit()
            => tokenVariablesExplicit;

        internal List<VariableFields> GetTokenVariablesImplicit()
            => tokenVariablesImplicit;

        internal void SetTokenObjects(List<ObjectFields> _tokenList)
            => tokenObjects = _tokenList;

        internal List<ObjectFields> GetTokenObjects()
            => tokenObjects;
    }
}
