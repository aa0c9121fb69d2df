/*
 * Runs player-built custom events on the server. CustomEventRequest takes client packets whose op
 * starts with "customEvent" and either saves or deletes definitions in World.customEvents, or
 * applies join, leave, start, advance, finish and stop to that event's CustomEventRound.
 * CustomEventGraphEffect lets graph nodes trigger the same actions. TickCustomEvents checks every
 * round in lobby or running state: it drops or cancels for members who disconnect, die or leave
 * the zone, and advances rounds at their deadline. Each lifecycle step fires per-member graphs
 * through CustomEventHook, and PublishCustomEvent then pushes a fresh CustomEventView to the
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using VariantWeaver.Core;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using UnityEngine;

namespace VariantWeaver {
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass {
        /// <summary>
        /// Returns false for any op not starting with "customEvent", so the caller can route the
        /// packet elsewhere. Otherwise it handles the request and returns true, or throws
        /// InvalidOperationException with a readable message.
        /// </summary>
        bool CustomEventRequest(long peer, Packet request) {
            if (request.op?.StartsWith("customEvent", StringComparison.Ordinal) != true) return false;
            // Per-peer throttle: a request less than 0.25 after the peer's last one is refused.
            // The timestamp is stored before any other check, so a request that later fails
            // validation still restarts the wait.
            double last; if (customEventRequests.TryGetValue(peer, out last) && Now - last < 0.25) throw new InvalidOperationException("Wait a moment before trying again.");
            customEventRequests[peer] = Now;
            if (World.customEvents == null) World.customEvents = new List<CustomEventDefinition>();
            if (request.op == "customEventSave") {
                DemandPropHuntAdmin(peer); CheckRevision(request);
                // The cap is on the raw JSON string length and is checked before parsing.
                if (request.json == null || request.json.Length > 32768) throw new InvalidOperationException("That event is too large to save.");
                CustomEventDefinition settings = Transport.Parse<CustomEventDefinition>(request.json);
                string fault = CustomEventRules.Check(settings, World); if (fault != "") throw new InvalidOperationException(fault);
                if (settings.phases.Count > p.CustomEventMaximumPhases.Value || settings.maximumPlayers > p.CustomEventMaximumPlayers.Value || settings.phases.Sum(phase => phase.seconds) > p.CustomEventMaximumMinutes.Value * 60) throw new InvalidOperationException("This event exceeds the server's phase, player or time limit.");
                // The cap of 32 counts only new ids. Saving a definition whose id already exists
                // replaces it, so a full list can still be edited.
                if (!World.customEvents.Any(a=>a.id==settings.id) && World.customEvents.Count>=32) throw new InvalidOperationException("Custom event limit is 32.");
                CustomEventRound running; if (customEventRounds.TryGetValue(settings.id,out running)&&running.Running) throw new InvalidOperationException("Stop the event before editing it.");
                // Rollback snapshot: if Changed throws, the list is rebuilt from this JSON copy.
                // That happens only while saveGeneration still equals the value read here;
                // otherwise the exception is rethrown without restoring.
                string before = Transport.Json(World.customEvents,false); long generation=saveGeneration;
                try { World.customEvents.RemoveAll(d=>d.id==settings.id); World.customEvents.Add(settings); Changed(peer,"Save custom event",settings.name); }
                catch { if(saveGeneration==generation) World.customEvents=Transport.Parse<List<CustomEventDefinition>>(before); throw; }
                return true;
            }
            // Every other op works on an existing definition and its round. CustomEventLobby gets
            // false here, while JoinCustomEvent passes true.
            CustomEventDefinition definition = CustomEventById(request.id); CustomEventRound round = CustomEventLobby(definition,false);
            switch (request.op) {
                case "customEventView": SendCustomEventView(peer,definition,round); break;
                case "customEventJoin": JoinCustomEvent(peer,definition); break;
                case "customEventLeave": LeaveCustomEvent(peer,definition,round); break;
                // CustomEventStartProblem adds the lobby-state, permission and minimum-player
                // checks that StartCustomEvent itself does not make.
                case "customEventStart": { string problem=CustomEventStartProblem(peer,definition,round); if(problem!="") throw new InvalidOperationException(problem); StartCustomEvent(definition,round); break; }
                case "customEventAdvance": DemandPropHuntAdmin(peer); AdvanceCustomEvent(definition,round); break;
                case "customEventFinish": DemandPropHuntAdmin(peer); FinishCustomEvent(definition,round); break;
                case "customEventStop": DemandPropHuntAdmin(peer); CancelCustomEvent(definition,round,"Stopped by an admin"); break;
                // Delete is refused while the round runs, or while any authored graph has an event
                // node whose reference is this id. After removal, the round and every hook claim
                // prefixed with its round id are dropped too.
                case "customEventDelete": DemandPropHuntAdmin(peer); CheckRevision(request); if(round.Running) throw new InvalidOperationException("Stop this event before deleting it."); if(AuthoredGraphs().Any(graph=>graph.nodes.Any(node=>CustomEventNode(node.kind)&&node.reference==definition.id))) throw new InvalidOperationException("Remove this event's graph links before deleting it."); { string before=Transport.Json(World.customEvents,false); long generation=saveGeneration; try { World.customEvents.Remove(definition); Changed(peer,"Delete custom event",definition.name); } catch { if(saveGeneration==generation) World.customEvents=Transport.Parse<List<CustomEventDefinition>>(before); throw; } } customEventRounds.Remove(definition.id); customEventHookClaims.RemoveWhere(key=>key.StartsWith(round.id+":",StringComparison.Ordinal)); break;
                default: throw new InvalidOperationException("Unknown custom event action.");
            }
            // Remaining members hear about the change. The requester then gets a view built from a
            // fresh CustomEventLobby lookup, except after a delete.
            PublishCustomEvent(definition,round);
            if(request.op!="customEventDelete") SendCustomEventView(peer,definition,CustomEventLobby(definition,false));
            return true;
        }
        void JoinCustomEvent(long peer, CustomEventDefinition settings) {
            // The person must match both peer and current identity. The zone must exist and be
            // enabled.
            Person person=People().Find(value=>value.peer==peer&&value.identity==Identity(peer)); Zone zone=World.zones.Find(value=>value.id==settings.zone&&value.enabled);
            if(!settings.enabled||person==null||zone?.Contains(person.position)!=true||!CostumeCharacterAlive(peer,CostumeCharacter(peer))) throw new InvalidOperationException("Join with a living character inside the event zone.");
            // A peer may be an active member of only one event at a time. This counts custom event
            // rounds and prop hunt rounds that are in lobby or running.
            if(customEventRounds.Values.Any(round=>(round.Running||round.state=="Lobby")&&round.members.Any(member=>member.peer==peer&&!member.left))) throw new InvalidOperationException("Leave your other event first.");
            if(propHuntRounds.Values.Any(round=>(round.Running||round.phase=="Lobby")&&round.members.Any(member=>member.peer==peer&&!member.left))) throw new InvalidOperationException("Leave your other event first.");
            // Capacity passed to Join is the smaller of the event's and the server's maximum: 20
            // and 16 give 16. The last argument is true when lateJoin is "Spectate". A false
            // result from Join becomes the error.
            CustomEventRound round=CustomEventLobby(settings,true); if(!round.Join(person.identity,Limit(person.name,80),peer,Math.Min(settings.maximumPlayers,p.CustomEventMaximumPlayers.Value),settings.lateJoin=="Spectate")) throw new InvalidOperationException("This event has started or its lobby is full."); PublishCustomEvent(settings,round);
        }
        /// <summary>
        /// Returns "" when this peer may start the round, else the reason. SendCustomEventView uses
        /// it to fill canStart and startHint.
        /// </summary>
        string CustomEventStartProblem(long peer,CustomEventDefinition settings,CustomEventRound round) {
            if(!settings.enabled||round.state!="Lobby") return "This lobby is not ready to start.";
            // A non-owner may start only when the event and the server both allow public start and
            // the non-owner is a joined, active member. An owner needs the "world.edit"
            // permission.
            if(!Owner(peer)&&(!settings.publicStart||!p.CustomEventPublicStart.Value||!round.members.Any(member=>member.peer==peer&&member.player==Identity(peer)&&!member.left))) return "An admin or a joined player starts this event."; if(Owner(peer)&&!Can(peer,"world.edit")) return "You need permission to start events.";
            string capacity=CustomEventCapacityProblem(settings,round); if(capacity!="") return capacity;
            int players=round.members.Count(member=>!member.left); if(players<settings.minimumPlayers) return "Waiting for at least "+settings.minimumPlayers+" players."; Zone zone=World.zones.Find(value=>value.id==settings.zone&&value.enabled); List<Person> people=People();
            // Any member marked left, or any without a matching person who is alive inside the
            // enabled zone, blocks the start. With no enabled zone, Contains is never reached, so
            // every member blocks.
            return !round.members.Any(member=>member.left||!people.Any(person=>person.peer==member.peer&&person.identity==member.player&&zone?.Contains(person.position)==true&&CostumeCharacterAlive(member.peer,CostumeCharacter(member.peer)))) ? "" : "Every joined player must be alive and inside the zone.";
        }
        string CustomEventCapacityProblem(CustomEventDefinition settings,CustomEventRound round) {
            // Example: maximumPlayers 12 with a server limit of 8 gives a ceiling of 8. A minimum
            // of 10 can then never start, and 9 active members must drop to 8.
            int ceiling=Math.Min(settings.maximumPlayers,p.CustomEventMaximumPlayers.Value);
            if(settings.minimumPlayers>ceiling) return "The server limit is "+ceiling+" players. Lower this event's minimum before starting.";
            int players=round.members.Count(member=>!member.left);
            return players<=ceiling ? "" : "This lobby has "+players+" players, but its limit is "+ceiling+". Some players need to leave before it can start.";
        }
        /// <summary>
        /// Reached from the start request and from graph StartEvent nodes, so it re-checks rules,
        /// server limits, capacity and presence itself.
        /// </summary>
        void StartCustomEvent(CustomEventDefinition settings,CustomEventRound round) {
            string fault=CustomEventRules.Check(settings,World); if(fault!="") throw new InvalidOperationException(fault); if(!settings.enabled||settings.phases.Count>p.CustomEventMaximumPhases.Value||settings.phases.Sum(phase=>phase.seconds)>p.CustomEventMaximumMinutes.Value*60) throw new InvalidOperationException("The event is disabled or exceeds the server limits.");
            string capacity=CustomEventCapacityProblem(settings,round); if(capacity!="") throw new InvalidOperationException(capacity);
            Zone zone=World.zones.Find(value=>value.id==settings.zone&&value.enabled); List<Person> people=People(); if(round.members.Any(member=>member.left||!people.Any(person=>person.peer==member.peer&&person.identity==member.player&&zone?.Contains(person.position)==true&&CostumeCharacterAlive(member.peer,CostumeCharacter(member.peer))))) throw new InvalidOperationException("Every joined player must be alive and inside the zone.");
            // With readySeconds of zero or less, the round advances once immediately instead of
            // waiting for its deadline in TickCustomEvents.
            round.Start(settings,Now); if(settings.readySeconds<=0) AdvanceCustomEvent(settings,round); Record("server","Start custom event",settings.name,"","");
        }
        void LeaveCustomEvent(long peer,CustomEventDefinition settings,CustomEventRound round) {
            // Only a current, non-left member matching both peer and identity can leave; anyone
            // else is silently ignored.
            CustomEventMember member=round.members.Find(value=>value.peer==peer&&value.player==Identity(peer)&&!value.left); if(member==null) return;
            // In the lobby the member is removed outright, which frees the slot. Later, the member
            // stays in the list marked left, and a running round fires their loss and cleanup
            // graphs.
            if(round.state=="Lobby") round.members.Remove(member); else { member.left=true; if(round.Running) { CustomEventHook(settings,round,member,"loss",settings.loseGraph); CustomEventHook(settings,round,member,"cleanup",settings.cleanupGraph); } }
            // Only the leaver gets a view here; the request path and graph effect publish to the
            // rest afterwards.
            SendCustomEventView(peer,settings,round);
        }
        void CustomEventHook(CustomEventDefinition settings,CustomEventRound round,CustomEventMember member,string phase,string graph) {
            // Skipped for spectators, for an empty graph id, when the server disables event
            // graphs, or when the graph is not published.
            if(member.spectator||string.IsNullOrEmpty(graph)||!p.CustomEventGraphs.Value||!World.graphs.Any(value=>value.id==graph&&value.published)) return;
            // The claim key round:player:phase, such as "r7:p1:exit:2", lets each hook fire at
            // most once per player, phase and round. So a member cleaned up on leaving is not
            // cleaned up again at completion or cancel.
            if(!customEventHookClaims.Add(round.id+":"+member.player+":"+phase)) return;
            // The position comes from the zone even if that zone is disabled, or is a default Vec
            // when the zone is missing. The boolean argument is false only for the cancel and
            // cleanup phases.
            QueueEventGraph(graph,member.player,member.peer,"customEvent:"+settings.id+":"+phase,World.zones.Find(value=>value.id==settings.zone)?.position??default(Vec),null,phase!="cancel"&&phase!="cleanup",round);
        }
        void CustomEventMembersHook(CustomEventDefinition settings,CustomEventRound round,string phase,string graph) { foreach(CustomEventMember member in round.members.Where(value=>!value.left&&!value.spectator)) CustomEventHook(settings,round,member,phase,graph); }
        void AdvanceCustomEvent(CustomEventDefinition settings,CustomEventRound round) {
            // Hooks for the current state fire before round.Advance changes it: start when in
            // Countdown, or the current phase index's exit graph when Active. If the advance lands
            // on Results, completion runs instead of an enter hook; otherwise the new phase's
            // enter graph fires.
            if(!round.Running) throw new InvalidOperationException("Start the event before advancing a phase."); if(round.state=="Countdown") CustomEventMembersHook(settings,round,"start",settings.startGraph); if(round.state=="Active") CustomEventMembersHook(settings,round,"exit:"+round.phase,settings.phases[round.phase].exitGraph); round.Advance(settings,Now); if(round.state=="Results") { CompleteCustomEvent(settings,round); return; } CustomEventMembersHook(settings,round,"enter:"+round.phase,settings.phases[round.phase].enterGraph);
        }
        void FinishCustomEvent(CustomEventDefinition settings,CustomEventRound round) {
            // Ends the round early: the exit graph fires if Active, then the state is forced to
            // Results without calling round.Advance.
            if(!round.Running) throw new InvalidOperationException("The event has already ended."); if(round.state=="Active") CustomEventMembersHook(settings,round,"exit:"+round.phase,settings.phases[round.phase].exitGraph); round.state="Results"; round.result="Event finished"; CompleteCustomEvent(settings,round);
        }
        void CompleteCustomEvent(CustomEventDefinition settings,CustomEventRound round) {
            // First pass: any remaining participant who is not connected, alive and inside the
            // enabled zone is marked left and gets loss and cleanup. Only members present at the
            // finish can win.
            Zone zone=World.zones.Find(value=>value.id==settings.zone&&value.enabled); List<Person> people=People(); foreach(CustomEventMember member in round.members.Where(value=>!value.left&&!value.spectator)) if(!people.Any(person=>person.peer==member.peer&&person.identity==member.player&&zone?.Contains(person.position)==true&&CostumeCharacterAlive(member.peer,CostumeCharacter(member.peer)))) { member.left=true; CustomEventHook(settings,round,member,"loss",settings.loseGraph); CustomEventHook(settings,round,member,"cleanup",settings.cleanupGraph); }
            // Second pass: the winner flag, set by WinEvent nodes, picks the win or lose graph,
            // and cleanup follows.
            foreach(CustomEventMember member in round.members.Where(value=>!value.left&&!value.spectator)) { CustomEventHook(settings,round,member,member.winner?"win":"loss",member.winner?settings.winGraph:settings.loseGraph); CustomEventHook(settings,round,member,"cleanup",settings.cleanupGraph); }
            Record("server","Custom event finished",settings.name,"","");
        }
        void CancelCustomEvent(CustomEventDefinition settings,CustomEventRound round,string message) {
            // Only lobby or running rounds can be cancelled. Running is read before the state
            // becomes Cancelled, so cancel and cleanup graphs fire only for a round that had
            // started.
            if(!round.Running&&round.state!="Lobby") return; bool running=round.Running; round.state="Cancelled"; round.result=message; if(running) foreach(CustomEventMember member in round.members.Where(value=>!value.left&&!value.spectator)) { CustomEventHook(settings,round,member,"cancel",settings.cancelGraph); CustomEventHook(settings,round,member,"cleanup",settings.cleanupGraph); } Record("server","Custom event cancelled",settings.name,"","");
        }
        void TickCustomEvents() {
            if(World.customEvents==null) World.customEvents=new List<CustomEventDefinition>(); List<Person> people=People();
            foreach(CustomEventDefinition settings in World.customEvents) {
                // Events with no round, or with a round that is neither running nor in lobby, are
                // skipped.
                CustomEventRound round; if(!customEventRounds.TryGetValue(settings.id,out round)||!(round.Running||round.state=="Lobby")) continue;
                Zone zone=World.zones.Find(value=>value.id==settings.zone&&value.enabled); if(zone==null||!settings.enabled) { CancelCustomEvent(settings,round,"The event or its zone is disabled"); PublishCustomEvent(settings,round); continue; }
                // Copied to an array because the loop may remove entries from round.members.
                CustomEventMember[] members=round.members.Where(value=>!value.left).ToArray();
                for(int i=0;i<members.Length;i++) {
                    // customEventOutside stores, per round:player key, when the member was first
                    // seen disconnected, dead or outside the zone.
                    CustomEventMember member=members[i]; Person person=people.Find(value=>value.peer==member.peer&&value.identity==member.player); bool alive=person!=null&&CostumeCharacterAlive(member.peer,CostumeCharacter(member.peer)); string key=round.id+":"+member.player;
                    // Being alive inside the zone clears the timer, so the grace period restarts
                    // after each return.
                    if(alive&&zone.Contains(person.position)) { customEventOutside.Remove(key); continue; }
                    // A disconnected member, or a living one outside the zone, gets
                    // outsideGraceSeconds; a connected member who is dead gets none. With a grace
                    // of 10, first seen outside at Now 100: kept at 105, dropped at 110, since 110
                    // - 100 is not below 10.
                    double since; if(!customEventOutside.TryGetValue(key,out since)) customEventOutside[key]=since=Now; if((person==null||alive)&&Now-since<settings.outsideGraceSeconds) continue;
                    // During a running round, a non-spectator cancels the whole event and ends
                    // this member loop by disconnecting under a "Cancel" disconnect rule or dying
                    // under a "Cancel" death rule.
                    if(round.Running&&!member.spectator&&(person==null&&settings.disconnectRule=="Cancel"||person!=null&&!alive&&settings.deathRule=="Cancel")) { CancelCustomEvent(settings,round,person==null?"A player disconnected":"A player died"); break; }
                    // Otherwise only this member is dropped: removed in the lobby, or marked left
                    // with loss and cleanup graphs once started. The member then gets a view
                    // showing them no longer joined.
                    member.left=true; if(round.state=="Lobby") round.members.Remove(member); else { CustomEventHook(settings,round,member,"loss",settings.loseGraph); CustomEventHook(settings,round,member,"cleanup",settings.cleanupGraph); } SendCustomEventView(member.peer,settings,round);
                }
                // A started round with no non-spectating member left is cancelled.
                if(round.Running&&!round.members.Any(value=>!value.left&&!value.spectator)) CancelCustomEvent(settings,round,"No participants remain");
                // Running is checked again because the steps above may already have cancelled the
                // round.
                if(round.Running&&Now>=round.deadline) AdvanceCustomEvent(settings,round);
                PublishCustomEvent(settings,round);
            }
            HashSet<string> running=new HashSet<string>(customEventRounds.Values.Where(value=>value.Running||value.state=="Lobby").Select(value=>value.id));
            // Drops timers whose key does not start with a lobby or running round id followed by
            // ":".
            foreach(string key in customEventOutside.Keys.Where(key=>!running.Any(id=>key.StartsWith(id+":",StringComparison.Ordinal))).ToArray()) customEventOutside.Remove(key);
            // Throttle entries of disconnected peers are removed. Peer 0 is kept, matching how
            // PublishCustomEvent and SendCustomEventView treat peer 0 as reachable without being
            // in connected.
            foreach(long key in customEventRequests.Keys.Where(peer=>peer!=0&&!connected.Contains(peer)).ToArray()) customEventRequests.Remove(key);
        }
        void PublishCustomEvent(CustomEventDefinition settings,CustomEventRound round) { foreach(CustomEventMember member in round.members.Where(value=>!value.left)) if(member.peer==0||connected.Contains(member.peer)) SendCustomEventView(member.peer,settings,round); }
        void SendCustomEventView(long peer,CustomEventDefinition settings,CustomEventRound round) {
            if(peer!=0&&!connected.Contains(peer)) return; CustomEventMember member=round.members.Find(value=>value.peer==peer&&value.player==Identity(peer)&&!value.left); string start=CustomEventStartProblem(peer,settings,round);
            // seconds counts down to the deadline and is clamped at 0. Non-members see canJoin in
            // the lobby, results and cancelled states, and in a running round only when lateJoin
            // is "Spectate".
            CustomEventView view=new CustomEventView{eventId=settings.id,name=settings.name,state=round.state,result=round.result,seconds=round.Running?Math.Max(0,round.deadline-Now):0,joined=member!=null,spectator=member!=null&&member.spectator,canStart=start=="",startHint=start,canJoin=member==null&&(round.state=="Lobby"||round.state=="Results"||round.state=="Cancelled"||round.Running&&settings.lateJoin=="Spectate"),players=round.members.Count(value=>!value.left),maximumPlayers=Math.Min(settings.maximumPlayers,p.CustomEventMaximumPlayers.Value)};
            p.Net.Reply(peer,new Packet{op="customEventView",json=Transport.Json(view,false)});
        }
        /// <summary>
        /// Node kinds that name an event through node.reference; the delete request checks authored
        /// graphs for these.
        /// </summary>
        static bool CustomEventNode(string kind) { return kind=="JoinEvent"||kind=="LeaveEvent"||kind=="StartEvent"||kind=="AdvanceEventPhase"||kind=="WinEvent"||kind=="FinishEvent"||kind=="StopEvent"||kind=="IsEventPhase"||kind=="IsEventJoined"; }
        bool CustomEventGraphEffect(Run run,Node node) {
            // Returns false for other kinds and for the query kinds IsEventPhase and
            // IsEventJoined, leaving them to the caller. Every effect kind returns true once the
            // run is completed.
            if(!CustomEventNode(node.kind)||node.kind=="IsEventPhase"||node.kind=="IsEventJoined") return false; bool remembered=false;
            try {
                CustomEventDefinition settings=CustomEventById(node.reference); CustomEventRound round=CustomEventLobby(settings,false);
                switch(node.kind) {
                    // Join and Leave need a player on the run; without one they do nothing and
                    // remembered stays false.
                    case "JoinEvent": if(!run.HasPlayer) break; JoinCustomEvent(run.peer,settings); remembered=true; break;
                    case "LeaveEvent": if(!run.HasPlayer) break; LeaveCustomEvent(run.peer,settings,round); remembered=true; break;
                    // The StartEvent node skips the lobby, permission and minimum-player checks of
                    // CustomEventStartProblem. StartCustomEvent still enforces rules, limits,
                    // capacity and presence.
                    case "StartEvent": StartCustomEvent(settings,round); remembered=true; break;
                    case "AdvanceEventPhase": AdvanceCustomEvent(settings,round); remembered=true; break;
                    // Marks only the run's own active, non-spectating member, and only while the
                    // round is Active; CompleteCustomEvent reads the flag.
                    case "WinEvent": { CustomEventMember member=round.members.Find(value=>value.peer==run.peer&&value.player==run.player&&!value.left&&!value.spectator); if(round.state!="Active"||member==null) break; member.winner=true; remembered=true; break; }
                    case "FinishEvent": FinishCustomEvent(settings,round); remembered=true; break;
                    case "StopEvent": CancelCustomEvent(settings,round,"Stopped by its graph"); remembered=true; break;
                }
                PublishCustomEvent(settings,round);
            } catch(InvalidOperationException fault) { if(run.HasPlayer) p.Net.Reply(run.peer,new Packet{op="notice",text=fault.Message}); }
            Engine.Complete(run.id,run.peer,remembered,-1); return true;
        }
}
}
