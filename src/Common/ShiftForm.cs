/*
 * A dialog that edits a copy of a Shift through four linked controls: step type, start time,
 * length in units and end time. Each change handler writes one value into the copy and calls Fill
 * to redisplay every control. A new end time therefore becomes a length, and a new length moves
 * the end. The shift passed in is never modified, and the edited copy is exposed through the Shift
 * property.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Common
{
  public class ShiftForm : Form
  {
    private ComboBox cobType;
    private Label label1;
    private DateTimePicker dtpStart;
    private Label label2;
    private Label label3;
    private NumericUpDown udLength;
    private Label label4;
    private DateTimePicker dtpEnd;
    private Button button1;
    private Button button2;
    
    public Shift Shift { get { return shift_; } }
    private Shift shift_ = null;
    /// <summary>
    /// Set only during construction, so events raised by the DataSource assignment and the first
    /// Fill do not write back into the shift.
    /// </summary>
    private bool blocksignal_ = false;
    private System.ComponentModel.IContainer components = null;

    public ShiftForm(Shift shift) {
      this.InitializeComponent();
      blocksignal_ = true;
      cobType.DataSource = StepType.Steps.Values.ToList();
      // A null shift starts as a 15-minute step at midnight with length 0.
      if (shift == null) shift = new Shift(StepType.Type.Minute15, System.TimeSpan.Zero, 0);
      shift_ = new Shift(shift.Step, shift.Start, shift.Length);
      Fill();
      blocksignal_ = false;
    }
    private void Fill() {
      cobType.SelectedItem = StepType.Steps[shift_.Step];
      // Only the time of day is read back from the pickers, through TimeOfDay, so the fixed date
      // part is never used.
      DateTime d = new DateTime(1900, 1, 1, shift_.StartTime.Hours, shift_.StartTime.Minutes, shift_.StartTime.Seconds);
      dtpStart.Value = d;
      dtpEnd.Value = new DateTime(1900, 1, 1, shift_.EndTime.Hours, shift_.EndTime.Minutes, shift_.EndTime.Seconds);
      udLength.Value = shift_.Length;
    }

    private void udLength_ValueChanged(object sender, EventArgs e) {
      if (blocksignal_) return;
      shift_.Length = (uint)udLength.Value;
      Fill();
    }

    private void dtpEnd_ValueChanged(object sender, EventArgs e) {
      if (blocksignal_) return;
      DateTime d = dtpEnd.Value;
      // An end earlier than the start is ignored, and the controls are left as they are.
      if (d.TimeOfDay >= shift_.StartTime) {
        shift_.EndTime = d.TimeOfDay;
        Fill();
      }
    }

    private void cobType_SelectedIndexChanged(object sender, EventArgs e) {
      if (blocksignal_) return;
      shift_.Step = (cobType.SelectedItem as StepType).TypeId;
      Fill();
    }

    private void dtpStart_ValueChanged(object sender, EventArgs e) {
      if (blocksignal_) return;
      DateTime d = dtpStart.Value;
      shift_.Start = d.TimeOfDay;
      Fill();
    }

    protected override void Dispose(bool disposing)
    {
    if (disposing && (components != null))
    {
       components.Dispose();
    }
    base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.cobType = new System.Windows.Forms.ComboBox();
      this.label1 = new System.Windows.Forms.Label();
      this.dtpStart = new System.Windows.Forms.DateTimePicker();
      this.label2 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.udLength = new System.Windows.Forms.NumericUpDown();
      this.label4 = new System.Windows.Forms.Label();
      this.dtpEnd = new System.Windows.Forms.DateTimePicker();
      this.button1 = new System.Windows.Forms.Button();
      this.button2 = new System.Windows.Forms.Button();
      ((System.ComponentModel.ISupportInitialize)(this.udLength)).BeginInit();
      this.SuspendLayout();
      // 
      // cobType
      // 
      this.cobType.DisplayMember = "Name";
      this.cobType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cobType.FormattingEnabled = true;
      this.cobType.IntegralHeight = false;
      this.cobType.Location = new System.Drawing.Point(99, 16);
      this.cobType.Name = "cobType";
      this.cobType.Size = new System.Drawing.Size(121, 21);
      this.cobType.TabIndex = 0;
      this.cobType.SelectedIndexChanged += new System.EventHandler(this.cobType_SelectedIndexChanged);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(32, 19);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(56, 13);
      this.label1.TabIndex = 1;
      this.label1.Text = "Unit Type:";
      // 
      // dtpStart
      // 
      this.dtpStart.Format = System.Windows.Forms.DateTimePickerFormat.Time;
      this.dtpStart.Location = new System.Drawing.Point(99, 50);
      this.dtpStart.Name = "dtpStart";
      this.dtpStart.ShowUpDown = true;
      this.dtpStart.Size = new System.Drawing.Size(121, 20);
      this.dtpStart.TabIndex = 2;
      this.dtpStart.ValueChanged += new System.EventHandler(this.dtpStart_ValueChanged);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(32, 54);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(58, 13);
      this.label2.TabIndex = 3;
      this.label2.Text = "Start Time:";
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(11, 88);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(79, 13);
      this.label3.TabIndex = 4;
      this.label3.Text = "Length in units:";
      // 
      // udLength
      // 
      this.udLength.Location = new System.Drawing.Point(99, 86);
      this.udLength.Name = "udLength";
      this.udLength.Size = new System.Drawing.Size(120, 20);
      this.udLength.TabIndex = 6;
      this.udLength.ValueChanged += new System.EventHandler(this.udLength_ValueChanged);
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Location = new System.Drawing.Point(35, 118);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(55, 13);
      this.label4.TabIndex = 7;
      this.label4.Text = "End Time:";
      // 
      // dtpEnd
      // 
      this.dtpEnd.Format = System.Windows.Forms.DateTimePickerFormat.Time;
      this.dtpEnd.Location = new System.Drawing.Point(99, 112);
      this.dtpEnd.Name = "dtpEnd";
      this.dtpEnd.ShowUpDown = true;
      this.dtpEnd.Size = new System.Drawing.Size(121, 20);
      this.dtpEnd.TabIndex = 8;
      this.dtpEnd.ValueChanged += new System.EventHandler(this.dtpEnd_ValueChanged);
      // 
      // button1
      // 
      this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.button1.Location = new System.Drawing.Point(145, 151);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(75, 23);
      this.button1.TabIndex = 9;
      this.button1.Text = "Cancel";
      this.button1.UseVisualStyleBackColor = true;
      // 
      // button2
      // 
      this.button2.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.button2.Location = new System.Drawing.Point(15, 151);
      this.button2.Name = "button2";
      this.button2.Size = new System.Drawing.Size(75, 23);
      this.button2.TabIndex = 10;
      this.button2.Text = "Ok";
      this.button2.UseVisualStyleBackColor = true;
      // 
      // ShiftForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(228, 181);
      this.Controls.Add(this.button2);
      this.Controls.Add(this.button1);
      this.Controls.Add(this.dtpEnd);
      this.Controls.Add(this.label4);
      this.Controls.Add(this.udLength);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.dtpStart);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.cobType);
      this.Name = "ShiftForm";
      this.Text = "ShiftForm";
      ((System.ComponentModel.ISupportInitialize)(this.udLength)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
  }
}
