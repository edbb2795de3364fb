/*
 * The dashboard App opens after login. It shows the school, class, subject and teacher, lists the
 * class's licensed seats with the students online, and owns what the tool windows share: the
 * control server and its discovery beacon, the LAN media server, the audio devices and engine, and
 * the AI clients and offline engines, all disposed when the window closes. A student's hello gets
 * a seat and a welcome carrying the current class state; a disconnect frees the seat. Control
 * server events arrive off the UI thread and are handed to the dispatcher before any window is
 * touched. Logout sets LogoutRequested and closes, so App shows the login again.
 */
using System.Globalization;
using System.Windows;
using Elrator.Audio;
using Elrator.Core.AI;
using Elrator.Core.Data;
using Elrator.Core.Licensing;
using Elrator.Core.Models;
using Elrator.Core.Networking;
using Elrator.Teacher.AI;
using Elrator.UI;

namespace Elrator.Teacher;

public partial class MainWindow : Window
{
    private readonly ElratorDatabase _db;
    private readonly LicensePayload _license;
    private readonly string _className;
    private readonly string _subject;
    private readonly TeacherAccount _account;

    private readonly TeacherControlServer _server = new();
    private readonly LanMediaServer _mediaServer = new();
    private readonly AudioDeviceManager _devices = new();
    private readonly LabAudioEngine _engine;
    private readonly ElratorAiClient _aiClient;
    private readonly OfflineQuizGeneratorEngine _offlineQuiz;
    private readonly OfflineWhisperEngine _whisper = new();
    private readonly OfflinePiperTtsEngine _piper = new();
    private readonly string _teacherLanIp;

    /// <summary>The licensed seats, in seat order; LstSeats shows one row per entry.</summary>
    private readonly List<StudentSessionInfo> _seats;
    /// <summary>
    /// Maps a connection ID to its seat number; an entry exists only while that connection holds a
    /// seat, and FreeSeat uses it to find the seat again.
    /// </summary>
    private readonly Dictionary<string, int> _seatByConnection = new();
    /// <summary>Null until the teacher first applies student audio settings.</summary>
    private StudentAudioControlPayload? _lastStudentAudio;

    private NetPlayerWindow? _netPlayer;
    private QuickPollWindow? _quickPoll;

    // Kept in step by the AI Hub's callbacks.
    private int _cachedCredits = -1;
    private bool _allowStudentCloudPro;
    private string _quizMode;

    public bool LogoutRequested { get; private set; }

    public MainWindow(ElratorDatabase db, LicensePayload license, string className, TeacherAccount account, string subject)
    {
        InitializeComponent();
        FlowDirection = UiAppearanceManager.CurrentFlowDirection;
        _db = db;
        _license = license;
        _className = className;
        _account = account;
        _subject = subject;

        TxtSchool.Text = license.SchoolName;
        TxtSessionInfo.Text = $"{className} • {subject} • {account.DisplayName}";
        _seats = db.LoadSeats(className, license.MaxSeats);
        RefreshSeats();

        var lanIp = NetworkUtils.GetPrimaryLanIdentity().Ip;
        _teacherLanIp = string.IsNullOrWhiteSpace(lanIp) ? "127.0.0.1" : lanIp;

        _server.BeaconProvider = () => new DiscoveryBeacon { SchoolName = _license.SchoolName, ClassName = _className, MaxSeats = _license.MaxSeats };
        // Both handlers run on the UI thread one at a time, so _seats, _seatByConnection and the
        // list controls are never touched from two threads.
        _server.EnvelopeReceived += (conn, env) => Dispatcher.BeginInvoke(() => OnEnvelope(conn, env));
        _server.ClientDisconnected += conn => Dispatcher.BeginInvoke(() => OnDisconnected(conn));
        _server.Start();
        _mediaServer.Start();

        _engine = new LabAudioEngine(_devices, 0);
        // The saved preferences are applied before Start, so the engine starts with the stored
        // device IDs, gain, gate and codec.
        LoadTeacherAudioPrefs();
        // A failed audio start is recorded and shown in the status bar, but the window still opens
        // and the engine is still disposed on close.
        try
        {
            _engine.Start();
        }
        catch (Exception ex)
        {
            App.CrashReporter?.RecordException("AUDIO_START", ex);
            TxtStatus.Text = ex.Message;
        }

        // The same settings, and the same model per provider, that the AI Hub saves and applies.
        var provider = db.GetSetting("AiDirectProvider", "gemini");
        // Any provider value other than "openai", including an unknown one, gets the Gemini model.
        _aiClient = new ElratorAiClient
        {
            UseDirectApi = db.GetSetting("AiDirectEnabled", "0") == "1",
            DirectProvider = provider,
            DirectApiKey = db.GetSetting("AiDirectApiKey", ""),
            DirectModel = provider == "openai" ? "gpt-4o-mini" : "gemini-2.5-flash"
        };
        var llmUrl = db.GetSetting("AiLocalLlmUrl", OfflineQuizGeneratorEngine.DefaultLocalLlmUrl);
        // A blank saved URL, and not only a missing one, falls back to the default local URL.
        _offlineQuiz = new OfflineQuizGeneratorEngine
        {
            LocalLlmUrl = string.IsNullOrWhiteSpace(llmUrl) ? OfflineQuizGeneratorEngine.DefaultLocalLlmUrl : llmUrl
        };
        _allowStudentCloudPro = db.GetSetting("AiAllowStudentCloudPro", "0") == "1";
        _quizMode = db.GetSetting("AiQuizMode", "auto");
    }

    // ── Students ────────────────────────────────────────────────────────────

    private int OnlineCount => _seats.Count(s => s.IsOnline);

    /// <summary>
    /// Relies on LstSeats rows matching _seats by index, as RefreshSeats builds them; 0 when
    /// nothing is selected or the index is out of range.
    /// </summary>
    private int SelectedSeatNumber =>
        LstSeats.SelectedIndex >= 0 && LstSeats.SelectedIndex < _seats.Count ? _seats[LstSeats.SelectedIndex].SeatNumber : 0;

    private void RefreshSeats()
    {
        // Clearing the list drops the selection, so the index is saved and restored; it stays
        // valid because the row count always equals the fixed seat count.
        var selected = LstSeats.SelectedIndex;
        LstSeats.Items.Clear();
        foreach (var s in _seats)
            LstSeats.Items.Add(s.IsOnline ? $"#{s.SeatNumber:00}  ● {s.StudentName} ({s.IpAddress})" : $"#{s.SeatNumber:00}  ○");
        LstSeats.SelectedIndex = selected;
        TxtOnlineCount.Text = $"{OnlineCount} / {_seats.Count} online";
        // Keeps the poll window's online count in step with every seat change.
        _quickPoll?.RefreshOnlineCount();
    }

    private void OnEnvelope(string connectionId, ProtocolEnvelope envelope)
    {
        // Other envelope types are ignored, as is any payload that unpacks to null.
        switch (envelope.Type)
        {
            case nameof(StudentHelloPayload):
                if (envelope.Unpack<StudentHelloPayload>() is { } hello) WelcomeStudent(connectionId, hello);
                break;
            case nameof(QuickPollVotePayload):
                if (envelope.Unpack<QuickPollVotePayload>() is { } vote) _quickPoll?.IngestVote(vote);
                break;
        }
    }

    /// <summary>
    /// The preferred seat when it is free (the list holds only licensed seats), else the lowest
    /// free one; with none free the student gets no welcome.
    /// </summary>
    private void WelcomeStudent(string connectionId, StudentHelloPayload hello)
    {
        // A repeated hello on the same connection first releases its current seat, so one
        // connection never holds two; that seat is then free and can be given back.
        FreeSeat(connectionId);
        // If seat 5 is preferred but online, and seat 2 is the first offline seat in list order,
        // the student gets seat 2.
        var seat = _seats.FirstOrDefault(s => s.SeatNumber == hello.PreferredSeatNumber && !s.IsOnline)
                   ?? _seats.FirstOrDefault(s => !s.IsOnline);
        if (seat is null)
        {
            TxtStatus.Text = $"No free seat for {hello.StudentName} ({hello.HostName}).";
            return;
        }

        seat.ConnectionId = connectionId;
        seat.IsOnline = true;
        seat.StudentId = hello.StudentId;
        seat.StudentName = hello.StudentName;
        seat.HostName = hello.HostName;
        // The address the server saw for the connection wins over the one the student reported.
        seat.IpAddress = _server.GetClientRemoteIp(connectionId) ?? hello.IpAddress;
        seat.MacAddress = hello.MacAddress;
        seat.UsbHeadsetName = hello.UsbHeadsetName;
        seat.Platform = hello.Platform;
        seat.IsMultiseatHost = hello.IsMultiseatHost;
        seat.AudioUnicastPort = hello.AudioUnicastPort;
        seat.ScreenUnicastPort = hello.ScreenUnicastPort;
        seat.LastSeenUtc = DateTime.UtcNow;
        _seatByConnection[connectionId] = seat.SeatNumber;

        // The audio, net player and poll fields are null when nothing has been applied, the player
        // window was never opened, or no poll is running.
        _server.SendToClient(connectionId, ProtocolEnvelope.Create(nameof(WelcomeAckPayload), new WelcomeAckPayload
        {
            AssignedSeatNumber = seat.SeatNumber,
            MaxSeats = _license.MaxSeats,
            SchoolName = _license.SchoolName,
            ClassName = _className,
            ActiveLanguage = UiAppearanceManager.CurrentLanguage,
            ClassRoster = _db.GetClassRoster(_className),
            CurrentAudioControl = _lastStudentAudio,
            ActiveNetPlayer = _netPlayer?.LastActivePayload,
            ActiveQuickPoll = _quickPoll?.ActivePoll
        }));
        RefreshSeats();
    }

    private void OnDisconnected(string connectionId)
    {
        // Only a connection that held a seat redraws the list.
        if (FreeSeat(connectionId)) RefreshSeats();
    }

    private bool FreeSeat(string connectionId)
    {
        // Remove with out takes the seat number and drops the mapping in one step; a connection
        // without a seat returns false and changes nothing.
        if (!_seatByConnection.Remove(connectionId, out var seatNumber)) return false;
        // First can't miss here, because the map only ever stores numbers taken from _seats.
        var seat = _seats.First(s => s.SeatNumber == seatNumber);
        seat.IsOnline = false;
        // The student's name and other details stay on the seat; RefreshSeats shows an offline
        // seat without them, and the next hello overwrites them.
        seat.ConnectionId = "";
        return true;
    }

    /// <summary>
    /// The envelope type is the name of the type argument T, so a payload passed as a base type is
    /// labelled with the base type's name.
    /// </summary>
    private void Broadcast<T>(T payload) => _server.Broadcast(ProtocolEnvelope.Create(typeof(T).Name, payload));

    /// <summary>To every student, or only to the selected seat's connection.</summary>
    private void ApplyStudentAudio(StudentAudioControlPayload payload, bool toAll)
    {
        // Stored even when sent to one seat only, so every later welcome carries these settings.
        _lastStudentAudio = payload;
        if (toAll)
        {
            Broadcast(payload);
            return;
        }

        // Nothing is sent when no seat is selected or the selected seat is offline.
        var seat = _seats.FirstOrDefault(s => s.SeatNumber == SelectedSeatNumber && s.IsOnline);
        if (seat is not null)
            _server.SendToClient(seat.ConnectionId, ProtocolEnvelope.Create(nameof(StudentAudioControlPayload), payload));
    }

    // ── Teacher audio preferences ───────────────────────────────────────────

    private void LoadTeacherAudioPrefs()
    {
        var capture = _db.GetSetting("TeacherCaptureDeviceId", "");
        var render = _db.GetSetting("TeacherRenderDeviceId", "");
        // An empty saved ID means no preference, and the engine gets null so the device manager
        // chooses automatically.
        _engine.PreferredCaptureDeviceId = capture.Length > 0 ? capture : null;
        _engine.PreferredRenderDeviceId = render.Length > 0 ? render : null;
        // The invariant culture is used for both reading and saving, so "0.5" reads back the same
        // on systems with a comma decimal; a missing or unreadable value leaves the engine's
        // current setting.
        if (float.TryParse(_db.GetSetting("TeacherMicGain", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var gain))
            _engine.InputGain = gain;
        if (float.TryParse(_db.GetSetting("TeacherNoiseGate", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var gate))
            _engine.NoiseGateThreshold = gate;
        // Parsed by enum name; an empty or unknown string keeps the engine's current codec.
        if (Enum.TryParse<AudioCodecMode>(_db.GetSetting("TeacherCodec", ""), out var codec))
            _engine.CodecMode = codec;
    }

    /// <summary>
    /// All five values are written on every call, including empty strings for missing device
    /// preferences.
    /// </summary>
    private void SaveTeacherAudioPrefs()
    {
        _db.SetSetting("TeacherCaptureDeviceId", _engine.PreferredCaptureDeviceId ?? "");
        _db.SetSetting("TeacherRenderDeviceId", _engine.PreferredRenderDeviceId ?? "");
        _db.SetSetting("TeacherMicGain", _engine.InputGain.ToString(CultureInfo.InvariantCulture));
        _db.SetSetting("TeacherNoiseGate", _engine.NoiseGateThreshold.ToString(CultureInfo.InvariantCulture));
        _db.SetSetting("TeacherCodec", _engine.CodecMode.ToString());
    }

    // ── Tool windows ────────────────────────────────────────────────────────

    private void BtnAiHub_Click(object sender, RoutedEventArgs e)
    {
        // A new hub is built on each click from the current values, and its three callbacks write
        // the credits, cloud-pro switch and quiz mode back into this window's fields.
        new AiHubWindow(_db, _whisper, _piper, _offlineQuiz, _aiClient, LicenseManager.GetHardwareId(), _license.SchoolName,
            _className, _subject, _account.IsAdmin, _allowStudentCloudPro, _cachedCredits,
            credits => _cachedCredits = credits,
            allowed => _allowStudentCloudPro = allowed,
            mode => _quizMode = mode)
        { Owner = this }.ShowDialog();
    }

    private void BtnAudioSettings_Click(object sender, RoutedEventArgs e)
    {
        // A first opening gets default student settings without setting _lastStudentAudio; only
        // ApplyStudentAudio stores them, and SaveTeacherAudioPrefs is handed over for two separate
        // callbacks.
        new AudioSettingsWindow(_devices, _engine, SelectedSeatNumber, _lastStudentAudio ?? new StudentAudioControlPayload(),
            ApplyStudentAudio,
            SaveTeacherAudioPrefs,
            SaveTeacherAudioPrefs)
        { Owner = this }.ShowDialog();
    }

    private void BtnDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Without a crash reporter the button does nothing.
        if (App.CrashReporter is null) return;
        new DiagnosticLogsWindow(App.CrashReporter, _db) { Owner = this }.ShowDialog();
    }

    private void BtnNetPlayer_Click(object sender, RoutedEventArgs e)
    {
        // Created once and reused, so later clicks show and focus the same window with its state
        // kept.
        _netPlayer ??= new NetPlayerWindow(_mediaServer, _teacherLanIp, Broadcast) { Owner = this };
        _netPlayer.Show();
        _netPlayer.Activate();
    }

    private void BtnQuickPoll_Click(object sender, RoutedEventArgs e)
    {
        // Like the net player, one poll window is reused; it reads the online count through the
        // lambda, so it always sees the current seats.
        _quickPoll ??= new QuickPollWindow(Broadcast, () => OnlineCount) { Owner = this };
        _quickPoll.Show();
        _quickPoll.Activate();
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so App can read it once the window has closed.
        LogoutRequested = true;
        Close();
    }

    /// <summary>The hiding tool windows are closed for real before WPF closes the owned windows.</summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _netPlayer?.ForceCloseWindow();
        _quickPoll?.ForceCloseWindow();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // The engine is disposed before the device manager it was built on.
        _server.Dispose();
        _mediaServer.Dispose();
        _engine.Dispose();
        _devices.Dispose();
    }
}
