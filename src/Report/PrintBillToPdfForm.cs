/*
 * Exports one bill to PDF and uploads it with no user action. Showing the form fires Load, which
 * runs DownloadFile on a task. DownloadFile posts the style and bill IDs to fetch the bill's data.
 * It then has the report object bound to the viewer load the style and data, and export a PDF into
 * a temporary folder. Finally it uploads that file with the bill ID added to the query, deletes
 * the file and folder, and closes the form. UploadCompleted carries the outcome, taken from the
 * server's answers or from an exception's message.
 */
using EvdeZa.Service;
using EvdeZa.Service.Command.Report;
using EvdeZa.Util;
using EvdeZa.Util.Logging;
using Newtonsoft.Json;
using Rundong.Infrastructure;
using Rundong.Infrastructure.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Routing;
using System.Windows.Forms;

namespace EvdeZa.Report
{
    public class PrintBillToPdfForm : Form
    {
        /// <summary>
        /// Raised after a failed data check, or after the upload finishes or throws; ErrorMessage
        /// is empty when the upload's answer has no errorMessage.
        /// </summary>
        public event EventHandler<ApiResult> UploadCompleted;

        private readonly string _sessionId;
        private readonly string _hostName;
        private readonly PrintBillToPdfCommand _billModel;
        private IContainer components;
        private Axgregn6Lib.AxGRPrintViewer axGRPrintViewer1;
        readonly gregn6Lib.GridppReport _report = new gregn6Lib.GridppReportClass();

        public PrintBillToPdfForm()
        {
            InitializeComponent();
            axGRPrintViewer1.Report = _report;
        }
        /// <summary>
        /// Chains to the parameterless constructor so the viewer exists and is bound to _report
        /// before the session fields are set; a null model throws here rather than later in Load.
        /// </summary>
        public PrintBillToPdfForm(PrintBillToPdfCommand model, string sessionId) : this()
        {
            Ensure.NotNull(model, nameof(model));
            this._sessionId = sessionId;
            this._hostName = HttpClientFactory.Instance.GetBaseUrl(sessionId);
            _billModel = model;
        }

        private void PrintBillToPdfForm_Load(object sender, EventArgs e)
        {
            DownloadFile(_billModel);
        }
        private void DownloadFile(PrintBillToPdfCommand model)
        {
            var client = HttpClientFactory.Instance.GetHttpClient(_sessionId);

            UtilHelper.RunTaskAsync(async () =>
            {
                var authKey = await HttpClientFactory.Instance.GetTokenAsync(_sessionId);
                var param = model.Param;
                var fileName = param.Title;
                var tempPath = model.GetSaveAsPath();
                // The bill title becomes the file name, so a title such as ..\a makes
                // CombineWithinFolder throw before any request is made and before UploadCompleted
                // can be raised.
                var tempFilePath = CombineWithinFolder(tempPath, fileName + ".pdf");
                
                var content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("reportId",param.ReportStyleId.ToString()),
                    new KeyValuePair<string, string>("ids",param.BillId.ToString()),
                });
                using (var responseMessage = await client.PostAsync("/Sys/ReportStyle/LoadReportSourceMany", content))
                {
                    var result = responseMessage.IsSuccessStatusCode ? JsonConvert.DeserializeObject(await responseMessage.Content.ReadAsStringAsync()) : null;
                    var reportSource = ((Newtonsoft.Json.Linq.JToken)result)?.SelectToken("result.reportSource");
                    if (reportSource == null)
                    {
                        // An error status or an answer without the bill's data ends the job with the server's message.
                        Directory.Delete(tempPath);
                        // After a failed status result is null, so the HTTP reason phrase is used;
                        // a successful body without errorMessage also casts to null and falls back
                        // to the reason phrase.
                        UploadCompleted?.Invoke(this, new ApiResult { Success = false, ErrorMessage = (string)((Newtonsoft.Json.Linq.JToken)result)?["errorMessage"] ?? responseMessage.ReasonPhrase });
                        UtilHelper.InvokeIfRequired(this, Close);
                        return;
                    }
                    var resultStr = JsonConvert.SerializeObject(reportSource);
                    var resultStr1 = ListReportBuilder.PrefixImageLinks(resultStr, _hostName);
                    var reportStyleUrl = "/Sys/ReportStyle/Load?reportId=" + param.ReportStyleId.ToString();
                    // Loading and exporting go through InvokeIfRequired on the form: the Logout
                    // URL first, then the style URL carrying the session's auth key, then the
                    // data. The upload below reads the PDF this export writes.
                    UtilHelper.InvokeIfRequired(this, () =>
                    {
                        _report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + "/Sys/ReportStyle/Logout"));
                        _report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + reportStyleUrl + "&auth-Key=" + authKey));
                        _report.LoadDataFromXML(resultStr1);
                        _report.ExportDirect(gregn6Lib.GRExportType.gretPDF, tempFilePath, false, false);
                    });

                    var uploadUrl = param.UpLoadUrl;
                    param.UpLoadParams = param.UpLoadParams ?? new RouteValueDictionary();
                    // Add throws if the caller's UpLoadParams already holds billId; this runs
                    // outside the try, so no UploadCompleted is raised for it.
                    param.UpLoadParams.Add("billId", param.BillId);
                    // Example: UpLoadUrl /x/Upload with UpLoadParams {kind: "a b"} and BillId 7
                    // gives /x/Upload?kind=a%20b&billId=7; keys and values are escaped, and a null
                    // value becomes empty.
                    uploadUrl = uploadUrl + "?" + string.Join("&", param.UpLoadParams.Select(a => string.Format("{0}={1}", Uri.EscapeDataString(a.Key), Uri.EscapeDataString(Convert.ToString(a.Value)))));
                    try
                    {
                        var responseText = await client.Upload(uploadUrl, tempFilePath);
                        File.Delete(tempFilePath);
                        Directory.Delete(tempPath);

                        var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        var success = true;
                        // A missing success key counts as success, so an answer of {} reports
                        // Success true with an empty message.
                        if (json.TryGetValue("success", out object s))
                            success = (bool)s;
                        UploadCompleted?.Invoke(this, new ApiResult()
                        {
                            Success = success,
                            ErrorMessage = json.TryGetValue("errorMessage", out object err) ? err?.ToString() : "",
                        });
                    }
                    catch (Exception ex)
                    {
                        // Failures of the upload, the deletes or the JSON parsing land here; the
                        // cleanup is tried again, and the exception's message becomes the error.
                        File.Delete(tempFilePath);
                        Directory.Delete(tempPath);
                        UploadCompleted?.Invoke(this, new ApiResult()
                        {
                            Success = false,
                            ErrorMessage = ex.Message,
                        });
                    }
                }
                // Reached after either upload branch; the missing-data path returns before it and
                // shows no tip.
                Program.MenuViewController.ShowBalloonTip("PDF文件全部生成成功！", ToolTipIcon.Info);
                UtilHelper.InvokeIfRequired(this, Close);
            });
        }

        /// <summary>
        /// Joins folder and fileName and rejects the result unless its full path stays inside the
        /// folder, ignoring case. Example: folder C:\t\x with ..\a.pdf resolves to C:\t\a.pdf and
        /// throws. The trailing separator on the prefix also rejects C:\t\xy\a.pdf. A rooted
        /// fileName replaces the folder in Path.Combine and is rejected the same way. An empty
        /// folder means the current directory.
        /// </summary>
        private static string CombineWithinFolder(string folder, string fileName)
        {
            var combined = Path.Combine(folder, fileName);
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(combined).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("文件名无效", nameof(fileName));
            }
            return combined;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fills a 489 by 322 client area with the viewer, keeps the form minimized and off the
        /// taskbar, and hooks Load to start the export.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(TagMaterialDownloadFileForm));
            this.axGRPrintViewer1 = new Axgregn6Lib.AxGRPrintViewer();
            ((ISupportInitialize)(this.axGRPrintViewer1)).BeginInit();
            this.SuspendLayout();
            this.axGRPrintViewer1.Dock = DockStyle.Fill;
            this.axGRPrintViewer1.Enabled = true;
            this.axGRPrintViewer1.Location = new Point(0, 0);
            this.axGRPrintViewer1.Name = "axGRPrintViewer1";
            this.axGRPrintViewer1.OcxState = ((AxHost.State)(resources.GetObject("axGRPrintViewer1.OcxState")));
            this.axGRPrintViewer1.Size = new Size(489, 322);
            this.axGRPrintViewer1.TabIndex = 1;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(489, 322);
            this.Controls.Add(this.axGRPrintViewer1);
            this.Name = "TagMaterialDownloadFileForm";
            this.ShowInTaskbar = false;
            this.Text = "预览下载";
            this.WindowState = FormWindowState.Minimized;
            this.Load += new EventHandler(this.PrintBillToPdfForm_Load);
            ((ISupportInitialize)(this.axGRPrintViewer1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
