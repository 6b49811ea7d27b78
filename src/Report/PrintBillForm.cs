/*
 * Shows a print preview of one bill through the report engine's viewer control. The constructor
 * keeps the command and resolves the session's base URL. It binds the shared report object to the
 * viewer and subscribes to the report's PrintEnd. On load, the session token is fetched off the UI
 * thread. Then, on the form's thread, the logout URL and the style template are loaded, the XML
 * data and the named parameters are filled in, and the viewer starts. When printing ends, a PDF
 * copy may be saved and a print log is posted to the server. The Design button opens the style in
 * a separate designer form.
 */
using EvdeZa.Service;
using EvdeZa.Service.Command.Report;
using EvdeZa.Util;
using Rundong.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using gregn6Lib;

namespace EvdeZa.Report
{
    /// <summary>
    /// 单据打印预览
    /// </summary>
    public class PrintBillForm : Form
    {
        private readonly string _sessionId;
        private readonly string _hostName;
        private readonly PrintBillCommand _billModel;
        private IContainer components;
        private Panel panel1;
        private Button buttonPrint;
        private Button buttonDesign;
        private Axgregn6Lib.AxGRPrintViewer axGRPrintViewer1;
        /// <summary>
        /// This one report object is what the viewer shows, what Print sends to the printer and
        /// what ExportDirect writes, so all three always use the same loaded data.
        /// </summary>
        readonly GridppReport _report = new GridppReportClass();

        public PrintBillForm(PrintBillCommand cmdArgs, string sessionId)
        {
            Ensure.NotNull(cmdArgs, nameof(cmdArgs));
            InitializeComponent();
            _sessionId = sessionId;
            // The host for this session; it prefixes the template, logout and image URLs.
            _hostName = HttpClientFactory.Instance.GetBaseUrl(sessionId);
            _billModel = cmdArgs;
            Text = cmdArgs.ReportStyleName;
            // The design button is hidden unless the command allows editing.
            buttonDesign.Visible = cmdArgs.CanEdit;
            axGRPrintViewer1.Report = _report;
            _report.PrintEnd += _report_PrintEnd;
        }

        private void PrintBillForm_Load(object sender, EventArgs e)
        {
            var model = _billModel;
            // The print data is prepared on the UI thread before the token request, and it is used
            // only after the template has loaded.
            var printData = ListReportBuilder.PrefixImageLinks(model.PrintData, _hostName);
            UtilHelper.RunTaskAsync(async () =>
            {
                // Only the token request runs in the background; every report call below must run
                // on the form's thread, which InvokeIfRequired ensures.
                var authKey = await HttpClientFactory.Instance.GetTokenAsync(_sessionId);
                this.InvokeIfRequired(() =>
                {
                    _report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + "/Sys/ReportStyle/Logout"));
                    // The key is joined with '&', so ReportStyleUrl must already contain a query
                    // string; the key is appended as it is, without encoding.
                    _report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + model.ReportStyleUrl + "&auth-Key=" + authKey));
                    _report.LoadDataFromXML(printData);
                    // Only parameters the template has are filled.
                    foreach (var item in model.ReportInfoDicts ?? new Dictionary<string, string>())
                    {
                        // A null ReportInfoDicts is iterated as an empty dictionary, so the
                        // template's parameters keep their defaults.
                        var parameter = _report.ParameterByName(item.Key);
                        if (parameter != null)
                        {
                            parameter.Value = item.Value;
                        }
                    }
                    // View mode and page counts are read once, at load; changing the settings
                    // later does not change an open preview.
                    var setting = Settings.Current.PrintSetting;
                    axGRPrintViewer1.ViewMode = setting.ViewMode;
                    axGRPrintViewer1.ColPages = setting.ViewColPages;
                    axGRPrintViewer1.RowPages = setting.ViewRowPages;
                    // Start is the last step, after the template, data and parameters are all in
                    // place.
                    axGRPrintViewer1.Start();
                });
            });
        }

        private void buttonPrint_Click(object sender, EventArgs e)
        {
            _report.Print(true);
        }

        /// <summary>
        /// 打印完成后记录打印日志，并按设置备份一份 PDF
        /// </summary>
        private void _report_PrintEnd()
        {
            // The backup export runs inside the event handler, before the log request is started.
            var model = _billModel;
            if (Settings.Current.EnablePrintBackup)
            {
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Settings.Current.PrintBackupPath);
                // Without a setting the time is added, so backups of one style do not overwrite each other.
                var fileName = Settings.Current.ExportFileNameType == ExportFileNameType.ReportStyleName
                    ? model.ReportStyleName
                    : model.ReportStyleName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                // With the ReportStyleName setting, a style named "Invoice" is always saved as
                // "Invoice.pdf" in the backup folder; otherwise the 14-digit time is appended, as
                // in "Invoice_yyyyMMddHHmmss.pdf".
                var path = Path.Combine(Settings.Current.PrintBackupPath, UtilHelper.GetFixedFileName(fileName + ".pdf"));
                _report.ExportDirect(GRExportType.gretPDF, path, false, false);
            }
            // The log is posted in the background. A non-success status throws inside this task,
            // not in the print handler.
            UtilHelper.RunTaskAsync(async () =>
            {
                // These are form-encoded fields; the id is sent through its ToString.
                var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("ReportStyleId", model.ReportStyleId.ToString()),
                    new KeyValuePair<string, string>("ReportStyleName", model.ReportStyleName),
                    new KeyValuePair<string, string>("FuncCode", model.FuncCode),
                });
                // The session's HttpClient is used, so the request carries that session's state;
                // the response is disposed once its status has been checked.
                using (var response = await HttpClientFactory.Instance.GetHttpClient(_sessionId).PostAsync(model.PrintLogUrl, param))
                {
                    response.EnsureSuccessStatusCode();
                }
            });
        }

        /// <summary>
        /// Only the style id, URL and name go to the designer, and the designer is shown
        /// non-modally beside the preview.
        /// </summary>
        private void buttonDesign_Click(object sender, EventArgs e)
        {
            new PrintDesignForm(new PrintDesignModel
            {
                ReportStyleId = _billModel.ReportStyleId,
                ReportStyleUrl = _billModel.ReportStyleUrl,
                ReportStyleName = _billModel.ReportStyleName
            }, _sessionId).Show();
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
        /// The button strip is docked at the top and the viewer fills the rest. The viewer sits
        /// between BeginInit and EndInit so its stored state is applied as one unit.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(TagMaterialDownloadFileForm));
            this.panel1 = new Panel();
            this.buttonPrint = new Button();
            this.buttonDesign = new Button();
            this.axGRPrintViewer1 = new Axgregn6Lib.AxGRPrintViewer();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)(this.axGRPrintViewer1)).BeginInit();
            this.SuspendLayout();
            this.buttonPrint.Location = new Point(8, 3);
            this.buttonPrint.Name = "buttonPrint";
            this.buttonPrint.Size = new Size(75, 23);
            this.buttonPrint.TabIndex = 0;
            this.buttonPrint.Text = "打印";
            this.buttonPrint.UseVisualStyleBackColor = true;
            this.buttonPrint.Click += new EventHandler(this.buttonPrint_Click);
            this.buttonDesign.Location = new Point(89, 3);
            this.buttonDesign.Name = "buttonDesign";
            this.buttonDesign.Size = new Size(75, 23);
            this.buttonDesign.TabIndex = 1;
            this.buttonDesign.Text = "设计";
            this.buttonDesign.UseVisualStyleBackColor = true;
            this.buttonDesign.Click += new EventHandler(this.buttonDesign_Click);
            this.panel1.Controls.Add(this.buttonPrint);
            this.panel1.Controls.Add(this.buttonDesign);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(1000, 33);
            this.panel1.TabIndex = 0;
            this.axGRPrintViewer1.Dock = DockStyle.Fill;
            this.axGRPrintViewer1.Enabled = true;
            this.axGRPrintViewer1.Location = new Point(0, 33);
            this.axGRPrintViewer1.Name = "axGRPrintViewer1";
            this.axGRPrintViewer1.OcxState = ((AxHost.State)(resources.GetObject("axGRPrintViewer1.OcxState")));
            this.axGRPrintViewer1.Size = new Size(1000, 667);
            this.axGRPrintViewer1.TabIndex = 1;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1000, 700);
            this.Controls.Add(this.axGRPrintViewer1);
            this.Controls.Add(this.panel1);
            this.Name = "PrintBillForm";
            this.Text = "打印预览";
            this.Load += new EventHandler(this.PrintBillForm_Load);
            this.panel1.ResumeLayout(false);
            ((ISupportInitialize)(this.axGRPrintViewer1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
