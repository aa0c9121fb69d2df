/*
 * Handles the server side of NPC patrols, encounter spawners and quests that pause until the
 * player talks to an NPC or clears a spawner. A quest pauses when Engine.Suspend turns a running
 * graph into a QuestState, which is stored in World.quests and saved. It resumes through
 * Engine.Resume when the player reaches the NPC, through OfferQuest or questContinue, or when
 * TickEncounterQuests finds the encounter cleared or timed out. World.questProgress keeps a
 * per-player, per-key record that outlives the waiting entry and feeds the journal. Each step that
 * changes the world saves right away and undoes its in-memory change if the save throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;

namespace VariantWeaver {
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass {
        /// <summary>
        /// Spends elapsed seconds on the patrol, starting from the time the last tick began (now -
        /// elapsed). Indexes 0..Count-1 are patrol points and index Count is the NPC's home
        /// position. Example: speed 2, a point 1 unit away and elapsed 1 means the NPC arrives
        /// after 0.5 s and spends the other 0.5 s on the next leg.
        /// </summary>
        static UnityEngine.Vector3 AdvancePatrol(Npc npc, PatrolState state, UnityEngine.Vector3 position, double now, float elapsed,
            out UnityEngine.Vector3 target, out bool walking) {
            double moment=now-elapsed; float left=elapsed;
            walking=false; target=state.point<npc.patrol.Count?Plugin.Unity(npc.patrol[state.point]):Plugin.Unity(npc.position);
            // Caps the work at four laps of the route, so a huge elapsed value or zero-length legs
            // cannot loop without end.
            for(int i=0;i<(npc.patrol.Count+1)*4;i++){
                // state.wait is an absolute time. If the pause outlasts the time left, the NPC
                // stays where it is. Otherwise only the part of the pause that remains is used up.
                if(state.wait>moment){ double waited=state.wait-moment; if(waited>=left) return position; left-=(float)waited; moment=state.wait; }
                state.wait=0;
                target=state.point<npc.patrol.Count?Plugin.Unity(npc.patrol[state.point]):Plugin.Unity(npc.position);
                var delta=target-position;
                float distance=delta.magnitude;
                if(distance>.001f){ walking=true;
                    float seconds=distance/npc.patrolSpeed;
                    // Cannot reach this point in the time left, so the NPC moves part of the way
                    // and keeps the same state.point.
                    if(seconds>left) return UnityEngine.Vector3.MoveTowards(position,target,npc.patrolSpeed*left);
                    position=target; left-=seconds; moment+=seconds;
                }
                // Wraps around through the home slot, so the route ends at npc.position before it
                // starts again.
                state.point=(state.point+1)%(npc.patrol.Count+1);
                // A pause after each arrival counts from the exact arrival moment, not from now,
                // so the timing is right even within one long tick.
                if(npc.patrolWait>0){ state.wait=moment+npc.patrolWait; walking=false; }
            }
            walking=false; return position; }
        /// <summary>
        /// Returns false for any op this method does not handle, so the caller can try other
        /// handlers. Handled ops return true, and failures are raised as InvalidOperationException.
        /// </summary>
        bool QuestSpawnerRequest(long peer, Packet m) {
            switch(m.op){
            case "saveSpawner": {
                Demand(peer,"spawners.edit"); CheckRevision(m);
                var spawner=Transport.Parse<Spawner>(m.json); ValidateSpawner(spawner);
                // The limit of 100 only applies to new ids. Saving over an existing spawner is
                // always allowed.
                if(World.spawners.Count>=100 && !World.spawners.Any(item=>item.id==spawner.id)) throw new InvalidOperationException("Spawner limit is 100.");
                var previous=World.spawners.Find(item=>item.id==spawner.id); spawner.nextAllowed=previous==null?0:previous.nextAllowed;
                // If the spawner is still on cooldown, shifts the end by the change in cooldown,
                // but never into the past. Example: 30 s left of an old 60 s cooldown, new
                // cooldown 20 gives 30-60+20 = -10, which is clamped to Now.
                if(previous!=null && previous.nextAllowed>Now && spawner.cooldown!=previous.cooldown) spawner.nextAllowed=Math.Max(Now,previous.nextAllowed-previous.cooldown+spawner.cooldown);
                spawner.automatic=false;
                // Removing and then adding keeps the ids unique, and the saved spawner moves to
                // the end of the list.
                World.spawners.RemoveAll(item=>item.id==spawner.id); World.spawners.Add(spawner); Changed(peer,m.op,spawner.name); return true; }
            case "spawnerStatus": {
                Demand(peer,"spawners.edit"); double last;
                // Allows one status report per peer per second. Requests that come sooner are
                // accepted but get no reply.
                if(spawnerStatusReads.TryGetValue(peer,out last) && Now-last<1) return true;
                spawnerStatusReads[peer]=Now;
                var spawner=World.spawners.Find(item=>item.id==m.id);
                p.Net.Reply(peer,new Packet{op="spawnerStatus",id=m.id,text=spawner==null?"Save this spawner to see its live status.":SpawnerReport(spawner,People())}); return true; }
            case "deleteSpawner":
                Demand(peer,"spawners.edit"); CheckRevision(m);
                // Refuses the delete while any waiting quest or any graph from AuthoredGraphs
                // points at this spawner, so none of them is left pointing at a missing id.
                if(World.quests.Any(item=>item.spawner==m.id) || AuthoredGraphs().Any(graph=>graph.nodes.Any(node=>GraphReferences.Kind(node)=="Spawner" && node.reference==m.id)))
                    throw new InvalidOperationException("Unlink published graphs and waiting quests from this spawner first.");
                World.spawners.RemoveAll(item=>item.id==m.id); Changed(peer,m.op,m.id); return true;
            case "triggerSpawner": {
                Demand(peer,"spawners.edit"); var spawner=World.spawners.Find(item=>item.id==m.id); if(spawner==null) throw new InvalidOperationException("Spawner is unavailable.");
                TriggerSpawner(spawner,peer); Record(Identity(peer),"Trigger spawner",spawner.name,"",""); PublishView(peer); p.Net.Reply(peer,new Packet{op="status",text="Spawned: "+spawner.name}); return true; }
            case "questContinue": {
                ExpireQuests(); var quest=World.quests.Find(item=>item.id==m.id); if(quest==null) throw new InvalidOperationException("Quest is unavailable.");
                var npc=World.npcs.Find(item=>item.id==quest.npc)??throw new InvalidOperationException("Quest NPC is unavailable.");
                var person=People().Find(item=>item.peer==peer)??throw new InvalidOperationException("Player is unavailable.");
                // Gives the same message for another player's quest as for a missing one.
                if(quest.player!=person.identity) throw new InvalidOperationException("Quest is unavailable.");
                // The limit on squared distance, 64, means the player must be within 8 units of
                // the NPC's current position.
                if(person.position.DistanceSquared(NpcPosition(npc))>64) throw new InvalidOperationException("Move closer to the quest NPC.");
                ResumeQuest(quest,person,npc); return true; }
            case "abandonQuest": {
                var player=Identity(peer);
                // The id is either a waiting quest's id or "progress:" plus a key, the form
                // Journal gives to entries that exist only in questProgress.
                var quest=World.quests.Find(item=>m.id.StartsWith("progress:",StringComparison.Ordinal)?"progress:"+item.key==m.id:item.id==m.id);
                // Substring(9) removes the 9-character "progress:" prefix. An unknown quest id
                // gives a null key and the request ends quietly.
                string key=m.id.StartsWith("progress:",StringComparison.Ordinal)?m.id.Substring(9):(quest==null?null:quest.key);
                if(key==null) return true;
                var progress=World.questProgress.Find(value=>value.player==player && value.key==key);
                if(questTurnIns.Contains(player+":"+key)) throw new InvalidOperationException("Wait for the quest turn-in to finish before abandoning it.");
                // Only active or expired progress can be abandoned. Other states are left alone
                // and no error is raised.
                if(progress!=null && progress.state!="active" && progress.state!="expired") return true;
                // With a Reset timer that is still running, the progress is kept as cooldown
                // rather than deleted, so it stays in the journal until expiresAt.
                if(progress!=null && progress.timerMode=="Reset" && progress.expiresAt>Now) progress.state="cooldown";
                else World.questProgress.RemoveAll(value=>value.player==player && value.key==key);
                World.quests.RemoveAll(item=>item.player==player && item.key==key);
                dirty=true; Save(); PublishView(peer); return true; }
            }
            return false;
        }
        /// <summary>
        /// Collects every graph that can refer to spawners: world graphs, graphs inside suspended
        /// quests, and the graphs in their return stack. Null entries are skipped.
        /// </summary>
        IEnumerable<Graph> AuthoredGraphs() { return World.graphs.Concat(World.quests.Select(q=>q.graph)).Concat(World.quests.SelectMany(q=>q.returns.Select(c=>c.graph))).Where(g=>g!=null); }
        List<QuestJournal> Journal(long peer) {
            string player=Identity(peer);
            // The first entries come from waiting quests, keyed by quest id. The progress record
            // only adds objective details, and without one the stage defaults to 1.
            var entries=World.quests.Where(q=>q.player==player).Select(q=> { var npc=World.npcs.Find(n=>n.id==q.npc); var spawner=World.spawners.Find(s=>s.id==q.spawner); var progress=World.questProgress.Find(p=>p.player==player && p.key==q.key);
                // A quest waiting on a spawner points to the spawner, or to where the quest began
                // if the spawner is gone. An NPC wait points to the NPC's stored position.
                return new QuestJournal{id=q.id,name=q.name,npc=q.npc,npcName=npc?.name??"",instruction=q.waitFor=="Spawner"?"Clear the encounter: "+(spawner?.name??"Unavailable spawner"):"Continue with "+(npc?.name??"Unavailable NPC"),position=q.waitFor=="Spawner"?(spawner==null?q.origin:spawner.position):(npc==null?new Vec():npc.position),
                    hasDestination=npc!=null || spawner!=null,objectiveItem=progress?.objectiveItem??"",objectiveCount=progress==null?0:progress.objectiveCount,stage=progress==null?1:progress.stage,
                    objectives=progress==null?new List<QuestObjective>():progress.objectives.Select(value=>value.Copy()).ToList(),completedObjectives=progress==null?new List<string>():new List<string>(progress.completedObjectives),
                    expiresAt=progress==null?0:progress.expiresAt,timerMode=progress?.timerMode??"Expire"}; }).ToList();
            // Adds progress-only entries for active or expired quests, and for finished or
            // cooldown ones whose Reset timer is still running. Keys that already have a waiting
            // quest are skipped so nothing is listed twice.
            entries.AddRange(World.questProgress.Where(q=>q.player==player && (q.state=="active" || q.state=="expired" || ((q.state=="complete" || q.state=="cooldown") && q.timerMode=="Reset" && q.expiresAt>Now)) && !World.quests.Any(wait=>wait.player==q.player && wait.key==q.key)).Select(q=> new QuestJournal{id="progress:"+q.key,name=q.name,instruction=q.instruction,state=q.state,expiresAt=q.expiresAt,timerMode=q.timerMode}));
            foreach(var entry in entries.Where(q=>q.id.StartsWith("progress:",StringComparison.Ordinal))) { var progress=World.questProgress.Find(q=>q.player==player && "progress:"+q.key==entry.id); if(progress==null) continue;
                entry.objectiveItem=progress.objectiveItem; entry.objectiveCount=progress.objectiveCount; entry.stage=progress.stage;
                entry.objectives=progress.objectives.Select(value=>value.Copy()).ToList(); entry.completedObjectives=progress.completedObjectives.ToList();
                // The destination is the first unfinished objective of the current stage that is
                // not an Item objective, because only NPC and Encounter objectives have a place.
                var destination=progress.objectives.FirstOrDefault(value=>value.stage==progress.stage && !progress.completedObjectives.Contains(value.id) && value.kind!="Item");
                var npc=World.npcs.Find(value=>destination?.kind=="Npc" && value.id==destination.reference);
                var spawner=World.spawners.Find(value=>destination?.kind=="Encounter" && value.id==destination.reference);
                if(npc!=null || spawner!=null) { entry.hasDestination=true; entry.position=npc!=null?NpcPosition(npc):spawner.position; }
                // A warp destination on the progress record takes the place of any objective
                // location.
                var warp=World.warps.Find(w=>w.id==progress.destination); if(warp!=null) { entry.hasDestination=true; entry.position=warp.position; } }
            return entries; }
        /// <summary>
        /// Returns false when this player has no quest waiting at this NPC. Quests are ordered by
        /// creation time.
        /// </summary>
        bool OfferQuest(Person person, Npc npc) { ExpireQuests(); var choices=World.quests.Where(q=>q.player==person.identity && q.npc==npc.id).OrderBy(q=>q.created).ToList(); if(choices.Count==0) return false;
            if(choices.Count==1) { ResumeQuest(choices[0],person,npc); return true; }
            // With several quests, sends a menu whose choice targets are quest ids. If the NPC has
            // its own graph, an extra choice with an empty target leads to the ordinary
            // conversation.
            var menu=new Node{kind="Dialogue",text="Continue a quest with "+npc.name}; foreach(var q in choices) menu.choices.Add(new Choice{text=q.name,target=q.id}); if(npc.graph!="") menu.choices.Add(new Choice{text="Other conversation",target=""}); p.Net.Reply(person.peer,new Packet{op="dialogue",a="questMenu",b=npc.name,id=npc.id,text=menu.text,json=Transport.Json(menu,false)}); return true; }
        void HandoffQuest(Run run, Node node) { ExpireQuests();
            // Progress that exists but is no longer active means this hand-off is already done, so
            // the run completes without creating a new wait.
            if(World.questProgress.Any(q=>q.player==run.player && q.key==node.key && q.state!="active")) { Engine.Complete(run.id,run.peer,false,-1); return; }
            if(!World.npcs.Any(n=>n.id==node.reference && n.enabled)) throw new InvalidOperationException("Destination NPC is unavailable.");
            // A quest with this key already waiting for the player is not duplicated.
            if(World.quests.Any(q=>q.player==run.player && q.key==node.key)) { Engine.Complete(run.id,run.peer,false,-1); return; }
            // Limits waiting quests to 8 per player and 128 in the world.
            if(World.quests.Count>=128 || World.quests.Count(q=>q.player==run.player)>=8) throw new InvalidOperationException("Waiting quest limit reached (8 per player / 128 per world).");
            var quest=Engine.Suspend(run,node); World.quests.Add(quest);
            QuestProgress progress=null;
            // Creates a progress record only the first time a key is handed off. If the progress
            // list is full, the quest just added is removed again before the error is raised.
            if(!World.questProgress.Any(q=>q.player==run.player && q.key==node.key)) { if(World.questProgress.Count>=GraveScanLimit) { World.quests.Remove(quest); throw new InvalidOperationException("Quest progress limit reached."); } progress=new QuestProgress{player=run.player,key=node.key,name=quest.name}; World.questProgress.Add(progress); }
            // If the save fails, both additions are removed so memory matches what was last saved.
            try { dirty=true; Save(); } catch { World.quests.Remove(quest); if(progress!=null) World.questProgress.Remove(progress); throw; }
            Engine.Finish(run,"Waiting at NPC: "+World.npcs.Find(n=>n.id==quest.npc).name,false); PublishView(run.peer); p.Net.Reply(run.peer,new Packet{op="notice",text=quest.name+": speak to "+World.npcs.Find(n=>n.id==quest.npc).name}); }
        void ResumeQuest(QuestState quest, Person person, Npc npc) {
            // The quest is removed only after Resume succeeds. If the save then fails, the new run
            // is cancelled and the quest goes back, so it can be continued again.
            var run=Engine.Resume(quest,person.peer,NpcPosition(npc)); World.quests.Remove(quest);
            try { dirty=true; Save(); } catch { Engine.Cancel(run.id); World.quests.Add(quest); throw; }
            PublishView(person.peer); Record(person.identity,"Continue quest",quest.name+" at "+npc.name,"",""); }
        void WaitForSpawner(Run run, Node node) {
            var spawner=World.spawners.Find(item=>item.id==node.reference)??throw new InvalidOperationException("Spawner is unavailable.");
            // If the encounter is already clear, the objective is marked at once and the run goes
            // on with a true result instead of waiting.
            if(LivingSpawns(spawner).Count==0) { if(node.key!="") MarkQuestObjective(run.player,"Encounter",spawner.id,node.key); Engine.Complete(run.id,run.peer,true,-1); return; }
            if(World.quests.Count>=128 || World.quests.Count(item=>item.player==run.player)>=8) throw new InvalidOperationException("Waiting quest limit reached.");
            // Quests without a key are keyed by spawner id. node.number sets the seconds until the
            // deadline, and node.otherwise is the branch taken on failure.
            var quest=Engine.Suspend(run,node); quest.key=node.key==""?"spawner:"+spawner.id:node.key; quest.waitFor="Spawner";
            quest.spawner=spawner.id; quest.npc=""; quest.source=run.source; quest.origin=run.origin; quest.failure=node.otherwise; quest.deadline=Now+node.number;
            World.quests.Add(quest);
            try { dirty=true; Save(); } catch { World.quests.Remove(quest); throw; }
            Engine.Finish(run,"Waiting for encounter: "+spawner.name,false); if(run.HasPlayer) PublishView(run.peer); }
        void TickEncounterQuests(List<Person> people) {
            // Loops over a copy because quests are removed from World.quests during the loop.
            foreach(var quest in World.quests.Where(q=>q.waitFor=="Spawner").ToArray()) {
                // A deleted spawner counts as failure just like a passed deadline. Living spawns
                // keep the quest waiting only while it has not failed.
                var spawner=World.spawners.Find(item=>item.id==quest.spawner); bool failed=spawner==null || Now>quest.deadline;
                if(!failed && LivingSpawns(spawner).Count>0) continue;
                // Waits until the owning player is online. Quests owned by "server" resume without
                // a peer, and Resume is then given -1.
                var target=people.Find(x=>x.identity==quest.player); if(target==null && quest.player!="server") continue;
                var node=quest.node; var returns=quest.nextLinks;
                // On failure the quest resumes at its failure node with the false links. The
                // original values are saved first so they can be put back.
                if(failed) { quest.node=quest.failure; quest.nextLinks=quest.falseLinks; }
                Run run=null;
                try { if(!failed) MarkQuestObjective(quest.player,"Encounter",quest.spawner,quest.key);
                    run=Engine.Resume(quest,target==null?-1:target.peer,quest.origin); World.quests.Remove(quest); dirty=true; Save();
                    if(target!=null) PublishView(target.peer);
                } catch(Exception ex) { if(run!=null) { Engine.Cancel(run.id); if(!World.quests.Contains(quest)) World.quests.Add(quest); } quest.node=node; quest.nextLinks=returns; Record("server","Encounter quest",ex.Message,"",""); }
            }
        }
    }
}
