/*
 * Lets the user pick a local file and uploads it, together with its thumbnail when the file type
 * has one, to the command's UploadUrl. Picking the file, checking its name and checking for the
 * thumbnail all run synchronously in the GUI callback. Any of these can return null, and then no
 * upload or notification starts. Only the upload itself runs in the async task, and the server's
 * response is sent back through SendResult.
 */
using EvdeZa.Util;
using EvdeZa.View;
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EvdeZa.Service.Command
{
    public class UploadCommand : BaseCommand
    {
        public string UploadUrl { get; set; }
        /// <summary>
        /// Image Files(*.BMP;*.JPG;*.GIF)|*.BMP;*.JPG;*.GIF|All files (*.*)|*.*
        /// </summary>
        public string Filter { get; set; }
        public string Title { get; set; }
        public string FileNameRegex { get;  set; }
        public string FileNameTitle { get;  set; }
    }

    public class UploadCommandHandler : BaseCommandHandler, ICommandHandler<UploadCommand>
    {
        public void ExecuteCommand(UploadCommand cmdArgs)
        {
            UtilHelper.RunOnGui(() =>
            {
                var uploadFile = string.Empty;
                var thumbPath = string.Empty;

                // The hidden minimized TopMost form only serves as the dialog's owner, and both
                // are disposed once a file has been chosen.
                using (var owner = new Form()
                {
                    TopMost = true,
                    WindowState = FormWindowState.Minimized,
                })
                using (var openFileDialog = new System.Windows.Forms.OpenFileDialog()
                {
                    Filter = cmdArgs.Filter,
                    Title = cmdArgs.Title
                })
                {
                    if (openFileDialog.ShowDialog(owner)
                        != DialogResult.OK)
                    {
                        return null;
                    }

                    // The name check is optional and case-insensitive. A mismatch does not block
                    // the upload by itself: the user sees FileNameTitle and can continue with Yes
                    // or stop with No.
                    if (!string.IsNullOrEmpty(cmdArgs.FileNameRegex))
                    {
                        Regex rx = new Regex(cmdArgs.FileNameRegex, RegexOptions.IgnoreCase);
                        if (openFileDialog.SafeFileName != null && !rx.IsMatch(openFileDialog.SafeFileName))
                        {
                            if (MessageBox.Show(cmdArgs.FileNameTitle, @"系统提示!", MessageBoxButtons.YesNo) == DialogResult.No)
                            {
                                return null;
                            }
                        } 
                    }
                    uploadFile = openFileDialog.FileName;
                }
                // For file types with a thumb suffix, the matching thumbnail file is required. If
                // it is missing, a warning names the expected path and nothing is uploaded.
                var icoSuffix = UtilHelper.GetThumbSuffix(uploadFile);
                if (!string.IsNullOrEmpty(icoSuffix))
                {
                    thumbPath = uploadFile.GetThumbFilePath(icoSuffix);
                    if (!File.Exists(thumbPath))
                    {
                        MessageBox.Show("未找到对应的缩略图:" + thumbPath, "请检查:", MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return null;
                    }
                }
                // thumbPath stays empty for types without a suffix, so then only the main file is
                // sent.
                HttpContent emfContent = null;
                if (!string.IsNullOrEmpty(thumbPath))
                {
                    emfContent = thumbPath.GetThumbHttpContent(icoSuffix);
                }
                var client = new ProgressHttpClient(Session.ID, true);//等下上传
                var notify = new Notification("正在上传:" + uploadFile,
                    client.Progress, null, AnimationMethod.Slide, AnimationDirection.Up);
                UtilHelper.RunTaskAsync(async () =>
                {
                    try
                    {
                        var saveModel = await client.HttpClient.Upload(cmdArgs.UploadUrl, uploadFile, System.Threading.CancellationToken.None,
                             a =>
                            {
                                if (emfContent != null)
                                {
                                    a.Add(emfContent);
                                }
                            }
                            );
                        this.SendResult(saveModel);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "错误：", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        this.Logger.Error(ex);
                    }
                    finally
                    {
                        // Uses Close rather than the AutoClose used by the other handlers, and
                        // runs after both a successful upload and an error box.
                        notify.Close();
                    }
                });
                return notify;
            });
        }
    }
}
