/*
 * Acts as the in-cell editor that a DataGridView hosts while a masked text cell is being edited.
 * The grid sets its DataGridView and row index and then calls ApplyCellStyleToEditingControl,
 * which copies the cell's font and colours and takes the mask from the grid's current cell. Each
 * text change is written straight back to that current cell's Value and flags the edit as changed,
 * rather than waiting for the grid to ask for the formatted value.
 */
using System.Drawing;
using System;
using System.Security.Permissions;
using System.Windows.Forms;

namespace UI
{
    public class DataGridViewMaskedTextBoxControl : MaskedTextBox, IDataGridViewEditingControl
    {
        private DataGridView dataGridView;
        private int rowIndex;
        private bool valueChanged = false;
        public DataGridViewMaskedTextBoxControl()
            : base()
        {
        }
        public object EditingControlFormattedValue
        {
            get
            {
                return this.Text;
            }
            set
            {
                // Non-string values are ignored, and the text stays as it was.
                if (value is string)
                {
                    this.Text = (string)value;
                }
            }
        }
        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            return EditingControlFormattedValue;
        }   

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            this.Font = dataGridViewCellStyle.Font;
            this.ForeColor = dataGridViewCellStyle.ForeColor;
            this.BackColor = dataGridViewCellStyle.BackColor;
            DataGridViewMaskedTextBoxCell cell = this.dataGridView.CurrentCell as DataGridViewMaskedTextBoxCell;
            // Mono's MaskedTextBox clears its text whenever Mask is set, even to the same mask.
            if (cell != null && this.Mask != cell.Mask)
            {
                this.Mask = cell.Mask;
            }
        }

        public int EditingControlRowIndex
        {
            get { return rowIndex; }
            set { rowIndex = value; }
        }
        public bool EditingControlWantsInputKey(Keys key, bool dataGridViewWantsInputKey)
        {
            // Masking with KeyCode drops modifiers, so Shift+Left is kept too. Only Left, Right,
            // Home and End stay in the box to move the caret; every other key, such as Up, Down,
            // Tab or Enter, is left to the grid.
            switch (key & Keys.KeyCode)
            {
                case Keys.Right:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                    return true;
                default:
                    return false;
            }
        }
        public void PrepareEditingControlForEdit(bool selectAll)
        {
            if (selectAll)
                this.SelectAll();
            else
            {
                // Without select-all, the caret goes to the start with nothing selected.
                this.SelectionStart = 0;
                this.SelectionLength = 0;
            }
        }

        public bool RepositionEditingControlOnValueChange
        {
            get { return false; }
        }

        public DataGridView EditingControlDataGridView
        {
            get { return dataGridView; }
            set { dataGridView = value; }
        }
        public bool EditingControlValueChanged
        {
            get { return valueChanged; }
            set { valueChanged = value; }
        }

        public Cursor EditingPanelCursor
        {
            get { return base.Cursor; }
        }
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Text set through the formatted value also lands here, so it too marks the edit as
            // changed and updates the cell.
            EditingControlValueChanged = true;
            if (EditingControlDataGridView != null)
            {
                EditingControlDataGridView.CurrentCell.Value = this.Text;
            }
        }
    }
}
