using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvdeZa.Server;
using EvdeZa.Service;
using EvdeZa.Util;

namespace EvdeZa.View
{
    /// <summary>
    /// Owns the tray icon and wires the menu items NotifyTray leaves to its owner. Created on the UI thread.
    /// </summary>
    public class MenuViewController
    {
        private readonly NotifyTray _notifyTray;
        private MainForm _mainForm;

        public MenuViewController()
        {
            _notifyTray = new NotifyTray();
            // The handle lets other threads marshal balloon tips to the UI thread.
            _notifyTray.CreateControl();
            _notifyTray.MenuShowWindow.Click += MenuShowWindow_Click;
            _notifyTray.NotifyIcon.DoubleClick += MenuShowWindow_Click;
            _notifyTray.MenuAutoUpdate.Click += MenuAutoUpdate_Click;
            _notifyTray.MenuAbout.Click += MenuAbout_Click;
            _notifyTray.MenuExit.Click += MenuExit_Click;
            // Also when the update ends the program: an icon left to the finalizer crashes Mono.
            Application.ApplicationExit += (s, e) => RemoveIcon();
        }

        private string AppName => _notifyTray.NotifyIcon.Text;

        private static string CurrentVersion => typeof(Program).Assembly.GetName().Version.ToString();

        public void ShowBalloonTip(string text, ToolTipIcon icon)
        {
            if (!_notifyTray.IsDisposed)
            {
                _notifyTray.InvokeIfRequired(() => _notifyTray.NotifyIcon.ShowBalloonTip(3000, AppName, text, icon));
            }
        }

        private void MenuShowWindow_Click(object sender, EventArgs e)
        {
            if (_mainForm == null || _mainForm.IsDisposed)
            {
                _mainForm = new MainForm();
            }
            _mainForm.Show();
            _mainForm.WindowState = FormWindowState.Normal;
            _mainForm.Activate();
        }

        private void MenuAutoUpdate_Click(object sender, EventArgs e)
        {
            // The version file is fetched off the UI thread.
            UtilHelper.RunTaskAsync(() => Task.Run(() =>
            {
                // Until a page has logged in there is no BaseUrl: the overall update host is asked instead.
                var overall = string.IsNullOrEmpty(Settings.Current.BaseUrl);
                var latest = overall ? UpdateService.Instance.GetLatestOverallVersion() : UpdateService.Instance.GetLatestVersion();
                if (string.IsNullOrEmpty(latest))
                {
                    ShowBalloonTip("检查更新失败", ToolTipIcon.Warning);
                }
                else if (UpdateService.Instance.IsNewVersion(latest, CurrentVersion))
                {
                    UpdateService.Instance.UpdateGenius(latest, overall ? UpdateService.Instance.GetOverallUpdateGeniusDownLoadUrl(latest) : null);
                }
                else
                {
                    ShowBalloonTip("当前已是最新版本", ToolTipIcon.Info);
                }
            }));
        }

        private void MenuAbout_Click(object sender, EventArgs e)
        {
            MessageBox.Show(AppName + "\r\n版本: " + CurrentVersion, "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void MenuExit_Click(object sender, EventArgs e)
        {
            WebSocketServer.Instance.Stop();
            RemoveIcon();
            Application.Exit();
        }

        private void RemoveIcon()
        {
            _notifyTray.NotifyIcon.Visible = false;
            _notifyTray.Dispose();
        }
    }
}
