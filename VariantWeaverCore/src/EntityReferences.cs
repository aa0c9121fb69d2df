/*
 * Builds a reverse index of which graphs, chests, spawners, NPCs, zones and notices point at an
 * entity, keyed by target kind and id joined with a colon. Build walks each source in the world
 * data and records one EntityUse per reference through the local Use helper, then sorts each list.
 * Uses looks up one key in a freshly built index.
 */
using System.Linq;
namespace VariantWeaver.Core;
public sealed class EntityUse { public string kind="", id="", name="", detail="", node=""; }
public static class EntityReferences {
 /// <summary>
 /// Rebuilds the whole index on every call; a null world, an empty id or an entity nobody
 /// references gives an empty list.
 /// </summary>
 public static System.Collections.Generic.List<EntityUse> Uses(WorldData world,string kind,string id){ if(world is null||string.IsNullOrEmpty(id)) return new(); return Build(world).TryGetValue(kind+":"+id,out var uses)?uses:new(); }
 public static System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<EntityUse>> Build(WorldData world){ var result=new System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<EntityUse>>(System.StringComparer.Ordinal); if(world is null) return result;
  // Drafts and published graphs are merged by id, so a graph's revisions share one dedup set and
  // are reported under the first revision's name.
  foreach(var graph in world.drafts.Concat(world.graphs).GroupBy(g=>g.id)){ var g=graph.First(); var seen=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
   foreach(var revision in graph){ foreach(var n in revision.nodes){ var kind=GraphReferences.Kind(n); if(kind!="") Add(kind,n.reference,n,"reference"); if(n.kind=="GiveQuest"&&n.destination!="") Add("Warp",n.destination,n,"destination"); }
    // The seen key joins target, node and field, so a node present in both the draft and published
    // copies is counted once.
    void Add(string targetKind,string targetId,Node node,string field){if(!string.IsNullOrEmpty(targetId)&&seen.Add(targetKind+":"+targetId+":"+node.id+":"+field))Use(targetKind,targetId,new(){kind="Graph",id=g.id,name=g.name,node=node.id,detail=NodeCatalog.Name(node.kind)+(field=="destination"?" · quest destination":"")});} } }
  foreach(var c in world.chests){ Use("Kit",c.kit,new(){kind="Chest",id=c.id,name=c.name,detail="Chest rewards"}); Use("Graph",c.onClaim,new(){kind="Chest",id=c.id,name=c.name,detail="After claim"}); }
  foreach(var s in world.spawners.Where(s=>s.lootMode!="Default")) Use("Kit",s.lootKit,new(){kind="Spawner",id=s.id,name=s.name,detail="Creature loot · "+s.lootMode});
  foreach(var s in world.spawners.Where(value=>value.patrolMode=="Zone")) Use("Zone",s.patrolZone,new(){kind="Spawner",id=s.id,name=s.name,detail="Patrol area"});
  foreach(var n in world.npcs) Use("Graph",n.graph,new(){kind="Npc",id=n.id,name=n.name,detail="Talk"});
  foreach(var z in world.zones) foreach((string field,string target) in new[]{("Enter",z.enter),("Exit",z.exit),("Stay",z.stay),("First occupant",z.first),("Last occupant",z.last)}) Use("Graph",target,new(){kind="Zone",id=z.id,name=z.name,detail=field});
  foreach(var notice in world.notices) Use("Graph",notice.graph,new(){kind="Notice",id=notice.id,name=notice.text==""?"Scheduled graph":notice.text,detail="Schedule"});
  // Each list is ordered by source kind, ordinal, then by name ignoring case.
  foreach(var id in result.Keys.ToArray()) result[id]=result[id].OrderBy(r=>r.kind,System.StringComparer.Ordinal).ThenBy(r=>r.name,System.StringComparer.OrdinalIgnoreCase).ToList(); return result;
  void Use(string kind,string id,EntityUse use){if(string.IsNullOrEmpty(id))return;var key=kind+":"+id;if(!result.TryGetValue(key,out var list))result[key]=list=new();list.Add(use);} } }
