using System;

/// <summary>A failed cloud call: a user-facing message, the HTTP status (0 without a reply) and the service's error code.</summary>
public sealed class CloudException : Exception {
    /// <summary>
    /// 0 when no HTTP reply arrived or the reply was unusable.
    /// </summary>
    public int StatusCode { get; private set; }
    /// <summary>
    /// The service's error code, or a local one such as "network_error".
    /// </summary>
    public string Code { get; private set; }

    public CloudException(string message, int statusCode, string code) : base(message) {
        StatusCode = statusCode;
        Code = code;
    }
}
