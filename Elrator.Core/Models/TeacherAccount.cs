/*
 * Describes a teacher login with a role string. Every permission flag derives from IsAdmin, which
 * compares Role to "Admin" ignoring case. The flags are excluded from JSON, so only the stored
 * fields round-trip.
 */
using System;
using System.Text.Json.Serialization;

namespace Elrator.Core.Models;

public sealed class TeacherAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "Teacher";
    public string DefaultSubject { get; set; } = "Bahasa Inggris";

    [JsonIgnore]
    public bool IsAdmin => string.Equals(Role, "Admin", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool CanManageAccounts => IsAdmin;

    [JsonIgnore]
    public bool CanManageLabSystem => IsAdmin;

    [JsonIgnore]
    public bool CanManageMasterRoster => IsAdmin;

    [JsonIgnore]
    public bool CanManageAiSettings => IsAdmin;

    [JsonIgnore]
    public bool CanDeleteScoreArchives => IsAdmin;
}
