// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary;

/// <summary>Generic operation status: success flag, message, exception, code and a payload.</summary>
public class GOSResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public Exception Exception { get; set; }
    public int Code { get; set; }
    public object Object { get; set; }

    public GOSResult(bool success) => this.Success = success;

    public GOSResult(bool success, string message) : this(success) => this.Message = message;

    public GOSResult(bool success, Exception exception, string message) : this(success, message) => this.Exception = exception;

    public GOSResult(bool success, Exception exception, string message, int code, object obj) : this(success, exception, message)
    {
        this.Code = code;
        this.Object = obj;
    }
}
