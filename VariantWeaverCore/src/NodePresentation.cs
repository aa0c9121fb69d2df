/*
 * Turns a node into the short text shown on its canvas card: a catalog title plus a one-line
 * preview of its settings. Preview applies the first rule that fits, in order: player size, delay,
 * bounce, saved-target reference, then the node's key, text or raw reference. Compact joins the
 * title and preview.
 */
using System.Globalization;
using System.Linq;

namespace VariantWeaver.Core
{
    /// <summary>Compact, useful labels for canvas nodes.</summary>
    public static class NodePresentation
    {
        /// <summary>
        /// Returns an empty string for a null node or a node with nothing to show; Compact then
        /// shows only the title.
        /// </summary>
        public static string Preview(Node node, WorldData world, Graph graph = null)
        {
            if (node == null) return "";
            if (node.kind == "SetPlayerSize" || node.kind == "IsPlayerSize")
                return PlayerSizePreview(node, world, graph);
            if (node.kind == "Delay")
                return node.number.ToString("0.###", CultureInfo.InvariantCulture) + " seconds";
            if (node.kind == "Bounce")
                return node.number != 0 ? "Land · " + node.key
                    : "Bounce to " + (graph?.Find(node.reference)?.key ?? "choose a Land node");
            var refKind = GraphReferences.Kind(node);
            if (refKind != "")
            {
                var noun = refKind == "Audio" ? "audio track" : refKind == "Camera" ? "camera shot"
                    : refKind.ToLowerInvariant();
                if (string.IsNullOrEmpty(node.reference))
                    return node.kind == "DespawnEncounter" ? "Current encounter"
                        : (refKind == "Audio" ? "Choose an " : "Choose a ") + noun;
                // Names are looked up first in the world's current targets, then in drafts for
                // graphs, then in the name saved with the graph's reference record. A saved name
                // gives, for example, "Arena (missing)".
                var label = world == null ? null : GraphReferences.Targets(world, refKind)
                    .FirstOrDefault(x => x.id == node.reference).name;
                if (string.IsNullOrWhiteSpace(label) && refKind == "Graph")
                    label = world?.drafts.Find(x => x.id == node.reference)?.name;
                if (!string.IsNullOrWhiteSpace(label)) return label;
                var stored = graph?.references?.Find(x =>
                    x.node == node.id && x.field == "reference")?.name;
                return string.IsNullOrWhiteSpace(stored)
                    ? "Missing " + noun
                    : stored + " (missing)";
            }
            if (!string.IsNullOrEmpty(node.key)) return node.key;
            if (!string.IsNullOrEmpty(node.text))
                return node.text.Replace("\n", " ");
            // A reference that parses as a GUID is an unresolved id, so its raw value is not
            // shown.
            if (!string.IsNullOrEmpty(node.reference))
                return System.Guid.TryParse(node.reference, out _) ? "Missing reference" : node.reference;
            return "";
        }

        static string PlayerSizePreview(Node node, WorldData world, Graph graph)
        {
            // Invariant culture and "0.###" give "1.5×" for 1.5 and "0.333×" for one third,
            // whatever the locale.
            var scale = node.number.ToString("0.###", CultureInfo.InvariantCulture) + "×";
            if (node.kind == "IsPlayerSize")
                return (node.sizeComparison == "AtLeast" ? "At least " :
                        node.sizeComparison == "AtMost" ? "At most " : "Equal to ") + scale;
            if (node.sizeDuration != "Zone") return scale + " · Permanent";
            var stored = world?.zones.Find(zone => zone.id == node.reference)?.name;
            // A parameter token is shown as written, overriding any zone name found for it.
            if (GraphParameters.IsToken(node.reference)) stored = node.reference;
            var label = stored;
            if (string.IsNullOrWhiteSpace(label))
            {
                var missing = graph?.references?.Find(reference =>
                    reference.node == node.id && reference.field == "reference" && reference.kind == "Zone")?.name;
                label = string.IsNullOrWhiteSpace(node.reference) ? "Choose a zone"
                    : string.IsNullOrWhiteSpace(missing) ? "Missing zone" : missing + " (missing)";
            }
            return scale + " · " + label;
        }

        public static string Compact(Node node, WorldData world, Graph graph = null)
        {
            if (node == null) return "Node";
            var title = NodeCatalog.Name(node.kind);
            var preview = Preview(node, world, graph);
            // For example, a Delay of 0.5 gives "Wait Node" and "0.5 seconds" on two lines. A
            // preview equal to the title is dropped.
            return string.IsNullOrEmpty(preview) || preview == title ? title : title + "\n" + preview;
        }
    }
}
