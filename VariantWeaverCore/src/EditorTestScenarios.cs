/*
 * Saves and restores one player's editor preview state as a test scenario: items, skill levels,
 * personal keys, non-admin roles and quest progress. Capture copies that state out of a
 * GraphPreview, and Apply writes a scenario back into the preview, replacing the player's roles,
 * assignments and quest entries. Both pass through Validate, which throws
 * InvalidOperationException with user-facing text at the first group of checks that fails. Quest
 * timers are stored as seconds remaining, measured from the preview clock, and Apply turns them
 * back into absolute expiry times.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class EditorTestQuest
    {
        /// <summary>
        /// Snapshot of one quest's progress; remainingSeconds is relative to the preview clock, not
        /// an absolute time.
        /// </summary>
        public string key = "", name = "", instruction = "", state = "active", timerMode = "Expire", objectiveItem = "", destination = "";
        public double remainingSeconds;
        public int objectiveCount, stage = 1;
        public List<QuestObjective> objectives = new List<QuestObjective>();
        public List<string> completedObjectives = new List<string>();
    }
    [Serializable]
    public sealed class EditorTestScenario
    {
        /// <summary>
        /// Validate requires the id to parse as an "N" form Guid and the name to be non-blank and
        /// at most 80 characters.
        /// </summary>
        public string id = Id.New(), name = "New scenario";
        public Dictionary<string, int> items = new Dictionary<string, int>(), keys = new Dictionary<string, int>();
        public Dictionary<string, double> skills = new Dictionary<string, double>();
        public List<EditorTestQuest> quests = new List<EditorTestQuest>();
        public List<string> roles = new List<string>();
        public bool rewardsFit = true, teleportAllowed = true;
    }
    public static class EditorTestScenarios
    {
        /// <summary>
        /// MaximumQuests also caps the number of roles and each quest's completed objectives.
        /// </summary>
        public const int MaximumScenarios = 64, MaximumItems = 128, MaximumQuests = 32;
        public static void Validate(EditorTestScenario scenario)
        {
            // Null collections are rejected here, before the counts and contents below are read.
            if (scenario == null || !Guid.TryParseExact(scenario.id, "N", out _) || !Text(scenario.name, 80, true)
                || scenario.items == null || scenario.skills == null || scenario.keys == null || scenario.quests == null || scenario.roles == null)
                throw new InvalidOperationException("The test scenario is incomplete.");
            if (scenario.items.Count > MaximumItems || scenario.skills.Count > MaximumItems || scenario.keys.Count > MaximumItems || scenario.quests.Count > MaximumQuests || scenario.roles.Count > MaximumQuests)
                throw new InvalidOperationException("Use up to 128 items, skills and keys, 32 quests and 32 roles per scenario.");
            // Items and keys allow 0 to 100000, skills allow finite levels from 0 to 100, and
            // roles must differ from "Admin" and from each other, ignoring case.
            if (scenario.items.Any(item => !Text(item.Key, 256, true) || item.Value < 0 || item.Value > 100000) || scenario.skills.Any(skill => !Text(skill.Key, 80, true) || !Finite(skill.Value) || skill.Value < 0 || skill.Value > 100)
                || scenario.keys.Any(key => !ValidKey(key.Key) || key.Value < 0 || key.Value > 100000) || scenario.roles.Any(role => !Text(role, 80, true) || role.Equals("Admin", StringComparison.OrdinalIgnoreCase))
                || scenario.roles.Distinct(StringComparer.OrdinalIgnoreCase).Count() != scenario.roles.Count)
                throw new InvalidOperationException("Check the item counts, skill levels, personal keys and non-admin roles.");
            foreach (EditorTestQuest quest in scenario.quests)
            {
                // Only the quest key must be non-blank; name, instruction, item and destination
                // may be empty but not null. The stage must be 1 to 17.
                if (quest == null || !Text(quest.key, 160, true) || !Text(quest.name, 160) || !Text(quest.instruction, 1000) || !Text(quest.objectiveItem, 256) || !Text(quest.destination, 256)
                    || !new[] { "active", "complete", "expired", "cooldown", "reset" }.Contains(quest.state) || !new[] { "Expire", "Reset" }.Contains(quest.timerMode) || !Finite(quest.remainingSeconds) || quest.remainingSeconds < 0
                    || quest.remainingSeconds > 31536000 || quest.objectiveCount < 0 || quest.objectiveCount > 100000 || quest.stage < 1 || quest.stage > 17 || quest.completedObjectives == null || quest.completedObjectives.Count > MaximumQuests)
                    throw new InvalidOperationException("Check the test quest state, stage and timer.");
                // Objectives are checked by QuestObjectives.Validate before completed ids are
                // matched against them.
                QuestObjectives.Validate(quest.objectives);
                // Completed ids must be unique, and each must name an objective of the same quest.
                if (quest.completedObjectives.Distinct().Count() != quest.completedObjectives.Count
                    || quest.completedObjectives.Any(id => !quest.objectives.Any(objective => objective.id == id)))
                    throw new InvalidOperationException("A completed objective is missing from the test quest.");
            }
            // Quest keys are compared ordinally, so keys differing only in case count as distinct.
            if (scenario.quests.Select(quest => quest.key).Distinct().Count() != scenario.quests.Count)
                throw new InvalidOperationException("Each test quest needs its own key.");
        }
        /// <summary>
        /// Copies the preview's dictionaries into new ones, so later preview changes leave the
        /// scenario unchanged. Admin roles are filtered out so the result can pass Validate, which
        /// runs last and throws if the preview state exceeds the scenario limits.
        /// </summary>
        public static EditorTestScenario Capture(GraphPreview preview, string player, string name)
        {
            var value = new EditorTestScenario
            {
                name = name, rewardsFit = preview.RewardsFit, teleportAllowed = preview.TeleportAllowed,
                items = new Dictionary<string, int>(preview.Items), skills = new Dictionary<string, double>(preview.SkillLevels), keys = new Dictionary<string, int>(preview.Keys)
            };
            value.roles = preview.World.assignments.Where(assignment => assignment.identity == player
                && !assignment.role.Equals("Admin", StringComparison.OrdinalIgnoreCase)).Select(assignment => assignment.role).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            value.quests = preview.World.questProgress.Where(progress => progress.player == player).Select(quest => new EditorTestQuest
            {
                key = quest.key, name = quest.name, instruction = quest.instruction, state = quest.state, timerMode = quest.timerMode,
                remainingSeconds = Math.Max(0, quest.expiresAt - preview.Now), objectiveItem = quest.objectiveItem, objectiveCount = quest.objectiveCount, destination = quest.destination, stage = quest.stage,
                objectives = quest.objectives.Select(objective => objective.Copy()).ToList(), completedObjectives = quest.completedObjectives.ToList()
            }).ToList();
            Validate(value);
            return value;
        }
        public static void Apply(EditorTestScenario scenario, GraphPreview preview, string player)
        {
            // Validation comes first, so an invalid scenario leaves the preview unchanged.
            Validate(scenario);
            // Replace clears the target before copying, so entries missing from the scenario
            // disappear from the preview.
            Replace(preview.Items, scenario.items);
            Replace(preview.SkillLevels, scenario.skills);
            Replace(preview.Keys, scenario.keys);
            preview.RewardsFit = scenario.rewardsFit;
            preview.TeleportAllowed = scenario.teleportAllowed;
            // Every assignment for this player is removed, including an Admin one, and only the
            // scenario's non-admin roles are added back.
            preview.World.assignments.RemoveAll(value => value.identity == player);
            foreach (string role in scenario.roles)
            {
                // A role missing from the world is created, so each new assignment names an
                // existing role.
                if (!preview.World.roles.Any(value => value.name == role)) preview.World.roles.Add(new Role { name = role });
                preview.World.assignments.Add(new Assignment { identity = player, role = role });
            }
            // Both the player's quests and their progress are removed, but only progress is
            // rebuilt from the scenario.
            preview.World.quests.RemoveAll(value => value.player == player);
            preview.World.questProgress.RemoveAll(value => value.player == player);
            foreach (EditorTestQuest quest in scenario.quests) preview.World.questProgress.Add(new QuestProgress
            {
                player = player, key = quest.key, name = quest.name, instruction = quest.instruction, state = quest.state, timerMode = quest.timerMode,
                expiresAt = quest.remainingSeconds > 0 ? preview.Now + quest.remainingSeconds : 0, objectiveItem = quest.objectiveItem, objectiveCount = quest.objectiveCount, destination = quest.destination, stage = quest.stage,
                objectives = quest.objectives.Select(value => value.Copy()).ToList(), completedObjectives = quest.completedObjectives.ToList()
            });
        }
        /// <summary>
        /// Splits the key into at most three parts, so colons after the second one stay in the last
        /// part; "p:quest:a:b" gives the parts "p", "quest" and "a:b". The first part must pass
        /// WeaverKeys.Valid, and a chest key's last part must be an "N" form Guid.
        /// </summary>
        public static bool ValidKey(string key)
        {
            if (!Text(key, 320, true)) return false;
            var parts = key.Split(new[] { ':' }, 3);
            return parts.Length == 3 && WeaverKeys.Valid(parts[0]) && Text(parts[2], 256, true)
                && (parts[1] == "quest" || (parts[1] == "chest" && Guid.TryParseExact(parts[2], "N", out _)));
        }
        static bool Text(string value, int maximum, bool required = false)
        {
            // Allows newline and carriage return but no other control characters; required also
            // rejects blank text.
            return value != null && value.Length <= maximum && (!required || !string.IsNullOrWhiteSpace(value)) && !value.Any(character => char.IsControl(character) && character != '\n' && character != '\r');
        }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        static void Replace<T>(Dictionary<string, T> target, Dictionary<string, T> source) { target.Clear(); foreach (var item in source) target[item.Key] = item.Value; }
    }
}
