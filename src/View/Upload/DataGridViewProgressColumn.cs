/*
 * Shows an int percentage as a bar in a grid column that is always read-only. The column gives
 * every row a DataGridViewProgressCell and carries the bar color, and Clone copies that color,
 * since the base clone copies only the base column's own settings. The cell lets the base paint
 * the background, border and selection but not the text. It then fills a bar inset in the cell in
 * proportion to the value, outlines it in gray and centres the text, for example "40%", on it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvdeZa.View.Upload
{
    /// <summary>
    /// Read-only column showing an int percentage as a bar in ProgressBarColor.
    /// </summary>
    public class DataGridViewProgressColumn : DataGridViewColumn
    {
        public DataGridViewProgressColumn() : base(new DataGridViewProgressCell())
        {
            this.ReadOnly = true;
        }

        public Color ProgressBarColor { get; set; } = Color.LawnGreen;

        public override object Clone()
        {
            var column = (DataGridViewProgressColumn)base.Clone();
            column.ProgressBarColor = this.ProgressBarColor;
            return column;
        }
    }

    public class DataGridViewProgressCell : DataGridViewTextBoxCell
    {
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // ContentForeground is masked out so the base text is not drawn under the bar.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
            // Any value that is not an int, such as null, a string or a long, is treated as 0;
            // others are clamped to 0–100.
            var percent = Math.Max(0, Math.Min(100, value is int p ? p : 0));
            // For a 100 × 22 cell at (0, 0) the bar is (3, 5, 92, 11).
            var bar = new Rectangle(cellBounds.X + 3, cellBounds.Y + 5, cellBounds.Width - 8, cellBounds.Height - 11);
            // The cell falls back to LawnGreen when its column is not a progress column.
            var color = (this.OwningColumn as DataGridViewProgressColumn)?.ProgressBarColor ?? Color.LawnGreen;
            using (var brush = new SolidBrush(color))
            {
                // The width uses integer arithmetic: 92 × 40 / 100 fills 36 px for 40%.
                graphics.FillRectangle(brush, bar.X, bar.Y, bar.Width * percent / 100, bar.Height);
            }
            graphics.DrawRectangle(Pens.Gray, bar);
            TextRenderer.DrawText(graphics, percent + "%", cellStyle.Font, bar, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
