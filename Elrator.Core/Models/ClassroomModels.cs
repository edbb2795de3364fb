/*
 * Defines the enumerations and JSON message bodies exchanged between the teacher station and
 * student seats. All of them are plain get/set classes with defaults, so System.Text.Json can
 * build them from partial JSON and fill any absent field with its default. WelcomeAckPayload
 * bundles an assigned seat number with the current session, audio, player, drill, roster and poll
 * state, so one message carries the whole current class state. Many classes default their ids to
 * new GUIDs in 32-digit "N" form and their times to the creation moment. ChatMessagePayload,
 * QuizSubmissionPayload and PronunciationCheckResultPayload use local DateTime.Now, while the
 * other classes use UTC.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elrator.Core.Models;

/// <summary>
/// No converter attribute is applied to these enums, so with default System.Text.Json options they
/// travel as numbers. Reordering or inserting members therefore changes what the other side reads.
/// </summary>
public enum ClientPlatform { Windows, Android, Browser, Ios }

public enum ClassSessionMode { FreeLateListening, Examination }
public enum AudioRoutingMode { PrimaryListeningMc, AllCallMc, BrowserCaptive, FocusWhisper, Isolated }
public enum HandRaiseType { None, Raised, ConfusedParadox, Warning }
public enum AudioCodecMode { Pcm16Stereo, OpusMinimal, Opus = OpusMinimal, Pcm16 = Pcm16Stereo }

/// <summary>
/// Describes a session: it lasts 45 minutes by default, stamps its start at creation, requires
/// student login by default and embeds the class roster.
/// </summary>
public sealed class ClassSessionPayload
{
    public ClassSessionMode Mode { get; set; }
    public bool IsActive { get; set; }
    public string ClassName { get; set; } = ""; public string Subject { get; set; } = ""; public string TeacherName { get; set; } = "";
    public string SessionTitle { get; set; } = ""; public int DurationMinutes { get; set; } = 45;
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public bool RequireStudentLogin { get; set; } = true;
    public List<RosterStudent> ClassRoster { get; set; } = new();
}

/// <summary>
/// Carries a seat's description of itself. Only the seat number is a preference, and
/// WelcomeAckPayload reports the seat actually assigned.
/// </summary>
public sealed class StudentHelloPayload
{
    public int PreferredSeatNumber { get; set; }
    public int WindowsSessionId { get; set; }
    public bool IsMultiseatHost { get; set; }
    public ClientPlatform Platform { get; set; }
    public string StudentId { get; set; } = ""; public string StudentName { get; set; } = "";
    public string HostName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string UsbHeadsetName { get; set; } = "";
    public int AudioUnicastPort { get; set; } = 50050;
    public int ScreenUnicastPort { get; set; } = 50051;
    public string AppVersion { get; set; } = "5.0.0";
}

/// <summary>
/// Its fields mirror the live-state fields of StudentSessionInfo for one seat. The thumbnail is
/// optional and may be null.
/// </summary>
public sealed class StudentStatusHeartbeat
{
    public int SeatNumber { get; set; }
    public string StudentId { get; set; } = ""; public string StudentName { get; set; } = "";
    public bool IsRecording { get; set; }
    public bool IsScreenLocked { get; set; }
    public float VoiceLevel { get; set; }
    public HandRaiseType HandRaise { get; set; }
    public string? ThumbnailJpegBase64 { get; set; }
    public string UsbHeadsetName { get; set; } = "";
}

/// <summary>
/// Defaults to PrimaryListeningMc with Pcm16Stereo in group 1. WelcomeAckPayload always carries an
/// instance, because its CurrentAudioState is initialized rather than left null.
/// </summary>
public sealed class AudioStatePayload
{
    public AudioRoutingMode Mode { get; set; } = AudioRoutingMode.PrimaryListeningMc;
    public AudioCodecMode Codec { get; set; } = AudioCodecMode.Pcm16Stereo;
    public int GroupId { get; set; } = 1;
    public bool AllowStudentSpeakInAllCall { get; set; }
    public int TargetSeatNumber { get; set; }
    public bool TeacherJoiningGroup { get; set; }
    public int TeacherGroupId { get; set; }
    public bool IsStudentMicForceMuted { get; set; }
    public string MediaTitle { get; set; } = "";
}

/// <summary>
/// A generic command made of an action name and up to two string arguments. Unused arguments stay
/// empty rather than null.
/// </summary>
public sealed class ClassroomCommandPayload
{
    public string Action { get; set; } = ""; public string Argument { get; set; } = ""; public string SecondaryArgument { get; set; } = "";
}

/// <summary>
/// When WelcomeAckPayload.CurrentAudioControl is null, no control settings are sent, and these
/// defaults apply only where an instance is created.
/// </summary>
public sealed class StudentAudioControlPayload
{
    public bool LockVolume { get; set; }
    public int SpeakerVolumePercent { get; set; } = 80;
    public float MicGain { get; set; } = 1.15f;
    public float NoiseGateThreshold { get; set; } = 0.003f;
    public bool ForceUnmuteSpeaker { get; set; } = true;
}

public sealed class ChatMessagePayload
{
    /// <summary>
    /// Each new instance gets a fresh GUID. A deserialized message keeps the sender's Id only when
    /// the JSON contains it, and otherwise gets a new one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N"); public int SenderSeat { get; set; }
    public string SenderRole { get; set; } = "Teacher"; public string SenderName { get; set; } = "";
    /// <summary>
    /// Scope is a free string that defaults to "Class". GroupId and TargetSeat default to 0.
    /// </summary>
    public string Scope { get; set; } = "Class"; public int GroupId { get; set; }
    public int TargetSeat { get; set; }
    public string Text { get; set; } = ""; public DateTime SentAt { get; set; } = DateTime.Now;
}

/// <summary>
/// Carries one JPEG frame as Base64 together with its pixel size. IsActive is false unless it is
/// set.
/// </summary>
public sealed class ScreenBroadcastFramePayload
{
    public string JpegBase64 { get; set; } = ""; public bool IsActive { get; set; }
    public bool FullScreenLock { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>
/// Carries a whole file as Base64 inside one message, so the text is about four thirds of the file
/// size. For example, a 3 MB file becomes about 4 MB of text.
/// </summary>
public sealed class FilePackagePayload
{
    public int SenderSeat { get; set; }
    public string FileName { get; set; } = ""; public string RelativeFolder { get; set; } = "Materi";
    public string StudentName { get; set; } = "";
    public string DataBase64 { get; set; } = "";
}

/// <summary>
/// Bundles a quiz with all of its questions. PassPercentage defaults to 70 and DurationMinutes to
/// 30.
/// </summary>
public sealed class QuizPackage
{
    public int Id { get; set; }
    public string InstanceId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Topic { get; set; } = "Listening & Comprehension";
    public int DurationMinutes { get; set; } = 30;
    public double PassPercentage { get; set; } = 70.0;
    public string Notes { get; set; } = "";
    public List<QuizQuestionItem> Questions { get; set; } = new();
}

/// <summary>
/// A question has up to five options, A to E, and CorrectOption holds a letter that defaults to
/// "A". A correct answer earns CorrectMarks, which defaults to 10, and NegativeMarks defaults to 0.
/// </summary>
public sealed class QuizQuestionItem
{
    public int Id { get; set; }
    public int QuizId { get; set; }
    public int OrderNumber { get; set; }
    public string QuestionText { get; set; } = "";
    public string OptionA { get; set; } = "";
    public string OptionB { get; set; } = "";
    public string OptionC { get; set; } = "";
    public string OptionD { get; set; } = "";
    public string OptionE { get; set; } = "";
    public string CorrectOption { get; set; } = "A";
    public double CorrectMarks { get; set; } = 10.0;
    public bool IsTrueFalse { get; set; }
    public double NegativeMarks { get; set; }
    /// <summary>
    /// The audio and the image are optional and are embedded as Base64. Null means the question has
    /// none.
    /// </summary>
    public string? AudioFileName { get; set; }
    public string? AudioDataBase64 { get; set; }
    // Optional image resource (BASE64)
    public string? ImageFileName { get; set; }
    public string? ImageDataBase64 { get; set; }
}

/// <summary>
/// Holds results the sender has already computed. Nothing in this class ties Percentage or Passed
/// to Score, MaxScore or the quiz's PassPercentage.
/// </summary>
public sealed class QuizSubmissionPayload
{
    public int QuizId { get; set; } public string QuizTitle { get; set; } = "";
    public string ClassName { get; set; } = ""; public string Subject { get; set; } = ""; public string TeacherName { get; set; } = "";
    public string StudentId { get; set; } = ""; public string StudentName { get; set; } = "";
    public int SeatNumber { get; set; } public int TotalQuestions { get; set; }
    public int CorrectCount { get; set; } public int WrongCount { get; set; }
    public double Score { get; set; } public double MaxScore { get; set; }
    public double Percentage { get; set; } public bool Passed { get; set; }
    public DateTime SubmittedAt { get; set; } = DateTime.Now;
}

public sealed class WelcomeAckPayload
{
    public int AssignedSeatNumber { get; set; }
    public int MaxSeats { get; set; } = 40;
    public string SchoolName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string MulticastIp { get; set; } = "239.255.77.77";
    public int AudioPort { get; set; } = 50050;
    public string UnlockPasswordHash { get; set; } = "";
    public string ActiveLanguage { get; set; } = "id";
    /// <summary>
    /// Each nullable member is null when nothing of that kind is active.
    /// </summary>
    public ClassSessionPayload? ActiveSession { get; set; }
    public NetPlayerCommandPayload? ActiveNetPlayer { get; set; }
    public AudioStatePayload CurrentAudioState { get; set; } = new AudioStatePayload();
    public StudentAudioControlPayload? CurrentAudioControl { get; set; }
    public DrillMaterialPayload? ActiveDrillMaterial { get; set; }
    public List<RosterStudent> ClassRoster { get; set; } = new();
    public QuickPollPayload? ActiveQuickPoll { get; set; }
}

/// <summary>
/// Carries the full student list for one class name in a single message.
/// </summary>
public sealed class ClassRosterSyncPayload
{
    public string ClassName { get; set; } = "";
    public List<RosterStudent> Students { get; set; } = new();
}

public sealed class QuickPollPayload
{
    /// <summary>
    /// A fresh GUID identifies the poll, and QuickPollVotePayload refers back to it through PollId.
    /// </summary>
    public string PollId { get; set; } = Guid.NewGuid().ToString("N");
    public string Question { get; set; } = "";
    public List<string> Options { get; set; } = new();
    public bool IsActive { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class QuickPollVotePayload
{
    public string PollId { get; set; } = "";
    public int SeatNumber { get; set; }
    public string StudentName { get; set; } = "";
    /// <summary>
    /// An index into QuickPollPayload.Options. Nothing in this class bounds it.
    /// </summary>
    public int OptionIndex { get; set; }
    public DateTime VotedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Points to practice material by URL and prompt text. The target language defaults to "en", and
/// switching to speaking is on by default.
/// </summary>
public sealed class DrillMaterialPayload
{
    public string MaterialId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string PromptText { get; set; } = "";
    public string TargetLanguage { get; set; } = "en";
    public bool AutoSwitchToSpeaking { get; set; } = true;
    public bool AllowCloudPronunciationPro { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// One word of a pronunciation result, pairing the expected word with what was heard. Status
/// defaults to "ok".
/// </summary>
public sealed class PronunciationWordScore
{
    public string Word { get; set; } = "";
    public string Heard { get; set; } = "";
    public int Score { get; set; }
    public string Status { get; set; } = "ok";
}

public sealed class PronunciationCheckRequestPayload
{
    /// <summary>
    /// A fresh GUID, so a PronunciationCheckResultPayload carrying the same RequestId can be
    /// matched to this request.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public int SeatNumber { get; set; }
    public string StudentName { get; set; } = "";
    public string TargetText { get; set; } = "";
    public string Language { get; set; } = "en";
    public string UiLanguage { get; set; } = "id";
    /// <summary>
    /// The recording travels as Base64 WAV text. DurationSeconds is supplied by the sender and is
    /// not derived from the audio here.
    /// </summary>
    public string AudioWavBase64 { get; set; } = "";
    public double DurationSeconds { get; set; }
}

/// <summary>
/// Combines the scores, the per-word detail, and the class and teacher context. EngineMode defaults
/// to "Offline" and ErrorMessage is nullable.
/// </summary>
public sealed class PronunciationCheckResultPayload
{
    public string RequestId { get; set; } = "";
    public int SeatNumber { get; set; }
    public string ClassName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string TeacherName { get; set; } = "";
    public string StudentName { get; set; } = "";
    public string TargetText { get; set; } = "";
    public string HeardText { get; set; } = "";
    public string Language { get; set; } = "en";
    public int OverallScore { get; set; }
    public int AccuracyScore { get; set; }
    public int FluencyScore { get; set; }
    public int WordsPerMinute { get; set; }
    public string EngineMode { get; set; } = "Offline";
    public string Feedback { get; set; } = "";
    public List<PronunciationWordScore> Words { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public DateTime EvaluatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// Carries a single language code, which defaults to "id" as in WelcomeAckPayload.ActiveLanguage.
/// </summary>
public sealed class LanguageSyncPayload
{
    public string Language { get; set; } = "id";
}

public sealed class NetPlayerCommandPayload
{
    /// <summary>
    /// Action defaults to "STOP", so an instance built without settings describes a stopped player.
    /// </summary>
    public string Action { get; set; } = "STOP";
    public string MediaId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public bool IsVideo { get; set; }
    public double Volume { get; set; } = 0.85;
    public double SpeedRatio { get; set; } = 1.0;
    public bool Loop { get; set; }
    public double PositionSeconds { get; set; }
    public bool AllowStudentSelfControl { get; set; }
    public bool FullscreenOnStudent { get; set; } = true;
    /// <summary>
    /// Stamped with Unix milliseconds at creation and sent with PositionSeconds, so a receiver gets
    /// both the play position and the moment it was taken.
    /// </summary>
    public long ServerTimestampUtcMs { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>
/// Records one error with its environment. The report id is a fresh GUID and the category defaults
/// to "UNHANDLED".
/// </summary>
public sealed class DiagnosticCrashReport
{
    public string ReportId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public int SeatNumber { get; set; }
    public string AppRole { get; set; } = "Teacher";
    public string AppVersion { get; set; } = "5.0.2";
    public string OsDescription { get; set; } = "";
    public bool Is64BitOs { get; set; }
    public string ProcessArchitecture { get; set; } = "";
    public bool IsMultiseatHost { get; set; }
    public string AudioDeviceSummary { get; set; } = "";
    public string Category { get; set; } = "UNHANDLED";
    public string ExceptionType { get; set; } = "";
    public string Message { get; set; } = "";
    public string StackTrace { get; set; } = "";
    public bool UploadedToCloud { get; set; }
}

/// <summary>
/// Announces a teacher station with a fixed Magic string. Its control port 50049 and audio port
/// 50050 defaults match the WelcomeAckPayload and StudentHelloPayload defaults.
/// </summary>
public sealed class DiscoveryBeacon
{
    public string Magic { get; set; } = "ELRATOR_V5";
    public string SchoolName { get; set; } = "Elrator Language Lab";
    public string ClassName { get; set; } = "Lab Bahasa 1";
    public string TeacherIp { get; set; } = "";
    public int ControlPort { get; set; } = 50049;
    public string MulticastIp { get; set; } = "239.255.77.77";
    public int AudioPort { get; set; } = 50050;
    public int MaxSeats { get; set; } = 40;
}
