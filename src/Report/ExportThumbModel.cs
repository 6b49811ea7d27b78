/*
 * Holds the input for ExportThumbForm. ThumbInfo.DisplayFields decides how many text rows each
 * detail cell gets.
 */
using Newtonsoft.Json;

namespace EvdeZa.Report
{
    public class ExportThumbModel
    {
        public string PrintData { get; set; }
        public ThumbInfo ReportInfo { get; set; }
        public string Title { get; set; }
        public string GrfPath { get; set; }
        public string ReportGrfUrl { get; set; }
    }

    public class ThumbInfo
    {
        public string ThumbUrl { get; set; }
        public string StoreNameField { get; set; }
        public string StorePathField { get; set; }
        public ThumbDisplayField[] DisplayFields { get; set; }
    }

    public class ThumbDisplayField
    {
        /// <summary>
        /// Used both as the recordset field name and inside the [#...#] binding of the memo box.
        /// </summary>
        public string DataIndex { get; set; }
        public string Text { get; set; }
    }
}
