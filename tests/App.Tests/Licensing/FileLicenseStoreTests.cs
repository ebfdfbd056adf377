/*
 * Tests FileLicenseStore with a Base64 protector and an in-memory trial marker. The state
 * round-trips through the protected file. When the file cannot be unprotected or is gone, Load
 * returns a state that holds only the trial start taken from the marker.
 */
using System.Text;
using App.Core.Security;
using App.Licensing;

namespace App.Tests.Licensing;

public class FileLicenseStoreTests
{
    [Fact]
    public void SaveLoad_RoundTrip_TrialMarkerOutlivesTheFile()
    {
        // This is a unique directory that does not exist yet, and the finally block deletes it.
        string file = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"), "license.dat");
        var marker = new Marker();
        var store = new FileLicenseStore(file, new Base64Protector(), marker);
        var state = new LicenseState
        {
            Token = "payload.signature", TrialStart = new DateOnly(2026, 3, 1),
            LastSeen = new DateTimeOffset(2026, 3, 5, 8, 0, 0, TimeSpan.FromHours(1)), SendDeviceName = false,
        };
        try
        {
            store.Save(state);
            Assert.Equal(state, store.Load());
            // The protector encodes the payload, so the plain token text must not show up on disk.
            Assert.DoesNotContain("payload", File.ReadAllText(file));

            // An unreadable or deleted licence file leaves the trial start of the marker.
            File.WriteAllText(file, "not protected");
            // Text that is not valid Base64 makes Unprotect return null, and Load then handles the
            // file like a missing one.
            Assert.Equal(new LicenseState { TrialStart = new DateOnly(2026, 3, 1) }, store.Load());
            File.Delete(file);
            Assert.Equal(new DateOnly(2026, 3, 1), store.Load().TrialStart);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(file)!, true);
        }
    }

    private sealed class Marker : ITrialMarker
    {
        private DateOnly? _start;
        public DateOnly? Read() => _start;
        public void Write(DateOnly start) => _start = start;
    }

    private sealed class Base64Protector : ISecretProtector
    {
        public string Protect(string plainText) => Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));

        public string? Unprotect(string? protectedText)
        {
            // Null is decoded as empty text, and invalid Base64 yields null instead of an
            // exception.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(protectedText ?? "")); }
            catch (FormatException) { return null; }
        }
    }
}
