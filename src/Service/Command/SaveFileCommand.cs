/*
 * Downloads a file to a folder the caller chooses, creating the folder if needed, under a progress
 * notification. Errors are shown in a message box and logged. The notification is closed
 * automatically in every case.
 */
using EvdeZa.Util;
using EvdeZa.View;
using System;
using System.IO;
using System.Windows.Forms;

namespace EvdeZa.Service.Command
{
    public class SaveFileCommand : BaseCommand
    {
        public string DownloadUrl { get; set; }
        public string SavePath { get; set; }
        public string FileName { get; set; }
    }

    public class SaveFileCommandHandler : BaseCommandHandler, ICommandHandler<SaveFileCommand>
    {
        public void ExecuteCommand(SaveFileCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                var client = new ProgressHttpClient(Session.ID, false);
                var notify = new Notification("正在下载:" + cmdArgs.FileName,
                    client.Progress, null, AnimationMethod.Slide, AnimationDirection.Up);
                UtilHelper.RunTaskAsync(async () =>
                {
                    try
                    {
                        // Creating the folder inside the try block means an invalid SavePath is
                        // reported through the same error box as a failed download.
                        if (!Directory.Exists(cmdArgs.SavePath))
                        {
                            Directory.CreateDirectory(cmdArgs.SavePath);
                        }
                        // Unlike OpenFileCommand, FileName is used as given, without
                        // GetFixedFileName, and an existing file at that path is the download
                        // target.
                        await client.HttpClient.Download(cmdArgs.DownloadUrl, Path.Combine(cmdArgs.SavePath, cmdArgs.FileName));
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "错误：", MessageBoxButtons.OK, MessageBoxIcon.Error);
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
