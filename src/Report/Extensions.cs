using System.Threading;
using System.Windows.Forms;

namespace EvdeZa.Report
{
    public static class Extensions
    {
        /// <summary>
        /// The report engine's language for the current culture: 1033 for English, else 2052 (Chinese).
        /// </summary>
        public static int GetCurrentLanguageForReport(this Control control)
        {
            return Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName == "en" ? 1033 : 2052;
        }
    }
}
