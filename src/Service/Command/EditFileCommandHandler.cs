/*
 * Downloads a server file into a temporary folder, opens it for editing, and uploads it again each
 * time a save is detected. ExecuteCommand stores the command and, inside a GUI callback, starts an
 * async download behind a progress notification. After the file opens, it attaches a
 * FileSaveWatcher whose OnSaved event calls File_OnSaved. File_OnSaved builds the upload URL,
 * copies the saved file and any thumbnail into an "uploading" folder, and uploads them. It then
 * reports "save" through SendResult.
 */
using EvdeZa.Util;
using EvdeZa.View;
using System;
using System.Collections.Generic;
using System.IO;

namespace EvdeZa.Service.Command
{
    public class EditFileCommandHandler : BaseCommandHandler, ICommandHandler<EditFileCommand>
    {
        /// <summary>
        /// Set on every ExecuteCommand call and read later by File_OnSaved, so a save event uses
        /// the upload URL and HasVersion of the most recent command this handler received.
        /// </summary>
        internal EditFileCommand CmdArgs { get; private set; }

        /// <summary>
        /// Returns at once; the download, the open and the watcher setup all run inside the async
        /// task started from the GUI callback.
        /// </summary>
        public void ExecuteCommand(EditFileCommand cmdArgs)
        {
            this.CmdArgs = cmdArgs;
            this.Logger.DebugFormat("开始下载文件:{0}", cmdArgs.DownloadUrl);
            UtilHelper.RunOnGui(() =>
            {
                var client = new ProgressHttpClient(Session.ID, false);
                var notify = new Notification("正在下载:" + cmdArgs.FileName, client.Progress, null, AnimationMethod.Slide, AnimationDirection.Up);
                UtilHelper.RunTaskAsync(async () =>
                {
                    try
                    {
                        var saveAs = cmdArgs.GetSaveAsPath();
                        await client.HttpClient.Download(cmdArgs.DownloadUrl, saveAs);
                        FileService.Instance.OpenAndEditFile(saveAs);
                        // The watcher is attached only after a successful download and open, so a
                        // failed download shows an error box and never produces upload events.
                        var fileSaveWatcher = new FileSaveWatcher(saveAs);
                        fileSaveWatcher.OnSaved += this.File_OnSaved;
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



        /// <summary>
        /// Runs once for every save the watcher reports, so editing and saving the same file twice
        /// uploads it twice. The sender must be the FileSaveWatcher, because its FileInfo names the
        /// file to upload.
        /// </summary>
        void File_OnSaved(object sender, EventArgs e)
        {
            var fileSaveWatcher = (FileSaveWatcher)sender;
            var fileInfo = fileSaveWatcher.FileInfo;
            var saveUrl = CmdArgs.UploadUrl;
            if (CmdArgs.HasVersion)
            {
                var result = System.Windows.Forms.MessageBox.Show("保存为新版本?\r\n点击是将保存为新版本，点击否直接保存。"
                    , "提示?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question,
                                     System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                // Yes maps to 2 and No to 1. For example, an UploadUrl of "…?id=5" becomes
                // "…?id=5&saveType=2" after Yes. The "&" joins a query string that UploadUrl must
                // already carry.
                int saveType = result == System.Windows.Forms.DialogResult.Yes ? 2 : 1;
                saveUrl = string.Format("{0}&saveType={1}", CmdArgs.UploadUrl, saveType);
            }
            else
            {
                System.Threading.Thread.Sleep(1000);
            }
            UtilHelper.RunOnGui(() =>
            {
                var client = new ProgressHttpClient(Session.ID, true);
                // The upload reads a copy in the shared "uploading" folder rather than the watched
                // file. An older copy with the same name is overwritten, and the copy is deleted
                // when the upload finishes.
                var saveAs = Path.Combine(UtilHelper.GetWorkTempPath(), "uploading");
                Directory.CreateDirectory(saveAs);
                saveAs = Path.Combine(saveAs, fileInfo.Name);
                fileInfo.CopyTo(saveAs, true);
                System.Net.Http.HttpContent emfContent = null;
                var thumbSuffix = UtilHelper.GetThumbSuffix(fileInfo.Name);
                // A thumbnail is attached only when the file type has a thumb suffix and the
                // thumbnail file exists next to the edited file. Otherwise the upload carries just
                // the main file.
                if (!string.IsNullOrEmpty(thumbSuffix))
                {
                    var orgSource = fileInfo.FullName.GetThumbFilePath(thumbSuffix);
                    if (File.Exists(orgSource))
                    {
                        var thumbSaveAs = saveAs.GetThumbFilePath(thumbSuffix);
                        File.Copy(orgSource, thumbSaveAs, true);
                        emfContent = thumbSaveAs.GetThumbHttpContent(thumbSuffix);
                    }
                }
                var notify = new Notification("正在上传:" + fileInfo.Name,
                    client.Progress, null, AnimationMethod.Slide, AnimationDirection.Up);
                UtilHelper.RunTaskAsync(async () =>
                {
                    try
                    {
                        // There is no catch here, so on failure the finally block still deletes
                        // the copy and closes the notification, but no error box or balloon tip
                        // comes from this method.
                        var result = await client.HttpClient.Upload(saveUrl, saveAs, System.Threading.CancellationToken.None, a =>
                        {
                            if (emfContent != null)
                            {
                                a.Add(emfContent);
                            }
                        });
                        Program.MenuViewController.ShowBalloonTip("上传" + fileInfo.Name + "成功！", System.Windows.Forms.ToolTipIcon.Info);
                        SendResult(new ApiResult<string>("save"));
                    }
                    finally
                    {
                        File.Delete(saveAs);
                        notify.AutoClose();
                    }
                });
                return notify;
            });
        }
    }
}
