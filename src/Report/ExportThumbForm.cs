/*
 * Exports a gallery-style list to Excel from a hidden, minimized form. Its load sequence matches
 * ExportForm, except the detail grid is built here from ThumbInfo display fields. No notification
 * is shown here, and no ExportBegin handler is attached.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using gregn6Lib;
using EvdeZa.Service;
using EvdeZa.Util;

namespace EvdeZa.Report
{
    /// <summary>
    /// 导出图库
    /// </summary>
    public class ExportThumbForm : Form
    {
        private readonly string _hostName;
        private readonly string _sessionId;
        private readonly ExportThumbModel _model;
        private readonly GridppReport _report = new GridppReportClass();
        private readonly ListReportBuilder _builder;
        private IContainer components;

        public ExportThumbForm(ExportThumbModel model, string sessionId)
        {
            InitializeComponent();
            _hostName = HttpClientFactory.Instance.GetBaseUrl(sessionId);
            _sessionId = sessionId;
            _model = model;
            _builder = new ListReportBuilder(_report, _hostName);
        }

        private void ExportThumbForm_Load(object sender, EventArgs e)
        {
            var model = _model;
            _report.Clear();
            var resultStr = ListReportBuilder.PrefixImageLinks(model.PrintData, _hostName);
            // 导出 Excel
            UtilHelper.RunTaskAsync(async () =>
            {
                string token = await HttpClientFactory.Instance.GetTokenAsync(_sessionId);
                // Report work is marshalled to the form's thread, the same way as in the main
                // export form.
                UtilHelper.InvokeIfRequired(this, () =>
                {
                    _report.LoadFromURL(
                        UtilHelper.AppendTimestamp(_hostName + "/Sys/ReportStyle/Logout"));
                    _report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + model.ReportGrfUrl + "&auth-Key=" + token));
                    _builder.DefineReportHeader(model.Title);
                    _builder.DefinePageFooter();
                    DefineDetailGrid(model.ReportInfo);
                    _report.LoadDataFromXML(resultStr);
                    _report.ExportDirect(GRExportType.gretXLS, model.Title + ".xls", true, true);
                    // The form is closed only after ExportDirect returns, because there is no
                    // finally block here.
                    Close();
                });
            });
        }

        /// <summary>
        /// Each display field adds a string field to the recordset and a memo box bound to it in
        /// the content cell of column index 1. The row height then grows by 0.59 per field,
        /// starting from 4; for example, three fields give 4 + 3 × 0.59 = 5.77.
        /// </summary>
        private void DefineDetailGrid(ThumbInfo thumbInfo)
        {
            var displayFields = thumbInfo.DisplayFields;
            // With no display fields, the grid keeps the template's layout unchanged; a null array
            // would throw here.
            if (displayFields.Length == 0) return;
            var recordSet = _report.DetailGrid.Recordset;
            var column = _report.DetailGrid.Columns.ItemAt(1);
            var contentCell = column.ContentCell;
            foreach (var displayField in displayFields)
            {
                recordSet.AddField(displayField.DataIndex, GRFieldType.grftString);
                IGRMemoBox memoBox = contentCell.Controls.Add(GRControlType.grctMemoBox).AsMemoBox;
                memoBox.WordWrap = true;
                memoBox.CanGrow = true;
                // Top docking stacks the boxes in the order the fields are listed.
                memoBox.Dock = GRDockStyle.grdsTop;
                memoBox.Text = "[#" + displayField.DataIndex + "#]";
            }

            _report.DetailGrid.ColumnContent.Height = 4 + displayFields.Length * 0.59;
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
            // ExportThumbForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(120, 0);
            MaximizeBox = false;
            Name = "ExportThumbForm";
            ShowInTaskbar = false;
            Text = "ExportThumbForm";
            WindowState = FormWindowState.Minimized;
            Load += new EventHandler(ExportThumbForm_Load);
            ResumeLayout(false);
        }
    }
}
