/*
 * Rules for staged quest objectives kept on a QuestProgress: validating a list, selecting the
 * current stage, sharing out held items, formatting progress lines, marking objectives done and
 * moving the stage on. Completion is stored only as objective ids in completedObjectives, so every
 * query filters by the quest's stage number and that id list. Ready, Items and Advance fit
 * together. Ready needs the required non-item objectives done and the per-prefab sums from Items
 * held. Advance then records the stage's required item objectives as done before moving on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public static class QuestObjectives
    {
        public const int MaximumObjectives = 32;
        public const int MaximumStages = 16;

        /// <summary>
        /// Throws unless the list is non-null and has at most 32 objectives. Each objective needs a
        /// GUID id in 32-digit "N" form, a kind of Item, Encounter or Npc, a non-blank reference of
        /// up to 256 chars, a non-null label of up to 160 chars with no control characters, a count
        /// of 1 to 100000 and a stage of 1 to 16. Ids must be unique, and Item counts for one
        /// reference within one stage may sum to at most 100000.
        /// </summary>
        public static void Validate(IReadOnlyList<QuestObjective> objectives)
        {
            if (objectives == null || objectives.Count > MaximumObjectives ||
                objectives.Any(value => value == null || !Guid.TryParseExact(value.id, "N", out _) ||
                    !new[]{"Item","Encounter","Npc"}.Contains(value.kind) ||
                    string.IsNullOrWhiteSpace(value.reference) || value.reference.Length > 256 ||
                    value.label == null || value.label.Length > 160 || value.label.Any(char.IsControl) ||
                    value.count < 1 || value.count > 100000 || value.stage < 1 || value.stage > MaximumStages) ||
                objectives.Select(value => value.id).Distinct().Count() != objectives.Count ||
                objectives.Where(value => value.kind == "Item")
                    .GroupBy(value => (value.stage, value.reference))
                    .Any(group => group.Sum(value => value.count) > 100000))
                throw new InvalidOperationException(
                    "Use up to 32 item, encounter or NPC objectives across 16 stages.");
        }

        /// <summary>
        /// A null quest yields nothing, because the fallback list is empty and the filter never
        /// runs.
        /// </summary>
        public static IEnumerable<QuestObjective> Current(QuestProgress quest) =>
            (quest?.objectives ?? new List<QuestObjective>())
                .Where(value => value.stage == quest.stage);

        public static bool Done(QuestProgress quest, QuestObjective objective) =>
            quest.completedObjectives.Contains(objective.id);

        /// <summary>
        /// Shares each item's available amount among item objectives. Required objectives sort
        /// first and only they use up stock, while completed ones report their full count and use
        /// none. With 10 available, required A needing 6 gets 6, required B needing 6 gets 4, and
        /// optional C needing 3 gets 0.
        /// </summary>
        public static Dictionary<string, int> ItemCounts(
            IEnumerable<QuestObjective> objectives,
            IReadOnlyCollection<string> completed, Func<string, int> available)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            Dictionary<string, int> remaining = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (QuestObjective value in objectives.Where(value => value.kind == "Item")
                         .OrderBy(value => value.optional))
            {
                if (completed.Contains(value.id))
                    result[value.id] = value.count;
                else
                {
                    // The callback result is cached per reference only once a required objective
                    // stores a remainder; negative amounts count as zero.
                    if (!remaining.TryGetValue(value.reference, out int left))
                        left = Math.Max(0, available(value.reference));
                    int granted = Math.Min(left, value.count);
                    result[value.id] = granted;
                    if (!value.optional)
                        remaining[value.reference] = left - granted;
                }
            }
            return result;
        }

        /// <summary>
        /// One display line: a tick when done, the label (or item name, "Visit NPC", "Clear
        /// encounter"), held / needed for items, and "(optional)".
        /// </summary>
        public static string Progress(QuestObjective objective, IReadOnlyCollection<string> completed, Func<string, int> available, Func<string, string> itemName)
        {
            // Unlike ItemCounts, each item objective is measured against the whole available
            // amount, so two objectives for one item can both show it held.
            bool done = completed.Contains(objective.id);
            string label = objective.label != "" ? objective.label : objective.kind == "Item" ? itemName(objective.reference) : objective.kind == "Npc" ? "Visit NPC" : "Clear encounter";
            return (done ? "✓ " : "") + label + (objective.kind != "Item" ? "" : ": " + (done ? objective.count : Math.Min(objective.count, Math.Max(0, available(objective.reference)))) + " / " + objective.count) + (objective.optional ? " (optional)" : "");
        }

        public static bool Ready(
            QuestProgress quest, Func<string, int, bool> hasItems)
        {
            // Inactive quests, quests without objectives and stages with no objectives are never
            // ready.
            if (quest == null || quest.state != "active" || quest.objectives.Count == 0)
                return false;
            List<QuestObjective> active = Current(quest).ToList();
            if (!active.Any())
                return false;
            return active.Where(value => !value.optional && value.kind != "Item")
                .All(value => Done(quest, value)) &&
                Items(quest, false).All(value => hasItems(value.prefab, value.amount));
        }

        /// <summary>
        /// One entry per reference with counts summed, so objectives needing 3 and 4 of one item
        /// give 7; consumedOnly keeps only those flagged consume.
        /// </summary>
        public static List<ItemAmount> Items(QuestProgress quest, bool consumedOnly) =>
            Current(quest).Where(value => value.kind == "Item" &&
                !Done(quest, value) && !value.optional && (!consumedOnly || value.consume))
                .GroupBy(value => value.reference)
                .Select(group => new ItemAmount
                {
                    prefab = group.Key,
                    amount = group.Sum(value => value.count)
                }).ToList();

        /// <summary>
        /// Covers required objectives of every stage; a quest with no objectives is never complete.
        /// </summary>
        public static bool Complete(QuestProgress quest) =>
            quest != null && quest.objectives.Count > 0 &&
            quest.objectives.Where(value => !value.optional)
                .All(value => Done(quest, value));

        /// <summary>
        /// Marks every matching current-stage objective, so duplicates complete together, and
        /// reports whether any changed; only active quests are touched.
        /// </summary>
        public static bool Mark(QuestProgress quest, string kind, string reference)
        {
            if (quest == null || quest.state != "active") return false;
            bool changed = false;
            foreach (QuestObjective value in Current(quest).Where(value =>
                         value.kind == kind && value.reference == reference && !Done(quest, value)))
            {
                quest.completedObjectives.Add(value.id);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Item objectives are checked by holdings, not completion, so they are recorded here. The
        /// stage becomes the lowest stage above the current one: with stages 1, 3 and 5, stage 1
        /// goes to 3 and stage 5 goes to 6, where Current is empty and Ready is false.
        /// </summary>
        public static void Advance(QuestProgress quest)
        {
            foreach (QuestObjective value in Current(quest).Where(value =>
                         value.kind == "Item" && !value.optional))
                if (!Done(quest, value)) quest.completedObjectives.Add(value.id);
            quest.stage = quest.objectives.Where(value => value.stage > quest.stage)
                .Select(value => value.stage).DefaultIfEmpty(quest.stage + 1).Min();
        }
    }
}
