/*
 * Runtime state of one graph run: owning player and peer, current node, wait target, step count,
 * deadlines, visit counts, variables and a stack of (graph, next, links) entries. A peer of -1
 * means no player; a run is root when it has no flow group or is its group's root.
 */
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    public sealed class Run
    {
        public string id = Id.New(), player = "", source = "", node = "", waiting = "";
        public long peer;
        public bool HasPlayer => peer != -1L;
        public Graph graph;
        public Vec origin;
        public int steps;
        public double resumeAt, expires, dialogueAt;
        public Dictionary<string, int> visits = new Dictionary<string, int>();
        public Dictionary<string, string> variables = new Dictionary<string, string>();
        public Stack<(Graph graph, string next, List<string> links)> calls = new Stack<(Graph, string, List<string>)>();
        public bool done, failed;
        public bool closedDialogue;
        internal FlowGroup flow;
        internal int page;
        public bool IsRoot => flow == null || flow.root == this;
    }
}
