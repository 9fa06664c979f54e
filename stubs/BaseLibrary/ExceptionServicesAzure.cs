// Stand-in for the maker's BaseLibrary (not available from any registry). The original sends the report to
// Azure Application Insights; this stand-in reaches no server: it writes the report to the standard error stream.
namespace BaseLibrary;

public class ExceptionServicesAzure : IExceptionServices
{
    private readonly string[] tags;

    public ExceptionServicesAzure(string instrumentationKey, string[] tags, ExceptionDetailsServices details, HTTPServices http)
    {
        this.tags = tags;
    }

    public void SendException(Exception exception, bool isFatal, string extraContent, string osVersion)
    {
        var report = new System.Text.StringBuilder();
        report.AppendLine($"[{string.Join(", ", this.tags ?? [])}] {(isFatal ? "fatal " : "")}exception report{(string.IsNullOrEmpty(osVersion) ? "" : " (" + osVersion + ")")}:");
        report.AppendLine(exception?.ToString());
        if (!string.IsNullOrEmpty(extraContent))
            report.AppendLine(extraContent);
        Console.Error.Write(report.ToString());
    }
}
