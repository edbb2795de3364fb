/*
 * Drives a modal licence dialog. On opening it reads the installed licence, or the built-in trial,
 * into the summary panel; each button then calls OnlineLicenseClient and reports back through
 * TxtStatus. The caller gets its results from ActivatedLicense, WasDeactivated and DialogResult,
 * and a successful activate, sync or deactivate sets DialogResult true and closes the window. Only
 * LoadCurrentLicenseSummary sets _currentLicense, and sync and deactivate take their serial from
 * it, so the summary must be reloaded after any licence change. SetBusy wraps each network call,
 * and every finally block turns the controls back on.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Elrator.Core.Licensing;
using Elrator.UI;
namespace Elrator.Teacher;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Set by a successful activation or sync and cleared after deactivation, for the caller to
    /// read once the dialog has closed.
    /// </summary>
    public LicensePayload? ActivatedLicense { get; private set; }
    /// <summary>
    /// True after a deactivation, or after a sync that the server reports as revoked.
    /// </summary>
    public bool WasDeactivated { get; private set; }
    /// <summary>
    /// The non-trial licence shown in the summary, or null when only the trial or nothing is
    /// installed.
    /// </summary>
    private LicensePayload? _currentLicense;

    public ActivationWindow(string? initialNotice = null)
    {
        InitializeComponent();
        // Mirrors the layout for right-to-left languages by following the app-wide flow direction.
        FlowDirection = UiAppearanceManager.CurrentFlowDirection;
        TxtDeviceDiag.Text = UiAppearanceManager.Tf("ActDeviceIdFmt", LicenseManager.GetHardwareId());
        LoadCurrentLicenseSummary();

        if (!string.IsNullOrWhiteSpace(initialNotice))
        {
            TxtStatus.Foreground = Brushes.Orange;
            TxtStatus.Text = initialNotice;
        }
    }

    /// <summary>
    /// Sends only Major.Minor.Build of the executing assembly and drops the revision. A fixed
    /// string is used when the assembly has no version.
    /// </summary>
    private static string GetAppVersion()
    {
        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        return ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "5.2.1";
    }

    private void LoadCurrentLicenseSummary()
    {
        // allowExpired: true lets an expired annual licence still show its plan and date instead
        // of falling through to the trial view.
        var validation = LicenseManager.LoadAndValidateInstalledLicense(allowExpired: true);
        // The built-in trial can pass validation here, but it is sent to the trial branch so that
        // it never fills _currentLicense.
        if (validation.IsValid && validation.License is not null && !validation.License.IsBuiltInTrial)
        {
            _currentLicense = validation.License;
            var l = validation.License;
            var expiryText = l.ExpiresAtUtc is null
                ? UiAppearanceManager.T("ActPlanPerpetual")
                : UiAppearanceManager.Tf("ActPlanAnnualFmt", l.ExpiresAtUtc.Value.ToLocalTime().ToString("dd MMM yyyy"));

            TxtCurrentPlan.Text = UiAppearanceManager.Tf("ActSchoolSeatsFmt", l.SchoolName, l.MaxSeats);
            TxtCurrentDetails.Text = expiryText;
            TxtCurrentSerial.Text = MaskSerial(l.SerialKey);

            // Sync and transfer are offered only for licences that carry a serial key. The key is
            // also prefilled in the input box so it can be re-entered.
            if (!string.IsNullOrWhiteSpace(l.SerialKey))
            {
                BdOnlineManage.Visibility = Visibility.Visible;
                // Clamped at zero so the count never goes negative: with a maximum of 3 and 5
                // used, it shows 0.
                var remaining = Math.Max(0, l.MaxDeactivations - l.DeactivationsUsed);
                TxtTransferInfo.Text = UiAppearanceManager.Tf("ActTransferRemainingFmt", remaining, l.MaxDeactivations);
                TxtSerialKey.Text = l.SerialKey;
            }
            else
            {
                BdOnlineManage.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            _currentLicense = null;
            var trial = LicenseManager.EvaluateOrStartBuiltInTrial();
            if (trial.IsValid && trial.License is not null && trial.License.ExpiresAtUtc is not null)
            {
                // Rounded up with a floor of 1: 2.1 days left shows 3, and 0.2 days shows 1, so an
                // active trial never displays 0 days.
                var daysLeft = Math.Max(1, (int)Math.Ceiling((trial.License.ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays));
                TxtCurrentPlan.Text = UiAppearanceManager.T("ActTrialPlanTitle");
                TxtCurrentDetails.Text = UiAppearanceManager.Tf("ActTrialActiveDetailFmt", daysLeft, trial.License.MaxSeats);
            }
            else
            {
                TxtCurrentPlan.Text = UiAppearanceManager.T("ActNotActivatedTitle");
                TxtCurrentDetails.Text = UiAppearanceManager.T("ActNotActivatedDesc");
            }

            // Clears any serial left from an earlier load, because this method also runs again
            // after a revoke or deactivation.
            TxtCurrentSerial.Text = "";
            BdOnlineManage.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Serials of 10 characters or fewer are returned trimmed but unmasked. Longer ones keep their
    /// first 9 and last 4 characters around a fixed mask, so a 20-character key becomes 9 + 6 + 4 =
    /// 19 characters.
    /// </summary>
    private static string MaskSerial(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return "";
        }

        var value = serial.Trim();
        if (value.Length <= 10)
        {
            return value;
        }

        return value[..9] + "-••••-" + value[^4..];
    }

    /// <summary>
    /// A null message leaves the status text as it is, so the finally blocks can re-enable the
    /// controls without wiping a success or error message.
    /// </summary>
    private void SetBusy(bool busy, string? statusMessage = null)
    {
        BtnActivate.IsEnabled = !busy;
        BtnSync.IsEnabled = !busy;
        BtnDeactivate.IsEnabled = !busy;
        BtnBuyOnline.IsEnabled = !busy;
        TxtSerialKey.IsEnabled = !busy;

        if (statusMessage is not null)
        {
            TxtStatus.Foreground = Brushes.SkyBlue;
            TxtStatus.Text = statusMessage;
        }
    }

    /// <summary>
    /// Opens the purchase page in the default browser through shell execute. If that throws, the
    /// address is put in the status line so it can be copied by hand.
    /// </summary>
    private void BtnBuyOnline_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://shop.example/app/buy/") { UseShellExecute = true });
        }
        catch
        {
            TxtStatus.Foreground = Brushes.Orange;
            TxtStatus.Text = UiAppearanceManager.Tf("ActOpenBrowserFmt", "https://shop.example/app/buy/");
        }
    }

    private async void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed and upper-cased before sending, so keys typed in lower case or with stray spaces
        // still match.
        var serial = TxtSerialKey.Text.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(serial))
        {
            TxtStatus.Foreground = Brushes.Salmon;
            TxtStatus.Text = UiAppearanceManager.T("ActSerialRequired");
            return;
        }

        SetBusy(true, UiAppearanceManager.T("ActBusyActivating"));

        try
        {
            var result = await OnlineLicenseClient.ActivateOnlineAsync(serial, GetAppVersion());

            // On failure the server's message is shown as is, and the dialog stays open for
            // another try.
            if (!result.Ok || result.License is null)
            {
                TxtStatus.Foreground = Brushes.Salmon;
                TxtStatus.Text = result.Message;
                return;
            }

            ActivatedLicense = result.License;
            var expiryStr = result.License.ExpiresAtUtc is null
                ? UiAppearanceManager.T("ActPlanPerpetual")
                : UiAppearanceManager.Tf("ActPlanAnnualFmt", result.License.ExpiresAtUtc.Value.ToLocalTime().ToString("dd MMM yyyy"));

            MessageBox.Show(
                UiAppearanceManager.Tf("ActSuccessBodyFmt", result.License.SchoolName, expiryStr, result.License.MaxSeats),
                UiAppearanceManager.T("ActSuccessTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // ShowDialog returns true to the caller, which can then apply ActivatedLicense.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            TxtStatus.Foreground = Brushes.Salmon;
            TxtStatus.Text = UiAppearanceManager.Tf("ActErrorFmt", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void BtnSync_Click(object sender, RoutedEventArgs e)
    {
        // The serial comes from the loaded licence, not the text box, so edits in the box never
        // change which licence is synced.
        var serial = _currentLicense?.SerialKey;
        if (string.IsNullOrWhiteSpace(serial))
        {
            return;
        }

        SetBusy(true, UiAppearanceManager.T("ActBusySyncing"));

        try
        {
            var result = await OnlineLicenseClient.SyncOnlineAsync(serial, GetAppVersion());

            // Checked before Ok so that a revocation reloads the summary and flags WasDeactivated
            // instead of showing as an ordinary failure. The dialog stays open to show the
            // message.
            if (result.Revoked)
            {
                WasDeactivated = true;
                LoadCurrentLicenseSummary();
                TxtStatus.Foreground = Brushes.Salmon;
                TxtStatus.Text = result.Message;
                return;
            }

            if (!result.Ok || result.License is null)
            {
                TxtStatus.Foreground = Brushes.Salmon;
                TxtStatus.Text = result.Message;
                return;
            }

            // The summary is reloaded before closing so that _currentLicense and the panel match
            // the synced licence.
            ActivatedLicense = result.License;
            LoadCurrentLicenseSummary();
            TxtStatus.Foreground = Brushes.LightGreen;
            TxtStatus.Text = UiAppearanceManager.Tf("ActSyncSuccessFmt", result.License.MaxSeats);

            // Auto-close and apply
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            TxtStatus.Foreground = Brushes.Salmon;
            TxtStatus.Text = UiAppearanceManager.Tf("ActSyncErrorFmt", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
    {
        var serial = _currentLicense?.SerialKey;
        if (string.IsNullOrWhiteSpace(serial))
        {
            return;
        }

        // Computes the transfers left to show in the confirmation, clamped at zero as in the
        // summary.
        var remaining = Math.Max(0, (_currentLicense?.MaxDeactivations ?? 3) - (_currentLicense?.DeactivationsUsed ?? 0));

        var confirm = MessageBox.Show(
            UiAppearanceManager.Tf("ActDeactivateConfirmFmt", serial, remaining),
            UiAppearanceManager.T("ActDeactivateConfirmTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes returns before the busy state starts, so no request is sent.
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, UiAppearanceManager.T("ActBusyDeactivating"));

        try
        {
            var result = await OnlineLicenseClient.DeactivateOnlineAsync(serial);

            if (!result.Ok)
            {
                TxtStatus.Foreground = Brushes.Salmon;
                TxtStatus.Text = result.Message;
                return;
            }

            // WasDeactivated is set and ActivatedLicense cleared before closing, so the caller can
            // tell that the licence was released.
            WasDeactivated = true;
            ActivatedLicense = null;
            LoadCurrentLicenseSummary();

            MessageBox.Show(
                result.Message,
                UiAppearanceManager.T("ActDeactivateDoneTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            TxtStatus.Foreground = Brushes.Salmon;
            TxtStatus.Text = UiAppearanceManager.Tf("ActDeactivateErrorFmt", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Exit reports false, but WasDeactivated can still be true if an earlier sync was revoked.
    /// </summary>
    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
