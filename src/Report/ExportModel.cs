/*
 * Holds what ExportForm needs: XML print data, column definitions, title and template URL.
 */
using Newtonsoft.Json;

namespace EvdeZa.Report
{
    public class ExportModel
    {
        public string PrintData { get; set; }

        public ColumnInfo[] ReportInfo { get; set; }

        public string Title { get; set; }

        public string GrfPath { get; set; }

        public string ReportGrfUrl { get; set; }
    }
}
