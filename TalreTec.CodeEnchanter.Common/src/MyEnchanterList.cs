/*
 * Serializable enchanter records with a name, tooltip and count. MySolution treats a Count of zero
 * or more as selected.
 */
using System.Collections.Generic;

namespace TalreTec.CodeEnchanter.Common
{
    [System.Serializable]
    public class MyEnchanter
    {
        public string Name;
        public string Tooltip;
        public int Count;
    }

    [System.Serializable]
    public class MyEnchanterList
    {
		public List<MyEnchanter> Enchanters = new List<MyEnchanter>();
    }
}
