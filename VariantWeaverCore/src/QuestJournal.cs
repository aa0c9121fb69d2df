/*
 * Plain serializable records for a quest journal entry and its objectives; only
 * QuestObjective.Copy has behaviour.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public class QuestJournal
    {
        public string id = "", name = "", npc = "", npcName = "", instruction = "", state = "active", timerMode = "Expire", objectiveItem = "";
        public int objectiveCount, stage = 1;
        public List<QuestObjective> objectives = new List<QuestObjective>();
        public List<string> completedObjectives = new List<string>();
        public Vec position;
        public bool hasDestination;
        public double expiresAt;
    }

    [Serializable]
    public sealed class QuestObjective
    {
        public string id = Id.New(), kind = "Item", reference = "", label = "";
        /// <summary>
        /// Stage numbers group objectives into the stages that QuestBuilder walks.
        /// </summary>
        public int count = 1, stage = 1;
        public bool optional, consume = true;
        /// <summary>
        /// Copies every field including id, so a copy keeps the source's identity instead of
        /// getting a fresh Id.New value.
        /// </summary>
        public QuestObjective Copy() { return new QuestObjective { id = id, kind = kind, reference = reference, label = label, count = count, stage = stage, optional = optional, consume = consume }; }
    }
}
