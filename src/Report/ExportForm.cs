/*
 * Runs as a hidden, minimized form that exports an ExportModel's data to an Excel file as soon as
 * it loads, then closes itself. The constructor resolves the session's base URL and wires a
 * ListReportBuilder to the form's report object. Load fetches a session token in the background,
 * then back on the form's thread loads the templates, has the builder add the header, footer and
 * detail grid, loads the XML data and exports. The finally block closes the progress notification
 * and the form whether or not the export succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using gregn6Lib;
using EvdeZa.Service;
using EvdeZa.Util;
using EvdeZa.View;
using Newtonsoft.Json;

namespace EvdeZa.Report
{
    /// <summary>
    /// 导出Excel
    /// </summary>
    public class ExportForm : Form
    {
        private readonly string _hostName;
        private readonly string _sessionId;
        private readonly GridppReport _report = new GridppReportClass();
        private readonly ExportModel _model;
        private readonly ListReportBuilder _builder;
        private IContainer components;

        public ExportForm(ExportModel model, string sessionId)
        {
            InitializeComponent();
            _hostName = HttpClientFactory.Instance.GetBaseUrl(sessionId);
            _sessionId = sessionId;
            _model = model;
            _builder = new ListReportBuilder(_report, _hostName);
            // Attached before any export runs, so every ExportDirect call on this report passes
            // through the XLSX switch below.
            _report.ExportBegin += _report_ExportBegin;
            CheckForIllegalCrossThreadCalls = false;
        }

        /// <summary>
        /// 报表导出正式开始前可以触发，可在这里设置一些特定的导出选项
        /// </summary>
        /// <param name="pOptionObject"></param>
        private void _report_ExportBegin(IGRExportOption pOptionObject)
        {
            // 设置导出为XLSX格式
            pOptionObject.AsE2XLSOption.ToXlsxFormat = true;
        }

        private void ExportForm_Load(object sender, EventArgs e)
        {
            var model = _model;
            var notify = new Notification("正在导出", null, 2, AnimationMethod.Slide, AnimationDirection.Up);

            _report.Clear();

            // Host-prefixed image links are built once, before the background task starts, and the
            // task captures them for the data load.
            string resultStr = ListReportBuilder.PrefixImageLinks(model.PrintData, _hostName);
            // 导出 Excel
            UtilHelper.RunTaskAsync(async () =>
            {
                try
                {
                    // Awaiting the token off the UI thread keeps the form responsive; the token
                    // later goes into the template URL as auth-Key.
                    string token = await HttpClientFactory.Instance.GetTokenAsync(_sessionId);
                    // All report calls run inside this delegate so they execute on the form's
                    // thread.
                    UtilHelper.InvokeIfRequired(this, () =>
                    {
                        // Each template URL gets a timestamp appended; the report-specific
                        // template is loaded after this one.
                        _report.LoadFromURL(
                            UtilHelper.AppendTimestamp(_hostName + "/Sys/ReportStyle/Logout"));
                        _report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + model.ReportGrfUrl + "&auth-Key=" + token));
                        // The header, footer and detail grid are defined only after the templates
                        // load, so they are applied to the loaded layout.
                        _builder.DefineReportHeader(model.Title);
                        _builder.DefinePageFooter();
                        _builder.DefineDetailGrid(model.ReportInfo);
                        _report.LoadDataFromXML(resultStr);
                        // The file name ends in .xls, but the ExportBegin handler has already
                        // asked for XLSX output.
                        _report.ExportDirect(GRExportType.gretXLS, model.Title + ".xls", true, true);
                    });
                }
                finally
                {
                    // Because this is a finally block, the notification and form also close when
                    // the token fetch or any report call throws.
                    notify.AutoClose();
                    Close();
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // ExportForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(120, 0);
            MaximizeBox = false;
            Name = "ExportForm";
            ShowInTaskbar = false;
            Text = "ExportForm";
            WindowState = FormWindowState.Minimized;
            Load += new EventHandler(ExportForm_Load);
            ResumeLayout(false);
        }
    }
}
