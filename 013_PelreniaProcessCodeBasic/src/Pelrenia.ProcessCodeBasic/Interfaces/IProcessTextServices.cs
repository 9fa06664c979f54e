namespace Pelrenia.ProcessCodeBasic;

public interface IProcessTextServices
{
    CancelTextOperation cancelTextOperation { get; }

    string GetArrayIndex(in string sin, int offSet);

    ProcessTextServices.NodeType GetBin1(in string sin, ref int offSet);

    ProcessTextServices.NodeType GetBin2(string sin, ref int offSet);

    ProcessTextServices.NodeType GetBin3(in string sin, ref int offSet);

    string GetIdentifier(in string sin, int offSet, bool isVariable);

    (string, string) GetNumberEsdParameter(string sin);

    (string, string, string) GetNumberEsdFactorParameter(string sin);

    int IndexEsdFactor(in string sin, int offSet);

    string GetEsdFactor(in string sin, int offSet);

    (string, string) SplitEsdFactor(string esdText);

    bool HasCorrectedEsd(string sin);

    string GetParenthesesValue(in string sin, int offSet);

    (ProcessTextServices.NodeType, string) GetUni(in string sin, ref int offSet);

    void GoStartLine(in string sin, ref int offSet, bool isFarward);

    void GoToNextNoBlankLine(in string sin, ref int offSet, bool isCommentBlank);

    int IndexArrayFloat(in string sin, int offSet, bool isFarward);

    int IndexAttribution(in string sin, ref int offSet, bool isFarward, char finished);

    int IndexBraces(in string sin, int offSet, bool isFarward);

    int IndexBrackets(in string sin, int offSet, bool isFarward);

    int IndexFixedNumber(in string sin, int offSet, bool isFarward);

    int IndexFunction(in string sin, int offSet, bool isFarward);

    int IndexIdentifier(in string sin, int offSet, bool isFarward, bool isVariable);

    int IndexInteger(in string sin, int offSet, bool isFarward);

    int IndexMinOrMax(in string sin, int offSet, bool isForward);

    int IndexNumber(in string sin, int offSet, bool isFarward);

    int IndexParentheses(in string sin, int offSet, bool isFarward);

    int IndexString(string sin, int offSet, bool isFarward);

    int IndexVariableImplicit(string sin, int offSet, bool isFarwad);

    int IndexVariableImplicitInOriginalForm(string sin, int offSet, bool isFarwad);

    bool IsEndLine(in string sin, int offSet, bool isFarward);

    bool IsEndLineChar(char check);

    bool IsIdentifierChar(char check);

    bool IsInComment(in string sin, int offSet);

    bool IsLineBlanck(in string sin, int offSet, bool isCommentBlank);

    bool IsLineComment(in string sin, int offSet);

    bool IsWhiteSpace(char check);

    void SetCancelTextOperation(CancelTextOperation cancel);

    void SkipEndLine(in string sin, ref int offSet, bool isFarward);

    void SkipWhiteSpace(in string sin, ref int offSet, bool isFarward);

    string VerifyOpenCloseBrackets(string parameter);

    bool WhiteSpace(in string sin, ref int offSet, bool isFarward);
}
