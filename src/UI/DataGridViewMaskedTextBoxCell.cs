using System;
using System.Windows.Forms;

namespace UI
{
    /// <summary>
    /// Text cell that edits through DataGridViewMaskedTextBoxControl with its own Mask.
    /// </summary>
    public class DataGridViewMaskedTextBoxCell : DataGridViewTextBoxCell
    {
        private string mask_ = "";

        public string Mask
        {
            get { return mask_; }
            set { mask_ = value == null ? "" : value; }
        }

        public override Type EditType
        {
            get { return typeof(DataGridViewMaskedTextBoxControl); }
        }

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            // Mono's DataGridViewTextBoxCell puts its own TextBox in as the editing control, so
            // there the text box cell's setup is left out.
            if (Type.GetType("Mono.Runtime") == null)
                base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            DataGridViewMaskedTextBoxControl control = DataGridView.EditingControl as DataGridViewMaskedTextBoxControl;
            if (control != null)
            {
                if (control.Mask != Mask) control.Mask = Mask;
                control.Text = Convert.ToString(initialFormattedValue);
            }
        }

        public override object Clone()
        {
            DataGridViewMaskedTextBoxCell cell = (DataGridViewMaskedTextBoxCell)base.Clone();
            cell.Mask = Mask;
            return cell;
        }
    }

    /// <summary>
    /// Column of DataGridViewMaskedTextBoxCell; its Mask sets the mask of its cells.
    /// </summary>
    public class DataGridViewMaskedTextBoxColumn : DataGridViewColumn
    {
        public DataGridViewMaskedTextBoxColumn()
            : base(new DataGridViewMaskedTextBoxCell())
        {
        }

        public string Mask
        {
            get { return ((DataGridViewMaskedTextBoxCell)CellTemplate).Mask; }
            set
            {
                ((DataGridViewMaskedTextBoxCell)CellTemplate).Mask = value;
                if (DataGridView == null) return;
                foreach (DataGridViewRow row in DataGridView.Rows)
                {
                    DataGridViewMaskedTextBoxCell cell = row.Cells[Index] as DataGridViewMaskedTextBoxCell;
                    if (cell != null) cell.Mask = value;
                }
            }
        }
    }
}
