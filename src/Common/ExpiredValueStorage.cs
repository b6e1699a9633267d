/*
 * Dictionary of IExpiredValue entries keyed by a numeric type id.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    public class ExpiredValueStorage :Dictionary<uint, IExpiredValue>
    {
        public IExpiredValue getItem(uint type)
        {
            if (ContainsKey(type)) return this[type];
            return null;
        }

        public object getValue(string member)
        {
            // Expects exactly three underscore-separated parts: a_5_name reads member name from
            // entry 5, and other shapes or unknown ids give null.
            var mm = member.Split('_');
            if (mm.Length==3)
            {
                var id = Convert.ToUInt32(mm[1]);
                if (ContainsKey(id))
                {
                    return this[id].getValue(mm[2]);
                }
            }
            return null;
        }

    }
}
