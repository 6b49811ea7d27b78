// Stand-in for the Grid++Report engine (a Windows COM component that no registry serves): the
// interfaces, enums and event delegates of its type library that the report forms use.
// GridppReportClass implements them in plain .NET.
namespace gregn6Lib
{
    /// <summary>
    /// These enums carry only the members listed here, numbered by C# from 0. The engine's type
    /// library has further members (GRFieldType, for one, also has grftCurrency and grftBinary), so
    /// code that stores or casts these values as numbers sees this stub's numbering, not the
    /// engine's.
    /// </summary>
    public enum GRFieldType { grftString, grftInteger, grftFloat, grftBoolean, grftDateTime }
    public enum GRExportType { gretXLS, gretPDF }
    public enum GRControlType { grctStaticBox, grctSystemVarBox, grctPictureBox, grctMemoBox }
    public enum GRCenterStyle { grcsHorizontal }
    public enum GRTextAlign { grtaMiddleCenter, grtaMiddleRight }
    public enum GRDockStyle { grdsFill, grdsTop }
    public enum GRSystemVarType { grsvPageNumber, grsvPageCount }
    public enum GRPrintViewMode { grdvmActual }

    public delegate void _IGridppReportEvents_ExportBeginEventHandler(IGRExportOption pOptionObject);
    public delegate void _IGridppReportEvents_BeforePostRecordEventHandler();
    public delegate void _IGridppReportEvents_PrintBeginEventHandler();
    public delegate void _IGridppReportEvents_PrintEndEventHandler();

    public interface IGridppReport
    {
        event _IGridppReportEvents_ExportBeginEventHandler ExportBegin;
        event _IGridppReportEvents_BeforePostRecordEventHandler BeforePostRecord;
        event _IGridppReportEvents_PrintBeginEventHandler PrintBegin;
        event _IGridppReportEvents_PrintEndEventHandler PrintEnd;
        int Language { get; set; }
        IGRFont Font { get; }
        IGRReportHeaders ReportHeaders { get; }
        IGRPageFooter PageFooter { get; }
        IGRDetailGrid DetailGrid { get; }
        void InsertPageFooter();
        void InsertDetailGrid();
        void Clear();
        bool LoadFromURL(string url);
        string SaveToStr();
        void LoadDataFromXML(string data);
        void ExportDirect(GRExportType exportType, string fileName, bool showOptionDlg, bool openFile);
        void Print(bool showPrintDialog);
        IGRParameter AddParameter(string name, GRFieldType dataType);
        IGRParameter ParameterByName(string name);
        IGRField FieldByName(string name);
        IGRControl ControlByName(string name);
    }

    /// <summary>
    /// In an interop assembly made from the type library, this interface carries CoClass and Guid
    /// attributes so that new GridppReport() creates the COM object. Here it has neither, so it
    /// cannot be created with new, and instances must come from a class that implements it.
    /// </summary>
    public interface GridppReport : IGridppReport { }

    public interface IGRFont
    {
        string Name { get; set; }
        double Point { get; set; }
        bool Bold { get; set; }
    }

    public interface IGRTextFormat
    {
        GRTextAlign TextAlign { get; set; }
    }

    public interface IGRReportHeaders
    {
        IGRReportHeader Add();
    }

    public interface IGRReportHeader
    {
        double Height { get; set; }
        IGRControls Controls { get; }
    }

    public interface IGRPageFooter
    {
        double Height { get; set; }
        IGRControls Controls { get; }
    }

    public interface IGRControls
    {
        IGRControl Add(GRControlType controlType);
        void RemoveAll();
    }

    public interface IGRControl
    {
        IGRStaticBox AsStaticBox { get; }
        IGRSystemVarBox AsSystemVarBox { get; }
        IGRPictureBox AsPictureBox { get; }
        IGRMemoBox AsMemoBox { get; }
        IGRSubReport AsSubReport { get; }
    }

    public interface IGRStaticBox
    {
        string Text { get; set; }
        GRCenterStyle Center { get; set; }
        IGRFont Font { get; }
        IGRTextFormat TextFormat { get; }
        double Left { get; set; }
        double Top { get; set; }
        double Width { get; set; }
        double Height { get; set; }
    }

    public interface IGRSystemVarBox
    {
        GRSystemVarType SystemVar { get; set; }
        IGRTextFormat TextFormat { get; }
        double Left { get; set; }
        double Top { get; set; }
        double Width { get; set; }
        double Height { get; set; }
    }

    public interface IGRPictureBox
    {
        GRDockStyle Dock { get; set; }
        string DataField { get; set; }
    }

    public interface IGRMemoBox
    {
        string Text { get; set; }
        bool WordWrap { get; set; }
        bool CanGrow { get; set; }
        GRDockStyle Dock { get; set; }
    }

    public interface IGRSubReport
    {
        GridppReport Report { get; }
    }

    public interface IGRDetailGrid
    {
        IGRRecordset Recordset { get; }
        IGRColumns Columns { get; }
        IGRColumnTitle ColumnTitle { get; }
        IGRColumnContent ColumnContent { get; }
        IGRColumn AddColumn(string name, string title, string dataField, double width);
        IGRColumnTitleCell AddGroupTitle(string name, string title);
    }

    public interface IGRColumnTitle
    {
        double Height { get; set; }
    }

    public interface IGRColumnContent
    {
        double Height { get; set; }
    }

    public interface IGRRecordset
    {
        string XmlTableName { get; set; }
        IGRFields Fields { get; }
        IGRField AddField(string name, GRFieldType dataType);
    }

    public interface IGRFields
    {
        IGRField this[string name] { get; }
    }

    public interface IGRField
    {
        object Value { get; set; }
        string Format { get; set; }
        string GetDisplayTextScript { get; set; }
        string Tag { get; set; }
        string DBFieldName { get; set; }
    }

    public interface IGRColumns
    {
        IGRColumn ItemAt(int index);
    }

    public interface IGRColumn
    {
        bool Visible { get; set; }
        IGRColumnTitleCell TitleCell { get; }
        IGRColumnContentCell ContentCell { get; }
    }

    public interface IGRColumnContentCell
    {
        IGRControls Controls { get; }
        bool FreeCell { get; set; }
        IGRTextFormat TextFormat { get; }
    }

    public interface IGRColumnTitleCell
    {
        bool Visible { get; set; }
        IGRTextFormat TextFormat { get; }
        void EncloseColumn(string columnName);
        IGRColumnTitleCell AddSubGroupTitle(string name, string title);
    }

    public interface IGRParameter
    {
        string Name { get; }
        object Value { get; set; }
        string AsString { get; set; }
    }

    public interface IGRExportOption
    {
        IGRE2XLSOption AsE2XLSOption { get; }
    }

    public interface IGRE2XLSOption
    {
        bool ToXlsxFormat { get; set; }
    }
}
