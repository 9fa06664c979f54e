/*
 * Writes one reflection result as a tab-separated row, followed by its nested general-objects
 * results indented one level. The row has a fixed block of columns, then optional size and strain
 * columns that are present only when set, then one column per site. Dependencies come from
 * constructor arguments or the shared constant container. The nested formatter must be the
 * concrete ResultsObjectsGeneralText type. The interface method delegates to the overload with a
 * site count of zero.
 */
using System.Text;
using System.Globalization;
using BaseLibrary.Numbers;
using BaseLibrary.DependencyInjection;
using Pelrenia.Objects;

namespace Pelrenia.Results.Text;

public class ResultsReflectionText : IResultsText<ResultsReflection>
{
    /// <summary>
    /// Convert pelrenia variables to C# variables and text documents and the other way around
    /// </summary>
    protected static readonly PelreniaTextServices pelreniaServices = new();
    
    /// <summary>
    /// Format numbers
    /// </summary>
    private readonly INumberServices numberServices;

    /// <summary>
    /// Text of the general objects results nested within the reflection results
    /// </summary>
    private readonly IResultsText<ResultsObjectsGeneral> resultsObjectsGeneral;


    /// <summary>
    /// Format result text
    /// </summary>
    private static readonly char[] trimChar = [' ', '\r', '\n', '\t'];

    /// <summary>
    /// Results reflection text constructor
    /// </summary>
    public ResultsReflectionText(INumberServices? numberServices = null,
        IResultsText<ResultsObjectsGeneral>? resultsObjectsGeneralText = null)
    {
        this.numberServices = numberServices ??
                              Locator.ConstantContainer.Resolve<INumberServices>() ??
                              throw new ArgumentNullException(nameof(numberServices));


        this.resultsObjectsGeneral = resultsObjectsGeneralText ??
                                     Locator.ConstantContainer.Resolve<IResultsText<ResultsObjectsGeneral>>() ??
                                     throw new ArgumentNullException(nameof(resultsObjectsGeneralText));

        // Only the concrete general-objects formatter is accepted, so any other implementation
        // causes InvalidCastException at construction.
        if (this.resultsObjectsGeneral is not ResultsObjectsGeneralText)
            throw new InvalidCastException(nameof(this.resultsObjectsGeneral));
    }


        
    /// <summary>
    /// Get result text as a string (e.g. write to disk)
    /// </summary>
    /// <param name="iresults"></param>
    /// <returns></returns>
    public string GetResultText(ResultsReflection iresults)
    {
        // With a site count of zero the row gets no site columns.
        return GetResultText(iresults, 0);
    }

    /// <summary>
    /// Get result text including sub-result-text as a string (e.g. write to disk), with one column
    /// per site giving the share of that site in percent.
    /// </summary>
    /// <param name="iresults"></param>
    /// <param name="siteCount"></param>
    /// <returns></returns>
    public string GetResultText(ResultsReflection iresults, int siteCount)
    {
        // A null reflection throws before any text is built.
        var result = iresults ?? throw new ArgumentNullException(nameof(iresults));
        var stringBuilder = new StringBuilder();

        // check mark or space marks user defined reflections
        var isUser = result.IsUserDefined ? "√" : " ";

        
        
        // Nullable H, K, L and Multiplicity print "-" when absent. Otherwise they use the
        // invariant culture, so the output does not depend on the machine locale.
        var h = result.H == null ? "-" : result.H.Value.ToString(CultureInfo.InvariantCulture);
        var k = result.K == null ? "-" : result.K.Value.ToString(CultureInfo.InvariantCulture);
        var l = result.L == null ? "-" : result.L.Value.ToString(CultureInfo.InvariantCulture);
        var multiplicity = result.Multiplicity == null ? "-" : result.Multiplicity.Value.ToString(CultureInfo.InvariantCulture);

        var dText = result.D.NumberText;
        var twoThetaText = result.TwoTheta.NumberText;
        var fText = result.F.NumberText;
        var f2Text = result.F2.NumberText;
        var absText = result.Absorption.NumberText;
        var pText = result.Polarization.NumberText;
        var mPText = result.MultPO.NumberText;
        var yText = result.Y.NumberText;

        var iText = result.I.NumberText;
        var fwhmText = result.ProfileTotal.Fwhm.NumberText;
        var betaText = result.ProfileTotal.Beta.NumberText;
        // Prefer the IObsNumber text. If it is null, fall back to the raw IObs value with six
        // significant digits, or "-" when IObs is NaN or infinite.
        var iObsText = result.IObsNumber.NumberText ?? (double.IsFinite(result.IObs) ? result.IObs.ToString("G6", CultureInfo.InvariantCulture) : "-");
        var iCalcText = result.ICalcNumber.NumberText ?? (double.IsFinite(result.ICalcInRange) ? result.ICalcInRange.ToString("G6", CultureInfo.InvariantCulture) : "-");
        // Fallback relative difference (IObs - ICalcInRange) / ICalcInRange with five significant
        // digits. It is written only when ICalcInRange is positive and IObs is finite. For
        // example, IObs 110 and ICalcInRange 100 give "0.1".
        var deltaIText = result.DeltaNumber.NumberText ?? (result.ICalcInRange > 0 && double.IsFinite(result.IObs)
            ? ((result.IObs - result.ICalcInRange) / result.ICalcInRange).ToString("G5", CultureInfo.InvariantCulture)
            : "-");
        // Two fixed decimals, for example 12.345 becomes "12.35". A NaN or infinite value becomes
        // "-".
        var f2ObsText = double.IsFinite(result.F2Obs) ? result.F2Obs.ToString("F2", CultureInfo.InvariantCulture) : "-";
        var zeroText = result.Zero.NumberText ?? "-";
        var displacementText = result.Displacement.NumberText ?? "-";
        var shiftText = result.ShiftPeak.NumberText ?? "-";

        // Twenty-five fixed columns in this order. string.Join writes any null entry as empty
        // text, so the column count stays the same.
        stringBuilder.Append(string.Join('\t',
            result.Count,
            isUser,
            h,
            k,
            l,
            multiplicity,
            dText,
            zeroText,
            displacementText,
            shiftText,
            twoThetaText,  // 2THETA
            fText,     // |F|
            f2Text,    // F^2
            absText,     // ABS
            pText,      // POL
            mPText,       // M*P*O'OPM
            yText,      // Y
            iText,      // I  - relative intensity in the powder pattern
            result.IRelative.NumberText,  // I - circle
            iObsText,      // Iobs
            iCalcText,  // Icalc
            deltaIText,  // DI
            f2ObsText,  // F2obs
            fwhmText,    // FWHM
            betaText    // Beta
        ));

        // These four columns are appended only when their value is not NaN. Rows can therefore
        // differ in width, and later site columns shift accordingly.
        if (!NumbersMethods.IsNaN(result.Size.Value)) stringBuilder.Append($"\t{result.Size.NumberText}");
        if (!NumbersMethods.IsNaN(result.ApparentSize.Value)) stringBuilder.Append($"\t{result.ApparentSize.NumberText}");
        if (!NumbersMethods.IsNaN(result.StrainRMS.Value)) stringBuilder.Append($"\t{result.StrainRMS.NumberText}");
        if (!NumbersMethods.IsNaN(result.StrainMax.Value)) stringBuilder.Append($"\t{result.StrainMax.NumberText}");

        // Exactly siteCount columns are written, even when SiteContributions is null or shorter.
        // Missing or non-finite shares print "-". A share is shown as a signed percentage: 0.1234
        // gives "+12.3", -0.05 gives "-5.0", and 0 gives "0.0".
        for (var siteIndex = 0; siteIndex < siteCount; siteIndex++)
        {
            stringBuilder.Append('\t');
            stringBuilder.Append(
                result.SiteContributions is { } contributions &&
                siteIndex < contributions.Length &&
                double.IsFinite(contributions[siteIndex].Share)
                    ? (100d * contributions[siteIndex].Share).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)
                    : "-"
            );
        }
        // Each nested result goes on its own line, indented one level under the row.
        if (result.ProfilesObjects.Count > 0)
            for (var i = 0; i < result.ProfilesObjects.Count; i++)
            {
                stringBuilder.AppendLine();
                stringBuilder.Append(pelreniaServices.ChangeIndentation(
                    resultsObjectsGeneral.GetResultText(result.ProfilesObjects[i]), 1));
            }

        // Strips leading and trailing whitespace and line breaks from the finished text.
        return stringBuilder.ToString().Trim(trimChar);
    }
}
