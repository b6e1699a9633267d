/*
 * Dialog with a date picker, Ok, Cancel and a No Date button shown only when UseEmpty is true. No
 * Date also closes with OK but sets empty_, so Date reads null; otherwise Date is the picker's day
 * without its time.
 */
using System;
using System.Windows.Forms;

namespace Utils.Dialog
{
  /// <summary>
  /// Asks for one date. Date is set before ShowDialog and read after OK; it is null when
  /// UseEmpty offered "No Date" and that was chosen.
  /// </summary>
  public class AskDate : Form
  {
    private DateTimePicker dtpDate;
    private Button btnOk;
    private Button btnCancel;
    private Button btnEmpty;
    private bool empty_ = false;
    private bool useEmpty_ = false;

    public AskDate() {
      InitializeComponent();
    }

    public bool UseEmpty {
      get { return useEmpty_; }
      set { useEmpty_ = value; btnEmpty.Visible = value; }
    }

    public DTime Date {
      get { return empty_ ? null : new DTime(dtpDate.Value.Date); }
      set {
        // Any assignment, even null, clears an earlier No Date choice.
        empty_ = false;
        if (value != null) dtpDate.Value = value.Value;
      }
    }

    private void btnEmpty_Click(object sender, EventArgs e) {
      empty_ = true;
    }

    private void InitializeComponent()
    {
      this.dtpDate = new System.Windows.Forms.DateTimePicker();
      this.btnOk = new System.Windows.Forms.Button();
      this.btnCancel = new System.Windows.Forms.Button();
      this.btnEmpty = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // dtpDate
      // 
      this.dtpDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
      this.dtpDate.Location = new System.Drawing.Point(15, 16);
      this.dtpDate.Name = "dtpDate";
      this.dtpDate.Size = new System.Drawing.Size(205, 20);
      this.dtpDate.TabIndex = 0;
      // 
      // btnOk
      // 
      this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btnOk.Location = new System.Drawing.Point(15, 51);
      this.btnOk.Name = "btnOk";
      this.btnOk.Size = new System.Drawing.Size(60, 23);
      this.btnOk.TabIndex = 1;
      this.btnOk.Text = "Ok";
      this.btnOk.UseVisualStyleBackColor = true;
      // 
      // btnEmpty
      // 
      this.btnEmpty.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btnEmpty.Location = new System.Drawing.Point(87, 51);
      this.btnEmpty.Name = "btnEmpty";
      this.btnEmpty.Size = new System.Drawing.Size(60, 23);
      this.btnEmpty.TabIndex = 2;
      this.btnEmpty.Text = "No Date";
      this.btnEmpty.UseVisualStyleBackColor = true;
      this.btnEmpty.Visible = false;
      this.btnEmpty.Click += new System.EventHandler(this.btnEmpty_Click);
      // 
      // btnCancel
      // 
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnCancel.Location = new System.Drawing.Point(160, 51);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new System.Drawing.Size(60, 23);
      this.btnCancel.TabIndex = 3;
      this.btnCancel.Text = "Cancel";
      this.btnCancel.UseVisualStyleBackColor = true;
      // 
      // AskDate
      // 
      this.AcceptButton = this.btnOk;
      this.CancelButton = this.btnCancel;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(235, 86);
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.btnEmpty);
      this.Controls.Add(this.btnOk);
      this.Controls.Add(this.dtpDate);
      this.Name = "AskDate";
      this.Text = "Date";
      this.ResumeLayout(false);
    }
  }
}
