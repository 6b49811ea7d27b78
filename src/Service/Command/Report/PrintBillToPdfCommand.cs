/*
 * Opens PrintBillToPdfForm for a print-to-PDF request. Whenever the form raises UploadCompleted,
 * the handler forwards its ApiResult to the caller through SendResult.
 */
using EvdeZa.Report;
using EvdeZa.Util;
using System.IO;
using System.Windows.Forms;

namespace EvdeZa.Service.Command.Report
{
    public class PrintBillToPdfCommand : BaseCommand
    {
        public PrintBillToPdfCommandParam Param { get; set; }

        /// <summary>
        /// Returns a newly created, randomly named directory, not a file path, so the caller places
        /// its own files inside it.
        /// </summary>
        public string GetSaveAsPath()
        {
            var savePath = UtilHelper.GetWorkTempPath(Path.GetRandomFileName());
            Directory.CreateDirectory(savePath);
            return savePath;
        }
    }

    public class PrintBillToPdfCommandHandler : BaseCommandHandler, ICommandHandler<PrintBillToPdfCommand>
    {
        public void ExecuteCommand(PrintBillToPdfCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                var form = new PrintBillToPdfForm(cmdArgs, Session.ID);
                form.UploadCompleted += this.Form_UploadCompleted;
                return form;
            });
        }

        void Form_UploadCompleted(object sender, ApiResult apiResult)
        {
            SendResult(apiResult);
        }
    }
}
