/*
 * Checks the licence manager's built-in trial, with its state kept in a temporary folder rather
 * than the registry. It also checks that keys signed with another key, or malformed, are refused.
 * The online client is tested against a local server stub that refuses activation, sync and
 * deactivation, and against an unreachable port; in both cases no installed file may change.
 */
using System.Security.Cryptography;
using Elrator.Core.Licensing;
using Elrator.Stubs;

namespace Elrator.Tests;

public class LicensingTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Each call reads and updates the trial state in the test's folder, so later calls within one
    /// test see the earlier ones.
    /// </summary>
    private LicenseValidationResult Trial(DateTime now) =>
        LicenseManager.EvaluateOrStartBuiltInTrial(now, _dir.Path, useRegistryAnchor: false);

    [Fact]
    public void FirstRunGetsTheFourteenDayTrialWhichThenEnds()
    {
        var start = new DateTime(2026, 1, 10, 8, 0, 0, DateTimeKind.Utc);

        var first = Trial(start);
        Assert.True(first.IsValid);
        Assert.True(first.License!.IsBuiltInTrial);
        Assert.Equal((20, start.AddDays(14)), (first.License.MaxSeats, first.License.ExpiresAtUtc));

        // Deleting nothing and coming back later keeps the first start.
        Assert.Equal(start.AddDays(14), Trial(start.AddDays(14)).License!.ExpiresAtUtc);
        // Expiry is inclusive: at exactly fourteen days the trial still holds, while one second
        // later it is invalid and carries no licence.
        var ended = Trial(start.AddDays(14).AddSeconds(1));
        Assert.False(ended.IsValid);
        Assert.Null(ended.License);
    }

    [Fact]
    public void ClockSetBackPastLastSeenIsRefused()
    {
        var now = new DateTime(2026, 1, 10, 8, 0, 0, DateTimeKind.Utc);
        Assert.True(Trial(now).IsValid);
        // A clock ten minutes behind the last seen time is still accepted but sixteen minutes is
        // refused, so the tolerance lies between the two.
        Assert.True(Trial(now.AddMinutes(-10)).IsValid);

        var rolledBack = Trial(now.AddMinutes(-16));
        Assert.False(rolledBack.IsValid);
        Assert.Contains("mundur", rolledBack.Message);
    }

    [Fact]
    public void KeySignedWithAnotherKeyIsRefusedAndNeverInstalled()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = LicenseManager.CreateSignedLicenseKey(
            new LicensePayload { SchoolName = "SMA Palsu", HardwareId = "UNIVERSAL-DEV", MaxSeats = 99 },
            Convert.ToBase64String(otherKey.ExportECPrivateKey()));

        // allowExpired rules out expiry as the cause, leaving the signature as the reason for
        // refusal.
        var result = LicenseManager.ValidateLicenseKey(forged, allowExpired: true);
        Assert.False(result.IsValid);
        Assert.Contains("TIDAK SAH", result.Message);

        var path = _dir.File("license.dat");
        Assert.False(LicenseManager.ActivateAndSave(forged, path).IsValid);
        Assert.False(File.Exists(path));
        // Even when the forged key is written straight to the licence file, both loaders refuse
        // it.
        File.WriteAllText(path, forged);
        Assert.False(LicenseManager.LoadAndValidateInstalledLicense(path, null, _dir.Path, false, allowExpired: true).IsValid);
        Assert.False(LicenseManager.LoadOfficialOrBuiltInTrial(null, _dir.Path, false, path).IsValid);
    }

    [Fact]
    public void MalformedKeysAreRefusedWithTheirOwnMessages()
    {
        Assert.Equal("Data lisensi masih kosong.", LicenseManager.ValidateLicenseKey("  ").Message);
        Assert.Equal("Format sertifikat lisensi Elrator tidak valid.", LicenseManager.ValidateLicenseKey("LGLIC-%%%").Message);
        var empty = Convert.ToBase64String("{}"u8.ToArray());
        // The prefix is matched regardless of case, so valid Base64 of an empty JSON object gets
        // as far as the structure check.
        Assert.Equal("Struktur dokumen lisensi rusak.", LicenseManager.ValidateLicenseKey("lglic-" + empty).Message);
    }

    [Fact]
    public async Task OnlineActionsAreRefusedByTheLicenceServerAndLeaveTheInstalledStateAlone()
    {
        using var server = new LicenseServerStub(TempDir.FreePort()).Start();
        var path = _dir.File("license.dat");
        File.WriteAllText(path, "installed");

        var activate = await OnlineLicenseClient.ActivateOnlineAsync(" lghw-ab12 ", "5.0.0", server.BaseUrl, path, "LGHW-TEST");
        var sync = await OnlineLicenseClient.SyncOnlineAsync("LGHW-AB12", "5.0.0", server.BaseUrl, path, "LGHW-TEST");
        var deactivate = await OnlineLicenseClient.DeactivateOnlineAsync("LGHW-AB12", server.BaseUrl, path, "LGHW-TEST");

        foreach (var (result, action) in new[] { (activate, "activate"), (sync, "sync"), (deactivate, "deactivate") })
        {
            Assert.False(result.Ok);
            // The activate serial was given in lower case with spaces, yet every message names
            // LGHW-AB12.
            Assert.Equal($"Licence server stand-in: {action} refused for serial 'LGHW-AB12'.", result.Message);
            Assert.Null(result.License);
        }
        Assert.False(sync.Revoked);
        Assert.Equal("installed", File.ReadAllText(path));

        // A blank serial is refused with its own message.
        var blank = await OnlineLicenseClient.ActivateOnlineAsync("  ", "5.0.0", server.BaseUrl, path);
        Assert.False(blank.Ok);
        Assert.StartsWith("Masukkan Serial Key", blank.Message);
    }

    [Fact]
    public async Task UnreachableLicenceServerGivesAMessageNotAThrow()
    {
        // A freshly freed port has no listener, so the connection fails; the client must return
        // that as a message and create no licence file.
        var url = $"http://127.0.0.1:{TempDir.FreePort()}/license";
        var result = await OnlineLicenseClient.ActivateOnlineAsync("LGHW-AB12", "5.0.0", url, _dir.File("license.dat"), "LGHW-TEST");
        Assert.False(result.Ok);
        Assert.StartsWith("Tidak dapat terhubung", result.Message);
        Assert.False(File.Exists(_dir.File("license.dat")));
    }
}
