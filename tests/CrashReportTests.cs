/*
 * Exercises the crash report manager against a per-test temporary folder. It covers recording,
 * listing, zip export and clearing, and upload to a local HTTP endpoint stub or to a port with no
 * listener. It also covers the LAN path, where a student's pending reports survive a restart, are
 * drained once and are then stored by a teacher.
 */
using System.IO.Compression;
using System.Text.Json;
using Elrator.Core.Diagnostics;
using Elrator.Core.Models;
using Elrator.Stubs;

namespace Elrator.Tests;

public class CrashReportTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The exception is actually thrown so that it carries a stack trace, which the recorded report
    /// is expected to keep.
    /// </summary>
    private static Exception Thrown()
    {
        try { throw new InvalidOperationException("Disk full"); }
        catch (Exception ex) { return ex; }
    }

    [Fact]
    public void RecordedReportsAreListedExportedAndCleared()
    {
        using var crash = new CrashReportManager("Teacher", "5.0.2", enableCloudUpload: false, customLogsDir: _dir.File("logs"))
        {
            SeatNumberProvider = () => 12
        };

        var report = crash.RecordException("SAVE", Thrown(), "Saving");
        crash.RecordError("AUDIO", "No device");

        // The context text and the exception message are expected joined as "Saving | Disk full",
        // with the seat number taken from SeatNumberProvider.
        Assert.Equal(("Saving | Disk full", "System.InvalidOperationException", 12), (report.Message, report.ExceptionType, report.SeatNumber));
        var recent = crash.GetRecentReports();
        Assert.Equal(2, recent.Count);
        Assert.Contains(recent, r => r.ReportId == report.ReportId && r.StackTrace.Contains("Disk full"));

        var zipPath = _dir.File("diag.zip");
        crash.ExportDiagnosticZip(zipPath);
        // Exporting twice to the same path must leave one archive holding two report entries, not
        // duplicates.
        crash.ExportDiagnosticZip(zipPath);
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            Assert.Contains(zip.Entries, e => e.Name == "system-summary.txt");
            Assert.Equal(2, zip.Entries.Count(e => e.Name.StartsWith("report_")));
        }

        // Only a lower bound of four removed items is asserted for the two recorded reports.
        Assert.True(crash.ClearOldReports() >= 4);
        Assert.Empty(crash.GetRecentReports());
    }

    [Fact]
    public async Task FlushUploadsPendingReportsToTheEndpointAndMarksThemUploaded()
    {
        using var endpoint = new CrashReportEndpointStub(TempDir.FreePort());
        endpoint.Start();
        using var crash = new CrashReportManager("Teacher", "5.0.2", true, _dir.File("logs"), endpoint.BaseUrl + "crash-report");

        var report = crash.RecordException("UNHANDLED", Thrown());
        // The tuple is (uploaded, still pending); the second flush below returning (0, 0) shows
        // that uploaded reports are not sent again.
        var (uploaded, remaining) = await crash.FlushCloudUploadsNowAsync();

        Assert.Equal((1, 0), (uploaded, remaining));
        var received = JsonSerializer.Deserialize<DiagnosticCrashReport>(Assert.Single(endpoint.Received))!;
        Assert.Equal(report.ReportId, received.ReportId);
        Assert.True(Assert.Single(crash.GetRecentReports()).UploadedToCloud);
        Assert.Equal((0, 0), await crash.FlushCloudUploadsNowAsync());
    }

    [Fact]
    public async Task FailedUploadKeepsReportsPending()
    {
        // A freshly freed port has no listener, so the upload fails and the report must stay
        // pending.
        using var crash = new CrashReportManager("Teacher", "5.0.2", true, _dir.File("logs"), $"http://127.0.0.1:{TempDir.FreePort()}/");
        crash.RecordError("NET", "offline");

        Assert.Equal((0, 1), await crash.FlushCloudUploadsNowAsync());
        Assert.False(Assert.Single(crash.GetRecentReports()).UploadedToCloud);
    }

    [Fact]
    public async Task WithCloudOffReportsWaitForTheLanAndTheTeacherStoresThem()
    {
        var studentDir = _dir.File("student");
        DiagnosticCrashReport forwarded;
        using (var student = new CrashReportManager("Student", "5.0.2", false, studentDir))
        {
            student.RecordError("MIC", "Headset unplugged");
            // With cloud upload off, the flush uploads nothing and leaves the one report pending.
            Assert.Equal((0, 1), await student.FlushCloudUploadsNowAsync());
        }

        // A restart reloads the pending report into the LAN queue, past an unreadable one;
        // draining empties it for good.
        File.WriteAllText(Path.Combine(studentDir, "pending", "report_00000000_000000_000_broken00.json"), "{");
        using (var student = new CrashReportManager("Student", "5.0.2", false, studentDir))
        {
            forwarded = Assert.Single(student.DrainPendingLanReports());
            Assert.Empty(student.DrainPendingLanReports());
        }
        using (var student = new CrashReportManager("Student", "5.0.2", false, studentDir))
            Assert.Empty(student.DrainPendingLanReports());

        using var teacher = new CrashReportManager("Teacher", "5.0.2", false, _dir.File("teacher"));
        // The flag is set here so the assertion below shows that ingest stores the report as not
        // yet uploaded; the teacher's own LAN queue also stays empty.
        forwarded.UploadedToCloud = true;
        teacher.IngestRemoteStudentReport(forwarded);
        var stored = Assert.Single(teacher.GetRecentReports());
        Assert.Equal(("Student", "Headset unplugged", false), (stored.AppRole, stored.Message, stored.UploadedToCloud));
        Assert.Empty(teacher.DrainPendingLanReports());
    }
}
