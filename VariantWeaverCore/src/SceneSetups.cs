/*
 * Turns a SceneSetupPlan into a new zone and two graphs, and optionally a derived audio track and
 * a spawner, all returned in a SceneSetupBundle without being added to the world. Create validates
 * the plan and looks up the saved track. For boss introductions it also looks up the camera cue
 * and the spawner. It then builds an enter graph and an exit graph through Chain and writes their
 * ids into the zone.
 */
namespace VariantWeaver.Core;
using System; using System.Collections.Generic; using System.Linq;
[Serializable]
public sealed class SceneSetupPlan
{
    public string kind = "MusicZone", name = "New music zone", track = "", camera = "", spawner = "", prefab = "Troll";
    public Vec position;
    public float radius = 15, fadeIn = 2, fadeOut = 2;
    public int priority, count = 1;
    public double cooldown = 600;
    public bool loop = true, customFades;
}
public sealed class SceneSetupBundle { public Zone zone; public AudioTrack track; public Spawner spawner; public List<Graph> graphs = new List<Graph>(); }
public static class SceneSetups
{
    public static SceneSetupBundle Create(WorldData world, SceneSetupPlan plan)
    {
        if (plan == null || !new[] { "MusicZone", "BossIntroduction" }.Contains(plan.kind) || string.IsNullOrWhiteSpace(plan.name) || plan.name.Length > 60 || plan.name.Any(char.IsControl)
        || plan.name.Contains("<") || plan.name.Contains(">") || !plan.position.Finite || !float.IsFinite(plan.radius) || plan.radius < 2 || plan.radius > 100 || plan.priority < -100 || plan.priority > 100
        || !float.IsFinite(plan.fadeIn) || plan.fadeIn < 0 || plan.fadeIn > 30 || !float.IsFinite(plan.fadeOut) || plan.fadeOut < 0 || plan.fadeOut > 30)
            throw new InvalidOperationException("Choose a name, radius 2–100 m, priority −100–100 and fades 0–30 seconds.");
        // The plan refers to a saved track by id. If nothing matches, Create stops here before
        // building anything.
        var track = world.audioTracks.Find(x => x.id == plan.track) ?? throw new InvalidOperationException("Save and select an audio track first.");
        var bundle = new SceneSetupBundle();
        string trackId = track.id;
        // A derived copy of the track is made only when fades are overridden or the loop setting
        // differs from the saved track. Otherwise the graphs point straight at the saved track's
        // id.
        if (plan.customFades || track.loop != plan.loop)
        {
            bundle.track = new AudioTrack
            {
                name = plan.name + " audio",
                url = track.url,
                mediaId = track.mediaId,
                mediaHash = track.mediaHash,
                mediaExtension = track.mediaExtension,
                mediaBytes = track.mediaBytes,
                volume = track.volume,
                seconds = track.seconds,
                loop = plan.loop,
                priority = track.priority,
                fadeInSeconds = plan.customFades ? plan.fadeIn : track.fadeInSeconds,
                fadeOutSeconds = plan.customFades ? plan.fadeOut : track.fadeOutSeconds
            };
            // The copy is validated before its id replaces trackId, so the graphs reference the
            // copy carried in bundle.track.
            SceneRules.ValidateAudioParameters(bundle.track); trackId = bundle.track.id;
        }
        // The radius is used on all three axes. The interval is half the saved track's length,
        // clamped to 1–30: a 40-second track gives 20, a 120-second track gives 30, and a
        // 1.5-second track gives 1.
        bundle.zone = new Zone
        {
            name = plan.name, position = plan.position, size = new Vec(plan.radius, plan.radius, plan.radius), cooldown = 0,
            interval = Math.Max(1, Math.Min(30, track.seconds * .5F)), audioPriority = plan.priority
        };
        var enter = new List<Node>();
        Graph enterGraph, exitGraph;
        if (plan.kind == "BossIntroduction")
        {
            var camera = world.cameraCues.Find(x => x.id == plan.camera) ?? throw new InvalidOperationException("Save and select a camera shot first.");
            SceneRules.ValidateCamera(camera);
            if (!double.IsFinite(plan.cooldown) || plan.cooldown < 1 || plan.cooldown > 86400 || plan.count < 1 || plan.count > 20)
                throw new InvalidOperationException("Boss cooldown is 1–86400 seconds; creature count is 1–20.");
            string spawner = plan.spawner;
            // With no spawner chosen, a new one is made at the zone centre with maxAlive equal to
            // count. A chosen spawner id must already exist in the world.
            if (string.IsNullOrEmpty(spawner))
            {
                bundle.spawner = new Spawner { name = plan.name + " spawner", prefab = plan.prefab, position = plan.position, count = plan.count, maxAlive = plan.count, cooldown = plan.cooldown };
                spawner = bundle.spawner.id;
            }
            else if (!world.spawners.Any(x => x.id == spawner)) throw new InvalidOperationException("The selected spawner is missing.");
            enter.Add(new Node { kind = "Cooldown", global = true, number = plan.cooldown });
            enter.Add(new Node { kind = "PlayUrlAudio", reference = trackId });
            enter.Add(new Node { kind = "CameraCue", reference = camera.id });
            enter.Add(new Node { kind = "TriggerSpawner", reference = spawner });
        }
        else
            enter.Add(new Node { kind = "PlayUrlAudio", reference = trackId });
        enterGraph = Chain(plan.name + " · enter", "ZoneEnter", enter);
        exitGraph = Chain(plan.name + " · exit", "ZoneExit", new List<Node> { new Node { kind = "StopUrlAudio" } });
        // In boss introductions, a failed audio or camera step falls through to the next step
        // instead of going to End, so the spawner trigger is still reached. The cooldown and
        // spawner nodes keep otherwise pointing at End.
        if (plan.kind == "BossIntroduction")
            foreach (var node in enterGraph.nodes.Where(x => x.kind == "PlayUrlAudio" || x.kind == "CameraCue"))
                node.otherwise = node.next;
        bundle.graphs.Add(enterGraph); bundle.graphs.Add(exitGraph);
        bundle.zone.enter = enterGraph.id; bundle.zone.exit = exitGraph.id;
        if (plan.kind == "MusicZone") bundle.zone.stay = enterGraph.id;
        return bundle;
    }
    /// <summary>
    /// Builds a linear graph of Start, then the actions, then End, published at revision 1. Nodes
    /// are placed 400 units apart at y 80, so index 2 sits at x 840. Each node's next points at the
    /// following node and End has no next. Every action node's otherwise points at End.
    /// </summary>
    static Graph Chain(string name, string trigger, List<Node> actions)
    {
        var start = new Node { kind = "Start" }; var end = new Node { kind = "End" };
        var graph = new Graph { name = name, trigger = trigger, entry = start.id, nodes = new List<Node> { start } };
        graph.nodes.AddRange(actions); graph.nodes.Add(end);
        for (int index = 0; index < graph.nodes.Count; index++)
        {
            graph.nodes[index].x = 40 + index * 400; graph.nodes[index].y = 80;
            if (index + 1 < graph.nodes.Count) graph.nodes[index].next = graph.nodes[index + 1].id;
            if (graph.nodes[index].kind != "Start" && graph.nodes[index].kind != "End") graph.nodes[index].otherwise = end.id;
        }
        graph.published = true; graph.revision = 1; return graph;
    }
}
