/*
 * Checks the script reader and a handful of core services. The reader tests cover how a script
 * line splits into typed parameter spans and which property type each span gives, and how the
 * fit/fix toggle rewrites the number under the cursor. The service tests cover how error codes map
 * to messages and are stored, how written atom names are put into table form, how esds propagate
 * over a covariance, and how terminal text is indented and reported. Some tests run a whole script
 * through ProgramRun or DataTests.Run and check the results text or the interpreter's errors. The
 * others call the services directly.
 */
using Pelrenia.Basic;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Xunit;
using NodeType = Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType;

namespace Pelrenia.Tests;

/// <summary>
/// The script reader's token kinds and the property types they give, the fit/fix toggle of numbers,
/// the error catalogue, atom names and the esd propagation.
/// </summary>
public class CoreTests
{
    [Fact]
    public void ParametersOfALine_GiveTheTypesTheObjectsCheck()
    {
        var text = new PelreniaTextServices();
        // Seven parameters follow the word Cell, one of each written form: a quoted string, a
        // $-prefixed value with braces, a parenthesised expression, two bare words, and two
        // numbers, one of them with an esd in braces.
        const string line = "Cell \"F m -3 m\" $1{5.641} (1 / 2) true Marquardt 3 0.5{±0.01}";

        // The first word gives no span, so the seven kinds asserted below match the seven
        // parameters one by one.
        var spans = text.EnumerateParameterSpans(line);
        var kinds = spans.Select(s => s.Type).ToArray();
        Assert.Equal(new[] { NodeType.String, NodeType.VariableImplicit, NodeType.Parentheses, NodeType.Variable,
            NodeType.Variable, NodeType.Number, NodeType.Number }, kinds);

        // The property type depends on both the span kind and its text. The two Variable spans
        // give Boolean for true and Enumerator for Marquardt. The two Number spans give Integer
        // for 3 and Decimal for 0.5{±0.01}. The implicit variable and the parenthesised expression
        // both give Decimal.
        var types = spans.Select(s => PropertyBase.DefinePropertyType(s.Type, line.Substring(s.Offset, s.Length))).ToArray();
        Assert.Equal(new PropertyType?[] { PropertyType.String, PropertyType.Decimal, PropertyType.Decimal,
            PropertyType.Boolean, PropertyType.Enumerator, PropertyType.Integer, PropertyType.Decimal }, types);
    }

    /// <summary>
    /// Each cursor sits inside the last token of its line; in "Scale 0.002", index 8 falls on the
    /// second 0 of 0.002. The returned text is that token alone, with @ added or removed and any
    /// esd in braces kept.
    /// </summary>
    [Theory]
    [InlineData("Scale 0.002", 8, "@0.002")]
    [InlineData("Scale @0.002{±0.0001}", 9, "0.002{±0.0001}")]
    [InlineData("Cell 5.6 @5.641", 12, "5.641")]
    public void FitFixNumber_TogglesTheNumberUnderTheCursor(string sin, int cursor, string expected)
    {
        var text = new PelreniaTextServices();
        int start = cursor, end = cursor;
        // start and end come back by ref, widened to the token. Only end is checked, and since
        // each token ends the line, it must be the last index.
        Assert.Equal(expected, text.FitFixNumber(sin, ref start, ref end));
        Assert.Equal(sin.Length - 1, end);
    }

    [Fact]
    public void StringWithTwoSlashes_KeepsItsLabel()
    {
        // Puts // inside the phase label of the bundled script, so the test fails if the reader
        // cuts the quoted string at the slashes.
        var sin = ProgramRun.CopyTestScript("slashes", s => s.Replace("Phase \"NaCl\"", "Phase \"Na//Cl\""));
        ProgramRun.Run(sin, "-I", "-r", "-n");
        Assert.Contains("Label Phase: Na//Cl", ProgramRun.ResultsText(sin));
    }

    [Theory]
    [InlineData("smax = 0.002\nsc = (smax * 1)\n", "(sc)")]
    [InlineData("a = @0.002min 0.001 max0.01\n", "(a)")]
    public void LimitKeywords_AreWholeWords(string variables, string scale)
    {
        // Inserts the variable lines before Calculation and sets Scale to the expression that uses
        // them. The first case names variables smax and sc, which hold max inside a longer word,
        // and the second writes min spaced and max glued to its number. Neither run may report
        // ERRORS found.
        var sin = ProgramRun.CopyTestScript("limits", s => s.Replace("Calculation\n", variables + "Calculation\n").Replace("Scale @0.002", "Scale " + scale));
        Assert.DoesNotContain("ERRORS found", ProgramRun.Run(sin, "-I", "-n"));
    }

    [Fact]
    public void ImplicitVariableAtTheEndOfTheScript_GivesTheParameterError()
    {
        // Chebyshev $12 is the last text of the script, with no line break after it; exactly one
        // error, code 1132, must come back.
        var (interpreter, _) = DataTests.Run("DataSimulation\n\tInterval 10 90 1\n\tChebyshev $12", 'I');
        Assert.Equal(new[] { 1132 }, interpreter.GetErrors().Select(e => e.Code));
    }

    [Fact]
    public void EnumeratorNames_AcceptEveryWrittenForm()
    {
        // lm gives Marquardt and DistributionLognormal gives Lognormal, so short and prefixed
        // names both resolve. An unknown name returns Null as a value, and IsEnumeratorProperty
        // accepts spherical in lower case.
        Assert.Equal(EnumeratorProperty.Marquardt, EnumeratorPropertyExtensions.GetEnumeratorProperty("lm"));
        Assert.Equal(EnumeratorProperty.Lognormal, EnumeratorPropertyExtensions.GetEnumeratorProperty("DistributionLognormal"));
        Assert.Equal(EnumeratorProperty.Null, EnumeratorPropertyExtensions.GetEnumeratorProperty("NoSuchShape"));
        Assert.True(EnumeratorPropertyExtensions.IsEnumeratorProperty("spherical"));
    }

    [Fact]
    public void ErrorCatalogue_DescribesCodesAndMisplacedObjects()
    {
        // A code with no entry, such as 9999, gives an empty description rather than a default
        // text.
        Assert.Equal("Value is outside the allowed limits", ErrorMethods.GetErrorDescription((int)PelreniaErrorCode.E2220_ValueOutsideRange));
        Assert.Equal("", ErrorMethods.GetErrorDescription(9999));

        // GetObjectsError returns a code and a message for a first word. An unknown word gives
        // FirstWordNotRecognized, while Cycles gives WrongParentalRelationship with a message that
        // names Calculation.
        var (unknown, _) = ErrorMethods.GetObjectsError("Foo");
        Assert.Equal((int)PelreniaErrorCode.FirstWordNotRecognized, unknown);
        var (misplaced, message) = ErrorMethods.GetObjectsError("Cycles");
        Assert.Equal((int)PelreniaErrorCode.WrongParentalRelationship, misplaced);
        Assert.Contains("Calculation", message);
        Assert.Contains("Cycles", ErrorMethods.GetSyntaxError("Cycles", "Calculation"));

        // Read fills MessageError from the catalogue by code, so an error written with code 2220
        // carries the same description as checked above; Clear then leaves a count of zero.
        var store = new ErrorStore();
        store.Write(12, 2220, "Cell", "a < 0", null);
        Error error = Assert.Single(store.Read());
        Assert.Equal("Value is outside the allowed limits", error.MessageError);
        store.Clear();
        Assert.Equal(0, store.Count);
    }

    [Theory]
    [InlineData("Fe+2", "FE2+")]
    [InlineData("Fe2+", "FE2+")]
    [InlineData("o-", "O1-")]
    [InlineData("Na", "NA")]
    public void AtomNames_TakeTheChargeOrderOfTheScatteringTables(string written, string table)
    {
        // Written charges become the upper-case element, then the number, then the sign. Fe+2 and
        // Fe2+ both give FE2+, o- gives O1- with the charge 1 written out, and a neutral Na gives
        // NA. Each result must pass the format check.
        Assert.Equal(table, Basic.Atoms.CorrectNOXSignOrder(written, true));
        Assert.True(Basic.Atoms.CheckAtomNameFormat(table));
    }

    [Fact]
    public void VoidAtom_IsVa()
    {
        // Lower-case va counts as the void symbol and V does not; Fe+2, with its sign before the
        // number, fails the format check that FE2+ passes.
        Assert.True(Basic.Atoms.IsVoidSymbol("va"));
        Assert.False(Basic.Atoms.IsVoidSymbol("V"));
        Assert.False(Basic.Atoms.CheckAtomNameFormat("Fe+2"));
    }

    [Fact]
    public void Esd_IsPropagatedOverTheCovariance()
    {
        // No covariance: each term counts with its own esd.
        var alone = EsdPropagation.Propagate([new EsdTerm(EsdPropagation.NoKey, 2, 0.1, 0.2)], null, null);
        // One term with no covariance key: Esd 0.2 is 2 × 0.1 and EsdCorrected 0.4 is 2 × 0.2, so
        // the second argument scales both the plain esd and the corrected esd.
        Assert.Equal(0.2, alone.Esd, 12);
        Assert.Equal(0.4, alone.EsdCorrected, 12);

        // g' V g with the off-diagonal covariance.
        var covariance = new ParameterCovariance([1, 2], [true, true], [[0.01, 0.005], [0.005, 0.04]], 0.99);
        EsdTerm[] terms = [new EsdTerm(1, 1, 0.1, 0.1), new EsdTerm(2, 2, 0.2, 0.2)];
        // With g = (1, 2) from the terms, g' V g = 1·0.01 + 2·1·2·0.005 + 4·0.04 = 0.01 + 0.02 +
        // 0.16 = 0.19. The diagonal of V equals the squared esds 0.1 and 0.2.
        Assert.Equal(0.19, EsdPropagation.Variance(terms, covariance), 12);
    }

    [Fact]
    public void Terminal_IndentsByLevelAndNotifies()
    {
        var sink = new DiagnosticsSink();
        string? reported = null;
        // The callback stores the Terminal text of each report as soon as Report is called.
        sink.SetNotifierIfNull(new SyncProgress(a => reported = a.Terminal));
        // Level 2 gives two tabs before the text and a line end after it. The report must carry
        // exactly the terminal text read back.
        sink.TerminalWrite(2, "Cycle 1");
        Assert.Equal("\t\tCycle 1" + Environment.NewLine, sink.TerminalRead());
        Assert.Equal(sink.TerminalRead(), reported);
    }

    /// <summary>
    /// Report calls the action directly, so the value has arrived before the next assertion.
    /// Progress&lt;T&gt; would instead post it through a synchronization context.
    /// </summary>
    private sealed class SyncProgress(Action<PelreniaProgressArgument> report) : IProgress<PelreniaProgressArgument>
    {
        public void Report(PelreniaProgressArgument value) => report(value);
    }
}
