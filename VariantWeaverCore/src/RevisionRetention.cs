/*
 * Trims a revision history to the newest perGraph revisions of each graph id, keeping survivors in
 * their original order; 0 keeps nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public static class RevisionRetention
    {
        public static List<Graph> Keep(IEnumerable<Graph> history, int perGraph)
        {
            if (perGraph < 0 || perGraph > 50)
                throw new ArgumentOutOfRangeException(nameof(perGraph));
            List<Graph> kept = history?.ToList() ?? new List<Graph>();
            // Nulls are dropped; among equal revisions later entries win, since the reversed order
            // survives the stable sort. History A1, A2, A3, B1 with 2 per graph keeps A2, A3, B1.
            HashSet<Graph> retained = new HashSet<Graph>(
                (kept ?? new List<Graph>()).Where(g => g != null).GroupBy(g => g.id)
                .SelectMany(group => group.Reverse().OrderByDescending(g => g.revision)
                    .Take(perGraph)));
            return kept.Where(retained.Contains).ToList();
        }
    }
}
