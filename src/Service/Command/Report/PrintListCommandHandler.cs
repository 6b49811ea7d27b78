/*
 * Handles a print-list command by building a PrintListForm on the GUI thread from the command's
 * print data, title, report info and auth key, plus the current session's ID.
 */
using EvdeZa.Util;
using System.Windows.Forms;
using EvdeZa.Report;

namespace EvdeZa.Service.Command.Report
{
    public class PrintListCommandHandler : BaseCommandHandler, ICommandHandler<PrintListCommand>
    {
        public void ExecuteCommand(PrintListCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                return new PrintListForm(new PrintListModel()
                {
                    PrintData = cmdArgs.PrintData,
                    Title = cmdArgs.Title,
                    ReportInfo = cmdArgs.ReportInfo,
                    AuthKey = cmdArgs.AuthKey
                }, Session.ID);
            });
        }
    }
}
