/*
 * Serializable per-player quest progress: name, instruction, state ("active" by default, set to
 * "reset" or "expired" by QuestTimers), timer mode and expiry time (0 for none), current stage,
 * copied objectives and the ids of completed ones.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public class QuestProgress
    {
        public string player = "";
        public string key = "";
        public string name = "";
        public string instruction = "";
        public string state = "active";
        public string timerMode = "Expire";
        public string objectiveItem = "";
        public string destination = "";
        public int objectiveCount;
        public double expiresAt;
        public int stage = 1;
        public List<QuestObjective> objectives = new List<QuestObjective>();
        public List<string> completedObjectives = new List<string>();
    }
}
