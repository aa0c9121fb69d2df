using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver.Core{
[Serializable] public sealed class CustomEventPhase{public string id=Id.New();public string name="Phase";public float seconds=60;public string enterGraph="";public string exitGraph="";}
[Serializable] public sealed class CustomEventDefinition{public string id=Id.New();public string name="Custom event";public bool enabled=true;public string zone="";public int minimumPlayers=1;public int maximumPlayers=8;public float readySeconds=10;public float outsideGraceSeconds=5;public string lateJoin="Closed";public string deathRule="Forfeit";public string disconnectRule="Forfeit";public bool publicStart;public List<CustomEventPhase> phases=new List<CustomEventPhase>{new CustomEventPhase()};public string startGraph="";public string winGraph="";public string loseGraph="";public string cancelGraph="";public string cleanupGraph="";}
[Serializable] public sealed class CustomEventMember{public long peer;public string player="";public string name="";public bool spectator;public bool left;public bool winner;}
/// <summary>
/// One lobby or running round of a custom event. State runs Lobby, Countdown (the ready time), Active (phase is the
/// index of the current phase), then Results; Cancelled ends it early.
/// </summary>
public sealed class CustomEventRound{public string id=Id.New();public string eventId="";public string state=EventStates.Lobby;public int phase=-1;public double deadline;public string result="Waiting for players";public List<CustomEventMember> members=new List<CustomEventMember>();
 public bool Running=>state=="Countdown"||state==EventStates.Active;
 /// <summary>Lobby joins play; a running round takes late arrivals only as spectators, and only when spectate is set.</summary>
 public bool Join(string player,string name,long peer,int maximum,bool spectate){bool late=Running&&spectate;if(state!=EventStates.Lobby&&!late||string.IsNullOrEmpty(player)||members.Count(member=>!member.left)>=maximum||members.Any(member=>member.player==player&&!member.left))return false;members.Add(new CustomEventMember{player=player,name=name,peer=peer,spectator=late});return true;}
 public void Start(CustomEventDefinition settings,double now){if(state!=EventStates.Lobby)throw new InvalidOperationException("This lobby is not ready to start.");state="Countdown";phase=-1;deadline=now+Math.Max(0,settings.readySeconds);result="Starting";}
 /// <summary>Leaves the countdown for phase one, or the current phase for the next; after the last phase the round shows Results.</summary>
 public bool Advance(CustomEventDefinition settings,double now){if(!Running)return false;phase=state=="Countdown"?0:phase+1;state=EventStates.Active;if(phase>=settings.phases.Count){state=EventStates.Results;result="Event finished";return true;}deadline=now+settings.phases[phase].seconds;result=settings.phases[phase].name;return true;}
}
}
