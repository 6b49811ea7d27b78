/*
 * Checks for and installs newer versions. The latest version is read from a JSON file, either
 * under the configured BaseUrl or under a fixed overall address. IsNewVersion compares it with the
 * current version. UpdateGenius then downloads and unpacks the zip, copies out the updater
 * program, starts it with the version, and exits the application.
 */
using Newtonsoft.Json;
using EvdeZa.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using WebSocketSharp;

namespace EvdeZa.Service
{
    public class UpdateService
    {
        public static readonly UpdateService Instance = new UpdateService();

        private readonly string _overallConfigBaseUrl = "https://updates.example/";

        private readonly Uri _overallConfigPath;

        private UpdateService()
        {
            _overallConfigPath = new Uri(_overallConfigBaseUrl.ToUri(), @"GeniusUpdater\genius.json");
        }

        public bool IsNewVersion(string latestVersion, string currentVersion)
        {
            // An empty latest version, which is what GetLatestVersion returns on failure, means
            // there is no update.
            if (string.IsNullOrEmpty(latestVersion))
            {
                return false;
            }

            if (string.IsNullOrEmpty(currentVersion) && !string.IsNullOrEmpty(latestVersion))
            {
                return true;
            }

            // This is a numeric, part-by-part comparison, so "1.2.10" counts as newer than
            // "1.2.9". A malformed string throws.
            var newVersion = new Version(latestVersion);
            var oldVersion = new Version(currentVersion);
            return newVersion > oldVersion;
        }

        public string GetLatestVersion(Uri configPath = null)
        {
            try
            {
                if (configPath == null)
                {
                    var baseUrl = Settings.Current.BaseUrl;
                    configPath = new Uri(baseUrl.ToUri(), @"GeniusUpdater\genius.json");
                }
                
                var webClient = new WebClient();
                
                var jsonStr = webClient.DownloadString(configPath);
                return JsonConvert.DeserializeObject<VersionInfo>(jsonStr).LatestVersion;
            }
            catch (Exception e)
            {
                Logging.Logger.Error($"升级版本文件地址：{configPath}");
                e.LogUsefulException();
                // Any failure is logged along with the address that was tried, and yields an empty
                // string rather than an exception.
                return string.Empty;
            }
        }

        public string GetLatestOverallVersion()
        {
            return GetLatestVersion(_overallConfigPath);
        }

        public void UpdateGenius(string latestVersion, Uri downLoadUrl = null)
        {
            UtilHelper.RunTaskAsync(async () =>
            {
                try
                {
                    Program.MenuViewController.ShowBalloonTip($"发现新版本:{latestVersion},开始下载...", ToolTipIcon.Info);
                    // The zip is saved in the Windows temp folder under the version name, for
                    // example "2.1.0.zip".
                    var path = Path.Combine(UtilHelper.GetWinTempPath(), latestVersion + ".zip");
                    if (downLoadUrl == null)
                    {
                        downLoadUrl = new Uri(Settings.Current.BaseUrl.ToUri(), @"GeniusUpdater\" + latestVersion + ".zip");
                    }

                    await new HttpClient().Download(downLoadUrl.ToString(), path);

                    var unzipFileTo = Path.Combine(Application.StartupPath, "Update");
                    // The Update folder is recreated empty, so files from an earlier update do not
                    // mix in. Extracting onto existing files would also throw.
                    if (Directory.Exists(unzipFileTo))
                    {
                        Directory.Delete(unzipFileTo, true);
                    }
                    Directory.CreateDirectory(unzipFileTo);

                    Program.MenuViewController.ShowBalloonTip("下载成功,开始升级...", ToolTipIcon.Info);
                    ZipFile.ExtractToDirectory(path, unzipFileTo);

                    // Every updater copy found in the archive is copied over the one in the
                    // startup folder, so if there are several, the last one found wins.
                    foreach (var file in Directory.GetFiles(unzipFileTo, "EvdeZaUpdater.exe", SearchOption.AllDirectories))
                    {
                        File.Copy(file, Path.Combine(Application.StartupPath, "EvdeZaUpdater.exe"), true);
                    }

                    Process.Start(new ProcessStartInfo("EvdeZaUpdater.exe")
                    {
                        WorkingDirectory = Application.StartupPath,
                        CreateNoWindow = true,
                        Arguments = "\"" + latestVersion.Replace("\"", string.Empty) + "\""
                    });
                    // The application exits only after the updater has started. Any earlier
                    // failure is logged, and the application keeps running.
                    Application.Exit();
                }
                catch (Exception ex)
                {
                    ex.LogUsefulException();
                }
            });
        }

        public Uri GetOverallUpdateGeniusDownLoadUrl(string latestVersion)
        {
            // This builds the zip address under the fixed overall base. Pass it as UpdateGenius's
            // downLoadUrl to install from that source instead of BaseUrl.
            return new Uri(_overallConfigBaseUrl.ToUri(), @"GeniusUpdater\" + latestVersion + ".zip");
        }
    }

    public class VersionItem
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }

    public class VersionInfo
    {
        public string LatestVersion { get; set; }

        private System.Collections.Generic.List<VersionItem> _geniusVersionItems;

        public virtual System.Collections.Generic.List<VersionItem> GeniusVersionItems
        {
            get
            {
                // The list is created on first read, so the getter never returns null, even after
                // null has been assigned.
                return _geniusVersionItems ?? (_geniusVersionItems = new System.Collections.Generic.List<VersionItem>());
            }
            set
            {
                _geniusVersionItems = value;
            }
        }
    }
}
