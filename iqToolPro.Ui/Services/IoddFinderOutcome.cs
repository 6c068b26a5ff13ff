namespace iqToolPro.Services;

/// <summary>
/// What one portal lookup came to, so that each failure can be explained differently.
/// </summary>
public enum IoddFinderOutcome
{
    Downloaded,   // bytes in hand, and the disk copy refreshed when there was one
    NotPublished, // 404 with no usable disk copy: the device has no IODD published yet
    KeyRejected,  // 403 with no usable disk copy: the API key has been closed since last checked
    Unreachable,  // nothing answered
    Refused,      // 429 or another status without a more specific meaning
    /// <summary>
    /// Set before any request is sent, so no status code leads to this value.
    /// </summary>
    NotConfigured // no API key is in place, so there is nothing we are allowed to ask for
}
