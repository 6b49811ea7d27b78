/*
 * Opens the print design form for one report style, copying its id, URL and name into a
 * PrintDesignModel together with the session id.
 */
using EvdeZa.Report;
using EvdeZa.Util;
using System;
using System.Windows.Forms;

namespace EvdeZa.Service.Command.Report
{
    public class PrintDesignCommand : BaseCommand
    {
        public string ReportStyleUrl { get; set; }
        public Guid ReportStyleId { get; set; }
        public string ReportStyleName { get; set; }
    }

    public class PrintDesignCommandHandler : BaseCommandHandler, ICommandHandler<PrintDesignCommand>
    {
        public void ExecuteCommand(PrintDesignCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                // Only these three style fields reach the form; no result is sent back from this
                // handler.
                return new PrintDesignForm(new PrintDesignModel
                {
                    ReportStyleId = cmdArgs.ReportStyleId,
                    ReportStyleUrl = cmdArgs.ReportStyleUrl,
                    ReportStyleName = cmdArgs.ReportStyleName
                }, Session.ID);
            });
        }
    }
}
