/*
 * Turns live prop hunt state, or an older line-based text format, into a fixed set of display
 * strings and up to six score rows for the scoreboard. Create reads the event settings, the
 * current round and the score list. FromLegacy parses a newline-separated string into the same
 * shape. Both pass every shown string through Plain and clamp negative counts to zero. Clock
 * formats a remaining time. The color value class lets a BepInEx setting accept only #RRGGBB
 * strings.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver {
    /// <summary>
    /// One scoreboard line. Create and FromLegacy both clamp wins and finds to zero or more before
    /// storing them.
    /// </summary>
    sealed class PropHuntBoardRow { public string name=""; public int wins, finds; }

    /// <summary>
    /// Field defaults are the idle lobby text, so a board with no round, or a round phase not
    /// matched in Create, shows these values unchanged.
    /// </summary>
    sealed class PropHuntBoardData {
        public int version = 1;
        public string title = "Prop hunt";
        public string phase = "LOBBY OPEN";
        public string timer = "READY";
        public string players = "0 players";
        public string footer = "Press E to view the hunt and join";
        public PropHuntBoardRow[] rows = Array.Empty<PropHuntBoardRow>();

        /// <summary>
        /// Builds the board from scratch on each call. A null round gives "0 / max players" and
        /// keeps the lobby phase, timer and footer. Scores is optional and may hold nulls.
        /// </summary>
        internal static PropHuntBoardData Create(PropHuntEvent settings, PropHuntRound round, IEnumerable<PropHuntScore> scores, double now) {
            var result = new PropHuntBoardData {
                title=Plain(settings.name,48),
                players=(round==null ? 0 : round.members.Count(member=>!member.left)).ToString(CultureInfo.InvariantCulture)+" / "+settings.maximumPlayers.ToString(CultureInfo.InvariantCulture)+" players",
                rows=(scores??Enumerable.Empty<PropHuntScore>()).Where(score=>score!=null&&score.eventId==settings.id).OrderByDescending(score=>score.wins).ThenByDescending(score=>score.catches).ThenBy(score=>score.name,StringComparer.OrdinalIgnoreCase).Take(6)
                    .Select(score=>new PropHuntBoardRow {name=Plain(score.name,24),wins=Math.Max(0,score.wins),finds=Math.Max(0,score.catches)}).ToArray()
            };
            // Only these five phase strings change the display, and the match is case-sensitive.
            // The three timed phases count down to round.deadline measured against now. Finished
            // and Cancelled show the round's result text as the footer.
            switch (round?.phase) {
                case "Countdown": result.phase="GET READY"; result.timer=Clock(round.deadline-now); result.footer="The round starts soon. Stay inside the arena."; break;
                case "Hiding": result.phase="HIDE TIME"; result.timer=Clock(round.deadline-now); result.footer="Hiders choose a spot. Seekers, your turn is coming."; break;
                case "Hunting": result.phase="HUNT IN PROGRESS"; result.timer=Clock(round.deadline-now); result.footer="Seekers find the props. Hiders keep a low profile."; break;
                case "Finished": result.phase="ROUND COMPLETE"; result.timer="FINISHED"; result.footer=Plain(round.result,72); break;
                case "Cancelled": result.phase="ROUND STOPPED"; result.timer="STOPPED"; result.footer=Plain(round.result,72); break;
            }
            return result;
        }

        /// <summary>
        /// Clamps to 0..1200 seconds and rounds up, so 61.2 becomes 62 and shows "01:02", while
        /// anything over 1200 shows "20:00". When PropHuntRound.Finite rejects the value, the clock
        /// reads "00:00".
        /// </summary>
        internal static string Clock(double seconds) {
            var clock=PropHuntRound.Finite(seconds)?(int)Math.Ceiling(Math.Max(0,Math.Min(1200,seconds))):0;
            return (clock/60).ToString("00",CultureInfo.InvariantCulture)+":"+(clock%60).ToString("00",CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Control characters become spaces and '&lt;' and '&gt;' are dropped, so no markup reaches
        /// a label. The result is trimmed at the end, so it can be shorter than maximum.
        /// </summary>
        internal static string Plain(string value,int maximum) {
            var output=new System.Text.StringBuilder();
            string source=value??"";
            for(int index=0;index<source.Length;index++){
                char character=source[index];
                // The length check runs before each append, so output never exceeds maximum, and
                // skipped angle brackets do not use up space.
                if(output.Length>=maximum) break;
                if(char.IsControl(character)) output.Append(' ');
                else if(character=='<'||character=='>') continue;
                else output.Append(character);
            }
            return output.ToString().Trim();
        }

        internal static PropHuntBoardData FromLegacy(string value) {
            var result=new PropHuntBoardData();
            if(string.IsNullOrWhiteSpace(value)) return result;
            string[] lines=value.Split('\n');
            result.title=Plain(lines[0],48);
            if(lines.Length>1) result.footer=Plain(lines[1],72);
            if(lines.Length>2) result.players=Plain(lines[2].Replace("Players:",""),12)+" players";
            var rows=new List<PropHuntBoardRow>();
            foreach(string line in lines.Skip(3)){
                // The last double space splits name from score, so names may contain double
                // spaces. Lines without one, or without two integer parts, are skipped.
                int split=line.LastIndexOf("  ",StringComparison.Ordinal);
                if(split<0) continue;
                string[] score=line.Substring(split+2).Split('/');
                if(score.Length!=2||!int.TryParse(score[0].Trim(),out int wins)||!int.TryParse(score[1].Trim(),out int finds)) continue;
                rows.Add(new PropHuntBoardRow {name=Plain(line.Substring(0,split),24),wins=Math.Max(0,wins),finds=Math.Max(0,finds)});
                if(rows.Count==6) break;
            }
            result.rows=rows.ToArray();
            return result;
        }
    }

    /// <summary>
    /// For a BepInEx config entry, Clamp replaces any value that PropHuntBoundaryStyle.ValidColor
    /// rejects with the fallback color.
    /// </summary>
    sealed class PropHuntBoundaryColorValues : AcceptableValueBase {
        internal PropHuntBoundaryColorValues() : base(typeof(string)) {}
        public override bool IsValid(object value)=>PropHuntBoundaryStyle.ValidColor(value as string);
        public override object Clamp(object value)=>IsValid(value)?value:"#E8BF6B";
        public override string ToDescriptionString()=>"Use a #RRGGBB color, such as #E8BF6B.";
    }
}
