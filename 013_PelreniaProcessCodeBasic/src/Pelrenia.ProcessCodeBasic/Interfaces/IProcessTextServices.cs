/*
 * Declares a contract for scanning text from a character offset, which most members take. Members
 * taking the offset by ref can move the caller's position. Those taking it by value return their
 * result instead. The cancellation object is read-only here and is replaced only through
 * SetCancelTextOperation.
 */
namespace Pelrenia.ProcessCodeBasic;

public interface IProcessTextServices
{
    CancelTextOperation cancelTextOperation { get; }

    string GetArrayIndex(in string sin, int offSet);

    /// <summary>
    /// GetBin1 and GetBin3 take the text as in, while GetBin2 takes it by value. For a string, this
    /// only affects whether the implementation may reassign its parameter, so callers pass the same
    /// arguments to all three.
    /// </summary>
    ProcessTextServices.NodeType GetBin1(in string sin, ref int offSet);

    ProcessTextServices.NodeType GetBin2(string sin, ref int offSet);

    ProcessTextServices.NodeType GetBin3(in string sin, ref int offSet);

    string GetIdentifier(in string sin, int offSet = 0, bool isVariable = true);

    (string, string) GetNumberEsdParameter(string sin);

    (string, string, string) GetNumberEsdFactorParameter(string sin);

    int IndexEsdFactor(in string sin, int offSet);

    string GetEsdFactor(in string sin, int offSet);

    (string esdText, string factorText) SplitEsdFactor(string esdText);

    bool HasCorrectedEsd(string sin);

    string GetParenthesesValue(in string sin, int offSet);

    (ProcessTextServices.NodeType, string) GetUni(in string sin, ref int offSet);

    void GoStartLine(in string sin, ref int offSet, bool isFarward = true);

    void GoToNextNoBlankLine(in string sin, ref int offSet, bool isCommentBlank = true);

    int IndexArrayFloat(in string sin, int offSet, bool isFarward = true);

    /// <summary>
    /// Unlike the other Index members, this one takes the offset by ref and also returns an int.
    /// Its direction and finishing character have no defaults.
    /// </summary>
    int IndexAttribution(in string sin, ref int offSet, bool isFarward, char finished);

    int IndexBraces(in string sin, int offSet, bool isFarward = true);

    int IndexBrackets(in string sin, int offSet, bool isFarward = true);

    int IndexFixedNumber(in string sin, int offSet, bool isFarward = true);

    int IndexFunction(in string sin, int offSet, bool isFarward = true);

    /// <summary>
    /// Both flags must be given here, whereas GetIdentifier defaults isVariable to true.
    /// </summary>
    int IndexIdentifier(in string sin, int offSet, bool isFarward, bool isVariable);

    int IndexInteger(in string sin, int offSet, bool isFarward = true);

    int IndexMinOrMax(in string sin, int offSet, bool isForward = true);

    int IndexNumber(in string sin, int offSet, bool isFarward = true);

    int IndexParentheses(in string sin, int offSet, bool isFarward = true);

    int IndexString(string sin, int offSet, bool isFarward = true);

    int IndexVariableImplicit(string sin, int offSet, bool isFarwad = true);

    int IndexVariableImplicitInOriginalForm(string sin, int offSet, bool isFarwad = true);

    bool IsEndLine(in string sin, int offSet, bool isFarward = true);

    bool IsEndLineChar(char check);

    bool IsIdentifierChar(char check);

    bool IsInComment(in string sin, int offSet);

    bool IsLineBlanck(in string sin, int offSet, bool isCommentBlank = true);

    bool IsLineComment(in string sin, int offSet);

    bool IsWhiteSpace(char check);

    void SetCancelTextOperation(CancelTextOperation cancel);

    void SkipEndLine(in string sin, ref int offSet, bool isFarward = true);

    void SkipWhiteSpace(in string sin, ref int offSet, bool isFarward = true);

    string VerifyOpenCloseBrackets(string parameter);

    /// <summary>
    /// Returns a bool while moving the offset by ref, where SkipWhiteSpace returns nothing.
    /// </summary>
    bool WhiteSpace(in string sin, ref int offSet, bool isFarward = true);
}
