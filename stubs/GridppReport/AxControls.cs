// Stand-in for the Grid++Report engine's two ActiveX controls (print viewer and designer), which
// need the Windows COM component that no registry serves. Each is a plain control that shows the
// report's text rendering in a read-only text box; the designer also lists parameters and fields.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using gregn6Lib;

namespace gregn6Lib
{
    /// <summary>
    /// What both controls are: the report they show and a read-only text box showing it.
    /// </summary>
    public abstract class ReportTextControl : UserControl, ISupportInitialize
    {
        readonly TextBox textBox = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
        };

        protected ReportTextControl()
        {
            Controls.Add(textBox);
        }

        public GridppReport Report { get; set; }
        public AxHost.State OcxState { get; set; }

        protected void ShowText(string text)
        {
            textBox.Lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }
}

namespace Axgregn6Lib
{
    public class AxGRPrintViewer : ReportTextControl
    {
        public GRPrintViewMode ViewMode { get; set; }
        public int ColPages { get; set; } = 1;
        public int RowPages { get; set; } = 1;

        /// <summary>
        /// Generates the report and shows it.
        /// </summary>
        public void Start()
        {
            ShowText(((GridppReportClass)Report).Render());
        }
    }
}

namespace Axgrdes6Lib
{
    public class AxGRDesigner : ReportTextControl
    {
        /// <summary>
        /// The newline-separated path of the subreport being designed; empty for the main report.
        /// </summary>
        public string DesigningSubReportName { get; private set; } = "";

        /// <summary>
        /// Shows the report again from its current state, back at the main report.
        /// </summary>
        public void Reload()
        {
            DesigningSubReportName = "";
            ShowReport((GridppReportClass)Report);
        }

        /// <summary>
        /// Nothing is edited in this stand-in, so there is nothing to push into the report.
        /// </summary>
        public void Post()
        {
        }

        public void UpdateLanguage()
        {
        }

        /// <summary>
        /// Shows the subreport at the given newline-separated path; a path that leads nowhere is ignored.
        /// </summary>
        public void EnterSubReport(string subReportName)
        {
            IGridppReport report = Report;
            foreach (var name in subReportName.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                report = report?.ControlByName(name)?.AsSubReport?.Report;
            }
            if (report != null)
            {
                DesigningSubReportName = subReportName;
                ShowReport((GridppReportClass)report);
            }
        }

        void ShowReport(GridppReportClass report)
        {
            ShowText(report.Describe());
        }
    }
}
