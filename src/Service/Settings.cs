/*
 * Loads and saves the application settings as indented JSON in config.json, resolved from the
 * current working directory. Load fills defaults for missing or zero values and falls back to an
 * all-default object on any error. It publishes the result through the static Current, which other
 * services read directly.
 */
using EvdeZa.Util;
using Newtonsoft.Json;
using System;
using System.IO;

namespace EvdeZa.Service
{
    public class Settings
    {
        static string CONFIG_FILE = "config.json";
        public int Port { get; set; }
        public int HttpPort { get; set; }

        public int ImageState { get; set; }
        public string CurrentVersion { get; set; }
        public string BaseUrl { get; set; }
        public bool EnablePrintBackup { get; set; }
        public string PrintBackupPath { get; set; }

        public bool IsEnableWss { get; set; } = true;

        public DateTime? LastClearTime { get; set; }

        /// <summary>
        /// The initialisers also apply when the JSON omits a property or when Load falls back,
        /// because both paths construct a Settings.
        /// </summary>
        public string DrpAppPath { get; set; } = @"D:\YsDrp_DR\";

        public PrintSetting PrintSetting { get; set; } = new PrintSetting();

        public ExportFileNameType? ExportFileNameType { get; set; }

        public string Culture { get; set; }

        public static Settings Current { get; set; }

        public static Settings Load()
        {
            Settings result = null;
            try
            {
                result = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(CONFIG_FILE));

                // A stored 0 means unset, so the port, HTTP port and image state can never load as
                // 0.
                if (result.Port == 0)
                {
                    result.Port = 13588;
                }

                if (result.HttpPort == 0)
                {
                    result.HttpPort = 13587;
                }
                if (result.ImageState == 0)
                {
                    result.ImageState = 1;
                }
            }
            catch (Exception e)
            {
                // A missing file is the normal first run and is not logged. Other failures are
                // logged, including an empty file that deserialises to null.
                if (!(e is FileNotFoundException))
                {
                    e.LogUsefulException();
                }

                result = new Settings { Port = 13588, HttpPort = 13587, ImageState = 1, };
            }

            // Culture defaults to "zh" on both the normal and the fallback path.
            result.Culture = result.Culture ?? "zh";

            Current = result;
            return result;
        }

        public static void Save(Settings config)
        {
            try
            {
                // FileMode.Create truncates the existing file. Only IOException is caught, so
                // other errors from opening the file reach the caller.
                using (var stream = new StreamWriter(File.Open(CONFIG_FILE, FileMode.Create)))
                {
                    var result = JsonConvert.SerializeObject(config, Formatting.Indented);
                    stream.Write(result);
                    stream.Flush();
                }
            }
            catch (IOException e)
            {
                e.LogUsefulException();
            }
        }
    }

    public class PrintSetting
    {
        /// <summary>
        /// Default print preview: actual-size view mode and a one-by-one page grid.
        /// </summary>
        public gregn6Lib.GRPrintViewMode ViewMode { get; set; } = gregn6Lib.GRPrintViewMode.grdvmActual;

        public int ViewColPages { get; set; } = 1;

        public int ViewRowPages { get; set; } = 1;
    }
}
