/*
 * Lists the items a quest checks for and the items it takes as payment, and validates the pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class QuestItemDelivery
    {
        public List<ItemAmount> check = new List<ItemAmount>();
        public List<ItemAmount> take = new List<ItemAmount>();

        public void Validate()
        {
            // A null list, more than 32 entries, or a repeated prefab is rejected.
            foreach (var values in new[] { check, take })
                if (values == null || values.Count > 32 || values.Any(item => item == null || string.IsNullOrWhiteSpace(item.prefab) || item.prefab.Length > 256 || item.amount < 1 || item.amount > 100000) || values.Select(item => item.prefab).Distinct().Count() != values.Count)
                    throw new InvalidOperationException("Invalid quest item request.");
            // Each taken prefab needs a checked entry with at least that amount: checking 10 wood
            // allows taking 5, but not 12.
            if (take.Any(item => !check.Any(required => required.prefab == item.prefab && required.amount >= item.amount))) throw new InvalidOperationException("Quest payment must match its checked items.");
        }
    }
}
