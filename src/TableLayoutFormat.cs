/*
 * Reads an XML layout made of TABLE, TR and TD elements into a tree of table, row and cell
 * objects, in which a cell of type table holds a nested table. Each LoadXml call starts on its own
 * start tag and reads up to its own end tag, so a parent loop never sees a child's closing tag.
 * Element names match in any letter case. After loading, callers can prune the tree by version or
 * group, widen short rows, look up cells by name and collect the member names of the cells, and
 * each of these operations recurses into nested tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

public class TableLayoutFormat
{
	public void RemoveGroup(string group)
	{
		// Each row drops its matching cells and then recurses into its nested tables.
		foreach (RowLayoutFormat r in this.Rows) r.RemoveGroup(group);
	}

	public List<string> ExcludedGroups
	{
		get; set;
	}

	/// <summary>
	/// Searches depth first in document order, checking a cell's own name before its nested table,
	/// and returns the first match or null; cells with an empty name are never matched by name.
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
					CellLayoutFormat curCell = cell.Table.GetCell(name);
					if (curCell != null) return curCell;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns false for a missing file; otherwise scans for TABLE start tags and returns true at
	/// the first one that loads, so a TABLE that fails lets the scan go on to the next one.
	/// </summary>
	public bool Load(string path)
	{
		if (File.Exists(path) == false) return false;

		string text = File.ReadAllText(path);

		XmlTextReader reader = new XmlTextReader(text,XmlNodeType.Document, null);
		// With no resolver, external resources that the document refers to are not fetched.
		reader.XmlResolver = null;
		while (reader.Read())
		{
			if (reader.Name.ToUpper() == "TABLE" && reader.NodeType == XmlNodeType.Element)
			{
				if (LoadXml(reader))
				{
				   return true;
				}
			}
		}
		return false;
	}
	public bool LoadXml(XmlTextReader r)
	{
		// The reader must already be on the TABLE start tag; any other node returns false without
		// reading.
		if (r.Name.ToUpper() == "TABLE")
		{
			while (r.Read())
			{					
				if (r.Name.ToUpper() == "TABLE" && r.NodeType == XmlNodeType.EndElement)
				{
					break;
				}
				string elem = r.Name.ToUpper();

				// Only TR start tags build rows; text, whitespace and other nodes inside the table
				// are skipped, and a row that fails to load aborts the whole table.
				if (elem == "TR" && r.NodeType == XmlNodeType.Element)
				{
					RowLayoutFormat row = new RowLayoutFormat();
					if (row.LoadXml(r) == false)
					{
						return false;
					}
					rows_.Add(row);
				}
			} // while
			return true;
		}
		else return false;
	}
	public List<RowLayoutFormat> Rows
	{
		get
		{
			return rows_;
		}
	}

	List<RowLayoutFormat> rows_ = new List<RowLayoutFormat>();

	public void ApplyVersion(int version)
	{
		// Rows with no version list stay in every version; a row marked with versions 1 and 3
		// stays for 1 and 3 and is removed for 2. Nested tables in the remaining rows are then
		// pruned the same way.
		Rows.RemoveAll(x => x.Versions != null && x.Versions.Contains(version) == false);

		foreach (CellLayoutFormat c in Rows.SelectMany(x => x.Cells))
		{
			if(c.Table != null) c.Table.ApplyVersion(version);
		}
	}

	/// <summary>
	/// Names come in document order: each cell's own member, if not empty, followed by all members
	/// from its nested table, so nested names appear right after their parent cell's.
	/// </summary>
	public List<string> Members
	{
		get
		{
			List<string> ret = new List<string>();
			foreach (RowLayoutFormat row in rows_)
			{
				foreach (CellLayoutFormat cell in row.Cells)
				{
					if (cell.Member.Length > 0)
					{
						ret.Add(cell.Member);
					}
					ret.AddRange(cell.Members);
				}
			}
			return ret;
		}
	}

	/// <summary>
	/// Pads every shorter row to the widest row's column count by widening its last cell. For rows
	/// spanning 3 and 5 columns, the first row's last cell goes from ColSpan 1 to 1 + 5 - 3 = 3.
	/// Rows with no cells stay unchanged.
	/// </summary>
	public void AdjustColumnCount()
	{
		int maxCol = 0;
		foreach (RowLayoutFormat row in rows_)
		{
			maxCol = maxCol < row.ColumnCount ? row.ColumnCount : maxCol;
		}

		foreach (RowLayoutFormat row in rows_)
		{
			if (row.ColumnCount < maxCol && row.Cells.Count > 0)
			{
				CellLayoutFormat lastCell = row.Cells[row.Cells.Count - 1];
				lastCell.ColSpan = lastCell.ColSpan + maxCol - row.ColumnCount;
			}
		}
	}
}

public class RowLayoutFormat
{
	public void RemoveGroup(string group)
	{
		// A null or empty group removes no cells, so cells without a group are never dropped;
		// nested tables are still visited.
		if(!string.IsNullOrEmpty(group)) cells_.RemoveAll(c => c.Group == group);
		foreach (CellLayoutFormat c in cells_) if (c.Table != null) c.Table.RemoveGroup(group);
	}	 

	/// <summary>
	/// Columns are the sum of the cells' ColSpan values, so cells with spans 2 and 1 count 3.
	/// </summary>
	public int ColumnCount
	{
		get
		{
			int cnt = 0;
			foreach (CellLayoutFormat c in cells_)
			{
				cnt += c.ColSpan;
			}
			return cnt;
		}
	}

	/// <summary>
	/// Stays null when the TR has no usable version attribute, which ApplyVersion treats as present
	/// in every version.
	/// </summary>
	public int[] Versions { get; set; }

	public bool LoadXml(XmlTextReader r)
	{
		if (r.Name.ToUpper() == "TR")
		{
			// An attribute of "1,,3" gives [1, 3]: empty pieces are dropped and the rest are
			// trimmed, while a piece that is not a whole number makes Convert.ToInt32 throw.
			var vers = (r.GetAttribute("version") ?? "").Split(
				new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x=>Convert.ToInt32(x.Trim())).ToList();

			if (vers.Any()) Versions = vers.ToArray();

			while (r.Read())
			{
				if (r.Name.ToUpper() == "TR" && r.NodeType == XmlNodeType.EndElement)
				{
					break;
				}
				string elem = r.Name.ToUpper();

				if (elem == "TD" && r.NodeType == XmlNodeType.Element)
				{
					CellLayoutFormat cell = new CellLayoutFormat();
					if (cell.LoadXml(r) == false)
					{
						return false;
					}
					cells_.Add(cell);
				}
			} // while
			return true;
		}
		else return false;
	}
	public List<CellLayoutFormat> Cells
	{
		get
		{
			return cells_;
		}
	}
	List<CellLayoutFormat> cells_ = new List<CellLayoutFormat>();
}



public class CellLayoutFormat
{
	public int ColSpan
	{
		get
		{
			return colspan_;
		}

		set
		{
			colspan_ = value;
		}
	}

	public int RowSpan
	{
		get
		{
			return rowspan_;
		}

		set
		{
			rowspan_ = value;
		}
	}

	public string Type
	{
		get
		{
			return type_;
		}

		set
		{
			type_ = value;
		}
	}

	public string Member
	{
		get
		{
			return member_;
		}

		set
		{
			member_ = value;
		}
	}

	public string Group
	{
		get
		{
			return group_;
		}

		set
		{
			group_ = value;
		}
	}

	public string Text
	{
		get
		{
			return text_;
		}

		set
		{
			text_ = value;
		}
	}


	public int Length
	{
		get
		{
			return length_;
		}

		set
		{
			length_ = value;
		}
	}

	public int Width
	{
		get
		{
			return width_;
		}

		set
		{
			width_ = value;
		}
	}

	public int Height
	{
		get
		{
			return height_;
		}

		set
		{
			height_ = value;
		}
	}

	public string Name
	{
		get
		{
			return name_;
		}

		set
		{
			name_ = value;
		}
	}
	public string Autosize
	{
		get
		{
			return autosize_;
		}
	}

	public string Align
	{
		get
		{
			return align_;
		}

		set
		{
			align_ = value;
		}
	}

	public string Style
	{
		get
		{
			return style_;
		}

		set
		{
			style_ = value;
		}
	}

	public string Source
	{
		get
		{
			return source_;
		}
	}

	public string Display
	{
		get
		{
			return display_;
		}

		set
		{
			display_ = value;
		}
	}

	public string Key
	{
		get
		{
			return key_;
		}

		set
		{
			key_ = value;
		}
	}

	public string Items
	{
		get
		{
			return items_;
		}

		set
		{
			items_ = value;
		}
	}

	public string Mask
	{
		get
		{
			return mask_;
		}

		set
		{
			mask_ = value;
		}
	}

	public TableLayoutFormat Table
	{
		get
		{
			return table_;
		}

		set
		{
			table_ = value;
		}
	}

	/// <summary>
	/// Cells without a nested table give an empty list.
	/// </summary>
	public List<string> Members
	{
		get
		{
			List<string> ret = new List<string>();
			if (table_ != null)
			{
				ret = table_.Members;
			}
			return ret;
		}
	}

	public bool LoadXml(XmlTextReader r)
	{
		if (r.Name.ToUpper() == "TD")
		{
			// Absent attributes keep the field defaults; numeric ones go through Convert.ToInt32,
			// which throws on text that is not a whole number.
			string temp = r.GetAttribute("colspan");
			if (temp != null)
			{
				colspan_ = Convert.ToInt32(temp);
			}
			temp = r.GetAttribute("rowspan");
			if (temp != null)
			{
				rowspan_ = Convert.ToInt32(temp);
			}
			temp = r.GetAttribute("type");
			// Types are kept in lower case, as the forms compare them.
			if (temp != null) type_ = temp.ToLower();

			temp = r.GetAttribute("member");
			if (temp != null) member_ = temp;

			temp = r.GetAttribute("source");
			if (temp != null) source_ = temp;

			temp = r.GetAttribute("style");
			if (temp != null) style_ = temp;

			temp = r.GetAttribute("key");
			if (temp != null) key_ = temp;

			temp = r.GetAttribute("display");
			if (temp != null) display_ = temp;

			temp = r.GetAttribute("name");
			if (temp != null) name_ = temp;

			temp = r.GetAttribute("autosize");
			if (temp != null) autosize_ = temp;

			temp = r.GetAttribute("align");
			if (temp != null) align_ = temp;

			temp = r.GetAttribute("items");
			if (temp != null) items_ = temp;

			temp = r.GetAttribute("length");
			if (temp != null) length_ = Convert.ToInt32(temp);

			temp = r.GetAttribute("width");
			if (temp != null) width_ = Convert.ToInt32(temp);

			temp = r.GetAttribute("height");
			if (temp != null) height_ = Convert.ToInt32(temp);

			temp = r.GetAttribute("mask");
			if (temp != null) mask_ = temp;


			temp = r.GetAttribute("group");
			if (temp != null) group_ = temp;


			// A table cell builds its nested table from the next TABLE tag; if the TD end tag
			// comes first, Table stays null.
			if (type_.ToUpper() == "TABLE")
			{
				while (r.Read())
				{
				   if (r.Name.ToUpper() == "TABLE")
				   {
					   table_ = new TableLayoutFormat();
					   if (table_.LoadXml(r) == false)
					   {
						  return false;
					   }
					   break;
				   }
				   if (r.Name.ToUpper() == "TD" && r.NodeType == XmlNodeType.EndElement)
				   {
					   break;
				   }
				}
			}
			else if (type_.ToUpper() == "LABEL")
			{
				// Label is also the default type, so a TD without a type attribute takes its text
				// content here; type checks ignore case.
				text_ = r.ReadString();
			}
			else if (type_.ToUpper() == "CHECKBOX" || type_.ToUpper() == "RADIO")
			{
				text_ = r.ReadString();
			}
			else if (!r.IsEmptyElement)
			{
				// Other types have no content, so everything up to the TD end tag is skipped. An
				// empty TD has no end tag, so nothing is skipped.
				while (r.Read())
				{
					if (r.Name.ToUpper() == "TD" && r.NodeType == XmlNodeType.EndElement)
					{
						break;
					}		
				}
			}
			return true;
		}
		else return false;
	}

	/// <summary>
	/// Defaults for a TD that omits an attribute: span 1, type label, empty strings and zero sizes.
	/// </summary>
	int colspan_ = 1;
	int rowspan_ = 1;
	string type_ = "label";
	string member_ = "";
	string text_ = "";
	string key_ = "";
	string source_ = "";
	string display_ = "";
	string style_ = "";
	string items_ = "";
	string mask_ = "";
	string name_ = "";
	string autosize_ = "";
	string align_ = "";
	string group_ = "";
	int length_ = 0;
	int width_ = 0;
	int height_ = 0;
	TableLayoutFormat table_ = null;
}
