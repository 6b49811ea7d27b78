/*
 * Opens TagMaterialDownloadFileForm for a list of tag material requests. Each UploadCompleted
 * event from the form is forwarded to the caller through SendResult.
 */
using EvdeZa.Report;
using EvdeZa.Util;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace EvdeZa.Service.Command.Report
{
    public class TagMaterialDownloadFileCommand : BaseCommand
    {
        public List<TagMaterialDownloadFileCommandParam> Params { get; set; }

        /// <summary>
        /// Like PrintBillToPdfCommand, it returns a fresh random directory under the work temp path
        /// rather than a file path.
        /// </summary>
        public string GetSaveAsPath()
        {
            var savePath = UtilHelper.GetWorkTempPath(Path.GetRandomFileName());
            Directory.CreateDirectory(savePath);
            return savePath;
        }
    }

    public class TagMaterialDownloadFileCommandHandler : BaseCommandHandler, ICommandHandler<TagMaterialDownloadFileCommand>
    {
        public void ExecuteCommand(TagMaterialDownloadFileCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                var form = new TagMaterialDownloadFileForm(cmdArgs, Session.ID);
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
