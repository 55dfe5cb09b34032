namespace UsbAirClient.Services;

/// <summary>
/// Classification of attach failures.
/// </summary>
public enum AttachErrorClass
{
    /// <summary>
    /// Explicit values fix the numbering; Fatal is 0, so default(AttachErrorClass) is Fatal.
    /// </summary>
    Fatal = 0,
    Transient = 1,
    Expected = 2,
    User = 3,
    Unknown = 4
}
