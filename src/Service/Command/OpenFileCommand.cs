/*
 * Downloads a file into a fresh temporary folder under a progress notification, then opens it
 * through FileService. Download or open errors are shown in a message box and logged. The
 * notification is closed automatically whether the task succeeds or fails.
 */
using EvdeZa.Util;
using EvdeZa.View;
using System;
using System.IO;

namespace EvdeZa.Service.Command
{
    public class OpenFileCommand : BaseCommand
    {
        public string DownloadUrl { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// Each call creates a new randomly named folder under the work temp path. Two downloads of
        /// the same file name therefore never overwrite each other. The name is first passed
        /// through GetFixedFileName.
        /// </summary>
        public string GetSaveAsPath()
        {
            var fileName = UtilHelper.GetFixedFileName(FileName);
            var savePath = UtilHelper.GetWorkTempPath(Path.GetRandomFileName());
            Directory.CreateDirectory(savePath);
            var saveAs = Path.Combine(savePath, fileName);
            return saveAs;
        }
    }

    public class OpenFileCommandHandler : BaseCommandHandler, ICommandHandler<OpenFileCommand>
    {
        public void ExecuteCommand(OpenFileCommand cmdArgs)
        {
            this.Logger.DebugFormat("开始下载文件:{0}", cmdArgs.DownloadUrl);
            UtilHelper.RunOnGui(() =>
            {
                var client = new ProgressHttpClient(Session.ID, false);
                var notify = new Notification("正在下载:" + cmdArgs.FileName,
                    client.Progress, null, AnimationMethod.Slide, AnimationDirection.Up);
                UtilHelper.RunTaskAsync(async () =>
                {
                    try
                    {
                        var saveAs = cmdArgs.GetSaveAsPath();
                        await client.HttpClient.Download(cmdArgs.DownloadUrl, saveAs);
                        // Runs only after the download has completed, so the file is opened only
                        // once it is fully written.
                        FileService.Instance.OpenFile(saveAs);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message, "错误：", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        this.Logger.Error(ex);
                    }
                    finally
                    {
                        notify.AutoClose();
                    }
                });
                return notify;
            });
        }
    }
}
