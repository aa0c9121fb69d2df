/*
 * Serializable kit definition: an id, a name, a cooldown and a list of item entries. Each entry
 * names a prefab, an amount and a chance, with optional vendor template and costume fields.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public class Kit
    {
        public bool isPublic;

        public string id = Id.New();
        public string name = "Starter kit";
        public List<ItemAmount> items = new List<ItemAmount>();
        public double cooldown = 86400;
    }

    [Serializable]
    public class ItemAmount
    {
        public string prefab = "Wood";
        public int amount = 10;
        /// <summary>
        /// Defaults to 100.
        /// </summary>
        public float chance = 100;
        public string vendorTemplate = "";
        public string costumeReward = "";
        public string costumeToken = "";
    }
}
