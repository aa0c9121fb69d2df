/*
 * Holds serializable records for graph parameters, arguments, bindings and a layout snapshot.
 * GraphLayout.Capture copies each node's id, position and size from a Graph. Apply validates the
 * snapshot, then writes those values back onto nodes with matching ids and reports whether
 * anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class GraphParameter
    {
        public string name = "";
        public string kind = "Text";
        public string defaultValue = "";
        public bool required;
    }

    [Serializable]
    public sealed class GraphArgument
    {
        public string name = "";
        public string value = "";
    }

    [Serializable]
    public sealed class GraphParameterBinding
    {
        public string field = "number";
        public string parameter = "";
    }

    [Serializable]
    public sealed class GraphLayout
    {
        public List<NodePosition> nodes = new List<NodePosition>();

        public static GraphLayout Capture(Graph graph)
        {
            return new GraphLayout
            {
                nodes = graph.nodes.Select(n => new NodePosition { id = n.id, x = n.x, y = n.y, width = n.width, height = n.height }).ToList()
            };
        }

        public void Validate()
        {
            // Any one bad entry rejects the whole layout: a null list, more than 256 entries, an
            // empty or over-64-character id, non-finite values, coordinates beyond ±1,000,000,
            // sizes outside 0–2000, or duplicate ids.
            if (nodes == null || nodes.Count > 256 || nodes.Any(n => n == null || string.IsNullOrEmpty(n.id) || n.id.Length > 64 || !float.IsFinite(n.x) || !float.IsFinite(n.y) || Math.Abs(n.x) > 1000000 || Math.Abs(n.y) > 1000000 || !float.IsFinite(n.width) || !float.IsFinite(n.height) || n.width < 0 || n.width > 2000 || n.height < 0 || n.height > 2000) || nodes.Select(n => n.id).Distinct().Count() != nodes.Count)
                throw new InvalidOperationException("Invalid node layout.");
        }

        public bool Apply(Graph graph)
        {
            // Validation comes before the null-graph check, so an invalid layout throws even when
            // graph is null.
            Validate();
            bool changed = false;
            if (graph == null) return false;
            // Validate has already rejected duplicate ids, so ToDictionary cannot fail on a
            // repeated key.
            var map = nodes.ToDictionary(n => n.id);
            // Graph nodes with no saved entry keep their values, and saved ids with no matching
            // node are ignored.
            foreach (var n in graph.nodes)
                if (map.TryGetValue(n.id, out var p) && (n.x != p.x || n.y != p.y || n.width != p.width || n.height != p.height))
                {
                    n.x = p.x;
                    n.y = p.y;
                    n.width = p.width;
                    n.height = p.height;
                    // This is set only when a value actually differs; a node already at its saved
                    // position and size leaves it false.
                    changed = true;
                }
            return changed;
        }
    }
}
