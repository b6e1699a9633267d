/*
 * Builds a Windows Forms editing form from a layout description and moves values between its
 * controls and the host through events. Make walks the rows and cells of a TableLayoutFormat and
 * creates one control per cell according to its Type, recursing into inner tables on this same
 * instance. It tags each control with its CellLayoutFormat and records it in controls_,
 * memberIndex_ and namedControls_. FillMembers later walks controls_ and raises Get* events keyed
 * by each cell's Member to load values. User edits raise Set* or ClickButton events followed by
 * Updated, and combo and checklist changes then refill dependent members whose names start with
 * the member plus a dot. Make has to run first, because the fill and every handler find their cell
 * through the control's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using static Sql;
using DataModel;
using System.Drawing;
using Utils.Dialog;

/// <summary>
/// Holds the controls built by Make and routes every read and write of their member values through
/// the events declared below; apart from the text baseline of each TextBox it keeps no record data
/// of its own.
/// </summary>
public class DateFieldTable
{
    // textbox values as loaded
    Dictionary<TextBox, string> textboxValues_ = new Dictionary<TextBox, string>();
    Dictionary<ComboBox, object> comboValues_ = new Dictionary<ComboBox, object>();

    /// <summary>
    /// Returns the text last loaded into or committed from the TextBox, or an empty string for a
    /// box that was never filled or committed, so a caller can compare it with the current Text.
    /// </summary>
    public string OldTextValue(TextBox te)
    {
        return textboxValues_.ContainsKey(te) ? textboxValues_[te] : "";
    }

    /// <summary>
    /// Maps each non-empty Member to the control created for it; when two cells share a Member, the
    /// cell Make reaches later replaces the earlier entry.
    /// </summary>
    Dictionary<string, Control> memberIndex_ = new Dictionary<string, Control>();
    /// <summary>
    /// Exposes the live dictionary itself, so callers see entries added by later Make calls and any
    /// change they make affects this table.
    /// </summary>
    public Dictionary<string, Control> MemberIndex { get { return memberIndex_; } }

    public delegate void UpdatedEventType();

    /// <summary>
    /// Raised right after a Set* or ClickButton handler has been called, and only when such a
    /// handler is attached, whether or not it cancelled; one button click can raise it twice.
    /// </summary>
    public event UpdatedEventType Updated;

    /// <summary>
    /// some fields can not be edited by the user
    /// </summary>

    public bool ReadOnly { get { return ro; } set { ro = value; } }

    bool ro = false;

    /// <summary>
    /// allow access to controls in the inner table
    /// </summary>

    Dictionary<string, Control> namedControls_ = new Dictionary<string, Control>();


    /// <summary>
    /// if date field does not have value set, prompt the user for a new value
    /// </summary>

    public class SetDateArgs : EventArgs
    {
        public string Member;
        /// <summary>
        /// The date picked in the dialog; a handler may replace it, and the button shows whatever
        /// value is left here once Cancel is cleared.
        /// </summary>
        public DTime NewValue;
        /// <summary>
        /// Starts true, so the button keeps its old text unless a SetDateMember handler clears this
        /// to accept the date.
        /// </summary>
        public bool Cancel = true;
    }

    /// <summary>
    /// Filled by a GetDateMember handler both while FillMembers loads date buttons and just before
    /// the date dialog opens.
    /// </summary>
    public class GetDateArgs : EventArgs
    {
        /// <summary>
        /// When left null or set to typeof(DTime), the dialog gets UseEmpty enabled; any other type
        /// leaves UseEmpty at the dialog's default.
        /// </summary>
        public Type type; // if its a date then allows it to be empty etc.

        public string Member = "";
        /// <summary>
        /// Null shows an empty button and makes the dialog open at the current time.
        /// </summary>
        public DTime date = null;
    }

    public delegate void SetDateEvent(object sender, SetDateArgs e);

    /// <summary>
    /// Receives the date chosen in the dialog; with no handler attached the button text never
    /// changes, because Cancel stays true.
    /// </summary>
    public event SetDateEvent SetDateMember;

    public class GetTextArgs : EventArgs
    {
        public string Member = "";
        public string Text = "";
    }

    public delegate void GetDateEvent(object sender, GetDateArgs e);

    public event GetDateEvent GetDateMember;

    public delegate void GetTextEvent(object sender, GetTextArgs e);


    /// <summary>
    /// set the value if not equal to update the record
    /// </summary>

    public class SetValueArgs : EventArgs
    {
        public string Member;
        /// <summary>
        /// Holds a string from text, masked and hinttext controls, a uint from checkbox and radio
        /// cells, the result of DictItem.IdOf for combos, a one-character string from char buttons,
        /// and the ClickButton result for button and listbox cells.
        /// </summary>
        public object NewValue;
        /// <summary>
        /// Starts true; handlers clear it to confirm the write, which the combo, char-button,
        /// button and listbox paths wait for before they refresh anything. Text, masked and
        /// checkbox writes ignore it.
        /// </summary>
        public bool Cancel = true;
    }

    public class SetIdListArgs : EventArgs
    {
        public string Member;
        /// <summary>
        /// Ids of the checked BaseIdObject items after the pending check change is applied; items
        /// that are not BaseIdObject are left out.
        /// </summary>
        public List<uint> NewValue = new List<uint>();
        /// <summary>
        /// When the handler clears this, the table refills every member that starts with this
        /// member plus a dot.
        /// </summary>
        public bool Cancel = true;
    }

    /// <summary>
    /// Supplies item lists for checklist cells that have no Items spec and for every hinttext cell
    /// on each fill.
    /// </summary>
    public class GetItemsArgs : EventArgs
    {
        public string Member = "";
        /// <summary>
        /// Stays null if no handler sets it; the hinttext fill then starts from an empty list.
        /// </summary>
        public List<Object> Items = null; // typically an array of BaseIdObject

    }

    public class GetValueArgs : EventArgs
    {
        public string Member = "";
        /// <summary>
        /// Stays null when no handler answers; each fill path maps null to its own empty state,
        /// such as blank text, an unchecked box or combo id 0.
        /// </summary>
        public Object Value = null;
    }

    public class GetIdListArgs : EventArgs
    {
        public string Member = "";
        /// <summary>
        /// Starts as an empty list, so a handler that sets nothing leaves every item of the
        /// checklist unchecked.
        /// </summary>
        public List<uint> Value = new List<uint>();
    }

    public event GetTextEvent GetTextMember;

    public delegate void GetValueEvent(object sender, GetValueArgs e);


    /// <summary>
    /// Raised by most fill paths and by Button_Click's refresh; for radio cells the sender is the
    /// radio button itself and Member has any ':' suffix removed.
    /// </summary>
    public event GetValueEvent GetValueMember;

    public event GetValueEvent GetComboIndex;

    public delegate void GetIdListEvent(object sender, GetIdListArgs e);


    /// <summary>
    /// Raised for checklist cells during a fill, to read the ids whose items should be checked.
    /// </summary>
    public event GetIdListEvent GetIdListMember;

    public delegate void GetItemsEvent(object sender, GetItemsArgs e);


    /// <summary>
    /// Raised for hinttext cells on every fill and for checklist cells that have no Items spec.
    /// </summary>
    public event GetItemsEvent GetItemsMember;

    public delegate void SetValueEvent(object sender, SetValueArgs e);


    /// <summary>
    /// Common write path shared by text, masked, hinttext, checkbox, radio, combo, char-button,
    /// button and listbox controls.
    /// </summary>
    public event SetValueEvent SetValueMember;

    public delegate void SetIdListEvent(object sender, SetIdListArgs e);


    /// <summary>
    /// Raised with the full set of checked ids each time an item of an editable checklist changes
    /// state.
    /// </summary>
    public event SetIdListEvent SetIdListMember;

    /// <summary>
    /// Shows two-digit month and day and a four-digit year from date.Date; in .NET the '/' in this
    /// custom format becomes the current culture's date separator. A null date clears the text.
    /// </summary>
    protected void FillDateButton(DTime date, Button b)
    {
        b.Text = date == null ? "" : date.Date.ToString("MM/dd/yyyy");
    }

    /// <summary>
    /// Replaces all items with the strings from ObjectToList, so a comma-separated string such as
    /// "a,b,,c" shows the three rows a, b and c.
    /// </summary>
    protected void FillListBox(object value, ListBox b)
    {
        b.Items.Clear();
        b.Items.AddRange(ObjectToList(value).ToArray());
    }

    /// <summary>
    /// Sets each item's check by whether its id is in value: null unchecks all, and items that are
    /// not BaseIdObject keep their state. SetItemChecked raises ItemCheck when a state changes, so
    /// on an editable checklist this fill also runs CheckList_ItemCheck and its SetIdListMember
    /// handler.
    /// </summary>
    protected void FillCheckedListBox(List<uint> value, CheckedListBox b)
    {
        for (int i = 0; i < b.Items.Count; i++)
        {
            BaseIdObject bd = b.Items[i] as BaseIdObject;
            if (bd != null)
            {
                b.SetItemChecked(i, value != null && value.Contains(bd.GetId()));
            }
        }
    }

    /// <summary>
    /// Uses ObjectToText, so a null value blanks any default caption the button had from its Mask.
    /// </summary>
    protected void FillButtonText(object value, Button b)
    {
        b.Text = ObjectToText(value);
    }

    /// <summary>
    /// Records the loaded text as the baseline that TextField_Changed compares against, so leaving
    /// the box with its text unchanged after a fill raises no write.
    /// </summary>
    protected void FillText(object value, TextBox te)
    {
        te.Text = ObjectToText(value);
        textboxValues_[te] = te.Text;
    }

    /// <summary>
    /// Clears any selected item before setting the text, so the shown text comes from the value
    /// rather than from an entry that was selected earlier.
    /// </summary>
    protected void FillText(object value, ComboBox te)
    {
        te.SelectedItem = null;
        te.Text = ObjectToText(value);
    }


    /// <summary>
    /// Matches the exact runtime type: a List&lt;string&gt; is returned as the same instance, a
    /// string[] is copied, and a string is split on commas with empty pieces dropped; null or any
    /// other type, subclasses included, yields an empty list.
    /// </summary>
    protected List<string> ObjectToList(object value)
    {
        List<string> output = new List<string>();

        if (value != null)
        {
            if (value.GetType() == typeof(List<string>))
            {
                output = value as List<string>;
            }
            else if (value.GetType() == typeof(string[]))
            {
                output = new List<string>(value as string[]);
            }
            else if (value.GetType() == typeof(string))
            {
                // Pieces are not trimmed, so "a, b" yields "a" and " b".
                output = new List<string>((value as string).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)); // split by comma
            }
        }

        return output;
    }



    /// <summary>
    /// Converts by exact runtime type: DTime through DTime.ToMMddyyyy with a '/' separator, int as
    /// plain digits, uint as digits except zero, and anything else through Convert.ToString, so a
    /// boxed long or a string passes straight through.
    /// </summary>
    protected string ObjectToText(object value)
    {
        string output = "";

        if (value == null)
        {
            output = "";
        }
        else if (value.GetType() == typeof(DTime))
        {
            output = DTime.ToMMddyyyy(value as DTime, "/");
        }
        else if (value.GetType() == typeof(int)) // number used as string
        {
            output = Convert.ToInt32(value).ToString();
        }
        else if (value.GetType() == typeof(uint)) // id
        {
            uint id = Convert.ToUInt32(value);
            // A uint of 0 shows as empty text; for example 0 gives "" and 42 gives "42".
            output = id > 0 ? id.ToString() : "";
        }
        else
        {
            output = Convert.ToString(value);
        }

        return output;
    }

    /// <summary>
    /// click on a date button, get value and let user edit
    /// </summary>

    void DateButton_Click(object sender, EventArgs e)
    {
        // Checked at click time because ReadOnly may be switched on after Make has already wired
        // this handler.
        if (ReadOnly)
            return;

        Button b = sender as Button;
        if (b != null)
        {
            // Make first puts the member string into Tag but then replaces it with the
            // CellLayoutFormat after its switch, so at click time Tag holds the cell.
            CellLayoutFormat cll = b.Tag as CellLayoutFormat;

            // Only date cells with a member go on to the dialog.
            if (cll != null && cll.Member.Length > 0 && cll.Type == "date")
            {
                GetDateArgs ne = new GetDateArgs();
                ne.Member = cll.Member;

                // Asks the host for the current date and its type before the dialog opens.
                if (GetDateMember != null)
                {
                    GetDateMember(this, ne);
                }

                AskDate ask = new AskDate();
                // A null or DTime type lets the dialog accept an empty date.
                if (ne.type == typeof(DTime) || ne.type == null)
                {
                    ask.UseEmpty = true;
                }

                // With no current value, the dialog starts at the current time.
                ask.Date = ne.date == null ? DTime.Now : ne.date;

                // Cancelling the dialog leaves the value untouched and raises no event.
                if (ask.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SetDateArgs e2 = new SetDateArgs();
                    e2.Member = cll.Member;
                    e2.NewValue = ask.Date;

                    if (SetDateMember != null)
                    {
                        SetDateMember(this, e2);
                        // Updated fires after the handler even when it leaves Cancel true.
                        if (Updated != null)
                            Updated();
                    }
                    // The button is redrawn only when the handler accepted, using the possibly
                    // replaced NewValue.
                    if (!e2.Cancel)
                    {
                        FillDateButton(e2.NewValue, b);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Appends to controls_, which FillMembers, GetControls and MakeReadonly walk; inner tables add
    /// to the same list because Make recurses on this instance.
    /// </summary>
    public void set(Control c)
    {
        if (c != null)
        {
            controls_.Add(c);
        }
    }

    /// <summary>
    /// The first control registered under a name wins; later controls with that name still reach
    /// controls_ but not namedControls_. For a table cell the inner TableLayoutPanel is registered
    /// before its GroupBox, so get(name) returns the panel.
    /// </summary>
    public void set(string name, Control c)
    {
        if (name.Length > 0 && c != null && !namedControls_.ContainsKey(name))
        {
            namedControls_.Add(name, c);
        }

        set(c);
    }

    /// <summary>
    /// Returns null for an unknown name instead of throwing.
    /// </summary>
    public Control get(string key)
    {
        if (namedControls_.ContainsKey(key))
            return namedControls_[key];
        return null;
    }

    /// <summary>
    /// get all controls that to fill from member
    /// </summary>
    /// <param name="startWith"></param>
    /// <returns></returns>
    public List<Control> GetControls(string startWith)
    {
        List<Control> output = new List<Control>();

        foreach (Control c in controls_)
        {
            CellLayoutFormat cll = (c.Tag as CellLayoutFormat);

            if (cll != null)
            {
                // An empty prefix returns every tagged control; matching is a case-sensitive
                // prefix test, so "Addr" also matches "Address". Untagged controls such as an
                // inner panel are never returned.
                if (startWith == "" || cll.Member.StartsWith(startWith))
                {
                    output.Add(c);
                }
            }
        }

        return output;
    }



    /// <summary>
    /// fill all fields using reload delegate
    /// </summary>
    /// <returns></returns>
    public bool FillMembers()
    {
        // An empty prefix means no member is skipped.
        return FillMembers("");
    }

    /// <summary>
    /// used by some applications to restrict user access
    /// </summary>
    /// <param name="members"></param>
    /// <param name="readOnly"></param>
    public void MakeReadonly(string[] members, bool readOnly)
    {
        // for all controls that correspond to a given member, mark them readonly
        foreach (Control cont in controls_)
        {
            CellLayoutFormat cell = cont.Tag as CellLayoutFormat;
            // Matching ignores case and accepts either the exact member or a radio-style
            // "member:value" form, so "Status" covers "status:2" but not "StatusCode".
            if (cell != null && !String.IsNullOrEmpty(cell.Member))
            {

                // if this control has a member or prefixed member containing list of members
                if (members.Any(m => m.ToUpper() == cell.Member.ToUpper() || cell.Member.ToUpper().StartsWith(m.ToUpper() + ":")))
                {

                    // Text and masked boxes use their own ReadOnly flag and stay focusable; every
                    // other type is disabled instead, hinttext combos included.
                    if (cell.Type == "text")
                        (cont as TextBox).ReadOnly = readOnly;
                    else if (cell.Type == "mask")
                        (cont as MaskedTextBox).ReadOnly = readOnly;
                    else
                        cont.Enabled = !readOnly;
                    // Sets LightYellow when locking and White when unlocking, replacing whatever
                    // back color Make applied.
                    cont.BackColor = readOnly ? Color.LightYellow : Color.White;
                }
            }
        }
    }

    /// <summary>
    /// fill values 
    /// </summary>

    public bool FillMembers(string startWith)
    {
        // False when any field failed to fill; the other fields are still filled.
        bool res = true;
        // Walks every registered control, inner tables included; controls without a
        // CellLayoutFormat tag, such as an inner TableLayoutPanel, are passed over.
        foreach (Control cont in controls_)
        {
            CellLayoutFormat cell = cont.Tag as CellLayoutFormat;
            if (cell != null)
            {
                // The try wraps a single control, so a throwing handler, a failed cast or a bad
                // conversion stops only that field and the loop moves on.
                try
                {
                    if (cell.Member.Length > 0)
                    {
                        // Prefix filter used by the refresh after a combo or checklist change:
                        // with "Customer." only members such as "Customer.Name" are refilled.
                        if (startWith.Length > 0 && !cell.Member.StartsWith(startWith))
                        {
                            continue; // skip this member
                        }

                        if (cell.Type == "checklist")
                        {
                            CheckedListBox list = cont as CheckedListBox;

                            // need to fill items first
                            if (cell.Items == "")
                            {
                                // Only checklists without an Items spec ask the host for items; a
                                // checklist with a query spec got its items once from Make.
                                GetItemsArgs ne = new GetItemsArgs();
                                ne.Member = cell.Member;
                                if (GetItemsMember != null)
                                    GetItemsMember(this, ne);

                                // Binding replaces the list's items before the ids are read, so
                                // the checks below are applied to the new items.
                                list.DataSource = ne.Items;
                                if (cell.Mask.Length > 0)
                                    list.DisplayMember = cell.Mask;
                            }

                            // Reads the ids to check and applies them to the current items.
                            GetIdListArgs ne2 = new GetIdListArgs();
                            ne2.Member = cell.Member;
                            GetIdListMember(this, ne2);
                            FillCheckedListBox(ne2.Value, list);
                        }
                        else if (cell.Type == "listbox")
                        {
                            // The value may be a List<string>, a string[] or a comma-separated
                            // string; other types leave the list empty.
                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);

                            ListBox list = cont as ListBox;
                            FillListBox(ne.Value, list);
                        }
                        else if (cell.Type == "date")
                        {
                            // A null date from the host leaves the button blank.
                            GetDateArgs ne = new GetDateArgs();
                            ne.Member = cell.Member;
                            if (GetDateMember != null)
                                GetDateMember(this, ne);
                            FillDateButton(ne.date, cont as Button);
                        }
                        else if (cell.Type == "charbutton")
                        {
                            // A null value shows a single space, the same blank that
                            // CharButton_Click treats as the start of its cycle; the value must be
                            // a string or null for the cast.
                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);
                            (cont as Button).Text = ne.Value == null ? " " : (string)ne.Value;
                        }
                        else if (cell.Type == "button")
                        {
                            // Shows the value through ObjectToText, so a uint of 0 or a null shows
                            // as empty text.
                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);

                            Button but = cont as Button;
                            FillButtonText(ne.Value, but);
                        }
                        else if (cell.Type == "hinttext")
                        {
                            // Rebinds the drop-down items on every fill, then sets the free text
                            // from the value.
                            ComboBox t = cont as ComboBox;
                            // create comboboxitems from parameter

                            GetItemsArgs ne3 = new GetItemsArgs();
                            ne3.Member = cell.Member;
                            if (GetItemsMember != null)
                                GetItemsMember(this, ne3);
                            // A missing list becomes empty, and a blank string is put first unless
                            // already there so the user can pick a blank entry: items [A, B]
                            // become ["", A, B], while ["", A] stays as it is. The insert changes
                            // the list the handler supplied.
                            if (ne3.Items == null) ne3.Items = new List<object>();
                            if (ne3.Items.Count == 0 || !Equals(ne3.Items[0], ""))
                            {
                                ne3.Items.Insert(0, "");
                            }
                            // Binding comes before the text is set, so the text shown is the
                            // member's value and not the first bound item.
                            t.DataSource = ne3.Items;

                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);
                            FillText(ne.Value, t);
                        }
                        else if (cell.Type == "text")
                        {
                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);
                            // FillText also stores the loaded text as this box's baseline.
                            TextBox t = cont as TextBox;
                            FillText(ne.Value, t);
                        }
                        else if (cell.Type == "mask")
                        {
                            // The value must be a string or null for the cast; null clears the
                            // box.
                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);
                            (cont as MaskedTextBox).Text = ne.Value == null ? "" : (string)ne.Value;
                        }
                        else if (cell.Type == "combo")
                        {
                            // Null is treated as id 0, which matches the blank entry Make puts
                            // first in query-loaded combos.
                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);
                            ComboBox t = cont as ComboBox;
                            uint v = ne.Value == null ? 0 : Convert.ToUInt32(ne.Value);
                            // The index returned by DictItem.IndexOf is assigned straight to
                            // SelectedIndex, which can raise SelectedIndexChanged and with it a
                            // write-back.
                            int index = DictItem.IndexOf(v, t);
                            t.SelectedIndex = index;
                        }
                        else if (cell.Type == "radio")
                        {
                            // A radio Member may be "name:id": the part before ':' is the member
                            // asked for, and the number after it is the value this button stands
                            // for, 1 by default. With "Size:3", the host is asked for "Size" and
                            // the button is checked only when the value converts to 3; a bool
                            // value checks it directly.
                            GetValueArgs ne = new GetValueArgs();
                            string v = cell.Member;
                            uint id = 1;
                            if (v.Contains(":"))
                            {
                                // The text after ':' must parse as an unsigned number, or this
                                // field fails the fill.
                                id = Convert.ToUInt32(v.Substring(v.IndexOf(":") + 1));
                                v = v.Substring(0, v.IndexOf(":"));
                            }
                            ne.Member = v;
                            if (GetValueMember != null)
                                GetValueMember(cont, ne);
                            RadioButton t = cont as RadioButton;
                            if (ne.Value == null)
                                t.Checked = false;
                            else if (ne.Value.GetType() == typeof(bool))
                                t.Checked = (bool)ne.Value;
                            else
                                t.Checked = (Convert.ToUInt32(ne.Value) == id);
                        }
                        else if (cell.Type == "checkbox")
                        {
                            // Checked for true or for 1 held as a uint or int; null, false and any
                            // other value leave it unchecked, because the final cast yields null
                            // for other types.
                            GetValueArgs ne = new GetValueArgs();
                            ne.Member = cell.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, ne);
                            CheckBox t = cont as CheckBox;

                            if (ne.Value == null)
                                t.Checked = false;
                            else if (ne.Value.GetType() == typeof(bool))
                                t.Checked = (bool)ne.Value;
                            else if (ne.Value.GetType() == typeof(uint))
                                t.Checked = (uint)ne.Value == 1;
                            else if (ne.Value.GetType() == typeof(int))
                                t.Checked = Convert.ToInt32(ne.Value) == 1;
                            else // integer
                                t.Checked = (ne.Value as UInt32? == 1);
                        }
                    }
                }
                catch (Exception)
                {
                    res = false;
                }
            }
        }

        return res;
    }

    /// <summary>
    /// store all created controls
    /// </summary>
    List<Control> controls_ = new List<Control>();

    /// <summary>
    /// load the controls
    /// </summary>
    public bool Make(TableLayoutFormat format, TableLayoutPanel layout, IDbConnection conn)
    {


        // create layout
        int row = 0;

        // Zero padding on this panel, and on each inner panel when Make recurses.
        layout.Padding = new Padding(0);

        // Row index advances by one per RowLayoutFormat.
        foreach (RowLayoutFormat rlf in format.Rows)
        {
            // Each row places its cells left to right from column 0, advancing by ColSpan; RowSpan
            // only grows RowCount and does not reserve cells in the rows below.
            int col = 0;

            foreach (CellLayoutFormat cll in rlf.Cells)
            {
                // is the layout big enough
                if (layout.ColumnCount < col + cll.ColSpan)
                {
                    // Grows the panel so the cell fits; for example, a cell at column 2 with
                    // ColSpan 2 needs at least 4 columns.
                    layout.ColumnCount = col + cll.ColSpan;
                }
                // Same growth for rows; a cell in row 1 with RowSpan 3 needs RowCount 4.
                if (layout.RowCount < row + cll.RowSpan)
                {
                    layout.RowCount = row + cll.RowSpan;
                }

                while (layout.RowStyles.Count < layout.RowCount) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // RowStyles was padded up to RowCount just above, so this index exists.
                layout.RowStyles[row].SizeType = SizeType.AutoSize;

                // add element
                Control cont = null;

                // A cell is read-only when its Style contains "readonly" as a substring or when
                // the table is ReadOnly at build time. The switch ignores the case of Type, but
                // FillMembers, MakeReadonly and the handlers compare it case-sensitively with
                // lowercase names. An unknown type creates nothing and leaves an empty gap.
                bool readonly_ = cll.Style.Contains("readonly") || ReadOnly;
                switch (cll.Type.ToLower())
                {
                    // Static text from cll.Text, never filled from a member.
                    case "label":
                        {
                            Label l = new Label();
                            l.Text = cll.Text;
                            l.Dock = DockStyle.Fill;

                            l.AutoSize = true;
                            l.TextAlign = ContentAlignment.MiddleLeft;
                            cont = l;
                            // Align accepts "center" or "right"; anything else stays left-aligned.
                            if (cll.Align == "center")
                            {
                                l.TextAlign = ContentAlignment.MiddleCenter;
                            }
                            else if (cll.Align == "right")
                            {
                                l.TextAlign = ContentAlignment.MiddleRight;
                            }
                            else
                            {
                                // left justified
                            }
                        }
                        break;

                    // A "list" cell is a display-only ListBox: no handler is wired, and
                    // FillMembers has no "list" branch, so nothing in this table fills it.
                    case "list":
                        {
                            ListBox l = new ListBox();
                            l.Dock = DockStyle.Fill;
                            cont = l;
                            if (readonly_)
                                l.BackColor = Color.AliceBlue; // readonly
                        }
                        break;

                    // Editable combo where the user may type freely or pick an item; edits are
                    // committed on Leave or on Enter, both through ValueChanged with the combo's
                    // text.
                    case "hinttext":
                        {
                            ComboBox t = new ComboBox();
                            t.DropDownStyle = ComboBoxStyle.DropDown; // combo
                            t.Dock = DockStyle.Fill;
                            cont = t;

                            // A Length of 0 or less keeps the default MaxLength.
                            if (cll.Length > 0)
                            {
                                t.MaxLength = cll.Length;
                            }

                            // only allow editing if a slot has been supplied
                            if (readonly_)
                            {
                                // A read-only hinttext is disabled entirely, since it has no
                                // ReadOnly property.
                                t.Enabled = false;
                                t.BackColor = Color.AliceBlue;
                            }
                            else if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    t.Leave += new EventHandler(TextField_Changed);
                                    t.KeyUp += new KeyEventHandler(TextField_KeyUp);
                                }
                            }
                            // free text entry
                        }
                        break;
                    // Single-line unless Style contains "multi".
                    case "text":
                        {
                            TextBox t = new TextBox();
                            t.Dock = DockStyle.Fill;

                            cont = t;

                            if (cll.Length > 0)
                            {
                                t.MaxLength = cll.Length;
                            }
                            if (cll.Style.Contains("multi"))
                            {
                                t.Multiline = true;
                            }

                            // only allow editing if a slot has been supplied
                            if (readonly_)
                            {
                                // ReadOnly keeps the text selectable and copyable while blocking
                                // edits, and no commit handlers are attached.
                                t.ReadOnly = true;
                                t.BackColor = Color.AliceBlue;
                            }
                            else if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    // Leave commits only when the text differs from the baseline;
                                    // Enter commits every time.
                                    t.Leave += new EventHandler(TextField_Changed);
                                    t.KeyUp += new KeyEventHandler(TextField_KeyUp);
                                }
                            }
                        }
                        break;
                    // The cell's Mask string becomes the MaskedTextBox input mask.
                    case "mask":
                        {
                            MaskedTextBox t = new MaskedTextBox();
                            t.Mask = cll.Mask;
                            t.Dock = DockStyle.Fill;

                            cont = t;

                            if (cll.Length > 0)
                            {
                                t.MaxLength = cll.Length;
                            }
                            // only allow editing if a slot has been supplied
                            if (readonly_)
                            {
                                t.ReadOnly = true;
                                t.BackColor = Color.AliceBlue;
                            }
                            else if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    // Masked boxes keep no baseline, so every Leave raises a write
                                    // even when nothing changed.
                                    t.Leave += new EventHandler(MaskedTextField_Changed);
                                    t.KeyUp += new KeyEventHandler(MaskedTextField_KeyUp);
                                }
                            }
                        }
                        break;

                    // Wired to CheckedChanged, which also fires when FillMembers sets Checked from
                    // code, so a fill that changes the state writes it back through
                    // SetValueMember.
                    case "checkbox":
                        {
                            CheckBox t = new CheckBox();
                            t.Dock = DockStyle.Fill;
                            t.Text = cll.Text;
                            t.AutoSize = true;
                            cont = t;


                            if (!readonly_)
                            {
                                t.CheckedChanged += new EventHandler(Checkbox_Changed);
                            }
                            else
                            {
                                t.Enabled = false;
                                t.BackColor = Color.AliceBlue;
                            }
                        }
                        break;

                    // Wired to Click rather than CheckedChanged, so only user clicks write and
                    // checks set by FillMembers do not.
                    case "radio":
                        {
                            RadioButton t = new RadioButton();
                            t.Dock = DockStyle.Fill;
                            t.Text = cll.Text;
                            t.AutoSize = true;
                            cont = t;


                            if (!readonly_)
                            {
                                t.Click += new EventHandler(RadioButton_Changed);
                            }
                            else
                            {
                                t.Enabled = false;
                                t.BackColor = Color.AliceBlue;
                            }
                        }
                        break;


                    case "checklist":
                        {
                            CheckedListBox t = new CheckedListBox();
                            t.MultiColumn = true; // show in two columns
                            t.Dock = DockStyle.Fill;
                            cont = t;



                            // Style "onecol" overrides the two-column default.
                            if (cll.Style.Contains("onecol")) t.MultiColumn = false;
                            // Key names the value member and Mask names the display member of the
                            // items.
                            if (cll.Key.Length > 0) t.ValueMember = cll.Key;
                            if (cll.Mask.Length > 0) t.DisplayMember = cll.Mask;

                            // only allow editing if a slot has been supplied
                            if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    // ItemCheck fires before the state changes, which is why the
                                    // handler works out the pending state itself.
                                    t.ItemCheck += new ItemCheckEventHandler(CheckList_ItemCheck);
                                }
                                else
                                {
                                    t.Enabled = false;
                                    t.BackColor = Color.AliceBlue;
                                }
                            }
                            // get data now, fill list
                            if (cll.Items.Length > 0)
                            {
                                // Substring(6) strips the six characters of the "query:" prefix;
                                // any other Items text is ignored here.
                                if (cll.Items.StartsWith("query:"))
                                {
                                    string qry = cll.Items.Substring(6);

                                    // load all
                                    BaseObject<DictItem>.List_t items = new BaseObject<DictItem>.List_t();
                                    // Runs the query once at build time on conn; later fills
                                    // change only the checks, not these items.
                                    BaseObject<DictItem>.LoadList(SqlMacros.QueryCommand(qry, conn, null), items);
                                    t.Items.AddRange(items.ToArray()); // load data manually
                                }
                            }
                        }
                        break;

                    case "combo":
                        {
                            ComboBox t = new ComboBox();
                            // DropDownList lets the user pick only from the items, with no free
                            // text.
                            t.DropDownStyle = ComboBoxStyle.DropDownList; // combo
                            t.Dock = DockStyle.Fill;
                            cont = t;

                            if (cll.Key.Length > 0) t.ValueMember = cll.Key;
                            if (cll.Mask.Length > 0) t.DisplayMember = cll.Mask;

                            // only allow editing if a slot has been supplied
                            if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    // Also fires when FillMembers sets SelectedIndex to a
                                    // different index, so a fill can raise SetValueMember and the
                                    // dependent refill.
                                    t.SelectedIndexChanged += new EventHandler(Combo_SelectedIndexChanged);
                                }
                                else
                                {
                                    t.Enabled = false;
                                    t.BackColor = Color.AliceBlue;
                                }
                            }
                            // get data now, fill list
                            if (cll.Items.Length > 0)
                            {
                                if (cll.Items.StartsWith("query:"))
                                {
                                    string qry = cll.Items.Substring(6);

                                    // load all
                                    BaseObject<DictItem>.List_t items = new BaseObject<DictItem>.List_t();
                                    items.Add(DictItem.Special(0, "")); // add an empty on at the start of the list
                                    BaseObject<DictItem>.LoadList(SqlMacros.QueryCommand(qry, conn, null), items);
                                    t.Items.AddRange(items.ToArray()); // load data manually
                                }
                            }
                        }
                        break;

                    // Double-click runs the same ClickButtonMember flow as a button cell;
                    // FillMembers fills it from a list or a comma-separated string.
                    case "listbox":
                        {
                            ListBox t = new ListBox();
                            t.Dock = DockStyle.Fill;
                            cont = t;

                            if (cll.Key.Length > 0) t.ValueMember = cll.Key;
                            if (cll.Mask.Length > 0) t.DisplayMember = cll.Mask;

                            // only allow editing if a slot has been supplied
                            if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    t.DoubleClick += new EventHandler(Button_Click);
                                }
                                else
                                {
                                    // A read-only listbox stays enabled for scrolling but gets no
                                    // double-click handler.
                                    t.BackColor = Color.AliceBlue;
                                }
                            }


                        }
                        break;

                    // Nests a TableLayoutPanel in a GroupBox and builds cll.Table into it
                    // recursively with the same conn and this same instance, so its controls join
                    // controls_ and memberIndex_.
                    case "table":
                        {
                            // add in an inner table

                            GroupBox g = new GroupBox();
                            g.Dock = DockStyle.Fill;
                            g.AutoSize = true;
                            g.Padding = new Padding(5, 0, 5, 5);

                            TableLayoutPanel p = new TableLayoutPanel();
                            g.Controls.Add(p);
                            p.Dock = DockStyle.Top;
                            p.AutoSize = true;

                            if (cll.Mask.Length > 0)
                            {
                                // Mask doubles as the group box caption.
                                g.Text = cll.Mask;
                            }

                            set(cll.Name, p); // allow editing content
                            // The GroupBox becomes the cell's control and gets the Tag below; the
                            // inner panel stays untagged.
                            cont = g;

                            if (cll.Autosize.Length > 0)
                            {
                                g.AutoSize = true;
                                if (cll.Autosize == "shrink")
                                    g.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }

                            // A false result from the inner build stops this build at once; the
                            // controls added so far stay in place.
                            if (!Make(cll.Table, p, conn))
                            {
                                return false;
                            }
                        }
                        break;
                    case "date":
                        {
                            Button b = new Button();
                            b.Dock = DockStyle.Fill;
                            // This member string is replaced by the cell in the common step after
                            // the switch, and the click handler reads that cell.
                            b.Tag = cll.Member;
                            cont = b;

                            if (cll.Autosize.Length > 0)
                            {
                                b.AutoSize = true;
                                if (cll.Autosize == "shrink")
                                    b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }


                            if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    // The dialog is reachable only for editable date cells with a
                                    // member.
                                    b.Click += new EventHandler(DateButton_Click);
                                }
                                else
                                {
                                    b.BackColor = Color.AliceBlue;
                                }
                            }
                        }
                        break;

                    // Mask gives a default caption until a fill replaces it with the value's text.
                    case "button":
                        {
                            Button b = new Button();
                            b.Dock = DockStyle.Fill;

                            if (cll.Mask.Length > 0)
                            {
                                b.Text = cll.Mask; // default name
                            }

                            cont = b;

                            if (cll.Autosize.Length > 0)
                            {
                                b.AutoSize = true;
                                if (cll.Autosize == "shrink")
                                    b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }

                            if (cll.Member.Length > 0)
                            {
                                if (!readonly_)
                                {
                                    // Clicks run the ClickButtonMember flow in Button_Click.
                                    b.Click += new EventHandler(Button_Click);
                                }
                                else
                                {
                                    b.BackColor = Color.AliceBlue;
                                }
                            }
                        }
                        break;

                    // A char button is not recolored when read-only; it only lacks a click
                    // handler.
                    case "charbutton":
                        {
                            Button b = new Button();
                            b.Dock = DockStyle.Fill;
                            cont = b;

                            if (cll.Autosize.Length > 0)
                            {
                                b.AutoSize = true;
                                if (cll.Autosize == "shrink")
                                    b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }

                            // set to a one character posible value
                            // cycle through the items, wrap at end
                            if (!readonly_)
                            {
                                // Wired even without a Member; then the cycled character is only
                                // shown and nothing is written.
                                b.Click += new EventHandler(CharButton_Click);
                            }

                        }
                        break;
                }

                // layout etc.

                if (cont != null)
                {
                    // Every created control gets its cell as Tag; all fill and event paths find
                    // member and type through it.
                    cont.Tag = cll;

                    // Cells without a member are not indexed.
                    if (cll.Member.Length > 0)
                        memberIndex_[cll.Member] = cont;

                    set(cll.Name, cont);
                    // Placed at the running column and the current row, then spanned as the cell
                    // asks.
                    layout.Controls.Add(cont, col, row);
                    layout.SetColumnSpan(cont, cll.ColSpan);
                    layout.SetRowSpan(cont, cll.RowSpan);

                    // A positive Width pins the control's width and makes this column absolute.
                    // AutoSizeColumns at the end switches every column back to AutoSize, so the
                    // fixed min and max width of the control is what holds the column width.
                    if (cll.Width > 0)
                    {
                        // Only the width changes; the existing height limits are kept.
                        cont.MaximumSize = new System.Drawing.Size(cll.Width, cont.MaximumSize.Height);
                        cont.MinimumSize = new System.Drawing.Size(cll.Width, cont.MinimumSize.Height);

                        while (layout.ColumnStyles.Count < layout.ColumnCount)
                        {
                            layout.ColumnStyles.Add(new ColumnStyle());
                        }

                        layout.ColumnStyles[col].SizeType = SizeType.Absolute;
                        layout.ColumnStyles[col].Width = cll.Width;

                    }

                    // Height is set once and not pinned, so docking or layout may change it later.
                    if (cll.Height > 0)
                    {
                        cont.Height = cll.Height;
                    }

                    // Hidden controls remain in controls_ and are still filled.
                    if (cll.Style.Contains("hidden"))
                    {
                        cont.Visible = false;
                    }
                }

                // Advances even when no control was created, so unknown types still use their
                // columns.
                col += cll.ColSpan;
            }

            row++;
        }

        // Resets every column, including those set to Absolute above, to AutoSize.
        AutoSizeColumns(layout);

        // Every row was made AutoSize above, so its Height value is not used for sizing.
        for (int r = 0; r < layout.RowCount; r++)
        {
            layout.RowStyles[r].Height = 0;
        }

        return true;
    }

    /// <summary>
    /// Makes every existing row AutoSize, then appends a row with a Percent style holding a hidden
    /// GroupBox that spans all columns.
    /// </summary>
    public static void AddLastRow(TableLayoutPanel layout) // add last row to shrink and grow compatible
    {
        AutoSizeRows(layout);
        // The new row index equals the old RowCount: a panel with 5 rows gets the filler at row 5
        // and RowCount 6.
        int row = layout.RowCount;
        layout.RowCount++;

        GroupBox g = new GroupBox();
        g.Dock = DockStyle.Fill;
        g.Visible = false;
        layout.Controls.Add(g, 0, row);

        if (layout.ColumnCount > 0)
        {
            layout.SetColumnSpan(g, layout.ColumnCount);
        }

        // AutoSizeRows padded RowStyles to the old RowCount, so this style lands at the filler
        // row's index.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent));
    }

    
    /// <summary>
    /// ItemCheck is raised before the state changes, so the clicked item's state comes from
    /// e.NewValue and every other item's from GetItemChecked. For items with ids 4, 7 and 9, where
    /// 4 is checked and the user checks 9, the list sent is [4, 9].
    /// </summary>
    private void CheckList_ItemCheck(object sender, ItemCheckEventArgs e)
    {
        CheckedListBox list = sender as CheckedListBox;
        if (list != null)
        {
            CellLayoutFormat cell = list.Tag as CellLayoutFormat;

            // Make wires this only for cells with a non-empty member.
            if (cell != null && cell.Member != null)
            {
                SetIdListArgs ne = new SetIdListArgs();
                ne.Member = cell.Member;
                List<uint> value = new List<uint>();

                for (int i = 0; i < list.Items.Count; i++)
                {
                    bool check = e.Index == i ? e.NewValue == CheckState.Checked : list.GetItemChecked(i);
                    if (check)
                    {
                        BaseIdObject bd = list.Items[i] as BaseIdObject;
                        if (bd != null)
                        {
                            value.Add(bd.GetId());
                        }
                    }
                }

                ne.NewValue = value;

                if (SetIdListMember != null)
                {
                    SetIdListMember(this, ne);
                    if (Updated != null)
                        Updated();
                    // Accepting refills the members prefixed by this member and a dot, such as
                    // "Tags.Count" after "Tags" changes.
                    if (!ne.Cancel)
                    {
                        FillMembers(ne.Member + ".");
                    }
                }
            }
        }
    }


    /// <summary>
    /// if a field uses the View delegate to perform user selection then the element is all readonly
    /// </summary>

    public class ClickButtonArgs : EventArgs
    {
        public string Member;
        /// <summary>
        /// Set by the ClickButtonMember handler to the value that should be stored.
        /// </summary>
        public object NewValue;
        /// <summary>
        /// Stays true unless the handler clears it; only then is NewValue written through
        /// SetValueMember.
        /// </summary>
        public bool CancelFieldUpdate = true;
        /// <summary>
        /// When set, the control shows the value read back through GetValueMember after the write
        /// instead of the written NewValue.
        /// </summary>
        public bool RefreshValue = false;
    }

    public delegate void ClickButton(object sender, ClickButtonArgs e);

    /// <summary>
    /// Raised when a button cell is clicked or a listbox cell is double-clicked.
    /// </summary>
    public event ClickButton ClickButtonMember;

    /// <summary>
    /// Two-stage flow: ClickButtonMember lets the host pick a value, then, if it accepted,
    /// SetValueMember stores it and the control is redrawn from the stored or re-read value.
    /// Updated can fire once after each of the two handlers.
    /// </summary>
    void Button_Click(object sender, EventArgs e)
    {
        Control cont = sender as Control;
        if (ReadOnly) // font the form is readonly
            return;

        if (cont != null)
        {
            CellLayoutFormat cell = cont.Tag as CellLayoutFormat;

            if (cell != null && cell.Member.Length > 0)
            {
                ClickButtonArgs e2 = new ClickButtonArgs();
                e2.Member = cell.Member;
                if (ClickButtonMember != null)
                {
                    ClickButtonMember(this, e2);
                    if (Updated != null)
                        Updated();
                }

                // With no ClickButtonMember handler, CancelFieldUpdate stays true and nothing is
                // written.
                if (!e2.CancelFieldUpdate) // skip this part if the user decided no update
                {
                    // update the field
                    SetValueArgs e3 = new SetValueArgs();
                    e3.Member = cell.Member;
                    e3.NewValue = e2.NewValue;

                    if (SetValueMember != null)
                    {
                        SetValueMember(this, e3);
                        if (Updated != null)
                            Updated();
                    }
                    // As with the other Set paths, the control changes only when the handler
                    // clears Cancel.
                    if (!e3.Cancel) // make this field refresh
                    {
                        object newValue = e3.NewValue;
                        // Reading back picks up any change the host made while storing the value.
                        if (e2.RefreshValue)
                        {
                            GetValueArgs be = new GetValueArgs();
                            be.Member = cell.Member;
                            if (GetValueMember != null)
                            {
                                GetValueMember(this, be);
                            }
                            newValue = be.Value;
                        }

                        // Only button and listbox cells wire this handler, so these two branches
                        // cover every caller.
                        if (cell.Type == "button")
                        {
                            Button but = cont as Button;
                            FillButtonText(newValue, but);
                        }

                        else if (cell.Type == "listbox")
                        {
                            FillListBox(newValue, cont as ListBox);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cycles the button text through the characters of cell.Items and then a blank: with Items
    /// "ABC" it goes " ", "A", "B", "C", " ". Text not found in Items is kept. Empty Items leaves
    /// the text as it is, but it is still written for a member cell.
    /// </summary>
    void CharButton_Click(object sender, EventArgs e)
    {
        if (ReadOnly) // font the form is readonly
            return;

        Button but = sender as Button;
        if (but != null)
        {
            CellLayoutFormat cell = but.Tag as CellLayoutFormat;

            if (cell != null)
            {
                string s = but.Text;
                if (cell.Items.Length > 0) // get the next character in the string of items
                {
                    if (but.Text.Length == 0 || but.Text == " ")
                    {
                        s = cell.Items.Substring(0, 1);
                    }
                    else if (but.Text == cell.Items.Substring(cell.Items.Length - 1, 1))
                    {
                        s = " ";
                    }
                    else
                    {
                        // IndexOf finds the first occurrence, so the cycle continues from the
                        // first place the current character appears.
                        int pos = cell.Items.IndexOf(but.Text);
                        if (pos >= 0)
                        {
                            s = cell.Items.Substring(pos + 1, 1);
                        }
                    }
                    // next character
                }

                // With a member, the text changes only if a handler accepts; with a member but no
                // handler, it never changes.
                if (cell.Member.Length > 0)
                {
                    SetValueArgs e2 = new SetValueArgs();
                    e2.Member = cell.Member;
                    e2.NewValue = s;

                    if (SetValueMember != null)
                    {
                        SetValueMember(this, e2);
                        if (Updated != null)
                            Updated();
                        if (!e2.Cancel)
                        {
                            but.Text = s; // show updated Values
                        }
                    }
                }
                else
                {
                    // Without a member, the cycle is purely visual.
                    but.Text = s; // show updated Values
                }
            }
        }
    }


    /// <summary>
    /// Writes 1 or 0 as a uint on every CheckedChanged, from the user or from code; it ignores
    /// Cancel and triggers no refill.
    /// </summary>
    void Checkbox_Changed(object sender, EventArgs e)
    {
        CheckBox cont = sender as CheckBox;
        if (cont != null)
        {
            CellLayoutFormat cell = cont.Tag as CellLayoutFormat;

            if (cell != null && cell.Member != null)
            {
                SetValueArgs ne = new SetValueArgs();
                ne.Member = cell.Member;
                ne.NewValue = (uint)(cont.Checked ? 1 : 0);
                if (SetValueMember != null)
                {
                    SetValueMember(this, ne);
                    if (Updated != null)
                        Updated();
                }
            }
        }
    }

    /// <summary>
    /// Only the button that became checked writes, sending its own id under the base member: Member
    /// "Size:3" writes 3 to "Size". The button that lost its check sends nothing.
    /// </summary>
    void RadioButton_Changed(object sender, EventArgs e)
    {
        RadioButton cont = sender as RadioButton;
        if (cont != null)
        {
            CellLayoutFormat cell = cont.Tag as CellLayoutFormat;

            if (cell != null && cell.Member != null)
            {
                if (cont.Checked)
                {
                    string v = cell.Member;
                    uint id = 1;
                    if (v.Contains(":"))
                    {
                        // The text after ':' must parse as an unsigned number, or the click
                        // throws.
                        id = Convert.ToUInt32(v.Substring(v.IndexOf(":") + 1));
                        v = v.Substring(0, v.IndexOf(":"));
                    }
                    SetValueArgs ne = new SetValueArgs();
                    ne.Member = v;
                    ne.NewValue = (uint)(cont.Checked ? id : 0);
                    if (SetValueMember != null)
                    {
                        SetValueMember(this, ne);
                        if (Updated != null)
                            Updated();
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Writes the id of the selected entry from DictItem.IdOf and, if accepted, refills the members
    /// under this member plus a dot, such as "Country.Region" after "Country" changes.
    /// </summary>
    void Combo_SelectedIndexChanged(object sender, EventArgs e)
    {
        ComboBox cont = sender as ComboBox;
        if (cont != null)
        {
            CellLayoutFormat cell = cont.Tag as CellLayoutFormat;

            if (cell != null && cell.Member != null)
            {
                SetValueArgs ne = new SetValueArgs();
                ne.Member = cell.Member;
                ne.NewValue = DictItem.IdOf(cont.SelectedIndex, cont);
                if (SetValueMember != null)
                {
                    SetValueMember(this, ne);
                    if (Updated != null)
                        Updated();
                    if (!ne.Cancel)
                    {
                        FillMembers(ne.Member + ".");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Forces a write of the box's current text; it does not update the baseline, so a later Leave
    /// with the same text writes again.
    /// </summary>
    public void CaptureText(TextBox te)
    {
        if (te != null)
        {
            ValueChanged(te.Text, te.Tag);
        }
    }

    /// <summary>
    /// Write path shared by text, masked and hinttext controls: passes the raw text as NewValue and
    /// ignores Cancel, so the box is neither reverted nor refilled.
    /// </summary>
    void ValueChanged(object value, object tag)
    {
        CellLayoutFormat cell = tag as CellLayoutFormat;

        if (cell != null && cell.Member != null)
        {
            SetValueArgs e = new SetValueArgs();
            e.Member = cell.Member;
            e.NewValue = value;

            if (SetValueMember != null)
            {
                SetValueMember(this, e);
                if (Updated != null)
                    Updated();
            }
        }
    }


    /// <summary>
    /// Enter commits unconditionally and updates the baseline, so the Leave that follows does not
    /// write the same text again.
    /// </summary>
    void TextField_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            TextBox te = sender as TextBox;
            if (te != null)
            {
                ValueChanged(te.Text, te.Tag);
                textboxValues_[te] = te.Text;
            }
            else
            {
                // Hinttext combos share this handler; they keep no baseline.
                ComboBox combo = sender as ComboBox;
                if (combo != null)
                {
                    ValueChanged(combo.Text, combo.Tag);
                }
            }
        }
    }

    /// <summary>
    /// Enter always writes the current masked text.
    /// </summary>
    void MaskedTextField_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            MaskedTextBox te = sender as MaskedTextBox;
            ValueChanged(te.Text, te.Tag);
        }
    }

    /// <summary>
    /// On Leave a TextBox is written only when its text differs from the baseline: loaded "abc",
    /// typed "abd", then Enter and Leave gives one write. Combos are written on every Leave.
    /// </summary>
    void TextField_Changed(object sender, EventArgs e)
    {
        TextBox te = sender as TextBox;
        if (te != null)
        {
            if (!textboxValues_.ContainsKey(te) || textboxValues_[te] != te.Text)
            {
                ValueChanged(te.Text, te.Tag);
                textboxValues_[te] = te.Text;
            }
        }
        else
        {
            ComboBox combo = sender as ComboBox;
            if (combo != null)
            {
                ValueChanged(combo.Text, combo.Tag);
            }
        }
    }

    /// <summary>
    /// Every Leave writes, whether or not the text changed.
    /// </summary>
    void MaskedTextField_Changed(object sender, EventArgs e)
    {
        MaskedTextBox te = sender as MaskedTextBox;
        ValueChanged(te.Text, te.Tag);
    }

    /// <summary>
    /// Pads ColumnStyles up to ColumnCount and sets each one to AutoSize, replacing any Absolute
    /// styles.
    /// </summary>
    public static void AutoSizeColumns(TableLayoutPanel table)
    {

        while (table.ColumnStyles.Count < table.ColumnCount) table.ColumnStyles.Add(new ColumnStyle());
        for (int i = 0; i < table.ColumnCount; i++)
        {
            table.ColumnStyles[i].SizeType = SizeType.AutoSize;
        }
    }

    /// <summary>
    /// Pads RowStyles up to RowCount and sets each one to AutoSize, replacing any earlier Percent
    /// or Absolute styles.
    /// </summary>
    public static void AutoSizeRows(TableLayoutPanel table)
    {

        while (table.RowStyles.Count < table.RowCount) table.RowStyles.Add(new RowStyle());
        for (int i = 0; i < table.RowCount; i++)
        {
            table.RowStyles[i].SizeType = SizeType.AutoSize;
        }
    }

    /// <summary>
    /// Adds a filling label at the given cell without a Tag, so FillMembers and the event handlers
    /// ignore it.
    /// </summary>
    public static Label CreateLabel(TableLayoutPanel p, string text, int col, int row)
    {
        Label l = new Label();
        l.Text = text;
        l.Dock = DockStyle.Fill;
        p.Controls.Add(l, col, row);
        return l;
    }
}
