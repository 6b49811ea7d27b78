/*
 * Opens the report export form, copying the command's print data, column layout, title and
 * template locations into an ExportModel along with the session id.
 */
using EvdeZa.Report;
using EvdeZa.Util;
using System.Windows.Forms;

namespace EvdeZa.Service.Command.Report
{
    public class ExportCommand : BaseCommand
    {
        public string PrintData { get; set; }
        public ColumnInfo[] ReportInfo { get; set; }
        public string Title { get; set; }
        public string GrfPath { get; set; }
        public string ReportGrfUrl { get; set; }


    }

    public class ExportCommandHandler : BaseCommandHandler, ICommandHandler<ExportCommand>
    {
        /// <summary>
        /// Nothing is sent back through SendResult; the returned form is what happens next.
        /// </summary>
        public void ExecuteCommand(ExportCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                return new ExportForm(new ExportModel
                {
                    PrintData = cmdArgs.PrintData,
                    Title = cmdArgs.Title,
                    ReportInfo = cmdArgs.ReportInfo,
                    GrfPath = cmdArgs.GrfPath,
                    ReportGrfUrl = cmdArgs.ReportGrfUrl
                }, Session.ID);
            });
        }
    }
}
