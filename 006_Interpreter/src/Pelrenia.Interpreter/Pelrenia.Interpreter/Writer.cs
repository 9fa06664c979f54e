/*
 * Rebuilds a script text so that each variable from the pool shows its current value and
 * uncertainty. Write reads the pool's variables sorted by their position in the text and rewrites
 * each explicit declaration in place. It then asks the shared text services for the offsets of
 * implicit tokens in the rewritten text and replaces those tokens in the same order. A running
 * offset keeps later positions valid as replacements change length. The result sits in one field
 * that GetText returns, SetText overwrites and Clear resets to null.
 */
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using System.Globalization;


namespace Pelrenia;


internal class Writer
{
    public Writer(IVariablePool pools)
    {
        this.pools = pools;
    }


    /// <summary>
    /// Shared by every writer; here it only locates implicit-variable offsets in the text left by
    /// the first pass.
    /// </summary>
    protected static readonly PelreniaTextServices pelreniaServices = new();


    #region private fields        


    private readonly IVariablePool pools;


    /// <summary>
    /// Result of the last Write; null before any Write, after Clear, or after Write is given blank
    /// input.
    /// </summary>
    private string? pelreniaTextVariablesUpdated;


    #endregion private fields


    #region internal method


    internal void Clear()
    {
        pelreniaTextVariablesUpdated = null;
    }


    internal string? GetText()
    {
        return pelreniaTextVariablesUpdated;
    }


    internal void SetText(string text)
    {
        pelreniaTextVariablesUpdated = text;
    }

    #endregion internal method

    #region public method

    public void Write(string sinTextImplicitVariables)
    {
        if (pools is null)
            throw new NullReferenceException("pools is null");

        // Blank input leaves no result at all rather than an empty string.
        if (string.IsNullOrWhiteSpace(sinTextImplicitVariables))
        {
            Clear();
            return;
        }

        // Sorting by IndexSinText makes replacements run from front to back, which the single
        // running offset depends on.
        var dictVariables = pools
            .VariablesRead()
            .Select(c => c.Value)
            .Where(c => c != null)
            .OrderBy(c => c.IndexSinText)
            .ToArray();

        // Net length change from earlier replacements; e.g. if a 5-character span became 12
        // characters, every later span starts 7 characters further on.
        int offset = 0;

        for (int ic = 0; ic < dictVariables.Length; ic++)
        {
            if (dictVariables[ic] is not null)
            {
                string newText = string.Empty;

                if (!dictVariables[ic].IsImplicit)
                {
                    if (dictVariables[ic].IsFit)
                    {
                        // Fitted explicit variable: identifier a, value 1.5 and ESD 0.02 give "a =
                        // @1.5{±0.02}"; a NaN or zero ESD drops the braced part.
                        if (!double.IsNaN(dictVariables[ic].ESD) && dictVariables[ic].ESD != 0)
                            newText = string.Format(CultureInfo.InvariantCulture, "{0} = @{1}{{±{2}}}", dictVariables[ic].Identifier, dictVariables[ic].GetValue().ToString("G9", CultureInfo.InvariantCulture), EsdText(dictVariables[ic]));
                        else
                            newText = string.Format(CultureInfo.InvariantCulture, "{0} = @{1}", dictVariables[ic].Identifier, dictVariables[ic].GetValue().ToString("G9", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // A non-fitted variable with no equation keeps its original text and
                        // leaves the offset unchanged.
                        if (string.IsNullOrWhiteSpace(dictVariables[ic].Fields.Equation))
                            continue;

                        // Computed variables show their value in braces before the equation, with
                        // ESD when it is usable; internally dependent ones show only identifier
                        // and equation.
                        if (!dictVariables[ic].IsInternalDependent && !double.IsNaN(dictVariables[ic].ESD) && dictVariables[ic].ESD != 0)
                            newText = string.Format(CultureInfo.InvariantCulture, "{0}{{{1}±{2}}} = {3}", dictVariables[ic].Identifier, dictVariables[ic].GetValue().ToString("G9", CultureInfo.InvariantCulture), EsdText(dictVariables[ic]), dictVariables[ic].Fields.Equation);
                        else if (!dictVariables[ic].IsInternalDependent)
                            newText = string.Format(CultureInfo.InvariantCulture, "{0}{{{1}}} = {2}", dictVariables[ic].Identifier, dictVariables[ic].GetValue().ToString("G9", CultureInfo.InvariantCulture), dictVariables[ic].Fields.Equation);
                        else
                            newText = string.Format(CultureInfo.InvariantCulture, "{0} = {1}", dictVariables[ic].Identifier, dictVariables[ic].Fields.Equation);
                    }

                    // Restriction types and values are parallel lists, appended pair by pair after
                    // the declaration.
                    if (dictVariables[ic].IsRestricted)
                        for (int ir = 0; ir < dictVariables[ic].Fields.RestType.Count; ir++)
                            newText += " " + dictVariables[ic].Fields.RestType[ir] + " " + dictVariables[ic].Fields.RestValue[ir];

                    // update the SinText variable in the VariablePool 

                    string valueText = dictVariables[ic].GetValue().ToString("G9", CultureInfo.InvariantCulture);
                    // Hands the variable the same G9 value text that the written form uses.
                    dictVariables[ic].UpdateValueText(ref valueText);

                    // Now update the PelreniaText
                    sinTextImplicitVariables = sinTextImplicitVariables.Remove(dictVariables[ic].IndexSinText + offset, dictVariables[ic].Length);
                    sinTextImplicitVariables = sinTextImplicitVariables.Insert(dictVariables[ic].IndexSinText + offset, newText);
                    offset += newText.Length - dictVariables[ic].Length;
                }
            }
        }

        // These offsets come from the text after the first pass, so they already include its
        // length changes; index walks them in step with the implicit variables in sorted order.
        List<int> indexImpVar = pelreniaServices.GetVarImplicitOffsets(sinTextImplicitVariables);
        int index = 0;
        // The offset restarts because the new positions refer to the rewritten text, not the
        // input.
        offset = 0;

        for (int ic = 0; ic < dictVariables.Length; ic++)
        {
            if (dictVariables[ic].IsImplicit)
            {
                // Variables fixed by void keep the value written in their braces, reformatted by
                // UserFormOfImplicit, instead of the current value.
                if (dictVariables[ic] is not null && dictVariables[ic].FixedByVoid)
                {
                    string newText = UserFormOfImplicit(sinTextImplicitVariables.AsSpan(indexImpVar[index] + offset, dictVariables[ic].Length), dictVariables[ic].WrittenOneByOneFit);
                    sinTextImplicitVariables = sinTextImplicitVariables.Remove(indexImpVar[index] + offset, dictVariables[ic].Length);
                    sinTextImplicitVariables = sinTextImplicitVariables.Insert(indexImpVar[index] + offset, newText);
                    offset += newText.Length - dictVariables[ic].Length;
                    index += 1;
                }
                else if (dictVariables[ic] is not null)
                {
                    string newText = string.Empty;
                    // Prefix ! marks a one-by-one fit and @ any other; value 3 with ESD 0.1 gives
                    // "@3{±0.1}".
                    if (!double.IsNaN(dictVariables[ic].ESD) && dictVariables[ic].ESD != 0)
                        newText = $"{(dictVariables[ic].OneByOneFit ? "!" : "@")}{dictVariables[ic].GetValue().ToString("G9", CultureInfo.InvariantCulture)}{{±{EsdText(dictVariables[ic])}}}";
                    else
                        newText = (dictVariables[ic].OneByOneFit ? "!" : "@") + dictVariables[ic].GetValue().ToString("G9", CultureInfo.InvariantCulture);

                    sinTextImplicitVariables = sinTextImplicitVariables.Remove(indexImpVar[index] + offset, dictVariables[ic].Length);
                    sinTextImplicitVariables = sinTextImplicitVariables.Insert(indexImpVar[index] + offset, newText);
                    offset += newText.Length - dictVariables[ic].Length;
                    index += 1;
                }
            }
        }

        pelreniaTextVariablesUpdated = sinTextImplicitVariables;
    }


    #endregion public method

    #region internal static method


    internal static string UserFormOfImplicit(ReadOnlySpan<char> token, bool oneByOne)
    {
        // Uses the text between the first { and the last }; without such a pair the token comes
        // back unchanged.
        var leftToken = token.IndexOf('{');
        var righttoken = token.LastIndexOf('}');
        if (leftToken < 0 || righttoken <= leftToken)
            return token.ToString();

        string prefix = oneByOne ? "!" : "@";

        var inner = token.Slice(leftToken + 1, righttoken - leftToken - 1);
        // E.g. token "x{2.5±0.1}" with oneByOne false gives "@2.5{±0.1}"; without ± the inner text
        // gets only the prefix, as in "@2.5".
        var pivot = inner.IndexOf('±');
        if (pivot >= 0)
            return $"{prefix}{inner.Slice(0, pivot)}{{{inner.Slice(pivot)}}}";

        return prefix + inner.ToString();
    }


    internal static string EsdText(Variable variable)
    {
        // ESD goes to two significant digits; when ESDCorrected is finite and positive the ratio
        // to that rounded ESD is appended, e.g. ESD 0.0123 prints "0.012" and corrected 0.024
        // gives "0.012*2".
        string esd = variable.ESD.ToString("G2", CultureInfo.InvariantCulture);
        double corrected = variable.ESDCorrected;
        if (!double.IsFinite(corrected) || corrected <= 0)
            return esd;

        // Parsing the rounded text back makes the factor relative to the printed ESD rather than
        // the unrounded one.
        double esd_ = double.Parse(esd, CultureInfo.InvariantCulture);
        if (!double.IsFinite(esd_) || esd_ <= 0)
            return esd;

        return esd + "*" + (corrected / esd_).ToString("G2", CultureInfo.InvariantCulture);
    }


    #endregion internal static method
}
