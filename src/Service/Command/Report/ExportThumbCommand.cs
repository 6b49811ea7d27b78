/*
 * Opens the thumbnail export form in the same way as ExportCommandHandler, but with an
 * ExportThumbModel. The report info there is a ThumbInfo rather than a column list.
 */
using EvdeZa.Report;
using EvdeZa.Util;
using System.Windows.Forms;

namespace EvdeZa.Service.Command.Report
{
    public class ExportThumbCommand : BaseCommand
    {
        public string PrintData { get; set; }
        /// <summary>
        /// A single ThumbInfo, where ExportCommand carries an array of ColumnInfo.
        /// </summary>
        public ThumbInfo ReportInfo { get; set; }
        public string Title { get; set; }
        public string GrfPath { get; set; }
        public string ReportGrfUrl { get; set; }


    }

    public class ExportThumbCommandHandler : BaseCommandHandler, ICommandHandler<ExportThumbCommand>
    {
        public void ExecuteCommand(ExportThumbCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                return new ExportThumbForm(new ExportThumbModel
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
