/*
 * Holds the bill, report style and upload target for one print-to-PDF request, with extra upload
 * parameters as a route value dictionary.
 */
using System;
using System.Web.Routing;

namespace EvdeZa.Service.Command.Report
{
    public class PrintBillToPdfCommandParam
    {
        public Guid Id { get; set; }

        public Guid ReportStyleId { get; set; }

        public Guid BillId { get; set; }
        public string UpLoadUrl { get; set; }
        public string Title { get; set; }
        public RouteValueDictionary UpLoadParams { get; set; }
    }
}
