/*
 * Checks script graphs for an editor and turns every problem found into a readable message instead
 * of throwing, then adds softer hints about reachability and unconnected outputs. Validate runs
 * first, and Review builds on its result with a breadth-first walk that follows the edges
 * OutputTargets yields. The rest are small helpers: serializable notice and NPC records with
 * default values, numeric comparison and parsing, an edit buffer for numeric text fields, a
 * transfer cap, role-based capability checks, and cooldown lookup and formatting.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    public static class Nodes
    {
        /// <summary>
        /// Built once when the class is first used, from NodeCatalog.All; Validate rejects any node
        /// whose kind is not in this array.
        /// </summary>
        public static readonly string[] Kinds = NodeCatalog.All.Select(n => n.Kind).ToArray();

        /// <summary>
        /// Returns a list of issue strings, and an empty list means nothing was found. The item and
        /// prefab predicates are optional registry lookups: when one is null, its checks are
        /// skipped. The first three checks return at once because the rest dereference nodes. After
        /// that, issues pile up, so one node can report several.
        /// </summary>
        public static List<string> Validate(Graph g, Func<string, bool> item = null, Func<string, bool> prefab = null)
        {
            var issues = new List<string>();
            if (g == null) { issues.Add("Missing graph."); return issues; }
            // Both an empty graph and one with more than 256 nodes stop validation here.
            if (g.nodes == null || g.nodes.Count == 0 || g.nodes.Count > 256) { issues.Add("A graph must contain 1–256 nodes."); return issues; }
            if (g.nodes.Any(node => node == null)) { issues.Add("Null node."); return issues; }
            // Comparing the distinct count with the total catches duplicates: ids a, a, b give 2
            // against 3. Validation goes on after this issue.
            if (g.nodes.Any(node => string.IsNullOrWhiteSpace(node.id)) || g.nodes.Select(node => node.id).Distinct().Count() != g.nodes.Count) issues.Add("Node IDs must be unique and nonempty.");
            if (g.Find(g.entry) == null) issues.Add("Select a valid entry node.");
            issues.AddRange(GraphParameters.Validate(g));
            issues.AddRange(GraphSections.Validate(g));
            // The null-conditional skips this when the entry is missing, which was already
            // reported above.
            if (g.Find(g.entry)?.kind == "Comment") issues.Add("A comment cannot be the graph entry.");
            foreach (Node n in g.nodes)
            {
                // Every node must carry these narrator settings, whatever its kind, and the voice
                // comparison is exact and case-sensitive.
                if (n.dialogueNarratorVoice != "male" && n.dialogueNarratorVoice != "female") issues.Add(n.id + ": Choose the male or female narrator voice.");
                // NaN fails every ordered comparison, so it needs its own check for the range test
                // to reject it.
                if (float.IsNaN(n.dialogueNarratorSpeed) || float.IsInfinity(n.dialogueNarratorSpeed) || n.dialogueNarratorSpeed < .75f || n.dialogueNarratorSpeed > 1.5f) issues.Add(n.id + ": Speaking speed must be between 0.75 and 1.5.");
                if (n.dialogueSpokenText == null || n.dialogueSpokenText.Length > 4000) issues.Add(n.id + ": Keep spoken text within 4000 characters.");
                // The called validators and the checks below report failure by throwing
                // InvalidOperationException. The catch turns the first such message into one issue
                // for this node, and the checks after it in the block are skipped. Other exception
                // types are not caught here.
                try
                {
                    QuestObjectives.Validate(n.questObjectives);
                    DialogueRequirements.Validate(n.optionRequirements);
                    if (n.kind == "Dialogue" && n.dialogueRichText) SceneDialogueText.Parse(n.text, 4000, 4000);
                    // Any one of these field limits throws the same general message. The colour
                    // passes if it parses as a colour or names a declared Text parameter, and an
                    // empty gesture is allowed.
                    if (n.optionGroup == null || n.optionGroup.Length > 32 || n.optionGroup.Any(char.IsControl) || n.optionQuestKey == null || n.optionQuestKey.Length > 128 || n.optionRewardKit == null || n.optionRewardKit.Length > 128 || n.optionLockedText == null || n.optionLockedText.Length > 250 ||
                        (!SceneDialogueText.IsColor(n.dialogueColor) && !GraphParameters.DeclaredToken(g, n.dialogueColor, "Text")) || !new[] { "", "wave", "point", "cheer", "bow", "laugh", "sit" }.Contains(n.dialogueGesture) || n.dialogueAudio == null || n.dialogueAudio.Length > 128)
                        throw new InvalidOperationException("Invalid reply or dialogue settings.");
                    // A declared Item parameter token is accepted without asking the item
                    // predicate; only literal item names go to the registry.
                    if (item != null && (n.questObjectives.Any(value => value.kind == "Item" && !GraphParameters.DeclaredToken(g, value.reference, "Item") && !item(value.reference)) ||
                        n.optionRequirements.Any(value => value.kind == "Item" && !GraphParameters.DeclaredToken(g, value.key, "Item") && !item(value.key))))
                        throw new InvalidOperationException("An objective or reply uses an item that is not installed.");
                }
                catch (InvalidOperationException error) { issues.Add(n.id + ": " + error.Message); }
                // QuestStage also needs a whole stage: 2.5 fails because Math.Floor gives 2.
                if (new[] { "QuestStage", "HasQuestObjectives", "AdvanceQuestStage", "ClaimQuestReward" }.Contains(n.kind) &&
                    (string.IsNullOrWhiteSpace(n.key) || (n.kind == "QuestStage" && (n.number < 1 || n.number > 16 || n.number != Math.Floor(n.number)))))
                    issues.Add(n.id + ": Choose a quest key and a stage from 1 to 16.");
                if (!Kinds.Contains(n.kind)) issues.Add(n.id + ": Unknown node type.");
                // Whether a node needs an event reference is decided by GraphReferences.Kind, not
                // by comparing its kind string directly.
                if (GraphReferences.Kind(n) == "Event" && string.IsNullOrWhiteSpace(n.reference)) issues.Add(n.id + ": Choose a saved custom event.");
                if (n.kind == "IsPropHuntPhase" && !GraphParameters.DeclaredToken(g, n.text, "Text") && !new[] { "Lobby", "Countdown", "Hiding", "Hunting", "Finished", "Cancelled" }.Contains(n.text)) issues.Add(n.id + ": Choose a prop hunt phase.");
                // Besides the named phases and a declared Text token, a 32-hex-digit GUID in "N"
                // format is accepted.
                if (n.kind == "IsEventPhase" && !GraphParameters.DeclaredToken(g, n.text, "Text") && !new[] { "Lobby", "Countdown", "Results", "Cancelled" }.Contains(n.text) && !Guid.TryParseExact(n.text, "N", out _)) issues.Add(n.id + ": Choose an event phase.");
                if (n.kind == "Dialogue" && (float.IsNaN(n.textSpeed) || float.IsInfinity(n.textSpeed) || n.textSpeed < 0 || n.textSpeed > 200))
                    issues.Add(n.id + ": Text speed must be 0–200 percent. Zero shows the text immediately.");
                if (n.kind == "Option" && n.text?.Length > 250) issues.Add(n.id + ": Keep response text within 250 characters.");
                if ((n.kind == "SetSkillLevel" || n.kind == "IsSkillRange") &&
                    (string.IsNullOrEmpty(n.reference) || n.number < 0 || n.number > 100))
                    issues.Add(n.id + ": Choose a skill and a level from 0 to 100.");
                // IsSkillRange uses number as the minimum and timerSeconds as the maximum: a
                // minimum of 20 with a maximum of 10 fails.
                if (n.kind == "IsSkillRange" && (double.IsNaN(n.timerSeconds) || double.IsInfinity(n.timerSeconds) || n.timerSeconds < n.number || n.timerSeconds > 100))
                    issues.Add(n.id + ": Maximum skill level must be between the minimum and 100.");
                if ((n.kind == "SetPlayerSize" || n.kind == "IsPlayerSize") && !PlayerSizeGraphRules.ValidScale(n.number))
                    issues.Add(n.id + ": Player size must be from 0.1 to 10 times normal.");
                if (n.kind == "SetPlayerSize")
                {
                    if (!PlayerSizeGraphRules.ValidDuration(n.sizeDuration)) issues.Add(n.id + ": Choose Permanent or Zone for the size duration.");
                    if (n.sizeDuration == "Zone" && string.IsNullOrWhiteSpace(n.reference)) issues.Add(n.id + ": Choose a saved zone for the temporary size.");
                }
                else if (n.kind == "IsPlayerSize" && !PlayerSizeGraphRules.ValidComparison(n.sizeComparison)) issues.Add(n.id + ": Choose Equal, At least or At most for the size comparison.");
                // float.IsFinite rejects both NaN and infinities.
                if (n.kind == "Comment" && (!float.IsFinite(n.width) || !float.IsFinite(n.height) || n.width < 200 || n.width > 960 || n.height < 120 || n.height > 720))
                    issues.Add(n.id + ": Comment size must be 200–960 wide and 120–720 high.");
                // This bound applies to every node, even kinds that do not use number.
                if (double.IsNaN(n.number) || double.IsInfinity(n.number) || Math.Abs(n.number) > 1000000) issues.Add(n.id + ": Invalid number.");
                if (float.IsNaN(n.x) || float.IsNaN(n.y) || float.IsInfinity(n.x) || float.IsInfinity(n.y) || Math.Abs(n.x) > 100000 || Math.Abs(n.y) > 100000) issues.Add(n.id + ": Invalid canvas position.");
                if (!new[] { "Player", "Global", "Entity", "Execution" }.Contains(n.scope)) issues.Add(n.id + ": Invalid variable scope.");
                // These strings must be non-null on every node, so an empty string stands for
                // unset.
                if (n.text == null || n.text.Length > 4000 || n.key == null || n.key.Length > 128 || n.reference == null || n.reference.Length > 256) issues.Add(n.id + ": Invalid text.");
                // The rank "Admin" is rejected in any letter case.
                if ((n.kind == "GrantRank" || n.kind == "RemoveRank") && (string.IsNullOrWhiteSpace(n.text) || n.text.Length > 32 || string.Equals(n.text, "Admin", StringComparison.OrdinalIgnoreCase))) issues.Add(n.id + ": Choose a rank with no admin permissions.");
                if ((n.kind == "InGuild" || n.kind == "SameGuild") && (string.IsNullOrWhiteSpace(n.text) || n.text.Length > (n.kind == "InGuild" ? 64 : 128) || n.text.Any(char.IsControl) || n.text.Contains('<') || n.text.Contains('>'))) issues.Add(n.id + ": Choose a guild name or an online player.");
                // The amount is parsed in the invariant culture, with only a decimal point and a
                // sign allowed, so thousands separators fail. The scaling test keeps four
                // decimals: 1.2345 × 10000 = 12345 passes, while 1.23456 × 10000 = 12345.6 differs
                // from its truncation and fails. A leading minus parses and is then rejected as
                // negative.
                if (new[] { "HasWalletFunds", "GiveWalletFunds", "TakeWalletFunds" }.Contains(n.kind) && (!decimal.TryParse(n.text, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out decimal walletAmount) || walletAmount < 0 || walletAmount > (decimal)9000000000000L || walletAmount * 10000 != decimal.Truncate(walletAmount * 10000))) issues.Add(n.id + ": Enter a nonnegative wallet amount with up to four decimal places.");
                if (n.kind == "SetCheckpoint" && (string.IsNullOrWhiteSpace(n.key) || n.key.Length > 64 || (n.text != null && n.text.Length > 64))) issues.Add(n.id + ": Name the checkpoint key and keep its name within 64 characters.");
                // This else-if chain runs the connection checks and the kind-specific checks only
                // when the choices and link lists are well formed. A node with bad choices gets
                // none of the checks below.
                if (n.choices == null || n.choices.Count > 8) issues.Add(n.id + ": Maximum 8 dialogue choices.");
                else if (n.choices.Any(c => c == null || c.text == null || c.text.Length > 250)) issues.Add(n.id + ": Invalid dialogue choice.");
                else if (n.nextLinks == null || n.falseLinks == null || n.nextLinks.Count() > 31 || n.falseLinks.Count() > 31) issues.Add(n.id + ": Invalid output connections.");
                else
                {
                    // Each of these three loops walks all targets again, so a node can report the
                    // same problem more than once.
                    foreach (string target in GraphConnections.AllTargets(n)) if (!string.IsNullOrEmpty(target) && g.Find(target) == null) issues.Add(n.id + ": Connection points to a missing node.");
                    foreach (string target in GraphConnections.AllTargets(n)) if (!string.IsNullOrEmpty(target) && g.Find(target)?.kind == "Comment") issues.Add(n.id + ": Comments cannot be connected.");
                    foreach (string target in GraphConnections.AllTargets(n)) if (!string.IsNullOrEmpty(target) && g.Find(target)?.kind == "Start") issues.Add(n.id + ": Origin nodes cannot receive connections.");
                    if (new[] { "HasItem", "GiveItem", "TakeItem", "Trade" }.Contains(n.kind))
                    {
                        if (n.number < 1 || n.number > 1000 || n.number != Math.Floor(n.number)) issues.Add(n.id + ": Item count must be a whole number from 1–1000.");
                        if (item != null && !GraphParameters.DeclaredToken(g, n.reference, "Item") && !item(n.reference)) issues.Add(n.id + ": Item is not registered: " + n.reference);
                        // Trade keeps the payment item in key and its price in text, separate from
                        // the traded item in reference.
                        if (n.kind == "Trade" && item != null && !GraphParameters.DeclaredToken(g, n.key, "Item") && !item(n.key)) issues.Add(n.id + ": Payment item is not registered: " + n.key);
                    }
                    if (n.kind == "Spawn" && (n.number < 1 || n.number > 20 || n.number != Math.Floor(n.number))) issues.Add(n.id + ": Spawn count must be a whole number from 1–20.");
                    // Prefabs have no parameter-token bypass, unlike items.
                    if (n.kind == "Spawn" && prefab != null && !prefab(n.reference)) issues.Add(n.id + ": Missing network prefab: " + n.reference);
                    // Delay is the only timed count here that accepts fractions, such as 0.5
                    // seconds.
                    if (n.kind == "Delay" && (n.number < 0.1 || n.number > 3600)) issues.Add(n.id + ": Delay must be 0.1–3600 seconds.");
                    if (n.kind == "Repeat" && (n.number < 1 || n.number > 100 || n.number != Math.Floor(n.number))) issues.Add(n.id + ": Repeat limit must be a whole number from 1–100.");
                    // Unless text names a declared Number parameter, the price must parse as an
                    // integer, so "12.5" fails.
                    if (n.kind == "Trade" && !GraphParameters.DeclaredToken(g, n.text, "Number") && (!int.TryParse(n.text, out int tradePrice) || tradePrice < 1 || tradePrice > 100000)) issues.Add(n.id + ": Trade price must be 1–100000 payment items.");
                    if ((n.kind == "CompareNumber" || n.kind == "QuestTimeRemaining") && !NumberComparison.Options.Any(o => o.Value == n.text)) issues.Add(n.id + ": Select a numeric comparison operator.");
                    if (n.kind == "QuestTimeRemaining" && (n.number < 0 || n.number > 1000000)) issues.Add(n.id + ": Remaining time must be 0–1000000 seconds.");
                    // 31536000 is 365 × 86400, the message's 365 days expressed in seconds.
                    if (n.kind == "GiveQuest" && (double.IsNaN(n.timerSeconds) || double.IsInfinity(n.timerSeconds) || n.timerSeconds < 0 || n.timerSeconds > 31536000 || !new[] { "Expire", "Reset" }.Contains(n.timerMode) || !QuestTimers.Units.Contains(n.timerUnit))) issues.Add(n.id + ": Quest timer must be 0–365 days with a valid expiry mode and time unit.");
                    // An empty objectiveItem means no tracked item and skips the registry check,
                    // but the target count is still enforced.
                    if (n.kind == "GiveQuest" && (n.objectiveItem == null || n.destination == null || n.objectiveItem.Length > 256 || n.destination.Length > 128 || n.objectiveCount < 1 || n.objectiveCount > 100000 || (n.objectiveItem != "" && item != null && !GraphParameters.DeclaredToken(g, n.objectiveItem, "Item") && !item(n.objectiveItem)))) issues.Add(n.id + ": Choose a valid tracked item and a target from 1–100000.");
                    if (new[] { "SetVariable", "AddVariable", "CompareVariable", "CompareNumber" }.Contains(n.kind) && string.IsNullOrWhiteSpace(n.key)) issues.Add(n.id + ": Name the variable.");
                    // A handoff also requires its next connection, not just a key and an NPC.
                    if (n.kind == "HandoffQuest" && (string.IsNullOrWhiteSpace(n.key) || string.IsNullOrEmpty(n.reference) || string.IsNullOrEmpty(n.next))) issues.Add(n.id + ": Handoff needs a quest key, destination NPC and continuation connection.");
                    if (n.kind == "WaitSpawnerClear" && (string.IsNullOrEmpty(n.reference) || n.number < 1 || n.number > 86400)) issues.Add(n.id + ": Choose a spawner and a timeout from 1–86400 seconds.");
                    if (new[] { "HasQuest", "HasCompletedQuest", "HasQuestTimer", "QuestTimeRemaining", "HasExpiredQuest", "GiveQuest", "CompleteQuest", "RemoveQuest" }.Contains(n.kind) && string.IsNullOrWhiteSpace(n.key))
                        issues.Add(n.id + ": Enter a quest key.");
                    if (new[] { "HasFunds", "GiveFunds", "TakeFunds" }.Contains(n.kind) && (n.number < 1 || n.number > 100000 || n.number != Math.Floor(n.number))) issues.Add(n.id + ": Coin amount must be a whole number from 1–100000.");
                    if (n.kind == "HasRecipe" && item != null && !GraphParameters.DeclaredToken(g, n.reference, "Item") && !item(n.reference)) issues.Add(n.id + ": Recipe item is not registered.");
                    // Quest-scoped keys need a key that passes WeaverKeys.Valid or names a
                    // declared Text token; chest-scoped keys need only a reference.
                    if (new[] { "GiveKey", "HasKey", "ConsumeKey" }.Contains(n.kind) && (!new[] { "Chest", "Quest" }.Contains(n.keyScope) || string.IsNullOrWhiteSpace(n.reference) || (n.keyScope == "Quest" && !GraphParameters.DeclaredToken(g, n.key, "Text") && !WeaverKeys.Valid(n.key)))) issues.Add(n.id + ": Choose a chest, or a key type and quest key.");
                    if ((n.kind == "CheckFlag" || n.kind == "SetFlag") && string.IsNullOrWhiteSpace(n.key)) issues.Add(n.id + ": Name the flag.");
                    // A Bounce with number 0 is the jump side. Its reference must name another
                    // Bounce in this graph whose number is nonzero, which is the Land node.
                    // OutputTargets follows this same link.
                    if (n.kind == "Bounce" && n.number == 0 && (g.Find(n.reference)?.kind != "Bounce" || g.Find(n.reference).number == 0)) issues.Add(n.id + ": Choose a Land node in this graph.");
                }
            }
            return issues;
        }

        /// <summary>
        /// Runs Validate first, so every issue appears ahead of the hints. It returns early when
        /// the node list cannot be walked safely.
        /// </summary>
        public static List<string> Review(Graph g)
        {
            var hints = Validate(g); if (g == null || g.nodes == null || g.nodes.Count == 0 || g.nodes.Any(node => node == null)) return hints;
            if (g.Find(g.entry)?.kind != "Start" && g.nodes.Any(n => n.kind == "Start")) hints.Add("Hint: the graph skips its Origin. Select Start from Origin to run from the beginning.");
            // Breadth-first walk from the entry. HashSet.Add returns false for ids already seen,
            // which stops cycles from looping forever. Missing targets still end up in the set,
            // but they are not expanded.
            var reachable = new HashSet<string>(); var queue = new Queue<string>(); if (g.Find(g.entry) != null) queue.Enqueue(g.entry);
            while (queue.Count > 0) { string id = queue.Dequeue(); if (!reachable.Add(id)) continue; Node node = g.Find(id); if (node != null) foreach (string next in OutputTargets(node)) queue.Enqueue(next); }
            foreach (Node n in g.nodes.Where(x => x != null && x.kind != "Comment"))
            {
                // Hints name the node kind, not its id, so several nodes of one kind give
                // identical hints.
                if (!reachable.Contains(n.id)) hints.Add("Hint: " + NodeCatalog.Name(n.kind) + " is not reachable from the graph entry.");
                if (n.kind != "End" && !OutputTargets(n).Any()) hints.Add("Hint: " + NodeCatalog.Name(n.kind) + " has no connected output yet.");
                // Only catalog entries whose Family is "Condition Node" are asked about their
                // otherwise link.
                if (NodeCatalog.Get(n.kind)?.Family == "Condition Node" && string.IsNullOrEmpty(n.otherwise)) hints.Add("Hint: connect the False output of " + NodeCatalog.Name(n.kind) + " or leave it intentionally empty.");
                if (n.kind == "Dialogue" && n.choices != null && n.choices.Any(c=>string.IsNullOrEmpty(c?.target))) hints.Add("Hint: connect the Dialogue Output to Option Nodes for the player's replies.");
                if (n.kind == "Random" && n.choices != null && n.choices.Count > 0 && n.choices.Any(c => string.IsNullOrEmpty(c?.target))) hints.Add("Hint: connect every Randomiser path to give it a destination.");
            }
            // Comments are skipped in the loop above, and an unreachable comment gets this note
            // instead of a warning.
            foreach (Node n in g.nodes.Where(x => x != null && x.kind == "Comment" && !reachable.Contains(x.id))) hints.Add("Hint: Comment Node is not reachable, which is fine because comments are notes only.");
            return hints;
        }
        /// <summary>
        /// Yields every non-empty connection target, plus the Land link of a jump-side Bounce
        /// (number 0). Validate and Review use this same edge set.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> OutputTargets(Node n) { foreach (string t in GraphConnections.AllTargets(n)) if (!string.IsNullOrEmpty(t)) yield return t; if (n.kind == "Bounce" && n.number == 0 && !string.IsNullOrEmpty(n.reference)) yield return n.reference; }
    }

    /// <summary>
    /// Each new instance gets a fresh id from Id.New; the other fields start with the defaults
    /// shown.
    /// </summary>
    [Serializable] public class Notice { public string id = Id.New(); public string text = "Welcome"; public string graph = ""; public double interval = 600; public bool enabled = true; }
    /// <summary>
    /// Each instance gets its own id and its own empty patrol list. The colour defaults are set per
    /// field.
    /// </summary>
    [Serializable] public class Npc { public string id = Id.New(); public string name = "Wanderer"; public string title = ""; public string graph = ""; public Vec position; public float yaw; public int model; public string hair = "Hair1"; public string beard = ""; public Vec skin = new Vec(1, .85f, .7f), hairColor = new Vec(.25f, .18f, .12f); public string chest = "ArmorRagsChest", legs = "ArmorRagsLegs", helmet = "", cape = "", left = "", right = "", pose = ""; public float scale = 1; public bool enabled = true; public List<Vec> patrol = new List<Vec>(); public float patrolSpeed = 1.5f, patrolWait = 2, greetRadius = 5, greetCooldown = 60; public string greeting = ""; public long zdoUser; public uint zdoId; }

    public static class NumberComparison
    {
        /// <summary>
        /// Value is the stored operator string that Matches switches on and Validate checks; Label
        /// is the text shown to the user.
        /// </summary>
        public static readonly (string Value, string Label)[] Options = { ("=", "Equals (=)"), ("!=", "Not equals (!=)"), ("<", "Less than (<)"), ("<=", "Less or equal (<=)"), (">", "Greater than (>)"), (">=", "Greater or equal (>=)") };
        /// <summary>
        /// A null stored value counts as "0". Stored text that cannot be parsed, or any non-finite
        /// number, makes every operator return false, including "!=". An unknown operator also
        /// gives false, and equality is exact double comparison.
        /// </summary>
        public static bool Matches(string stored, string comparison, double expected)
        {
            if (!double.TryParse(stored ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || double.IsNaN(value) || double.IsInfinity(value) || double.IsNaN(expected) || double.IsInfinity(expected)) return false;
            switch (comparison)
            {
                case "=": return value == expected;
                case "!=": return value != expected;
                case "<": return value < expected;
                case "<=": return value <= expected;
                case ">": return value > expected;
                case ">=": return value >= expected;
                default: return false;
            }
        }
    }

    public static class NumericText
    {
        /// <summary>
        /// Every comma becomes a decimal point, so "1,5" reads as 1.5 and commas cannot act as
        /// thousands separators.
        /// </summary>
        static string Normalize(string text) => (text ?? "").Trim().Replace(',', '.');
        /// <summary>
        /// NumberStyles.Float also accepts exponents, so "1e3" gives 1000. NaN and infinity are
        /// rejected even when they parse.
        /// </summary>
        public static bool TryFloat(string text, out float value) => float.TryParse(Normalize(text), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        public static bool TryDouble(string text, out double value) => double.TryParse(Normalize(text), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Keeps the text of a numeric input apart from the model value. Synchronize is called with the
    /// current model value, Edit with each text change, and Commit when editing ends. While Editing
    /// is true, outside changes to the value do not overwrite what the user is typing.
    /// </summary>
    public sealed class NumericEditState
    {
        public string Text { get; private set; }
        public bool Editing { get; set; }
        private float model;
        public void Synchronize(float value)
        {
            // Text is set the first time, or when the model changes outside an edit. "R" gives
            // round-trip text that parses back to the same float.
            if (Text == null || (!Editing && value != model)) Text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            model = value;
        }
        public float Edit(string text)
        {
            Text = text;
            // Partial text such as "-" stays in the box, but the last model value comes back. Edit
            // does not update model itself.
            return NumericText.TryFloat(text, out float value) ? value : model;
        }
        public void Commit(float value)
        {
            // Commit ends editing and rewrites the text in canonical form: typed "1,50" becomes
            // "1.5".
            Editing = false;
            Text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            model = value;
        }
    }

    public static class PendingTransferRules
    {
        public const int MaximumPerPlayer = 16;
        /// <summary>
        /// Throws only when the count is over the cap and growing. Going from 16 to 17 throws, but
        /// going from 20 to 19 passes, so a count already above the cap can shrink.
        /// </summary>
        public static void RequireCapacity(int previous, int current)
        {
            if (current > MaximumPerPlayer && current > previous) throw new System.InvalidOperationException("Too many item transfers are waiting. Finish them before starting another.");
        }
    }

    public static class Permissions
    {
        public static readonly string[] All = { "players.view", "players.moderate", "players.teleport", "players.inventory", "players.graves", "players.spectate", "items.spawn", "kits.edit", "spawners.edit", "chests.edit", "world.edit", "npcs.edit", "zones.edit", "graphs.edit", "graphs.publish", "graphs.run", "community.edit", "roles.edit", "history.view", "admin.powers" };
        /// <summary>
        /// An owner always passes. Otherwise the identity needs an assignment whose role lists the
        /// capability, and both names must match exactly and case-sensitively.
        /// </summary>
        public static bool Can(WorldData w, string identity, bool owner, string capability) => owner || w.assignments.Any(a => a.identity == identity && w.roles.Any(r => r.name == a.role && r.capabilities.Contains(capability)));
    }

    public static class PersonalCooldowns
    {
        /// <summary>
        /// Claims are keyed as kind + ":" + id. A missing claim, an empty id or a non-finite time
        /// returns 0. The due and now values must be in the same units.
        /// </summary>
        public static double Remaining(System.Collections.Generic.IReadOnlyDictionary<string, double> claims, string kind, string id, double now)
        {
            if (claims == null || string.IsNullOrEmpty(id) || !claims.TryGetValue(kind + ":" + id, out double due)) return 0;
            if (double.IsNaN(due) || double.IsInfinity(due) || double.IsNaN(now) || double.IsInfinity(now)) return 0;
            // A due time already in the past clamps to 0, which Format shows as "Ready".
            return System.Math.Max(0, due - now);
        }
        /// <summary>
        /// Rounds up first, so 0.2 gives "1s". Each form shows only the two largest units: 90061
        /// gives "1d 1h" with minutes dropped, 3725 gives "1h 2m", and 125 gives "2m 5s".
        /// </summary>
        public static string Format(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "Unavailable";
            if (seconds <= 0) return "Ready";
            seconds = System.Math.Ceiling(seconds);
            if (seconds >= 86400) return System.Math.Floor(seconds / 86400).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "d " + System.Math.Floor((seconds % 86400) / 3600).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "h";
            if (seconds >= 3600) return System.Math.Floor(seconds / 3600).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "h " + System.Math.Floor((seconds % 3600) / 60).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "m";
            if (seconds >= 60) return System.Math.Floor(seconds / 60).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "m " + (seconds % 60).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "s";
            return seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "s";
        }
    }
}
