/*
 * Handles a batch-upload command by opening an upload form for the calling session, key and upload
 * URL. Only one such form may be open at a time. A second request gets a failure result instead of
 * a second form.
 */
using EvdeZa.Server;
using EvdeZa.Util;
using EvdeZa.View.Upload;
using Rundong.Infrastructure;
using System.Windows.Forms;

namespace EvdeZa.Service.Command
{
    public class BatchUploadCommand : BaseCommand
    {
        public string UploadUrl { get; set; }
        public string AllowFileExt { get; set; }
    }

    public class BatchUploadCommandHandler : BaseCommandHandler, ICommandHandler<BatchUploadCommand>
    {
        private static readonly object _lock = new object();

        public void ExecuteCommand(BatchUploadCommand cmdArgs)
        {
            // The check and the set of the shared FormShowed flag happen under one lock, so two
            // commands arriving together cannot both see false and both open a form.
            lock (_lock)
            {
                if (UploadForm.FormShowed)
                {
                    SendResult(new ApiResult
                    {
                        ErrorMessage = "一次只能执行一个上传操作",
                        Success = false
                    });
                    return;
                }
                else
                {
                    UploadForm.FormShowed = true;
                }
            }
            // The form is built inside the delegate passed to RunOnGui, so its construction is
            // handed to that helper rather than done on the socket thread.
            UtilHelper.RunOnGui(() =>
             {
                 return new UploadForm(Session.ID, SessionKey, cmdArgs.UploadUrl)
                 {
                     AllowFileExt = cmdArgs.AllowFileExt
                 };
             });
        }
    }
}
