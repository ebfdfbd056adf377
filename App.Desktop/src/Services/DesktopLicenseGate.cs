using App.Core.Licensing;
using App.Licensing;

namespace App.Desktop.Services;

/// <summary>Refuses finalizing while the licence status is read-only, with the status text as reason.</summary>
public sealed class DesktopLicenseGate(LicenseManager licenses) : ILicenseGate
{
    public string? FinalizeBlockedReason()
    {
        var status = licenses.GetStatus();
        return status.CanFinalize ? null : status.Message;
    }
}
