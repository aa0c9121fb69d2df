/*
 * Structural edits on a graph's node list: finding everything reachable from a node, pasting
 * copies of selected nodes with fresh ids, and lining up a selection.
 */
using System.Linq;
namespace VariantWeaver.Core;
public static class GraphEditing
{
  /// <summary>
  /// Breadth-first walk from entry that collects the ids of reachable nodes. Unknown ids, a null
  /// graph and already-visited nodes end that path, and a Bounce with number 0 also follows its
  /// reference.
  /// </summary>
  public static System.Collections.Generic.HashSet<string> Branch(Graph graph, string entry) {
    var result=new System.Collections.Generic.HashSet<string>();var queue=new System.Collections.Generic.Queue<string>();queue.Enqueue(entry??"");
    while(queue.Count>0){var id=queue.Dequeue();var node=graph?.Find(id);if(node==null||!result.Add(id))continue;
      foreach(var target in GraphConnections.AllTargets(node))if(!string.IsNullOrEmpty(target))queue.Enqueue(target);if(node.kind=="Bounce"&&node.number==0)queue.Enqueue(node.reference);}
    return result; }

  public static System.Collections.Generic.List<Node> Paste(Graph target,System.Collections.Generic.IEnumerable<Node> selection,float offsetX=45f,float offsetY=45f)
  {
    // Nodes that share an id are dropped, keeping the first.
    var nodes=selection.Where(n=>n!=null).GroupBy(n=>n.id).Select(g=>g.First()).ToArray();
    if(nodes.Length==0)return new();
    // Throws before any node is added, so a failed paste leaves the graph unchanged.
    if(target.nodes.Count+nodes.Length>256)throw new System.InvalidOperationException("The copied nodes would exceed this graph's 256-node limit.");
    var ids=nodes.ToDictionary(n=>n.id,n=>Id.New());
    // Links to nodes outside the selection map to empty, so copies point only within the pasted
    // set. For example, copying A and B where A leads to C leaves A's copy without that link.
    string Map(string id)=>id!=null&&ids.TryGetValue(id,out var value)?value:"";
    // Lists are rebuilt, so the copies don't share list instances with the originals; positions
    // shift by the offset and are clamped to ±99000.
    var copies=nodes.Select(n=>new Node
    {
      id=ids[n.id],kind=n.kind,
      callArguments=n.callArguments.Select(value=>new GraphArgument{name=value.name,value=value.value}).ToList(),parameterBindings=n.parameterBindings.Select(value=>new GraphParameterBinding{field=value.field,parameter=value.parameter}).ToList(),
      text=n.text,key=n.key,reference=n.kind=="Bounce"&&n.number==0?Map(n.reference):n.reference,next=Map(n.next),otherwise=Map(n.otherwise),
      scope=n.scope,number=n.number,sizeDuration=n.sizeDuration,sizeComparison=n.sizeComparison,@global=n.@global,append=n.append,textSpeed=n.textSpeed,waitForAudio=n.waitForAudio,
      optionGroup=n.optionGroup,optionQuestKey=n.optionQuestKey,optionRewardKit=n.optionRewardKit,optionLockedText=n.optionLockedText,optionShowLocked=n.optionShowLocked,
      optionRequirements=n.optionRequirements.Select(value => value.Copy()).ToList(),questObjectives=n.questObjectives.Select(value => value.Copy()).ToList(),
      dialoguePortrait=n.dialoguePortrait,dialogueRichText=n.dialogueRichText,dialogueColor=n.dialogueColor,dialogueGesture=n.dialogueGesture,
      dialogueAudio=n.dialogueAudio,dialogueNarrator=n.dialogueNarrator,dialogueNarratorVoice=n.dialogueNarratorVoice,
      dialogueNarratorSpeed=n.dialogueNarratorSpeed,dialogueSpokenText=n.dialogueSpokenText,
      timerSeconds=n.timerSeconds,timerMode=n.timerMode,timerUnit=n.timerUnit,keyScope=n.keyScope,
      objectiveItem=n.objectiveItem,destination=n.destination,objectiveCount=n.objectiveCount,
      width=n.width,height=n.height,x=System.Math.Max(-99000,System.Math.Min(99000,n.x+offsetX)),y=System.Math.Max(-99000,System.Math.Min(99000,n.y+offsetY)),
      choices=n.choices.Where(c=>c!=null).Select(c=>new Choice{text=c.text,target=Map(c.target),delay=c.delay,group=c.group,showLocked=c.showLocked,requirements=c.requirements.Select(value=>value.Copy()).ToList()}).ToList(),
      nextLinks=n.nextLinks.Where(ids.ContainsKey).Select(Map).ToList(),falseLinks=n.falseLinks.Where(ids.ContainsKey).Select(Map).ToList()
    }).ToList();
    target.nodes.AddRange(copies);return copies;
  }

  /// <summary>
  /// Needs at least two nodes. Horizontal alignment sets every y to the smallest y; otherwise every
  /// x is set to the smallest x.
  /// </summary>
  public static void Align(System.Collections.Generic.IEnumerable<Node> selection,bool horizontal){var nodes=selection.ToArray();if(nodes.Length<2)return;float point=horizontal?nodes.Min(n=>n.y):nodes.Min(n=>n.x);foreach(var node in nodes){if(horizontal)node.y=point;else node.x=point;}}
}
