/*
 * Schedules and interprets graph executions ("runs"). Start or Resume creates a root run with its
 * own flow, and Tick or StepOnce picks runs in round-robin order and calls Step. Step interprets
 * one node by its kind, then Advance moves the run on and forks the node's other outgoing links.
 * Runs that share a flow also share a step budget, a dialogue page counter and a reply list. A
 * Dialogue node folds the flow back onto its root and forks one path per reply. Nodes that need
 * the host park the run under a waiting token until Complete is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core{public sealed class GraphEngine{readonly IGraphHost host;public List<Run> Runs{get;}=new();public bool Paused,TraceDecisions;int stepCursor,tickCursor;public int MaxStepsPerTick=256;public double MaxMillisecondsPerTick;
public GraphEngine(IGraphHost host){this.host=host;}
/// <summary>
/// Limits count distinct live flows rather than runs, so forked paths don't count: at most 64 flows
/// overall and 4 per player. The run expires 7200 after host.Now, and Tick then finishes it as
/// failed.
/// </summary>
public Run Start(string graphId,string player,long peer,string source,Vec origin){var g=host.World.graphs.Find(x=>x.id==graphId&&x.published)??throw new InvalidOperationException("No published graph is bound.");if(Runs.Where(r=>!r.done).Select(r=>r.flow).Distinct().Count()>=64||Runs.Where(r=>!r.done&&r.player==player).Select(r=>r.flow).Distinct().Count()>=4)throw new InvalidOperationException("Graph execution limit reached.");var r=new Run{graph=GraphParameters.Instantiate(g,null,host.World),node=g.entry,player=player,peer=peer,source=source,origin=origin,expires=host.Now+7200};r.flow=new(){root=r};Runs.Add(r);return r;}
/// <summary>
/// An empty saved node is allowed; Step then pops a saved return or completes. Returns are stored
/// top-first, so pushing them in reverse rebuilds the original stack order. The remaining saved
/// links become forks, skipping the resume node itself.
/// </summary>
public Run Resume(QuestState quest,long peer,Vec origin){if(quest?.graph is null||Nodes.Validate(quest.graph,null,null).Count>0||(!string.IsNullOrEmpty(quest.node)&&quest.graph.Find(quest.node)==null))throw new InvalidOperationException("Quest continuation is unavailable.");if(Runs.Where(r=>!r.done).Select(r=>r.flow).Distinct().Count()>=64||Runs.Where(r=>!r.done&&r.player==quest.player).Select(r=>r.flow).Distinct().Count()>=4)throw new InvalidOperationException("Graph execution limit reached.");var r=new Run{graph=quest.graph,node=quest.node,player=quest.player,peer=peer,source=quest.waitFor=="Npc"?quest.npc:quest.source,origin=origin,steps=quest.steps,expires=host.Now+7200,visits=new(quest.visits),variables=new(quest.variables)};foreach(var call in quest.returns.AsEnumerable().Reverse())r.calls.Push((call.graph,call.next,call.links));r.flow=new(){root=r,steps=r.steps};Runs.Add(r);foreach(var t in quest.nextLinks.Where(t=>!string.IsNullOrEmpty(t)&&t!=quest.node).Distinct())Fork(r,t);return r;}
/// <summary>
/// Each flow allows at most 128 live paths. The fork shares the variables dictionary by reference
/// but gets its own copy of visits, so Repeat counts are per path while execution variables are
/// shared.
/// </summary>
Run Fork(Run from,string target){if(Runs.Count(r=>r.flow==from.flow&&!r.done)>=128)throw new InvalidOperationException("Too many active paths in this graph.");var r=new Run{graph=from.graph,node=target,player=from.player,peer=from.peer,source=from.source,origin=from.origin,expires=from.expires,steps=from.steps,flow=from.flow,page=from.page,variables=from.variables,visits=new(from.visits)};foreach(var call in from.calls.Reverse())r.calls.Push(call);Runs.Add(r);return r;}
/// <summary>
/// Port 0 forks nextLinks and port 1 forks falseLinks, skipping next and duplicates. For example,
/// nextLinks {A,B,B} with next A gives one fork to B. Forks inherit resumeAt, so a Delay holds them
/// too. Call, End and zero-number Bounce never fork here.
/// </summary>
void Advance(Run run,Node node,string next,int port){if(!GraphConnections.SharedOutput(node)&&node.kind!="Call"&&!(node.kind=="Bounce"&&node.number==0)&&node.kind!="End")foreach(var target in(port==0?node.nextLinks:node.falseLinks).Where(t=>!string.IsNullOrEmpty(t)&&t!=next).Distinct())Fork(run,target).resumeAt=run.resumeAt;run.node=next;}
/// <summary>
/// A non-root path that reaches a dialogue hands its position to the root and ends. Raising the
/// page makes OfferReply reject option paths left over from an earlier page. The fresh waiting
/// token keeps Tick from stepping the root until Complete.
/// </summary>
void BeginDialogue(Run path,Node speech){if(!path.HasPlayer)throw new InvalidOperationException("Dialogue requires a player.");var group=path.flow;var root=group.root;if(path!=root){CopyPath(root,path);path.done=true;}group.page++;root.page=group.page;group.open=true;group.shown=true;group.replies.Clear();root.done=false;root.closedDialogue=false;root.waiting=Id.New();root.dialogueAt=host.Now;
 // Option paths still waiting from the previous page are ended. A speech with no choices falls
 // back to one choice aimed at speech.next. A "Continue" choice with no Option node forks but
 // offers no reply, so that path simply runs on. Replies are offered without notifying, so the
 // host gets a single Effect.
 root.resumeAt=0;foreach(var other in Runs.Where(r=>r.flow==group&&r!=root&&r.waiting=="option"))other.done=true;var targets=speech.choices.Count>0?speech.choices:new(){new Choice{target=speech.next}};foreach(var choice in targets.Where(c=>!string.IsNullOrEmpty(c.target))){var option=DialogueOptions.FindOption(root.graph,choice.target,out var delay);var child=Fork(root,option?.id??choice.target);if(option!=null)OfferReply(child,option,delay,false);else if(choice.text!="Continue")OfferReply(child,new(){id=choice.target,kind="LegacyReply",text=choice.text},0,false);}host.Effect(root,speech);}
/// <summary>
/// A page of 0 adopts the current page, and any other mismatch ends the path as stale. A duplicate
/// target in the same graph ends the path, and a ninth reply throws. Requirements are copied so the
/// offered choice doesn't alias the node.
/// </summary>
void OfferReply(Run path,Node option,double delay,bool notify=true){var group=path.flow;if(path.page==0)path.page=group.page;if(path.page!=group.page){path.done=true;return;}if(group.replies.Any(r=>r.choice.target==option.id&&r.path.graph==path.graph)){path.done=true;return;}if(group.replies.Count>=8)throw new InvalidOperationException("A conversation can show up to eight replies at once.");path.waiting="option";group.replies.Add(new(){path=path,choice=new(){target=option.id,text=option.text,group=option.optionGroup,showLocked=option.optionShowLocked,requirements=option.optionRequirements.Select(v=>v.Copy()).ToList()},ready=host.Now+delay});if(notify)host.Effect(group.root,group.root.graph.Find(group.root.node));}
/// <summary>
/// Unready or out-of-range choices are ignored. The dialogue is closed before moving on, so if the
/// target is an Option node it is advanced past here; running it in Step with the dialogue closed
/// would throw.
/// </summary>
void SelectReply(Run root,int choice){if(!ReplyReady(root,choice))return;var selected=root.flow.replies[choice];var chosen=selected.path;foreach(var other in Runs.Where(r=>r.flow==root.flow&&r!=root))other.done=true;CopyPath(root,chosen);root.node=selected.choice.target;root.waiting="";root.resumeAt=0;root.done=false;var state=root.flow;state.open=false;state.replies.Clear();var next=root.graph.Find(root.node);if(next?.kind=="Option")Advance(root,next,next.next,0);}
/// <summary>
/// Variables stay shared by reference, visits are copied, and the call stack is rebuilt in its
/// original order.
/// </summary>
static void CopyPath(Run target,Run source){target.graph=source.graph;target.node=source.node;target.visits=new(source.visits);target.variables=source.variables;target.calls.Clear();foreach(var call in source.calls.Reverse())target.calls.Push(call);}
/// <summary>
/// Delay is measured from when the dialogue opened and floors at 0. For example, ready 105 with
/// dialogueAt 100 gives 5.
/// </summary>
public List<Choice> Replies(Run run)=>run.flow.replies.Select(r=>new Choice{text=r.choice.text,target=r.choice.target,group=r.choice.group,showLocked=r.choice.showLocked,requirements=r.choice.requirements.Select(value=>value.Copy()).ToList(),delay=Math.Max(0,r.ready-run.dialogueAt)}).ToList();
/// <summary>
/// The reply's node is looked up in that path's graph, which can be a called graph rather than the
/// root's graph.
/// </summary>
public Node ReplyNode(Run run,int choice)=>run is null||choice<0||choice>=run.flow.replies.Count?null:run.flow.replies[choice].path.graph.Find(run.flow.replies[choice].choice.target);
public bool ReplyReady(Run run,int choice)=>choice>=0&&choice<run.flow.replies.Count&&host.Now>=run.flow.replies[choice].ready;
/// <summary>
/// Each pass visits every run at most once, starting at tickCursor. Each run gets at most 12 steps,
/// all limited by a shared step budget of at least 1 and by an optional time limit that is off when
/// set to 0 or less. Any exception from Step finishes that run as failed.
/// </summary>
public void Tick(){if(Paused)return;long started=System.Diagnostics.Stopwatch.GetTimestamp();int budget=Math.Max(1,MaxStepsPerTick);for(int checked_=0;checked_<Runs.Count&&budget>0&&ElapsedOk();checked_++){int index=tickCursor%Runs.Count;var run=Runs[index];tickCursor=index+1;if(run.done)continue;if(host.Now>run.expires){Finish(run,"Execution expired.",true);continue;}if(run.resumeAt>host.Now||run.waiting is not"")continue;for(int n=0;n<12&&budget>0&&ElapsedOk()&&!run.done&&run.resumeAt<=host.Now&&run.waiting=="";n++){try{budget--;Step(run);}catch(Exception e){Finish(run,e.Message,true);}}}bool ElapsedOk()=>MaxMillisecondsPerTick<=0||(System.Diagnostics.Stopwatch.GetTimestamp()-started)*1000.0/System.Diagnostics.Stopwatch.Frequency<MaxMillisecondsPerTick;
// A done root is kept while its flow still has live paths, because those paths reach it through
// flow.root. The cursor is moved back onto the run that was due next; if that run was removed,
// IndexOf gives -1 and the cursor clamps to 0.
var retain=Runs.Count>0?Runs[tickCursor%Runs.Count]:null;Runs.RemoveAll(r=>r.done&&(r!=r.flow.root||!Runs.Any(x=>x.flow==r.flow&&!x.done)));tickCursor=retain is null?0:Math.Max(0,Runs.IndexOf(retain));}
/// <summary>
/// Runs exactly one step of the first eligible run from stepCursor, and returns false if none is
/// eligible. Waiting or delayed runs are skipped before the expiry check.
/// </summary>
public bool StepOnce(){for(int checked_=0;checked_<Runs.Count;checked_++){int index=(stepCursor+checked_)%Runs.Count;var run=Runs[index];if(run.done||run.waiting!=""||run.resumeAt>host.Now)continue;stepCursor=index+1;try{if(host.Now>run.expires)Finish(run,"Execution expired.",true);else Step(run);}catch(Exception error){Finish(run,error.Message,true);}return true;}return false;}
/// <summary>
/// The snapshot resumes at node.next. Calls enumerate top-first, and the links are copied so later
/// edits to the node don't change the saved state.
/// </summary>
public QuestState Suspend(Run r,Node node){if(!r.HasPlayer&&node.kind=="HandoffQuest")throw new InvalidOperationException("Quest handoff requires a player.");return new(){key=node.key,name=string.IsNullOrWhiteSpace(node.text)?r.graph.name:node.text,player=r.player,npc=node.reference,graph=r.graph,node=node.next,nextLinks=new(node.nextLinks),falseLinks=new(node.falseLinks),steps=r.flow.steps,created=host.Now,returns=r.calls.Select(c=>new QuestReturn{graph=c.graph,next=c.next,links=new(c.links)}).ToList(),visits=new(r.visits),variables=new(r.variables)};}
/// <summary>
/// Only a run waiting on a host action and owned by the same peer can be completed. For the root of
/// an open dialogue, choice -2 closes the flow and any other choice selects a reply. Otherwise
/// success takes port 0 and failure takes port 1.
/// </summary>
public void Complete(string id,long peer,bool success,int choice=-1){var r=Runs.Find(x=>x.id==id&&!x.done&&x.peer==peer&&x.waiting is not"");if(r==null)return;var n=r.graph.Find(r.node);if(n==null){Finish(r,"Node removed.",true);return;}if(r==r.flow.root&&r.flow.open){if(choice==-2){Finish(r,"Dialogue closed.");return;}SelectReply(r,choice);return;}if(TraceDecisions)host.Trace(r,n,success?"True":"False");Advance(r,n,success?n.next:n.otherwise,success?0:1);r.waiting="";}
public void Cancel(string id){var r=Runs.Find(x=>x.id==id);if(r!=null)Finish(r,"Cancelled.");}
/// <summary>
/// A failure, a cancellation, a closed dialogue or a stop at an End node ends every path in the
/// flow. Any other reason ends only this path, and marks the dialogue closed once it was shown, is
/// no longer open and no live path remains.
/// </summary>
public void Finish(Run r,string reason,bool failed=false){if(failed||reason=="Cancelled."||reason=="Dialogue closed."||r.graph.Find(r.node)?.kind=="End"){var root=r.flow.root;root.closedDialogue=r.flow.shown;r.flow.open=false;r.flow.shown=false;foreach(var path in Runs.Where(x=>x.flow==r.flow))path.done=true;root.done=true;root.failed=failed;host.Trace(root,r.graph.Find(r.node),reason);}else{r.done=true;r.failed=failed;host.Trace(r,r.graph.Find(r.node),reason);if(r.flow.shown&&!r.flow.open&&!Runs.Any(x=>x.flow==r.flow&&!x.done)){r.flow.shown=false;r.flow.root.closedDialogue=true;host.Trace(r.flow.root,r.graph.Find(r.node),reason);}}}
/// <summary>
/// The global flag overrides scope. Unscoped keys are prefixed with the player, so key "gold" with
/// Entity scope and source "npc7" becomes "entity:npc7:gold".
/// </summary>
string VariableKey(Run r,Node n){string scope=n.global||n.scope=="Global"?"global":n.scope=="Entity"?"entity:"+r.source:n.scope=="Execution"?"execution":r.player;return scope+":"+n.key;}
/// <summary>
/// An empty node means the current graph has ended: a saved call is popped and the caller's other
/// links are forked, or the run completes. The flow's 2048-step cap counts the steps of all forks
/// together. Only non-global Execution scope uses the run's own variables.
/// </summary>
void Step(Run r){if(string.IsNullOrEmpty(r.node)){if(r.calls.Count>0){var call=r.calls.Pop();r.graph=call.graph;r.node=call.next;foreach(var t in call.links.Where(t=>!string.IsNullOrEmpty(t)&&t!=call.next).Distinct())Fork(r,t);return;}Finish(r,"Complete.");return;}r.steps++;var flow=r.flow;if(++flow.steps>2048){Finish(r,"Execution step budget exceeded.",true);return;}var n=r.graph.Find(r.node)??throw new InvalidOperationException("Missing node.");host.Trace(r,n,"Run");int output=0;var next=n.next;string key=VariableKey(r,n);var flags=n.scope=="Execution"&&!n.global?r.variables:host.World.variables;switch(n.kind){case"Dialogue":BeginDialogue(r,n);return;
 case "Option":
  if(r.flow.open)OfferReply(r,n,0);
  else throw new InvalidOperationException("An Option needs an active Dialogue.");
  return;
 // A nonzero Bounce just continues to next. A zero Bounce jumps to reference without forking.
 case "Bounce":if(n.number!=0)goto case"Start";next=n.reference;goto case"Start";case"Comment":throw new InvalidOperationException("Comments cannot run.");
 // Inside a call, an empty next makes the following Step return to the caller. At top level, End
 // closes the whole flow.
 case"End":if(r.calls.Count==0){Finish(r,"Dialogue closed.");return;}next="";goto case"Start";
 case"SetVariable":flags[key]=n.text;host.Persist();goto case"Start";
 case"SetFlag":flags[key]=n.number!=0?"true":"false";host.Persist();goto case"Start";
 // The flag passes only when its stored text is "true", in any letter case.
 case"CheckFlag":next=D(flags.TryGetValue(key,out var current)&&string.Equals(current,"true",StringComparison.OrdinalIgnoreCase));goto case"Start";
 // Missing or unparseable values count as 0. For example, "2.5" plus 1 stores "3.5" in invariant
 // culture.
 case"AddVariable":flags.TryGetValue(key,out var amount);double.TryParse(amount,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var old);flags[key]=(old+n.number).ToString(System.Globalization.CultureInfo.InvariantCulture);host.Persist();goto case"Start";
 case"CompareVariable":next=D(flags.TryGetValue(key,out var value)&&value==n.text);goto case"Start";
 case"CompareNumber":flags.TryGetValue(key,out var numberText);next=D(NumberComparison.Matches(numberText,n.text,n.number));goto case"Start";
 case"HasRole":next=D(host.HasRole(r.player,n.text));goto case"Start";
 // A bypassing host always passes. Otherwise the claim stores an end time at least 1 ahead: with
 // Now 100 and number 30 it holds until 130, and before that the false branch is taken.
 case"Cooldown":if(r.HasPlayer&&host is IGraphCooldownBypass bypass&&bypass.CanBypassCooldown(r.player,r.peer)){next=D(true);goto case"Start";}key="graph:"+(n.global?"global":r.player)+":"+r.graph.id+":"+n.id;if(host.World.claims.TryGetValue(key,out var finish)&&finish>host.Now){next=D(false);goto case"Start";}host.World.claims[key]=host.Now+Math.Max(1,n.number);host.Persist();next=D(true);goto case"Start";
 case"Delay":r.resumeAt=host.Now+n.number;goto case"Start";
 // The masked hash is non-negative, so the modulo always yields a valid index.
 case"Random":next=n.choices.Count>0?n.choices[(Guid.NewGuid().GetHashCode()&int.MaxValue)%n.choices.Count].target:((Guid.NewGuid().GetHashCode()&1)==0?n.next:n.otherwise);goto case"Start";
 // The count is read before it is incremented, so with number 3 the first three visits pass and
 // the fourth fails.
 case"Repeat":r.visits.TryGetValue(n.id,out int c);r.visits[n.id]=c+1;next=D(c<n.number);goto case"Start";
 // Nesting is capped at 8. The caller's other links are saved with the return and forked only when
 // Step pops the call.
 case"Call":if(r.calls.Count>=8)throw new InvalidOperationException("Reusable graph nesting exceeds 8.");var callee=host.World.graphs.Find(g=>g.id==n.reference&&g.published)??throw new InvalidOperationException("Reusable graph is unavailable.");var bound=GraphParameters.Instantiate(callee,n.callArguments,host.World);r.calls.Push((r.graph,n.next,new(n.nextLinks)));r.graph=bound;next=callee.entry;goto case"Start";
 // Any other kind is handed to the host, and the run waits for Complete.
 default:if(n.kind=="Dialogue")r.dialogueAt=host.Now;r.waiting=Id.New();host.Effect(r,n);return;
 case"Start":Advance(r,n,next,output);return;}
 // Sets output to 0 on pass and 1 on fail, and Advance uses it to choose nextLinks or falseLinks
 // for forking.
 string D(bool pass){output=pass?0:1;if(TraceDecisions)host.Trace(r,n,(pass?"True":"False")+" · "+DecisionReason(r,n,pass));return pass?n.next:n.otherwise;}}
/// <summary>
/// Reads from the same store and key as Step. For Repeat it runs after the increment, so the count
/// shown includes this visit.
/// </summary>
string DecisionReason(Run run,Node node,bool passed){string current="";(node.scope=="Execution"&&!node.global?run.variables:host.World.variables).TryGetValue(VariableKey(run,node),out current);return node.kind switch{"CheckFlag"=>node.key+" is "+(current??"unset"),"CompareVariable"=>node.key+" = '"+(current??"unset")+"', expected '"+node.text+"'","CompareNumber"=>node.key+" = "+(current??"0 (unset)")+" "+node.text+" "+node.number,"HasRole"=>"Role required: "+node.text,"Repeat"=>"Visit "+run.visits[node.id]+", limit "+node.number,"Cooldown"=>run.HasPlayer&&host is IGraphCooldownBypass bypass&&bypass.CanBypassCooldown(run.player,run.peer)?"Admin debug mode skipped this cooldown":!passed?"Saved cooldown has not elapsed":"Cooldown ready; started "+node.number+" seconds",_=>NodeCatalog.Name(node.kind)};}
}}
