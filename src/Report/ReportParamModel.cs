using gregn6Lib;

namespace EvdeZa.Report
{
    /// <summary>
    /// A parameter or field the server offers: Text is its display name, Value its data name.
    /// </summary>
    public class ReportParamModel
    {
        public string Text { get; set; }
        public string Value { get; set; }
        public GRFieldType GRFieldType { get; set; }
        public string JScript { get; set; }
    }
}
