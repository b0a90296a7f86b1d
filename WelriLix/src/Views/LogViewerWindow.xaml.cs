/*
 * Lists the app-*.log files in the logger's directory, newest first, and shows the chosen one in a
 * text box with its name, line count, size and modification time. Selection drives loading:
 * LoadFileList fills the combo and may select the first entry, which raises the selection handler
 * that calls LoadFile. Refresh rebuilds the list and restores the earlier selection if that path
 * is still listed. Missing directories, unreadable files, shell and clipboard errors are reported
 * in the status line or a message box instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.Views
{
    /// <summary>
    /// Built-in viewer for the rolling app log (app-*.log in the logger's directory).
    /// Lets the operator pick which file to read, refresh, or open the folder
    /// in Explorer for a full text-editor experience.
    /// </summary>
    public partial class LogViewerWindow : Window
    {
        public LogViewerWindow()
        {
            InitializeComponent();
            Icon = AppIconGenerator.CreateIcon();
            LoadFileList(selectNewest: true);
        }

        // ────────────────────────────────────────────────────────────────
        // File list / loading
        // ────────────────────────────────────────────────────────────────

        private void LoadFileList(bool selectNewest)
        {
            // Clearing drops the old selection, so the selection handler fires with no item and
            // returns without loading anything.
            FileCombo.Items.Clear();

            string dir = AppLogger.LogDirectory;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                StatusText.Text = "Log directory not initialized.";
                LogText.Text = string.Empty;
                return;
            }

            var files = Directory.EnumerateFiles(dir, "app-*.log")
                                 .Select(p => new FileInfo(p))
                                 .OrderByDescending(f => f.LastWriteTime)
                                 .ToList();

            if (files.Count == 0)
            {
                StatusText.Text = "No log files in " + dir;
                LogText.Text = string.Empty;
                return;
            }

            foreach (var fi in files)
                FileCombo.Items.Add(fi.FullName);

            // Setting the index here triggers OnFileChanged, which loads the newest file. With
            // false, the caller chooses the selection.
            if (selectNewest)
                FileCombo.SelectedIndex = 0;
        }

        private void OnFileChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (FileCombo.SelectedItem is not string path) return;
            LoadFile(path);
        }

        private void LoadFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    StatusText.Text = "File not found: " + path;
                    LogText.Text = string.Empty;
                    return;
                }

                // FileShare.ReadWrite lets the file open while another writer, such as the logger,
                // still has it open for writing.
                using var fs = new FileStream(path, FileMode.Open,
                                              FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                string content = sr.ReadToEnd();

                LogText.Text   = content;
                LogText.CaretIndex = content.Length;   // ensure scroll-to-bottom on next event
                LogText.ScrollToEnd();

                var info = new FileInfo(path);
                // This counts newline characters plus one, so an empty file reports 1 line, and
                // text that ends in a newline also counts the empty last line.
                int lines = content.Count(c => c == '\n') + 1;
                StatusText.Text = $"{info.Name}  —  {lines:N0} lines  —  "
                                + $"{FormatSize(info.Length)}  —  "
                                + $"modified {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Failed to read log: " + ex.Message;
                LogText.Text = string.Empty;
            }
        }

        private static string FormatSize(long bytes)
        {
            // Uses binary units: 1023 gives "1023 B", 1536 gives "1.5 KB" and 3,145,728 gives "3.0
            // MB".
            if (bytes < 1024)        return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }

        // ────────────────────────────────────────────────────────────────
        // Button handlers
        // ────────────────────────────────────────────────────────────────

        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            // Preserve the currently-selected file across refresh where possible.
            var selected = FileCombo.SelectedItem as string;
            LoadFileList(selectNewest: false);
            // The items are full-path strings, so Contains matches by path. A file that is no
            // longer listed falls back to the newest entry.
            if (selected != null && FileCombo.Items.Contains(selected))
                FileCombo.SelectedItem = selected;
            else if (FileCombo.Items.Count > 0)
                FileCombo.SelectedIndex = 0;
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            string dir = AppLogger.LogDirectory;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                MessageBox.Show(this, "Log directory not available.", "Open Folder",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // UseShellExecute lets the shell open the directory path in its file browser
                // instead of treating it as a program to run.
                Process.Start(new ProcessStartInfo
                {
                    FileName        = dir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open folder: " + ex.Message,
                                "Open Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            // There is nothing to copy when no file is loaded, and the status line is left as it
            // is.
            if (string.IsNullOrEmpty(LogText.Text)) return;
            try
            {
                Clipboard.SetText(LogText.Text);
                StatusText.Text = $"Copied {LogText.Text.Length:N0} characters to clipboard.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Copy failed: " + ex.Message;
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
