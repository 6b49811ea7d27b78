/*
 * Lays out a gregn6Lib report in code: a title header, a detail grid whose recordset fields and
 * columns come from a ColumnInfo tree, and a footer that shows the page number and page count.
 * Image columns hold links relative to the host. DefineDetailGrid records those fields, and the
 * BeforePostRecord handler, hooked up in the constructor, puts the host name in front of each
 * value as its record is posted. A record posted before DefineDetailGrid has run is therefore left
 * unchanged. PrefixImageLinks does the same job on text that holds the data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using gregn6Lib;

namespace EvdeZa.Report
{
    /// <summary>
    /// Builds a list report from a column tree: title header, page footer and detail grid.
    /// ExportForm exports it; PrintListForm previews and prints it; ExportThumbForm takes its header and footer.
    /// </summary>
    internal class ListReportBuilder
    {
        private readonly GridppReport _report;
        private readonly string _hostName;
        /// <summary>
        /// Filled by SetColumn and read by the BeforePostRecord handler.
        /// </summary>
        private readonly List<string> _imageFields = new List<string>();

        public ListReportBuilder(GridppReport report, string hostName)
        {
            _report = report;
            _hostName = hostName;
            _report.BeforePostRecord += _report_BeforePostRecord;
        }

        public static string PrefixImageLinks(string printData, string hostName)
        {
            Regex reg = new Regex(@"(?<=.+?:"")(?<ll>)(?=/.+?GetRawImage.+?"")");
            string resultStr = reg.Replace(printData, hostName + "${ll}");
            Regex reg2 = new Regex(@"(?<=.+?:"")(?<ll>)(?=/.+?Thumb.+?"")");
            resultStr = reg2.Replace(resultStr, hostName + "${ll}");
            return resultStr;
        }

        private void _report_BeforePostRecord()
        {
            foreach (var fieldName in _imageFields)
            {
                var imgUrl = _report.DetailGrid.Recordset.Fields[fieldName].Value?.ToString();
                if (!string.IsNullOrEmpty(imgUrl))
                {
                    _report.DetailGrid.Recordset.Fields[fieldName].Value = _hostName + imgUrl;
                }
            }
        }

        public void DefineReportHeader(string title)
        {
            // 创建报表头
            IGRReportHeader rptHeader = _report.ReportHeaders.Add();
            rptHeader.Height = 1.38;

            // 创建报表头中的静态文本框
            IGRStaticBox staticBox = rptHeader.Controls.Add(GRControlType.grctStaticBox).AsStaticBox;
            staticBox.Text = title;
            // Horizontal centring places the box in the header, so Left is not set.
            staticBox.Center = GRCenterStyle.grcsHorizontal;
            staticBox.Font.Point = 15;
            staticBox.Font.Bold = true;
            staticBox.Top = 0.4;
            staticBox.Width = 5.64;
            staticBox.Height = 0.58;
        }

        public void DefineDetailGrid(ColumnInfo[] cols)
        {
            // The grid must exist before SetColumn, because SetColumn adds fields and columns
            // through _report.DetailGrid.
            _report.InsertDetailGrid();
            var maxLevel = SetColumn(cols, null, 1);
            // Each level gets a title row 0.58 high. For example, a return of 2 gives 0.58 × 3 =
            // 1.74.
            _report.DetailGrid.ColumnTitle.Height = 0.58 * (maxLevel + 1);
        }
        /// <summary>
        /// Returns itemLevel plus one for each group entry directly in cols; the values returned by
        /// nested calls are discarded. For example, [leaf, group of leaves] called with 1 returns
        /// 2.
        /// </summary>
        private int SetColumn(ColumnInfo[] cols, IGRColumnTitleCell titleCell, int itemLevel)
        {
            foreach (var colInfo in cols)
            {
                if (colInfo.Items == null || colInfo.Items.Length == 0)
                {
                    GRFieldType fType = GetGrFieldType(colInfo.DataType);
                    // The recordset field and the column both take DataIndex as their name, and
                    // the column is bound to that field.
                    IGRField field = _report.DetailGrid.Recordset.AddField(colInfo.DataIndex, fType);
                    if (!string.IsNullOrEmpty(colInfo.Format))
                    {
                        field.Format = colInfo.Format;
                    }

                    // 如果是日期格式,则:声明这个脚本事件，表示当要显示这个字段的值的时候触发。
                    if (colInfo.DataType == "date")
                    {
                        // Blanks the shown text when, once "/" and "-" are removed, it contains
                        // 199911. For example, "1999/11/30" becomes "19991130" and is shown empty.
                        field.GetDisplayTextScript =
                            "if((Sender.DisplayText||\"\").replace(/[/-]/g,\"\").indexOf(\"199911\")!=-1){Sender.DisplayText=\"\";}";
                    }

                    // A Width of 100 becomes a column width of 100 / 50 = 2.
                    IGRColumn column = _report.DetailGrid.AddColumn(colInfo.DataIndex, colInfo.Text,
                        colInfo.DataIndex, colInfo.Width / 50d);
                    column.Visible = !colInfo.Hidden;

                    if (colInfo.IsImage)
                    {
                        column.ContentCell.Controls.RemoveAll(); //去掉内容单元格中的文本控件
                        column.ContentCell.FreeCell = true; // 让这个内容单元格自由高度
                        IGRPictureBox picBox =
                            column.ContentCell.Controls.Add(GRControlType.grctPictureBox).AsPictureBox; // 增加图片框
                        picBox.Dock = GRDockStyle.grdsFill; // 停靠方式设为填满单元格
                        picBox.DataField = colInfo.DataIndex;
                        // Registers the field so that its relative link gets the host prefix when
                        // records are posted.
                        _imageFields.Add(colInfo.DataIndex);
                    }
                    else
                    {
                        // 设置列标题的格式
                        column.TitleCell.TextFormat.TextAlign = GRTextAlign.grtaMiddleCenter;

                        // 设置列内容单元格的格式
                        if (fType == GRFieldType.grftFloat || fType == GRFieldType.grftInteger)
                        {
                            column.ContentCell.TextFormat.TextAlign = GRTextAlign.grtaMiddleRight;
                        }
                    }

                    //封闭标题索引
                    if (titleCell != null) titleCell.EncloseColumn(colInfo.DataIndex);
                }
                else
                {
                    itemLevel++;
                    // A group nested in another group hangs under its parent's title cell; a
                    // top-level group gets a new group title.
                    IGRColumnTitleCell titleCell1 = titleCell != null
                        ? titleCell.AddSubGroupTitle(colInfo.Text, colInfo.Text)
                        : _report.DetailGrid.AddGroupTitle(colInfo.Text, colInfo.Text);
                    titleCell1.Visible = !colInfo.Hidden;
                    // 设置组标题栏的文本格式
                    titleCell1.TextFormat.TextAlign = GRTextAlign.grtaMiddleCenter;
                    SetColumn(colInfo.Items, titleCell1, itemLevel);
                }
            }

            return itemLevel;
        }

        /// <summary>
        /// 根据数据类型返回枚举
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private GRFieldType GetGrFieldType(string type)
        {
            // Matching is case-sensitive, so "Int", null or any unknown text all map to
            // grftString.
            switch (type)
            {
                case "int":
                    return GRFieldType.grftInteger;
                case "float":
                    return GRFieldType.grftFloat;
                case "boolean":
                    return GRFieldType.grftBoolean;
                case "date":
                    return GRFieldType.grftDateTime;
                default:
                    return GRFieldType.grftString;
            }
        }

        public void DefinePageFooter()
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
            // The page number box ends at 12.78 + 1.4 = 14.18, where the "/" box starts. That box
            // ends at 14.58, where the page count box starts, so the three boxes read as one run
            // such as 3/10.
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
    }
}
