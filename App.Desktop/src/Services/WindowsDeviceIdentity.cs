using System.Security.Cryptography;
using System.Text;
using App.Core;
using App.Licensing;
using Microsoft.Win32;

namespace App.Desktop.Services;

/// <summary>
/// Identifies this computer for the licence: a hash of the Windows machine GUID, which stays the
/// same across reinstalls of the program.
/// </summary>
public sealed class WindowsDeviceIdentity : IDeviceIdentity
{
    public WindowsDeviceIdentity()
    {
        // The 64-bit view holds the GUID; a 32-bit Windows has only the one view.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        DeviceHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(AppInfo.ProductName + "|" + machineGuid))).ToLowerInvariant();
        DeviceName = Environment.MachineName;
    }

    public string DeviceHash { get; }

    public string DeviceName { get; }
}
