/*
 * Formats dialogue text, resolves a speech node's replies to option nodes, checks reply
 * requirements and tracks a timed reveal of the displayed text. Resolve calls FindOption for each
 * declared choice, following Delay nodes and adding up their waits. DialogueRequirements.Check
 * reads quest state from WorldData and asks caller-supplied callbacks about ranks and items.
 * DialogueText keeps state between calls: Show sets the text and start time, and Visible later
 * works out how much of that text elapsed time has uncovered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VariantWeaver.Core
{
    public static class DialogueFormatting
    {
        public static string ReplyGroup(Choice choice)
        {
            string group = choice?.group;
            // A null choice, or a blank group, falls into "Conversation"; other groups are
            // trimmed.
            return string.IsNullOrWhiteSpace(group) ? "Conversation" : group.Trim();
        }
        public static string[] ReplyGroups(IEnumerable<Choice> choices)
        {
            // OrderBy is stable, so "Quests" comes first, then "Conversation", then every other
            // group in the order it first appeared.
            return (choices ?? Enumerable.Empty<Choice>()).Where(choice => choice != null).Select(ReplyGroup).Distinct(StringComparer.Ordinal)
                .OrderBy(group => group == "Quests" ? 0 : group == "Conversation" ? 1 : 2)
                .ToArray();
        }
        /// <summary>
        /// Replaces each {player} and {npc} token in one left-to-right pass into a separate
        /// builder, so a name that itself contains a token is not expanded again; for example "Hi
        /// {player}" with a null player gives "Hi Viking".
        /// </summary>
        public static string Expand(string text, string player, string npc)
        {
            if (text == null) text = "";
            player = Name(player, "Viking");
            npc = Name(npc, "NPC");
            var output = new StringBuilder();
            for (int index = 0; index < text.Length; index++)
            {
                string replacement = null;
                // The index moves to the token's last character, and the loop increment then steps
                // past it.
                if (Token(text, index, "{player}")) { replacement = player; index += "{player}".Length - 1; }
                else if (Token(text, index, "{npc}")) { replacement = npc; index += "{npc}".Length - 1; }
                // The length check runs before appending, counting one for a plain character, so
                // the output never grows beyond 12000 characters.
                if (output.Length + (replacement?.Length ?? 1) > 12000)
                    throw new InvalidOperationException("Dialogue name fields make this line too long. Use fewer fields.");
                if (replacement == null) output.Append(text[index]);
                else output.Append(replacement);
            }
            return output.ToString();
        }
        /// <summary>
        /// The bounds test comes first, so the ordinal comparison never reads past the end of the
        /// text.
        /// </summary>
        static bool Token(string text, int at, string token) { return at + token.Length <= text.Length && string.CompareOrdinal(text, at, token, 0, token.Length) == 0; }
        static string Name(string value, string fallback)
        {
            // Drops control characters and angle brackets, keeps the first 64 remaining characters
            // and trims them; a name that ends up empty takes the fallback.
            string safe = new string((value ?? "").Where(character => !char.IsControl(character) && character != '<' && character != '>').Take(64).ToArray()).Trim();
            return safe == "" ? fallback : safe;
        }
    }
    public static class DialogueOptions
    {
        /// <summary>
        /// Follows next links from target until it reaches an Option node, adding each Delay node's
        /// seconds on the way; for example Delay 2 then Delay 1.5 then an Option returns that
        /// option with a delay of 3.5. A missing node, any other kind, a delay with nextLinks, a
        /// non-finite delay or one outside 0.1 to 3600, or a revisited id ends the walk with null.
        /// </summary>
        public static Node FindOption(Graph graph, string target, out double delay)
        {
            delay = 0;
            HashSet<string> seen = new HashSet<string>();
            while (!string.IsNullOrEmpty(target) && seen.Add(target))
            {
                Node node = graph.Find(target);
                if (node?.kind == "Option") return node;
                if (node?.kind != "Delay" || node.nextLinks.Count > 0 || double.IsNaN(node.number) || double.IsInfinity(node.number) || node.number < .1 || node.number > 3600) break;
                delay += node.number;
                target = node.next;
            }
            // Resetting here means a failed walk never reports a partial sum.
            delay = 0;
            return null;
        }
        public static List<Choice> Resolve(Graph graph, Node speech)
        {
            // A speech node with no choices is treated as a single choice leading to its next
            // node.
            List<Choice> declared = speech.choices.Count == 0 ? new List<Choice> { new Choice { target = speech.next } } : speech.choices;
            List<Choice> resolved = new List<Choice>();
            foreach (Choice choice in declared)
            {
                double delay;
                Node option = FindOption(graph, choice.target, out delay);
                // If no option is found, the declared text and target are kept and the delay stays
                // zero.
                resolved.Add(new Choice { text = option?.text ?? choice.text, target = option?.id ?? choice.target, delay = delay });
            }
            return resolved;
        }
    }
    [Serializable]
    public sealed class DialogueRequirement
    {
        public string kind = "Item"; public string key = ""; public int count = 1;
        public DialogueRequirement Copy() { return new DialogueRequirement { kind = kind, key = key, count = count }; }
    }
    public static class DialogueRequirements
    {
        public static void Validate(IReadOnlyList<DialogueRequirement> requirements)
        {
            // Throws on a null list, more than eight entries, an unknown kind, a blank or
            // control-character key longer than 256 characters, or a count outside 1 to 100000.
            if (requirements == null || requirements.Count > 8 || requirements.Any(value => !(value != null && new[] { "Item", "QuestActive", "QuestCompleted", "Rank" }.Contains(value.kind)
                && !string.IsNullOrWhiteSpace(value.key) && value.key.Length <= 256 && !value.key.Any(char.IsControl) && value.count >= 1 && value.count <= 100000)))
                throw new InvalidOperationException("Use up to eight item, quest or rank requirements per reply.");
        }
        /// <summary>
        /// Returns the message for the first unmet requirement, in list order, or an empty string
        /// when all are met; item requirements always pass when hasItems is null.
        /// </summary>
        public static string Check(WorldData world, string player, IEnumerable<DialogueRequirement> requirements, Func<string, bool> hasRank,
            Func<string, int, bool> hasItems = null)
        {
            foreach (DialogueRequirement requirement in requirements)
            {
                // When the player has no progress entry for that key, quest is null, so both quest
                // kinds fail.
                var quest = world.questProgress.Find(value => value.player == player && value.key == requirement.key);
                if (requirement.kind == "QuestActive" && quest?.state != "active") return "Requires quest: " + requirement.key;
                if (requirement.kind == "QuestCompleted" && quest?.state != "complete") return "Complete quest: " + requirement.key;
                if (requirement.kind == "Rank" && !hasRank(requirement.key)) return "Requires rank: " + requirement.key;
                if (requirement.kind == "Item" && hasItems != null && !hasItems(requirement.key, requirement.count)) return "Requires " + requirement.count + " " + requirement.key;
            }
            return "";
        }
    }
    [Serializable]
    public sealed class QuestDialogueCard
    {
        public string title = "", instruction = "", state = "Available";
        public int stage = 1;
        public List<QuestObjective> objectives = new List<QuestObjective>();
        public List<string> completed = new List<string>();
        public List<ItemAmount> rewards = new List<ItemAmount>();
    }
    /// <summary>
    /// Holds the text on screen and the reveal state that Visible reads; the private fields are set
    /// together by Show.
    /// </summary>
    public sealed class DialogueText
    {
        public string Text { get; private set; } = "";
        private string run = "";
        private int prefix;
        private double started;
        private float speed;
        private bool revealed;
        private SceneDialogueText formattedText;
        private bool formatted;
        public void Show(string runId, string text, bool append, float percent, double now, bool richText = false)
        {
            // Text is appended only within the same run and the same rich-text mode; otherwise the
            // new text replaces what was shown.
            string previous = append && runId == run && formatted == richText ? Text : "";
            // The long cast keeps the sum from overflowing; if the combined text would exceed
            // 12000 characters, the earlier text is dropped.
            if ((long)previous.Length + text.Length > 12000) previous = "";
            Text = previous + text;
            formatted = richText;
            formattedText = richText ? SceneDialogueText.Parse(Text, 12000, 48000) : null;
            // Prefix counts the characters already shown, using the parsed character count for
            // rich text, so the reveal of appended text starts after them.
            prefix = richText ? SceneDialogueText.Parse(previous, 12000, 48000).CharacterCount : previous.Length;
            run = runId; speed = percent; started = now; revealed = false;
        }
        public void Reveal() { revealed = true; }
        public void Clear() { Text = ""; run = ""; prefix = 0; formattedText = null; }
        /// <summary>
        /// Reveals the prefix plus half the speed for each second since Show; for example speed 40
        /// after 2 seconds reveals 40 characters past the prefix. Reveal, or a speed of zero or
        /// less, shows everything.
        /// </summary>
        public string Visible(double now)
        {
            if (revealed || speed <= 0) return Text;
            if (formattedText != null)
                return formattedText.Reveal(prefix + (int)Math.Min(formattedText.CharacterCount, Math.Max(0, now - started) * speed * 0.5));
            int end = Math.Min(Text.Length, prefix + (int)Math.Min(Text.Length, Math.Max(0, now - started) * speed * 0.5));
            // Steps back one character rather than cut a surrogate pair in half.
            if (end > 0 && end < Text.Length && char.IsHighSurrogate(Text[end - 1])) end--;
            return Text.Substring(0, end);
        }
    }
}
