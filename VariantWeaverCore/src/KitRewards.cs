/*
 * Checks chance percentages, formats them and rolls which kit items are awarded. Roll validates
 * every row before drawing anything. It then draws one random value only for entries whose chance
 * lies strictly between 0 and 100. Entries at 0% are skipped and entries at 100% are always
 * awarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace VariantWeaver.Core
{
    public static class KitRewards
    {
        public static bool ValidChance(float chance) { return !float.IsNaN(chance) && !float.IsInfinity(chance) && chance >= 0f && chance <= 100f; }
        public static string ChanceLabel(ItemAmount item) { return item.chance.ToString("0.###", CultureInfo.InvariantCulture) + "% chance"; }
        // random() must return [0,1).
        public static List<ItemAmount> Roll(IEnumerable<ItemAmount> items, Func<double> random)
        {
            if (items == null || random == null) throw new InvalidOperationException("Kit items are missing."); var rows = items.ToList();
            if (rows.Any(item => item == null || string.IsNullOrWhiteSpace(item.prefab) || item.amount < 1 || !ValidChance(item.chance)))
                throw new InvalidOperationException("Check kit quantities and chances. Chance must be 0 to 100%.");
            var awarded = new List<ItemAmount>();
            foreach (var item in rows)
            {
                if (item.chance == 0f) continue;
                if (item.chance < 100f)
                {
                    var roll = random();
                    if (double.IsNaN(roll) || roll < 0d || roll >= 1d) throw new InvalidOperationException("The kit reward roll was invalid.");
                    // An entry wins when the roll falls below chance/100, so a 25% entry wins for
                    // rolls from 0 up to just under 0.25. Awarded copies do not copy the chance
                    // field.
                    if (roll >= item.chance / 100d) continue;
                }
                awarded.Add(new ItemAmount { prefab = item.prefab, amount = item.amount, vendorTemplate = item.vendorTemplate ?? "", costumeReward = item.costumeReward ?? "" });
            }
            return awarded;
        }
    }
}
