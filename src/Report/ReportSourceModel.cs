/*
 * Names a report data source and its XML table, keyed by a Guid.
 */
using System;

namespace EvdeZa.Report
{
    public class ReportSourceModel
    {
        public Guid UUID { get; set; }
        public string SourceName { get; set; }
        public string XMLTableName { get; set; }
    }
}
