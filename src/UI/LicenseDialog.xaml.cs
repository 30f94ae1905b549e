/*
 * Shows and changes this machine's license state. It displays the machine code, copies a request
 * text to the clipboard, loads a key from a chosen or dropped file, and activates or deactivates
 * through LicenseManager. Refresh rereads LicenseManager.Current after each change to update the
 * status text, border, deactivate button and the LicenseOk flag callers read afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using FenvoNo.Licensing;

namespace FenvoNo.UI
{
    public partial class LicenseDialog : Window
    {
        /// <summary>
        /// Mirrors the last Refresh, so it reflects activations or deactivations done while the
        /// dialog was open.
        /// </summary>
        public bool LicenseOk { get; private set; }

        public LicenseDialog()
        {
            InitializeComponent();
            MachineBox.Text = LicenseManager.MachineCode();
            // Logo failures are swallowed so the dialog works without the image; OnLoad caching
            // reads the whole image before the stream is disposed, and Freeze makes the bitmap
            // read-only.
            try
            {
                using (var s = typeof(LicenseDialog).Assembly.GetManifestResourceStream("FenvoNo.Assets.logo.png"))
                {
                    if (s != null)
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.StreamSource = s;
                        img.EndInit();
                        img.Freeze();
                        LogoImage.Source = img;
                    }
                }
            }
            catch { }
            Refresh();
        }

        private void Refresh()
        {
            var info = LicenseManager.Current();
            LicenseOk = info.Valid;
            StatusDetail.Text = info.Message;
            if (info.Valid)
            {
                // A valid license shows its email and fills the email box; NoLimit picks the
                // permanent label over the plain licensed one.
                StatusText.Text = (info.NoLimit ? "永久授权 · " : "已授权 · ") + info.Email;
                StatusBar.BorderBrush = (System.Windows.Media.Brush)Palette.ToBrush("#3FD8A8");
                EmailBox.Text = info.Email;
                DeactivateButton.Visibility = Visibility.Visible;
            }
            else
            {
                StatusText.Text = "未激活 · 带水印可用";
                StatusBar.BorderBrush = (System.Windows.Media.Brush)Palette.ToBrush("#F4CF4E");
                DeactivateButton.Visibility = Visibility.Collapsed;
            }
        }

        private void CopyMachine_Click(object sender, RoutedEventArgs e) => SafeCopy(MachineBox.Text);

        private void CopyRequest_Click(object sender, RoutedEventArgs e)
        {
            // Multi-line plain text with the email, machine code, computer name and user name,
            // meant to be pasted into an email.
            var request =
                $"FenvoNo 授权申请\n" +
                $"邮箱：{EmailBox.Text.Trim()}\n" +
                $"机器码：{MachineBox.Text}\n" +
                $"电脑：{Environment.MachineName}\n" +
                $"用户：{Environment.UserName}";
            SafeCopy(request);
            ResultText.Text = "申请信息已复制，粘贴到邮件发给授权人即可。";
        }

        private static void SafeCopy(string text)
        {
            // Clipboard.SetText can throw while another process holds the clipboard, so it is
            // tried up to three times with 80 ms pauses; if every attempt fails, nothing is copied
            // and no error is shown.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try { Clipboard.SetText(text); return; }
                catch { System.Threading.Thread.Sleep(80); }
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "授权文件 (*.lic;*.txt)|*.lic;*.txt|所有文件|*.*", Title = "选择授权文件" };
            if (dlg.ShowDialog(this) == true) LoadLicenseFile(dlg.FileName);
        }

        private void KeyBox_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops are accepted; marking the preview events handled stops the text box
            // from processing the drag itself.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void KeyBox_PreviewDrop(object sender, System.Windows.DragEventArgs e)
        {
            // Only the first dropped file is read.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) LoadLicenseFile(files[0]);
            e.Handled = true;
        }

        private void LoadLicenseFile(string path)
        {
            try
            {
                // The file is read as UTF-8 and trimmed into the key box but not activated; the
                // user still presses Activate, and read errors appear in the result text.
                KeyBox.Text = File.ReadAllText(path, Encoding.UTF8).Trim();
                ResultText.Text = $"已读取 {Path.GetFileName(path)}，点「激活」。";
                ResultText.Foreground = (System.Windows.Media.Brush)Palette.ToBrush("#93A0B2");
            }
            catch (Exception ex)
            {
                ResultText.Text = "读取文件失败：" + ex.Message;
                ResultText.Foreground = (System.Windows.Media.Brush)Palette.ToBrush("#FF6B8B");
            }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // On success the key box is cleared and the status refreshed; on failure the key stays
            // so it can be corrected.
            if (LicenseManager.Activate(KeyBox.Text, out var msg))
            {
                ResultText.Text = "激活成功。" + msg;
                ResultText.Foreground = (System.Windows.Media.Brush)Palette.ToBrush("#3FD8A8");
                KeyBox.Text = "";
                Refresh();
            }
            else
            {
                ResultText.Text = "激活失败：" + msg;
                ResultText.Foreground = (System.Windows.Media.Brush)Palette.ToBrush("#FF6B8B");
            }
        }

        private void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            // Any answer but Yes leaves the license untouched.
            if (MessageBox.Show(this, "移除这台电脑上的授权？之后需要重新激活。", "FenvoNo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            LicenseManager.Deactivate();
            Refresh();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
