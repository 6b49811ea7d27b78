/*
 * Carries a bill print request, including report style, edit permission, function code, print-log
 * URL and extra report values, and opens PrintBillForm with it.
 */
using EvdeZa.Report;
using EvdeZa.Util;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EvdeZa.Service.Command.Report
{
    public class PrintBillCommand : BaseCommand
    {
        public string PrintData { get; set; }
        public string ReportStyleUrl { get; set; }
        public string ReportStyleName { get; set; }
        public Guid ReportStyleId { get; set; }
        public bool CanEdit { get; set; }
        public string FuncCode { get; set; }
        public string PrintLogUrl { get; set; }
        public Dictionary<string, string> ReportInfoDicts { get; set; }
    }

    public class PrintBillCommandHandler : BaseCommandHandler, ICommandHandler<PrintBillCommand>
    {
        public void ExecuteCommand(PrintBillCommand cmdArgs)
        {
            // The whole command object goes to the form, so every property is available there.
            UtilHelper.RunOnGui(() => new PrintBillForm(cmdArgs, Session.ID));
        }
    }
}
