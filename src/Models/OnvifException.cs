namespace RalteVex.Recordings.Models;

public sealed partial class OnvifException
{
    /// <summary>
    /// The message names the operation, the HTTP status and the fault, because an operator
    /// usually has nothing else to tell a wrong password from an unsupported request.
    /// </summary>
    public OnvifException(string operation, int httpStatus, string? faultCode, string? reason)
        : base(Describe(operation, httpStatus, faultCode, reason))
    {
        Operation = operation;
        HttpStatus = httpStatus;
        FaultCode = faultCode;
        Reason = reason ?? string.Empty;
    }

    private static string Describe(string operation, int httpStatus, string? faultCode, string? reason) =>
        $"ONVIF {operation} failed (HTTP {httpStatus}{(faultCode is null ? string.Empty : ", " + faultCode)})" +
        (string.IsNullOrEmpty(reason) ? string.Empty : ": " + reason);
}
