/*
 * Decides whether this machine may run the product, either from a signed license key stored on
 * disk or from a built-in trial. A hardware ID is built by hashing firmware and CPU details, or
 * machine and network details when no firmware data is found. License keys are JSON documents
 * signed with ECDSA and checked against an embedded public key, the product name, that hardware ID
 * and an optional expiry. The trial and the license expiry check share the same HMAC-tagged
 * anchors, which hold a start time and a last-seen time. The anchors are stored in two files and
 * the current user's registry; each run reads the valid ones, refuses a clock more than 15 minutes
 * behind the latest last-seen time, and writes the merged anchor back to every location.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Elrator.Core.Licensing;

/// <summary>
/// Stateless apart from the two cached hardware IDs, so every public method can be called
/// independently and in any order.
/// </summary>
public static class LicenseManager
{
    public const int BuiltInTrialDays = 14;
    public const int BuiltInTrialMaxSeats = 20;
    /// <summary>
    /// SPKI-encoded EC public key used by ValidateLicenseKey; only signatures made with the
    /// matching private key verify against it.
    /// </summary>
    private const string PublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEexBeDsimsGP8z9TIy1TfmZtzccCn1+GujJ7OBINd0ndfIv5zkm4hc+qrzq9FX4itoAUoz4VC+T/beCpQCZFnQA==";
    /// <summary>
    /// Filled on the first GetHardwareId call and returned unchanged for the rest of the process,
    /// so hardware changes made while the process runs are not seen.
    /// </summary>
    private static string? _cachedHardwareId;
    /// <summary>
    /// Same caching rule as above, for GetLegacyHardwareId.
    /// </summary>
    private static string? _cachedLegacyHardwareId;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableID,
        byte[]? pFirmwareTableBuffer,
        uint bufferSize);

    /// <summary>
    /// Provider signature passed to both GetSystemFirmwareTable calls in
    /// TryReadSmbiosHardwareSignature.
    /// </summary>
    private const uint RsmbSignature = 0x52534D42;

    private const string TrialRegistrySubKey = @"Software\CyrozoTeknologi\Elrator";
    private const string TrialRegistryValueName = "TrialAnchorV5";

    /// <summary>
    /// Each read creates the directory as a side effect; if the shared application-data folder
    /// cannot be created, the per-user folder is used instead, and a failure there propagates to
    /// the caller.
    /// </summary>
    public static string DefaultLicenseFilePath
    {
        get
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrator");

            try { Directory.CreateDirectory(directory); }
            catch
            {
                directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elrator");
                Directory.CreateDirectory(directory);
            }

            return Path.Combine(directory, "license.dat");
        }
    }

    /// <summary>
    /// Kept in the same directory as DefaultLicenseFilePath, so it follows the same
    /// shared-or-per-user fallback and is only ever read or deleted, never written.
    /// </summary>
    private static string LegacyLicenseFilePath
    {
        get
        {
            var dir = Path.GetDirectoryName(DefaultLicenseFilePath)
                      ?? Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          "Elrator");
            return Path.Combine(dir, "elrator.lic");
        }
    }

    /// <summary>Hardware ID untuk pengikatan lisensi — kompatibel di banyak PC/VM.</summary>
    public static string GetHardwareId()
    {
        // Cached ID short-circuits the firmware and registry reads on every later call.
        if (!string.IsNullOrEmpty(_cachedHardwareId))
        {
            return _cachedHardwareId!;
        }

        var stableBuilder = new StringBuilder();
        var hasSmbios = false;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var smbios = TryReadSmbiosHardwareSignature();
            if (!string.IsNullOrWhiteSpace(smbios))
            {
                stableBuilder.Append("SMBIOS:").Append(smbios).Append('|');
                hasSmbios = true;
            }

            var cpu = TryReadCpuIdentity();
            if (!string.IsNullOrWhiteSpace(cpu))
            {
                stableBuilder.Append("CPU:").Append(cpu).Append('|');
            }
        }

        // Machine name, processor count, MachineGuid and MAC are used only when no firmware
        // signature was found, so on a machine with readable firmware data, renaming the PC does
        // not change its ID.
        if (!hasSmbios)
        {
            stableBuilder.Append(GetLegacyRawIdentity());
        }

        // Changing the prefix, the order of the parts or the separators changes every hardware ID
        // and stops every issued license from matching.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("ELRATOR_HW_V52:" + stableBuilder)));
        // Uses the first 16 uppercase hex characters of the hash (64 bits), giving the form
        // LGHW-XXXX-XXXX-XXXX-XXXX.
        _cachedHardwareId = $"LGHW-{hash[..4]}-{hash[4..8]}-{hash[8..12]}-{hash[12..16]}";
        return _cachedHardwareId;
    }

    /// <summary>
    /// Older ID scheme with its own prefix and always built from the raw identity;
    /// ValidateLicenseKey accepts keys bound to either this or GetHardwareId when no expected ID is
    /// passed.
    /// </summary>
    public static string GetLegacyHardwareId()
    {
        if (!string.IsNullOrEmpty(_cachedLegacyHardwareId))
        {
            return _cachedLegacyHardwareId!;
        }

        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(
                "ELRATOR_HW_V5:" + GetLegacyRawIdentity())));
        _cachedLegacyHardwareId = $"LGHW-{hash[..4]}-{hash[4..8]}-{hash[8..12]}-{hash[12..16]}";
        return _cachedLegacyHardwareId;
    }

    /// <summary>
    /// Builds "machine|processorCount|MachineGuid|", falling back to a MAC address when the result
    /// is short.
    /// </summary>
    private static string GetLegacyRawIdentity()
    {
        var builder = new StringBuilder();
        builder.Append(Environment.MachineName).Append('|');
        builder.Append(Environment.ProcessorCount).Append('|');

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                // Opens the 64-bit registry view explicitly so a 32-bit process reads the same key
                // as a 64-bit one.
                using var baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var guid = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    builder.Append(guid.Trim()).Append('|');
                }
            }
            catch { }
        }

        // A present MachineGuid alone is 36 characters, so this branch runs only when the GUID is
        // missing or unreadable; for example "PC1|8|" is 6 characters and gets the MAC appended.
        if (builder.Length < 24)
        {
            try
            {
                // Takes the first non-loopback interface with a non-empty address and uses "NOMAC"
                // when none has one.
                var mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)) ?? "NOMAC";
                builder.Append(mac);
            }
            catch { }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns "name|identifier|count" for the first processor in the registry, or null off Windows
    /// or on any registry error.
    /// </summary>
    private static string? TryReadCpuIdentity()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return null;
        }

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(
                @"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            var name = key?.GetValue("ProcessorNameString")?.ToString()?.Trim();
            var vendor = key?.GetValue("Identifier")?.ToString()?.Trim();
            // Trimming '|' removes empty leading or trailing parts; since ProcessorCount is always
            // present, missing values such as name and identifier yield "8" rather than an empty
            // string.
            var cpu = $"{name}|{vendor}|{Environment.ProcessorCount}".Trim('|');
            return string.IsNullOrWhiteSpace(cpu) ? null : cpu;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the raw firmware table and returns "uuid|product" from the first usable system
    /// information and baseboard records, or null when neither is found or anything throws.
    /// </summary>
    private static string? TryReadSmbiosHardwareSignature()
    {
        try
        {
            // First call with a null buffer only returns the size needed; sizes under 16 bytes or
            // over 1 MiB are treated as unusable.
            var size = GetSystemFirmwareTable(RsmbSignature, 0, null, 0);
            if (size < 16 || size > 1024 * 1024)
            {
                return null;
            }

            var buffer = new byte[size];
            var written = GetSystemFirmwareTable(RsmbSignature, 0, buffer, size);
            if (written < 16)
            {
                return null;
            }

            // Records start after the 8-byte header that precedes the table data.
            var offset = 8;
            string? uuid = null;
            string? systemProduct = null;

            // Each record has a type byte, a formatted-area length byte, then a string area of
            // NUL-terminated strings ended by an extra NUL; a length under 4 or one running past
            // the data stops the walk.
            while (offset + 4 <= written)
            {
                var type = buffer[offset];
                var length = buffer[offset + 1];
                if (length < 4 || offset + length > written)
                {
                    break;
                }

                var formatted = offset + length;
                var strings = new List<string>();
                var scan = formatted;
                // Collects the record's strings in order so a one-based string index can be
                // resolved; scan ends just past the double NUL that closes the string area.
                while (scan < written)
                {
                    if (buffer[scan] == 0)
                    {
                        // A record with no strings has two NULs right after its formatted area;
                        // the later Math.Max step skips both.
                        if (scan == formatted)
                        {
                            scan++;
                            break;
                        }

                        break;
                    }

                    var end = scan;
                    while (end < written && buffer[end] != 0)
                    {
                        end++;
                    }

                    strings.Add(Encoding.ASCII.GetString(buffer, scan, end - scan).Trim());
                    scan = end + 1;
                    if (scan < written && buffer[scan] == 0)
                    {
                        scan++;
                        break;
                    }
                }

                // The 16-byte UUID sits at offset 8 of a system information record, so the record
                // must be at least 24 bytes long; all-zero and all-0xFF values are placeholders
                // and are ignored.
                if (type == 1 && length >= 24 && uuid == null)
                {
                    var uuidBytes = new byte[16];
                    Buffer.BlockCopy(buffer, offset + 8, uuidBytes, 0, 16);
                    var allZero = uuidBytes.All(b => b == 0);
                    var allFf = uuidBytes.All(b => b == 0xFF);
                    if (!allZero && !allFf)
                    {
                        uuid = Convert.ToHexString(uuidBytes);
                    }
                }
                else if (type == 2 && length >= 8 && systemProduct == null)
                {
                    // The byte at offset 7 of a baseboard record is a one-based index into its
                    // strings, where 0 means none; known filler strings are rejected so they
                    // cannot become part of the ID.
                    if (buffer[offset + 7] is >= 1 and var idx && idx <= strings.Count)
                    {
                        var product = strings[idx - 1];
                        if (!string.IsNullOrWhiteSpace(product) &&
                            !product.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) &&
                            !product.Equals("Default string", StringComparison.OrdinalIgnoreCase) &&
                            !product.Equals("None", StringComparison.OrdinalIgnoreCase))
                        {
                            systemProduct = product;
                        }
                    }
                }

                // Type 127 marks the end of the table.
                if (type == 127)
                {
                    break;
                }

                // Normally the position after the string area; the minimum of length plus two
                // covers records without strings, e.g. length 24 at offset 8 gives max(33, 34) =
                // 34.
                offset = Math.Max(scan, offset + length + 2);
            }

            if (string.IsNullOrWhiteSpace(uuid) && string.IsNullOrWhiteSpace(systemProduct))
            {
                return null;
            }

            // Trimming '|' avoids a stray separator when only one of the two values was found.
            return $"{uuid}|{systemProduct}".Trim('|');
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Signs the UTF-8 JSON of the payload with ECDSA over SHA-256 using a base64 EC private key,
    /// then wraps payload and signature as base64 inside another JSON document, base64-encoded
    /// behind the "LGLIC-" prefix.
    /// </summary>
    public static string CreateSignedLicenseKey(LicensePayload payload, string ecPrivateKeyBase64)
    {
        var payloadJson = JsonSerializer.SerializeToUtf8Bytes(payload);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportECPrivateKey(Convert.FromBase64String(ecPrivateKeyBase64), out _);
        // SignData without a format argument produces the fixed-length IEEE P1363 signature, which
        // is the first form ValidateLicenseKey tries.
        var signature = ecdsa.SignData(payloadJson, HashAlgorithmName.SHA256);

        var signedDoc = new SignedLicenseDocument
        {
            PayloadBase64 = Convert.ToBase64String(payloadJson),
            SignatureBase64 = Convert.ToBase64String(signature)
        };

        var signedJson = JsonSerializer.SerializeToUtf8Bytes(signedDoc);
        return "LGLIC-" + Convert.ToBase64String(signedJson);
    }

    /// <summary>
    /// Checks run in order: decoding, structure, signature, product, hardware binding, then clock
    /// rollback and expiry; the first failure is returned with a user-facing message and a null
    /// payload.
    /// </summary>
    public static LicenseValidationResult ValidateLicenseKey(
        string licenseKeyText,
        string? expectedHardwareId = null,
        DateTime? nowUtcOverride = null,
        bool checkClockRollback = false,
        string? customAnchorDir = null,
        bool useRegistryAnchor = true,
        bool allowExpired = false)
    {
        if (string.IsNullOrWhiteSpace(licenseKeyText))
        {
            return new LicenseValidationResult(false, "Data lisensi masih kosong.", null);
        }

        var keyBase64 = licenseKeyText.Trim();
        // The prefix is optional and matched case-insensitively, so a bare base64 document is also
        // accepted.
        if (keyBase64.StartsWith("LGLIC-", StringComparison.OrdinalIgnoreCase))
        {
            keyBase64 = keyBase64[6..].Trim();
        }

        SignedLicenseDocument? signedDoc;
        try
        {
            var signedJson = Convert.FromBase64String(keyBase64);
            signedDoc = JsonSerializer.Deserialize<SignedLicenseDocument>(signedJson);
        }
        catch
        {
            return new LicenseValidationResult(false, "Format sertifikat lisensi Elrator tidak valid.", null);
        }

        if (signedDoc == null ||
            string.IsNullOrWhiteSpace(signedDoc.PayloadBase64) ||
            string.IsNullOrWhiteSpace(signedDoc.SignatureBase64))
        {
            return new LicenseValidationResult(false, "Struktur dokumen lisensi rusak.", null);
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(signedDoc.PayloadBase64);
            signatureBytes = Convert.FromBase64String(signedDoc.SignatureBase64);
        }
        catch
        {
            return new LicenseValidationResult(false, "Data tanda tangan digital rusak.", null);
        }

        // The payload is only deserialized after its exact bytes pass signature verification, so
        // none of its fields can be read from unsigned data.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpkiBase64), out _);
        // Accepts both fixed-length and DER signatures, so keys signed by tools that emit either
        // form verify.
        var signatureValid =
            ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ||
            ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        if (!signatureValid)
        {
            return new LicenseValidationResult(false, "Tanda tangan kriptografi lisensi TIDAK SAH.", null);
        }

        var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        // Product must equal "ELRATOR-V5" exactly; the comparison is case-sensitive.
        if (payload == null || payload.Product != "ELRATOR-V5")
        {
            return new LicenseValidationResult(false, "Lisensi bukan untuk versi Elrator ini.", null);
        }

        // With an explicit expected ID only that ID is compared; without one, both the current and
        // the legacy machine IDs are tried.
        var hwId = expectedHardwareId ?? GetHardwareId();
        var legacyHwId = expectedHardwareId == null ? GetLegacyHardwareId() : null;
        var payloadHwId = payload.HardwareId?.Trim() ?? "";
        var matchesCurrent = string.Equals(payloadHwId, hwId, StringComparison.OrdinalIgnoreCase);
        var matchesLegacy = !string.IsNullOrEmpty(legacyHwId) &&
                            string.Equals(payloadHwId, legacyHwId, StringComparison.OrdinalIgnoreCase);
        // A payload bound to "UNIVERSAL-DEV" passes the hardware check on any machine.
        var universalDev = string.Equals(payloadHwId, "UNIVERSAL-DEV", StringComparison.OrdinalIgnoreCase);

        if (!universalDev && !matchesCurrent && !matchesLegacy)
        {
            return new LicenseValidationResult(
                false,
                $"Lisensi ini terdaftar untuk perangkat lain ({payload.HardwareId}), bukan PC ini ({hwId}).",
                null);
        }

        var now = nowUtcOverride ?? DateTime.UtcNow;

        // Licenses without an expiry skip both the rollback check and the expiry check.
        if (payload.ExpiresAtUtc.HasValue)
        {
            // The rollback check runs before the expiry comparison and, when it passes, writes
            // updated anchors even if the license then turns out to be expired.
            if (checkClockRollback &&
                !VerifyAndAdvanceMonotonicClock(hwId, now, customAnchorDir, useRegistryAnchor))
            {
                return new LicenseValidationResult(
                    false,
                    "Jam sistem Windows terdeteksi mundur dari pemakaian terakhir. Harap perbaiki tanggal/jam sistem atau sinkronkan lisensi secara online.",
                    null);
            }

            if (!allowExpired && now > payload.ExpiresAtUtc.Value)
            {
                return new LicenseValidationResult(
                    false,
                    $"Masa aktif lisensi Tahunan telah berakhir pada {payload.ExpiresAtUtc.Value.ToLocalTime():dd MMM yyyy}. Silakan perpanjang di https://shop.example/elrator/beli/.",
                    null);
            }
        }

        return new LicenseValidationResult(true, "Lisensi Aktif & Terverifikasi", payload);
    }

    /// <summary>
    /// Validates whichever installed key file ResolveExistingLicensePath finds, always with the
    /// rollback check; read errors become a failed result instead of an exception. allowExpired
    /// skips only the expiry comparison, for a summary that shows an expired licence's details.
    /// </summary>
    public static LicenseValidationResult LoadAndValidateInstalledLicense(
        string? customLicenseFilePath = null,
        DateTime? nowUtcOverride = null,
        string? customAnchorDir = null,
        bool useRegistryAnchor = true,
        bool allowExpired = false)
    {
        var path = ResolveExistingLicensePath(customLicenseFilePath);
        if (path == null)
        {
            return new LicenseValidationResult(false, "Aplikasi belum diaktivasi. Silakan masukkan Serial Key Elrator untuk Aktivasi Online.", null);
        }

        try
        {
            var keyText = File.ReadAllText(path, Encoding.UTF8);
            return ValidateLicenseKey(
                keyText,
                nowUtcOverride: nowUtcOverride,
                checkClockRollback: true,
                customAnchorDir: customAnchorDir,
                useRegistryAnchor: useRegistryAnchor,
                allowExpired: allowExpired);
        }
        catch (Exception ex)
        {
            return new LicenseValidationResult(false, $"Gagal membaca data lisensi: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Validates against the current machine without the rollback check and writes the trimmed text
    /// only when it is valid, so an invalid key never replaces an installed one.
    /// </summary>
    public static LicenseValidationResult ActivateAndSave(string signedLicenseText, string? customLicenseFilePath = null)
    {
        var validation = ValidateLicenseKey(signedLicenseText);
        if (!validation.IsValid)
        {
            return validation;
        }

        var path = customLicenseFilePath ?? DefaultLicenseFilePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(path, signedLicenseText.Trim(), Encoding.UTF8);
        return validation;
    }

    /// <summary>
    /// Best effort: deletion errors are swallowed, and without a custom path both the current and
    /// the legacy files are removed.
    /// </summary>
    public static void RemoveInstalledLicense(string? customLicenseFilePath = null)
    {
        var paths = customLicenseFilePath != null
            ? new[] { customLicenseFilePath }
            : new[] { DefaultLicenseFilePath, LegacyLicenseFilePath };

        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A non-blank custom path is used alone with no fallback to the default locations; otherwise
    /// the current file wins over the legacy one.
    /// </summary>
    private static string? ResolveExistingLicensePath(string? customLicenseFilePath)
    {
        if (!string.IsNullOrWhiteSpace(customLicenseFilePath))
        {
            return File.Exists(customLicenseFilePath) ? customLicenseFilePath : null;
        }

        if (File.Exists(DefaultLicenseFilePath))
        {
            return DefaultLicenseFilePath;
        }

        if (File.Exists(LegacyLicenseFilePath))
        {
            return LegacyLicenseFilePath;
        }

        return null;
    }

    /// <summary>
    /// Returns false when the clock is behind the latest stored last-seen time by more than 15
    /// minutes; otherwise stores the earliest start and the later of last-seen and now in every
    /// anchor location.
    /// </summary>
    private static bool VerifyAndAdvanceMonotonicClock(
        string hwId,
        DateTime nowUtc,
        string? customAnchorDir,
        bool useRegistryAnchor)
    {
        var anchors = ReadAllValidTrialAnchors(hwId, customAnchorDir, useRegistryAnchor);
        // With no valid anchors both times become now, so a first licensed run also records the
        // trial start read by EvaluateOrStartBuiltInTrial.
        var min = anchors.Count == 0 ? nowUtc : new DateTime(anchors.Min(a => a.StartedUtcTicks), DateTimeKind.Utc);
        var maxLastSeen = anchors.Count == 0 ? nowUtc : new DateTime(anchors.Max(a => a.LastSeenUtcTicks), DateTimeKind.Utc);

        // Example: last seen 10:00 and now 09:50 gives 10:05, which is not earlier, so the check
        // passes; now 09:40 gives 09:55 and fails.
        if (anchors.Count > 0 && nowUtc + TimeSpan.FromMinutes(15) < maxLastSeen)
        {
            return false;
        }

        if (anchors.Count > 0 && nowUtc > maxLastSeen)
        {
            maxLastSeen = nowUtc;
        }

        PersistTrialAnchorRedundantly(BuildSignedTrialAnchor(hwId, min, maxLastSeen), customAnchorDir, useRegistryAnchor);
        return true;
    }

    /// <summary>
    /// An installed key file always takes precedence: if it exists but fails validation, for
    /// example when expired, that failure is returned and the trial is not offered.
    /// </summary>
    public static LicenseValidationResult LoadOfficialOrBuiltInTrial(
        DateTime? nowUtcOverride = null,
        string? customAnchorDir = null,
        bool useRegistryAnchor = true,
        string? customLicenseFilePath = null)
    {
        var path = ResolveExistingLicensePath(customLicenseFilePath);
        if (path != null)
        {
            try
            {
                var keyText = File.ReadAllText(path, Encoding.UTF8);
                return ValidateLicenseKey(
                    keyText,
                    nowUtcOverride: nowUtcOverride,
                    checkClockRollback: true,
                    customAnchorDir: customAnchorDir,
                    useRegistryAnchor: useRegistryAnchor);
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult(false, $"Gagal membaca data lisensi: {ex.Message}", null);
            }
        }

        return EvaluateOrStartBuiltInTrial(nowUtcOverride, customAnchorDir, useRegistryAnchor);
    }

    /// <summary>
    /// Reuses the earliest stored start, so deleting some anchors does not restart the trial while
    /// any valid one remains; with none, the trial starts at now.
    /// </summary>
    public static LicenseValidationResult EvaluateOrStartBuiltInTrial(
        DateTime? nowUtcOverride = null,
        string? customAnchorDir = null,
        bool useRegistryAnchor = true,
        string? expectedHardwareId = null)
    {
        var hwId = expectedHardwareId ?? GetHardwareId();
        var now = nowUtcOverride ?? DateTime.UtcNow;
        var anchors = ReadAllValidTrialAnchors(hwId, customAnchorDir, useRegistryAnchor);

        DateTime trialStartUtc;
        DateTime lastSeenUtc;

        if (anchors.Count == 0)
        {
            trialStartUtc = now;
            lastSeenUtc = now;
        }
        else
        {
            trialStartUtc = new DateTime(anchors.Min(a => a.StartedUtcTicks), DateTimeKind.Utc);
            lastSeenUtc = new DateTime(anchors.Max(a => a.LastSeenUtcTicks), DateTimeKind.Utc);

            // Same 15-minute tolerance as VerifyAndAdvanceMonotonicClock; on failure nothing is
            // written, so the stored last-seen time stays ahead.
            if (now + TimeSpan.FromMinutes(15) < lastSeenUtc)
            {
                return new LicenseValidationResult(
                    false,
                    "Jam sistem Windows terdeteksi mundur dari waktu pemakaian terakhir. Harap perbaiki tanggal/jam sistem atau aktivasi lisensi resmi.",
                    null);
            }

            if (now > lastSeenUtc)
            {
                lastSeenUtc = now;
            }
        }

        // Anchors are written before the expiry test, so last-seen keeps advancing even after the
        // trial has ended.
        PersistTrialAnchorRedundantly(BuildSignedTrialAnchor(hwId, trialStartUtc, lastSeenUtc), customAnchorDir, useRegistryAnchor);

        var trialEnd = trialStartUtc.AddDays(BuiltInTrialDays);
        // At exactly the end time the trial is still active; only a later time is treated as
        // expired.
        if (now > trialEnd)
        {
            return new LicenseValidationResult(
                false,
                $"Masa uji coba gratis {BuiltInTrialDays} hari (20 kursi) telah berakhir pada {trialEnd.ToLocalTime():dd MMM yyyy}. Silakan beli & aktivasi Serial Key di https://shop.example/elrator/beli/.",
                null);
        }

        // Built in memory and never signed or saved; IsBuiltInTrial lets callers tell it apart
        // from a verified key.
        var payload = new LicensePayload
        {
            Product = "ELRATOR-V5",
            SchoolName = "Elrator Trial Edition",
            HardwareId = hwId,
            MaxSeats = BuiltInTrialMaxSeats,
            IssuedAtUtc = trialStartUtc,
            ExpiresAtUtc = trialEnd,
            IsBuiltInTrial = true,
            PlanType = "trial"
        };

        // Rounds partial days up with a floor of 1; for example 13.2 days left shows 14, and 0.3
        // days left shows 1.
        var daysLeft = Math.Max(1, (int)Math.Ceiling((trialEnd - now).TotalDays));
        return new LicenseValidationResult(
            true,
            $"Mode Uji Coba Gratis Aktif (Sisa {daysLeft} hari • Maks {BuiltInTrialMaxSeats} kursi)",
            payload);
    }

    /// <summary>
    /// The HMAC key is SHA-256 of a fixed prefix plus the hardware ID, and the message joins the ID
    /// and both tick values; changing any part makes every stored anchor fail verification, which
    /// ReadAllValidTrialAnchors then treats as no anchors at all.
    /// </summary>
    private static string ComputeTrialHmac(string hwId, long startedTicks, long lastSeenTicks)
    {
        var key = SHA256.HashData(
            Encoding.UTF8.GetBytes("ELRATOR_TRIAL_V5_CYROZO:" + hwId));
        var raw = Encoding.UTF8.GetBytes($"{hwId}|{startedTicks}|{lastSeenTicks}|V5_TRIAL_14D_20S");
        using var hmac = new HMACSHA256(key);
        return Convert.ToHexString(hmac.ComputeHash(raw));
    }

    /// <summary>
    /// Stores raw ticks; callers pass UTC times, and TryParseValidAnchor and the readers rebuild
    /// them as UTC.
    /// </summary>
    private static TrialAnchorDocument BuildSignedTrialAnchor(string hwId, DateTime startedUtc, DateTime lastSeenUtc)
    {
        return new TrialAnchorDocument
        {
            HardwareId = hwId,
            StartedUtcTicks = startedUtc.Ticks,
            LastSeenUtcTicks = lastSeenUtc.Ticks,
            Hmac = ComputeTrialHmac(hwId, startedUtc.Ticks, lastSeenUtc.Ticks)
        };
    }

    /// <summary>
    /// Returns the decoded anchor only if it is base64 JSON for the expected hardware ID with a
    /// positive start, last-seen not before start, and a matching HMAC; anything else, including
    /// exceptions, yields null.
    /// </summary>
    private static TrialAnchorDocument? TryParseValidAnchor(string? raw, string expectedHwId)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(raw.Trim()));
            var doc = JsonSerializer.Deserialize<TrialAnchorDocument>(json);
            if (doc == null)
            {
                return null;
            }

            if (!string.Equals(doc.HardwareId, expectedHwId, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (doc.StartedUtcTicks <= 0 || doc.LastSeenUtcTicks < doc.StartedUtcTicks)
            {
                return null;
            }

            var expectedHmac = ComputeTrialHmac(doc.HardwareId, doc.StartedUtcTicks, doc.LastSeenUtcTicks);
            // Compares the hex strings in fixed time; the comparison is case-sensitive, and
            // ComputeTrialHmac always produces uppercase.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(doc.Hmac ?? ""),
                    Encoding.ASCII.GetBytes(expectedHmac)))
            {
                return null;
            }

            return doc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collects up to three anchors (two files and the registry value); unreadable or invalid
    /// entries are skipped, so the callers' min and max only cover anchors that pass verification.
    /// </summary>
    private static List<TrialAnchorDocument> ReadAllValidTrialAnchors(
        string hwId,
        string? customAnchorDir,
        bool useRegistryAnchor)
    {
        var list = new List<TrialAnchorDocument>();

        foreach (var path in GetTrialAnchorFilePaths(customAnchorDir))
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                var doc = TryParseValidAnchor(File.ReadAllText(path, Encoding.UTF8), hwId);
                if (doc != null)
                {
                    list.Add(doc);
                }
            }
            catch { }
        }

        if (useRegistryAnchor && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                // Anchors live under the current user's hive, so each Windows user has a separate
                // registry anchor while the shared-folder file is common to all users.
                using var key = Registry.CurrentUser.OpenSubKey(TrialRegistrySubKey);
                var doc = TryParseValidAnchor(key?.GetValue(TrialRegistryValueName)?.ToString(), hwId);
                if (doc != null)
                {
                    list.Add(doc);
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>
    /// Writes the same encoded anchor to every location independently, so a failure in one location
    /// does not stop the others.
    /// </summary>
    private static void PersistTrialAnchorRedundantly(
        TrialAnchorDocument doc,
        string? customAnchorDir,
        bool useRegistryAnchor)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(doc);
        var encoded = Convert.ToBase64String(json);

        foreach (var path in GetTrialAnchorFilePaths(customAnchorDir))
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Overwriting a file that has the hidden attribute can fail, so the attribute is
                // cleared before writing and set again afterwards.
                if (File.Exists(path))
                {
                    try
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                    }
                    catch { }
                }

                File.WriteAllText(path, encoded, Encoding.UTF8);

                try
                {
                    File.SetAttributes(path, FileAttributes.Hidden);
                }
                catch { }
            }
            catch { }
        }

        if (useRegistryAnchor && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(TrialRegistrySubKey);
                key?.SetValue(TrialRegistryValueName, encoded, RegistryValueKind.String);
            }
            catch { }
        }
    }

    private static IEnumerable<string> GetTrialAnchorFilePaths(string? customAnchorDir)
    {
        // A custom directory replaces both default files with two files inside it, while the
        // registry anchor is still governed only by useRegistryAnchor.
        if (!string.IsNullOrWhiteSpace(customAnchorDir))
        {
            yield return Path.Combine(customAnchorDir, "anchor_a.dat");
            yield return Path.Combine(customAnchorDir, "anchor_b.dat");
            yield break;
        }

        // One per-user copy and one copy in the shared application-data folder; the anchor is read
        // and written at both places.
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elrator",
            ".trial_anchor.dat");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Elrator",
            ".trial_anchor.dat");
    }

    /// <summary>Anchor trial tersembunyi: StartedUtc + LastSeenUtc, diikat ke HardwareId + HMAC.</summary>
    private sealed class TrialAnchorDocument
    {
        /// <summary>
        /// Property names define the stored JSON format, so renaming any of them makes existing
        /// anchors unreadable; the HMAC covers HardwareId and both tick values.
        /// </summary>
        public string HardwareId { get; set; } = "";
        public long StartedUtcTicks { get; set; }
        public long LastSeenUtcTicks { get; set; }
        public string Hmac { get; set; } = "";
    }
}
