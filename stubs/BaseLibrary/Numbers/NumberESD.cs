// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Numbers;

/// <summary>
/// A refined value with its estimated standard deviation (esd) and its corrected esd, written as
/// crystallographers do: 1.234(5), or 1.234(5)[7] with a corrected esd.
/// The default (and <c>new NumberESD()</c>) holds no value: Value, ESD and ESDCorrected read NaN.
/// </summary>
public readonly struct NumberESD
{
    private readonly double value, esd, esdCorrected;
    private readonly bool hasEsd, hasEsdCorrected;

    public NumberESD(double value, double esd) : this(value, esd, null, null)
    {
    }

    public NumberESD(double value, string format) : this(value, double.NaN, format, null)
    {
    }

    public NumberESD(double value, double esd, string format) : this(value, esd, format, null)
    {
    }

    /// <param name="text">The text of the node (formula) the value comes from.</param>
    public NumberESD(double value, double esd, string format, string text)
    {
        this.value = value;
        this.HasValue = !double.IsNaN(value);
        this.esd = esd;
        this.hasEsd = true;
        this.Format = format;
        this.Text = text;
    }

    public double Value => this.HasValue ? this.value : double.NaN;

    public double ESD => this.hasEsd ? this.esd : double.NaN;

    public double ESDCorrected
    {
        get => this.hasEsdCorrected ? this.esdCorrected : double.NaN;
        init
        {
            this.esdCorrected = value;
            this.hasEsdCorrected = true;
        }
    }

    public string Format { get; }

    public string Text { get; }

    public bool HasValue { get; }

    /// <summary>The value with its esd in parentheses (and corrected esd in brackets); null without a value.</summary>
    public string NumberText => this.HasValue ? NumbersMethods.DoubleResultText(this.Value, this.ESD, this.ESDCorrected, this.Format) : null;

    public NumberESD WithCorrectedEsd(double esdCorrected) => this with { ESDCorrected = esdCorrected };

    public static implicit operator double(NumberESD number) => number.Value;

    public override string ToString() => this.NumberText ?? "-";
}
