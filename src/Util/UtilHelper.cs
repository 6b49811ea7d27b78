using Rundong.Infrastructure;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvdeZa.Util
{
    [Flags]
    public enum SetWindowPosFlags
    {
        IgnoreResize = 0x0001,
        IgnoreMove = 0x0002
    }

    public static class UtilHelper
    {
        private static readonly string[] _thumbFileExts = { ".dwg", ".dxf" };

        /// <summary>
        /// The UI thread's context, taken by the start once the tray exists.
        /// </summary>
        public static SynchronizationContext GuiContext { get; set; }

        /// <summary>
        /// Creates the form on the UI thread and shows it; a null form shows nothing.
        /// </summary>
        public static void RunOnGui(Func<Form> func)
        {
            GuiContext.Post(_ => func()?.Show(), null);
        }

        /// <summary>
        /// Runs in the background; an exception that escapes is handled, never lost.
        /// </summary>
        public static Task RunTaskAsync(Func<Task> func)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await func();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            });
        }

        /// <summary>
        /// Info and warning levels are told to the user, the others are logged.
        /// </summary>
        public static void HandleException(Exception ex)
        {
            if (ex.GetErrorLevelType() <= ErrorLevelType.Warning)
            {
                Program.MenuViewController.ShowBalloonTip(ex.Message, ToolTipIcon.Info);
            }
            else
            {
                EvdeZa.Logging.Error(ex);
            }
        }

        public static void InvokeIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        public static string GetWorkTempPath()
        {
            return Path.Combine(GetWinTempPath(), "EvdeZa");
        }

        public static string GetWorkTempPath(string name)
        {
            return Path.Combine(GetWorkTempPath(), name);
        }

        public static string GetWinTempPath()
        {
            return Path.GetTempPath();
        }

        public static string GetFixedFileName(string fileName)
        {
            return string.Concat(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }

        /// <summary>
        /// The suffix of the thumbnail that stands beside a file of this type, or null.
        /// </summary>
        public static string GetThumbSuffix(string fileName)
        {
            return _thumbFileExts.Contains(Path.GetExtension(fileName).ToLowerInvariant()) ? "emf" : null;
        }

        public static string AppendTimestamp(string url)
        {
            return url + (url.Contains("?") ? "&" : "?") + "_t=" + DateTime.Now.Ticks;
        }

        public static void ShowMsg(IWin32Window owner, string text, string caption)
        {
            MessageBox.Show(owner, text, caption);
        }

        public static void RemoveAll<T>(this BindingList<T> list, Func<T, bool> match)
        {
            foreach (var item in list.Where(match).ToList())
            {
                list.Remove(item);
            }
        }

        public static void LogUsefulException(this Exception e)
        {
            EvdeZa.Logging.Error(e);
        }

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int flags);

        public static bool SetWindowPos(this IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags flags)
        {
            return SetWindowPos(hWnd, hWndInsertAfter, x, y, cx, cy, (int)flags);
        }
    }
}
