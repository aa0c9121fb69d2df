/*
 * Serializable records of a graph quest in progress: graph and current node, player and npc, what
 * it waits for, step and visit counts, variables, pending link lists, timing and failure text.
 * QuestReturn stores one return point as a graph, a next node and links, the same shape as the
 * entries on Run.calls.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public class QuestState
    {
        public Graph graph;
        public string id = Id.New();
        public string key = "";
        public string name = "";
        public string player = "";
        public string npc = "";
        public string node = "";
        public string waitFor = "Npc";
        public int steps;
        public double created;
        public Vec origin;
        public List<QuestReturn> returns = new List<QuestReturn>();
        public List<string> nextLinks = new List<string>();
        public List<string> falseLinks = new List<string>();
        public Dictionary<string, int> visits = new Dictionary<string, int>();
        public Dictionary<string, string> variables = new Dictionary<string, string>();
        public string spawner = "";
        public double deadline;
        public string source = "";
        public string failure = "";
    }

    [Serializable]
    public class QuestReturn
    {
        public Graph graph;
        public string next = "";
        public List<string> links = new List<string>();
    }
}
