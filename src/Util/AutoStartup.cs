/*
 * Turns starting at the user's login on or off. It writes or removes this executable's quoted path
 * under the current user's Run key, and checks whether that entry still points here.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace EvdeZa.Util
{
    /// <summary>
    /// The current user's Run key entry that starts the program with the system.
    /// </summary>
    public static class AutoStartup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "EvdeZa";

        public static bool HasSet()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // This is true only when the stored value equals the current quoted path. An entry
                // left from a copy at another path reads as not set, and a missing key reads as
                // false.
                return key?.GetValue(Name) is string value && value == Command;
            }
        }

        public static void Set(bool enabled)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled)
                {
                    key.SetValue(Name, Command);
                }
                else
                {
                    // With false, a value that is already absent is not an error.
                    key.DeleteValue(Name, false);
                }
            }
        }

        /// <summary>
        /// The quotes keep a path that contains spaces as one command.
        /// </summary>
        private static string Command => "\"" + Application.ExecutablePath + "\"";
    }
}
