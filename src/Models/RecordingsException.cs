using System;

namespace RalteVex.Recordings.Models;

/// <summary>
/// Recording problems worth showing to the operator.
/// </summary>
public class RecordingsException : Exception
{
    /// <summary>
    /// Creates an instance of the <see cref="RecordingsException"/> class.
    /// </summary>
    public RecordingsException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The camera refused or mishandled an ONVIF request.
/// </summary>
public sealed partial class OnvifException : RecordingsException
{
    /// <summary>
    /// ONVIF method that was sent, for example GetStreamUri.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// HTTP status of the response, when there was one.
    /// </summary>
    public int HttpStatus { get; }

    /// <summary>
    /// SOAP fault code, when the request reached the service.
    /// </summary>
    public string? FaultCode { get; }

    /// <summary>
    /// Why it failed.
    /// </summary>
    public string Reason { get; }

    /// <summary>
    /// True when the user name and password were rejected.
    /// </summary>
    public bool IsNotAuthorized =>
        HttpStatus == 401 ||
        (FaultCode?.Contains("NotAuthorized", StringComparison.OrdinalIgnoreCase) ?? false);
}
