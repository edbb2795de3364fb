/*
 * Lets the teacher choose capture and render devices and tune their own volume, mic gain, noise
 * gate and codec on the shared engine and device manager, with loopback and test-tone checks. It
 * also builds a student audio payload that is handed to a caller-supplied callback. The
 * constructor seeds every control from the engine and the last student payload while _initializing
 * suppresses the change handlers, and only then subscribes to the mic level event. Teacher
 * controls take effect as soon as they change, while student sliders only refresh labels until an
 * Apply button sends the payload. On closing, loopback is switched off, the level handler is
 * removed and the teacher preferences are saved.
 */
using System.Windows;
using System.Windows.Controls;
using Elrator.Audio;
using Elrator.Core.Models;
using Elrator.UI;

namespace Elrator.Teacher;

public partial class AudioSettingsWindow : Window
{
    private readonly AudioDeviceManager _devices;
    private readonly LabAudioEngine _engine;
    private readonly int _selectedSeat;
    private readonly Action<StudentAudioControlPayload, bool> _applyToStudents;
    private readonly Action _saveTeacherAudioPrefs;
    private readonly Action _onCodecChanged;

    private List<AudioEndpointItem> _captureItems = new();
    private List<AudioEndpointItem> _renderItems = new();
    /// <summary>
    /// This flag is true during construction and during every LoadDevices call. While it is set,
    /// programmatic value and selection changes do not write to the engine, restart hardware or
    /// save preferences.
    /// </summary>
    private bool _initializing = true;

    public AudioSettingsWindow(
        AudioDeviceManager devices,
        LabAudioEngine engine,
        int selectedSeat,
        StudentAudioControlPayload lastStudentAudio,
        Action<StudentAudioControlPayload, bool> applyToStudents,
        Action saveTeacherAudioPrefs,
        Action onCodecChanged)
    {
        InitializeComponent();
        FlowDirection = UiAppearanceManager.CurrentFlowDirection;
        _devices = devices;
        _engine = engine;
        _selectedSeat = selectedSeat;
        _applyToStudents = applyToStudents;
        _saveTeacherAudioPrefs = saveTeacherAudioPrefs;
        _onCodecChanged = onCodecChanged;

        // The seat is padded to two digits, so seat 7 shows as "(#07)".
        BtnApplySelected.Content = $"{UiAppearanceManager.T("BtnApplyAudioOne", "")} (#{selectedSeat:00})";

        // Teacher mixer state
        SldTeacherVol.Value = _devices.GetRenderVolumePercent(_engine.PreferredRenderDeviceId);
        TxtTeacherVolPct.Text = $"{(int)SldTeacherVol.Value}%";
        SldTeacherGain.Value = Math.Clamp(_engine.InputGain, 0.5f, 3.0f);
        TxtTeacherGainVal.Text = $"{SldTeacherGain.Value:F2}x";
        SldTeacherGate.Value = Math.Clamp(_engine.NoiseGateThreshold, 0.0f, 0.05f);
        // The gate is shown as a share of the 0.05 maximum, so 0.02 becomes 0.4 and is displayed
        // as 40%.
        TxtTeacherGateVal.Text = $"{(int)((SldTeacherGate.Value / 0.05) * 100)}%";
        // Any codec mode other than Pcm16 is shown as Opus at index 0.
        CmbMixerCodec.SelectedIndex = _engine.CodecMode == AudioCodecMode.Pcm16 ? 1 : 0;

        // Student defaults
        SldStudentVol.Value = Math.Clamp(lastStudentAudio.SpeakerVolumePercent, 0, 100);
        SldStudentGain.Value = Math.Clamp(lastStudentAudio.MicGain, 0.5f, 3.0f);
        SldStudentGate.Value = Math.Clamp(lastStudentAudio.NoiseGateThreshold, 0.0f, 0.05f);
        ChkLockStudentVolume.IsChecked = lastStudentAudio.LockVolume;
        // The labels are set explicitly because SldStudentSliders_Changed does nothing until the
        // window is loaded.
        UpdateStudentSliderLabels();

        LoadDevices();
        _initializing = false;

        // The engine's event keeps a reference to this handler, which is why Closing unsubscribes
        // it.
        _engine.LocalVoiceLevelChanged += OnMicLevel;
        Closing += (_, _) =>
        {
            _engine.IsLoopbackTestEnabled = false;
            _engine.LocalVoiceLevelChanged -= OnMicLevel;
            _saveTeacherAudioPrefs();
        };
    }

    private void OnMicLevel(float lvl)
    {
        // The meter is updated through the dispatcher because the code does not assume the level
        // event arrives on the UI thread.
        Dispatcher.InvokeAsync(() => PbMixerMicMeter.Value = lvl);
    }

    private void LoadDevices()
    {
        // Clearing items and setting SelectedIndex both raise SelectionChanged, and the guard
        // stops those events from restarting the audio hardware.
        _initializing = true;
        _captureItems = _devices.GetCaptureDevices();
        _renderItems = _devices.GetRenderDevices();

        CmbInputDevice.Items.Clear();
        // If the preferred ID is not in the list, for example because the device was unplugged,
        // index 0 is shown. The engine's preference is left unchanged because the guard is still
        // set.
        int captureSelIndex = 0;
        for (int i = 0; i < _captureItems.Count; i++)
        {
            var item = _captureItems[i];
            var label = (item.IsUsb ? "[USB] " : "") + item.Name;
            CmbInputDevice.Items.Add(label);
            if (item.Id == _engine.PreferredCaptureDeviceId) captureSelIndex = i;
        }
        if (CmbInputDevice.Items.Count > 0) CmbInputDevice.SelectedIndex = captureSelIndex;

        CmbOutputDevice.Items.Clear();
        int renderSelIndex = 0;
        for (int i = 0; i < _renderItems.Count; i++)
        {
            var item = _renderItems[i];
            var label = (item.IsUsb ? "[USB] " : "") + item.Name;
            CmbOutputDevice.Items.Add(label);
            if (item.Id == _engine.PreferredRenderDeviceId) renderSelIndex = i;
        }
        if (CmbOutputDevice.Items.Count > 0) CmbOutputDevice.SelectedIndex = renderSelIndex;

        _initializing = false;
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        LoadDevices();
    }

    private void DeviceSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // The bounds check covers -1, which a combo box reports when it has no selection.
        if (CmbInputDevice.SelectedIndex >= 0 && CmbInputDevice.SelectedIndex < _captureItems.Count)
        {
            _engine.PreferredCaptureDeviceId = _captureItems[CmbInputDevice.SelectedIndex].Id;
        }
        if (CmbOutputDevice.SelectedIndex >= 0 && CmbOutputDevice.SelectedIndex < _renderItems.Count)
        {
            _engine.PreferredRenderDeviceId = _renderItems[CmbOutputDevice.SelectedIndex].Id;
        }
        // Both preferred IDs are rewritten and the hardware is restarted even when only one combo
        // box changed.
        _engine.RestartAudioHardware();
        _saveTeacherAudioPrefs();
    }

    private void SldTeacherVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers ValueChanged firing while XAML is being loaded, before the label
        // below the slider exists.
        if (_initializing || TxtTeacherVolPct == null) return;
        // The slider value is rounded to a whole percent, so 62.6 becomes 63.
        var vol = (int)Math.Round(e.NewValue);
        TxtTeacherVolPct.Text = $"{vol}%";
        _devices.SetRenderVolumePercent(vol, forceUnmute: true, _engine.PreferredRenderDeviceId);
    }

    private void SldTeacherGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_initializing || TxtTeacherGainVal == null) return;
        _engine.InputGain = (float)e.NewValue;
        TxtTeacherGainVal.Text = $"{e.NewValue:F2}x";
    }

    private void SldTeacherGate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_initializing || TxtTeacherGateVal == null) return;
        _engine.NoiseGateThreshold = (float)e.NewValue;
        TxtTeacherGateVal.Text = $"{(int)((e.NewValue / 0.05) * 100)}%";
    }

    private void CmbMixerCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // Index 1 is PCM 16-bit and anything else is Opus, matching the item order in the XAML.
        // The callback then lets the owner react to the new codec.
        _engine.CodecMode = CmbMixerCodec.SelectedIndex == 1 ? AudioCodecMode.Pcm16 : AudioCodecMode.Opus;
        _onCodecChanged();
    }

    private void BtnLoopback_Click(object sender, RoutedEventArgs e)
    {
        // The button only flips the state here; the Closing handler always turns loopback back
        // off.
        _engine.IsLoopbackTestEnabled = !_engine.IsLoopbackTestEnabled;
        BtnLoopback.Content = _engine.IsLoopbackTestEnabled ? UiAppearanceManager.T("BtnLoopbackOn", "") : UiAppearanceManager.T("BtnLoopbackOff", "");
        BtnLoopback.Style = (Style)FindResource(_engine.IsLoopbackTestEnabled ? "GreenBtn" : "SecondaryBtn");
    }

    private void BtnTestTone_Click(object sender, RoutedEventArgs e)
    {
        _engine.PlayHeadsetTestTone();
    }

    private void SldStudentSliders_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Values set in the constructor fire this handler before the window loads, which is why
        // the constructor updates the labels itself.
        if (!IsLoaded) return;
        UpdateStudentSliderLabels();
    }

    private void UpdateStudentSliderLabels()
    {
        TxtStudentVolPct.Text = $"{(int)Math.Round(SldStudentVol.Value)}%";
        TxtStudentGainVal.Text = $"{SldStudentGain.Value:F2}x";
        TxtStudentGateVal.Text = $"{(int)((SldStudentGate.Value / 0.05) * 100)}%";
    }

    private StudentAudioControlPayload BuildStudentPayload()
    {
        // The values come straight from the sliders, so they stay within the slider ranges.
        // ForceUnmuteSpeaker is always set.
        return new StudentAudioControlPayload
        {
            SpeakerVolumePercent = (int)Math.Round(SldStudentVol.Value),
            MicGain = (float)SldStudentGain.Value,
            NoiseGateThreshold = (float)SldStudentGate.Value,
            LockVolume = ChkLockStudentVolume.IsChecked == true,
            ForceUnmuteSpeaker = true
        };
    }

    private void BtnApplyAll_Click(object sender, RoutedEventArgs e)
    {
        // The boolean tells the callback to target all seats when true and only the selected seat
        // when false.
        _applyToStudents(BuildStudentPayload(), true);
    }

    private void BtnApplySelected_Click(object sender, RoutedEventArgs e)
    {
        _applyToStudents(BuildStudentPayload(), false);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
