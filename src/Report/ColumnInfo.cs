namespace EvdeZa.Report
{
    /// <summary>
    /// A column of the list a page sends. Entries with Items are group titles over their children.
    /// </summary>
    public class ColumnInfo
    {
        public string DataIndex { get; set; }
        public string Text { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// "int", "float", "boolean" or "date"; anything else is a string.
        /// </summary>
        public string DataType { get; set; }
        public string Format { get; set; }
        public bool Hidden { get; set; }
        public bool IsImage { get; set; }
        public ColumnInfo[] Items { get; set; }
    }
}
