/*
 * Stores the results for one fitted peak profile. It holds the direct and Fourier-transformed
 * curves as complex arrays and point lists, and the peak area, width and Beta as NumberESD values.
 * It also holds the fitted parameters with ParametersESD, and flags for cutoff, normalization and
 * the magnitude-phase form. Callers fill and read the members in any order. The only logic is the
 * Parameters setter calling a private method after it stores the new list.
 */
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelrenia.Results;
public class ResultsProfile : IResults
{
    /// <summary>
    /// Two slots, both zero on creation; nothing in this class reads or sets them.
    /// </summary>
    public int[] index = new int[2];

    public bool IsCutoff; // is this a profile with - side
    public bool IsCutoffFT; // is this a profile with - side FT

    public bool IsNormalizeIntensity;
    public bool IsNormalizeIntensityFT;

    public bool isMagPhase;     // is this the magnitude-phase type of the FT

    public double I0;        // I0 of intensity profile
    public double I0FT;      // I0 of FT complex
    public double AreaFT;    // Area of FT complex

    public double Radiation;
    public BaseLibrary.Numbers.NumberESD Area
    {
        get { return _area; }
        set { _area = value; }
    }
    public BaseLibrary.Numbers.NumberESD Fwhm
    {
        get { return _fwhm; }
        set { _fwhm = value; }
    }
    public BaseLibrary.Numbers.NumberESD Beta
    {
        get { return _beta; }
        set { _beta = value; }
    }
    private string _type;
    public string Type
    {
        get { return _type; }
        set { _type = value; }
    }
    private string _level;
    public string Level
    {
        get { return _level; }
        set { _level = value; }
    }
    /// <summary>
    /// The getter hands out the live list, so Add or Clear through it changes this object's data.
    /// The setter instead swaps the reference and then runs processParameters; code still holding
    /// the old list keeps that list.
    /// </summary>
    private List<double> _parameters = new List<double>();
    public List<double> Parameters
    {
        get { return _parameters; }
        set
        {
            _parameters = value;
            processParameters();
        }
    }
    private List<double> _parametersESD = new List<double>();
    public List<double> ParametersESD
    {
        get { return _parametersESD; }
        set { _parametersESD = value; }
    }

    /// <summary>
    /// Both complex arrays stay null until assigned, unlike the point lists below, which start
    /// empty.
    /// </summary>
    private Complex[] _yFT;
    public Complex[] YFT
    {
        get { return _yFT; }
        set
        {
            _yFT = value;
        }
    }
    private Complex[] _y;
    public Complex[] Y
    {
        get { return _y; }
        set { _y = value; }
    }

    private List<Point> _xY = new List<Point>();
    public List<Point> XY
    {
        get { return _xY; }
        set { _xY = value; }
    }
    private List<Point> _xYFT = new List<Point>();
    public List<Point> XYFT
    {
        get { return _xYFT; }
        set { _xYFT = value; }
    }
    private List<Point> _xYFTImaginary = new List<Point>();
    public List<Point> XYFTImaginary
    {
        get { return _xYFTImaginary; }
        set { _xYFTImaginary = value; }
    }

    private BaseLibrary.Numbers.NumberESD _area;      // Area of peak
    private BaseLibrary.Numbers.NumberESD _fwhm;      // Full width at half maximum of peak
    private BaseLibrary.Numbers.NumberESD _beta;      // Integrated width (Area/peak)

    /// <summary>
    /// Only Level is set, to an empty string; Type stays null, and the complex arrays and the
    /// NumberESD members keep their field defaults.
    /// </summary>
    public ResultsProfile()
    {
        Level = string.Empty;

    }
    private void processParameters()
    {
    }
}
