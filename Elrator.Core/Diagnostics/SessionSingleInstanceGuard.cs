/*
 * Allows one process per role key in each Windows logon session, using a named mutex scoped by
 * session id plus a scan for an older process of the same name in that session. The process that
 * wins keeps the mutex and can start a background thread. That thread waits on a named auto-reset
 * event and runs a callback each time the event is set. A later process gets a non-primary guard:
 * it sets that event, tries to restore and focus the older process's main window, and releases
 * everything it opened. Dispose stops the listener and releases the mutex, so the primary must
 * keep its guard alive while it runs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Elrator.Core.Diagnostics;

/// <summary>
/// Ensures only one Elrator UI instance runs per app role and Windows logon session.
/// Does not block RDP / Parsec / Sunshine / VNC multi-session seats (each session = one Student).
/// </summary>
public sealed class SessionSingleInstanceGuard : IDisposable
{
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private readonly Mutex? _mutex;
    private readonly EventWaitHandle? _wakeEvent;
    private readonly ManualResetEventSlim? _stopEvent;
    private readonly Thread? _listenerThread;
    /// <summary>
    /// 0 until the first Dispose, then swapped to 1 atomically so cleanup runs only once.
    /// </summary>
    private int _disposed;

    /// <summary>False when another copy of this role already owns the logon session.</summary>
    public bool IsPrimaryInstance { get; }

    /// <summary>
    /// Only Acquire creates guards; a non-primary guard holds no handles at all.
    /// </summary>
    private SessionSingleInstanceGuard(
        bool isPrimary,
        Mutex? mutex,
        EventWaitHandle? wakeEvent,
        ManualResetEventSlim? stopEvent,
        Thread? listenerThread)
    {
        IsPrimaryInstance = isPrimary;
        _mutex = mutex;
        _wakeEvent = wakeEvent;
        _stopEvent = stopEvent;
        _listenerThread = listenerThread;
    }

    public static SessionSingleInstanceGuard Acquire(
        string appKey,
        Action? onSecondInstanceActivated = null)
    {
        using var self = Process.GetCurrentProcess();
        var sessionId = self.SessionId;
        var selfPid = self.Id;
        DateTime selfStartUtc;
        // Start time is the tie-break against peers; if it cannot be read, the current time is
        // used, so any peer with a readable start time counts as older.
        try { selfStartUtc = self.StartTime.ToUniversalTime(); }
        catch { selfStartUtc = DateTime.UtcNow; }

        // Session-scoped name: per role x per logon session. Two students on one PC can run.
        var mutexName = $@"Local\Elrator_{appKey}_SingleInstance_S{sessionId}";
        // Uses the same role and session scope as the mutex, so a signal reaches only the instance
        // in this session.
        var wakeName = $@"Local\Elrator_{appKey}_WakeEvent_S{sessionId}";

        Mutex? mutex = null;
        var owns = false;
        try
        {
            // Asks for initial ownership. If the mutex already existed, a zero-timeout wait still
            // claims it when the holder has released it, and an abandoned mutex left by an ended
            // holder also counts as owned.
            mutex = new Mutex(true, mutexName, out owns);
            if (!owns)
            {
                try
                {
                    if (mutex.WaitOne(0)) owns = true;
                }
                catch (AbandonedMutexException)
                {
                    owns = true;
                }
            }
        }
        catch
        {
            owns = true; // if we cannot open the mutex, fall back to process-scan guard
        }

        // Runs even when the mutex was claimed, so an older same-session process still wins if the
        // mutex could not be created or was only freed moments ago.
        var existingPeer = FindOlderSameSessionPeer(self.ProcessName, selfPid, sessionId, selfStartUtc);
        if (!owns || existingPeer != null)
        {
            // Non-primary path: wake the older instance, release and close any mutex this process
            // just claimed, then return a guard with no handles.
            TrySignalExistingInstance(wakeName, existingPeer);
            existingPeer?.Dispose();
            if (mutex != null)
            {
                if (owns)
                {
                    try { mutex.ReleaseMutex(); } catch { }
                }

                try { mutex.Dispose(); } catch { }
            }

            return new SessionSingleInstanceGuard(false, null, null, null, null);
        }

        EventWaitHandle? wakeEvent = null;
        ManualResetEventSlim? stopEvent = null;
        Thread? listenerThread = null;
        if (onSecondInstanceActivated != null)
        {
            try
            {
                // Auto-reset, so each Set from a later launch releases one wait and runs the
                // callback once.
                wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, wakeName);
                stopEvent = new ManualResetEventSlim(false);
                var handles = new WaitHandle[] { wakeEvent, stopEvent.WaitHandle };
                listenerThread = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Index 0 is the wake event and 1 is the stop handle set by Dispose;
                            // the callback runs on this background thread, and its exceptions are
                            // swallowed.
                            var idx = WaitHandle.WaitAny(handles);
                            if (idx != 0) break; // stop signal
                            try { onSecondInstanceActivated(); } catch { }
                        }
                    }
                    catch { }
                })
                {
                    // A background thread, so it does not keep the process alive on exit.
                    IsBackground = true,
                    Name = $"Elrator-{appKey}-WakeListener"
                };
                listenerThread.Start();
            }
            catch
            {
                // If the listener cannot be set up, the guard stays primary but has no wake
                // support.
                try { wakeEvent?.Dispose(); } catch { }
                try { stopEvent?.Dispose(); } catch { }
                wakeEvent = null;
                stopEvent = null;
                listenerThread = null;
            }
        }

        return new SessionSingleInstanceGuard(true, mutex, wakeEvent, stopEvent, listenerThread);
    }

    /// <summary>
    /// Mutex covers normal launches. The process scan is a belt-and-suspenders filter
    /// that finds an older instance of the same process in the same session.
    /// </summary>
    private static Process? FindOlderSameSessionPeer(string processName, int currentPid, int sessionId, DateTime currentStartUtc)
    {
        Process? peer = null;
        try
        {
            foreach (var p in Process.GetProcessesByName(processName))
            {
                var keep = false;
                try
                {
                    // Skips itself, exited processes and other sessions. A peer has priority if it
                    // started earlier, or at the same instant with a lower process id; an
                    // unreadable start time counts as earliest.
                    if (p.Id == currentPid) continue;
                    if (p.HasExited) continue;
                    if (p.SessionId != sessionId) continue; // critical — multi-seat
                    DateTime pStart;
                    try { pStart = p.StartTime.ToUniversalTime(); }
                    catch { pStart = DateTime.MinValue; }

                    var shouldYield = pStart < currentStartUtc ||
                                      (pStart == currentStartUtc && p.Id < currentPid);
                    if (!shouldYield) continue;
                    // Only the first qualifying peer is kept and returned undisposed for the
                    // caller to own; every other Process object is disposed in the finally block.
                    if (peer == null)
                    {
                        peer = p;
                        keep = true;
                    }
                }
                catch
                {
                }
                finally
                {
                    if (!keep) try { p.Dispose(); } catch { }
                }
            }
        }
        catch
        {
        }

        return peer;
    }

    private static void TrySignalExistingInstance(string wakeEventName, Process? existingPeer)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Fails quietly when the primary created no wake event, leaving only the window
                // fallback below.
                if (EventWaitHandle.TryOpenExisting(wakeEventName, out var wake))
                {
                    using (wake)
                    {
                        wake.Set();
                    }
                }
            }
            catch
            {
            }
        }

        // Legacy / fallback: try to bring the other instance to the foreground directly.
        try
        {
            if (existingPeer != null && !existingPeer.HasExited)
            {
                var handle = existingPeer.MainWindowHandle;
                // The handle is zero when the process has no main window, and then nothing is
                // brought forward.
                if (handle != IntPtr.Zero)
                {
                    ShowWindow(handle, SW_RESTORE);
                    SetForegroundWindow(handle);
                }
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try { _stopEvent?.Set(); } catch { }
        // Waits up to 200 ms for the listener to see the stop signal before the handles it waits
        // on are disposed.
        try { _listenerThread?.Join(200); } catch { }
        try { _wakeEvent?.Dispose(); } catch { }
        try { _stopEvent?.Dispose(); } catch { }

        if (_mutex != null)
        {
            // ReleaseMutex throws unless it is called on the thread that owns the mutex; that
            // error is swallowed, and the handle is still closed.
            try { _mutex.ReleaseMutex(); } catch { }
            try { _mutex.Dispose(); } catch { }
        }
    }
}
