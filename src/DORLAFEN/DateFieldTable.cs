/*
 * Builds a Windows Forms editing grid from a TableLayoutFormat description and keeps it in step
 * with data the form itself never holds. Make creates one control per cell, stores the cell's
 * CellLayoutFormat in the control's Tag and registers it in controls_ (and namedControls_ when
 * named). FillMembers then reads each tagged control's Member and raises Get* events to pull
 * values in. User edits raise Set* events and then Updated to push values out. Make must run
 * before FillMembers; ReadOnly must be set before Make, because it decides which handlers get
 * attached.
 */
namespace DORLAFEN {

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using global::Utils;
using global::Utils.Dialog;

public class DateFieldTable {
    /// <summary>
    /// Raised after a Set*, SetDate or ClickButton handler has run, and only when such a handler is
    /// subscribed. It carries no arguments, so listeners must re-read whatever they need.
    /// </summary>
    public event UpdatedEventType Updated = null;
    /// <summary>
    /// Make reads this flag only while building controls. Among the handlers, only the date, button
    /// and char-button clicks also check it at click time.
    /// </summary>
    bool ro = false;
    public bool ReadOnly { get { return ro;} set { ro = value; } }

    void FillDateButton(DTime date, Button b) {
        b.Text = date == null? "": date.Date.ToString("MM/dd/yyyy");
    }

    void FillListBox(object value, ListBox b) {
        b.Items.Clear();
        b.Items.AddRange(ObjectToList(value).ToArray());
    }
    /// <summary>
    /// Items that do not implement IIdItem keep their current state. A null list unchecks every
    /// IIdItem. SetItemChecked raises ItemCheck when the state changes, so on a checklist with a
    /// member each change made here also goes through CheckList_ItemCheck and SetIdListMember.
    /// </summary>
    void FillCheckedListBox(List<uint> value, CheckedListBox b) {
        for(int i = 0; i < b.Items.Count; i++) {
            IIdItem item = b.Items[i] as IIdItem;
            if (item != null) {
                b.SetItemChecked(i, value != null && value.Contains(item.Id));
            }
        }
    }
    
    void FillButtonText(object value, Button b) {
        b.Text = ObjectToText(value);
    }
    /// <summary>
    /// Holds, for each TextBox, the text last filled or pushed. TextField_Changed compares against
    /// it so that leaving an unedited box raises no SetValueMember. Example: the box is filled with
    /// "42" and the user tabs through without typing, so no event fires.
    /// </summary>
    Dictionary<TextBox, string> textboxValues_ = new Dictionary<TextBox,string>();
    Dictionary<ComboBox, object> comboValues_ = new Dictionary<ComboBox,object>();
    void FillText(object value, TextBox te) {
        te.Text = ObjectToText(value);
        // Records the filled text as the baseline. Without it, the first Leave after a fill would
        // push an unchanged value.
        textboxValues_[te] = te.Text;
    }
    /// <summary>
    /// ComboBoxes get no baseline entry, so every Leave on a hinttext combo pushes its text.
    /// </summary>
    void FillText(object value, ComboBox te) {
        te.Text = ObjectToText(value);
    }
    /// <summary>
    /// Matches exact runtime types only. A List&lt;string&gt; is returned as the same instance, not
    /// a copy. A string[] is copied into a new list. Any other type, including null, yields an
    /// empty list, so FillListBox clears the box.
    /// </summary>
    List<string> ObjectToList(object value) {
        List<string> r = new List<string>();
        if (value != null) {
            if (value.GetType() == typeof(List<string>)) { r = value as List<string>; }
            else if (value.GetType() == typeof(string[])) { r = new List<string>(value as string[]); }
        }
        return r;
    }
    /// <summary>
    /// Converts a value to display text. Null becomes "". A DTime goes through ToMMddyyyy with "/".
    /// An int becomes its decimal string. A uint of 0 becomes "", so an unset id shows blank: 0u
    /// gives "", 7u gives "7". Everything else goes through Convert.ToString.
    /// </summary>
    string ObjectToText(object value) {
        string r = "";
        if (value == null) r = "";
        else if (value.GetType() == typeof(DTime)) r = DTime.ToMMddyyyy(value as DTime, "/");
        else if (value.GetType() == typeof(int)) r = Convert.ToInt32(value).ToString();
        else if (value.GetType() == typeof(uint)) { uint u = Convert.ToUInt32(value); r = u > 0? u.ToString() : ""; }
        else r = Convert.ToString(value);
        return r;
    }
    /// <summary>
    /// Reads the current date and its type through GetDateMember, shows AskDate, and pushes the
    /// chosen date through SetDateMember. The button text is redrawn only when that handler clears
    /// Cancel. Because Cancel starts true, the button keeps its old text when no SetDateMember
    /// handler is subscribed.
    /// </summary>
    void DateButton_Click(object sender, EventArgs e) {
        if (ReadOnly) return;
        Button b = sender as Button;        
        if (b != null) {
            CellLayoutFormat c = b.Tag as CellLayoutFormat;
            if (c != null && c.Member.Length > 0) {
                if (c.Type == "date") {
                    GetDateArgs a = new GetDateArgs();
                    a.Member = c.Member;
                    if (GetDateMember != null) {
                        GetDateMember(this, a);
                    }
                    AskDate f = new AskDate();
                    // An empty choice is offered when the getter reports DTime or leaves the type
                    // unset, which is the default.
                    if (a.type == typeof(DTime) || a.type == null) {
                        f.UseEmpty = true;
                    }
					// With no current date, the dialog opens at the current time.
					f.Date = a.date == null? DTime.Now: a.date;
                    if (f.ShowDialog() == DialogResult.OK) {
                        SetDateArgs arg = new SetDateArgs();
                        arg.Member = c.Member;
                        arg.NewValue = f.Date;
                        if (SetDateMember != null) {
                            SetDateMember(this, arg);
                            if (Updated != null) Updated();
                        }
                        // Cancel defaults to true, so a handler must set it to false to accept the
                        // new date.
                        if (!arg.Cancel) {
                            FillDateButton(arg.NewValue, b);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Get handlers receive a Member name in their args and fill in Value, date or Items. Set
    /// handlers receive NewValue and clear Cancel to accept it.
    /// </summary>
    public event SetDateEvent SetDateMember = null;
    public event GetDateEvent GetDateMember = null;
    public event GetTextEvent GetTextMember = null;
    public event GetValueEvent GetValueMember = null;
    public event GetIdListEvent GetIdListMember = null;
    public event GetItemsEvent GetItemsMember = null;
    public event SetValueEvent SetValueMember = null;
    public event SetIdListEvent SetIdListMember = null;
    public event GetValueEvent GetComboIndex = null;

    /// <summary>
    /// When two controls share a name, the first one registered wins. Later ones reach only
    /// controls_.
    /// </summary>
    Dictionary<string, Control> namedControls_ = new Dictionary<string, Control>();
    /// <summary>
    /// Holds every registered control in registration order, including those from nested tables.
    /// FillMembers and GetControls walk this list.
    /// </summary>
    List<Control> controls_ = new List<Control>();
    /// <summary>
    /// Null controls are ignored. Duplicates are not checked, so registering a control twice makes
    /// FillMembers fill it twice.
    /// </summary>
    public void set(Control c) {
        if (c != null) {
            controls_.Add(c);
        }
    }
    /// <summary>
    /// The name must be non-null. An empty or already used name skips the dictionary, but the
    /// control is still added to controls_.
    /// </summary>
    public void set(string name, Control c) {
        if (name.Length > 0 && c != null && !namedControls_.ContainsKey(name)) {
            namedControls_.Add(name, c);
        }
        set(c);
    }
    /// <summary>
    /// Returns null for an unknown name. The key itself must not be null, because Dictionary
    /// rejects null keys.
    /// </summary>
    public Control get(string key) {
        if (namedControls_.ContainsKey(key)) return namedControls_[key];
        return null;
    }
    /// <summary>
    /// Only controls tagged with a CellLayoutFormat are returned. An empty prefix matches all of
    /// them.
    /// </summary>
    public List<Control> GetControls(string startWith) {
        List<Control> lst = new List<Control>();
        foreach(Control c in controls_) {
            CellLayoutFormat f = c.Tag as CellLayoutFormat;
            if (f != null) {
                if (startWith == "" || f.Member.StartsWith(startWith)) {
                    lst.Add(c);
                }
            }
        }
        return lst;
    }
    public bool FillMembers() { return FillMembers(""); }
    /// <summary>
    /// Visits every tagged control with a non-empty Member, optionally limited to members starting
    /// with startWith, and fills it according to its Type. Any exception stops the walk and returns
    /// false, so controls already visited stay filled and later ones are untouched. The change
    /// handlers pass "member." to refresh dependents: a change to "Country" refreshes
    /// "Country.Region" but not "CountryCode".
    /// </summary>
    public bool FillMembers(string startWith) {
        try {
            foreach(Control c in controls_) {
                CellLayoutFormat f = c.Tag as CellLayoutFormat;
                if (f != null) {
                    if (f.Member.Length > 0) {
                        if (startWith.Length > 0 && !f.Member.StartsWith(startWith)) continue;
                        if (f.Type == "checklist") {
                            CheckedListBox clb = c as CheckedListBox;
                            // An empty Items string means the list comes from GetItemsMember and
                            // is bound as DataSource. A non-empty one means Make already loaded
                            // the items from a query.
                            if (f.Items == "") {
                                GetItemsArgs ga = new GetItemsArgs();
                                ga.Member = f.Member;
                                if (GetItemsMember != null) GetItemsMember(this, ga);
                                clb.DataSource = ga.Items;
                                if (f.Mask.Length > 0) clb.DisplayMember = f.Mask;
                            }
                            GetIdListArgs a = new GetIdListArgs();
                            a.Member = f.Member;
                            // GetIdListMember and GetValueMember are raised here without a null
                            // check, so checklist, listbox, charbutton and button cells need
                            // subscribers. Otherwise the exception ends the fill with false.
                            GetIdListMember(this, a);
                            FillCheckedListBox(a.Value, clb);
                        }
                        else if (f.Type == "listbox") {
                            GetValueArgs a = new GetValueArgs();
                            a.Member = f.Member;
                            GetValueMember(this, a);
                            ListBox l = c as ListBox;
                            FillListBox(a.Value, l);
                        }
                        else if (f.Type == "date") {
                            GetDateArgs a = new GetDateArgs();
                            a.Member = f.Member;
                            if (GetDateMember != null) GetDateMember(this, a);
                            FillDateButton(a.date, c as Button);
                        }
                        else if (f.Type == "charbutton") {
                            GetValueArgs a = new GetValueArgs();
                            a.Member = f.Member;
                            GetValueMember(this, a);
                            (c as Button).Text = a.Value == null? " ": (string)a.Value;
                        }
                        else if (f.Type == "button") {
                            GetValueArgs a = new GetValueArgs();
                            a.Member = f.Member;
                            GetValueMember(this, a);
                            Button b = c as Button;
                            FillButtonText(a.Value, b);
                        }
                        else if (f.Type == "hinttext") {
                            ComboBox cb = c as ComboBox;
                            GetItemsArgs i = new GetItemsArgs();
                            i.Member = f.Member;
                            if (GetItemsMember != null) GetItemsMember(this, i);
                            // если кол-во записей не равно 0 и элемент 0 равняется пустому, не вставлять элемент 0
                            // это нужно для того, чтобы при сохранении элемента <option value=''> .. SAVE
                            // после обновления ничего не изменилось и элемент остался пустым,
                            // а не заполнился первым значением.
                            if (i.Items.Count == 0 || !Equals(i.Items[0], "")) i.Items.Insert(0, "");
                            // The blank is inserted before binding, so it becomes the first list
                            // entry. Items must be non-null here; if no handler assigns it, the
                            // fill stops with false.
                            cb.DataSource = i.Items;
                            GetValueArgs arg = new GetValueArgs();
                            arg.Member = f.Member;
                            if (GetValueMember != null) GetValueMember(this, arg);
                            // Text is set after binding. With the DropDown style, a value missing
                            // from the list can still be shown.
                            FillText(arg.Value, cb);
                        }
                        else if (f.Type == "text") {
                            GetValueArgs a = new GetValueArgs();
                            a.Member = f.Member;
                            if (GetValueMember != null) GetValueMember(this, a);
                            TextBox te = c as TextBox;
                            FillText(a.Value, te);
                        }
                        else if (f.Type == "mask") {
                            GetValueArgs a = new GetValueArgs();
                            a.Member = f.Member;
                            if (GetValueMember != null) GetValueMember(this, a);
                            (c as MaskedTextBox).Text = a.Value == null? "": (string)a.Value;
                        }
                        else if (f.Type == "combo") {
                            GetValueArgs a = new GetValueArgs();
                            a.Member = f.Member;
                            if (GetValueMember != null) GetValueMember(this, a);
                            ComboBox cb = c as ComboBox;
                            // Null is treated as id 0, the id Make gives the blank first entry of
                            // query-loaded combos.
                            uint i = a.Value == null? 0: Convert.ToUInt32(a.Value);
                            int j = DictItem.IndexOf(i, cb);
                            // Changing SelectedIndex raises SelectedIndexChanged, so on an
                            // editable combo Combo_SelectedIndexChanged pushes the value back
                            // through SetValueMember during the fill.
                            cb.SelectedIndex = j;
                        }
                        else if (f.Type == "radio") {
                            GetValueArgs a = new GetValueArgs();
                            string member = f.Member;
                            // A member such as "Kind:2" is split into member "Kind" and code 2.
                            // Without a colon, the code is 1. The text after the colon must parse
                            // as a uint, or the fill stops with false.
                            uint code = 1;
                            if (member.Contains(":")) {
                                code = Convert.ToUInt32(member.Substring(member.IndexOf(":") + 1));
                                member = member.Substring(0, member.IndexOf(":"));
                            }
                            a.Member = member;
                            // Unlike the other cells, the control itself is passed as sender here
                            // and for checkboxes, not the table.
                            if (GetValueMember != null) GetValueMember(c, a);
                            RadioButton r = c as RadioButton;
                            if (a.Value == null) {
                                r.Checked = false;
                            }
                            else if (a.Value.GetType() == typeof(Boolean)) {
                                r.Checked = (Boolean)a.Value;
                            }
                            else {
                                // A numeric value checks the button only when it equals the code.
                                // Example: value 2 checks the "Kind:2" button and leaves "Kind:1"
                                // unchecked.
                                r.Checked = Convert.ToUInt32(a.Value) == code;
                            }
                        }
                        else if (f.Type == "checkbox") {
                            GetValueArgs a = new GetValueArgs();
                            a.Member = f.Member;
                            // Setting Checked on an editable checkbox raises CheckedChanged, which
                            // pushes the value straight back through Checkbox_Changed.
                            if (GetValueMember != null) GetValueMember(c, a);
                            CheckBox r = c as CheckBox;
                            if (a.Value == null) {
                                r.Checked = false;
                            }
                            else if (a.Value.GetType() == typeof(Boolean)) {
                                r.Checked = (Boolean)a.Value;
                            }
                            else if (a.Value.GetType() == typeof(uint)) {
                                // Only the values 1u and 1 check the box; any other number
                                // unchecks it. Checkbox_Changed writes uint 1 or 0, so that round
                                // trip is consistent.
                                r.Checked = (uint)a.Value == 1;
                            }
                            else if (a.Value.GetType() == typeof(int)) {
                                r.Checked = (int)a.Value == 1;
                            }
                            else {
                                r.Checked = (a.Value == ((object) 1));
                            }
                        }
                    }
                }
            }
        } catch (Exception) { return false; }
        return true;
    }

    /// <summary>
    /// Cancel starts true, so a setter that does not clear it leaves the control showing its old
    /// value.
    /// </summary>
    public class SetDateArgs: EventArgs { 
		public string Member;
		public DTime NewValue;
        public bool Cancel = true;
	}
    public class GetDateArgs: EventArgs {
		public string Member = "";
        /// <summary>
        /// This stays null unless the handler sets it. Null and DTime both let AskDate offer an
        /// empty date.
        /// </summary>
        public Type type;
		public DTime date = null;
	}
	public class GetTextArgs: EventArgs {
		public string Member = "";
        public string Text = "";
	}
	public class SetValueArgs: EventArgs {
		public string Member;
		public object NewValue;
        public bool Cancel = true;
	}
    public class SetIdListArgs: EventArgs {
        public string Member;
        public List<uint> NewValue = new List<uint>();
        public bool Cancel = true;
    }
	public class GetItemsArgs: EventArgs {
		public string Member = "";
		/// <summary>
		/// This is null unless a handler assigns it. Hinttext cells need a list here; checklist
		/// cells bind whatever is given.
		/// </summary>
		public List<object> Items = null;
	}
	public class GetValueArgs: EventArgs {
		public string Member = "";
		public object Value = null;
	}
    public class GetIdListArgs: EventArgs {
		public string Member = "";
		/// <summary>
		/// Defaults to an empty list, so a handler that sets nothing leaves every item unchecked.
		/// </summary>
		public List<uint> Value = new List<uint>();
	}

    // events
    public delegate void GetDateEvent(object sender, GetDateArgs e);
    public delegate void GetTextEvent(object sender, GetTextArgs e);
    public delegate void UpdatedEventType();
    public delegate void SetDateEvent(object sender, SetDateArgs e);
    public delegate void GetValueEvent(object sender, GetValueArgs e);
    public delegate void GetIdListEvent(object sender, GetIdListArgs e);
    public delegate void GetItemsEvent(object sender, GetItemsArgs e);
    public delegate void SetValueEvent(object sender, SetValueArgs e);
    public delegate void SetIdListEvent(object sender, SetIdListArgs e);
    public delegate void ClickButton(object sender, ClickButtonArgs e);

    /// <summary>
    /// A ClickButtonMember handler supplies NewValue (for instance from its own dialog) and clears
    /// Cancel to have Button_Click forward it to SetValueMember.
    /// </summary>
    public class ClickButtonArgs: EventArgs {
        public string Member;
		public object NewValue;
        public bool Cancel = true;
    }
    public event ClickButton ClickButtonMember;

    /// <summary>
    /// Lays out format row by row. Each cell's control goes at (col, row) with its spans, and
    /// ColumnCount and RowCount grow to fit. col advances by ColSpan even for unknown types, which
    /// create nothing. Type is matched in lower case here, while FillMembers compares Type exactly.
    /// "table" cells recurse into a nested panel using the same conn and the same registries. The
    /// method returns false only when a nested Make does.
    /// </summary>
    public bool Make(TableLayoutFormat format, TableLayoutPanel layout, IDbConnection conn) {
        int row = 0;
        layout.Padding = new Padding(0);
        foreach(RowLayoutFormat rf in format.Rows) {
            int col = 0;
            foreach(CellLayoutFormat cf in rf.Cells) {
                // Example: a cell at col 2 with ColSpan 3 needs at least 5 columns.
                if (layout.ColumnCount < col + cf.ColSpan) {
                    layout.ColumnCount = col + cf.ColSpan;
                }
                if (layout.RowCount < row + cf.RowSpan) {
                    layout.RowCount = row + cf.RowSpan;
                }
                while (layout.RowStyles.Count < layout.RowCount) layout.RowStyles.Add(new RowStyle());
                layout.RowStyles[row].SizeType = SizeType.AutoSize;
                Control toAdd = null;
                switch(cf.Type.ToLower()) {
                    case "label":
                    {
                        Label l = new Label();
                        l.Text = cf.Text;
                        l.Dock=DockStyle.Fill;
                        l.AutoSize = true;
                        l.TextAlign = ContentAlignment.MiddleLeft;
                        toAdd = l;
                        if (cf.Align == "center") {
                            l.TextAlign = ContentAlignment.MiddleCenter;
                        }
                        else if (cf.Align == "right") {
                            l.TextAlign = ContentAlignment.MiddleRight;
                        }
                    }
                    break;
                    case "list":
                    {   
                        ListBox l = new ListBox();
                        l.Dock=DockStyle.Fill;
                        toAdd = l;
                    }
                    break;
                    case "hinttext":
                    {
                        ComboBox c = new ComboBox();
                        c.DropDownStyle = ComboBoxStyle.DropDown;
                        c.Dock = DockStyle.Fill;
                        toAdd = c;
                        if (cf.Length > 0) {
                            c.MaxLength = cf.Length;
                        }
                        // Editing is blocked by a "readonly" style or by ReadOnly. Handlers are
                        // attached only when the cell has a Member.
                        if (cf.Style.Contains("readonly") || ReadOnly) {
                            c.Enabled = false;
                        }
                        else if (cf.Member.Length > 0) {
                            if (!ReadOnly) {
                                // Values are pushed when focus leaves the control and when Enter
                                // is released.
                                c.Leave += new EventHandler(TextField_Changed);
                                c.KeyUp += new KeyEventHandler(TextField_KeyUp);
                            }
                        }
                    }
                    break;
                    case "text":
                    {
                        TextBox t = new TextBox();
                        // Style is matched by substring, so any style text containing "multi"
                        // makes the box multiline.
                        t.Multiline=cf.Style.Contains("multi");
                        t.Dock = DockStyle.Fill;
                        toAdd = t;
                        if (cf.Length > 0) {
                            t.MaxLength = cf.Length;
                        }
                        if (cf.Style.Contains("readonly") || ReadOnly) {
                            t.ReadOnly = true;
                        }
                        else if (cf.Member.Length > 0) {
                            if (!ReadOnly) {
                                t.Leave += new EventHandler(TextField_Changed);
                                t.KeyUp += new KeyEventHandler(TextField_KeyUp);
                            }
                        }
                    }
                    break;
                    case "mask":
                    {
                        MaskedTextBox t = new MaskedTextBox();
                        t.Mask=cf.Mask;
                        t.Dock = DockStyle.Fill;
                        toAdd = t;
                        if (cf.Length > 0) {
                            t.MaxLength = cf.Length;
                        }
                        if (cf.Style.Contains("readonly") || ReadOnly) {
                            t.ReadOnly = true;
                        }
                        else if (cf.Member.Length > 0) {
                            if (!ReadOnly) {
                                t.Leave += new EventHandler(MaskedTextField_Changed);
                                t.KeyUp += new KeyEventHandler(MaskedTextField_KeyUp);
                            }
                        }
                    }
                    break;
                    case "checkbox":
                    {
                        CheckBox cb = new CheckBox();
                        cb.Dock=DockStyle.Fill;
                        cb.Text = cf.Text;
                        cb.AutoSize = true;
                        toAdd = cb;
                        {
                            // The checkbox handler does not depend on Member being non-empty,
                            // unlike the text cells. Checkbox_Changed only tests Member for null.
                            if (!ReadOnly && !cf.Style.Contains("readonly")) {
                                cb.CheckedChanged += new EventHandler(Checkbox_Changed);
                            }
                        }
                        cb.Enabled = !ReadOnly && !cf.Style.Contains("readonly");
                    }
                    break;
                    case "radio":
                    {
                        RadioButton cb = new RadioButton();
                        cb.Dock=DockStyle.Fill;
                        cb.Text = cf.Text;
                        cb.AutoSize = true;
                        toAdd = cb;
                        // Radio buttons ignore the "readonly" style. Only ReadOnly stops their
                        // handler from being attached.
                        if (!ReadOnly) {
                            cb.CheckedChanged += new EventHandler(RadioButton_Changed);
                        }
                    }
                    break;
                    case "checklist":
                    {
                        CheckedListBox c = new CheckedListBox();
                        c.MultiColumn=true;
                        c.Dock=DockStyle.Fill;
                        toAdd = c;
                        if (cf.Style.Contains("onecol")) c.MultiColumn = false;
                        if (cf.Key.Length > 0) c.ValueMember = cf.Key;
                        if (cf.Mask.Length > 0) c.DisplayMember = cf.Mask;
                        if (cf.Member.Length > 0) {
                            if (!ReadOnly) {
                                c.ItemCheck += new ItemCheckEventHandler(CheckList_ItemCheck);
                            }
                        }
                        // An Items value of "query:" plus SQL runs that SQL on conn and loads the
                        // rows as DictItem. Any other non-empty Items adds nothing here, but it
                        // still makes FillMembers skip GetItemsMember.
                        if (cf.Items.Length > 0) {
                            if (cf.Items.StartsWith("query:")) {
                                // 6 is the length of the "query:" prefix.
                                string query = cf.Items.Substring(6);
                                DBItem<DictItem>.List_t lst = new DBItem<DictItem>.List_t();
                                DBItem<DictItem>.LoadList(DB.QueryCommand(query, conn, null), lst);
                                c.Items.AddRange(lst.ToArray());
                            }
                        }
                    }
                    break;
                    case "combo":
                    {
                        ComboBox cb = new ComboBox();
                        cb.DropDownStyle=ComboBoxStyle.DropDownList;
                        cb.Dock=DockStyle.Fill;
                        toAdd = cb;
                        if (cf.Key.Length > 0) cb.ValueMember = cf.Key;
                        if (cf.Mask.Length > 0) cb.DisplayMember = cf.Mask;
                        if (cf.Member.Length > 0) {
                            if (!ReadOnly) {
                                cb.SelectedIndexChanged += new EventHandler(Combo_SelectedIndexChanged);
                            }
                        }
                        if (cf.Items.Length > 0) {
                            if (cf.Items.StartsWith("query:")) {
                                string query = cf.Items.Substring(6);
                                DBItem<DictItem>.List_t lst = new DBItem<DictItem>.List_t();
                                // The blank entry with id 0 comes first, so an unset value has an
                                // entry to select. FillMembers maps a null value to that id.
                                lst.Add(DictItem.Special(0, ""));
                                DBItem<DictItem>.LoadList(DB.QueryCommand(query, conn, null), lst);
                                cb.Items.AddRange(lst.ToArray());
                            }
                        }
                    }
                    break;
                    case "listbox":
                    {
                        ListBox t = new ListBox();
                        t.Dock = DockStyle.Fill;
                        toAdd = t;
                        if (cf.Key.Length > 0) t.ValueMember = cf.Key;
                        if (cf.Mask.Length > 0) t.DisplayMember = cf.Mask;
                        if (cf.Member.Length > 0) {
                            if (!cf.Style.Contains("readonly") && !ReadOnly) {
                                // A double-click on a listbox goes through the same two-step path
                                // as a button click.
                                t.DoubleClick += new EventHandler(Button_Click);
                            }
                        }
                    }
                    break;
                    case "table":
                    {
                        GroupBox outer = new GroupBox();
                        outer.Dock = DockStyle.Fill;
                        outer.AutoSize = true;
                        outer.Padding = new Padding(5,0,5,5);
                        TableLayoutPanel t = new TableLayoutPanel();
                        outer.Controls.Add(t);
                        t.Dock = DockStyle.Top;
                        t.AutoSize = true;
                        if (cf.Mask.Length > 0) {
                            outer.Text = cf.Mask;
                        }
                        set(cf.Name, t);
                        toAdd = outer;
                        if (cf.Autosize.Length > 0) {
                            outer.AutoSize = true;
                            if (cf.Autosize == "shrink") outer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        }
                        // Nested cells are registered in this same table's lists, so FillMembers
                        // fills them too. On failure, the controls already added stay in place.
                        if (!Make(cf.Table, t, conn)) {
                            return false;
                        }
                    }
                    break;
                    case "date":
                    {
                        Button b = new Button();
                        b.Dock=DockStyle.Fill;
                        // This Tag is overwritten with cf below, which DateButton_Click relies
                        // on.
                        b.Tag = cf.Member;
                        toAdd = b;
                        if (cf.Autosize.Length > 0) {
                            b.AutoSize = true;
                            if (cf.Autosize == "shrink") b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        }
                        if (cf.Member.Length > 0) {
                            if (!cf.Style.Contains("readonly") && !ReadOnly) {
                                b.Click += new EventHandler(DateButton_Click);
                            }
                        }
                    }
                    break;
                    case "button":
                    {
                        Button b = new Button();
                        b.Dock=DockStyle.Fill;
                        // Mask serves as the button caption. For cells with a Member, FillMembers
                        // later replaces it with the value text.
                        if (cf.Mask.Length > 0) {
                            b.Text = cf.Mask;
                        }
                        toAdd = b;
                        if (cf.Autosize.Length > 0) {
                            b.AutoSize = true;
                            if (cf.Autosize == "shrink") b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        }
                        if (cf.Member.Length > 0) {
                            if (!cf.Style.Contains("readonly") && !ReadOnly) {
                                b.Click += new EventHandler(Button_Click);
                            }
                        }
                    }
                    break;
                    case "charbutton":
                    {
                        Button b = new Button();
                        b.Dock=DockStyle.Fill;
                        toAdd = b;
                        if (cf.Autosize.Length > 0) {
                            b.AutoSize = true;
                            if (cf.Autosize == "shrink") b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        }
                        // The click is wired even without a Member. CharButton_Click then only
                        // cycles the text on screen.
                        if (!ReadOnly) {
                            b.Click += new EventHandler(CharButton_Click);
                        }
                    }
                    break;
                }
                if (toAdd != null) {
                    // Every created control gets its cell format as Tag, overwriting earlier tags.
                    // All handlers and FillMembers read it back from there.
                    toAdd.Tag = cf;
                    set(cf.Name, toAdd);
                    layout.Controls.Add(toAdd, col, row);
                    layout.SetColumnSpan(toAdd, cf.ColSpan);
                    layout.SetRowSpan(toAdd, cf.RowSpan);
                    // Equal minimum and maximum sizes pin the control's width. The column's
                    // Absolute style set below is reset to AutoSize by AutoSizeColumns at the end
                    // of Make, so the pinned control size is what holds the width.
                    if (cf.Width > 0) {
                        toAdd.MaximumSize = new Size(cf.Width, toAdd.MaximumSize.Height);
                        toAdd.MinimumSize = new Size(cf.Width, toAdd.MinimumSize.Height);
                        while (layout.ColumnStyles.Count < layout.ColumnCount) {
                            layout.ColumnStyles.Add(new ColumnStyle());
                        }
                        layout.ColumnStyles[col].SizeType = SizeType.Absolute;
                        layout.ColumnStyles[col].Width = cf.Width;
                    }
                    if (cf.Height > 0) {
                        toAdd.MaximumSize = new Size(toAdd.MaximumSize.Width, cf.Height);
                        toAdd.MinimumSize = new Size(toAdd.MinimumSize.Width, cf.Height);
                    }
                    // Hidden controls are still registered and still filled by FillMembers.
                    if (cf.Style.Contains("hidden")) {
                        toAdd.Visible = false;
                    }
                }
                col += cf.ColSpan;
            }
            row++;
        }
        AutoSizeColumns(layout);
        return true;
    }

    /// <summary>
    /// ItemCheck fires before the state changes, so the item being toggled is read from e.NewValue
    /// and the others from GetItemChecked. Example: items with ids 3, 5 and 8, with 3 already
    /// checked. Checking 8 sends [3, 8]. Only IIdItem items contribute ids. When the handler
    /// accepts, dependent "member." fields are refreshed.
    /// </summary>
    private void CheckList_ItemCheck(object sender, ItemCheckEventArgs e) {
        CheckedListBox l = sender as CheckedListBox;
        if (l != null) {
            CellLayoutFormat f = l.Tag as CellLayoutFormat;
            if (f != null && f.Member != null) {
                SetIdListArgs arg = new SetIdListArgs();
                arg.Member = f.Member;
                List<uint> li = new List<uint>();
                for(int i = 0; i < l.Items.Count; i++) {
                    bool ch = e.Index == i? e.NewValue == CheckState.Checked: l.GetItemChecked(i);
                    if (ch) {
                        IIdItem item = l.Items[i] as IIdItem;
                        if (item != null) {
                            li.Add(item.Id);
                        }
                    }
                }
                arg.NewValue = li;
                if (SetIdListMember != null) {
                    SetIdListMember(this, arg);
                    if (Updated != null) Updated();
                    if (!arg.Cancel) {
                        FillMembers(arg.Member + ".");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles button clicks and listbox double-clicks in two steps. First, ClickButtonMember must
    /// produce a value and clear Cancel. Second, SetValueMember must accept it before the control
    /// is redrawn. Updated can fire once after each step. Without a ClickButtonMember subscriber,
    /// a.Cancel stays true and nothing happens.
    /// </summary>
    private void Button_Click(object sender, EventArgs e) {
        Control b = sender as Control;
        if (ReadOnly) return;
        if (b != null) {
            CellLayoutFormat f = b.Tag as CellLayoutFormat;
            if (f != null && f.Member.Length > 0) {
                    ClickButtonArgs a = new ClickButtonArgs();
                    a.Member = f.Member;
                    if (ClickButtonMember != null) {
                        ClickButtonMember(this, a);
                        if (Updated != null) Updated();
                    }
                    if (!a.Cancel) {
                        SetValueArgs arg = new SetValueArgs();
                        arg.Member = f.Member;
                        arg.NewValue = a.NewValue;
                        if (SetValueMember != null) {
                            SetValueMember(this, arg);
                            if (Updated != null) Updated();
                        }
                        if (!arg.Cancel) {
                            if (f.Type == "button") {
                                FillButtonText(arg.NewValue, b as Button);
                            }
                            else if (f.Type == "listbox") {
                                FillListBox(arg.NewValue, b as ListBox);
                            }
                        }
                    }
            }
        }
    }

    /// <summary>
    /// Cycles the button through the characters of Items: blank goes to the first, the last goes
    /// back to blank, and any other goes to the next. Example with Items "ABC": " " becomes "A",
    /// then "B", then "C", then " ". Text that is not found in Items stays unchanged, and an empty
    /// Items never changes the text.
    /// </summary>
    private void CharButton_Click(object sender, EventArgs e) {
        if (ReadOnly) return;
        Button b = sender as Button;
        if (b != null) {
            CellLayoutFormat f = b.Tag as CellLayoutFormat;
            if (f != null) {
                string text = b.Text;
                if (f.Items.Length > 0) {
                    if (b.Text.Length == 0 || b.Text == " ") {
                        text = f.Items.Substring(0,1);
                    }
                    else if (b.Text == f.Items.Substring(f.Items.Length-1,1)) {
                        text = " ";
                    }
                    else {
                        int index = f.Items.IndexOf(b.Text);
                        if (index >= 0) {
                            text = f.Items.Substring(index+1, 1);
                        }
                    }
                }
                if (f.Member.Length > 0) {
                    SetValueArgs arg = new SetValueArgs();
                    arg.Member = f.Member;
                    arg.NewValue = text;
                    if (SetValueMember != null) {
                        SetValueMember(this, arg);
                        if (Updated != null) Updated();
                        // With a Member, the new character is shown only after the setter accepts
                        // it. With no setter subscribed, the button keeps its old text.
                        if (!arg.Cancel) {
                            b.Text = text; // if DB updated, then refresh
                        }
                    }
                }
                else {
                    b.Text = text;  // if custom view, just update view
                }
            }
        }
    }

    private void Checkbox_Changed(object sender, EventArgs e) {
        CheckBox c = sender as CheckBox;
        if (c != null) {
            CellLayoutFormat f = c.Tag as CellLayoutFormat;
            if (f != null && f.Member != null) {
                SetValueArgs arg = new SetValueArgs();
                arg.Member = f.Member;
                // Writes uint 1 or 0, which is the form FillMembers' uint branch reads back.
                // Cancel is not checked and nothing is redrawn.
                arg.NewValue = (uint)(c.Checked? 1: 0);
                    if (SetValueMember != null) {
                        SetValueMember(this, arg);
                        if (Updated != null) Updated();
                    }
            }
        }
    }

    /// <summary>
    /// Unchecking a sibling also raises CheckedChanged, but only the newly checked button pushes,
    /// so a group writes one value per change. The "member:code" split matches FillMembers, and
    /// since Checked is true here the value sent is always the code.
    /// </summary>
    private void RadioButton_Changed(object sender, EventArgs e) {
        RadioButton c = sender as RadioButton;
        if (c != null) {
            CellLayoutFormat f = c.Tag as CellLayoutFormat;
            if (f != null && f.Member != null) {
                if (c.Checked) {
                    string member = f.Member;
                    uint code = 1;
                    if (member.Contains(":")) {
                        code = Convert.ToUInt32(member.Substring(member.IndexOf(":") + 1));
                        member = member.Substring(0, member.IndexOf(":"));
                    }
                    SetValueArgs arg = new SetValueArgs();
                    arg.Member = member;
                    arg.NewValue = (uint)(c.Checked? code: 0);
                    if (SetValueMember != null) {
                        SetValueMember(this, arg);
                        if (Updated != null) Updated();
                    }
                }
            }
        }
    }

    private void Combo_SelectedIndexChanged(object sender, EventArgs e) {
        ComboBox c = sender as ComboBox;
        if (c != null) {
            CellLayoutFormat f = c.Tag as CellLayoutFormat;
            if (f != null && f.Member != null) {
                SetValueArgs arg = new SetValueArgs();
                arg.Member = f.Member;
                // The selected index is turned into an item id by DictItem.IdOf. When the setter
                // accepts, dependent "member." fields are refreshed.
                arg.NewValue = DictItem.IdOf(c.SelectedIndex, c);
                if (SetValueMember != null) {
                    SetValueMember(this, arg);
                    if (Updated != null) Updated();
                    if (!arg.Cancel) {
                        FillMembers(arg.Member + ".");
                    }
                }
            }
        }
    }

        /// <summary>
        /// Shared setter for the text-like cells. It ignores Cancel and never redraws, so the
        /// control keeps whatever the user typed.
        /// </summary>
        void ValueChanged(object value, object tag) {
            CellLayoutFormat f = tag as CellLayoutFormat;
            if (f != null && f.Member != null) {
                SetValueArgs arg = new SetValueArgs();
                arg.Member = f.Member;
                arg.NewValue = value;
                if (SetValueMember != null) {
                    SetValueMember(this, arg);
                    if (Updated != null) Updated();
                }
            }
        }
        private void TextField_KeyUp(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return) {
                TextBox c = sender as TextBox;
                if (c != null) {
                    ValueChanged(c.Text, c.Tag);
                    // Updating the baseline after Enter stops the following Leave from pushing the
                    // same text a second time.
                    textboxValues_[c] = c.Text;
                }
                else {
                    ComboBox cb = sender as ComboBox;
                    if (cb != null) {
                        ValueChanged(cb.Text, cb.Tag);
                    }
                }
            }
        }

        /// <summary>
        /// Masked boxes push on Enter. They keep no baseline, so their next Leave pushes again.
        /// </summary>
        private void MaskedTextField_KeyUp(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return) {
                MaskedTextBox c = sender as MaskedTextBox;
                ValueChanged(c.Text, c.Tag);
            }
        }

        private void TextField_Changed(object sender, EventArgs e) {
            TextBox c = sender as TextBox;
            if (c != null) {
                // A box that has no baseline yet, or whose text differs from it, pushes and
                // records the new baseline. Combos take the else branch and always push.
                if (!textboxValues_.ContainsKey(c) || textboxValues_[c] != c.Text) {
                    ValueChanged(c.Text, c.Tag);
                    textboxValues_[c] = c.Text;
                }
            }
            else {
                ComboBox cb = sender as ComboBox;
                if (cb != null) {
                    ValueChanged(cb.Text, cb.Tag);
                }
            }
        }

        private void MaskedTextField_Changed(object sender, EventArgs e) {
            MaskedTextBox c = sender as MaskedTextBox;
            ValueChanged(c.Text, c.Tag);
        }

    /// <summary>
    /// Pads ColumnStyles to ColumnCount, then switches every column to AutoSize. This replaces any
    /// Absolute widths set earlier.
    /// </summary>
    public static void AutoSizeColumns(TableLayoutPanel table) {
        while (table.ColumnStyles.Count < table.ColumnCount) table.ColumnStyles.Add(new ColumnStyle());
        for(int i = 0; i < table.ColumnCount; i++) {
                table.ColumnStyles[i].SizeType = SizeType.AutoSize;
        }
    }
    /// <summary>
    /// Unlike "label" cells from Make, this label is not auto-sized or aligned, is not tagged and
    /// is not registered, so FillMembers never touches it.
    /// </summary>
    public static Label CreateLabel(TableLayoutPanel p, string text, int col, int row) {
        Label l = new Label();
        l.Text = text;
        l.Dock=DockStyle.Fill;
        p.Controls.Add(l, col, row);
        return l;
    }
}
}
