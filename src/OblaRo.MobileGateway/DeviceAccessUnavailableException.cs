/// <summary>
/// Signals that device approval is unavailable; the gate answers with 503 responses.
/// </summary>
public sealed class DeviceAccessUnavailableException : Exception
{
    public DeviceAccessUnavailableException(string message) : base(message)
    {
    }
}
