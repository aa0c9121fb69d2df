/*
 * Prepares a speech's choices for display: each Option reply gets its lock state and, when its
 * quest key or reward kit resolves, a quest card. Card fields come first from the player's
 * progress record, then from the GiveQuest node, then from defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public static class QuestDialogueCards
    {
        public static void Decorate(WorldData world, GraphEngine engine, Run run, Node speech, Func<string, bool> hasRank)
        {
            for (int i = 0; i < speech.choices.Count; i++)
            {
                var choice = speech.choices[i];
                var option = engine.ReplyNode(run, i);
                if (option?.kind != "Option") continue;
                choice.lockReason = DialogueRequirements.Check(world, run.player, option.optionRequirements, hasRank);
                choice.available = choice.lockReason == "";
                // Custom locked text replaces the requirement message only on a locked choice.
                if (!choice.available && option.optionLockedText != "") choice.lockReason = option.optionLockedText;
                var state = world.questProgress.Find(value => value.player == run.player && value.key == option.optionQuestKey);
                // The running graph is searched before all of the world's graphs; when no record,
                // GiveQuest node or kit is found, no card is set.
                var start = run.graph.nodes.Find(value => value.kind == "GiveQuest" && value.key == option.optionQuestKey) ?? world.graphs.SelectMany(graph => graph.nodes).FirstOrDefault(value => value.kind == "GiveQuest" && value.key == option.optionQuestKey);
                var reward = world.kits.Find(value => value.id == option.optionRewardKit);
                if (state == null && start == null && reward == null) continue;
                // Objectives are copied so that edits to the card leave the source lists alone,
                // and rewards are capped at 32 items.
                choice.quest = new QuestDialogueCard
                {
                    title = state?.name ?? start?.text ?? "Reward",
                    instruction = state?.instruction ?? start?.reference ?? "",
                    state = state?.state ?? "Available",
                    stage = state?.stage ?? 1,
                    objectives = (state?.objectives ?? start?.questObjectives ?? new List<QuestObjective>()).Select(value => value.Copy()).ToList(),
                    completed = (state?.completedObjectives ?? new List<string>()).ToList(),
                    rewards = reward == null ? new List<ItemAmount>() : reward.items.Take(32).ToList()
                };
            }
        }
    }
}
