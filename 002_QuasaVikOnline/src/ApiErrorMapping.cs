using QuasaVik.Contracts.Api;
using QuasaVik.Core;

namespace QuasaVik.Online
{
    /// <summary>
    /// A backend failure that survived the retry and refresh policy.
    /// </summary>
    public sealed class ApiError
    {
        /// <summary>
        /// The constructor does no checks; Interpret clamps a negative RetryAfterSeconds to 0
        /// before creating the error.
        /// </summary>
        public ApiError(int status, string code, int retryAfterSeconds, ErrorDetails details)
        {
            Status = status;
            Code = code;
            RetryAfterSeconds = retryAfterSeconds;
            Details = details;
        }

        /// <summary>HTTP status, or 0 for a transport-level failure with no HTTP status.</summary>
        public int Status { get; }

        /// <summary>
        /// The backend error code, or one of the <c>BackendClient.Code*</c> client codes
        /// for a local condition.
        /// </summary>
        public string Code { get; }

        /// <summary>The server's requested wait, in whole seconds; 0 when none was given.</summary>
        public int RetryAfterSeconds { get; }

        /// <summary>The decoded error details, when any.</summary>
        public ErrorDetails Details { get; }
    }

    /// <summary>
    /// The outcome of one backend call. A call either succeeds or carries a typed
    /// <see cref="ApiError"/>; exceptions are reserved for violated preconditions.
    /// </summary>
    public class ApiResult
    {
        /// <summary>
        /// Ok depends only on error being null, so a non-2xx status with a null error would still
        /// count as success.
        /// </summary>
        public ApiResult(int status, ApiError error)
        {
            Status = status;
            Error = error;
        }

        /// <summary>HTTP status, or 0 when no response was received.</summary>
        public int Status { get; }

        /// <summary>Null exactly when the call succeeded.</summary>
        public ApiError Error { get; }

        /// <summary>True when the call succeeded.</summary>
        public bool Ok => Error == null;
    }

    /// <summary>
    /// The outcome of a backend call whose success carries a typed response body.
    /// </summary>
    public sealed class ApiResult<T> : ApiResult
    {
        /// <summary>
        /// A failed result carries default(T); a 2xx with no body or a NoBody type also carries
        /// default(T) while Ok is true.
        /// </summary>
        public ApiResult(int status, T value, ApiError error) : base(status, error)
        {
            Value = value;
        }

        /// <summary>Null when the call failed, and for successful calls with no body.</summary>
        public T Value { get; }
    }
}
