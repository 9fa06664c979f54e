using System.Globalization;
using System.Text;
using BaseLibrary.Numbers;
using BaseLibrary.DependencyInjection;
using BaseLibrary.Text;

namespace Pelrenia.Results.Text;

public class ResultsAtomText : IResultsText<ResultsAtom>
{
    /// <summary>
    /// Format numbers
    /// </summary>
    private readonly INumberServices numberServices;

    /// <summary>
    /// Text of the general objects results
    /// </summary>
    private readonly IResultsText<ResultsObjectsGeneral> resultsObjectsParametersText;

    /// <summary>
    /// Results atom text constructor
    /// </summary>
    /// <param name="numberServices"></param>
    /// <param name="resultsObjectsGeneralText"></param>
    public ResultsAtomText(INumberServices? numberServices = null,
        IResultsText<ResultsObjectsGeneral>? resultsObjectsGeneralText = null)
    {
        this.numberServices = numberServices ??
                              Locator.ConstantContainer.Resolve<INumberServices>() ??
                              throw new ArgumentNullException(nameof(numberServices));

        this.resultsObjectsParametersText = resultsObjectsGeneralText ??
                                            Locator.ConstantContainer.Resolve<IResultsText<ResultsObjectsGeneral>>() ??
                                            throw new ArgumentNullException(nameof(resultsObjectsGeneralText));

        if (this.resultsObjectsParametersText is not ResultsObjectsGeneralText)
            throw new InvalidCastException(nameof(this.resultsObjectsParametersText));
    }

    /// <summary>
    /// One row of the atoms table: Type, Label, Mult, Wyck, Symm, x, y, z, Occupation, Uiso, fn1, fn2
    /// </summary>
    public string GetResultText(ResultsAtom iresults)
    {
        var atom = iresults ?? throw new ArgumentNullException(nameof(iresults));

        return string.Join("\t",
            atom.Type,
            string.IsNullOrWhiteSpace(atom.Label) ? "-" : atom.Label,
            atom.Multiplicity.ToString(CultureInfo.InvariantCulture),
            atom.Wyckoff.IsNone() ? "-" : atom.Wyckoff.ToString(),
            atom.Symmetry.IsNullOrWhiteSpace() ? "-" : atom.Symmetry,
            Text(atom.X), Text(atom.Y), Text(atom.Z), Text(atom.Occupation), Text(atom.Uiso), Text(atom.Fn1), Text(atom.Fn2));
    }

    /// <summary>
    /// The atom label followed by the fractional coordinates of every position of the atom in the cell, one line each
    /// </summary>
    public string GetAllPositionText(ResultsAtom atom)
    {
        if (atom == null) throw new ArgumentNullException(nameof(atom));

        var stringBuilder = new StringBuilder(atom.DisplayLabel + ": " + atom.AllPositions.Length);

        foreach (var position in atom.AllPositions)
        {
            stringBuilder.AppendLine();
            stringBuilder.Append("\t" + string.Join("\t", position.Select(x => x.ToString("F6", CultureInfo.InvariantCulture))));
        }

        return stringBuilder.ToString();
    }

    private static string Text(NumberESD? number) => number?.NumberText ?? "-";
}
