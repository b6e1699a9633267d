/*
 * Shows one database table in an editable grid and writes each edit straight back.
 * RefreshDictionary runs LoadQuery and lets MakeColumns build a column per field, putting the
 * "id"-labelled field into each row's header cell instead. That header value marks a row as saved:
 * CellBeginEdit records the old cell value, and CellEndEdit then issues an UPDATE keyed by the
 * header or, for a row without one, tries an INSERT and stores the returned id. Deletion asks for
 * confirmation and runs a DELETE in its own transaction; the query builders are virtual.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DORLAFEN;

namespace UI
{
    public class DictionaryForm : Form
    {
        private TableFormat format_ = null;
        public TableFormat Format { get { return format_; } }

        /// <summary>
        /// Stays empty until MakeColumns finds an "id"-labelled field, and RefreshDictionary writes
        /// no headers while it is empty.
        /// </summary>
        private string rowHeaderField = "";
        public string RowHeaderField { get { return rowHeaderField; } }

        /// <summary>
        /// Captured when editing starts; CellEndEdit compares it with == on object, which is
        /// reference equality, and writes it back when an update fails.
        /// </summary>
        private object editedValue = null;

        private IDbConnection conn_ = null;

        /// <summary>
        /// InitializeComponent must run before gvTable is touched, since it creates the grid.
        /// </summary>
        public DictionaryForm(TableFormat format, IDbConnection conn)
        {
            conn_ = conn;
            InitializeComponent();

            format_ = format;

            gvTable.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.Text = format.Title;
            // Mono's grid removes a row on Delete without raising UserDeletingRow, so there the
            // key is handed to that handler instead.
            if (Type.GetType("Mono.Runtime") != null)
            {
                gvTable.AllowUserToDeleteRows = false;
                gvTable.KeyDown += gvTable_DeleteKey;
            }
        }

        /// <summary>
        /// A field labelled "id" becomes the row-header field instead of a column; if several are
        /// labelled so, the last wins. Fields with a mask get a masked-text column, "hidden" fields
        /// an invisible one, and required fields a "*" after their title.
        /// </summary>
        public virtual void MakeColumns(System.Data.IDataReader r, TableFormat format)
        {
            gvTable.Columns.Clear();

            var list = TableFormat.FieldList(r, format);

            foreach (var name in list)
            {
                bool ID = format_.ContainFieldLabel(name, "id");
                string title = format.FieldTitle(name) == null ? name : format.FieldTitle(name);
                if (format_.IsNotNull(name)) title += "*";
                if (!ID)
                {
                    if (format.FieldMasks.ContainsKey(name))
                    {
                        var col = new DataGridViewMaskedTextBoxColumn();
                        col.Name = name;
                        col.HeaderText = title;
                        col.Mask = format.FieldMasks[name];
                        gvTable.Columns.Add(col);
                    }
                    else
                    {
                        gvTable.Columns.Add(name, title);
                    }

                    if (format.ContainFieldLabel(name, "hidden"))
                    {
                        gvTable.Columns[name].Visible = false;
                    }
                }
                else
                {
                    rowHeaderField = name;
                }
            }

            
            gvTable.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
            for (int i = 0; i < gvTable.ColumnCount; i++)
            {
                gvTable.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
        }

        /// <summary>
        /// Returns true once every row is loaded, false when Format is null or any step throws, in
        /// which case the exception message is shown. Cells are filled by column name, so every
        /// grid column must match a field in the result set.
        /// </summary>
        public virtual bool RefreshDictionary()
        {
            if (Format != null)
            {
                try
                {
                    var cmd = DB.QueryCommand(LoadQuery(Format), conn_, null);
                    var r = cmd.ExecuteReader();
                    MakeColumns(r, Format);
                    while (r.Read())
                    {
                        int row = gvTable.Rows.Add();
                        if (rowHeaderField.Length > 0)
                        {
                            gvTable.Rows[row].HeaderCell.Value = string.Format("{0}", r[rowHeaderField]);
                        }

                        for (int i = 0; i < gvTable.ColumnCount; i++)
                        {
                            if (format_.ContainFieldLabel(gvTable.Columns[i].Name, "SHA256"))
                            {
                                // Painting the text in the cell's background colour hides hashed
                                // values on screen while the cell still holds them.
                                gvTable.Rows[row].Cells[i].Style.ForeColor = gvTable.Rows[row].Cells[i].InheritedStyle.BackColor;
                            }
                            gvTable.Rows[row].Cells[i].Value = r[gvTable.Columns[i].Name];
                        }
                    }
                    r.Close();
                    return true;
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Value and id are rendered through DB.Format.Value, and the id is matched against the
        /// row-header field.
        /// </summary>
        protected virtual string UpdateCellQuery(int col, int row, object value, string valName, object id)
        {
            var query = string.Format("update {0} set {1}={2} where {3}={4}",Format.Name, valName, DB.Format.Value(value, valName, Format), rowHeaderField, DB.Format.Value(id, rowHeaderField, Format));
            return query;
        }

        protected virtual string DeleteRowQuery(object id)
        {
            var query = string.Format("delete from {0} where {1}={2}", Format.Name, RowHeaderField, DB.Format.Value(id, RowHeaderField, Format));
            return query;
        }
                
        protected virtual string LoadQuery(TableFormat format)
        {
            var query = string.Format("select * from {0}", format.Name);
            return query;
        }

        public TableLayoutPanel TableLayout
        {
            get
            {
                return layout_;
            }
        }

        /// <summary>
        /// Only for fields labelled "SHA256": a value starting with "--" loses the prefix and the
        /// rest is hashed, while any other value passes through as text. Example: "--secret"
        /// becomes the hash of "secret", and an already hashed value is written back unchanged. A
        /// null value in such a field throws inside the try and comes back as null, since
        /// exceptions are swallowed.
        /// </summary>
        private string Sha256Encode(object value, string name)
        {
            string val = "";
            try 
            {
                val = value == null ? null : value.ToString();
                if (format_.ContainFieldLabel(name, "SHA256"))
                {
                    if (val.StartsWith("--"))
                    {
                        val = val.Substring(2);
                        val = CommonUtils.Sha256Encode(val);
                    }
                }
            }
            catch (Exception) { }
            return val;
        }

        /// <summary>
        /// Lists every grid column, hidden ones included; the id field has no column and is left to
        /// the database. The trailing SELECT LAST_INSERT_ID(), a MySQL function, makes the
        /// command's scalar result the new row's id.
        /// </summary>
        protected virtual string InsertCellQuery(int row)
        {
            var cols = new List<string>();
            var vals = new List<string>();
            for (int i = 0; i < gvTable.ColumnCount; i++)
            {
                cols.Add(gvTable.Columns[i].Name);
                vals.Add(DB.Format.Value(Sha256Encode(gvTable.Rows[row].Cells[i].Value, gvTable.Columns[i].Name), gvTable.Columns[i].Name, Format));
            }
            var query = string.Format("INSERT INTO {0} ({1}) VALUES({2});SELECT LAST_INSERT_ID();", Format.Name, string.Join(",", cols.ToArray()), string.Join(",", vals.ToArray()));
            return query;
        }

        /// <summary>
        /// Commits only when the scalar id is positive; a zero result or an exception rolls back
        /// and returns false, with the query put before any error message for display.
        /// </summary>
        private bool Insert(string query, int row, ref long id, ref string error)
        {
            error = "";
            var t = DB.BeginTransaction(conn_);
            try
            {
                var cmd = DB.QueryCommand(query, conn_, t);
                long val = Convert.ToInt64(cmd.ExecuteScalar());
                if (val > 0)
                {
                    t.Commit();
                    id = val;
                    return true;
                }
            }
            catch (Exception exc)
            {
                error = exc.Message;
            }
            t.Rollback();
            error = query + "\nerror: " + error;
            return false;
        }

        protected DataGridView Grid { get { return gvTable; } }

        /// <summary>
        /// Joins the row's non-empty, non-SHA256 cells as "name&lt;=&gt;value" pairs separated by
        /// "&lt;;&gt;", using val in place of the named column's cell. Split with a null separator
        /// breaks on whitespace into at most 1 + length/250 pieces, the last holding the remainder:
        /// a 600-character string gives at most three.
        /// </summary>
        private string[] RowToString(int row, object val, string name)
        {
            DataGridViewRow r = gvTable.Rows[row];
            string s = "";
            for (int i = 0; i < gvTable.ColumnCount; i++)
            {
                if(!format_.ContainFieldLabel(gvTable.Columns[i].Name, "SHA256"))
                {
                    if (name == gvTable.Columns[i].Name)
                    {
                        if (s.Length > 0) s += "<;>";
                        s = s + name + "<=>" + (val == null ? "" : val.ToString());
                    }
                    else if (r.Cells[i].Value != null && r.Cells[i].Value.ToString() != "")
                    {
                        if (s.Length > 0) s += "<;>";
                        s += gvTable.Columns[i].Name + "<=>" + r.Cells[i].Value;
                    }
                }
            }
            return s.Split(null,1+s.Length/250);
        }

        /// <summary>
        /// A row with a header id gets an UPDATE of this one cell, and on failure the old value is
        /// put back. A row without one is inserted only once CheckNotNull passes, so earlier edits
        /// of a new row save nothing and each later edit retries the insert, including after a
        /// failed one.
        /// </summary>
        private void gvTable_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            int col = e.ColumnIndex;
            int row = e.RowIndex;
            object val = gvTable.Rows[row].Cells[col].Value;
            string name = gvTable.Columns[col].Name;
            object header = gvTable.Rows[row].HeaderCell.Value;
            if (editedValue == val)
                return;
            if (header != null)
            {
                string query = UpdateCellQuery(col, row, Sha256Encode(val, name), name, header);
                string error = "";
                var t = DB.BeginTransaction(conn_);
                if (!DB.ExecuteOnRow(conn_, t, query, ref error))
                {
                    t.Rollback();
                    MessageBox.Show(error);
                    gvTable.Rows[row].Cells[col].Value = editedValue;
                }
                else
                {
                    t.Commit();
                }
            }
            else
            {
                if (CheckNotNull(row))
                {
                    string query = InsertCellQuery(row);
                    string error = "";
                    long id = 0;
                    if (!Insert(query, row, ref id, ref error))
                    {
                        MessageBox.Show(error);
                        return;
                    }
                    gvTable.Rows[row].HeaderCell.Value = string.Format("{0}", id);
                }
            }
        }

        /// <summary>
        /// Only null counts as missing; an empty string in a required column passes.
        /// </summary>
        protected virtual bool CheckNotNull(int row)
        {
            for (int i = 0; i < gvTable.ColumnCount; i++)
            {
                object val = gvTable.Rows[row].Cells[i].Value;
                if (val == null && format_.IsNotNull(gvTable.Columns[i].Name))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Called when editing starts on a row with no header id, so overrides can fill default
        /// cells of a new row.
        /// </summary>
        public virtual void InitValues(int row) { }

        private void gvTable_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            int col = e.ColumnIndex;
            int row = e.RowIndex;
            editedValue = gvTable.Rows[row].Cells[col].Value;
            object header = gvTable.Rows[row].HeaderCell.Value;
            if (header == null)
            {
                InitValues(row);
            }
        }

        /// <summary>
        /// Rows without a header id were never saved, so they leave the grid with no prompt or
        /// query. Setting e.Cancel keeps the row when the user declines or the DELETE fails.
        /// </summary>
        private void gvTable_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
        {
            object header = e.Row.HeaderCell.Value;
            if (header != null)
            {
                if (MessageBox.Show(string.Format("Do you want delete record №{0}?", header), "Delete", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                {
                    var query = DeleteRowQuery(header);
                    var error = "";
                    var t = DB.BeginTransaction(conn_);
                    if (!DB.ExecuteOnRow(conn_, t, query, ref error))
                    {
                        t.Rollback();
                        MessageBox.Show(error);
                        e.Cancel = true;
                    }
                    else
                    {
                        t.Commit();
                    }
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Runs the same confirmation and DELETE as UserDeletingRow, then removes the row itself,
        /// since the grid's own delete is switched off on this path. The new-row placeholder is
        /// skipped.
        /// </summary>
        private void gvTable_DeleteKey(object sender, KeyEventArgs e)
        {
            DataGridViewRow row = gvTable.CurrentRow;
            if (e.KeyCode != Keys.Delete || row == null || row.IsNewRow)
                return;
            var args = new DataGridViewRowCancelEventArgs(row);
            gvTable_UserDeletingRow(gvTable, args);
            if (!args.Cancel)
            {
                gvTable.Rows.Remove(row);
            }
            // Mono drops the keyboard focus when the message box closes.
            gvTable.Focus();
        }

        private void DictionaryForm_Load(object sender, EventArgs e)
        {

        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the components container, then lets the base Form release its resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the grid in a one-cell table layout and wires the edit and delete handlers;
        /// BeginInit/EndInit and SuspendLayout/ResumeLayout bracket the settings so they are
        /// applied together.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.gvTable = new System.Windows.Forms.DataGridView();
            this.layout_ = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.gvTable)).BeginInit();
            this.layout_.SuspendLayout();
            this.SuspendLayout();
            // 
            // gvTable
            // 
            this.gvTable.AllowUserToResizeColumns = false;
            this.gvTable.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            this.gvTable.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.gvTable.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvTable.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gvTable.Location = new System.Drawing.Point(3, 3);
            this.gvTable.MultiSelect = false;
            this.gvTable.Name = "gvTable";
            this.gvTable.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.gvTable.RowHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.gvTable.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            this.gvTable.ShowEditingIcon = false;
            this.gvTable.Size = new System.Drawing.Size(669, 260);
            this.gvTable.TabIndex = 0;
            this.gvTable.CellBeginEdit += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this.gvTable_CellBeginEdit);
            this.gvTable.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.gvTable_CellEndEdit);
            this.gvTable.UserDeletingRow += new System.Windows.Forms.DataGridViewRowCancelEventHandler(this.gvTable_UserDeletingRow);
            // 
            // layout_
            // 
            this.layout_.AutoSize = true;
            this.layout_.ColumnCount = 1;
            this.layout_.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.layout_.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.layout_.Controls.Add(this.gvTable, 0, 0);
            this.layout_.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layout_.Location = new System.Drawing.Point(0, 0);
            this.layout_.Name = "layout_";
            this.layout_.RowCount = 1;
            this.layout_.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.layout_.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.layout_.Size = new System.Drawing.Size(675, 266);
            this.layout_.TabIndex = 1;
            // 
            // DictionaryForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(675, 266);
            this.Controls.Add(this.layout_);
            this.Name = "DictionaryForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DictionaryForm";
            this.Load += new System.EventHandler(this.DictionaryForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gvTable)).EndInit();
            this.layout_.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.DataGridView gvTable;
        private System.Windows.Forms.TableLayoutPanel layout_;
    }
}
