/*
 * Holds one radiation component of a fit: its Lambda and Intensity as NumberESD values, plus a
 * list of general result objects. It renders the two numbers as one text line.
 */
using BaseLibrary.Numbers;
using BaseLibrary.Text;
using System.Collections.Generic;

namespace Pelrenia.Results;
public class ResultsRadiation : IResults
{
    public List<ResultsObjectsGeneral> ProfilesObjects { get; set; } = new List<ResultsObjectsGeneral>();

    private BaseLibrary.Numbers.NumberESD _lambda;

    public BaseLibrary.Numbers.NumberESD Lambda
    {
        get { return _lambda; }
        set { _lambda = value; }
    }
    private BaseLibrary.Numbers.NumberESD _intensity;

    public BaseLibrary.Numbers.NumberESD Intensity
    {
        get { return _intensity; }
        set { _intensity = value; }
    }

    public ResultsRadiation()
    {

    }
    public string RadiationText
    {
        get { return GetText(); }
    }
    /// <summary>
    /// Rebuilt on every read of RadiationText, e.g. number texts "1.54" and "0.5" give "λ 1.54Å, I
    /// 0.5".
    /// </summary>
    private string GetText()
    {
        string result = string.Empty;
        result += "λ " + Lambda.NumberText + "Å, I " + Intensity.NumberText;
        return result;
    }

}
