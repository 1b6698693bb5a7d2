/*
 * Shows whether the app is licensed and lets the user register a key or open a purchase page. The
 * constructor paints the status banner from LicenseConfig.IsPro. A key accepted by
 * LicenseManager.RegisterKey repaints the banner, sets DialogResult to true and closes the window,
 * so a caller using ShowDialog can tell that registration succeeded. Every store button sends its
 * URL through one helper, which filters some addresses out before handing the rest to the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Scriptia
{
    public partial class PurchaseWindow : Window
    {
        public PurchaseWindow()
        {
            InitializeComponent();
            // This has to come after InitializeComponent, because it writes to TxtStatus and
            // BorderStatus, and those elements exist only once the XAML has been loaded.
            UpdateStatusDisplay();
        }

        private void UpdateStatusDisplay()
        {
            // Each branch replaces the text, foreground, background and border together, so
            // calling this again after the state changes leaves no styling from the previous
            // state.
            if (LicenseConfig.IsPro)
            {
                TxtStatus.Text = "現在の状態：Scriptia Pro (製品版 認証済み)";
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // グリーン
                BorderStatus.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
                BorderStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(165, 214, 167));
            }
            else
            {
                TxtStatus.Text = "現在の状態：無料お試し版（出力結果に透かしが入ります）";
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(230, 81, 0));
                BorderStatus.Background = new SolidColorBrush(Color.FromRgb(255, 243, 224));
                BorderStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 224, 178));
            }
        }

        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtSerialKey.Text;
            // Whitespace-only input is stopped here without calling RegisterKey. Any other input
            // is passed on exactly as typed, without trimming.
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("ライセンスキーを入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (LicenseManager.RegisterKey(key))
            {
                MessageBox.Show("ライセンス認証が完了しました！\nScriptia Pro としてご利用いただけます。", "認証成功", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateStatusDisplay();
                // Setting DialogResult returns true to a caller that opened this window with
                // ShowDialog. If the window was opened with Show instead, WPF throws
                // InvalidOperationException at this line.
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("無効なライセンスキーです。\n入力内容をご確認ください。", "認証失敗", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenUrl(string url)
        {
            // If the URL is empty, contains "your-shop" or ends with "note.com/", the user gets a
            // notice and no process is started.
            if (string.IsNullOrEmpty(url) || url.Contains("your-shop") || url.EndsWith("note.com/"))
            {
                MessageBox.Show("現在準備中です。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // UseShellExecute = true makes the OS open the URL with its default handler.
                // Without it, Process.Start would treat the URL as an executable path and fail on
                // current .NET.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A launch failure is shown to the user here rather than thrown out of the click
                // handler.
                MessageBox.Show("ページを開けませんでした: " + ex.Message);
            }
        }

        private void BtnVector_Click(object sender, RoutedEventArgs e) => OpenUrl(LicenseConfig.VectorUrl);
        private void BtnBooth_Click(object sender, RoutedEventArgs e) => OpenUrl(LicenseConfig.BoothUrl);
        private void BtnNote_Click(object sender, RoutedEventArgs e) => OpenUrl(LicenseConfig.NoteUrl);

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
