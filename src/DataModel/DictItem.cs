/*
 * Represents an id/name pair read from a database row, with helpers to find items by id in a
 * loaded list and to map between ids and positions in a ComboBox holding DictItem objects. Rows
 * are read through the Sql helpers into id_ (from the base class) and name_.
 */
namespace DataModel
{
    using System;
    using System.Data;
    using System.Windows.Forms;
    using DORLAFEN;
        
    public class DictItem : Sql.IdObject<DictItem>
    {
        private string name_ = "";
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

        /// <summary>
        /// There is nothing beyond id and name to load, so initialization always succeeds.
        /// </summary>
        public override bool InitMembers(IDbConnection conn, IDbTransaction tran)
        {
            return true;
        }

        /// <summary>
        /// Copies the "id" and "name" columns of the current row, passing the fields by ref so the
        /// helpers fill them; any exception, such as a missing column, makes this return false
        /// instead of throwing.
        /// </summary>
        public override bool Read(IDataReader  r)
        {
		    try
            {
                Sql.ReadUInt(r, "id", ref id_);
                Sql.ReadString(r, "name", ref name_);
			    return true;
            }
            catch(Exception)
            {}
			
            return false;
        }

        public static bool LoadList(string query, Sql.BaseObject<DictItem>.List_t results)
        {
            return Sql.LoadList<DictItem>(query, results);
        }

        /// <summary>
        /// Linear scan returning the first item with the id, or null.
        /// </summary>
        public static DictItem FindItem(uint id, Sql.BaseObject<DictItem>.List_t list)
        {
            foreach(DictItem di in list)
            {
                if (di.Id == id)
                {
                    return di;
                }
            }
            return null;
        }
        
        public static string FindName(uint id, Sql.BaseObject<DictItem>.List_t list)
        {
            DictItem di = FindItem(id, list);
            // Empty string when the id is not in the list.
            return di == null ? "" : di.Name;
        }

        /////////////////////////////////////////
        public static int IndexOf(uint id, ComboBox cob)
        {
            // The position counts every ComboBox item, including ones that are not DictItem, so
            // the result is a valid ComboBox index; -1 if absent.
            int i = 0;
            foreach (Object obj in cob.Items)
            {
                DictItem it = obj as DictItem;
                if (it != null && it.Id == id)
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        public static uint IdOf(int index, ComboBox cob)
        {
            // Returns 0 when the item at index is not a DictItem; an index out of range throws.
            DictItem di = cob.Items[index] as DictItem;
            if (di != null)
            {
                return di.id_;
            }
            return 0;
        }

        public static DictItem Special(uint id, string name)
        {
            // Builds an item directly from the given values instead of from a row.
            DictItem it = new DictItem();
            it.id_ = id;
            it.name_ = name;

            return it;
        }
    }
}
