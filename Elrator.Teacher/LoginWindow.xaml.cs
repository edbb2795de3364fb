/*
 * Runs teacher login: it fills the user, class and subject boxes from the database, shows the
 * licence badge, and when login succeeds it exposes the account, class and subject through public
 * properties and closes with DialogResult true. _license can be replaced through the activation
 * dialog, and RefreshLocalizedText redraws the badge and the theme button from it. It runs again
 * after every language, theme or licence change. Picking a user runs SyncSelectedTeacherMeta,
 * which updates the hint and fills in that teacher's default subject. The caller should read the
 * properties only after ShowDialog returns true; it returns false when a deactivation leaves no
 * valid licence.
 */
using Elrator.Core.Data;
using Elrator.Core.Licensing;
using Elrator.Core.Models;
using Elrator.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Elrator.Teacher
{
    public partial class LoginWindow : Window
    {
        private readonly ElratorDatabase _db;
        /// <summary>
        /// Not readonly because BtnUpdateLicense_Click swaps it for a newly activated or reloaded
        /// licence.
        /// </summary>
        private LicensePayload _license;
        public LicensePayload ActiveLicense => _license;
        public TeacherAccount? LoggedInAccount { get; private set; }
        public string LoggedInTeacherName => LoggedInAccount?.DisplayName ?? "Guru";
        public string SelectedClassName { get; private set; } = "Lab Bahasa Utama";
        public string SelectedSubject { get; private set; } = "Bahasa Inggris";
        /// <summary>
        /// Loaded once in the constructor and used to match the typed or selected username to an
        /// account.
        /// </summary>
        private readonly List<TeacherAccount> _users;

        public LoginWindow(ElratorDatabase db, LicensePayload license)
        {
            InitializeComponent();
            FlowDirection = UiAppearanceManager.CurrentFlowDirection;
            _db = db;
            _license = license;
            _users = _db.GetAllUsers();
            // "en" maps to index 1, "ar" to 2, and any other language to 0.
            CmbLoginLang.SelectedIndex = UiAppearanceManager.CurrentLanguage switch { "en" => 1, "ar" => 2, _ => 0 };
            RefreshLocalizedText();
            TxtLoginVersion.Text = UiAppearanceManager.AppVersionLabel;
            foreach (var u in _users) CmbUser.Items.Add(u.Username);
            foreach (var c in _db.GetScoreClassNames()) CmbClass.Items.Add(c);
            if (CmbClass.Items.Count > 0)
                CmbClass.SelectedIndex = 0;
            foreach (var s in _db.GetSubjects()) CmbSubject.Items.Add(s);
            // With no accounts, the user box starts with the text "admin" typed in rather than a
            // selected item.
            if (CmbUser.Items.Count > 0)
                CmbUser.SelectedIndex = 0;
            else
                CmbUser.Text = "admin";

            SyncSelectedTeacherMeta();

            // The password box gets focus on load only while it is still empty.
            Loaded += (_, _) => { if (string.IsNullOrEmpty(TxtPass.Password)) TxtPass.Focus(); };
        }

        private void SyncSelectedTeacherMeta()
        {
            // SelectedItem is null when the user typed a name instead of picking one, so the typed
            // text is used instead.
            var uname = (CmbUser.SelectedItem?.ToString() ?? CmbUser.Text ?? "").Trim();
            // Case-insensitive, so "Admin" and "admin" find the same account.
            var account = _users.FirstOrDefault(u => u.Username.Equals(uname, StringComparison.OrdinalIgnoreCase));
            if (account is not null)
            {
                TxtSelectedTeacherHint.Text = account.DisplayName + " (" + account.Role + ")";
                // The subject box is overwritten only when the account has a default subject;
                // otherwise the current subject stays.
                if (!string.IsNullOrWhiteSpace(account.DefaultSubject))
                    CmbSubject.Text = account.DefaultSubject;
            }
            else
            {
                TxtSelectedTeacherHint.Text = "";
            }
        }

        private void CmbUser_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SyncSelectedTeacherMeta();
            // During construction the window is not yet loaded, so only the hint and subject are
            // synced. Once it is shown, switching user also clears the old password.
            if (IsLoaded)
            {
                TxtPass.Clear();
                TxtPass.Focus();
            }
        }

        private void RefreshLocalizedText()
        {
            TxtLicenseBadge.Text = UiAppearanceManager.Tf("LicenseOfficialFmt", _license.SchoolName, _license.MaxSeats);
            if (_license.ExpiresAtUtc.HasValue)
            {
                // Days left are rounded up and never below zero. For example, 1.2 days left shows
                // 2, and an expiry already past shows 0.
                var remaining = Math.Max(0, (int)Math.Ceiling((_license.ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays));
                TxtLicenseExpiry.Text = UiAppearanceManager.Tf("LicenseExpiryFmt", remaining, _license.ExpiresAtUtc.Value.ToLocalTime().ToString("dd MMM yyyy"));
                // A licence with an expiry date gets the amber badge, while a permanent licence
                // gets the blue one.
                BdLicenseBadge.SetResourceReference(Border.BackgroundProperty, "BadgeAmberBgBrush");
                BdLicenseBadge.SetResourceReference(Border.BorderBrushProperty, "AmberBrush");
                TxtLicenseBadge.SetResourceReference(TextBlock.ForegroundProperty, "BadgeAmberFgBrush");
            }
            else
            {
                TxtLicenseExpiry.Text = UiAppearanceManager.T("LicensePermanentTag", "");
                BdLicenseBadge.SetResourceReference(Border.BackgroundProperty, "BadgeBlueBgBrush");
                BdLicenseBadge.SetResourceReference(Border.BorderBrushProperty, "BrandBlueBrush");
                TxtLicenseBadge.SetResourceReference(TextBlock.ForegroundProperty, "BadgeBlueFgBrush");
            }
            BtnLoginTheme.Content = UiAppearanceManager.IsDarkTheme ? UiAppearanceManager.T("ThemeLightLabel", "") : UiAppearanceManager.T("ThemeDarkLabel", "");
        }

        private void BtnUpdateLicense_Click(object sender, RoutedEventArgs e)
        {
            var act = new ActivationWindow { Owner = this };
            if (act.ShowDialog() == true)
            {
                if (act.WasDeactivated)
                {
                    // After a deactivation, the official licence or the built-in trial is loaded
                    // again. If neither is valid, the login closes with false, so the caller does
                    // not go on without a licence.
                    var verif = LicenseManager.LoadOfficialOrBuiltInTrial();
                    if (verif.IsValid && verif.License != null)
                    {
                        _license = verif.License;
                        RefreshLocalizedText();
                    }
                    else
                    {
                        DialogResult = false;
                        Close();
                    }
                    return;
                }
                if (act.ActivatedLicense != null)
                {
                    _license = act.ActivatedLicense;
                    RefreshLocalizedText();
                }
            }
        }

        private void CmbLoginLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored before load so that setting the index in the constructor does not apply the
            // language again.
            if (!IsLoaded) return;
            if (CmbLoginLang.SelectedItem is ComboBoxItem it && it.Tag is string tag)
            {
                UiAppearanceManager.ApplyLanguage(tag);
                RefreshLocalizedText();
            }
        }

        private void BtnLoginTheme_Click(object sender, RoutedEventArgs e)
        {
            UiAppearanceManager.ApplyTheme(!UiAppearanceManager.IsDarkTheme);
            RefreshLocalizedText();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // CmbUser.Text is sent, so a name typed without being picked from the list is also
            // checked.
            var auth = _db.ValidateLoginFull(CmbUser.Text, TxtPass.Password);
            if (!auth.Success || auth.Account is null)
            {
                TxtErr.Text = UiAppearanceManager.T("LoginErr", "");
                TxtPass.Focus();
                TxtPass.SelectAll();
                return;
            }
            var className = string.IsNullOrWhiteSpace(CmbClass.Text) ? "Lab Bahasa Utama" : CmbClass.Text.Trim();
            var classes = _db.GetScoreClassNames();
            // Only accounts that cannot manage the master roster are held to existing classes, and
            // only when at least one class exists; with no classes, any name is accepted.
            if (!auth.Account.CanManageMasterRoster && classes.Count > 0 && !classes.Any(c => c.Equals(className, StringComparison.OrdinalIgnoreCase)))
            {
                TxtErr.Text = UiAppearanceManager.T("LoginTeacherClassMustExistErr", "");
                CmbClass.Focus();
                return;
            }
            // A blank subject falls back to the account's default subject.
            var subject = string.IsNullOrWhiteSpace(CmbSubject.Text) ? auth.Account.DefaultSubject : CmbSubject.Text.Trim();
            // The classroom is ensured with the licence's seat count before the selections are
            // published and the dialog closes.
            _db.EnsureClassroom(className, _license.MaxSeats);
            SelectedClassName = className;
            SelectedSubject = subject;
            LoggedInAccount = auth.Account;
            DialogResult = true;
            Close();
        }
    }
}
