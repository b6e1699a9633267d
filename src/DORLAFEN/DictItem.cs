/*
 * Lookup items whose name is read and written through DBItem's getString and set, with ComboBox
 * helpers that map between an item's Id and its position in the list.
 */
using System.Windows.Forms;

namespace DORLAFEN
{
    /// <summary>
    /// An id and a name read from a lookup table, as listed in combos and checklists.
    /// </summary>
    public class DictItem : DBItem<DictItem>
    {
        public string Name
        {
            get { return getString("name"); }
            set { set("name", value); }
        }

        public static DictItem Special(uint id, string name)
        {
            DictItem it = new DictItem();
            it.Id = id;
            it.Name = name;
            return it;
        }

        public static int IndexOf(uint id, ComboBox cob)
        {
            // Counts every entry, DictItem or not, so the result indexes cob.Items directly; -1
            // means no DictItem has the id.
            int i = 0;
            foreach (object obj in cob.Items)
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
            DictItem it = cob.Items[index] as DictItem;
            // 0 stands for an entry that is not a DictItem.
            return it == null ? 0 : it.Id;
        }
    }
}
