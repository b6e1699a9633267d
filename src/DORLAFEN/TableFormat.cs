/*
 * Describes how tables and forms are displayed. TableFormat holds per-field metadata for one table
 * (titles, labels, masks, lengths, types, not-null flags) and selects which reader columns to use.
 * TableLayoutFormat, RowLayoutFormat and CellLayoutFormat form a tree read from HTML-like XML made
 * of TABLE, TR and TD elements, where a TD of type table nests another TableLayoutFormat. The
 * three LoadXml methods share one XmlTextReader positioned on their start element, and each
 * consumes it up to its own end so the caller can continue from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.IO.Compression;

namespace DORLAFEN
{
    public class TableFormat
    {
        /// <summary>
        /// Field types recorded through the FieldTypes dictionary.
        /// </summary>
        public enum Type
        {
            Unknown,
            Integer,
            String,
            Text,
            DateTime,
            Boolean,
            Double
        };
        private string name_ = "";
        private string title_ = "";
        /// <summary>
        /// Null means every reader column is used; see FieldList.
        /// </summary>
        private List<string> usedFields_ = null;
        /// <summary>
        /// Names that FieldList removes from the list of used columns.
        /// </summary>
        private List<string> unUsedFields_ = null;
        private Dictionary<string, string> masks_ = new Dictionary<string, string>();
        private Dictionary<string, string> titles_ = new Dictionary<string, string>();
        /// <summary>
        /// A field may carry several labels; its list is created on the first AddFieldLabel.
        /// </summary>
        private Dictionary<string, List<string>> labels_ = new Dictionary<string, List<string>>();
        private Dictionary<string, uint> lengths_ = new Dictionary<string, uint>();
        private Dictionary<string, Type> types_ = new Dictionary<string, Type>();
        /// <summary>
        /// SetNotNullField keeps this list free of duplicates.
        /// </summary>
        private List<string> notnull_ = new List<string>();

        public TableFormat(string name, string title)
        {
            name_ = name;
            title_ = title;
        }

        public string Name
        {
            get { return name_; }
            set { name_ = value; }
        }
        public string Title
        {
            get { return title_; }
            set { title_ = value; }
        }
         public List<string> UsedFields
        {
            get { return usedFields_; }
            set { usedFields_ = value; }
        }
        public List<string> UnUsedFields
        {
            get { return unUsedFields_; }
            set { unUsedFields_ = value; }
        }
        /// <summary>
        /// Returns the live dictionary, so callers add masks to it directly; FieldLengths and
        /// FieldTypes work the same way.
        /// </summary>
        public Dictionary<string, string> FieldMasks
        {
            get { return masks_; }
        }
        public void SetFieldTitle(string name, string title)
        {
            titles_[name] = title;
        }
        /// <summary>
        /// Null for a field with no title set.
        /// </summary>
        public string FieldTitle(string name)
        {
            return titles_.ContainsKey(name) ? titles_[name] : null;
        }
        public bool ContainFieldLabel(string name, string label)
        {
            return labels_.ContainsKey(name) && labels_[name].Contains(label);
        }
        public List<string> FieldLabels(string name)
        {
            return labels_.ContainsKey(name) ? labels_[name] : null;
        }
        /// <summary>
        /// Adding the same label twice stores it twice; ContainFieldLabel still finds it.
        /// </summary>
        public void AddFieldLabel(string name, string label)
        {
            if (!labels_.ContainsKey(name))
                labels_[name] = new List<string>();
            labels_[name].Add(label);
        }
        public Dictionary<string, uint> FieldLengths
        {
            get { return lengths_; }
        }
        public Dictionary<string, Type> FieldTypes
        {
            get { return types_; }
        }
        public void SetNotNullField(string name)
        {
            if (!notnull_.Contains(name))
                notnull_.Add(name);
        }
        public bool IsNotNull(string name)
        {
            return notnull_.Contains(name);
        }
        /// <summary>
        /// When UsedFields is set, that same list is returned and the UnUsedFields entries are
        /// removed from it in place, so the format's UsedFields changes as well. Otherwise the
        /// reader's column names are gathered into a new list first. For example, columns id, name
        /// and note with UnUsedFields [note] give [id, name].
        /// </summary>
        public static List<string> FieldList(IDataReader r, TableFormat format)
        {
            int fieldCount = r.FieldCount;
            List<string> names = format.UsedFields;
            if (names == null)
            {
                names = new List<string>();
                for (int i = 0; i < fieldCount; ++i)
                {
                    names.Add(r.GetName(i));
                }
            }
            if (format.UnUsedFields != null)
            {
                foreach (string fld in format.UnUsedFields)
                {
                    names.Remove(fld);
                }
            }
            return names;
        }
    }

    /// <summary>
    /// Holds the rows of one layout table; its cells may nest further tables.
    /// </summary>
    public class TableLayoutFormat
    {
        List<RowLayoutFormat> rows_ = new List<RowLayoutFormat>();

        /// <summary>
        /// Depth-first search in row order, then cell order, matching a cell by its name attribute.
        /// Cells with an empty name are not matched, but their nested tables are still searched,
        /// and the first match wins.
        /// </summary>
        public CellLayoutFormat GetCell(string name)
        {
            foreach (RowLayoutFormat row in rows_)
            {
                foreach (CellLayoutFormat cell in row.Cells)
                {
                    if (cell.Name.Length > 0)
                    {
                        if (cell.Name == name)
                        {
                            return cell;
                        }
                    }
                    if (cell.Table != null)
                    {
                        CellLayoutFormat c =  cell.Table.GetCell(name);
                        if (c != null) return c;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns false when the file is missing or no TABLE element in it loads. The first TABLE
        /// start element that LoadXml accepts ends the scan, and later tables are tried only if an
        /// earlier one fails.
        /// </summary>
        public bool Load(string path)
        {
            if (!File.Exists(path))
                return false;
            string s = File.ReadAllText(path);
            // This XmlTextReader overload parses the string itself as the document. Element names
            // are compared upper-cased, so TABLE, table and Table all match.
            System.Xml.XmlTextReader r = new System.Xml.XmlTextReader(s, System.Xml.XmlNodeType.Document, null);
            // With no resolver, external references in the file are not fetched.
            r.XmlResolver = null;
            while (r.Read())
            {
                if (r.Name.ToUpper() == "TABLE" && r.NodeType == System.Xml.XmlNodeType.Element)
                {
                    if (LoadXml(r))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Expects the reader on a TABLE element and reads up to the matching end element, adding a
        /// RowLayoutFormat for each TR and skipping other nodes. A nested table inside a cell is
        /// consumed by CellLayoutFormat.LoadXml before this loop sees it, so its end tag does not
        /// stop the outer table. A failing row returns false, and rows added before it remain.
        /// </summary>
        public bool LoadXml(System.Xml.XmlTextReader r)
        {
            if (r.Name.ToUpper() == "TABLE")
            {  while (r.Read())
                {
                    if (r.Name.ToUpper() == "TABLE" && r.NodeType == System.Xml.XmlNodeType.EndElement)
                    {
                        break;
                    }
                    string n = r.Name.ToUpper();
                    if (n == "TR" && r.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        RowLayoutFormat row = new RowLayoutFormat();
                        if (!row.LoadXml(r))
                        {
                            return false;
                        }
                        rows_.Add(row);
                    }
                }
                return true;
            }
            return false;
        }
        public List<RowLayoutFormat> Rows
        {
            get { return rows_; }
        }
        /// <summary>
        /// Collects the non-empty Member values of all cells in row order, placing each nested
        /// table's members right after its cell.
        /// </summary>
        public List<string> Members
        {
            get {
                List<string> members = new List<string>();
                foreach (RowLayoutFormat row in rows_)
                {
                    foreach (CellLayoutFormat cell  in row.Cells)
                    {
                        if (cell.Member.Length > 0)
                        {
                            members.Add(cell.Member);
                        }
                        members.AddRange(cell.Members);
                    }
                }
                return members;
            }
        }
        /// <summary>
        /// Widens the last cell of each shorter row so that every row spans as many columns as the
        /// widest. For rows spanning 3 and 1 columns, the second row's last cell grows from ColSpan
        /// 1 to 3. Rows with no cells are left unchanged.
        /// </summary>
        public void AdjustColumnCount()
        {
            int maxcols = 0;
            foreach (RowLayoutFormat row in rows_)
            {
                maxcols = maxcols < row.ColumnCount ? row.ColumnCount : maxcols;
            }
            foreach (RowLayoutFormat row in rows_)
            {
                if (row.ColumnCount < maxcols && row.Cells.Count > 0)
                {
                    row.Cells[row.Cells.Count - 1].ColSpan += maxcols - row.ColumnCount;
                }
            }
        }
    }

    public class RowLayoutFormat
    {
        private List<CellLayoutFormat> cells_ = new List<CellLayoutFormat>();

        /// <summary>
        /// The sum of the cells' ColSpan values, not the number of cells.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                int n = 0;
                foreach (CellLayoutFormat cell in cells_)
                {
                    n += cell.ColSpan;
                }
                return n;
            }
        }
        /// <summary>
        /// Follows the same pattern as TableLayoutFormat.LoadXml one level down: it reads to the TR
        /// end element and loads each TD, and a failing cell returns false.
        /// </summary>
        public bool LoadXml(System.Xml.XmlTextReader r)
        {
            if (r.Name.ToUpper() == "TR")
            {
                while (r.Read())
                {
                    if (r.Name.ToUpper() == "TR" && r.NodeType == System.Xml.XmlNodeType.EndElement)
                    {
                        break;
                    }
                    string n = r.Name.ToUpper();
                    if (n == "TD" && r.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        CellLayoutFormat cell = new CellLayoutFormat();
                        if (!cell.LoadXml(r))
                        {
                            return false;
                        }
                        cells_.Add(cell);
                    }
                }
                return true;
            }
            return false;
        }
        public List<CellLayoutFormat> Cells
        {
            get { return cells_; }
        }
    }

    /// <summary>
    /// One TD of the layout; every attribute is optional and keeps its default when absent.
    /// </summary>
    public class CellLayoutFormat
    {
        private int colspan_ = 1;
        private int rowspan_ = 1;
        /// <summary>
        /// Because the default is label, a TD with no type attribute is read as a label, and its
        /// body becomes Text.
        /// </summary>
        private string type_ = "label";
        private string member_ = "";
        private string text_ = "";
        private string key_ = "";
        private string source_ = "";
        private string display_ = "";
        private string style_ = "";
        private string items_ = "";
        private string mask_ = "";
        private string name_ = "";
        private string autosize_ = "";
        private string align_ = "";
        int length_ = 0;
        int width_ = 0;
        int height_ = 0;
        /// <summary>
        /// Set only for cells of type table.
        /// </summary>
        TableLayoutFormat table_ = null;

        public int ColSpan
        {
            get { return colspan_; }
            set { colspan_ = value; }
        }
        public int RowSpan
        {
            get { return rowspan_; }
            set { rowspan_ = value; }
        }
        public string Type
        {
            get { return type_; }
            set { type_ = value; }
        }
        public string Member
        {
            get { return member_; }
            set { member_ = value; }
        }
        public string Text
        {
            get { return text_; }
            set { text_ = value; }
        }
        public int Length
        {
            get { return length_; }
            set { length_ = value; }
        }
        public int Width
        {
            get { return width_; }
            set { width_ = value; }
        }
        public int Height
        {
            get { return height_; }
            set { height_ = value; }
        }
        /// <summary>
        /// Set only from the name attribute; GetCell searches by it. Source and Autosize are
        /// likewise read-only after loading.
        /// </summary>
        public string Name
        {
            get { return name_; }
        }
        public string Autosize
        {
            get { return autosize_; }
        }
        public string Align
        {
            get { return align_; }
            set { align_ = value; }
        }
        public string Style
        {
            get { return style_; }
            set { style_ = value; }
        }
        public string Source
        {
            get { return source_; }
        }
        public string Display
        {
            get { return display_; }
            set { display_ = value; }
        }
        public string Key
        {
            get { return key_; }
            set { key_ = value; }
        }
        public string Items
        {
            get { return items_; }
            set { items_ = value; }
        }
        public string Mask
        {
            get { return mask_; }
            set { mask_ = value; }
        }
        public TableLayoutFormat Table
        {
            get { return table_; }
            set { table_ = value; }
        }
        /// <summary>
        /// Empty for a cell with no nested table; otherwise the nested table's members.
        /// </summary>
        public List<string> Members
        {
            get
            {
                List<string> members = new List<string>();
                if (table_ != null)
                {
                    members = table_.Members;
                }
                return members;
            }
        }
        /// <summary>
        /// Expects the reader on a TD start element. Numeric attributes go through Convert.ToInt32,
        /// so a non-numeric colspan or width throws. After the attributes, the cell content is
        /// consumed according to the cell's type.
        /// </summary>
        public  bool LoadXml(System.Xml.XmlTextReader r)
        {
            if (r.Name.ToUpper() == "TD")
            {
                string s = r.GetAttribute("colspan");
                if (s != null)
                {
                    colspan_ = Convert.ToInt32(s);
                }
                s = r.GetAttribute("rowspan");
                if (s != null)
                {
                    rowspan_ = Convert.ToInt32(s);
                }
                s = r.GetAttribute("type");
                // Types are kept in lower case, as the forms compare them.
                if (s != null) type_ = s.ToLower();

                s = r.GetAttribute("member");
                if (s != null) member_ = s;

                s = r.GetAttribute("source");
                if (s != null) source_ = s;

                s = r.GetAttribute("style");
                if (s != null) style_ = s;

                s = r.GetAttribute("key");
                if (s != null) key_ = s;

                s = r.GetAttribute("display");
                if (s != null) display_ = s;

                s = r.GetAttribute("name");
                if (s != null) name_ = s;

                s = r.GetAttribute("autosize");
                if (s != null) autosize_ = s;

                s = r.GetAttribute("align");
                if (s != null) align_ = s;

                s = r.GetAttribute("items");
                if (s != null) items_ = s;

                s = r.GetAttribute("length");
                if (s != null) length_ = Convert.ToInt32(s);

                s = r.GetAttribute("width");
                if (s != null) width_ = Convert.ToInt32(s);

                s = r.GetAttribute("height");
                if (s != null) height_ = Convert.ToInt32(s);

                s = r.GetAttribute("mask");
                if (s != null) mask_ = s;

                // A table cell skips ahead to the first node named TABLE and loads it as a nested
                // layout; if the TD ends first, the cell has no table.
                if (type_.ToUpper() == "TABLE")
                {
                    while (r.Read())
                    {
                        if (r.Name.ToUpper() == "TABLE" )
                        {
                            table_ = new TableLayoutFormat();
                            if (!table_.LoadXml(r))
                            {
                                return false;
                            }
                            break;
                        }
                        if (r.Name.ToUpper() == "TD" && r.NodeType == System.Xml.XmlNodeType.EndElement)
                        {
                            break;
                        }
                    }
                }
                else if (type_.ToUpper() == "LABEL")
                {
                    // ReadString gathers the text inside the element, so label text comes from the
                    // element body, not from an attribute.
                    text_ = r.ReadString();
                }
                else if(type_.ToUpper() == "CHECKBOX" || type_.ToUpper() == "RADIO" )
                {
                    text_ = r.ReadString();
                }
                else if (!r.IsEmptyElement)
                {
                    while (r.Read())
                    {
                        if (r.Name.ToUpper() == "TD" && r.NodeType == System.Xml.XmlNodeType.EndElement)
                        {
                            break;
                        }
                    }
                }
                return true;
            }
            return false;
        }
    }
}
