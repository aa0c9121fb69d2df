/*
 * Holds the fixed table of node kinds that the graph editor offers, plus the lookups built on it.
 * Each definition pairs a stored kind string with a family heading, a display name and help text.
 * Get, Name, Search and Palette all read the single All array, so its order decides which
 * definition wins a lookup and which search result fills a palette slot. Palette narrows Search
 * results to one entry per slot of a short default kind list, and PaletteLabel picks the heading
 * shown for that entry. Create builds a fresh Node for a kind with per-kind starting values, and
 * NodePosition holds a node's canvas rectangle by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    /// <summary>
    /// Every member is static and reads only the field initialisers below, so nothing needs to be
    /// called before use.
    /// </summary>
    public static class NodeCatalog
    {
        /// <summary>
        /// Kind is the string stored in saved nodes and is matched exactly and case-sensitively by
        /// Get. A node whose kind is missing from this table gets null from Get and its raw kind
        /// from Name. Families are compared as exact strings by Search and Palette, so a misspelled
        /// family forms a group of its own. Order matters: Palette takes the first matching
        /// definition in a family, so moving an entry changes which node a search shows.
        /// </summary>
        public static readonly NodeDefinition[] All = new[] {
            // ---- Entry & dialogue ----
            new NodeDefinition("Start", "Origin Node", "Origin Node", "Start this graph here."),
            new NodeDefinition("Dialogue", "Dialogue Node", "Dialogue Node", "What the NPC says. Output continues automatically; an Option waits for the player's reply."),
            new NodeDefinition("Option", "Option Node", "Option Node", "What the player can say. Connect a Dialogue Output here, then connect Next to what happens after this reply."),

            // ---- Conditions & state ----
            new NodeDefinition("HasItem", "Condition Node", "Has Item", "Check the player's item count."),
            new NodeDefinition("CheckFlag", "Condition Node", "True / False", "Check a flag set by Set True / False. True means on; False means off or unset. For quest progress, use Has Quest or Has Completed Quest instead."),
            new NodeDefinition("HasFunds", "Condition Node", "Has Funds", "Check Coins, including CurrencyPocket when installed."),
            new NodeDefinition("HasWalletFunds", "Condition Node", "Has Wallet Funds", "Check the player's saved WeaverEditor wallet balance."),
            new NodeDefinition("GiveWalletFunds", "Action Node", "Give Wallet Funds", "Add funds to the player's WeaverEditor wallet."),
            new NodeDefinition("TakeWalletFunds", "Action Node", "Remove Wallet Funds", "Remove funds only when the player's WeaverEditor wallet has enough."),
            new NodeDefinition("IsInventoryEmpty", "Condition Node", "Is Inventory Empty", "Check whether the player's main inventory is empty."),
            new NodeDefinition("HasRole", "Condition Node", "Has Rank", "Check a WeaverEditor role. Admin checks server admin status."),
            new NodeDefinition("HasGuild", "Condition Node", "Has Guild", "Check the player's Guilds membership from the server. Guilds is optional; missing or unavailable membership follows False."),
            new NodeDefinition("InGuild", "Condition Node", "In Guild", "Check for a named Guilds guild using server membership."),
            new NodeDefinition("IsGuildLeader", "Condition Node", "Is Guild Leader", "Check whether this player leads their Guilds guild."),
            new NodeDefinition("SameGuild", "Condition Node", "Same Guild", "Check whether this player and a chosen online player share a Guilds guild."),
            new NodeDefinition("HasGroup", "Condition Node", "Has Group", "Groups currently exposes client-only party data. This server condition follows False until a trusted server API is available."),
            new NodeDefinition("GrantRank", "Action Node", "Grant Rank", "Give the player a saved rank with no admin permissions. Use Roles to manage staff access."),
            new NodeDefinition("RemoveRank", "Action Node", "Remove Rank", "Remove a saved rank with no admin permissions. This cannot remove native admin access."),
            new NodeDefinition("SetCheckpoint", "Action Node", "Set Checkpoint", "Save a personal checkpoint at this NPC or zone, or choose a saved warp. Players choose whether to return after dying."),
            new NodeDefinition("HasCheckpoint", "Condition Node", "Has Checkpoint", "Check for a personal checkpoint. Leave the key empty to match any checkpoint."),
            new NodeDefinition("ClearCheckpoint", "Action Node", "Clear Checkpoint", "Remove the player's checkpoint. Leave the key empty to clear any checkpoint."),
            new NodeDefinition("CameraCue", "Action Node", "Camera Shot", "Play a saved camera shot without the HUD. Holds can last up to 30 seconds; Esc returns to play."),
            new NodeDefinition("StopCamera", "Action Node", "Stop Camera", "Return this player to their normal view."),
            new NodeDefinition("PlayUrlAudio", "Action Node", "Play Audio", "Play a saved audio clip for this player. Continue when playback starts, or wait until it finishes."),
            new NodeDefinition("StopUrlAudio", "Action Node", "Stop Audio", "Fade out audio started by WeaverEditor, using the track’s fade-out time. Cancels pending downloads."),
            new NodeDefinition("SetSkillLevel", "Action Node", "Set Skill Level", "Set a Valheim skill to the chosen level."),
            new NodeDefinition("IsSkillRange", "Condition Node", "Skill Level Range", "Check whether a Valheim skill is within the chosen range."),
            new NodeDefinition("SetPlayerSize", "Action Node", "Set Player Size", "Change this player's size from 0.1 to 10 times normal. Permanent updates the saved size; an active zone size stays in effect until leaving. Zone changes no saved size and restores it on leaving. Overlapping zones use the last changed zone."),
            new NodeDefinition("IsPlayerSize", "Condition Node", "Player Size", "Compare this player's effective size, including a temporary zone size, with the chosen scale."),
            new NodeDefinition("HasRecipe", "Condition Node", "Has Recipe", "Check whether the player knows the selected crafting recipe."),
            new NodeDefinition("HasQuest", "Condition Node", "Has Quest", "Check whether the player has this quest in progress. Use the same Quest key as Give Quest."),
            new NodeDefinition("QuestStage", "Condition Node", "Quest Stage", "Check the current stage of an active quest."),
            new NodeDefinition("HasQuestObjectives", "Condition Node", "Quest Objectives Ready", "Check this stage's items, visited NPCs and cleared encounters."),
            new NodeDefinition("AdvanceQuestStage", "Action Node", "Complete Quest Stage", "Recheck all required objectives, take requested items together, then advance. False keeps the stage and inventory unchanged."),
            new NodeDefinition("ClaimQuestReward", "Action Node", "Claim Quest Reward", "Give the reward kit once all stages are complete. Full inventory follows False and keeps the reward available."),
            new NodeDefinition("HasCompletedQuest", "Condition Node", "Has Completed Quest", "Check whether the player completed this quest. Use the same Quest key as Complete Quest."),
            new NodeDefinition("HasQuestTimer", "Condition Node", "Has Quest Timer", "True while the named quest has a running timer. Use the Quest key from Give Quest."),
            new NodeDefinition("QuestTimeRemaining", "Condition Node", "Quest Time Remaining", "Compare the remaining seconds on a running quest timer. Untimed or expired quests follow False."),
            new NodeDefinition("HasExpiredQuest", "Condition Node", "Has Expired Quest", "True when a quest's time limit ran out. Repeatable reset timers clear the quest instead."),
            new NodeDefinition("CompareVariable", "Condition Node", "Text Variable Condition", "Check whether saved text matches exactly. Text comparisons are case-sensitive."),
            new NodeDefinition("CompareNumber", "Condition Node", "Numeric Variable Condition", "Compare a CharVar, LocVar, GlobVar or execution number using less than, equals, not equals, greater than, less or equal, or greater or equal. An unset variable is zero; nonnumeric text follows False."),
            new NodeDefinition("Cooldown", "Condition Node", "Cooldown", "True when ready; False while cooling down. Seconds, per player or shared."),

            // ---- Rewards & rules ----
            new NodeDefinition("Message", "Action Node", "Chat Message", "Show a private message to the player."),
            new NodeDefinition("Announce", "Action Node", "Broadcast Message", "Show a message to all connected players."),
            new NodeDefinition("GiveItem", "Action Node", "Give Item", "Give the player items. False handles a full inventory."),
            new NodeDefinition("TakeItem", "Action Node", "Remove Item", "Take items only when the player has enough."),
            new NodeDefinition("GiveFunds", "Action Node", "Give Funds", "Give the player Coins."),
            new NodeDefinition("TakeFunds", "Action Node", "Remove Funds", "Take Coins from inventory and CurrencyPocket."),
            new NodeDefinition("GiveKit", "Action Node", "Give Kit", "Give a saved kit, rolling each entry's chance once. A successful roll gives its full quantity."),
            new NodeDefinition("GrantCostume", "Action Node", "Grant Costume", "Grant a saved costume reward with its access timer. Creature movement and attacks are optional. Players keep normal damage and stamina costs."),
            new NodeDefinition("HasCostume", "Condition Node", "Has Costume", "Check whether this player has unlocked the selected costume."),
            new NodeDefinition("JoinPropHunt", "Action Node", "Join Prop Hunt", "Join a saved prop hunt lobby while inside its event zone."),
            new NodeDefinition("LeavePropHunt", "Action Node", "Leave Prop Hunt", "Leave this prop hunt and remove its temporary costume."),
            new NodeDefinition("StartPropHunt", "Action Node", "Start Prop Hunt", "Start a joined lobby with at least one seeker and one hider."),
            new NodeDefinition("StopPropHunt", "Action Node", "Stop Prop Hunt", "Stop the round without rewards. Admins can open a new lobby at the scoreboard."),
            new NodeDefinition("IsPropHuntPhase", "Condition Node", "Prop Hunt Phase", "Check whether a saved hunt is in a chosen phase."),
            new NodeDefinition("IsPropHuntSeeker", "Condition Node", "Prop Hunt Seeker", "Check whether this player is a seeker in the running hunt."),
            new NodeDefinition("IsPropHuntJoined", "Condition Node", "Joined Prop Hunt", "Check whether this player has joined the lobby or round."),
            new NodeDefinition("JoinEvent", "Action Node", "Join Event", "Join a custom event while alive inside its zone."),
            new NodeDefinition("LeaveEvent", "Action Node", "Leave Event", "Leave the current custom event."),
            new NodeDefinition("StartEvent", "Action Node", "Start Event", "Start a custom event's ready lobby."),
            new NodeDefinition("AdvanceEventPhase", "Action Node", "Next Event Phase", "Finish the current phase and enter the next one."),
            new NodeDefinition("WinEvent", "Action Node", "Mark Event Winner", "Mark this participant as a winner. Finish Event pays the result."),
            new NodeDefinition("FinishEvent", "Action Node", "Finish Event", "End a custom event and run its result and cleanup graphs."),
            new NodeDefinition("StopEvent", "Action Node", "Stop Event", "Cancel a custom event without winner rewards."),
            new NodeDefinition("IsEventPhase", "Condition Node", "Event Phase", "Check the current phase of a custom event."),
            new NodeDefinition("IsEventJoined", "Condition Node", "Joined Event", "Check whether this player has joined the lobby or active event."),
            new NodeDefinition("Trade", "Action Node", "Trade", "Exchange payment for items. True succeeds; False leaves payment unchanged."),
            new NodeDefinition("Teleport", "Action Node", "Warp Player", "Send the player to a saved warp."),
            new NodeDefinition("Heal", "Action Node", "Heal Player", "Restore health and stamina."),
            new NodeDefinition("GiveQuest", "Action Node", "Give Quest", "Add a quest and its instructions. A zero timer never expires. Choose Expire for a time limit, or Reset for a repeatable quest. Existing active, completed or cooling-down quests follow False and keep their timer."),
            new NodeDefinition("GiveKey", "Action Node", "Give Key", "Issue one personal WeaverEditor key for a chest or quest. It goes into the player's inventory and can be used once."),
            new NodeDefinition("HasKey", "Condition Node", "Has Key", "Check for an issued, unspent WeaverEditor key in the player's inventory for this chest or quest."),
            new NodeDefinition("ConsumeKey", "Action Node", "Use Key", "Consume one matching WeaverEditor key. Next runs after it is used; False handles a missing or spent key."),
            new NodeDefinition("CompleteQuest", "Action Node", "Complete Quest", "Mark a quest complete and remove it from the active journal."),
            new NodeDefinition("RemoveQuest", "Action Node", "Delete Quest", "Remove quest progress so it can be offered again."),
            new NodeDefinition("HandoffQuest", "Action Node", "Handoff Quest", "Wait until this player talks to the destination NPC."),
            new NodeDefinition("SetVariable", "Action Node", "Variable Operation · Set", "Set a value for a character, this source, everyone, or just this run."),
            new NodeDefinition("SetFlag", "Action Node", "Set True / False", "Turn a named flag on or off without using numbers."),
            new NodeDefinition("AddVariable", "Action Node", "Variable Operation · Add", "Add a number. Use a negative amount to subtract."),

            // ---- World actions ----
            new NodeDefinition("End", "Action Node", "Close Dialogue", "Finish this graph; return to its caller if it was called by another graph."),

            new NodeDefinition("Spawn", "Action Node", "Spawn NPC", "Spawn a creature or world prefab at the graph's event origin."),
            new NodeDefinition("TriggerSpawner", "Action Node", "Trigger NPC Spawner", "Choose a saved spawner by name. It activates at its placed position; False means busy, disabled or cooling down."),
            new NodeDefinition("WaitSpawnerClear", "Action Node", "Wait for Spawner Clear", "Choose a saved spawner by name and wait until its creatures are gone. False means timeout."),
            new NodeDefinition("DespawnEncounter", "Action Node", "Despawn Encounter", "Choose a saved spawner by name and remove its tracked encounter creatures."),
            new NodeDefinition("EnableNpc", "Action Node", "Enable NPC", "Enable or disable a placed NPC."),
            new NodeDefinition("EnableZone", "Action Node", "Enable Zone", "Enable or disable a placed event zone."),
            new NodeDefinition("SetZoneEnemyProtection", "Action Node", "Keep Zone Enemies Out", "Turn enemy protection on or off for a saved zone. WeaverEditor and Odin Hates Litter encounter creatures are allowed."),
            new NodeDefinition("IsZoneEnemyProtectionEnabled", "Condition Node", "Zone Enemy Protection Enabled", "True when the saved zone is enabled and keeping ordinary enemies out, even without an event running."),
            new NodeDefinition("SetChestLocked", "Action Node", "Lock Chest", "Lock or unlock access to an event chest."),
            new NodeDefinition("ProtectChest", "Action Node", "Protect Chest", "Turn protection from destruction on or off."),
            new NodeDefinition("EnableChest", "Action Node", "Enable Chest", "Enable or disable an event chest."),
            // ---- Flow ----
            new NodeDefinition("Delay", "Wait Node", "Wait Node", "Wait for a number of seconds, then continue."),
            new NodeDefinition("Random", "Randomiser Node", "Randomiser Node", "Choose between connected paths at random. Existing True/False graphs still work."),
            new NodeDefinition("Bounce", "Bounce Node", "Bounce Node", "Jump to a Land node elsewhere in this graph. Land continues from its output."),
            new NodeDefinition("Repeat", "Flow", "Repeat", "Follow True for the chosen count, then False. Link the loop back here."),
            new NodeDefinition("Call", "Flow", "Call Graph", "Run a published graph, then return here."),
            // ---- Canvas notes ----
            new NodeDefinition("Comment", "Comment Node", "Comment Node", "Leave a note on the canvas. Comments do not run or need connections."),
        };

        /// <summary>
        /// Linear scan with exact, case-sensitive comparison. It returns null for an unknown or
        /// null kind, and if a kind were listed twice, only the first entry would ever be returned.
        /// </summary>
        public static NodeDefinition Get(string kind) => All.FirstOrDefault(n => n.Kind == kind);

        /// <summary>
        /// Falls back to the raw kind string, so Name("Foo") gives "Foo" and callers get text for
        /// any non-null kind. A null kind yields null.
        /// </summary>
        public static string Name(string kind) => Get(kind)?.Name ?? kind;

        /// <summary>
        /// A definition matches when its family passes the filter and the query appears anywhere in
        /// the joined Kind, Label and Help text, ignoring case. A null or empty query matches every
        /// entry, because IndexOf with an empty string returns 0. The family filter is exact: "All"
        /// disables it, and any unknown family yields nothing. Because the three texts are joined
        /// with spaces, a query can span two of them; for example, "HasItem Condition" matches
        /// HasItem.
        /// </summary>
        public static IEnumerable<NodeDefinition> Search(string query, string family = "All") =>
            All.Where(n =>
                (family == "All" || n.Family == family) &&
                (n.Kind + " " + n.Label + " " + n.Help).IndexOf(query ?? "",
                    StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// One slot per palette button, in display order. Apart from the two Flow entries, each
        /// kind here stands for its whole family during a search. No two non-Flow entries may share
        /// a family, or both slots would show the same first match. Each kind must also exist in
        /// All.
        /// </summary>
        static readonly string[] paletteKinds = {
            "Start", "Dialogue", "Option", "CheckFlag", "Message", "Bounce", "Random", "Delay",
            "Comment", "Repeat", "Call",
        };

        /// <summary>Default palette, or the first matching node per family while searching.
        /// A search result keeps its real node kind when inserted.</summary>
        public static IEnumerable<NodeDefinition> Palette(string query = "", string family = "All")
        {
            // Materialised once so each of the eleven slots scans the filtered array instead of
            // re-running the text search.
            var matches = Search(query, family).ToArray();
            foreach (var kind in paletteKinds)
            {
                // Primary is dereferenced without a check below, so a palette kind missing from
                // All would throw here.
                var primary = Get(kind);
                // Flow slots match only their own kind, because Repeat and Call share the Flow
                // family and would otherwise both pick the same first Flow match. Other slots
                // accept the first match anywhere in their family. For example, the query
                // "spawner" matches no Condition node but does match TriggerSpawner among Action
                // nodes, so the Message slot yields TriggerSpawner and every other slot is
                // skipped.
                var match = matches.FirstOrDefault(n =>
                    primary.Family == "Flow" ? n.Kind == kind : n.Family == primary.Family);
                // With a blank query a slot shows its own default kind, but only if the family
                // filter let something through. For example, family "Condition Node" with no query
                // yields only CheckFlag. While searching, the first match replaces the default, so
                // a slot can show a different kind from its own.
                if (match != null) yield return string.IsNullOrWhiteSpace(query)
                    ? primary : match;
            }
        }

        /// <summary>Palette heading, or the node label while searching; Flow nodes
        /// show their own name.</summary>
        public static string PaletteLabel(NodeDefinition node, bool searched = false)
        {
            // Repeat and Call share one family, so the family heading alone would not tell them
            // apart; their name is used both with and without a search.
            if (node.Family == "Flow") return node.Name;
            // A searched slot may hold any node of its family, so the full label is shown, such as
            // "Condition Node · Has Item". Otherwise the family heading is shown, such as
            // "Condition Node" for the CheckFlag slot. Where family and name are equal, both modes
            // give the same text, for example "Dialogue Node".
            return searched ? node.Label : node.Family;
        }

        /// <summary>
        /// Maps a variable scope key to its display text. Only the three exact, case-sensitive keys
        /// are recognised. Null, empty or any other value, including a differently cased key, is
        /// shown as the per-run execution scope.
        /// </summary>
        public static string ScopeName(string scope)
        {
            switch (scope)
            {
                case "Global": return "GlobVar (world)";
                case "Entity": return "LocVar (NPC / zone)";
                case "Player": return "CharVar (player)";
                default: return "Execution (this run)";
            }
        }

        /// <summary>
        /// Returns a new Node for the kind with a few per-kind starting values. The kind is not
        /// checked against the catalog, so an unknown kind still yields a node, just without any of
        /// these defaults. No kind appears in more than one check, so the order of the ifs does not
        /// matter.
        /// </summary>
        public static Node Create(string kind)
        {
            var n = new Node { kind = kind };
            if (kind == "Dialogue") n.textSpeed = 60;
            // A new Randomiser starts with two paths so it has something to choose between; only
            // the text of each Choice is set here.
            if (kind == "Random")
            {
                n.choices.Add(new Choice { text = "Path 1" });
                n.choices.Add(new Choice { text = "Path 2" });
            }
            if (kind == "WaitSpawnerClear") n.number = 3600;
            // Preview formats a Delay's number as seconds, so a new wait shows "0.5 seconds".
            if (kind == "Delay") n.number = .5;
            // Preview treats a nonzero number as the Land end of a bounce and zero as the jumping
            // end. A new Bounce therefore starts as the jumping side and shows "Bounce to choose a
            // Land node" until a reference is set.
            if (kind == "Bounce") n.number = 0;
            // Both comparison kinds keep their operator in text and start on equals.
            if (kind == "CompareNumber" || kind == "QuestTimeRemaining") n.text = "=";
            if (kind == "HasRole") n.text = "Admin";
            if (kind == "Comment") n.text = "Your notes here.";
            // Both phase conditions start on the Lobby phase name.
            if (kind == "IsEventPhase" || kind == "IsPropHuntPhase") n.text = "Lobby";
            // A new reply option starts with visible text, which Preview can show when the node
            // has no key.
            if (kind == "Option") n.text = "Continue";
            return n;
        }
    }

    /// <summary>
    /// Immutable description of one node kind. All four values are fixed at construction, and Label
    /// is derived from two of them on each read.
    /// </summary>
    public sealed class NodeDefinition
    {
        public readonly string Kind;
        public readonly string Family;
        public readonly string Name;
        public readonly string Help;
        /// <summary>
        /// Joins family and name unless they are identical. "Wait Node" stays "Wait Node", while
        /// HasItem gives "Condition Node · Has Item". Search and PaletteLabel both use this
        /// combined text.
        /// </summary>
        public string Label => Family == Name ? Name : Family + " · " + Name;

        public NodeDefinition(string kind, string family, string name, string help)
        {
            Kind = kind;
            Family = family;
            Name = name;
            Help = help;
        }
    }

    /// <summary>
    /// Canvas rectangle for one node, linked by id. The attribute lets serializers that require it
    /// accept the type.
    /// </summary>
    [Serializable]
    public sealed class NodePosition
    {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string id = "";
        /// <summary>
        /// All four default to zero until set.
        /// </summary>
        public float x, y, width, height;
    }
}
