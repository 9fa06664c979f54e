namespace Pelrenia.Results.Text;

/// <summary>
/// How a property of the results is written: the label shown instead of its identifier, its unit and a comment
/// </summary>
public class ResultLabelInfoModel
{
    public string Identifier { get; set; } = string.Empty;

    public string? NewIdentifier { get; set; }

    public string? Unit { get; set; }

    public string? Comment { get; set; }
}
