/*
 * Shows a print preview of a list that has no stored template. The report is generated from the
 * column descriptions by a ListReportBuilder that writes into the same report object the viewer
 * displays. On load, the header, page footer and detail grid are defined in turn. Only then is the
 * XML data, with its image links prefixed by the session host, loaded and the viewer started with
 * the saved view settings. The Print button prints the report as it is shown.
 */
using EvdeZa.Service;
using Rundong.Infrastructure;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using gregn6Lib;

namespace EvdeZa.Report
{
    /// <summary>
    /// 列表打印预览：报表按列信息生成，同导出Excel
    /// </summary>
    public class PrintListForm : Form
    {
        private readonly string _hostName;
        private readonly PrintListModel _model;
        private readonly ListReportBuilder _builder;
        private IContainer components;
        private Panel panel1;
        private Button buttonPrint;
        private Axgregn6Lib.AxGRPrintViewer axGRPrintViewer1;
        readonly GridppReport _report = new GridppReportClass();

        public PrintListForm(PrintListModel model, string sessionId)
        {
            Ensure.NotNull(model, nameof(model));
            InitializeComponent();
            _hostName = HttpClientFactory.Instance.GetBaseUrl(sessionId);
            _model = model;
            // The builder changes _report itself, which is why the viewer sees what it defines.
            _builder = new ListReportBuilder(_report, _hostName);
            Text = model.Title;
            axGRPrintViewer1.Report = _report;
        }

        private void PrintListForm_Load(object sender, EventArgs e)
        {
            // There is no template: the report is built from the columns only.
            _builder.DefineReportHeader(_model.Title);
            _builder.DefinePageFooter();
            _builder.DefineDetailGrid(_model.ReportInfo);
            // Data is loaded only after the header, footer and grid are defined.
            _report.LoadDataFromXML(ListReportBuilder.PrefixImageLinks(_model.PrintData, _hostName));
            // View settings are read at load, as in the bill preview.
            var setting = Settings.Current.PrintSetting;
            axGRPrintViewer1.ViewMode = setting.ViewMode;
            axGRPrintViewer1.ColPages = setting.ViewColPages;
            axGRPrintViewer1.RowPages = setting.ViewRowPages;
            axGRPrintViewer1.Start();
        }

        private void buttonPrint_Click(object sender, EventArgs e)
        {
            _report.Print(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(TagMaterialDownloadFileForm));
            this.panel1 = new Panel();
            this.buttonPrint = new Button();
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
            this.panel1.Controls.Add(this.buttonPrint);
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
            this.Name = "PrintListForm";
            this.Text = "打印预览";
            this.Load += new EventHandler(this.PrintListForm_Load);
            this.panel1.ResumeLayout(false);
            ((ISupportInitialize)(this.axGRPrintViewer1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
