/*
 * Checks a custom event definition against the saved world and lists the graph ids it hooks. Check
 * runs its tests in a fixed order and returns the first failing message as user-facing text, or an
 * empty string when every test passes. Its final test feeds Graphs into a lookup that requires
 * each hooked id to match a published graph in the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public static class CustomEventRules
    {
        /// <summary>
        /// Yields the five event-level hook ids first, then each phase's enter and exit ids in
        /// phase order, skipping null or empty ones and keeping duplicates; a null phases list
        /// yields only the event-level ids.
        /// </summary>
        public static IEnumerable<string> Graphs(CustomEventDefinition value)
        {
            foreach (string id in new[] { value.startGraph, value.winGraph, value.loseGraph, value.cancelGraph, value.cleanupGraph })
                if (!string.IsNullOrEmpty(id)) yield return id;
            foreach (CustomEventPhase phase in value.phases ?? new List<CustomEventPhase>())
            {
                if (!string.IsNullOrEmpty(phase.enterGraph)) yield return phase.enterGraph;
                if (!string.IsNullOrEmpty(phase.exitGraph)) yield return phase.exitGraph;
            }
        }
        public static string Check(CustomEventDefinition value, WorldData world)
        {
            // The id must parse as a 32-digit Guid in "N" form, with no hyphens or braces.
            if (value == null || !Guid.TryParseExact(value.id, "N", out _) || !Text(value.name)) return "Give the event a plain name up to 80 characters.";
            if (!world.zones.Any(zone => zone.id == value.zone)) return "Choose a saved zone.";
            // For example, minimum 4 with maximum 2 fails, as does maximum 33.
            if (value.minimumPlayers < 1 || value.maximumPlayers < value.minimumPlayers || value.maximumPlayers > 32) return "Choose between one and 32 players.";
            if (!PropHuntRound.Finite(value.readySeconds) || value.readySeconds < 0 || value.readySeconds > 60 ||
                !PropHuntRound.Finite(value.outsideGraceSeconds) || value.outsideGraceSeconds < 0 || value.outsideGraceSeconds > 30)
                return "Countdown is 0 to 60 seconds. Boundary grace is 0 to 30 seconds.";
            if (value.lateJoin != "Closed" && value.lateJoin != "Spectate") return "Late arrivals can be closed or spectators.";
            if ((value.deathRule != "Forfeit" && value.deathRule != "Cancel") || (value.disconnectRule != "Forfeit" && value.disconnectRule != "Cancel"))
                return "Death and disconnect rules are Forfeit or Cancel.";
            // Null phases are rejected here, before Graphs walks the phase list on the last line;
            // duplicate phase ids are caught by comparing the distinct count with the list count.
            if (value.phases == null || value.phases.Count < 1 || value.phases.Count > 16 || value.phases.Any(phase => phase == null ||
                !Guid.TryParseExact(phase.id, "N", out _) || !Text(phase.name) || !PropHuntRound.Finite(phase.seconds) || phase.seconds < 1 || phase.seconds > 3600) ||
                value.phases.Select(phase => phase.id).Distinct().Count() != value.phases.Count)
                return "Add one to 16 phases, each lasting one to 3600 seconds.";
            return Graphs(value).Any(id => !world.graphs.Any(graph => graph.id == id && graph.published)) ? "Event hooks need published graphs." : "";
        }
        /// <summary>
        /// Accepts non-blank text of at most 80 characters with no control characters and no angle
        /// brackets.
        /// </summary>
        internal static bool Text(string text) { return !string.IsNullOrWhiteSpace(text) && text.Length <= 80 && !text.Any(character => char.IsControl(character) || character == '<' || character == '>'); }
    }
}
