/*
 * Keeps the saved fixtures as an in-memory list of LightItem records. The list is loaded once on
 * construction from lights.dat in the personal folder and written back in full after every change.
 * Lookups and replacements match records by DeviceKey.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

namespace Dallatia
{
    [Serializable]
    public class LightItem
    {
		public string DeviceKey { get; set; }
		public string Name { get; set; }
		public string Password { get; set; }
		public bool IsNew { get; set; }
        public int IgnoredBuild{ get; set; }

        public LightItem()
        {
        }
    }

	public class LightDatabase
	{
        ArrayList items;

		string DataFilePath
		{
			get { 
				var filename = "lights.dat";
				return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), filename); 
			}
		}

        public LightDatabase()
        {
            // If the loaded value is not an ArrayList, the as cast gives null and the database
            // starts empty.
            items = CoolTools.CoolUtility.LoadFile(DataFilePath, true) as ArrayList;
            if (items == null)
            {
                items = new ArrayList();
            }
        }

		private void SaveData()
		{
            CoolTools.CoolUtility.SaveFile(items, DataFilePath, true);
		}

        public IEnumerable<LightItem> GetNormalItems()
		{
			return items.Cast<LightItem> ();
		}

		public LightItem GetItem(string deviceKey)
		{
			LightItem item = null;
            try {
                // First throws when nothing matches; the catch turns that into a logged message
                // and a null result.
                item = items.Cast<LightItem> ().First (x => x.DeviceKey == deviceKey);
            }catch(Exception e)
            {
                Console.WriteLine ("no item {0} found in database, error: {1}", deviceKey, e.Message);
			}
			return item;
		}

		/// <summary>
		/// Replaces a record with the same DeviceKey at its old position; if none matches, the loop
		/// ends with i equal to Count and the item is appended.
		/// </summary>
		public void SaveItem(LightItem item)
        {
            var i = 0;
            for (i = 0; i < items.Count; i++)
            {
                LightItem light = (LightItem)items[i];
                if (light.DeviceKey.Equals(item.DeviceKey))
                {
                    items.Remove(light);
                    break;
                }
            }
            items.Insert(i, item);
			SaveData ();
        }

		public void DeleteItem(LightItem item)
		{
            // Only the first match is removed, and the break stops the foreach right after the
            // list is modified.
            foreach (LightItem light in items)
            {
                if (light.DeviceKey.Equals(item.DeviceKey))
                {
                    items.Remove(light);
                    break;
                }
            }
            SaveData ();
		}

        public void Clear()
        {
            items.Clear();
            SaveData();
        }
	}
}
