using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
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
        private IContainer components;

        public ExportThumbForm(ExportThumbModel model, string sessionId)
        {
            InitializeComponent();
            _hostName = HttpClientFactory.Instance.GetBaseUrl(sessionId);
            _sessionId = sessionId;
            _model = model;
        }

        private void ExportThumbForm_Load(object sender, EventArgs e)
        {
            var model = _model;
            _report.Clear();
            // Inserts the server address before GetRawImage paths that follow :" directly, then
            // before Thumb paths. A value already prefixed is not matched again.
            Regex reg = new Regex(@"(?<=.+?:"")(?<ll>)(?=/.+?GetRawImage.+?"")");
            var resultStr = reg.Replace(model.PrintData, _hostName + "${ll}");
            Regex reg2 = new Regex(@"(?<=.+?:"")(?<ll>)(?=/.+?Thumb.+?"")");
            resultStr = reg2.Replace(resultStr, _hostName + "${ll}");
            // 导出 Excel
            UtilHelper.RunTaskAsync(async () =>
            {
                string token = await HttpClientFactory.Instance.GetTokenAsync(_sessionId);
                UtilHelper.InvokeIfRequired(this, () =>
                {
                    _report.LoadFromURL(
                        UtilHelper.AppendTimestamp(_hostName + "/Sys/ReportStyle/Logout"));
                    // The token is appended with "&", so ReportGrfUrl must already carry a query
                    // string.
                    _report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + model.ReportGrfUrl + "&auth-Key=" + token));
                    DefineReportHeader(model);
                    DefinePageFooter();
                    // Must run after the template loads, because DefineDetailGrid reuses the
                    // detail grid and column that the template defines.
                    DefineDetailGrid(model.ReportInfo);
                    _report.LoadDataFromXML(resultStr);
                    _report.ExportDirect(GRExportType.gretXLS, model.Title + ".xls", true, true);
                    Close();
                });
            });
        }

        private void DefineReportHeader(ExportThumbModel model)
        {
            // 创建报表头
            IGRReportHeader rptHeader = _report.ReportHeaders.Add();
            rptHeader.Height = 1.38;

            // 创建报表头中的静态文本框
            IGRStaticBox staticBox = rptHeader.Controls.Add(GRControlType.grctStaticBox).AsStaticBox;
            staticBox.Text = model.Title;
            staticBox.Center = GRCenterStyle.grcsHorizontal;
            staticBox.Font.Point = 15;
            staticBox.Font.Bold = true;
            staticBox.Top = 0.4;
            staticBox.Width = 5.64;
            staticBox.Height = 0.58;
        }

        private void DefinePageFooter()
        {
            // 插入页底
            _report.InsertPageFooter();
            _report.PageFooter.Height = 0.58;

            // 增加页底元素

            // 增加系统变量『当前页号』
            IGRSystemVarBox sysVarBox;
            sysVarBox = _report.PageFooter.Controls.Add(GRControlType.grctSystemVarBox).AsSystemVarBox;
            sysVarBox.SystemVar = GRSystemVarType.grsvPageNumber;
            sysVarBox.TextFormat.TextAlign = GRTextAlign.grtaMiddleRight;
            sysVarBox.Left = 12.78;
            sysVarBox.Top = 0;
            sysVarBox.Width = 1.4;
            sysVarBox.Height = 0.4;

            // 增加分隔用的静态文本
            IGRStaticBox staticBox = _report.PageFooter.Controls.Add(GRControlType.grctStaticBox).AsStaticBox;
            staticBox.Text = @"/";
            staticBox.TextFormat.TextAlign = GRTextAlign.grtaMiddleCenter;
            staticBox.Left = 14.18;
            staticBox.Top = 0;
            staticBox.Width = 0.4;
            staticBox.Height = 0.4;

            // 增加系统变量『总页数』
            sysVarBox = _report.PageFooter.Controls.Add(GRControlType.grctSystemVarBox).AsSystemVarBox;
            sysVarBox.SystemVar = GRSystemVarType.grsvPageCount;
            sysVarBox.Left = 14.58;
            sysVarBox.Top = 0;
            sysVarBox.Width = 1.4;
            sysVarBox.Height = 0.4;
        }

        /// <summary>
        /// Stacks one memo box per display field inside the existing column's content cell. An
        /// empty DisplayFields leaves the template as loaded; a null one throws.
        /// </summary>
        private void DefineDetailGrid(ThumbInfo thumbInfo)
        {
            var displayFields = thumbInfo.DisplayFields;
            if (displayFields.Length == 0) return;
            var recordSet = _report.DetailGrid.Recordset;
            // Uses the column at index 1 of the loaded template.
            var column = _report.DetailGrid.Columns.ItemAt(1);
            var contentCell = column.ContentCell;
            foreach (var displayField in displayFields)
            {
                recordSet.AddField(displayField.DataIndex, GRFieldType.grftString);
                IGRMemoBox memoBox = contentCell.Controls.Add(GRControlType.grctMemoBox).AsMemoBox;
                memoBox.WordWrap = true;
                memoBox.CanGrow = true;
                // Boxes dock to the top in order, so they stack in DisplayFields order.
                memoBox.Dock = GRDockStyle.grdsTop;
                // Binds the memo text to the recordset field of the same name.
                memoBox.Text = "[#" + displayField.DataIndex + "#]";
            }

            // Height is 4 plus 0.59 for each field, so three fields give 5.77.
            _report.DetailGrid.ColumnContent.Height = 4 + displayFields.Length * 0.59;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form is minimized, hidden from the taskbar and zero height. It exists only to run
        /// the export from its Load handler.
        /// </summary>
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
