using NodeType = Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType;

namespace Pelrenia.Objects;

public partial class PelreniaTextServices
{
    /// <summary>
    /// Indexes a number parameter with its esd in braces ('1.234', '1.234{±0.005}').
    /// </summary>
    /// <returns>The index of its last character, negative when there is no number at <paramref name="offSet"/>.</returns>
    private int GetNumberInfo(in string sin, ref int offSet, ref NodeType type)
    {
        int last = processTextServices.IndexNumber(in sin, offSet);
        if (last < 0)
        {
            return -1;
        }

        int esd = processTextServices.IndexBraces(in sin, last + 1);
        if (esd >= 0)
        {
            last = esd;
        }

        type = NodeType.ParamFixedEcVariable;
        return last;
    }

    /// <summary>
    /// Indexes a refinable number as the user writes it ('@1.234', '!1.234{±0.005}').
    /// </summary>
    /// <returns>The index of its last character, negative when there is none at <paramref name="offSet"/>.</returns>
    private int GetVariableImplicitOriginalFormInfo(in string sin, ref int offSet, ref NodeType type)
    {
        int last = processTextServices.IndexVariableImplicitInOriginalForm(sin, offSet);
        if (last < 0)
        {
            return -1;
        }

        type = NodeType.ParamImplicitVariableOriginal;
        return last;
    }

    /// <summary>
    /// Reads the fixed number or the refinable number at <paramref name="offSet"/>, gives its text and moves
    /// <paramref name="offSet"/> to the next token.
    /// </summary>
    /// <returns>The index of its last character, negative (and type None) when there is none.</returns>
    private int IndexNumberOrVariableImplicity(in string sin, ref int offSet, ref NodeType type, ref string valueVariableImplicit)
    {
        int start = offSet;
        type = NodeType.None;
        valueVariableImplicit = null;

        int last = GetNumberInfo(in sin, ref offSet, ref type);
        if (last < 0)
        {
            last = GetVariableImplicitOriginalFormInfo(in sin, ref offSet, ref type);
        }

        if (last < 0)
        {
            type = NodeType.None;
            return last;
        }

        valueVariableImplicit = sin.Substring(start, last - start + 1);
        offSet = last + 1;
        processTextServices.SkipWhiteSpace(in sin, ref offSet);
        return last;
    }
}
