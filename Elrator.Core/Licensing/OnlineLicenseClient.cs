/*
 * Activates, refreshes and releases a licence by posting JSON to one endpoint, choosing the action
 * through a query parameter, and turns every outcome into an OnlineLicenseOperationResult instead
 * of throwing. All three methods normalise the serial, gather the hardware identities from
 * LicenseManager and share one HttpClient. Activation and sync write the returned certificate to
 * disk only after LicenseManager.ValidateLicenseKey accepts it for the current hardware id.
 * Revocation and deactivation delete the installed licence through
 * LicenseManager.RemoveInstalledLicense. The methods share no mutable state, so they can be called
 * in any order.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Elrator.Core.Licensing;

/// <summary>
/// Outcome handed back to the UI. Message is always filled, either from the server or from a local
/// fallback. License is set only after a successful activation or sync. Revoked is true only when
/// sync reports revocation, and RemainingTransfers is meaningful only after deactivation.
/// </summary>
public sealed record OnlineLicenseOperationResult(
    bool Ok,
    string Message,
    LicensePayload? License = null,
    bool Revoked = false,
    int RemainingTransfers = 0
);

public static class OnlineLicenseClient
{
    /// <summary>
    /// Default endpoint for all three calls; each call appends "?action=…" to this base or to the
    /// caller's override.
    /// </summary>
    public const string DefaultApiUrl = "https://licensing.example/elrator/api/license-api.php";
    public const string BuyLicenseUrl = "https://licensing.example/elrator/beli/";

    // Shared lightweight HttpClient to avoid socket exhaustion
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(18)
    };

    /// <summary>
    /// Sends the serial plus the machine name, OS and app version, then verifies and saves the
    /// returned certificate. A rejection, a missing certificate or a failed signature check returns
    /// Ok false and leaves any existing licence file untouched.
    /// </summary>
    public static async Task<OnlineLicenseOperationResult> ActivateOnlineAsync(
        string serialKey,
        string appVersion,
        string? apiUrlOverride = null,
        string? customLicenseFilePath = null,
        string? hardwareIdOverride = null,
        CancellationToken ct = default)
    {
        // Trimming and upper-casing make " lghw-ab12 " and "LGHW-AB12" the same key; a null or
        // blank key returns early without a network call.
        var serial = (serialKey ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(serial))
            return new OnlineLicenseOperationResult(false, "Masukkan Serial Key terlebih dahulu (contoh: LGHW-XXXX-XXXX-XXXX-XXXX).");

        var hwId = hardwareIdOverride ?? LicenseManager.GetHardwareId();
        // The legacy id is sent only when no hardware override is given, so a caller acting for
        // another machine sends null instead of this PC's legacy id.
        var legacyHwId = hardwareIdOverride == null ? LicenseManager.GetLegacyHardwareId() : null;
        var apiUrl = string.IsNullOrWhiteSpace(apiUrlOverride) ? DefaultApiUrl : apiUrlOverride.Trim();

        try
        {
            var bodyObj = new
            {
                serial_key = serial,
                hardware_id = hwId,
                legacy_hardware_id = legacyHwId,
                pc_name = Environment.MachineName,
                app_version = appVersion,
                os_info = Environment.OSVersion.ToString()
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl}?action=activate");
            req.Content = new StringContent(JsonSerializer.Serialize(bodyObj), Encoding.UTF8, "application/json");

            using var resp = await SharedHttp.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read whatever the HTTP status, so a 4xx or 5xx reply carrying JSON with
            // "ok": false still yields the server's message. A non-JSON body makes Parse throw,
            // which ends in the generic catch.
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing "ok" counts as failure. A non-boolean "ok" makes GetBoolean throw, which
            // is also caught below.
            var ok = root.TryGetProperty("ok", out var okJ) && okJ.GetBoolean();
            var msg = root.TryGetProperty("message", out var mJ) ? (mJ.GetString() ?? "") : "";

            if (!ok)
                return new OnlineLicenseOperationResult(false, string.IsNullOrWhiteSpace(msg) ? "Aktivasi online ditolak server." : msg);

            var signed = root.TryGetProperty("signed_license", out var sJ) ? sJ.GetString() : null;
            if (string.IsNullOrWhiteSpace(signed))
                return new OnlineLicenseOperationResult(false, "Server tidak mengembalikan sertifikat lisensi yang sah.");

            // Cryptographically verify received certificate locally before committing to disk
            var valRes = LicenseManager.ValidateLicenseKey(signed, hwId, null, false, null, true);
            // The certificate is checked against hwId, the same id that was sent, so a certificate
            // issued for another machine is refused here before anything touches the disk.
            if (!valRes.IsValid || valRes.License == null)
                return new OnlineLicenseOperationResult(false, $"Verifikasi tanda tangan kriptografi gagal: {valRes.Message}");

            // Write received certificate to disk
            var path = customLicenseFilePath ?? LicenseManager.DefaultLicenseFilePath;
            var dir = System.IO.Path.GetDirectoryName(path);
            // GetDirectoryName returns empty or null for a bare file name, so no folder is created
            // and the file lands relative to the working directory.
            if (!string.IsNullOrEmpty(dir))
                System.IO.Directory.CreateDirectory(dir);
            // WriteAllText overwrites any previous certificate; the trimmed text is stored so
            // stray whitespace from the server is not saved.
            System.IO.File.WriteAllText(path, signed.Trim(), Encoding.UTF8);

            return new OnlineLicenseOperationResult(true, string.IsNullOrWhiteSpace(msg) ? "Aktivasi online berhasil!" : msg, valRes.License);
        }
        catch (TaskCanceledException)
        {
            // Both the HttpClient timeout and cancellation through ct arrive here, and both
            // produce this timeout message.
            return new OnlineLicenseOperationResult(false, "Koneksi ke server licensing.example/elrator melebihi batas waktu. Periksa koneksi internet PC Guru.");
        }
        catch (HttpRequestException ex)
        {
            return new OnlineLicenseOperationResult(false, $"Tidak dapat terhubung ke server aktivasi licensing.example/elrator: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Catches everything else, including JsonException from a malformed reply and IO
            // errors while writing the licence file.
            return new OnlineLicenseOperationResult(false, $"Gagal memproses aktivasi online: {ex.Message}");
        }
    }

    /// <summary>
    /// Same flow as activation, but with a smaller request body without machine name or OS, and
    /// with an extra revocation branch.
    /// </summary>
    public static async Task<OnlineLicenseOperationResult> SyncOnlineAsync(
        string serialKey,
        string appVersion,
        string? apiUrlOverride = null,
        string? customLicenseFilePath = null,
        string? hardwareIdOverride = null,
        CancellationToken ct = default)
    {
        var serial = (serialKey ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(serial))
            return new OnlineLicenseOperationResult(false, "Serial Key tidak tersedia untuk sinkronisasi.");

        var hwId = hardwareIdOverride ?? LicenseManager.GetHardwareId();
        var legacyHwId = hardwareIdOverride == null ? LicenseManager.GetLegacyHardwareId() : null;
        var apiUrl = string.IsNullOrWhiteSpace(apiUrlOverride) ? DefaultApiUrl : apiUrlOverride.Trim();

        try
        {
            var bodyObj = new
            {
                serial_key = serial,
                hardware_id = hwId,
                legacy_hardware_id = legacyHwId,
                app_version = appVersion
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl}?action=sync");
            req.Content = new StringContent(JsonSerializer.Serialize(bodyObj), Encoding.UTF8, "application/json");

            using var resp = await SharedHttp.SendAsync(req, ct).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var ok = root.TryGetProperty("ok", out var okJ) && okJ.GetBoolean();
            var revoked = root.TryGetProperty("revoked", out var revJ) && revJ.GetBoolean();
            var msg = root.TryGetProperty("message", out var mJ) ? (mJ.GetString() ?? "") : "";

            // Revocation is checked before "ok", so a reply with "revoked": true deletes the local
            // licence even if "ok" is also true.
            if (revoked)
            {
                // Serial revoked on server: remove the installed license locally
                LicenseManager.RemoveInstalledLicense(customLicenseFilePath);
                return new OnlineLicenseOperationResult(
                    Ok: false,
                    Message: string.IsNullOrWhiteSpace(msg) ? "Lisensi telah dinonaktifkan atau dipindahkan ke perangkat lain." : msg,
                    Revoked: true
                );
            }

            if (!ok)
                return new OnlineLicenseOperationResult(false, string.IsNullOrWhiteSpace(msg) ? "Sinkronisasi lisensi gagal." : msg);

            var signed = root.TryGetProperty("signed_license", out var sJ) ? sJ.GetString() : null;
            if (string.IsNullOrWhiteSpace(signed))
                return new OnlineLicenseOperationResult(false, "Respons sinkronisasi tidak mengandung sertifikat.");

            var valRes = LicenseManager.ValidateLicenseKey(signed, hwId, null, false, null, true);
            // Unlike activation, the validator's message is passed through without a prefix.
            if (!valRes.IsValid || valRes.License == null)
                return new OnlineLicenseOperationResult(false, valRes.Message);

            var path = customLicenseFilePath ?? LicenseManager.DefaultLicenseFilePath;
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(path, signed.Trim(), Encoding.UTF8);

            return new OnlineLicenseOperationResult(true, string.IsNullOrWhiteSpace(msg) ? "Lisensi berhasil disinkronkan!" : msg, valRes.License);
        }
        catch (Exception ex)
        {
            // One catch covers timeouts, connection errors, malformed JSON and write failures
            // alike.
            return new OnlineLicenseOperationResult(false, $"Gagal sinkronisasi ke licensing.example/elrator: {ex.Message}");
        }
    }

    /// <summary>
    /// Asks the server to release the serial from this hardware and deletes the local licence only
    /// after the server agrees. On rejection or error, the installed licence stays in place.
    /// </summary>
    public static async Task<OnlineLicenseOperationResult> DeactivateOnlineAsync(
        string serialKey,
        string? apiUrlOverride = null,
        string? customLicenseFilePath = null,
        string? hardwareIdOverride = null,
        CancellationToken ct = default)
    {
        var serial = (serialKey ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(serial))
            return new OnlineLicenseOperationResult(false, "Serial Key tidak ditemukan pada lisensi saat ini.");

        var hwId = hardwareIdOverride ?? LicenseManager.GetHardwareId();
        var legacyHwId = hardwareIdOverride == null ? LicenseManager.GetLegacyHardwareId() : null;
        var apiUrl = string.IsNullOrWhiteSpace(apiUrlOverride) ? DefaultApiUrl : apiUrlOverride.Trim();

        try
        {
            var bodyObj = new
            {
                serial_key = serial,
                hardware_id = hwId,
                legacy_hardware_id = legacyHwId
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl}?action=deactivate");
            req.Content = new StringContent(JsonSerializer.Serialize(bodyObj), Encoding.UTF8, "application/json");

            using var resp = await SharedHttp.SendAsync(req, ct).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var ok = root.TryGetProperty("ok", out var okJ) && okJ.GetBoolean();
            var msg = root.TryGetProperty("message", out var mJ) ? (mJ.GetString() ?? "") : "";
            // If "remaining_transfers" is missing, the count reported is 0.
            var remaining = root.TryGetProperty("remaining_transfers", out var remJ) ? remJ.GetInt32() : 0;

            // Returning here before RemoveInstalledLicense keeps a working licence when the server
            // refuses the release.
            if (!ok)
                return new OnlineLicenseOperationResult(false, string.IsNullOrWhiteSpace(msg) ? "Deaktivasi ditolak server." : msg);

            // Remove installed license file locally
            LicenseManager.RemoveInstalledLicense(customLicenseFilePath);

            return new OnlineLicenseOperationResult(
                Ok: true,
                Message: string.IsNullOrWhiteSpace(msg) ? "Deaktivasi berhasil! Serial kini bebas dipasang di PC Guru baru." : msg,
                RemainingTransfers: remaining
            );
        }
        catch (Exception ex)
        {
            return new OnlineLicenseOperationResult(false, $"Gagal menghubungi server deaktivasi licensing.example/elrator: {ex.Message}");
        }
    }
}
