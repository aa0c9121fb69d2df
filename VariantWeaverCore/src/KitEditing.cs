/*
 * Sums and merges kit item lists. Total adds the amounts of non-null items as a long, treating
 * negative amounts as 0, and returns 0 for a null kit or list. Merge keeps each random-chance
 * entry as its own row. It folds guaranteed entries that share prefab, vendor template and costume
 * reward into rows capped at maximumAmount, and it splits any overflow into new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver.Core
{
    public static class KitEditing
    {
        public static long Total(Kit kit) { return kit?.items?.Where(i => i != null).Sum(i => (long)Math.Max(0, i.amount)) ?? 0; }
        public static List<ItemAmount> Merge(IEnumerable<ItemAmount> items, int maximumAmount = 1000)
        {
            if (maximumAmount < 1) throw new ArgumentOutOfRangeException("maximumAmount");
            var merged = new List<ItemAmount>();
            var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in items.Where(i => i != null))
            {
                if (!KitRewards.ValidChance(item.chance))
                    throw new InvalidOperationException("Chance must be 0 to 100%.");
                if (item.chance < 100f)
                {
                    if (item.amount > maximumAmount) throw new InvalidOperationException("Reduce this random entry's quantity before merging.");
                    merged.Add(new ItemAmount { prefab = item.prefab, amount = item.amount, chance = item.chance, vendorTemplate = item.vendorTemplate ?? "", costumeReward = item.costumeReward ?? "" });
                    continue;
                }
                // The key joins the three fields with newlines, and the index always points at the
                // newest row for that key, so only that row is topped up. Example: with a maximum
                // of 1000, an existing row of 900 and an incoming 250, the row becomes 1000 and a
                // new row of 150 is added. A negative amount adds nothing.
                var prefab = item.prefab ?? ""; var key = prefab + "\n" + item.vendorTemplate + "\n" + item.costumeReward; var remaining = Math.Max(0, item.amount);
                if (indexes.TryGetValue(key, out var existing) && merged[existing].amount < maximumAmount)
                { var added = (int)Math.Min(remaining, (long)(maximumAmount - merged[existing].amount)); merged[existing].amount += added; remaining -= added; }
                while (remaining > 0)
                { var amount = (int)Math.Min(remaining, maximumAmount); merged.Add(new ItemAmount { prefab = prefab, vendorTemplate = item.vendorTemplate ?? "", costumeReward = item.costumeReward ?? "", amount = amount }); indexes[key] = merged.Count - 1; remaining -= amount; }
            }
            return merged;
        }
    }
}
