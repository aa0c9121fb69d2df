/*
 * Simulates the host side of a graph engine against an isolated world so graphs can be stepped
 * without a server. The engine is created paused with decision tracing, and node results go back
 * to it through Engine.Complete. Effect applies a node to in-memory inventory, wallet, keys, spawn
 * counts, quest progress, events and world records, then logs a line and completes the run. Nodes
 * that must wait, such as awaited audio, spawner clears and quest handoffs, are parked in Waiting
 * and finished later by Tick, SkipWait or a direct Resolve. Dialogue nodes store the speaking run
 * and only complete when Reply is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VariantWeaver.Core
{
  public sealed class GraphPreview:IGraphHost
  {
    /// <summary>
    /// Built in the constructor with this preview as its host; Effect, Resolve and Reply report
    /// node outcomes to it through Complete.
    /// </summary>
    public readonly GraphEngine Engine;
    /// <summary>
    /// Rounds keyed by definition id, created on the first non-query node for that definition and
    /// replaced when a finished or cancelled round is joined again.
    /// </summary>
    private readonly Dictionary<string,CustomEventRound> previewEvents=new Dictionary<string,CustomEventRound>();
    private readonly Dictionary<string,PropHuntRound> previewHunts=new Dictionary<string,PropHuntRound>();
    /// <summary>
    /// Shared random source handed to each prop hunt start.
    /// </summary>
    private readonly Random previewEventRandom=new Random();
    /// <summary>
    /// Simulated positions per player, used to decide which zones a player is inside.
    /// </summary>
    private readonly Dictionary<string,Vec> previewPlayerPositions=new Dictionary<string,Vec>();
    /// <summary>
    /// Zone-scoped temporary size leases per player; seeding and refreshing remove a player's entry
    /// once no lease remains.
    /// </summary>
    private readonly Dictionary<string,PlayerSizeZoneLeaseSet> previewPlayerSizes=new Dictionary<string,PlayerSizeZoneLeaseSet>();
    /// <summary>
    /// Preview inventory by item id; Count treats a missing entry as zero, and entries can be left
    /// at zero rather than removed.
    /// </summary>
    public readonly Dictionary<string,int> Items=new Dictionary<string,int>();
    public readonly Dictionary<string,double> SkillLevels=new Dictionary<string,double>();
    public readonly HashSet<string> Recipes=new HashSet<string>();
    /// <summary>
    /// Personal key counts keyed as item:scope:reference, mirrored by one inventory item per key.
    /// </summary>
    public readonly Dictionary<string,int> Keys=new Dictionary<string,int>();
    /// <summary>
    /// Parked nodes; Tick only times out entries whose deadline is above zero, so a handoff wait,
    /// which sets none, ends only through Resolve.
    /// </summary>
    public readonly List<PreviewWait> Waiting=new List<PreviewWait>();
    /// <summary>
    /// Capped at 100 entries by AddLog.
    /// </summary>
    public readonly List<string> Log=new List<string>();
    /// <summary>
    /// Simulated living enemy count per run source or spawner id.
    /// </summary>
    public readonly Dictionary<string,int> Alive=new Dictionary<string,int>();
    public WorldData World{get;}
    /// <summary>
    /// Balance in minor units; Take and Has nodes may only use WalletMinor minus
    /// WalletReservedMinor, floored at zero, so 500 with 200 reserved leaves 300.
    /// </summary>
    public long WalletMinor;
    public long WalletReservedMinor;
    public double Now{get;set;}
    /// <summary>
    /// Simulates whether rewards have room; when false every giving node fails: funds, items,
    /// trades, kits, key grants and quest reward claims.
    /// </summary>
    public bool RewardsFit=true;
    /// <summary>
    /// Used for kit rolls and can be replaced to make them repeatable.
    /// </summary>
    public Func<double> RewardRandom=new Random().NextDouble;
    public bool TeleportAllowed=true;
    public bool WalletEnabled=true;
    public int WalletDecimals=2;
    /// <summary>
    /// The run currently showing dialogue, set by a Dialogue node and cleared by Trace once that
    /// run closes its dialogue.
    /// </summary>
    public Run Speech;
    public Node SpeechNode;
    public Action<Run,Node,string> OnTrace;
    public Action<Run,Node> OnSpeech;

    public GraphPreview(WorldData isolatedWorld,double now)
    {
      // The isolated world is used and changed directly; no copy is taken here.
      World=isolatedWorld; Now=now; Engine=new GraphEngine(this){Paused=true,TraceDecisions=true};
    }

    /// <summary>
    /// The Admin role is never reported, even when an assignment for it exists.
    /// </summary>
    public bool HasRole(string player,string role)=>role!=RoleNames.Admin&&World.assignments.Any(assignment=>assignment.identity==player&&assignment.role==role);
    /// <summary>
    /// Nothing is stored; all changes stay in the in-memory World.
    /// </summary>
    public void Persist() {}
    public int Count(string item)=>Items.TryGetValue(item,out var value)?value:0;
    /// <summary>
    /// Clears the pending speech when the traced run has closed its dialogue, so Reply no longer
    /// targets it.
    /// </summary>
    public void Trace(Run run,Node node,string result)
    {
      AddLog(NodeCatalog.Name(node?.kind??NodeKinds.End)+": "+result);
      if(run.closedDialogue){Speech=null;SpeechNode=null;}
      OnTrace?.Invoke(run,node,result);
    }
    /// <summary>
    /// Adding the 101st entry drops the oldest one.
    /// </summary>
    public void AddLog(string text){Log.Add(text); if(Log.Count>100)Log.RemoveAt(0);}
    /// <summary>
    /// Negative steps are clamped so time never runs backwards. Quest timers expire and event
    /// rounds advance before the engine ticks, so nodes run during this tick see the new state.
    /// Finished runs are dropped from Waiting first, so Resolve is never reached for them. A
    /// timed-out audio wait counts as success because playback ended, while any other timed-out
    /// wait counts as failure. The arrays are copied because Resolve removes entries while the loop
    /// runs.
    /// </summary>
    public void Tick(double seconds)
    {
      Now+=Math.Max(0,seconds);
      QuestTimers.Expire(World,Now);
      TickPreviewEvents();
      foreach(string player in previewPlayerSizes.Keys.ToArray())RefreshPlayerSizeZones(player);
      Waiting.RemoveAll(wait=>wait.run.done);
      foreach(var wait in Waiting.Where(w=>w.deadline>0&&w.deadline<=Now).ToArray())Resolve(wait,wait.node.kind==NodeKinds.PlayUrlAudio);
      Engine.Tick();
    }
    /// <summary>
    /// Jumps to the nearest pending moment: a run's resume time, an awaited audio deadline, or when
    /// a delayed dialogue reply becomes available. Spawner-clear deadlines are not included.
    /// Ticking 0.001 past the target puts it strictly behind Now: with Now 10 and targets 12.5 and
    /// 15, Tick(2.501) leaves Now at 12.501. With no target nothing happens.
    /// </summary>
    public void SkipWait()
    {
      var targets=Engine.Runs.Where(r=>!r.done&&r.resumeAt>Now).Select(r=>r.resumeAt).ToList();
      targets.AddRange(Waiting.Where(wait=>wait.node.kind==NodeKinds.PlayUrlAudio&&wait.deadline>Now).Select(wait=>wait.deadline));
      if(Speech!=null)targets.AddRange(Engine.Replies(Speech).Select(c=>Speech.dialogueAt+c.delay).Where(t=>t>Now));
      if(targets.Count>0)Tick(targets.Min()-Now+0.001);
    }
    public void Resolve(PreviewWait wait,bool success)
    {
      // Remove returning false means the wait was already resolved, which prevents completing the
      // same node twice.
      if(!Waiting.Remove(wait)||wait.run.done)return;
      if(wait.node.kind==NodeKinds.WaitSpawnerClear&&success)
      {
        Alive[wait.node.reference]=0;
        foreach(var q in World.questProgress.Where(value=>value.player==wait.run.player&&value.key==wait.node.key))QuestObjectives.Mark(q,QuestGoalTypes.Encounter,wait.node.reference);
      }
      if(wait.node.kind==NodeKinds.HandoffQuest&&success)
      {
        var next=World.npcs.Find(n=>n.id==wait.node.reference);
        if(next==null)success=false; else {wait.run.source=next.id;wait.run.origin=next.position;}
      }
      AddLog(NodeCatalog.Name(wait.node.kind)+": simulated "+(success?"success":"failure"));
      Engine.Complete(wait.run.id,wait.run.peer,success);
    }
    public void Reply(int choice)
    {
      if(Speech==null)return;
      var run=Speech; var next=Engine.ReplyNode(run,choice);
      // Check returns an empty string when the option's requirements are met; when ReplyNode
      // returns null no requirements are checked and the reply still completes.
      string blocked=next==null?"":DialogueRequirements.Check(World,run.player,next.optionRequirements,rank=>HasRole(run.player,rank),(item,count)=>Count(item)>=count);
      // A blocked choice is ignored and the dialogue stays open.
      if(blocked!="")return;
      Engine.Complete(run.id,run.peer,true,choice);
    }
    public void Effect(Run run,Node node)
    {
      // ok starts true, so nodes without a check, such as Message, Announce, Heal or RemoveQuest,
      // succeed.
      bool ok=true; string detail="";
      // The cast truncates toward zero, so a number of 2.9 gives an amount of 2.
      int amount=(int)node.number;
      // Looked up once for the quest nodes below; null when this player has no progress for the
      // node's key.
      var quest=World.questProgress.Find(q=>q.player==run.player&&q.key==node.key);
      switch(node.kind)
      {
        case NodeKinds.Message: detail=node.text; break;
        case NodeKinds.SetSkillLevel: SkillLevels[node.reference]=node.number; detail="Preview skill set to "+node.number; break;
        case NodeKinds.Dialogue:
          // Returns without completing; the run waits until Reply is called with a choice.
          Speech=run; SpeechNode=node; OnSpeech?.Invoke(run,node);
          return;
        case NodeKinds.HasGroup: case NodeKinds.InGuild: case NodeKinds.SameGuild: case NodeKinds.HasGuild: case NodeKinds.IsGuildLeader:
          // Group and guild conditions always fail here and have to be tested live.
          ok=false; detail="Preview has no trusted external membership. Test this condition on the server.";
          break;
        case NodeKinds.GrantRank: case NodeKinds.RemoveRank:
        {
          // Only a role that exists with an empty, non-null capability list qualifies, and Admin
          // is refused in any letter case.
          ok=World.roles.Find(role=>role.name==node.text&&role.capabilities!=null&&role.capabilities.Count==0)!=null&&!node.text.Equals(RoleNames.Admin,StringComparison.OrdinalIgnoreCase);
          // An existing assignment is not duplicated; removal deletes every matching assignment.
          if(ok&&node.kind==NodeKinds.GrantRank&&!HasRole(run.player,node.text))World.assignments.Add(new Assignment{identity=run.player,role=node.text});
          if(ok&&node.kind==NodeKinds.RemoveRank)World.assignments.RemoveAll(assignment=>assignment.identity==run.player&&assignment.role==node.text);
          detail=ok?"Preview rank updated: "+node.text:"Choose a rank with no permissions."; break;
        }
        case NodeKinds.SetCheckpoint:
        {
          var target=World.warps.Find(entry=>entry.id==node.reference);
          // A key is required; an empty reference saves the run's origin, otherwise the reference
          // must name an existing warp.
          ok=!string.IsNullOrWhiteSpace(node.key)&&(string.IsNullOrEmpty(node.reference)||target!=null);
          if(ok)
          {
            // Each player keeps one checkpoint, so the previous one is replaced.
            World.checkpoints.RemoveAll(checkpoint=>checkpoint.player==run.player);
            World.checkpoints.Add(new PersonalCheckpoint{player=run.player,key=node.key,name=node.text,position=target!=null?target.position:run.origin});
          }
          detail=ok?"Preview checkpoint saved: "+node.key:"Choose a checkpoint key and a valid destination."; break;
        }
        case NodeKinds.HasCheckpoint:
          // A blank key matches any checkpoint the player has; the same rule applies to clearing.
          ok=World.checkpoints.Any(checkpoint=>checkpoint.player==run.player&&(string.IsNullOrWhiteSpace(node.key)||checkpoint.key==node.key));
          detail=ok?"Checkpoint found.":"No matching checkpoint.";
          break;
        case NodeKinds.ClearCheckpoint:
          ok=World.checkpoints.RemoveAll(checkpoint=>checkpoint.player==run.player&&(string.IsNullOrWhiteSpace(node.key)||checkpoint.key==node.key))>0;
          detail=ok?"Preview checkpoint cleared.":"No matching checkpoint.";
          break;
        case NodeKinds.Announce: detail=node.text; break;
        // Checks the Coins inventory item, not the wallet.
        case NodeKinds.HasFunds: ok=Count(WeaverItems.Coins)>=amount; detail=Count(WeaverItems.Coins)+" / "+amount+" Coins"; break;
        case NodeKinds.GiveWalletFunds: case NodeKinds.TakeWalletFunds: case NodeKinds.HasWalletFunds:
          try
          {
            // Parse failures raise InvalidOperationException, which the catch turns into a failed
            // node carrying the message.
            long minor=TradeMoney.Parse(node.text,WalletDecimals);
            long available=Math.Max(0L,WalletMinor-WalletReservedMinor);
            // A disabled wallet or a negative amount fails every wallet node, though the text is
            // still parsed.
            ok=WalletEnabled&&minor>=0;
            if(node.kind==NodeKinds.GiveWalletFunds)
            {
              // Caps the balance at 9,000,000,000,000 minor units: from 8,999,999,999,990, giving
              // 20 fails.
              ok=ok&&minor<=9000000000000L-WalletMinor;
              if(ok)WalletMinor+=minor;
            }
            else
            {
              // Has and Take both check the unreserved balance; only Take subtracts.
              ok=ok&&minor<=available;
              if(ok&&node.kind==NodeKinds.TakeWalletFunds)WalletMinor-=minor;
            }
            detail=WalletEnabled?"Preview wallet: "+TradeMoney.Format(WalletMinor,WalletDecimals):"Preview wallet disabled";
          }
          catch(InvalidOperationException exception)
          {
            ok=false; detail=exception.Message;
          }
          break;
        case NodeKinds.HasRecipe:
          ok=Recipes.Contains(node.reference); detail=node.reference+(ok?" known":" not known"); break;
        case NodeKinds.GiveFunds: case NodeKinds.GiveItem:
          ok=RewardsFit;
          if(ok)
          {
            string item=node.kind==NodeKinds.GiveFunds?WeaverItems.Coins:node.reference;
            // The amount is added with no limit other than RewardsFit.
            Items[item]=Count(item)+amount;
          }
          detail=ok?"Added to preview inventory":"Preview inventory is full"; break;
        case NodeKinds.TakeFunds: case NodeKinds.TakeItem:
        {
          string item=node.kind==NodeKinds.TakeFunds?WeaverItems.Coins:node.reference;
          ok=Count(item)>=amount;
          // Built before subtracting, so the log shows the count before the take.
          detail=Count(item)+" available, need "+amount;
          if(ok)Items[item]=Count(item)-amount;
          break;
        }
        case NodeKinds.Trade:
        {
          // The text holds how many of node.key are paid and the number how many of node.reference
          // are received: with text "3", number 1 and 5 of the key item, the result is 2 left and
          // one more of the reference item. Unparsable text fails the trade.
          ok=int.TryParse(node.text,NumberStyles.Integer,CultureInfo.InvariantCulture,out int want)&&RewardsFit&&Count(node.key)>=want;
          detail=Count(node.key)+" / "+want+" "+node.key+", reward space "+(RewardsFit?"available":"full");
          if(ok){Items[node.key]=Count(node.key)-want;Items[node.reference]=Count(node.reference)+amount;}
          break;
        }
        case NodeKinds.GiveKit:
        {
          var kit=World.kits.Find(k=>k.id==node.reference); ok=kit!=null&&RewardsFit;
          // Each rolled reward is added to the inventory; the roll uses RewardRandom.
          if(ok) foreach(var reward in KitRewards.Roll(kit.items,RewardRandom)) Items[reward.prefab]=Count(reward.prefab)+reward.amount;
          detail=kit==null?"Kit missing":RewardsFit?"Kit rolled into preview inventory":"Preview inventory is full";
          break;
        }
        case NodeKinds.GrantCostume:
          ok=World.costumeRewards.Any(reward=>reward.id==node.reference);
          // An unlock already held is not added twice.
          if(ok&&!World.costumeUnlocks.Any(unlock=>unlock.player==run.player&&unlock.reward==node.reference))
            World.costumeUnlocks.Add(new CostumeUnlock{player=run.player,reward=node.reference});
          detail=ok?"Preview costume unlocked":"Costume reward missing";
          break;
        case NodeKinds.HasCostume:
          ok=World.costumeUnlocks.Any(unlock=>unlock.player==run.player&&unlock.reward==node.reference);
          detail=ok?"Preview costume is unlocked":"Preview costume is locked";
          break;
        case NodeKinds.StartEvent: case NodeKinds.JoinEvent: case NodeKinds.AdvanceEventPhase: case NodeKinds.WinEvent: case NodeKinds.FinishEvent:
        case NodeKinds.StopEvent: case NodeKinds.LeaveEvent: case NodeKinds.StartPropHunt: case NodeKinds.JoinPropHunt: case NodeKinds.LeavePropHunt:
        case NodeKinds.StopPropHunt: case NodeKinds.IsEventJoined: case NodeKinds.IsEventPhase: case NodeKinds.IsPropHuntJoined:
        case NodeKinds.IsPropHuntPhase: case NodeKinds.IsPropHuntSeeker:
          // Event and prop hunt nodes run against preview-only rounds.
          ok=PreviewEvent(run,node,out detail);
          break;
        case NodeKinds.SetPlayerSize: case NodeKinds.IsPlayerSize:
          ok=PreviewPlayerSize(run,node,out detail);
          break;
        case NodeKinds.Teleport:
          // Only checks the warp exists and travel is allowed; no position changes.
          ok=TeleportAllowed&&World.warps.Any(w=>w.id==node.reference); detail=ok?"Preview travel accepted":"Warp missing or simulated travel block"; break;
        case NodeKinds.Heal: detail="Preview heal"; break;
        case NodeKinds.CameraCue:
          ok=World.cameraCues.Any(x=>x.id==node.reference); detail=ok?"Camera shot simulated":"Camera shot missing";
          break;
        case NodeKinds.StopCamera: detail="Scene stop simulated"; break;
        case NodeKinds.PlayUrlAudio:
        {
          var track=World.audioTracks.Find(value=>value.id==node.reference); ok=track!=null;
          // Without waitForAudio the node completes at once.
          if(ok&&node.waitForAudio)
          {
            SceneRules.ValidateAudioParameters(track);
            // Starting a new awaited track fails any earlier audio wait for the same player and
            // source, so at most one waits for each pair.
            foreach(var wait in Waiting.Where(w=>w.node.kind==NodeKinds.PlayUrlAudio&&w.run.player==run.player&&w.run.source==run.source).ToArray())Resolve(wait,false);
            // The deadline is the track length, and Tick resolves it as success when reached.
            Waiting.Add(new PreviewWait{run=run,node=node,deadline=Now+track.seconds});
            AddLog("Play Audio: waiting for simulated playback to finish");
            return;
          }
          detail=ok?"Audio simulated; preview does not download files":"Audio track missing";
          break;
        }
        case NodeKinds.StopUrlAudio:
          // A global stop ends the player's audio waits from any source, otherwise only those from
          // this run's source.
          foreach(var wait in Waiting.Where(value=>value.node.kind==NodeKinds.PlayUrlAudio&&value.run.player==run.player&&(node.@global||value.run.source==run.source)).ToArray())Resolve(wait,false);
          detail="Audio stop simulated";
          break;
        case NodeKinds.IsSkillRange:
        {
          // A skill never set reads as zero.
          SkillLevels.TryGetValue(node.reference,out var current);
          // Inclusive range from number to timerSeconds: with 2 and 5, a level of 5 passes and 5.5
          // fails.
          ok=current>=node.number&&current<=node.timerSeconds;
          detail="Preview skill level "+current;
          break;
        }
        case NodeKinds.IsInventoryEmpty:
          // Zero-valued entries count as empty, which is why this checks values and not the entry
          // count.
          ok=Items.Values.All(n=>n==0); detail=Items.Values.Sum()+" items"; break;
        case NodeKinds.HasQuest:
        {
          // True while progress is active or an entry for this quest exists in World.quests.
          string state=quest==null?null:quest.state; ok=state=="active"||World.quests.Any(q=>q.player==run.player&&q.key==node.key);
          detail=QuestSummary(node,quest);
          break;
        }
        case NodeKinds.HasCompletedQuest:
        {
          string state=quest==null?null:quest.state; ok=state=="complete";
          detail=QuestSummary(node,quest);
          break;
        }
        case NodeKinds.HasExpiredQuest:
        {
          string state=quest==null?null:quest.state; ok=state=="expired";
          detail=QuestSummary(node,quest);
          break;
        }
        case NodeKinds.HasQuestTimer:
          ok=QuestTimers.Running(quest,Now); detail=QuestSummary(node,quest); break;
        case NodeKinds.QuestTimeRemaining:
          // The remaining time is formatted with the invariant culture and compared with the
          // node's text and number.
          ok=QuestTimers.Running(quest,Now)&&NumberComparison.Matches(QuestTimers.Remaining(quest,Now).ToString(CultureInfo.InvariantCulture),node.text,node.number); detail=QuestSummary(node,quest); break;
        case NodeKinds.QuestDetail:
          detail=QuestSummary(node,quest); break;
        case NodeKinds.GiveQuest:
        {
          // A quest can be given again when it is absent or in any other state, such as expired;
          // an existing progress record is reused, not replaced.
          bool available=quest==null||!new[]{"active","complete","cooldown"}.Contains(quest.state);
          ok=available;
          if(ok){ if(quest==null){quest=new QuestProgress{player=run.player,key=node.key};World.questProgress.Add(quest);} QuestTimers.Start(quest,node,Now); }
          detail=ok?"Quest added":"Quest already active, complete or cooling down"; break;
        }
        case NodeKinds.CompleteQuest:
        {
          string state=quest==null?null:quest.state;
          // Requires an active quest with no objectives or all of them complete; on success a
          // non-reset timer is cleared and the World.quests entry removed.
          ok=state=="active"&&(quest.objectives.Count==0||QuestObjectives.Complete(quest));
          if(ok){quest.state="complete";if(quest.timerMode!=QuestTimerModes.Reset)quest.expiresAt=0;World.quests.RemoveAll(q=>q.player==run.player&&q.key==node.key);}
          break;
        }
        case NodeKinds.ClaimQuestReward:
        {
          var kit=World.kits.Find(value=>value.id==node.reference);
          string state=quest==null?null:quest.state;
          // Requires an active quest with complete objectives, an existing kit and reward space;
          // unlike CompleteQuest it leaves World.quests untouched.
          ok=state=="active"&&QuestObjectives.Complete(quest)&&kit!=null&&RewardsFit;
          if(!ok)break;
          foreach(var reward in KitRewards.Roll(kit.items,RewardRandom))Items[reward.prefab]=Count(reward.prefab)+reward.amount;
          quest.state="complete";
          if(quest.timerMode!=QuestTimerModes.Reset)quest.expiresAt=0;
          break;
        }
        case NodeKinds.RemoveQuest:
          World.questProgress.RemoveAll(q=>q.player==run.player&&q.key==node.key);
          World.quests.RemoveAll(q=>q.player==run.player&&q.key==node.key);
          break;
        case NodeKinds.HasItem:
          ok=Count(node.reference)>=amount; detail=Count(node.reference)+" / "+amount+" "+node.reference; break;
        case NodeKinds.HasQuestObjectives:
          // Readiness checks item goals against the preview inventory through Count.
          ok=QuestObjectives.Ready(quest,(item,count)=>Count(item)>=count); break;
        case NodeKinds.AdvanceQuestStage:
          ok=QuestObjectives.Ready(quest,(item,count)=>Count(item)>=count);
          if(!ok)break;
          // Item goals are taken out of the inventory before the quest moves to its next stage.
          foreach(var goal in QuestObjectives.Items(quest,true))Items[goal.prefab]=Count(goal.prefab)-goal.amount;
          QuestObjectives.Advance(quest); break;
        case NodeKinds.QuestStage:
        {
          string state=quest==null?null:quest.state;
          ok=state=="active"&&quest.stage==node.number; break;
        }
        case NodeKinds.ConsumeKey: case NodeKinds.GiveKey: case NodeKinds.HasKey:
        {
          // Quest-scoped keys use the node's key; other scopes use the key item of the referenced
          // chest, or an empty string when the chest is missing.
          string item=node.keyScope==WeaverKeyScopes.Quest?node.key:WeaverKeys.FromPrefab(World.chests.Find(c=>c.id==node.reference)?.keyItem??"");
          if(!WeaverKeys.Valid(item)||string.IsNullOrWhiteSpace(node.reference)){ok=false;detail="Key target missing";break;}
          // The scope is lower-cased, so the item k, scope Quest and reference c1 give k:quest:c1.
          string keyId=item+":"+node.keyScope.ToLowerInvariant()+":"+node.reference;
          Keys.TryGetValue(keyId,out int count);
          // Giving raises both the key count and the matching inventory item; consuming lowers
          // both, with the item floored at zero.
          if(node.kind==NodeKinds.GiveKey) { ok=RewardsFit; if(ok){Keys[keyId]=count+1;Items[WeaverKeys.Prefab(item)]=Count(WeaverKeys.Prefab(item))+1;} }
          else if(node.kind==NodeKinds.HasKey) ok=count>0;
          else { ok=count>0; if(ok){Keys[keyId]=count-1;Items[WeaverKeys.Prefab(item)]=Math.Max(0,Count(WeaverKeys.Prefab(item))-1);} }
          detail="Preview personal key: "+keyId;
          break;
        }
        case NodeKinds.Spawn:
        {
          // Spawned enemies are counted under the run's source, not a spawner id.
          if(!Alive.TryGetValue(run.source,out int current))current=0;
          Alive[run.source]=current+amount;
          detail="Preview spawns only";
          break;
        }
        case NodeKinds.TriggerSpawner:
        {
          var spawner=World.spawners.Find(s=>s.id==node.reference); Alive.TryGetValue(node.reference,out int current);
          // Fails on a missing, disabled or cooling spawner, or when the batch would pass
          // maxAlive: 6 alive plus a count of 5 exceeds a maximum of 10.
          ok=spawner!=null&&spawner.enabled&&spawner.nextAllowed<=Now&&current+spawner.count<=spawner.maxAlive;
          detail=spawner==null?"Spawner missing":!spawner.enabled?"Spawner disabled":spawner.nextAllowed>Now?"Spawner cooling down":current+spawner.count>spawner.maxAlive?"Maximum alive reached":"Preview spawn accepted";
          // A successful trigger adds the batch and starts the cooldown from Now.
          if(ok){Alive[node.reference]=current+spawner.count;spawner.nextAllowed=Now+spawner.cooldown;}
          break;
        }
        case NodeKinds.DespawnEncounter:
          // An empty reference clears the run's own source count.
          Alive[node.reference==""?run.source:node.reference]=0; detail="Preview enemies removed"; break;
        case NodeKinds.WaitSpawnerClear:
          // A missing spawner fails; a spawner with no living enemies completes at once; otherwise
          // the node waits with a deadline of node.number seconds.
          if(!World.spawners.Any(s=>s.id==node.reference)){ok=false;break;}
          if(!Alive.TryGetValue(node.reference,out int active)||active==0)break;
          Waiting.Add(new PreviewWait{run=run,node=node,deadline=Now+node.number});AddLog("Waiting for preview encounter to clear");return;
        case NodeKinds.HandoffQuest:
          // Needs an enabled NPC; the wait has no deadline and ends only through Resolve.
          if(!World.npcs.Any(n=>n.id==node.reference&&n.enabled)){ok=false;break;}
          Waiting.Add(new PreviewWait{run=run,node=node});AddLog("Waiting for a simulated conversation at the next NPC");return;
        case NodeKinds.EnableChest: case NodeKinds.SetChestLocked: case NodeKinds.ProtectChest:
        {
          var chest=World.chests.Find(c=>c.id==node.reference); ok=chest!=null;
          if(ok)
          {
            // Any non-zero number switches the flag on and zero switches it off; the same rule
            // applies to zones and NPCs.
            if(node.kind==NodeKinds.SetChestLocked) chest.locked=node.number!=0;
            else if(node.kind==NodeKinds.ProtectChest) chest.protect=node.number!=0;
            else chest.enabled=node.number!=0;
          }
          break;
        }
        case NodeKinds.EnableZone:
        {
          var zone=World.zones.Find(z=>z.id==node.reference); ok=zone!=null;
          if(ok)zone.enabled=node.number!=0;
          break;
        }
        case NodeKinds.EnableNpc:
        {
          var npc=World.npcs.Find(n=>n.id==node.reference); ok=npc!=null;
          if(ok)npc.enabled=node.number!=0;
          break;
        }
        case NodeKinds.SetZoneEnemyProtection:
        case NodeKinds.IsZoneEnemyProtectionEnabled:
        {
          var zone=World.zones.Find(value=>value.id==node.reference); ok=zone!=null;
          // Setting only needs the zone to exist; the check also needs it enabled with enemies
          // kept out.
          if(node.kind==NodeKinds.SetZoneEnemyProtection&&zone!=null)zone.keepEnemiesOut=node.number!=0;
          else ok=zone!=null&&zone.enabled&&zone.keepEnemiesOut;
          break;
        }
        // An unsupported node kind throws instead of completing the run.
        default: throw new InvalidOperationException("Preview does not support "+node.kind);
      }
      // Every node that reaches this point is logged and completed with its result.
      AddLog(NodeCatalog.Name(node.kind)+": "+(ok?"True":"False")+(detail==""?"":" · "+detail));
      Engine.Complete(run.id,run.peer,ok);
    }
    private string QuestSummary(Node node,QuestProgress quest)
    {
      // A missing quest is shown as not started; the remaining time is passed to QuestTimers even
      // when the quest is null.
      return node.key+": "+(quest?.state??"not started")+", "+QuestTimers.Remaining(quest,Now).ToString("0.#")+" seconds";
    }
    private bool PreviewEvent(Run run,Node node,out string detail)
    {
      detail="Isolated round only. Player positions, server rules and event hook graphs need a live test.";
      try
      {
        // Kinds whose names contain PropHunt go to the prop hunt round, all others to the custom
        // event round.
        return node.kind.Contains("PropHunt")?PreviewHunt(run,node):PreviewCustomEvent(run,node);
      }
      catch(InvalidOperationException exception)
      {
        // InvalidOperationException from a round becomes a failed node with the message kept in
        // the detail.
        detail=exception.Message+" The preview contains only its simulated player.";
        return false;
      }
    }

    private bool PreviewCustomEvent(Run run,Node node)
    {
      var definition=World.customEvents.Find(value=>value.id==node.reference);
      // A missing or disabled definition fails every event node.
      if(definition==null||!definition.enabled)return false;
      if(!previewEvents.TryGetValue(definition.id,out var round))
      {
        // Query nodes do not create a round; with no round they simply fail.
        if(node.kind==NodeKinds.IsEventPhase||node.kind==NodeKinds.IsEventJoined)return false;
        round=new CustomEventRound{eventId=definition.id};previewEvents[definition.id]=round;
      }
      // The current member ignores players who left and spectators.
      var member=round.members.Find(value=>value.player==run.player&&!value.left&&!value.spectator);
      switch(node.kind)
      {
        case NodeKinds.JoinEvent:
          // Joining after results or cancellation starts a fresh round in place of the old one.
          if(round.state==EventStates.Results||round.state==EventStates.Cancelled)
          {round=new CustomEventRound{eventId=definition.id};previewEvents[definition.id]=round;}
          // A lateJoin setting of Spectate is passed on as the spectator flag.
          return round.Join(run.player,"Preview player",run.peer,definition.maximumPlayers,definition.lateJoin=="Spectate");
        case NodeKinds.LeaveEvent:
          if(member==null)return false;
          // Leaving the lobby removes the member; leaving later only marks them left, so they stay
          // in the list.
          if(round.state==EventStates.Lobby)round.members.Remove(member);else member.left=true;
          return true;
        case NodeKinds.StartEvent:
          round.Start(definition,Now);
          // With no ready time the round advances straight past its first step.
          if(definition.readySeconds<=0)round.Advance(definition,Now);
          return true;
        case NodeKinds.AdvanceEventPhase:return round.Advance(definition,Now);
        case NodeKinds.WinEvent:
          if(round.state!=EventStates.Active||member==null)return false;member.winner=true;return true;
        case NodeKinds.FinishEvent:
          if(!round.Running)return false;round.state=EventStates.Results;return true;
        case NodeKinds.StopEvent:
          // Stopping is allowed while running or still in the lobby.
          if(!round.Running&&round.state!=EventStates.Lobby)return false;round.state=EventStates.Cancelled;return true;
        case NodeKinds.IsEventJoined:return member!=null&&(round.Running||round.state==EventStates.Lobby);
        case NodeKinds.IsEventPhase:
          // While active with a valid phase index the phase id is compared; otherwise the round
          // state itself is compared with the node's text.
          string current=round.state==EventStates.Active&&round.phase>=0&&round.phase<definition.phases.Count
            ?definition.phases[round.phase].id:round.state;
          return current==node.text;
        default:return false;
      }
    }

    private bool PreviewHunt(Run run,Node node)
    {
      // Mirrors the custom event handling for prop hunt rounds.
      var definition=World.propHunts.Find(value=>value.id==node.reference);
      if(definition==null||!definition.enabled)return false;
      if(!previewHunts.TryGetValue(definition.id,out var round))
      {
        if(node.kind.StartsWith("IsPropHunt",StringComparison.Ordinal))return false;
        round=new PropHuntRound{eventId=definition.id};previewHunts[definition.id]=round;
      }
      var member=round.members.Find(value=>value.player==run.player&&!value.left&&!value.spectator);
      switch(node.kind)
      {
        case NodeKinds.JoinPropHunt:
          if(round.phase==EventStates.Finished||round.phase==EventStates.Cancelled)
          {round=new PropHuntRound{eventId=definition.id};previewHunts[definition.id]=round;}
          // Joining a running hunt whose late join is Spectate adds a spectator, otherwise a
          // normal player.
          return round.Running&&definition.lateJoin=="Spectate"
            ?round.JoinSpectator(run.player,"Preview player",run.peer,definition.maximumPlayers)
            :round.Join(run.player,"Preview player",run.peer,definition.maximumPlayers);
        case NodeKinds.LeavePropHunt:
          if(member==null)return false;
          if(round.phase==EventStates.Lobby)round.members.Remove(member);else member.left=true;
          return true;
        case NodeKinds.StartPropHunt:round.Start(definition,Now,previewEventRandom);return true;
        // Stopping always succeeds, even when the round has not started.
        case NodeKinds.StopPropHunt:round.phase=EventStates.Cancelled;return true;
        case NodeKinds.IsPropHuntPhase:return round.phase==node.text;
        case NodeKinds.IsPropHuntSeeker:return member!=null&&member.seeker&&round.Playing;
        case NodeKinds.IsPropHuntJoined:return member!=null&&(round.Running||round.phase==EventStates.Lobby);
        default:return false;
      }
    }

    /// <summary>
    /// Rounds whose definition no longer exists are skipped. Custom events advance only once their
    /// deadline passes, while running hunts are ticked on every call.
    /// </summary>
    private void TickPreviewEvents()
    {
      foreach(var pair in previewEvents)
      {
        var definition=World.customEvents.Find(value=>value.id==pair.Key);
        if(definition!=null&&pair.Value.Running&&Now>=pair.Value.deadline)pair.Value.Advance(definition,Now);
      }
      foreach(var pair in previewHunts)
      {
        var definition=World.propHunts.Find(value=>value.id==pair.Key);
        if(definition!=null&&pair.Value.Running)pair.Value.Tick(definition,Now);
      }
    }

    /// <summary>
    /// Replaces the player's leases outright. Take(201) lets more than 200 zones be detected
    /// without reading the whole sequence, and duplicate zone ids, null entries, blank zones and
    /// invalid scales are rejected. Leases are only created for zones that contain the given
    /// position, and the saved size comes from the player's admin scale or 1 when no record exists.
    /// </summary>
    public void SeedPlayerSizes(string player,Vec position,IEnumerable<PlayerSizeZoneState> zones=null)
    {
      if(string.IsNullOrWhiteSpace(player)||!position.Finite)
        throw new ArgumentException("Choose a preview player and a finite position.");
      var states=(zones??Array.Empty<PlayerSizeZoneState>()).Take(201).ToArray();
      if(states.Length>200
        ||states.Any(value=>value==null||string.IsNullOrWhiteSpace(value.zone)||!PlayerSizeRules.Valid(value.scale))
        ||states.Select(value=>value.zone).Distinct().Count()!=states.Length)
        throw new ArgumentException("The preview contains an invalid temporary size list.");
      float saved=PlayerSizeRules.Saved(World.players.Find(record=>record.identity==player)?.adminScale??1f);
      var leases=new PlayerSizeZoneLeaseSet();
      foreach(var value in states)
      {
        var zone=World.zones.Find(candidate=>candidate.id==value.zone);
        if (PlayerSizeZoneRules.Contains(zone,position))
          leases.Commit(leases.Propose(value.zone,value.scale,saved));
      }
      previewPlayerPositions[player]=position;
      if(leases.Count==0)previewPlayerSizes.Remove(player);else previewPlayerSizes[player]=leases;
    }

    /// <summary>
    /// Moving the player drops leases for zones they are no longer inside.
    /// </summary>
    public void SetPlayerPosition(string player,Vec position)
    {
      if(string.IsNullOrWhiteSpace(player)||!position.Finite)
        throw new ArgumentException("Choose a preview player and a finite position.");
      previewPlayerPositions[player]=position;
      RefreshPlayerSizeZones(player);
    }

    /// <summary>
    /// A blank player reads as size 1. Leases are refreshed first, so zones already left have no
    /// effect on the result.
    /// </summary>
    public float PlayerSize(string player)
    {
      if(string.IsNullOrWhiteSpace(player))return 1;
      RefreshPlayerSizeZones(player);
      float saved=PlayerSizeRules.Saved(World.players.Find(record=>record.identity==player)?.adminScale??1f);
      return previewPlayerSizes.TryGetValue(player,out var leases)?leases.Effective(saved):saved;
    }

    private void RefreshPlayerSizeZones(string player)
    {
      // Players without leases or without a known position are skipped.
      if(player==null||!previewPlayerSizes.TryGetValue(player,out var leases))return;
      if(!previewPlayerPositions.TryGetValue(player,out var position))return;
      var contained=new HashSet<string>(World.zones.Where(zone=>PlayerSizeZoneRules.Contains(zone,position)).Select(zone=>zone.id));
      // Keeps only leases whose zones contain the current position.
      leases.Retain(contained);
      if(leases.Count==0)previewPlayerSizes.Remove(player);
    }

    private bool PreviewPlayerSize(Run run,Node node,out string detail)
    {
      detail="This node needs a player and a valid size from 0.1 to 10.";
      // The size number is checked even for IsPlayerSize, so an invalid number fails the
      // comparison too.
      if(!run.HasPlayer||string.IsNullOrWhiteSpace(run.player)||!PlayerSizeGraphRules.ValidScale(node.number))return false;
      // A player without a simulated position is placed at the run's origin.
      if(!previewPlayerPositions.ContainsKey(run.player))SetPlayerPosition(run.player,run.origin);
      if(node.kind==NodeKinds.IsPlayerSize)
      {
        float current=PlayerSize(run.player);
        detail="Preview player size: "+current.ToString("0.###",CultureInfo.InvariantCulture)+"×";
        return PlayerSizeGraphRules.Compare(current,node.number,node.sizeComparison);
      }
      if(!PlayerSizeGraphRules.ValidDuration(node.sizeDuration))return false;
      var player=World.players.Find(candidate=>candidate.identity==run.player);
      float saved=PlayerSizeRules.Saved(player?.adminScale??1f);
      // A Zone duration adds a temporary lease and leaves the saved scale alone; any other valid
      // duration changes the saved admin scale.
      if(node.sizeDuration=="Zone")
      {
        var zone=World.zones.Find(value=>value.id==node.reference);
        // The zone must contain the player's current simulated position.
        if(!PlayerSizeZoneRules.Contains(zone,previewPlayerPositions[run.player]))
        {detail="The preview player is outside the chosen zone, or the zone is disabled.";return false;}
        RefreshPlayerSizeZones(run.player);
        if(!previewPlayerSizes.TryGetValue(run.player,out var leases))
          previewPlayerSizes.Add(run.player,leases=new PlayerSizeZoneLeaseSet());
        var proposed=leases.Propose(zone.id,(float)node.number,saved);
        // Commit can refuse a proposal, and the node then fails without changing the size.
        if(!leases.Commit(proposed)){detail="The temporary preview size changed before it could be applied.";return false;}
        detail="Temporary preview size inside "+zone.name+"; saved size is unchanged.";
        return true;
      }
      // A player record is created on demand so the saved scale has somewhere to live.
      if(player==null){player=new PlayerRecord{identity=run.player,name="Preview player"};World.players.Add(player);}
      player.adminScale=(float)node.number;
      detail="Saved preview size updated. An active zone size stays in effect until leaving.";
      return true;
    }
  }
}
