/*
 * Holds one roster entry of a class with a preferred seat. DisplayLabel, which is not serialized,
 * shows the name alone when StudentId is blank, and otherwise shows "Name (Id)".
 */
using System.Text.Json.Serialization;

namespace Elrator.Core.Models;

public sealed class RosterStudent
{
    public int Id { get; set; }
    public string ClassName { get; set; } = "";
    public int PreferredSeat { get; set; }
    public string StudentId { get; set; } = "";
    public string StudentName { get; set; } = "";

    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(StudentId)
        ? StudentName
        : $"{StudentName} ({StudentId})";
}
