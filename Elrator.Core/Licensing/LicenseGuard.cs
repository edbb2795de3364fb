/*
 * Defines licence data and its signed wrapper. LicensePayload lists the school, hardware id, seat
 * limit, plan, expiry and deactivation counts. SignedLicenseDocument carries a payload and a
 * signature as Base64 text. LicenseValidationResult reports a verdict with a message and,
 * optionally, the licence.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Elrator.Core.Licensing;

public sealed class LicensePayload
{
    public string Product { get; set; } = "ELRATOR-V5";
    public string SchoolName { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public int MaxSeats { get; set; } = 40;
    public DateTime IssuedAtUtc { get; set; } = DateTime.UtcNow;
    public string PlanType { get; set; } = "perpetual";
    /// <summary>
    /// Null means no expiry date is recorded, and the plan defaults to "perpetual".
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }
    public int MaxDeactivations { get; set; } = 3;
    public bool IsBuiltInTrial { get; set; } = false;
    public string? SerialKey { get; set; }
    public int DeactivationsUsed { get; set; }
}

public sealed class SignedLicenseDocument
{
    public string PayloadBase64 { get; set; } = "";
    public string SignatureBase64 { get; set; } = "";
}

/// <summary>
/// License defaults to null, so a result can be built from the verdict and message alone.
/// </summary>
public sealed record LicenseValidationResult(bool IsValid, string Message, LicensePayload? License = null);
