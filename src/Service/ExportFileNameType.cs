namespace EvdeZa.Service
{
    /// <summary>
    /// How a print backup PDF is named.
    /// </summary>
    public enum ExportFileNameType
    {
        ReportStyleName,
        ReportStyleNameAndTime
    }
}
