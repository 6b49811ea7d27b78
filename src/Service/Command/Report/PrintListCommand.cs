/*
 * Holds a list print request: the print data, its column layout, a title and an auth key.
 */
using EvdeZa.Report;
using EvdeZa.Util;
using System.Net.Http;
using System.Windows.Forms;

namespace EvdeZa.Service.Command.Report
{
    public class PrintListCommand : BaseCommand
    {
        public string PrintData { get; set; }
        public ColumnInfo[] ReportInfo { get; set; }
        public string Title { get; set; }
        public string AuthKey { get; set; }
    }
}
