/*
 * Declares a contract for text operations on source strings: most take and return strings, several
 * take start and end offsets by ref so the call can move the caller's range, and some read text
 * into ObjectFields or VariableFields lists. Only one member has a body here; every other member
 * must come from an implementing class.
 */
using BaseLibrary.Numbers;

namespace Pelrenia.Objects;

public interface IPelreniaTextServices {
  Pelrenia.ProcessCodeBasic.IProcessTextServices ProcessTextServices { get; }
  string AddFirstLineNeedVerifyIdentifiersToClipBoard( string text );
  string AddIndexToIdentifier( string identifier );
  string AdjustFormatting( string sin, bool isOnlyIndetantion );
  /// <summary>
  /// offSetI and offSetF are passed by ref, so after the call the caller's offsets may no longer
  /// match what it passed in.
  /// </summary>
  string ChangeIndentation( in string sin, ref int offSetI, ref int offSetF, int level, bool isDecrease );
  string ChangeIndentation( string sin, int level, bool? isTab = null );
  string Comment( in string sin, ref int offSetI, ref int offSetF, bool isUncomment );
  bool ContainIdentifier( in string sin, string find );
  string FitFixNumber( string sin, ref int offSetI, ref int offSetF );
  string FixDecimal( string sin, ref int offSetI, ref int offSetF );
  string GetFirstWordInLine( in string sin, int offSet );
  IReadOnlyList<ParameterSpan> EnumerateParameterSpans( in string sin );
  List<ObjectFields> GetObjects( in string sin, IPools Pools );
  string GetPelreniaText( List<ObjectFields> objects );
  /// <summary>
  /// Default body for implementers that do not declare this overload; it calls
  /// ObjectFields.ToPelreniaText directly rather than the one-argument GetPelreniaText. It is
  /// reached only through an IPelreniaTextServices reference.
  /// </summary>
  string GetPelreniaText( List<ObjectFields> objects, int level ) => ObjectFields.ToPelreniaText( objects, level );
  List<int> GetVarImplicitOffsets( string sin );
  /// <summary>
  /// Callers may leave out the offsets, which then arrive as int.MinValue, so an implementation
  /// must tell that value apart from a real offset.
  /// </summary>
  bool HasFitDecimal( in string sin, int offSetI = int.MinValue, int offSetF = int.MinValue );
  bool IsInString( in string sin, int offSet );
  bool? IsNumber( string sin, int offSet );
  bool NeedVerifyIdentifiersFromClipBoard( string text );
  ObjectFields ProcessObject( in string sin, ref int offSet, bool? isTab, IPools Pools );
  List<VariableFields> ReadVariableExplicit( string sin, IPools pools );
  List<VariableFields> ReadVariableExplicit( string sin );
  List<VariableFields> ReadVariableImplicit( string sin, IPools pools );
  string ReplaceParameterTokens( string text,
    IReadOnlyList<(int Line, int Order, string Value)> edits );
  string RewriteUisoUanisDirectives( string originalText,
    IReadOnlyList<(int Line, string Value)> toUanisEdits,
    IReadOnlyList<(int Line, string Value)> toUisoEdits,
    IReadOnlyList<int> linesToDelete );
  string RewriteUisoToUanis( string originalText,
    IReadOnlyList<(int Line, string Value)> atomEdits,
    IReadOnlyList<int> directiveLines );
  string RewriteUanisToUiso( string originalText,
    IReadOnlyList<(int Line, string Value)> atomEdits,
    IReadOnlyList<int> linesToDelete );
  void SetCancelTextOperation( Pelrenia.ProcessCodeBasic.CancelTextOperation cancel );
  string TransformVariableImplicit( string sin, List<int> Lines );
}
