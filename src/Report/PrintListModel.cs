/*
 * Carries PrintListForm's input: XML print data, the title and the grid's columns.
 */
namespace EvdeZa.Report
{
    public class PrintListModel
    {
        public string PrintData { get; set; }
        public string Title { get; set; }
        public ColumnInfo[] ReportInfo { get; set; }
        public string AuthKey { get; set; }
    }
}
