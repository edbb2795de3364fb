/*
 * Turns exceptions or error messages into diagnostic reports and writes each one to a per-role
 * logs folder. Each report is stamped with role, version, seat, OS, audio and multi-session
 * details, then saved as an indented JSON file and as one line in a per-day log. Every new report
 * is also copied into a pending subfolder. When cloud upload is on, a loop started by the
 * constructor posts the pending files oldest first and deletes each one that succeeds. When it is
 * off, reports wait in an in-memory queue for LAN transfer, and draining that queue removes their
 * pending copies. Directory scans, writes and deletes are taken under one lock, and the stored
 * report count is capped by pruning the oldest names.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Elrator.Core.Models;

namespace Elrator.Core.Diagnostics;

/// <summary>
/// Global crash & diagnostic telemetry pipeline for all Elrator roles.
/// Captures structured reports, persists them as durable JSON files, and can asynchronously
/// upload them to the configured endpoint.
/// </summary>
public sealed class CrashReportManager : IDisposable
{
    /// <summary>Default upload endpoint.</summary>
    public const string DefaultEndpointUrl = "https://lab-vendor.example/elrator/api/crash-report.php";
    /// <summary>HTTP header that carries the ingest token.</summary>
    public const string IngestHeaderName = "X-Elrator-Key";
    /// <summary>Ingest token sent with every upload.</summary>
    public const string IngestToken = "YOUR_INGEST_TOKEN";

    private readonly string _role;
    private readonly string _appVersion;
    private readonly string _logsDir;
    private readonly string _pendingDir;
    /// <summary>
    /// Taken around directory scans, writes and deletes in both folders, so pruning, listing and
    /// upload bookkeeping do not interleave within this instance; the C# lock is reentrant, so
    /// nested calls on one thread are fine.
    /// </summary>
    private readonly object _fileLock = new();
    /// <summary>
    /// Filled only when cloud upload is off, both by new reports and, at construction, by pending
    /// files left over from earlier runs.
    /// </summary>
    private readonly ConcurrentQueue<DiagnosticCrashReport> _lanForwardQueue = new();
    /// <summary>
    /// Cancelled by Dispose to end the background upload loop and any request it has in flight.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly bool _enableCloudUpload;
    private readonly string _endpointUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// Upper bound on report_*.json files kept in the logs folder; PruneExcessReports enforces it
    /// after every save.
    /// </summary>
    private const int MaxStoredReports = 120;

    /// <summary>When true, self-serve cloud uploads are enabled (Admin/Teacher only).</summary>
    public bool AutoUploadEnabled { get; set; } = true;

    /// <summary>Optional hook supplying the seat number of the local role instance.</summary>
    public Func<int>? SeatNumberProvider { get; set; }

    /// <summary>Optional hook supplying a human-readable audio stack summary.</summary>
    public Func<string>? AudioSummaryProvider { get; set; }

    /// <summary>Raised after every locally persisted diagnostic report (on any thread).</summary>
    public event Action<DiagnosticCrashReport>? ReportRecorded;

    /// <summary>Raised when student-side reports should be forwarded via LAN to the teacher.</summary>
    public event Action<DiagnosticCrashReport>? LanForwardReady;

    public string LogsDirectory => _logsDir;

    public CrashReportManager(
        string role,
        string appVersion,
        bool enableCloudUpload,
        string? customLogsDir = null,
        string? customEndpointUrl = null)
    {
        _role = role;
        _appVersion = appVersion;
        _enableCloudUpload = enableCloudUpload;
        // A null, empty or whitespace-only custom URL falls back to the default endpoint.
        _endpointUrl = string.IsNullOrWhiteSpace(customEndpointUrl)
            ? DefaultEndpointUrl
            : customEndpointUrl;

        // By default each role gets its own folder under local application data; a non-null custom
        // folder is used exactly as given, without the role appended.
        _logsDir = customLogsDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elrator", "DiagnosticLogs", role);
        _pendingDir = Path.Combine(_logsDir, "pending");

        // Both folders must exist before any scan, because Directory.GetFiles throws on a missing
        // folder and LoadPendingLanQueue runs right after.
        Directory.CreateDirectory(_logsDir);
        Directory.CreateDirectory(_pendingDir);

        // The 10-second timeout bounds each upload POST, so one stalled request cannot hold an
        // upload batch much longer than that.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", $"Elrator-{role}/{appVersion}");
        // Added as a default header, so every request sent through this client carries it.
        _http.DefaultRequestHeaders.TryAddWithoutValidation(IngestHeaderName, IngestToken);

        // Restores unsent LAN reports before any new report is recorded, so older reports stay
        // ahead of new ones in the queue.
        LoadPendingLanQueue();

        if (_enableCloudUpload)
        {
            // Started without awaiting; the loop catches its own exceptions and runs until Dispose
            // cancels the token.
            _ = Task.Run(() => BackgroundUploadLoopAsync(_cts.Token), _cts.Token);
        }
    }

    /// <summary>
    /// Heuristics for RDP / Parsec / VNC multi-session hosts.
    /// </summary>
    public static bool DetectMultiseatHost()
    {
        // Collects the distinct non-zero session ids of explorer processes; two or more, for
        // example sessions 1 and 3, returns true. A single desktop session, or any failure to list
        // processes, returns false.
        try
        {
            var explorers = System.Diagnostics.Process.GetProcessesByName("explorer");
            var sessions = new HashSet<int>();
            foreach (var p in explorers)
            {
                try
                {
                    // Session 0 is skipped, so only interactive logon sessions count.
                    if (p.SessionId > 0) sessions.Add(p.SessionId);
                }
                catch
                {
                    /* access denied or races are non-fatal. */
                }
                finally
                {
                    // Each Process object holds a handle, so every one is disposed whether or not
                    // its session could be read.
                    p.Dispose();
                }
            }

            return sessions.Count > 1;
        }
        catch
        {
            return false;
        }
    }

    public DiagnosticCrashReport RecordException(string category, Exception ex, string? contextMessage = null)
    {
        // Context is prefixed, so "Saving" with "Disk full" gives "Saving | Disk full"; blank
        // context leaves the exception message as is.
        var msg = string.IsNullOrWhiteSpace(contextMessage)
            ? ex.Message
            : contextMessage + " | " + ex.Message;

        // The stack trace field receives ex.ToString(), which also carries the message and any
        // inner exceptions.
        return RecordInternal(category, ex.GetType().FullName ?? ex.GetType().Name, msg, ex.ToString());
    }

    public DiagnosticCrashReport RecordError(string category, string message, string? details = null)
    {
        // Errors that have no exception use the fixed type label ApplicationError, and an empty
        // trace when no details are given.
        return RecordInternal(category, "ApplicationError", message, details ?? "");
    }

    private DiagnosticCrashReport RecordInternal(
        string category,
        string exType,
        string message,
        string stackTrace)
    {
        // The N-format id is 32 hex characters; its first 8 end the file name, which is how
        // pending copies are later found. The seat is 0 without a provider, and every text field
        // is cut to a fixed limit. The multi-session process scan also runs again for each report.
        var report = new DiagnosticCrashReport
        {
            ReportId = Guid.NewGuid().ToString("N"),
            TimestampUtc = DateTime.UtcNow,
            AppRole = _role,
            AppVersion = _appVersion,
            SeatNumber = SeatNumberProvider?.Invoke() ?? 0,
            OsDescription = RuntimeInformation.OSDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            Is64BitOs = Environment.Is64BitOperatingSystem,
            IsMultiseatHost = DetectMultiseatHost(),
            AudioDeviceSummary = Truncate(AudioSummaryProvider?.Invoke() ?? "", 180),
            Category = Truncate(category, 64),
            ExceptionType = Truncate(exType, 128),
            Message = Truncate(message, 600),
            StackTrace = Truncate(stackTrace, 6000),
            UploadedToCloud = false
        };

        // Saved before queueing or raising events, so a handler that drains the queue at once
        // finds and deletes the pending copy instead of leaving it behind.
        SaveReportLocally(report, enqueueForTransfer: true);

        if (!_enableCloudUpload)
        {
            // With cloud upload off, the report also waits in memory for LAN transfer, and
            // LanForwardReady fires on the calling thread.
            _lanForwardQueue.Enqueue(report);
            LanForwardReady?.Invoke(report);
        }

        // Raised last on the calling thread, and raised even when the save to disk failed
        // silently.
        ReportRecorded?.Invoke(report);
        return report;
    }

    /// <summary>
    /// Admin-side: ingest a student report after receiving it over the LAN.
    /// </summary>
    public void IngestRemoteStudentReport(DiagnosticCrashReport studentReport)
    {
        if (studentReport == null) return;
        // Relabels the report as Student and clears its uploaded flag so it goes through this
        // side's pending upload path. Only message and stack trace are truncated again; all other
        // fields are kept as received, and the report is not put on the LAN queue.
        studentReport.AppRole = "Student";
        studentReport.UploadedToCloud = false;
        studentReport.Message = Truncate(studentReport.Message, 600);
        studentReport.StackTrace = Truncate(studentReport.StackTrace, 6000);
        SaveReportLocally(studentReport, enqueueForTransfer: true);
        ReportRecorded?.Invoke(studentReport);
    }

    /// <summary>Drain reports waiting for LAN forward to teacher (student-side).</summary>
    public List<DiagnosticCrashReport> DrainPendingLanReports()
    {
        var list = new List<DiagnosticCrashReport>();
        // Empties the queue and deletes each report's pending file, so drained reports are not
        // reloaded into the queue on the next start.
        while (_lanForwardQueue.TryDequeue(out var r))
        {
            list.Add(r);
            DeletePendingFile(r.ReportId);
        }
        return list;
    }

    public List<DiagnosticCrashReport> GetRecentReports(int maxCount = 60)
    {
        var list = new List<DiagnosticCrashReport>();
        lock (_fileLock)
        {
            try
            {
                // Names begin with the UTC time to the millisecond, so descending name order lists
                // newest first; a maxCount of 60 reads at most the 60 newest files.
                var files = Directory.GetFiles(_logsDir, "report_*.json")
                    .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                    .Take(maxCount);
                foreach (var file in files)
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var rep = JsonSerializer.Deserialize<DiagnosticCrashReport>(json);
                        if (rep != null) list.Add(rep);
                    }
                    catch
                    {
                        /* Skip corrupt residual files. */
                    }
                }
            }
            catch
            {
                /* Directory inspection is best-effort. */
            }
        }

        return list;
    }

    public int ClearOldReports()
    {
        var removed = 0;
        lock (_fileLock)
        {
            // Deletes every .json and .log file in both the logs and pending folders, including
            // daily logs and reports not yet sent, and returns how many deletions succeeded. The
            // in-memory LAN queue is left unchanged.
            foreach (var dir in new[] { _logsDir, _pendingDir })
            {
                try
                {
                    foreach (var f in Directory.GetFiles(dir, "*.json").Concat(Directory.GetFiles(dir, "*.log")))
                    {
                        try
                        {
                            File.Delete(f);
                            removed++;
                        }
                        catch
                        {
                            /* Skip locked files. */
                        }
                    }
                }
                catch
                {
                    /* Skip */
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Flush queued cloud uploads immediately (manual "Upload Reports" action).
    /// </summary>
    public async Task<(int uploaded, int remaining)> FlushCloudUploadsNowAsync(CancellationToken ct = default)
    {
        // When upload is off, either from construction or through AutoUploadEnabled, nothing is
        // sent and only the current pending count is returned.
        if (!_enableCloudUpload || !AutoUploadEnabled)
            return (0, CountPendingFiles());

        var uploaded = 0;
        string[] pendingFiles;
        // Only the file list is taken under the lock; reads and POSTs run outside it so saves are
        // not blocked by network waits, and files added after this snapshot wait for the next
        // call.
        lock (_fileLock)
        {
            pendingFiles = Directory.Exists(_pendingDir)
                ? Directory.GetFiles(_pendingDir, "report_*.json").OrderBy(f => f).ToArray()
                : Array.Empty<string>();
        }

        foreach (var pf in pendingFiles)
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                var json = await File.ReadAllTextAsync(pf, ct).ConfigureAwait(false);
                var report = JsonSerializer.Deserialize<DiagnosticCrashReport>(json);
                // A file whose JSON is the literal null is dropped from pending rather than
                // retried.
                if (report == null)
                {
                    try { File.Delete(pf); } catch { }
                    continue;
                }

                // Posts the file text exactly as stored, not a re-serialisation of the parsed
                // report.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync(_endpointUrl, content, ct).ConfigureAwait(false);
                // On success the pending copy is removed and the stored copy rewritten with
                // UploadedToCloud set. The first failing status stops the batch: 3 of 5 sent then
                // a 500 returns (3, 2) if no new files arrived.
                if (resp.IsSuccessStatusCode)
                {
                    uploaded++;
                    report.UploadedToCloud = true;
                    MarkReportUploaded(report, pf);
                }
                else
                {
                    break;
                }
            }
            catch
            {
                // Any exception, including cancellation during the read or the POST, ends the
                // batch; the unsent files stay pending for a later call.
                break;
            }
        }

        return (uploaded, CountPendingFiles());
    }

    /// <summary>
    /// Zip every log + report JSON for support escalation.
    /// </summary>
    public void ExportDiagnosticZip(string targetZipPath)
    {
        // ZipArchiveMode.Create opens the target as a new file and fails if it exists, so any
        // previous export is deleted first.
        if (File.Exists(targetZipPath)) File.Delete(targetZipPath);

        using var zip = ZipFile.Open(targetZipPath, ZipArchiveMode.Create);
        var summary = new StringBuilder();
        summary.AppendLine("=========================================================");
        summary.AppendLine("  ELRATOR LANGUAGE LABORATORY — DIAGNOSTIC LOG PACKAGE");
        summary.AppendLine("  Example Vendor Ltd (https://lab-vendor.example/elrator/)");
        summary.AppendLine("=========================================================");
        summary.AppendLine($"Exported UTC  : {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z");
        summary.AppendLine($"App Role      : {_role}");
        summary.AppendLine($"App Version   : v{_appVersion}");
        summary.AppendLine($"OS            : {RuntimeInformation.OSDescription}");
        summary.AppendLine($"Process Arch  : {RuntimeInformation.ProcessArchitecture} (64-bit OS: {Environment.Is64BitOperatingSystem})");
        summary.AppendLine($"Multiseat PC  : {DetectMultiseatHost()}");
        summary.AppendLine($"Audio Device  : {AudioSummaryProvider?.Invoke() ?? "N/A"}");
        // Counts readable reports, capped at MaxStoredReports.
        summary.AppendLine($"Total Reports : {GetRecentReports(MaxStoredReports).Count}");
        summary.AppendLine("=========================================================");

        using (var writer = new StreamWriter(zip.CreateEntry("system-summary.txt", CompressionLevel.Optimal).Open(), Encoding.UTF8))
        {
            writer.Write(summary.ToString());
        }

        // Only stored report files and daily log files are packed; pending copies are not
        // included.
        lock (_fileLock)
        {
            foreach (var file in Directory.GetFiles(_logsDir, "report_*.json")
                         .Concat(Directory.GetFiles(_logsDir, "elrator_*.log")))
            {
                try
                {
                    zip.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                }
                catch
                {
                    /* Skip in-flight locks. */
                }
            }
        }
    }

    private void SaveReportLocally(DiagnosticCrashReport report, bool enqueueForTransfer)
    {
        lock (_fileLock)
        {
            try
            {
                // The name is report_, then the UTC time to the millisecond, then the first 8 id
                // characters. The pending copy gets the same name, so later steps can match the
                // two files by name. An id shorter than 8 characters throws here, and the catch
                // leaves the report unsaved.
                var fileName = $"report_{report.TimestampUtc:yyyyMMdd_HHmmss_fff}_{report.ReportId[..8]}.json";
                var filePath = Path.Combine(_logsDir, fileName);
                var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json, Encoding.UTF8);

                if (enqueueForTransfer)
                {
                    File.WriteAllText(Path.Combine(_pendingDir, fileName), json, Encoding.UTF8);
                }

                // The file is named by local date while the line shows UTC time, so lines written
                // near midnight can go into a file whose date differs from the time shown; a seat
                // of 7 prints as #07.
                var dailyLog = Path.Combine(_logsDir, $"elrator_{DateTime.Now:yyyyMMdd}.log");
                var line = $"[{report.TimestampUtc:HH:mm:ss}Z] [{report.AppRole}#{report.SeatNumber:00}] [v{report.AppVersion}] [{report.Category}] {report.ExceptionType}: {report.Message}{Environment.NewLine}";
                File.AppendAllText(dailyLog, line, Encoding.UTF8);

                // Runs under the same lock after the write, so the cap applies to the report just
                // added as well.
                PruneExcessReports();
            }
            catch
            {
                /* Disk unavailable — report is not persisted. */
            }
        }
    }

    /// <summary>
    /// Deletes the pending copy first, then rewrites the stored copy of the same name only if it
    /// still exists, so a report pruned in the meantime is not recreated.
    /// </summary>
    private void MarkReportUploaded(DiagnosticCrashReport report, string pendingFilePath)
    {
        lock (_fileLock)
        {
            try
            {
                File.Delete(pendingFilePath);
            }
            catch
            {
                /* Already removed. */
            }
            try
            {
                var localPath = Path.Combine(_logsDir, Path.GetFileName(pendingFilePath));
                if (File.Exists(localPath))
                {
                    var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(localPath, json, Encoding.UTF8);
                }
            }
            catch
            {
                /* Non-fatal metadata refresh. */
            }
        }
    }

    private void DeletePendingFile(string reportId)
    {
        lock (_fileLock)
        {
            try
            {
                // Matches pending files ending in an underscore plus the first 8 id characters,
                // the same suffix SaveReportLocally writes; shorter ids are used whole.
                var shortId = reportId.Length >= 8 ? reportId[..8] : reportId;
                foreach (var f in Directory.GetFiles(_pendingDir, $"*_{shortId}.json"))
                    File.Delete(f);
            }
            catch
            {
                /* Ignore */
            }
        }
    }

    private void LoadPendingLanQueue()
    {
        // With cloud upload on, pending files belong to the uploader and are not queued for LAN
        // transfer.
        if (_enableCloudUpload) return;
        lock (_fileLock)
        {
            try
            {
                foreach (var f in Directory.GetFiles(_pendingDir, "report_*.json").OrderBy(x => x))
                {
                    // An unreadable file is skipped; the files after it still load.
                    try
                    {
                        var json = File.ReadAllText(f);
                        var rep = JsonSerializer.Deserialize<DiagnosticCrashReport>(json);
                        if (rep != null) _lanForwardQueue.Enqueue(rep);
                    }
                    catch
                    {
                        /* Skip */
                    }
                }
            }
            catch
            {
                /* Ignore */
            }
        }
    }

    private int CountPendingFiles()
    {
        lock (_fileLock)
        {
            try
            {
                return Directory.Exists(_pendingDir)
                    ? Directory.GetFiles(_pendingDir, "report_*.json").Length
                    : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    private void PruneExcessReports()
    {
        try
        {
            var files = Directory.GetFiles(_logsDir, "report_*.json")
                .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                .Skip(MaxStoredReports);
            foreach (var f in files)
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private async Task BackgroundUploadLoopAsync(CancellationToken ct)
    {
        try
        {
            // Waits 8 seconds before the first upload attempt; cancellation during this wait ends
            // the loop quietly.
            await Task.Delay(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // AutoUploadEnabled is read on every cycle, so switching it takes effect without a
                // restart.
                if (AutoUploadEnabled && CountPendingFiles() > 0)
                {
                    await FlushCloudUploadsNowAsync(ct).ConfigureAwait(false);
                }
            }
            catch
            {
                /* Network/offline — retry next cycle */
            }

            try
            {
                // Waits 45 seconds between cycles; a failed batch is simply tried again after the
                // wait.
                await Task.Delay(TimeSpan.FromSeconds(45), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static string Truncate(string? s, int max)
    {
        // Null or empty becomes an empty string; longer strings are cut, so 700 characters with a
        // max of 600 keep the first 600.
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= max ? s : s[..max];
    }

    public void Dispose()
    {
        // Cancels first so the loop and any in-flight POST stop before the client they use is
        // disposed.
        _cts.Cancel();
        _http.Dispose();
        _cts.Dispose();
    }
}
