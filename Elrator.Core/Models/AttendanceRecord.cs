/*
 * Stores one student's attendance for a session, with the date kept as text and a nullable
 * check-in time. CheckInTimeText shows 24-hour HH:mm:ss or "-". SeatDisplay pads the seat to two
 * digits, so seat 7 shows "#07" and a seat of 0 or below shows "-". Neither property is
 * serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace Elrator.Core.Models;

public sealed class AttendanceRecord
{
    public int Id { get; set; }
    public string SessionDate { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string TeacherName { get; set; } = "";
    public string StudentId { get; set; } = "";
    public string StudentName { get; set; } = "";
    public int SeatNumber { get; set; }
    public DateTime? CheckInAt { get; set; }
    public string Status { get; set; } = "Hadir";
    public string Notes { get; set; } = "";

    [JsonIgnore]
    public string CheckInTimeText => CheckInAt.HasValue ? CheckInAt.Value.ToString("HH:mm:ss") : "-";

    [JsonIgnore]
    public string SeatDisplay => SeatNumber > 0 ? $"#{SeatNumber:00}" : "-";
}
