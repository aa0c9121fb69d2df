/*
 * Stores named, colored groups of graph nodes and keeps their membership consistent. Validate
 * checks the count and length limits and flags node ids that are missing or listed more than once.
 * Assign moves nodes so each is in at most one section, RemoveMissing drops ids of deleted nodes,
 * and Copy makes copies whose node lists are separate from the originals.
 */
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    [System.Serializable]
    public sealed class GraphSection
    {
        public string id = Id.New();
        public string name = "New section";
        public string color = "#D9AE55";
        public List<string> nodeIds = new List<string>();
    }

    public static class GraphSections
    {
        public static List<string> Validate(Graph graph)
        {
            var problems = new List<string>();
            // A null list or more than 32 sections stops validation at once with a single message.
            if (graph.sections == null || graph.sections.Count > 32) { problems.Add("A graph can have up to 32 sections."); return problems; }
            var sectionIds = new HashSet<string>(); var nodeIds = new HashSet<string>();
            foreach (var section in graph.sections)
            {
                // Any bad field, including a repeated section id, adds the same message. Node ids
                // are checked only for sections that passed, and one set is shared across
                // sections, so an id listed twice anywhere or naming no node adds one message per
                // occurrence.
                if (section == null || string.IsNullOrWhiteSpace(section.id) || section.id.Length > 128 || !sectionIds.Add(section.id) || string.IsNullOrWhiteSpace(section.name) || section.name.Length > 64 || section.name.Any(char.IsControl) || !SceneDialogueText.IsColor(section.color) || section.nodeIds == null || section.nodeIds.Count > 256) problems.Add("Choose a valid name and color for each graph section.");
                else foreach (var nodeId in section.nodeIds) if (graph.Find(nodeId) == null || !nodeIds.Add(nodeId)) problems.Add("A node can belong to one saved section.");
            }
            return problems;
        }
        /// <summary>
        /// Each copy gets its own nodeIds list, so editing it leaves the source unchanged; null
        /// input gives an empty list.
        /// </summary>
        public static List<GraphSection> Copy(IEnumerable<GraphSection> sections) => (sections ?? System.Array.Empty<GraphSection>()).Select(section => new GraphSection { id = section.id, name = section.name, color = section.color, nodeIds = new List<string>(section.nodeIds) }).ToList();
        public static void RemoveMissing(Graph graph) { foreach (var section in graph.sections) section.nodeIds.RemoveAll(id => graph.Find(id) == null); }
        /// <summary>
        /// Moves the nodes into the section, out of every other one (a node belongs to one section).
        /// A null section only takes them out.
        /// </summary>
        public static void Assign(Graph graph, GraphSection section, IEnumerable<string> nodeIds) { var ids = nodeIds.Where(id => graph.Find(id) != null).Distinct().ToList(); foreach (var other in graph.sections) other.nodeIds.RemoveAll(ids.Contains); section?.nodeIds.AddRange(ids); }
    }
}
