/*
 * Builds a dialogue graph from a draft that offers, tracks and rewards a quest. Nodes are made
 * through the local helpers Add, Reply and Speak and linked by id, so each node exists before
 * anything points at it, and links that need later nodes are filled in as the stage loop runs. The
 * start node leads to a HasCompletedQuest check, then a HasQuest check, then the offer, and stages
 * are visited in ascending order before the reward claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class QuestDraft
    {
        public string name = "A new quest", key = "", instruction = "I could use your help.", rewardKit = "";
        public List<QuestObjective> objectives = new List<QuestObjective>();
    }

    public static class QuestBuilder
    {
        public static Graph Build(QuestDraft draft)
        {
            if (draft == null || string.IsNullOrWhiteSpace(draft.name) || draft.name.Length > 100 || string.IsNullOrWhiteSpace(draft.key) || draft.key.Length > 128 || draft.instruction == null || draft.instruction.Length > 256 || draft.rewardKit == null || draft.rewardKit.Length > 128) throw new InvalidOperationException("Add a quest name, a key and its instructions.");
            QuestObjectives.Validate(draft.objectives);
            if (draft.objectives.Count == 0 || draft.objectives.All(value => value.optional)) throw new InvalidOperationException("Add at least one required objective.");
            if (draft.objectives.GroupBy(value => value.stage).Any(group => group.All(value => value.optional))) throw new InvalidOperationException("Each stage needs a required objective.");

            var graph = new Graph { name = draft.name };
            Node Add(string kind, string text = "") { var node = NodeCatalog.Create(kind); node.text = text; graph.nodes.Add(node); return node; }
            // Every reply, including the leave option, carries the quest key and reward kit that
            // dialogue cards look up; only the leave option is moved to the Conversation group.
            Node Reply(string text, Node next) { var option = Add("Option", text); option.next = next.id; option.optionGroup = "Quests"; option.optionQuestKey = draft.key; option.optionRewardKit = draft.rewardKit; return option; }
            void Speak(Node speech, params Node[] replies) { speech.choices = replies.Select(node => new Choice { target = node.id }).ToList(); }
            var start = Add("Start");
            graph.entry = start.id;
            var end = Add("End");
            var question = Reply("I'll be back.", end); question.optionGroup = "Conversation";

            // Finish immediately when a returning player has already completed this quest.
            var completed = Add("Dialogue", "That is everything. Thanks for the help!");
            Speak(completed, question);
            var incomplete = Add("Dialogue", "Something is still missing. Check the objectives and try again.");
            Speak(incomplete, question);
            var claimLack = Add("Dialogue", "Make some room in your inventory, then ask me for your reward.");
            Speak(claimLack, question);
            // Without a reward kit this step only completes the quest; its otherwise path leads to
            // the make-room line.
            var claim = Add(draft.rewardKit == "" ? "CompleteQuest" : "ClaimQuestReward");
            claim.key = draft.key; claim.reference = draft.rewardKit; claim.next = completed.id; claim.otherwise = claimLack.id;
            var ready = Add("Dialogue", "All done. Your reward is ready.");
            Speak(ready, Reply("Claim reward", claim), question);
            var returning = Add("HasCompletedQuest"); returning.key = draft.key; returning.next = completed.id; start.next = returning.id;

            // HasQuest leads to the first stage gate, or otherwise to the offer. Accepting stores
            // copies of the objectives and goes straight to the first stage's speech.
            var already = Add("HasQuest"); already.key = draft.key; returning.otherwise = already.id;
            var accept = Add("GiveQuest", draft.name); accept.key = draft.key; accept.reference = draft.instruction; accept.questObjectives = new List<QuestObjective>(draft.objectives.Select(value => value.Copy())); accept.otherwise = incomplete.id;
            var offer = Add("Dialogue", draft.instruction);
            Speak(offer, Reply("Accept quest", accept), question); already.otherwise = offer.id;

            int[] stages = draft.objectives.Select(value => value.stage).Distinct().OrderBy(value => value).ToArray();
            Node previousGate = null, previousAdvance = null;
            // Each stage adds three things: a gate whose next is its speech and whose otherwise is
            // the next stage's gate, a speech listing its objectives, and an advance step leading
            // to the following stage's speech. Stage numbers need not be consecutive.
            foreach (var stage in stages)
            {
                var objectives = draft.objectives.Where(value => value.stage == stage).ToArray();
                var stageSpeech = Add("Dialogue", "Stage " + stage + "\n" + string.Join("\n", objectives.Select(value => value.label != "" ? value.label : value.kind == "Item" ? "Bring " + value.count + " " + value.reference : value.kind == "Npc" ? "Speak to the marked NPC." : "Clear the encounter.")));
                // Text over 3900 characters is cut, and a note is added pointing to the objective
                // list.
                if (stageSpeech.text.Length > 3900) stageSpeech.text = stageSpeech.text.Substring(0, 3900) + "\nSee the objectives beside this conversation.";
                var advance = Add("AdvanceQuestStage"); advance.key = draft.key; advance.otherwise = incomplete.id;
                var replies = new List<Node> { Reply("Complete this stage", advance), question };
                Node firstSpawner = null, priorClear = null;
                // Encounters chain as trigger, wait, trigger, wait, and the last wait returns to
                // the stage speech; Start encounter is inserted between Complete this stage and
                // the leave option.
                foreach (var encounter in objectives.Where(value => value.kind == "Encounter"))
                {
                    var trigger = Add("TriggerSpawner"); trigger.reference = encounter.reference; trigger.otherwise = incomplete.id;
                    var wait = Add("WaitSpawnerClear"); wait.reference = encounter.reference; wait.key = draft.key; wait.otherwise = incomplete.id; trigger.next = wait.id;
                    if (priorClear != null) priorClear.next = trigger.id;
                    if (firstSpawner == null) firstSpawner = trigger; priorClear = wait;
                }
                if (firstSpawner != null) { priorClear.next = stageSpeech.id; replies.Insert(1, Reply("Start encounter", firstSpawner)); }
                Speak(stageSpeech, replies.ToArray());
                var stageGate = Add("QuestStage"); stageGate.key = draft.key; stageGate.number = stage; stageGate.next = stageSpeech.id;
                if (previousGate == null) { already.next = stageGate.id; accept.next = stageSpeech.id; } else previousGate.otherwise = stageGate.id;
                if (previousAdvance != null) previousAdvance.next = stageSpeech.id;
                previousGate = stageGate; previousAdvance = advance;
            }
            // At least one stage exists because a required objective does, so both are set: the
            // last gate falls through to the reward-ready line and the last advance leads to the
            // claim.
            previousGate.otherwise = ready.id; previousAdvance.next = claim.id;

            // Nodes are laid out in columns of eight, 370 apart, with rows 240 apart; node 9 sits
            // at (410, 280).
            for (int i = 0; i < graph.nodes.Count; i++) { graph.nodes[i].x = 40 + i / 8 * 370; graph.nodes[i].y = 40 + i % 8 * 240; }
            return graph;
        }
    }
}
