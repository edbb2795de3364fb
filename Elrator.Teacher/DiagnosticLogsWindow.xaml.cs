/*
 * Lists up to 80 recent crash reports and shows the full details of the selected one, and lets the
 * user export a zip, send pending uploads now, switch automatic upload and delete local logs.
 * ReloadList fills _reports and the list rows together in the same order, so a row index is also
 * an index into _reports. Each action that changes the reports calls ReloadList afterwards to keep
 * the two aligned. The auto-upload choice goes both to the reporter and to a database setting, and
 * the outcome of every action is written to TxtDiagStatus.
 */
using Elrator.Core.Data;
using Elrator.Core.Diagnostics;
using Elrator.Core.Models;
using Elrator.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Elrator.Teacher
{
    public partial class DiagnosticLogsWindow : Window
    {
        private readonly CrashReportManager _reporter;
        private readonly ElratorDatabase _db;
        /// <summary>
        /// Kept parallel to LstReports.Items: entry i is the report drawn at row i, which is how
        /// the selection handler finds the details to show.
        /// </summary>
        private List<DiagnosticCrashReport> _reports = new();
        /// <summary>
        /// True only while the constructor runs, so that setting the checkbox from the reporter's
        /// current value is not taken as a user change and written back.
        /// </summary>
        private bool _initializing = true;

        public DiagnosticLogsWindow(CrashReportManager reporter, ElratorDatabase db)
        {
            InitializeComponent();
            FlowDirection = UiAppearanceManager.CurrentFlowDirection;
            _reporter = reporter; _db = db;
            ChkAutoUpload.IsChecked = _reporter.AutoUploadEnabled;
            _initializing = false;
            ReloadList();
        }

        private void ReloadList()
        {
            // At most 80 reports are loaded; anything older is left out of the list.
            _reports = _reporter.GetRecentReports(80);
            LstReports.Items.Clear();
            foreach (var r in _reports)
            {
                // Student rows show the seat padded to two digits (seat 7 gives "#07"); any other
                // role is shown as the teacher.
                var roleTxt = r.AppRole == "Student" ? $"Siswa #{r.SeatNumber:00}" : "Guru";
                var uploadStatus = r.UploadedToCloud ? "✓ Terkirim" : "⏳ Menunggu Online";
                var platformTxt = r.IsMultiseatHost ? " [ASTER]" : "";
                LstReports.Items.Add($"[{r.TimestampUtc.ToLocalTime():dd/MM HH:mm:ss}] [{roleTxt}{platformTxt}] [v{r.AppVersion}] [{r.Category}] {r.Message}  ({uploadStatus})");
            }
            TxtEmpty.Visibility = _reports.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // With no reports, the detail box shows the active version, the log folder and the
            // upload endpoint instead of staying blank.
            TxtReportDetail.Text = _reports.Count == 0 ? $"Versi Aktif: {UiAppearanceManager.AppVersionLabel} • Folder Log: {_reporter.LogsDirectory}\nEndpoint Otomatis: https://reports.example/api/crash-report.php" : "";
            // Items.Clear above resets the selection to -1, so choosing row 0 changes it and runs
            // the selection handler, which fills the details.
            if (_reports.Count > 0) LstReports.SelectedIndex = 0;
        }

        private void LstReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var idx = LstReports.SelectedIndex;
            // The index is -1 when the list has just been cleared, and the bounds check keeps a
            // stale index from reading past _reports.
            if (idx < 0 || idx >= _reports.Count) return;
            var r = _reports[idx];
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Report ID : {r.ReportId}");
            sb.AppendLine($"Waktu     : {r.TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} (Local)");
            sb.AppendLine($"Peran     : {r.AppRole} (Kursi #{r.SeatNumber:00}) | Versi: v{r.AppVersion}");
            sb.AppendLine($"OS / Arch : {r.OsDescription} ({r.ProcessArchitecture}, 64-bit OS: {r.Is64BitOs}, ASTER/Multiseat: {r.IsMultiseatHost})");
            sb.AppendLine($"Audio     : {r.AudioDeviceSummary}");
            sb.AppendLine($"Status    : {(r.UploadedToCloud ? "Terkirim otomatis ke reports.example" : "Tersimpan lokal (menunggu koneksi internet)")}");
            sb.AppendLine($"Kategori  : {r.Category} | {r.ExceptionType}");
            sb.AppendLine($"Pesan     : {r.Message}");
            // The stack trace section is added only when the trace has non-blank text.
            if (!string.IsNullOrWhiteSpace(r.StackTrace)) { sb.AppendLine("--- Stack Trace ---"); sb.AppendLine(r.StackTrace); }
            TxtReportDetail.Text = sb.ToString();
        }

        private void ChkAutoUpload_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing) return;
            // IsChecked is nullable; null counts as off.
            var enabled = ChkAutoUpload.IsChecked == true;
            _reporter.AutoUploadEnabled = enabled;
            // Saved as "1" or "0" so the choice persists beyond this window.
            _db.SetSetting("AutoUploadCrashLogs", enabled ? "1" : "0");
            TxtDiagStatus.Text = enabled ? "Pengiriman otomatis ke reports.example aktif." : "Pengiriman otomatis dinonaktifkan — log hanya disimpan lokal (bisa diunduh .zip kapan saja).";
        }

        private void BtnExportZip_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Simpan Paket Log Diagnostik Elrator",
                Filter = "ZIP Archive (*.zip)|*.zip",
                FileName = $"Elrator_Logs_{DateTime.Now:yyyyMMdd_HHmm}.zip"
            };
            // ShowDialog returns a nullable bool; only true (the user confirmed a file name) goes
            // on to export.
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    _reporter.ExportDiagnosticZip(dlg.FileName);
                    TxtDiagStatus.Text = "Paket log berhasil disimpan: " + dlg.FileName;
                    MessageBox.Show("Paket log diagnostik berhasil disimpan!\n\nFile: " + dlg.FileName + "\n\nAnda dapat mengirimkan file .zip ini ke WhatsApp dukungan resmi PT Sampel Dukungan Lab (0800 0000 0000) atau email info@reports.example.", "Unduh Log Elrator", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex) { TxtDiagStatus.Text = "Gagal mengekspor log: " + ex.Message; }
            }
        }

        private async void BtnSendNow_Click(object sender, RoutedEventArgs e)
        {
            // Disabled until the flush ends so the user cannot start overlapping sends; the
            // finally block turns it back on even if the flush throws.
            BtnSendNow.IsEnabled = false;
            TxtDiagStatus.Text = "Mengirim log tertunda ke https://reports.example/ ...";
            try
            {
                var (sent, remaining) = await _reporter.FlushCloudUploadsNowAsync();
                // Reloaded so the rows show the new sent or pending state.
                ReloadList();
                // For example, 3 sent with 2 still pending gives the partial message, which reports
                // both counts.
                TxtDiagStatus.Text = remaining == 0
                    ? $"Selesai! {sent} laporan berhasil dikirim ke reports.example."
                    : $"Terkirim {sent} laporan ({remaining} masih tertunda — pastikan PC Guru terhubung internet).";
            }
            finally { BtnSendNow.IsEnabled = true; }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Hapus seluruh catatan log diagnostik lokal?", "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The count returned by the reporter is shown in the status line after the list is
                // rebuilt.
                var cnt = _reporter.ClearOldReports();
                ReloadList();
                TxtDiagStatus.Text = $"{cnt} file log lokal telah dibersihkan.";
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
