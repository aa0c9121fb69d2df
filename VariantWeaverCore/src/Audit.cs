/*
 * Filters, sorts and pages audit entries. Query trims the actor, subject, action and text filters
 * and parses optional from and to times. An unparseable or inverted range gives an empty page.
 * Matching rows are ordered newest first, with rows that have an unreadable time last, and ties go
 * to the later position in the input. The page size is clamped to 1–200 and the page number to the
 * last page. Substring, account and time matching all go through PlayerProfiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core {
    [Serializable] public class Audit {
        /// <summary>
        /// time is kept as text and parsed by PlayerProfiles.TryTime wherever dates are compared or
        /// sorted.
        /// </summary>
        public string time = "", actor = "", actorName = "", subject = "",
            subjectName = "", action = "", detail = "";
    }

    [Serializable] public sealed class HistoryFilter {
        /// <summary>
        /// Zero-based; Query clamps it to the available pages.
        /// </summary>
        public int page;
        public string actor = "";
        public string subject = "";
        public List<string> subjectAliases = new();
        public string action = "";
        public string text = "";
        public string from = "";
        public string to = "";
        /// <summary>
        /// Query clamps this to 1–200, e.g. 0 becomes 1 and 500 becomes 200.
        /// </summary>
        public int pageSize = 50;
    }

    [Serializable] public sealed class HistoryPage {
        public List<Audit> entries = new();
        /// <summary>
        /// Count of all matching rows before paging.
        /// </summary>
        public int total;
        public int page;
        public int pageSize;
        public int pageCount;
    }

    // Closed-ended history query.
    public static class AuditHistory {
        public static HistoryPage Query(IEnumerable<Audit> entries, HistoryFilter filter) {
            filter ??= new HistoryFilter();
            string actor = (filter.actor ?? "").Trim();
            string subject = (filter.subject ?? "").Trim();
            string action = (filter.action ?? "").Trim();
            string text = (filter.text ?? "").Trim();
            bool hasFrom = !string.IsNullOrWhiteSpace(filter.from);
            bool hasTo = !string.IsNullOrWhiteSpace(filter.to);
            // Both bounds are parsed regardless; hasFrom and hasTo decide whether a parse failure
            // matters.
            bool parsedFrom = PlayerProfiles.TryTime(filter.from, out var from);
            bool parsedTo = PlayerProfiles.TryTime(filter.to, out var to);
            // A date-only To bound covers its complete day.
            if (hasTo && parsedTo && (filter.to ?? "").Trim().Length == 10) {
                // A 10-character To value is treated as a date and moved to the last tick of that
                // UTC day. The last representable day maps to MaxValue, because adding a day to it
                // would throw.
                to = to.Year == 9999 && to.Month == 12 && to.Day == 31
                    ? DateTimeOffset.MaxValue
                    : new DateTimeOffset(to.UtcDateTime.Date.AddDays(1)
                        .AddTicks(-1));
            }
            // An early return still carries the clamped page size, with total, page and pageCount
            // left at 0.
            var result = new HistoryPage {
                pageSize = Math.Max(1, Math.Min(200, filter.pageSize))
            };
            if ((hasFrom && !parsedFrom) || (hasTo && !parsedTo) ||
                (hasFrom && hasTo && from > to)) return result;
            // The input index is captured before filtering so equal timestamps order by later
            // insertion first.
            var rows = (entries ?? Enumerable.Empty<Audit>())
                .Select((entry, index) => new { entry, index })
                .Where(x => x.entry != null && MatchActor(x.entry, actor) &&
                    MatchSubject(x.entry, subject, filter.subjectAliases) &&
                    PlayerProfiles.Contains(x.entry.action, action) &&
                    MatchText(x.entry, text) &&
                    MatchDate(x.entry, hasFrom, from, hasTo, to))
                .OrderByDescending(x => Time(x.entry.time))
                .ThenByDescending(x => x.index)
                .Select(x => x.entry).ToList();
            result.total = rows.Count;
            // Ceiling division: 101 rows at 50 per page give 3 pages.
            result.pageCount = (result.total + result.pageSize - 1)
                / result.pageSize;
            // Requested page 7 of 3 becomes 2, a negative page becomes 0, and no rows give page 0.
            result.page = Math.Max(0, Math.Min(filter.page,
                Math.Max(0, result.pageCount - 1)));
            result.entries = rows.Skip(result.page * result.pageSize)
                .Take(result.pageSize).ToList();
            return result;
        }

        /// <summary>
        /// An empty actor filter matches every row. Otherwise the id, the display name or the
        /// account behind the id may match.
        /// </summary>
        static bool MatchActor(Audit entry, string actor) => actor.Length == 0
            || PlayerProfiles.Contains(entry.actor, actor)
            || PlayerProfiles.Contains(entry.actorName, actor)
            || PlayerProfiles.AccountContains(entry.actor, actor);

        static bool MatchSubject(Audit entry, string subject,
            IEnumerable<string> aliases) {
            if (subject.Length == 0) return true;
            // When a row has a subject id, aliases are not consulted. Only rows without one fall
            // back to the subject name, the detail and each non-blank alias.
            if (!string.IsNullOrEmpty(entry.subject))
                return PlayerProfiles.Contains(entry.subject, subject) ||
                    PlayerProfiles.Contains(entry.subjectName, subject) ||
                    PlayerProfiles.AccountContains(entry.subject, subject);
            return (PlayerProfiles.Contains(entry.subjectName, subject) ||
                PlayerProfiles.Contains(entry.detail, subject)) || (aliases != null &&
                aliases.Any(alias => !string.IsNullOrWhiteSpace(alias) &&
                    (PlayerProfiles.Contains(entry.subjectName, alias) ||
                     PlayerProfiles.Contains(entry.detail, alias))));
        }

        /// <summary>
        /// Free text may match any of the seven fields.
        /// </summary>
        static bool MatchText(Audit entry, string text) =>
            PlayerProfiles.Contains(entry.time, text)
            || PlayerProfiles.Contains(entry.actor, text)
            || PlayerProfiles.Contains(entry.actorName, text)
            || PlayerProfiles.Contains(entry.subject, text)
            || PlayerProfiles.Contains(entry.subjectName, text)
            || PlayerProfiles.Contains(entry.action, text)
            || PlayerProfiles.Contains(entry.detail, text);

        static bool MatchDate(Audit entry, bool hasFrom, DateTimeOffset from,
            bool hasTo, DateTimeOffset to) {
            // Without date bounds, rows with unparseable times still pass.
            if (!hasFrom && !hasTo) return true;
            // Rows without a valid timestamp cannot satisfy a date filter.
            return PlayerProfiles.TryTime(entry.time, out var at) &&
                (!hasFrom || at >= from) && (!hasTo || at <= to);
        }

        /// <summary>
        /// Unparseable times become MinValue, so they sort after every dated row in the descending
        /// order.
        /// </summary>
        static DateTimeOffset Time(string value) {
            return PlayerProfiles.TryTime(value, out var parsed)
                ? parsed : DateTimeOffset.MinValue;
        }
    }
}
