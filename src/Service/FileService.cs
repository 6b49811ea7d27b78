/*
 * Opens files with their associated program, or images with a bundled viewer when ImageState is 1.
 * OpenFile marks the file read-only while it is viewed. It resets the attributes when the launched
 * process exits, or at once if no process can be watched. Each successful launch may also start
 * the daily cleanup of old temporary work folders.
 */
using EvdeZa.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvdeZa.Service
{
    public class FileService
    {
        public static readonly FileService Instance  = new FileService();

        private FileService()
        {
        }

        public void OpenFile(string file)
        {
            // The file stays read-only until Process_Exited runs. Exited is only raised because
            // EnableRaisingEvents is set after the handler is attached.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            var process = DoOpenFile(file);
            if (process != null && !process.HasExited)
            {
                process.Exited += (sender, e) => Process_Exited(file);
                process.EnableRaisingEvents = true;
            }
            else
            {
                // Nothing was started that could be watched (the open failed or an open viewer took the file).
                Process_Exited(file);
            }
        }

        public void OpenAndEditFile(string file)
        {
            // Unlike OpenFile, attributes are left untouched here, so the file stays writable.
            DoOpenFile(file);
        }

        private Process DoOpenFile(string file)
        {
            try
            {
                Process rtn = null;
                if (IsImage(file))
                {
                    if (Settings.Current.ImageState == 1)
                    {
                        var filename = Path.Combine(Path.Combine(Application.StartupPath, "Greenshot"), "Greenshot.exe");
                        // The path is quoted so that file names with spaces reach the bundled
                        // viewer as one argument.
                        rtn = Process.Start(filename, "\"" + file + "\"");
                    }
                    else
                    {
                        rtn = Process.Start(file);
                    }
                }
                else
                {
                    rtn = Process.Start(file);
                }
                // Cleanup runs only after a launch that did not throw. On failure the message is
                // shown to the user and null is returned.
                ClearTempPath();
                return rtn;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            return null;
        }

        /// <summary>
        /// The match is case-sensitive, so "photo.JPG" is not treated as an image and opens through
        /// its file association.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex _regex = new System.Text.RegularExpressions.Regex(@"^.+?\.(gif|bmp|jpg|jpeg|png)$");

        private bool IsImage(string file)
        {
            return _regex.IsMatch(file);
        }

        private void ClearTempPath()
        {
            var normalTimeSpan = TimeSpan.FromDays(1);
            var autoClearTimeSpan = TimeSpan.FromDays(7);
            // The time is saved before the background work starts. A cleanup that fails is
            // therefore not retried until a day has passed.
            if (Settings.Current.LastClearTime == null || DateTime.Now - Settings.Current.LastClearTime.Value >= normalTimeSpan)
            {
                Settings.Current.LastClearTime = DateTime.Now;
                Settings.Save(Settings.Current);
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var workTempPath = UtilHelper.GetWorkTempPath();
                        if (Directory.Exists(workTempPath))
                        {
                            foreach (string dir in Directory.EnumerateDirectories(workTempPath, "*", SearchOption.TopDirectoryOnly))
                            {
                                var dirInfo = new DirectoryInfo(dir);
                                if (dirInfo.Exists)
                                {
                                    // Only top-level folders are checked, and one is deleted with
                                    // all its contents once its creation time is seven or more
                                    // days old.
                                    if (dirInfo.CreationTime <= DateTime.Now.Add(-autoClearTimeSpan))
                                    {
                                        Directory.Delete(dir, true);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.Error("删除过期临时目录时发生错误:" + e.ToString());
                    }
                });
            }
        }

        private void Process_Exited(string file)
        {
            try
            {
                // Setting Normal clears every attribute, not only ReadOnly.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
                Logging.Error(ex);
            }
        } 
    }
}
