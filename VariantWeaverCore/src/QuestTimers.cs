/*
 * Timed quests: converting units to seconds, checking whether a timer runs and how long remains,
 * starting a QuestProgress from a quest node, and expiring due quests. An expiresAt of 0 means
 * untimed, so Running is false and Expire skips the quest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public static class QuestTimers
    {
        public static readonly string[] Units = {
            "Seconds", "Minutes",
            "Hours", "Days"
        };

        /// <summary>
        /// Seconds and any unrecognised unit both count as one second.
        /// </summary>
        public static double UnitSeconds(string unit) => unit switch
        {
            "Minutes" => 60d,
            "Hours" => 3600d,
            "Days" => 86400d,
            _ => 1d
        };

        public static bool Running(QuestProgress quest, double now) =>
            quest != null && quest.state != "expired" && quest.expiresAt > now;

        public static double Remaining(QuestProgress quest, double now) =>
            quest == null ? 0d : Math.Max(0d, quest.expiresAt - now);

        public static void Start(QuestProgress quest, Node node, double now)
        {
            quest.name = string.IsNullOrWhiteSpace(node.text) ? node.key : node.text;
            quest.instruction = node.reference;
            quest.state = "active";
            quest.timerMode = node.timerMode;
            // A non-positive timer leaves expiresAt at 0, meaning untimed.
            quest.expiresAt = node.timerSeconds > 0d ? now + node.timerSeconds : 0d;
            quest.objectiveItem = node.objectiveItem;
            quest.objectiveCount = node.objectiveCount;
            quest.destination = node.destination;
            // Starts at the lowest stage used, so objectives beginning at stage 2 start there
            // rather than at an empty stage 1.
            quest.stage = node.questObjectives.Count == 0
                ? 1 : node.questObjectives.Min(value => value.stage);
            quest.objectives = node.questObjectives.Select(value => value.Copy()).ToList();
            quest.completedObjectives.Clear();
        }

        public static List<QuestProgress> Expire(
            WorldData world, double now, Func<QuestProgress, bool> hold = null)
        {
            // A quest is due when its timer has passed, it is not already expired and hold does
            // not return true; a null hold holds nothing back.
            List<QuestProgress> due = world.questProgress.Where(q =>
                q.state != "expired" && q.expiresAt > 0d &&
                q.expiresAt <= now && hold?.Invoke(q) != true).ToList();
            foreach (QuestProgress quest in due)
            {
                world.quests.RemoveAll(q => q.player == quest.player && q.key == quest.key);
                // Reset mode clears the timer so the quest is not picked up again; other modes end
                // as expired. In both cases the QuestState entries with the same player and key
                // are removed first.
                if (quest.timerMode == "Reset")
                {
                    quest.state = "reset";
                    quest.expiresAt = 0d;
                }
                else quest.state = "expired";
            }
            return due;
        }
    }
}
