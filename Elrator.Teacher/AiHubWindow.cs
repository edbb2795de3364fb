/*
 * Backs a window that sets up offline speech and voice models, the quiz-generation mode, cloud
 * credits and direct provider keys, and lists pronunciation scores filtered by class and subject.
 * The constructor stores the injected engines, the database and the owner's callbacks in fields.
 * It then fills every control from stored settings or engine state, and finally loads scores.
 * Admin-only handlers return early for other users, whose view is cut down to the scores tab.
 * Setting changes are written through _db.SetSetting and reported to the owner through the three
 * Action callbacks. Two suppress flags and IsLoaded checks stop selection and check events, raised
 * while controls are being filled, from writing settings or reloading scores.
 */
using Elrator.UI;
using Elrator.Audio;
using Elrator.Core.AI;
using Elrator.Core.Data;
using Elrator.Teacher.AI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elrator.Teacher;

public partial class AiHubWindow : Window
{
    private readonly ElratorDatabase _db;
    private readonly OfflineWhisperEngine _whisper;
    private readonly OfflinePiperTtsEngine _piper;
    private readonly OfflineQuizGeneratorEngine _offlineQuiz;
    private readonly ElratorAiClient _aiClient;
    /// <summary>
    /// Sent with every balance and voucher call, and shown in the device ID label.
    /// </summary>
    private readonly string _hardwareId;
    private readonly string _schoolName;
    /// <summary>
    /// Gates every configuration handler. When false, the constructor hides the settings tab and
    /// the clear button, and each admin handler returns before touching any setting.
    /// </summary>
    private readonly bool _isAdmin;
    /// <summary>
    /// _activeClassName and _activeSubject are the owner's current class and subject. They seed the
    /// filter selection when a combo has nothing selected yet, and they are passed to the database
    /// list queries. UpdateActiveClass replaces them.
    /// </summary>
    private string _activeClassName;
    private string _activeSubject;
    /// <summary>
    /// Raised while either filter combo is rebuilt, so the SelectionChanged events from Items.Clear
    /// and SelectedIndex do not reload scores halfway through a rebuild. Both combos share this one
    /// flag and one handler.
    /// </summary>
    private bool _suppressClassFilter;
    /// <summary>
    /// Raised while LoadQuizModeInputs assigns the combo index, so that assignment is not saved
    /// back as if the user had chosen it.
    /// </summary>
    private bool _suppressQuizModeChange;
    /// <summary>
    /// Owner callbacks for the new credit count, the student cloud permission and the quiz mode
    /// tag. Each is invoked after a successful change so the owner's cached state matches what was
    /// saved.
    /// </summary>
    private readonly Action<int> _onCreditsUpdated;
    private readonly Action<bool> _onAllowProChanged;
    private readonly Action<string> _onQuizModeChanged;

    public AiHubWindow(
        ElratorDatabase db,
        OfflineWhisperEngine whisper,
        OfflinePiperTtsEngine piper,
        OfflineQuizGeneratorEngine offlineQuiz,
        ElratorAiClient aiClient,
        string hardwareId,
        string schoolName,
        string activeClassName,
        string activeSubject,
        bool isAdmin,
        bool allowStudentCloudPro,
        int cachedCredits,
        Action<int> onCreditsUpdated,
        Action<bool> onAllowProChanged,
        Action<string> onQuizModeChanged)
    {
        InitializeComponent();
        FlowDirection = UiAppearanceManager.CurrentFlowDirection;
        _db = db;
        _whisper = whisper;
        _piper = piper;
        _offlineQuiz = offlineQuiz;
        _aiClient = aiClient;
        _hardwareId = hardwareId;
        _schoolName = schoolName;
        _isAdmin = isAdmin;
        _activeClassName = activeClassName;
        // A null subject becomes empty, so later IsNullOrWhiteSpace checks treat it as no subject,
        // and the subject filter starts on its All entry.
        _activeSubject = activeSubject ?? "";
        _onCreditsUpdated = onCreditsUpdated;
        _onAllowProChanged = onAllowProChanged;
        _onQuizModeChanged = onQuizModeChanged;

        TxtCloudHwid.Text = UiAppearanceManager.Tf("ActDeviceIdFmt", _hardwareId);
        // Set before the window is loaded. The Checked event this raises reaches
        // ChkAllowStudentCloudPro_Changed, which returns on !IsLoaded, so no setting is rewritten
        // at startup. LoadDirectApiInputs relies on the same guard.
        ChkAllowStudentCloudPro.IsChecked = allowStudentCloudPro;
        LoadDirectApiInputs();
        LoadQuizModeInputs();

        // Shows the cached count until the first balance call answers. An empty expiry string
        // hides the expiry part.
        UpdateCreditsDisplay(cachedCredits, "");
        RefreshOfflineModelUi();
        RefreshPiperUi();
        // The filters must be filled before ReloadScores, because it reads their selected tags to
        // build the query.
        PopulateSpeakingClassFilter();
        PopulateSpeakingSubjectFilter();
        ReloadScores();

        // Non-admins get a read-only scores view. The scores panel is forced visible and its tab
        // styled as active, because the XAML starts on the settings tab.
        if (!_isAdmin)
        {
            BtnTabAiConfig.Visibility = Visibility.Collapsed;
            BtnClearSpeakingScores.Visibility = Visibility.Collapsed;
            PanelAiConfig.Visibility = Visibility.Collapsed;
            PanelAiScores.Visibility = Visibility.Visible;
            BtnTabAiScores.Style = (Style)FindResource("PrimaryBtn");
            TxtAiHubStatus.Text = UiAppearanceManager.T("AiHubTeacherReadOnlyStatus");
        }

        // Auto balance check on load — admin only (cloud balance / HWID)
        Loaded += async (_, _) =>
        {
            if (_isAdmin)
                await RefreshCloudBalanceAsync();
        };
    }

    // ── Piper Voices ─────────────────────────────────────────────────────────
    private void RefreshPiperUi()
    {
        // A non-empty summary means at least one voice is installed and selects the green badge;
        // an empty or null summary selects amber. SetResourceReference binds the brushes
        // dynamically, so a theme switch recolors the badge.
        var voices = _piper.GetInstalledVoicesSummary();
        if (!string.IsNullOrEmpty(voices))
        {
            BdPiperStatus.SetResourceReference(Border.BackgroundProperty, "BadgeGreenBgBrush");
            BdPiperStatus.SetResourceReference(Border.BorderBrushProperty, "BrandGreenBrush");
            TxtPiperStatus.SetResourceReference(TextBlock.ForegroundProperty, "BadgeGreenFgBrush");
            TxtPiperStatus.Text = UiAppearanceManager.Tf("AiPiperReadyFmt", voices);
        }
        else
        {
            BdPiperStatus.SetResourceReference(Border.BackgroundProperty, "BadgeAmberBgBrush");
            BdPiperStatus.SetResourceReference(Border.BorderBrushProperty, "AmberBrush");
            TxtPiperStatus.SetResourceReference(TextBlock.ForegroundProperty, "BadgeAmberFgBrush");
            TxtPiperStatus.Text = UiAppearanceManager.T("AiPiperMissing");
        }

        // Update button labels
        UpdateVoiceBtn(BtnDlPiperEnF, "en_female", UiAppearanceManager.T("AiVoiceEnFemale"));
        UpdateVoiceBtn(BtnDlPiperEnM, "en_male",   UiAppearanceManager.T("AiVoiceEnMale"));
        UpdateVoiceBtn(BtnDlPiperAr,  "ar",        UiAppearanceManager.T("AiVoiceAr"));
        UpdateVoiceBtn(BtnDlPiperId,  "id",        UiAppearanceManager.T("AiVoiceId"));
    }

    /// <summary>
    /// Switches all four voice buttons and the import button together, so a running download cannot
    /// be joined by a second download or an import.
    /// </summary>
    private void SetPiperButtonsEnabled(bool enabled)
    {
        BtnDlPiperEnF.IsEnabled = enabled;
        BtnDlPiperEnM.IsEnabled = enabled;
        BtnDlPiperAr.IsEnabled = enabled;
        BtnDlPiperId.IsEnabled = enabled;
        BtnImportPiperVoice.IsEnabled = enabled;
    }

    private async void BtnDownloadPiperVoice_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        // The catalog key comes from the clicked button's Tag, so one handler serves every voice
        // button. An unknown key ends the handler silently.
        if (sender is not Button btn || btn.Tag is not string key) return;

        var spec = OfflinePiperTtsEngine.Catalog.FirstOrDefault(v => v.Key == key);
        if (spec == null) return;

        SetPiperButtonsEnabled(false);
        PbPiperDownload.Visibility = Visibility.Visible;
        PbPiperDownload.Value = 0;
        TxtAiHubStatus.Text = UiAppearanceManager.Tf("AiPiperDownloadingFmt", spec.Label);

        try
        {
            // Progress<T> posts its callbacks to the UI thread it was created on, so controls can
            // be touched here. p is a 0..1 fraction: p = 0.42 sets the bar to 42 of its 100
            // maximum and appends "(42%)".
            var progress = new Progress<double>(p =>
            {
                PbPiperDownload.Value = p * 100;
                TxtAiHubStatus.Text = $"{UiAppearanceManager.Tf("AiPiperDownloadingFmt", spec.Label)} ({p * 100:F0}%)";
            });

            await _piper.DownloadVoiceAsync(spec, progress);
            // Refreshed before the status line, so the badge and button ticks already show the
            // newly installed voice.
            RefreshPiperUi();
            TxtAiHubStatus.Text = UiAppearanceManager.Tf("AiPiperDownloadDoneFmt", spec.Label);
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = "Gagal mengunduh paket suara: " + ex.Message;
            MessageBox.Show(ex.Message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and failure alike, so the buttons never stay disabled after an
            // exception from the download.
            PbPiperDownload.Visibility = Visibility.Collapsed;
            SetPiperButtonsEnabled(true);
        }
    }

    private void BtnImportPiperVoice_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        var dlg = new OpenFileDialog
        {
            Title = UiAppearanceManager.T("AiPiperBtnImport"),
            Filter = "Piper ONNX Voice Model (*.onnx)|*.onnx|All Files (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool. Cancel or close gives false or null, and both end
        // the handler.
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        try
        {
            _piper.ImportVoiceModel(dlg.FileName);
            RefreshPiperUi();
            // Reuses the download-done message with the file name minus its extension, e.g.
            // "voice.onnx" shows as "voice".
            TxtAiHubStatus.Text = UiAppearanceManager.Tf("AiPiperDownloadDoneFmt", Path.GetFileNameWithoutExtension(dlg.FileName));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void LoadQuizModeInputs()
    {
        // The flag is cleared in finally, so a throwing database read cannot leave mode changes
        // ignored for the rest of the window's life.
        _suppressQuizModeChange = true;
        try
        {
            // The stored mode is trimmed and lower-cased. Anything other than offline or cloud,
            // including a missing setting, maps to index 0, the auto item. E.g. " Cloud " becomes
            // "cloud" and selects index 2.
            var mode = (_db.GetSetting("AiQuizMode", "auto") ?? "auto").Trim().ToLowerInvariant();
            CmbAiQuizMode.SelectedIndex = mode switch
            {
                "offline" => 1,
                "cloud" => 2,
                _ => 0
            };
            var llmUrl = _db.GetSetting("AiLocalLlmUrl", OfflineQuizGeneratorEngine.DefaultLocalLlmUrl);
            // A blank stored URL falls back to the same local default that GetSetting uses.
            TxtLocalLlmUrl.Text = string.IsNullOrWhiteSpace(llmUrl) ? OfflineQuizGeneratorEngine.DefaultLocalLlmUrl : llmUrl;
            // The engine receives the URL at load, so the offline generator uses the stored
            // address even if Save is never pressed.
            _offlineQuiz.LocalLlmUrl = TxtLocalLlmUrl.Text.Trim();
            // Called with the normalized mode. Unrecognized values fall to the badge's else branch
            // and show the auto label, which matches the index-0 selection.
            UpdateQuizModeBadge(mode);
        }
        finally
        {
            _suppressQuizModeChange = false;
        }
    }

    /// <summary>
    /// Badge colors: cloud uses amber, while offline and auto both use green and differ only in
    /// their text.
    /// </summary>
    private void UpdateQuizModeBadge(string mode)
    {
        if (mode == "cloud")
        {
            BdQuizModeStatus.SetResourceReference(Border.BackgroundProperty, "BadgeAmberBgBrush");
            BdQuizModeStatus.SetResourceReference(Border.BorderBrushProperty, "AmberBrush");
            TxtQuizModeStatus.SetResourceReference(TextBlock.ForegroundProperty, "BadgeAmberFgBrush");
            TxtQuizModeStatus.Text = UiAppearanceManager.T("AiQuizModeBadgeCloud");
        }
        else if (mode == "offline")
        {
            BdQuizModeStatus.SetResourceReference(Border.BackgroundProperty, "BadgeGreenBgBrush");
            BdQuizModeStatus.SetResourceReference(Border.BorderBrushProperty, "BrandGreenBrush");
            TxtQuizModeStatus.SetResourceReference(TextBlock.ForegroundProperty, "BadgeGreenFgBrush");
            TxtQuizModeStatus.Text = UiAppearanceManager.T("AiQuizModeBadgeOffline");
        }
        else
        {
            BdQuizModeStatus.SetResourceReference(Border.BackgroundProperty, "BadgeGreenBgBrush");
            BdQuizModeStatus.SetResourceReference(Border.BorderBrushProperty, "BrandGreenBrush");
            TxtQuizModeStatus.SetResourceReference(TextBlock.ForegroundProperty, "BadgeGreenFgBrush");
            TxtQuizModeStatus.Text = UiAppearanceManager.T("AiQuizModeBadgeAuto");
        }
    }

    private void CmbAiQuizMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded also blocks selection events raised while the XAML items are created during
        // InitializeComponent.
        if (!_isAdmin || _suppressQuizModeChange || !IsLoaded) return;
        // The tag comes from the XAML items (auto, offline, cloud); a missing selection falls back
        // to auto. Only the mode is saved here; the URL is saved only by BtnSaveLocalLlm_Click.
        var tag = (CmbAiQuizMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        _db.SetSetting("AiQuizMode", tag);
        UpdateQuizModeBadge(tag);
        _onQuizModeChanged(tag);
        TxtAiHubStatus.Text = UiAppearanceManager.T("AiLocalLlmSavedOk");
    }

    private async void BtnTestLocalLlm_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        BtnTestLocalLlm.IsEnabled = false;
        BtnSaveLocalLlm.IsEnabled = false;
        // Tests the text currently in the box, not the saved URL, and does not store it. Save must
        // be pressed to keep it.
        var baseUrl = TxtLocalLlmUrl.Text.Trim();
        TxtAiHubStatus.Text = "⏳ Memeriksa Local LLM (" + baseUrl + ")...";
        try
        {
            var (ok, _, message) = await _offlineQuiz.TestLocalLlmAsync(baseUrl);
            // ok only changes the status prefix; the message is shown in both the status line and
            // the message box either way.
            TxtAiHubStatus.Text = ok ? "✅ " + message : "ℹ️ " + message;
            MessageBox.Show(message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = "Local LLM error: " + ex.Message;
        }
        finally
        {
            BtnTestLocalLlm.IsEnabled = true;
            BtnSaveLocalLlm.IsEnabled = true;
        }
    }

    private void BtnSaveLocalLlm_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        var mode = (CmbAiQuizMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        var url = TxtLocalLlmUrl.Text.Trim();
        // Blank input is replaced by the default and written back to the box, so the saved value
        // and the visible value stay the same.
        if (string.IsNullOrWhiteSpace(url)) url = OfflineQuizGeneratorEngine.DefaultLocalLlmUrl;
        TxtLocalLlmUrl.Text = url;
        // Saves both mode and URL, then updates the engine, the badge and the owner in that order,
        // so all three see the same values.
        _db.SetSetting("AiQuizMode", mode);
        _db.SetSetting("AiLocalLlmUrl", url);
        _offlineQuiz.LocalLlmUrl = url;
        UpdateQuizModeBadge(mode);
        _onQuizModeChanged(mode);
        TxtAiHubStatus.Text = UiAppearanceManager.T("AiLocalLlmSavedOk");
    }

    private void LoadDirectApiInputs()
    {
        // Reads from the client rather than the database, so the inputs show whatever
        // configuration the client currently holds.
        ChkDirectApiEnabled.IsChecked = _aiClient.UseDirectApi;
        // A null provider means gemini. openai and azure select indices 1 and 2; anything else
        // selects index 0.
        var provider = (_aiClient.DirectProvider ?? "gemini").Trim().ToLowerInvariant();
        CmbDirectProvider.SelectedIndex = provider switch
        {
            "openai" => 1,
            "azure" => 2,
            _ => 0
        };
        TxtDirectApiKey.Password = _aiClient.DirectApiKey ?? "";
    }

    /// <summary>
    /// Shared by the enable checkbox and Save. It reads the inputs, infers the provider from the
    /// key, applies the result to _aiClient, and saves the enabled flag, provider and key. Save
    /// passes forceEnable so a saved key is always switched on.
    /// </summary>
    private void ApplyDirectInputsToClientAndDb(bool forceEnable = false)
    {
        bool enabled = forceEnable || (ChkDirectApiEnabled.IsChecked ?? false);
        // When the box was off, this assignment raises Checked, which runs
        // ChkDirectApiEnabled_Changed and applies the same inputs again along with a balance
        // refresh.
        if (forceEnable) ChkDirectApiEnabled.IsChecked = true;
        var apiKey = TxtDirectApiKey.Password.Trim();
        // The combo choice is only the fallback. The prefix checks below run in order and the
        // first match wins, so "sk-a|b" counts as openai, not azure. A key matching none,
        // including an empty one, keeps the combo's provider. Setting SelectedIndex keeps the
        // visible provider in step with the stored one.
        string provider = (CmbDirectProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "gemini";

        // Auto-correct provider based on API Key prefixes
        if (apiKey.StartsWith("AIza", StringComparison.Ordinal))
        {
            provider = "gemini";
            CmbDirectProvider.SelectedIndex = 0;
        }
        else if (apiKey.StartsWith("sk-", StringComparison.Ordinal))
        {
            provider = "openai";
            CmbDirectProvider.SelectedIndex = 1;
        }
        else if (apiKey.Contains('|'))
        {
            provider = "azure";
            CmbDirectProvider.SelectedIndex = 2;
        }

        _aiClient.UseDirectApi = enabled;
        _aiClient.DirectProvider = provider;
        _aiClient.DirectApiKey = apiKey;
        // The model follows the provider: openai gets gpt-4o-mini, and every other provider, azure
        // included, gets gemini-2.5-flash.
        _aiClient.DirectModel = provider == "openai" ? "gpt-4o-mini" : "gemini-2.5-flash";

        // Enabled is stored as "1" or "0". The key is stored trimmed, exactly as it was applied to
        // the client.
        _db.SetSetting("AiDirectEnabled", enabled ? "1" : "0");
        _db.SetSetting("AiDirectProvider", provider);
        _db.SetSetting("AiDirectApiKey", apiKey);
    }

    private async void ChkDirectApiEnabled_Changed(object sender, RoutedEventArgs e)
    {
        // !IsLoaded skips the Checked/Unchecked events raised when LoadDirectApiInputs sets
        // IsChecked in the constructor.
        if (!_isAdmin || !IsLoaded) return;
        try
        {
            ApplyDirectInputsToClientAndDb();
            // The balance is re-read after every toggle, so the credit display and status line
            // reflect the new client settings.
            await RefreshCloudBalanceAsync();
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = ex.Message;
        }
    }

    private async void BtnTestDirectApi_Click(object sender, RoutedEventArgs e)
    {
        // Applies provider and key to the in-memory client only, tests them, then puts the
        // client's own back. Nothing is written to the database, and UseDirectApi is left as it was.
        if (!_isAdmin) return;
        var (savedProvider, savedKey) = (_aiClient.DirectProvider, _aiClient.DirectApiKey);
        BtnTestDirectApi.IsEnabled = false;
        BtnSaveDirectApi.IsEnabled = false;
        TxtAiHubStatus.Text = UiAppearanceManager.T("AiCheckingBalance");

        try
        {
            var key = TxtDirectApiKey.Password.Trim();
            var provider = (CmbDirectProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "gemini";

            // Uses the same prefix inference in the same order as ApplyDirectInputsToClientAndDb,
            // so a test checks the provider that a later Save would store.
            if (key.StartsWith("AIza", StringComparison.Ordinal))
            {
                provider = "gemini";
                CmbDirectProvider.SelectedIndex = 0;
            }
            else if (key.StartsWith("sk-", StringComparison.Ordinal))
            {
                provider = "openai";
                CmbDirectProvider.SelectedIndex = 1;
            }
            else if (key.Contains('|'))
            {
                provider = "azure";
                CmbDirectProvider.SelectedIndex = 2;
            }

            _aiClient.DirectProvider = provider;
            _aiClient.DirectApiKey = key;

            var result = await _aiClient.TestDirectCloudKeyAsync();
            if (result.Ok)
            {
                // On success the status line reports result.Models.Count through the format
                // string.
                TxtAiHubStatus.Text = UiAppearanceManager.Tf("AiDirectTestOkFmt", result.Models.Count);
            }
            else
            {
                TxtAiHubStatus.Text = result.Error ?? "Direct API test failed.";
                MessageBox.Show(
                    result.Error ?? "Gagal terhubung ke Direct Cloud API.",
                    UiAppearanceManager.T("AiHubTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = ex.Message;
            MessageBox.Show(ex.Message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            (_aiClient.DirectProvider, _aiClient.DirectApiKey) = (savedProvider, savedKey);
            BtnTestDirectApi.IsEnabled = true;
            BtnSaveDirectApi.IsEnabled = true;
        }
    }

    private async void BtnSaveDirectApi_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        // Whitespace-only input is rejected here, so the trimmed key saved below is never empty.
        if (string.IsNullOrWhiteSpace(TxtDirectApiKey.Password))
        {
            MessageBox.Show("API Key wajib diisi terlebih dahulu.", UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            ApplyDirectInputsToClientAndDb(forceEnable: true);
            TxtAiHubStatus.Text = UiAppearanceManager.T("AiDirectSavedOk");
            await RefreshCloudBalanceAsync();
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = ex.Message;
        }
    }

    private void RefreshOfflineModelUi()
    {
        // Shows a green badge with the installed model name when the engine reports a model, and
        // amber otherwise.
        if (_whisper.IsModelAvailable)
        {
            BdOfflineStatus.SetResourceReference(Border.BackgroundProperty, "BadgeGreenBgBrush");
            BdOfflineStatus.SetResourceReference(Border.BorderBrushProperty, "BrandGreenBrush");
            TxtOfflineStatus.SetResourceReference(TextBlock.ForegroundProperty, "BadgeGreenFgBrush");
            TxtOfflineStatus.Text = UiAppearanceManager.Tf("AiOfflineReadyFmt", _whisper.InstalledModelName);
        }
        else
        {
            BdOfflineStatus.SetResourceReference(Border.BackgroundProperty, "BadgeAmberBgBrush");
            BdOfflineStatus.SetResourceReference(Border.BorderBrushProperty, "AmberBrush");
            TxtOfflineStatus.SetResourceReference(TextBlock.ForegroundProperty, "BadgeAmberFgBrush");
            TxtOfflineStatus.Text = UiAppearanceManager.T("AiOfflineMissing");
        }
    }

    /// <summary>
    /// credits &lt; 0 marks an unreachable gateway (RefreshCloudBalanceAsync passes -1 on failure).
    /// The header then shows the offline-mode text and the detail line shows the unreachable text.
    /// Zero or more shows the count.
    /// </summary>
    private void UpdateCreditsDisplay(int credits, string expiresAt)
    {
        var badge = credits >= 0 ? UiAppearanceManager.Tf("AiCreditsBadgeFmt", credits) : UiAppearanceManager.T("AiCreditsOfflineMode");
        TxtAiCreditsHeader.Text = badge;

        // The expiry is appended only when at least ten characters are present, and only the first
        // ten are shown. Shorter or blank strings drop the expiry part.
        var exp = !string.IsNullOrWhiteSpace(expiresAt) && expiresAt.Length >= 10
            ? " • " + UiAppearanceManager.Tf("AiExpiresFmt", expiresAt[..10])
            : "";
        TxtCloudBalanceDetail.Text = credits >= 0 ? badge + exp : UiAppearanceManager.T("AiGatewayUnreachable");
    }

    /// <summary>
    /// Shared by the Loaded handler, the refresh button, the direct-API toggle and Save. The
    /// refresh button is disabled only while the gateway call is pending.
    /// </summary>
    private async Task RefreshCloudBalanceAsync()
    {
        BtnRefreshBalance.IsEnabled = false;
        TxtAiHubStatus.Text = UiAppearanceManager.T("AiCheckingBalance");

        var balance = await _aiClient.GetBalanceAsync(_hardwareId, _schoolName);
        BtnRefreshBalance.IsEnabled = true;

        if (balance.Ok)
        {
            UpdateCreditsDisplay(balance.Credits, balance.ExpiresAt);
            // The owner is told only on success. A failed check leaves the owner's cached credit
            // count unchanged.
            _onCreditsUpdated(balance.Credits);
            // CloudConfigured chooses between the connected text and the gateway-ready-without-key
            // text.
            TxtAiHubStatus.Text = balance.CloudConfigured
                ? UiAppearanceManager.T("AiCloudConnectedStatus")
                : UiAppearanceManager.T("AiCloudGatewayReadyNoKey");
        }
        else
        {
            UpdateCreditsDisplay(-1, "");
            // A null error falls back to "Offline" as the argument of the formatted message.
            TxtAiHubStatus.Text = UiAppearanceManager.Tf("AiOfflineFallbackStatusFmt", balance.Error ?? "Offline");
        }
    }

    // ── Event Handlers ───────────────────────────────────────────────────────
    private async void BtnRefreshBalance_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        try
        {
            // Wrapped in try/catch because an exception leaving an async void handler goes
            // straight to the dispatcher instead of to a caller.
            await RefreshCloudBalanceAsync();
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = ex.Message;
        }
    }

    private async void BtnDownloadOfflineModel_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        // Download and import are disabled together, so neither can start while the download runs.
        BtnDownloadOfflineModel.IsEnabled = false;
        BtnImportOfflineModel.IsEnabled = false;
        PbModelDownload.Visibility = Visibility.Visible;
        PbModelDownload.Value = 0;
        TxtAiHubStatus.Text = UiAppearanceManager.T("AiDownloadingModel");

        try
        {
            // Uses the same 0..1 progress scaling as the Piper download.
            var progress = new Progress<double>(p =>
            {
                PbModelDownload.Value = p * 100;
                TxtAiHubStatus.Text = $"{UiAppearanceManager.T("AiDownloadingModel")} ({p * 100:F0}%)";
            });
            await _whisper.DownloadTinyModelAsync(progress);
            // The badge is refreshed before the success text, so the installed model name is
            // visible when the message appears.
            RefreshOfflineModelUi();
            TxtAiHubStatus.Text = UiAppearanceManager.T("AiModelDownloadSuccess");
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = "Download error: " + ex.Message;
            MessageBox.Show(ex.Message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            PbModelDownload.Visibility = Visibility.Collapsed;
            BtnDownloadOfflineModel.IsEnabled = true;
            BtnImportOfflineModel.IsEnabled = true;
        }
    }

    private void BtnImportOfflineModel_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        var dlg = new OpenFileDialog
        {
            Title = UiAppearanceManager.T("AiBtnImportModel"),
            Filter = "Whisper GGML Model (*.bin)|*.bin|All Files (*.*)|*.*"
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        try
        {
            _whisper.ImportModelFile(dlg.FileName);
            RefreshOfflineModelUi();
            // The import reports success with the same message as the download.
            TxtAiHubStatus.Text = UiAppearanceManager.T("AiModelDownloadSuccess");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnRedeemVoucher_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin) return;
        var code = TxtVoucherCode.Text.Trim();
        // An empty or whitespace code returns without any message or status change.
        if (string.IsNullOrWhiteSpace(code)) return;

        BtnRedeemVoucher.IsEnabled = false;
        TxtAiHubStatus.Text = UiAppearanceManager.T("AiRedeemingVoucher");

        try
        {
            // Keyed by device ID and school name, like the balance call.
            var result = await _aiClient.RedeemVoucherAsync(_hardwareId, _schoolName, code);
            if (result.Ok)
            {
                TxtVoucherCode.Clear();
                // The result's new total replaces the displayed count rather than being added to
                // it; e.g. AddedCredits 50 with NewCredits 120 shows 120.
                UpdateCreditsDisplay(result.NewCredits, result.ExpiresAt);
                _onCreditsUpdated(result.NewCredits);
                TxtAiHubStatus.Text = UiAppearanceManager.Tf("AiRedeemSuccessFmt", result.AddedCredits, result.NewCredits);
                MessageBox.Show(
                    UiAppearanceManager.Tf("AiRedeemSuccessFmt", result.AddedCredits, result.NewCredits),
                    UiAppearanceManager.T("AiHubTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                TxtAiHubStatus.Text = result.Error ?? "Voucher failed";
                MessageBox.Show(result.Error ?? "Voucher tidak valid.", UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = ex.Message;
            MessageBox.Show(ex.Message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnRedeemVoucher.IsEnabled = true;
        }
    }

    private void ChkAllowStudentCloudPro_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin || !IsLoaded) return;
        // IsChecked is nullable, and only true counts as allowed. The value is stored as "1"/"0"
        // and passed to the owner.
        bool allowed = ChkAllowStudentCloudPro.IsChecked == true;
        _db.SetSetting("AiAllowStudentCloudPro", allowed ? "1" : "0");
        _onAllowProChanged(allowed);
    }

    // ── Tab Navigation ─────────────────────────────────────────────────────
    private void BtnTabAiConfig_Click(object sender, RoutedEventArgs e)
    {
        // The settings tab is admin-only; the constructor also collapses its button for other
        // users.
        if (!_isAdmin) return;
        PanelAiConfig.Visibility = Visibility.Visible;
        PanelAiScores.Visibility = Visibility.Collapsed;
        BtnTabAiConfig.Style = (Style)FindResource("PrimaryBtn");
        BtnTabAiScores.Style = (Style)FindResource("SecondaryBtn");
    }

    /// <summary>
    /// Not gated by role, so both roles can open the scores, and each visit reloads them from the
    /// database.
    /// </summary>
    private void BtnTabAiScores_Click(object sender, RoutedEventArgs e)
    {
        PanelAiConfig.Visibility = Visibility.Collapsed;
        PanelAiScores.Visibility = Visibility.Visible;
        BtnTabAiConfig.Style = (Style)FindResource("SecondaryBtn");
        BtnTabAiScores.Style = (Style)FindResource("PrimaryBtn");
        ReloadScores();
    }

    /// <summary>
    /// Rebuilds the class combo with one item per name from _db.GetScoreClassNames, then appends an
    /// All entry tagged __ALL__ last. prev is taken from preserveTag first, then the current
    /// selection, then the active class.
    /// </summary>
    private void PopulateSpeakingClassFilter(string? preserveTag = null)
    {
        _suppressClassFilter = true;
        try
        {
            var prev = preserveTag ?? (CmbSpeakingClassFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? _activeClassName;
            CmbSpeakingClassFilter.Items.Clear();

            var classes = _db.GetScoreClassNames(_activeClassName);
            int selectIdx = 0;
            for (int i = 0; i < classes.Count; i++)
            {
                var item = new ComboBoxItem { Content = classes[i], Tag = classes[i] };
                int idx = CmbSpeakingClassFilter.Items.Add(item);
                // A case-insensitive match selects that class. With no match, index 0 stays
                // selected: the first class, or the All entry when the list is empty. E.g. classes
                // ["7A","7B"] with prev "7b" select 1, and prev "__ALL__" selects 2.
                if (classes[i].Equals(prev, StringComparison.OrdinalIgnoreCase))
                    selectIdx = idx;
            }

            var allItem = new ComboBoxItem { Content = UiAppearanceManager.T("ScoreFilterAllClasses"), Tag = "__ALL__" };
            int allIdx = CmbSpeakingClassFilter.Items.Add(allItem);
            if (prev == "__ALL__")
                selectIdx = allIdx;

            CmbSpeakingClassFilter.SelectedIndex = selectIdx;
        }
        finally
        {
            _suppressClassFilter = false;
        }
    }

    /// <summary>
    /// Follows the same rebuild pattern as the class combo, except that All is first at index 0 and
    /// a blank prev also selects it.
    /// </summary>
    private void PopulateSpeakingSubjectFilter(string? preserveTag = null)
    {
        if (CmbSpeakingSubjectFilter == null)
            return;
        _suppressClassFilter = true;
        try
        {
            var prev = preserveTag
                       ?? (CmbSpeakingSubjectFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                       ?? _activeSubject;
            CmbSpeakingSubjectFilter.Items.Clear();
            int selectIdx = 0;

            var allItem = new ComboBoxItem { Content = UiAppearanceManager.T("ScoreFilterAllSubjects"), Tag = "__ALL__" };
            int allIdx = CmbSpeakingSubjectFilter.Items.Add(allItem);

            var subjects = _db.GetSubjects(_activeSubject);
            for (int i = 0; i < subjects.Count; i++)
            {
                var item = new ComboBoxItem { Content = subjects[i], Tag = subjects[i] };
                int idx = CmbSpeakingSubjectFilter.Items.Add(item);
                if (!string.IsNullOrWhiteSpace(prev) && subjects[i].Equals(prev, StringComparison.OrdinalIgnoreCase))
                    selectIdx = idx;
            }

            // The empty subject set in the constructor ends up here, so a window opened without a
            // subject shows all subjects.
            if (prev == "__ALL__" || string.IsNullOrWhiteSpace(prev))
                selectIdx = allIdx;

            CmbSpeakingSubjectFilter.SelectedIndex = selectIdx;
        }
        finally
        {
            _suppressClassFilter = false;
        }
    }

    /// <summary>
    /// Maps the combo's tag to a query filter: a blank tag and the __ALL__ tag both give null,
    /// which stands for the All entry.
    /// </summary>
    private string? GetSelectedSpeakingClassFilter()
    {
        var sel = (CmbSpeakingClassFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(sel) || sel == "__ALL__")
            return null;
        return sel;
    }

    private string? GetSelectedSpeakingSubjectFilter()
    {
        var sel = (CmbSpeakingSubjectFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(sel) || sel == "__ALL__")
            return null;
        return sel;
    }

    /// <summary>
    /// Also wired to the subject combo in the XAML, so any filter change reloads. Events raised by
    /// the populate methods are ignored through the shared flag.
    /// </summary>
    private void CmbSpeakingClassFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressClassFilter) return;
        ReloadScores();
    }

    /// <summary>
    /// Called by the owner when its class changes; a blank subject keeps the current one. The new
    /// class is passed as preserveTag, so it is selected if listed, replacing the user's pick.
    /// </summary>
    public void UpdateActiveClass(string newClassName, string? newSubject = null)
    {
        _activeClassName = newClassName;
        if (!string.IsNullOrWhiteSpace(newSubject))
            _activeSubject = newSubject;
        PopulateSpeakingClassFilter(_activeClassName);
        PopulateSpeakingSubjectFilter(_activeSubject);
        ReloadScores();
    }

    public void ReloadScores()
    {
        var classFilter = GetSelectedSpeakingClassFilter();
        var subjectFilter = GetSelectedSpeakingSubjectFilter();
        // Asks for at most 500 rows, while the export asks for 2000, so an export can hold rows
        // the grid does not show.
        GridPronunciationScores.ItemsSource = _db.GetPronunciationResults(500, classFilter, subjectFilter);
    }

    private void BtnReloadScores_Click(object sender, RoutedEventArgs e)
    {
        // Repopulates first, so classes or subjects added since opening appear, keeping the
        // current selections where they still exist.
        PopulateSpeakingClassFilter();
        PopulateSpeakingSubjectFilter();
        ReloadScores();
    }

    private void BtnClearSpeakingScores_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdmin)
            return;

        var classFilter = GetSelectedSpeakingClassFilter();
        var subjectFilter = GetSelectedSpeakingSubjectFilter();
        // Builds the scope label for the prompt and status: the class name or the All-classes
        // text, plus " • subject" when a subject is picked, e.g. "7A • Math".
        var scope = (classFilter ?? UiAppearanceManager.T("ScoreFilterAllClasses"))
                    + (string.IsNullOrWhiteSpace(subjectFilter) ? "" : " • " + subjectFilter);
        if (MessageBox.Show(
                UiAppearanceManager.Tf("ScoreClearConfirmFmt", scope),
                UiAppearanceManager.T("AiHubTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Deletes with the same filters the grid uses. removed is the returned count, which is
        // shown in the status line.
        var removed = _db.ClearPronunciationResults(classFilter, subjectFilter);
        // The filters are rebuilt with their previous tags. If the cleared class is no longer
        // returned by the database, no item matches and the class combo falls back to index 0.
        PopulateSpeakingClassFilter(classFilter ?? "__ALL__");
        PopulateSpeakingSubjectFilter(subjectFilter ?? "__ALL__");
        ReloadScores();
        TxtAiHubStatus.Text = UiAppearanceManager.Tf("ScoreClearedStatusFmt", removed, scope);
    }

    private void BtnExportSpeakingXlsx_Click(object sender, RoutedEventArgs e)
    {
        var classFilter = GetSelectedSpeakingClassFilter();
        var subjectFilter = GetSelectedSpeakingSubjectFilter();
        var classLabel = classFilter ?? UiAppearanceManager.T("ScoreFilterAllClasses");
        var subjectLabel = subjectFilter ?? UiAppearanceManager.T("ScoreFilterAllSubjects");
        // Queries again with a 2000-row cap instead of reading the grid's rows.
        var results = _db.GetPronunciationResults(2000, classFilter, subjectFilter);

        // Splitting on invalid file-name characters and concatenating drops them, and spaces
        // become underscores: "Class 7/A" gives "Class_7A". With no subject picked, the subject
        // part uses a fixed fallback text, not the localized label.
        var safeClass = string.Concat(classLabel.Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');
        var safeSubject = string.Concat((subjectFilter ?? "Semua_Mapel").Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');

        // The default name is a fixed prefix, the sanitized class and subject, and the local time
        // as yyyyMMdd_HHmm.
        var sfd = new SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = $"Nilai_Speaking_AI_{safeClass}_{safeSubject}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };
        if (!sfd.ShowDialog().GetValueOrDefault()) return;

        // Passes the readable labels, not the sanitized file-name parts, to the exporter. A file
        // that is open elsewhere or not writable is reported instead of crashing the window.
        try
        {
            Elrator.Core.Export.ExcelXlsxExporter.ExportSpeakingScores(
                sfd.FileName,
                results,
                _schoolName,
                classLabel,
                subjectLabel);
        }
        catch (Exception ex)
        {
            TxtAiHubStatus.Text = ex.Message;
            MessageBox.Show(ex.Message, UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        MessageBox.Show(
            UiAppearanceManager.T("AiExportXlsxDone"),
            UiAppearanceManager.T("AiHubTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Installed voices get a tick and GreenBtn. An uninstalled English female voice keeps
    /// PrimaryBtn and the others SecondaryBtn, matching the XAML starting styles. A voice counts as
    /// installed only when the engine itself is installed too.
    /// </summary>
    private void UpdateVoiceBtn(Button btn, string key, string baseLabel)
        {
            var spec = OfflinePiperTtsEngine.Catalog.First(v => v.Key == key);
            bool installed = _piper.IsEngineInstalled && _piper.IsVoiceInstalled(spec);
            btn.Content = installed ? "✓ " + baseLabel : "⬇ " + baseLabel;
            btn.Style = (Style)FindResource(installed ? "GreenBtn" : (key == "en_female" ? "PrimaryBtn" : "SecondaryBtn"));
        }
}
