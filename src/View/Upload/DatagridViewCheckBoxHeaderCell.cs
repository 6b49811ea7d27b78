/*
 * Draws a check box centered in a column header and toggles it on a left click inside the box.
 * Paint draws the glyph for the current state and records its bounds relative to the cell. The
 * cell follows the grid it belongs to through OnDataGridViewChanged, moving its
 * ColumnHeaderMouseClick handler from the old grid to the new one. A click on this column that
 * falls inside the recorded bounds flips the state, repaints the header and raises OnCheckChange
 * with the new value. The state changes only through such clicks. Before the first paint the
 * bounds are empty, so clicks are ignored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace EvdeZa.View.Upload
{
    public class DataGridViewCheckBoxHeaderCellEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the state after the toggle.
        /// </summary>
        public DataGridViewCheckBoxHeaderCellEventArgs(bool isChecked)
        {
            Checked = isChecked;
        }

        public bool Checked { get; }
    }

    /// <summary>
    /// Column header with a check box; a click on the box toggles it and raises OnCheckChange.
    /// </summary>
    public class DatagridViewCheckBoxHeaderCell : DataGridViewColumnHeaderCell
    {
        /// <summary>
        /// Relative to the cell's top-left corner and refreshed on every paint.
        /// </summary>
        private Rectangle _checkBoxBounds;
        private bool _checked;
        private DataGridView _grid;

        public event EventHandler<DataGridViewCheckBoxHeaderCellEventArgs> OnCheckChange;

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates dataGridViewElementState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
            var state = _checked ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal;
            var size = CheckBoxRenderer.GetGlyphSize(graphics, state);
            // The glyph is centered: in a 100 px wide header with a 13 px glyph, it starts 43 px
            // from the cell's left edge.
            var location = new Point(cellBounds.X + (cellBounds.Width - size.Width) / 2, cellBounds.Y + (cellBounds.Height - size.Height) / 2);
            // Kept relative to the cell, as the mouse events give it.
            _checkBoxBounds = new Rectangle(location.X - cellBounds.X, location.Y - cellBounds.Y, size.Width, size.Height);
            CheckBoxRenderer.DrawCheckBox(graphics, location, state);
        }

        protected override void OnDataGridViewChanged()
        {
            base.OnDataGridViewChanged();
            // Mono does not pass header clicks to the cell, so the grid's header click is used.
            if (_grid != null)
            {
                _grid.ColumnHeaderMouseClick -= Grid_ColumnHeaderMouseClick;
            }
            // When the cell leaves a grid, DataGridView is null, so the old handler is removed and
            // none is added.
            _grid = this.DataGridView;
            if (_grid != null)
            {
                _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
            }
        }

        private void Grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // The click location is relative to the clicked cell, which is why the bounds are
            // stored the same way; clicks on other columns or with other buttons do nothing.
            if (e.ColumnIndex == this.ColumnIndex && e.Button == MouseButtons.Left && _checkBoxBounds.Contains(e.Location))
            {
                _checked = !_checked;
                // The header is invalidated so the next paint shows the new state; the event is
                // raised after the change.
                _grid.InvalidateCell(this);
                OnCheckChange?.Invoke(this, new DataGridViewCheckBoxHeaderCellEventArgs(_checked));
            }
        }
    }
}
