namespace App.Licensing;

/// <summary>
/// Anything that can name the machine we are running on.
/// </summary>
public interface IDeviceIdentity
{
    /// <summary>
    /// Used as the per-machine key in every license server call below.
    /// </summary>
    string DeviceHash { get; }
    /// <summary>
    /// Sent only on activation, alongside the hash.
    /// </summary>
    string DeviceName { get; }
}
