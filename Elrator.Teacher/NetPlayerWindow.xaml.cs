/*
 * Plays a teacher-built playlist on the local MediaElement and mirrors every change to student PCs
 * by passing a NetPlayerCommandPayload to the broadcast delegate supplied by the caller. Starting
 * a file first registers it with LanMediaServer, which returns the media id and download URL that
 * every later payload carries. The play/pause, seek, volume, speed and checkbox handlers change
 * the local player, then call SendPayload, which reads the current position and options. A 350 ms
 * timer moves the seek bar. Closing only hides the window unless ForceCloseWindow has run first.
 */
using Microsoft.Win32;
using Elrator.Core.Models;
using Elrator.Core.Networking;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Elrator.UI;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Elrator.Teacher;

public partial class NetPlayerWindow : Window
{
    private readonly LanMediaServer _mediaServer;
    private readonly string _teacherLanIp;
    private readonly Action<NetPlayerCommandPayload> _broadcastCommand;
    /// <summary>
    /// Runs for the whole life of the window, but its tick does nothing unless media is playing.
    /// </summary>
    private readonly DispatcherTimer _progressTimer;
    
    private string? _activeFilePath;
    private bool _activeIsVideo;
    private bool _isPlaying;
    private bool _isPaused;
    /// <summary>
    /// Set between mouse-down and mouse-up on the seek slider, so timer ticks do not move the thumb
    /// under the user's pointer.
    /// </summary>
    private bool _isDraggingSeek;
    /// <summary>
    /// Window_Closing turns every close into a hide until this flag is set.
    /// </summary>
    private bool _allowRealClose;

    public NetPlayerCommandPayload? LastActivePayload { get; private set; }
    public bool IsPlayingOrPaused => _isPlaying || _isPaused;

    /// <summary>
    /// Kept index-parallel with LstPlaylist.Items: both lists are added to and removed from at the
    /// same index, so a ListBox index selects the path at that index.
    /// </summary>
    private readonly List<string> _playlistPaths = new();
    /// <summary>
    /// Hold the id and URL from the last RegisterFile call. They stay empty until the first file
    /// starts and are not cleared on stop.
    /// </summary>
    private string _activeMediaId = "";
    private string _activeDownloadUrl = "";

    public NetPlayerWindow(LanMediaServer mediaServer, string teacherLanIp, Action<NetPlayerCommandPayload> broadcastCommand)
    {
        InitializeComponent();
        FlowDirection = UiAppearanceManager.CurrentFlowDirection;
        _mediaServer = mediaServer;
        _teacherLanIp = teacherLanIp;
        _broadcastCommand = broadcastCommand;

        _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _progressTimer.Tick += ProgressTimer_Tick;
        _progressTimer.Start();
    }

    /// <summary>
    /// The flag is set before Close() so that Window_Closing lets the close through. No STOP is
    /// broadcast here; only StopPlayback does that.
    /// </summary>
    public void ForceCloseWindow()
    {
        _allowRealClose = true;
        _progressTimer.Stop();
        try
        {
            TeacherMedia.Stop();
            TeacherMedia.Close();
        }
        catch
        {
            // best-effort media release
        }

        Close();
    }

    private void BtnAddMedia_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Pilih File Materi Audio / Video (Media Player)",
            InitialDirectory = SendDrillMaterialWindow.GetTeacherLessonFilesFolder(),
            Multiselect = true,
            Filter = "Media Audio & Video (*.mp4;*.wmv;*.avi;*.mkv;*.mp3;*.wav;*.m4a;*.wma)|*.mp4;*.wmv;*.avi;*.mkv;*.mp3;*.wav;*.m4a;*.wma|Video (*.mp4;*.wmv;*.avi;*.mkv)|*.mp4;*.wmv;*.avi;*.mkv|Audio (*.mp3;*.wav;*.m4a;*.wma)|*.mp3;*.wav;*.m4a;*.wma|All Files (*.*)|*.*"
        };

        if (dlg.ShowDialog() != true) return;

        foreach (var path in dlg.FileNames)
        {
            // Paths that are already listed are skipped, compared without case, so picking a file
            // twice adds one entry.
            if (!_playlistPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _playlistPaths.Add(path);
                var ext = Path.GetExtension(path).ToLowerInvariant();
                var icon = ext is ".mp4" or ".wmv" or ".avi" or ".mkv" or ".mov" ? "🎬 " : "🎵 ";
                LstPlaylist.Items.Add(icon + Path.GetFileName(path));
            }
        }

        // The first item is selected only when nothing is selected, so Play has a default target.
        if (LstPlaylist.SelectedIndex < 0 && LstPlaylist.Items.Count > 0)
        {
            LstPlaylist.SelectedIndex = 0;
        }
    }

    private void BtnRemoveMedia_Click(object sender, RoutedEventArgs e)
    {
        var idx = LstPlaylist.SelectedIndex;
        // Removing the file that is playing leaves playback and the active media fields unchanged.
        if (idx < 0 || idx >= _playlistPaths.Count) return;
        _playlistPaths.RemoveAt(idx);
        LstPlaylist.Items.RemoveAt(idx);
    }

    private void LstPlaylist_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LstPlaylist.SelectedIndex >= 0)
        {
            StartSelectedMedia(LstPlaylist.SelectedIndex);
        }
    }

    private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // With an empty playlist, Play opens the add dialog and gives up if the user still adds
        // nothing.
        if (_playlistPaths.Count == 0)
        {
            BtnAddMedia_Click(sender, e);
            if (_playlistPaths.Count == 0) return;
        }

        // With no selection, item 0 is played.
        var idx = LstPlaylist.SelectedIndex >= 0 ? LstPlaylist.SelectedIndex : 0;
        var path = _playlistPaths[idx];

        // Parsed as (idle) || (a different item is selected): either case restarts from the start
        // with a new PLAY. Only the same file that is already active toggles between pause and
        // resume.
        if (!_isPlaying && !_isPaused || !string.Equals(_activeFilePath, path, StringComparison.OrdinalIgnoreCase))
        {
            StartSelectedMedia(idx);
            return;
        }

        if (_isPlaying)
        {
            TeacherMedia.Pause();
            _isPlaying = false;
            _isPaused = true;
            BtnPlayPause.Content = UiAppearanceManager.T("NetPlayerPlayBtn", "▶ Lanjut Putar");
            SendPayload("PAUSE");
            TxtPlayerStatus.Text = "Dijeda pada " + TxtElapsed.Text + ".";
        }
        else if (_isPaused)
        {
            TeacherMedia.Play();
            _isPlaying = true;
            _isPaused = false;
            BtnPlayPause.Content = UiAppearanceManager.T("NetPlayerPauseBtn", "⏸ Jeda");
            SendPayload("PLAY");
            TxtPlayerStatus.Text = "Melanjutkan pemutaran: " + Path.GetFileName(_activeFilePath);
        }
    }

    private void StartSelectedMedia(int index)
    {
        if (index < 0 || index >= _playlistPaths.Count) return;
        var path = _playlistPaths[index];
        if (!File.Exists(path)) return;

        // Registration runs on every start, so each PLAY carries a fresh id and URL from the
        // server.
        var (mediaId, downloadUrl, isVideo) = _mediaServer.RegisterFile(path, _teacherLanIp);
        _activeFilePath = path;
        _activeMediaId = mediaId;
        _activeDownloadUrl = downloadUrl;
        _activeIsVideo = isVideo;

        // If the player throws, the method returns before the play flags change and before
        // anything is broadcast.
        try
        {
            TeacherMedia.Stop();
            TeacherMedia.Source = new Uri(path);
            TeacherMedia.Volume = SldVolume.Value;
            TeacherMedia.SpeedRatio = GetSelectedSpeedRatio();
            // The position is reset after Stop so the local player starts at zero, matching the
            // explicit 0 sent to students below.
            TeacherMedia.Position = TimeSpan.Zero;
            TeacherMedia.Play();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Gagal memutar file media:\n" + ex.Message, "Media Player", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _isPlaying = true;
        _isPaused = false;
        BtnPlayPause.Content = UiAppearanceManager.T("NetPlayerPauseBtn", "⏸ Jeda");
        // The overlay stays visible for audio so the file name is shown instead of a black frame.
        AudioOnlyOverlay.Visibility = isVideo ? Visibility.Collapsed : Visibility.Visible;
        TxtNowPlaying.Text = "🎵 " + Path.GetFileName(path);
        TxtPlayerStatus.Text = "Memutar ke seluruh PC Siswa via LAN HTTP Cache: " + Path.GetFileName(path);

        // 0 is passed instead of reading Position, so students start at the beginning whatever the
        // player reports right after Play().
        SendPayload("PLAY", 0);
    }

    public void StopPlayback()
    {
        try
        {
            TeacherMedia.Stop();
            TeacherMedia.Close();
            TeacherMedia.Source = null;
        }
        catch
        {
            // best effort
        }

        _isPlaying = false;
        _isPaused = false;
        SldSeek.Value = 0;
        TxtElapsed.Text = "00:00";
        TxtDuration.Text = "00:00";
        BtnPlayPause.Content = UiAppearanceManager.T("NetPlayerPlayBtn", "▶ Putar");
        AudioOnlyOverlay.Visibility = Visibility.Visible;
        TxtNowPlaying.Text = UiAppearanceManager.T("StudentNetPlayerIdle", "Menunggu perintah pemutaran dari Guru...");
        TxtPlayerStatus.Text = "Pemutaran Media Player dihentikan di seluruh PC Siswa.";
        LastActivePayload = null;

        // Built directly rather than through SendPayload, so STOP carries no URL, position or
        // options, only the id, name and video flag of the last file.
        _broadcastCommand(new NetPlayerCommandPayload
        {
            Action = "STOP",
            MediaId = _activeMediaId,
            FileName = Path.GetFileName(_activeFilePath ?? ""),
            IsVideo = _activeIsVideo
        });
    }

    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        StopPlayback();
    }

    /// <summary>Shows "mm:ss", with the hours in front from one hour up, e.g. "1:15:00".</summary>
    private static string FormatClock(TimeSpan t) => t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");

    private void TeacherMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (TeacherMedia.NaturalDuration.HasTimeSpan)
        {
            var dur = TeacherMedia.NaturalDuration.TimeSpan;
            // The slider maximum is at least 1, so a 0.4-second clip still gets a usable range of
            // 0 to 1.
            SldSeek.Maximum = Math.Max(1, dur.TotalSeconds);
            TxtDuration.Text = FormatClock(dur);
        }
    }

    private void TeacherMedia_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Looping restarts only while playing. It resends PLAY at 0 so students restart too.
        // Otherwise the end of the file becomes a full STOP on every PC.
        if (ChkLoop.IsChecked == true && _isPlaying)
        {
            TeacherMedia.Position = TimeSpan.Zero;
            TeacherMedia.Play();
            SendPayload("PLAY", 0);
        }
        else
        {
            StopPlayback();
        }
    }

    private void ProgressTimer_Tick(object? sender, EventArgs e)
    {
        // A paused or dragged player leaves the slider where it is.
        if (!_isPlaying || _isDraggingSeek) return;
        if (!TeacherMedia.NaturalDuration.HasTimeSpan) return;

        var pos = TeacherMedia.Position.TotalSeconds;
        // Clamped because Position can run slightly past the duration used for Maximum.
        SldSeek.Value = Math.Clamp(pos, 0, SldSeek.Maximum);
        TxtElapsed.Text = FormatClock(TeacherMedia.Position);
    }

    private void SldSeek_DragStart(object sender, MouseButtonEventArgs e)
    {
        _isDraggingSeek = true;
    }

    private void SldSeek_DragEnd(object sender, MouseButtonEventArgs e)
    {
        _isDraggingSeek = false;
        if (_isPlaying || _isPaused)
        {
            // The player is moved before SendPayload, so the SEEK payload reads the new Position.
            TeacherMedia.Position = TimeSpan.FromSeconds(SldSeek.Value);
            TxtElapsed.Text = FormatClock(TeacherMedia.Position);
            SendPayload("SEEK");
        }
    }

    private void SldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes raised before the window has loaded, for example while XAML applies
        // initial values.
        if (!IsLoaded) return;
        TeacherMedia.Volume = e.NewValue;
        if (_isPlaying || _isPaused) SendPayload("VOLUME");
    }

    /// <summary>
    /// Also used by StartSelectedMedia and SendPayload, so the local player and the students always
    /// use the same ratio. The Tag is parsed with invariant culture so "0.75" parses under locales
    /// that use a decimal comma. Values are clamped to 0.5–1.5, and a missing or unparsable tag
    /// gives 1.0.
    /// </summary>
    private double GetSelectedSpeedRatio()
    {
        if (CmbNetSpeed?.SelectedItem is ComboBoxItem item &&
            double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio))
        {
            return Math.Clamp(ratio, 0.5, 1.5);
        }
        return 1.0;
    }

    private void CmbNetSpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        var ratio = GetSelectedSpeedRatio();
        try
        {
            // The speed change is best-effort: if the player rejects it, the ratio is still
            // broadcast.
            TeacherMedia.SpeedRatio = ratio;
        }
        catch
        {
            // best-effort
        }

        if (_isPlaying || _isPaused) SendPayload("SPEED");
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Resends the current state action, so a checkbox change reaches students as PLAY or PAUSE
        // with the new flags.
        if (_isPlaying || _isPaused) SendPayload(_isPlaying ? "PLAY" : "PAUSE");
    }

    /// <summary>
    /// Every non-STOP command is a full snapshot of file, position, volume, speed and options, plus
    /// a UTC millisecond timestamp. With no override, the position is the player's current
    /// Position.
    /// </summary>
    private void SendPayload(string action, double? positionOverride = null)
    {
        var payload = new NetPlayerCommandPayload
        {
            Action = action,
            MediaId = _activeMediaId,
            FileName = Path.GetFileName(_activeFilePath ?? ""),
            IsVideo = _activeIsVideo,
            DownloadUrl = _activeDownloadUrl,
            PositionSeconds = positionOverride ?? TeacherMedia.Position.TotalSeconds,
            Volume = SldVolume.Value,
            SpeedRatio = GetSelectedSpeedRatio(),
            Loop = ChkLoop.IsChecked == true,
            FullscreenOnStudent = ChkFullscreen.IsChecked == true,
            AllowStudentSelfControl = ChkSelfStudy.IsChecked == true,
            ServerTimestampUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // Keeps the newest non-STOP payload for callers of LastActivePayload.
        LastActivePayload = action == "STOP" ? null : payload;
        _broadcastCommand(payload);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Closing is always cancelled and turned into Hide, so the same window can be shown again.
    /// While media is active: Yes stops every PC and then hides, No hides and keeps playing, and
    /// Cancel leaves the window open.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_allowRealClose) return;

        e.Cancel = true;
        if (_isPlaying || _isPaused)
        {
            var result = MessageBox.Show(
                "Materi Media Player sedang berjalan di PC Siswa.\n\n" +
                "• Pilih YES untuk menghentikan pemutaran di semua siswa lalu menutup jendela.\n" +
                "• Pilih NO untuk menyembunyikan jendela sambil tetap memutar di latar belakang.",
                "Media Player — Elrator",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel) return;
            if (result == MessageBoxResult.Yes)
            {
                StopPlayback();
            }
        }

        Hide();
    }
}
