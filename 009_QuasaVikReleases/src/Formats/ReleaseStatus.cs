namespace QuasaVik.Releases.Formats;

/// <summary>Bytes that break the release formats: bad JSON, a missing field, a value out of its rules.</summary>
public sealed class ReleaseFormatException(string message, Exception? innerException)
    : Exception(message, innerException);

/// <summary>The outcome of verifying a signed channel pointer, in the order the checks run.</summary>
public enum PointerStatus
{
    Valid,
    Malformed,
    UnknownKey,
    BadSignature,
    Invalid,
    KeyMismatch,
    WrongProduct,
    WrongChannel,
    Rollback,
    Expired,
}

/// <summary>Why downloaded manifest bytes were refused.</summary>
public enum ManifestProblem
{
    HashMismatch,
    Invalid,
    Mismatch,
}
