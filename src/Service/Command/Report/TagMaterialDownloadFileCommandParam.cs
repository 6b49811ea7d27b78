/*
 * Identifies one tag material item by id, bill and report style, including the style name.
 */
using System;

namespace EvdeZa.Service.Command.Report
{
    public class TagMaterialDownloadFileCommandParam
    {
        public Guid Id { get; set; }

        public Guid ReportStyleId { get; set; }
        public string ReportStyleName { get; set; }
        public Guid BillId { get; set; }
    }
}
