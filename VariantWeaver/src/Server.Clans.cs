/*
 * Handles the community actions players send to the server: clans, personal homes, death
 * checkpoints, public ranks and automatic rank rules, plus the admin switches for the guild and
 * group integrations. ReceiveSocial is the entry point. It checks the sender and field sizes,
 * rate-limits each peer, then runs one case chosen by the action string. On success it saves the
 * world, replies with a status and sends a fresh SocialView built by PublishSocial. Helpers report
 * a refusal by throwing InvalidOperationException, and the catch in ReceiveSocial sends that
 * message back as an error status.
 */
using BepInEx; using BepInEx.Configuration; using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.Globalization; using System.IO; using System.Linq; using Newtonsoft.Json; using UnityEngine; using VariantWeaver.Core;
namespace VariantWeaver {
 public sealed partial class Server:IGraphHost,IGraphCooldownBypass{

 /// <summary>
 /// Creates any missing social list on World so the other methods can use them without null checks;
 /// ReceiveSocial and PublishSocial call it before touching them.
 /// </summary>
 void EnsureSocialData(){if(World.clans==null)World.clans=new List<PlayerClan>();if(World.homes==null)World.homes=new List<PersonalHome>();if(World.checkpoints==null)World.checkpoints=new List<PersonalCheckpoint>();if(World.socialProgress==null)World.socialProgress=new List<SocialProgress>();if(World.rankPromotions==null)World.rankPromotions=new List<RankPromotion>();}
 /// <summary>
 /// Finds the player's progress entry or adds one. Adding it sets dirty, so even a browse through
 /// PublishSocial can cause a later save.
 /// </summary>
 SocialProgress ProgressFor(string identity){var p=World.socialProgress.Find(entry=>entry.player==identity);if(p!=null)return p;p=new SocialProgress{player=identity};World.socialProgress.Add(p);dirty=true;return p;}
 /// <summary>
 /// Length is measured after trimming. With maximum 32, "  Wolves " becomes "Wolves", while "" or
 /// "&lt;b&gt;Wolves" throws.
 /// </summary>
 static string SocialText(string value,int maximum){string text=(value??"").Trim();if(text.Length==0||text.Length>maximum||text.Any(char.IsControl)||text.Contains('<')||text.Contains('>'))throw new InvalidOperationException("Use a short name without formatting or control characters.");return text;}
 /// <summary>
 /// Looks up the display name among online people first, then stored players, and falls back to the
 /// raw identity.
 /// </summary>
 string SocialName(string identity){return People().Find(person=>person.identity==identity)?.name??World.players.Find(person=>person.identity==identity)?.name??identity;}
 /// <summary>
 /// Returns the identity unchanged if it is online or stored. Null, empty or longer than 128
 /// characters is rejected.
 /// </summary>
 string KnownSocialPlayer(string identity){if(string.IsNullOrEmpty(identity)||identity.Length>128||(!People().Any(person=>person.identity==identity)&&!World.players.Any(person=>person.identity==identity)))throw new InvalidOperationException("Choose a player known to this server.");return identity;}
 /// <summary>
 /// Returns the first clan that lists the identity as a member, or null. Create, join and invite
 /// all check this first, which keeps each player in at most one clan.
 /// </summary>
 PlayerClan ClanFor(string identity){return World.clans.Find(clan=>clan.members.Contains(identity));}
 /// <summary>
 /// Checks run in order: the clan id exists, the caller is its leader or the owner, and
 /// request.number equals clan.revision. Every clan change raises revision, so an edit made from an
 /// old view is refused. Example: the view showed revision 3, someone joins and it becomes 4, and a
 /// kick sent with 3 fails.
 /// </summary>
 PlayerClan ManagedClan(long peer,Packet request){var clan=World.clans.Find(entry=>entry.id==request.id)??throw new InvalidOperationException("That clan is no longer available. Refresh the list.");if(clan.leader!=Identity(peer)&&!Owner(peer))throw new InvalidOperationException("Only the clan leader or a server admin can do that.");if(request.number!=clan.revision)throw new InvalidOperationException("The clan changed. Refresh before editing it again.");return clan;}
 void RequireSocialAdmin(long peer){if(!Owner(peer))throw new InvalidOperationException("Only a server admin can do that.");}
 /// <summary>
 /// A public rank exists, is not named Admin in any letter case, and has a non-null, empty
 /// capability list. PublishSocial uses the same filter to build availableRanks.
 /// </summary>
 Role PublicRank(string name){var rank=World.roles.Find(entry=>entry.name==name);if(rank==null||string.Equals(name,"Admin",StringComparison.OrdinalIgnoreCase)||rank.capabilities==null||rank.capabilities.Count!=0)throw new InvalidOperationException("Choose a rank with no admin permissions. Manage permissions in Roles.");return rank;}
 int CompletedSocialQuests(string identity){return World.questProgress.Count(quest=>quest.player==identity&&quest.state=="complete");}
 /// <summary>
 /// Builds the snapshot for one peer. Invitations are the clans whose invitation list holds this
 /// identity. Clan summaries hide member and invitation lists from non-admins.
 /// </summary>
 void PublishSocial(long peer,string token=""){EnsureSocialData();var identity=Identity(peer);var admin=Owner(peer);var clan=ClanFor(identity);var view=new SocialView{admin=admin,player=identity,clan=clan,guildsEnabled=p.GuildsIntegration.Value,groupsEnabled=p.GroupsIntegration.Value,clanProvider=p.ClanProvider.Value,preferGuilds=SocialIntegrations.UseGuilds(p),guildsReady=SocialIntegrations.GuildsReady(p),guildsStatus=SocialIntegrations.GuildsStatus(p),groupsStatus=SocialIntegrations.GroupsStatus(p),guild=SocialIntegrations.ReadGuild(p,peer),guilds=SocialIntegrations.GuildSummaries(p),clansEnabled=p.ClansEnabled.Value,homesEnabled=p.HomesEnabled.Value,homesRequireOwnedWard=p.HomesRequireOwnedWard.Value,checkpointsEnabled=p.CheckpointsEnabled.Value,homesLimit=p.HomesPerPlayer.Value,clanLimit=p.ClanMembersLimit.Value,clans=World.clans.Select(SummarizeClan).ToList(),invitations=World.clans.Where(entry=>entry.invitations.Contains(identity)).Select(SummarizeClan).ToList(),homes=World.homes.Where(home=>home.player==identity).ToList(),checkpoint=World.checkpoints.Find(entry=>entry.player==identity),progress=ProgressFor(identity),completedQuests=CompletedSocialQuests(identity),ranks=World.assignments.Where(entry=>entry.identity==identity).Select(entry=>entry.role).Distinct().ToList(),availableRanks=World.roles.Where(role=>role.capabilities!=null&&role.capabilities.Count==0&&!role.name.Equals("Admin",StringComparison.OrdinalIgnoreCase)).Select(role=>role.name).ToList(),promotions=World.rankPromotions};
  // Only admins receive the full clan and home records.
  if(admin){view.managedClans=World.clans;view.managedHomes=World.homes;}
  // Admins see every stored player and others see only their own clan's members; both also get
  // everyone online. A player with no clan gets just the online list.
  var players=(admin?World.players.Select(player=>player.identity):(clan?.members??new List<string>())).Concat(People().Select(player=>player.identity));
  // Removes duplicates, sorts by display name and keeps at most GraveScanLimit entries.
  view.players=players.Distinct().Select(player=>new SocialPlayer{identity=player,name=SocialName(player)}).OrderBy(player=>player.name).Take(GraveScanLimit).ToList();
  p.Net.Reply(peer,new Packet{op="socialView",token=token,json=Transport.Json(view,false)});
 }
 ClanSummary SummarizeClan(PlayerClan clan){return new ClanSummary{id=clan.id,name=clan.name,leaderName=SocialName(clan.leader),memberCount=clan.members.Count};}
 void SocialStatus(long peer,string token,string text,bool error=false){p.Net.Reply(peer,new Packet{op="socialStatus",token=token,text=text,flag=error});}
 /// <summary>
 /// The sender must be an online person before any action runs. Every refusal below is turned into
 /// an error status by the catch at the end.
 /// </summary>
 void ReceiveSocial(long peer,Packet request){try{EnsureSocialData();var person=People().Find(candidate=>candidate.peer==peer)??throw new InvalidOperationException("Your player is not ready yet.");var identity=Identity(peer);
  // Every string field must be present and within its limit, so later comparisons such as
  // request.id=="" need no null checks.
  if(request.a==null||request.a.Length>40||request.id==null||request.id.Length>64||request.b==null||request.b.Length>128||request.text==null||request.text.Length>200||request.json==null||request.json.Length>4096||request.token==null||request.token.Length>64){throw new InvalidOperationException("That request is too large.");}
  // The next allowed time is set before dispatch, so browses and refused actions also count toward
  // the 0.2 wait.
  double wait;if(socialRequests.TryGetValue(peer,out wait)&&Now<wait)throw new InvalidOperationException("Wait a moment before trying again.");
  socialRequests[peer]=Now+.2;if(request.a=="browse"){PublishSocial(peer,request.token);return;}
  // write decides whether the world is saved and logged. The travel cases clear it because they
  // change nothing stored.
  bool write=true;string done;
  switch(request.a){
   case "integrationSet":RequireSocialAdmin(peer);
    // b picks the setting. Provider accepts only Auto, Weaver or Guilds and reads its value from
    // text, while the two switches read flag.
    if(request.b=="Guilds")p.GuildsIntegration.Value=request.flag;
    else if(request.b=="Groups")p.GroupsIntegration.Value=request.flag;
    else if(request.b=="Provider"&&new[]{"Auto","Weaver","Guilds"}.Contains(request.text))p.ClanProvider.Value=request.text;
    else throw new InvalidOperationException("Choose an available integration setting.");
    // Config changes are written to the config file. write stays true, so the world is saved as
    // well.
    p.Config.Save();done="Integration setting saved.";break;
   // Only creation is refused when the Guilds provider is active. The name must be unique in any
   // letter case, and the world-wide clan count is checked against ClansPerWorld.
   case "clanCreate":if(!p.ClansEnabled.Value)throw new InvalidOperationException("Clans are disabled by the server.");if(SocialIntegrations.UseGuilds(p))throw new InvalidOperationException("This server uses Guilds. Manage guilds in its original menu.");if(ClanFor(identity)!=null)throw new InvalidOperationException("Leave your current clan before creating another.");string name=SocialText(request.text,32);if(World.clans.Count>=p.ClansPerWorld.Value)throw new InvalidOperationException("The server's clan limit has been reached.");if(World.clans.Any(clan=>clan.name.Equals(name,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("That clan name is already in use.");World.clans.Add(new PlayerClan{name=name,leader=identity,members=new List<string>{identity}});done="Clan created.";break;
   // request.id is not used: the player joins the first clan holding an invitation for them. The
   // identity is then removed from every clan's invitations, so other pending invites disappear.
   case "clanJoin":if(!p.ClansEnabled.Value)throw new InvalidOperationException("Clans are disabled by the server.");if(ClanFor(identity)!=null)throw new InvalidOperationException("Leave your current clan before joining another.");var joined=World.clans.Find(clan=>clan.invitations.Contains(identity))??throw new InvalidOperationException("You need an invitation to join that clan.");if(joined.members.Count>=p.ClanMembersLimit.Value)throw new InvalidOperationException("That clan is full.");joined.members.Add(identity);foreach(var clan in World.clans)clan.invitations.Remove(identity);joined.revision++;done="Joined "+joined.name+".";break;
   // Remove returning false covers both a missing invitation and one that was already handled.
   case "clanDecline":var decline=World.clans.Find(clan=>clan.id==request.id);if(decline==null||!decline.invitations.Remove(identity))throw new InvalidOperationException("That invitation is no longer available.");decline.revision++;done="Invitation declined.";break;
   // A leader may leave only when they are the last member, and the last member leaving deletes
   // the clan.
   case "clanLeave":var left=ClanFor(identity)??throw new InvalidOperationException("You are not in a clan.");if(left.leader==identity&&left.members.Count>1)throw new InvalidOperationException("Choose a new leader before leaving, or disband your clan.");if(left.members.Count==1)World.clans.Remove(left);else{left.members.Remove(identity);left.revision++;}done="Left the clan.";break;
   // Pending invitations are capped by the same limit as members. With a limit of 10, a clan with
   // 4 members and 10 open invites cannot invite anyone else.
   case "clanInvite":if(!p.ClansEnabled.Value)throw new InvalidOperationException("Clans are disabled by the server.");var invited=ManagedClan(peer,request);var invitee=KnownSocialPlayer(request.b);if(ClanFor(invitee)!=null)throw new InvalidOperationException("That player already belongs to a clan.");if(invited.members.Count>=p.ClanMembersLimit.Value||invited.invitations.Count>=p.ClanMembersLimit.Value)throw new InvalidOperationException("The clan's member or invitation limit has been reached.");if(invited.invitations.Contains(invitee))throw new InvalidOperationException("That player already has an invitation.");invited.invitations.Add(invitee);invited.revision++;done="Invited "+SocialName(invitee)+".";break;
   // Both actions share their checks: the target must be a member and cannot be the current
   // leader. After a handover the old leader stays as a member.
   case "clanLeader":case "clanKick":var managed=ManagedClan(peer,request);if(!managed.members.Contains(request.b))throw new InvalidOperationException("Choose a current clan member.");if(request.b==managed.leader)throw new InvalidOperationException("Choose another member.");if(request.a=="clanLeader")managed.leader=request.b;else managed.members.Remove(request.b);managed.revision++;done=request.a=="clanLeader"?"New clan leader saved.":"Member removed.";break;
   // Only ManagedClan's checks apply here, so disbanding still works while clans are disabled.
   case "clanDisband":World.clans.Remove(ManagedClan(peer,request));done="Clan disbanded.";break;
   // Names match in any letter case, so saving an existing name moves that home. A non-empty
   // reason from the ward check blocks the save.
   case "homeSave":if(!p.HomesEnabled.Value)throw new InvalidOperationException("Personal homes are disabled by the server.");RequireSafeTravel(peer);string home=SocialText(request.text,32);var existing=World.homes.Find(entry=>entry.player==identity&&entry.name.Equals(home,StringComparison.OrdinalIgnoreCase));if(!person.position.Finite)throw new InvalidOperationException("Your position is not ready yet.");if(p.HomesRequireOwnedWard.Value){string reason=HomeWardRules.BlockReasonForPeer(person.position,VendorCharacter(peer),peer);if(reason!="")throw new InvalidOperationException(reason);}
    // The per-player limit applies only when adding a home; moving an existing one is always
    // allowed.
    if(existing==null){if(World.homes.Count(entry=>entry.player==identity)>=p.HomesPerPlayer.Value)throw new InvalidOperationException("Your home limit has been reached. Remove a home first.");existing=new PersonalHome{player=identity,name=home};World.homes.Add(existing);}existing.position=person.position;done=home+" saved at your current position.";break;
   // The home is found by id, or by name when id is empty. Removal works even with homes disabled;
   // visiting requires them enabled.
   case "homeRemove":case "homeVisit":var destination=World.homes.Find(entry=>entry.player==identity&&(entry.id==request.id||request.id==""&&entry.name.Equals(request.text,StringComparison.OrdinalIgnoreCase)))??throw new InvalidOperationException("That home was not found. Use /home to see your homes.");if(request.a=="homeRemove"){World.homes.Remove(destination);done="Home removed.";}else{if(!p.HomesEnabled.Value)throw new InvalidOperationException("Personal homes are disabled by the server.");SocialTravel(peer,destination.position);done="Travelling to "+destination.name+".";write=false;}break;
   // Admins remove any player's home by id alone.
   case "homeAdminRemove":RequireSocialAdmin(peer);var removedHome=World.homes.Find(entry=>entry.id==request.id)??throw new InvalidOperationException("That home is no longer available.");World.homes.Remove(removedHome);done="Player home removed.";break;
   // The setting is stored even while checkpoints are disabled.
   case "checkpointToggle":ProgressFor(identity).returnAfterDeath=request.flag;done=request.flag?"Checkpoint return after death enabled.":"Checkpoint return after death disabled.";break;
   case "checkpointClear":World.checkpoints.RemoveAll(entry=>entry.player==identity);done="Checkpoint cleared.";break;
   // The respawn variant returns quietly, with no status or view, when auto-return is off, no
   // checkpoint exists or checkpoints are disabled. The manual variant reports those cases as
   // errors instead.
   case "checkpointReturn":case "checkpointRespawn":var autoReturn=request.a=="checkpointRespawn";var checkpoint=World.checkpoints.Find(entry=>entry.player==identity);if(autoReturn&&(!ProgressFor(identity).returnAfterDeath||checkpoint==null||!p.CheckpointsEnabled.Value))return;if(!p.CheckpointsEnabled.Value)throw new InvalidOperationException("Checkpoints are disabled by the server.");if(checkpoint==null)throw new InvalidOperationException("You do not have a checkpoint yet.");SocialTravel(peer,checkpoint.position);done="Returning to "+checkpoint.name+".";write=false;break;
   // At most 100 roles. Admin is reserved and names must be unique in any letter case.
   case "rankCreate":RequireSocialAdmin(peer);string rank=SocialText(request.text,32);if(World.roles.Count>=100||rank.Equals("Admin",StringComparison.OrdinalIgnoreCase)||World.roles.Any(entry=>entry.name.Equals(rank,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Choose a new rank name. Admin is reserved.");World.roles.Add(new Role{name=rank});done="Rank created with no admin permissions.";break;
   // Both the player and the rank are checked first. Removal deletes only this rank's assignments
   // for that player.
   case "rankRemove":case "rankGrant":RequireSocialAdmin(peer);string target=KnownSocialPlayer(request.b);string publicRank=PublicRank(request.text).name;if(request.a=="rankGrant")GrantSocialRank(target,publicRank);else World.assignments.RemoveAll(entry=>entry.identity==target&&entry.role==publicRank);done="Rank updated for "+SocialName(target)+".";break;
   // The id must be 32 characters. Quests must be 0–10000 and hours finite and 0–100000, with at
   // least one above zero. An existing id is replaced; a new rule is refused at 100.
   case "promotionSave":RequireSocialAdmin(peer);var promotion=Transport.Parse<RankPromotion>(request.json)??throw new InvalidOperationException("The rank rule could not be read.");PublicRank(promotion.rank);if(promotion.id==null||promotion.id.Length!=32||promotion.completedQuests<0||promotion.completedQuests>10000||double.IsNaN(promotion.playedHours)||double.IsInfinity(promotion.playedHours)||promotion.playedHours<0||promotion.playedHours>100000||(promotion.completedQuests==0&&promotion.playedHours==0))throw new InvalidOperationException("Set a quest count or playtime requirement within the allowed range.");var index=World.rankPromotions.FindIndex(entry=>entry.id==promotion.id);if(index>=0)World.rankPromotions[index]=promotion;else{if(World.rankPromotions.Count>=100)throw new InvalidOperationException("The server has 100 rank rules. Remove one first.");World.rankPromotions.Add(promotion);}done="Automatic rank rule saved.";break;
   case "promotionRemove":RequireSocialAdmin(peer);World.rankPromotions.RemoveAll(entry=>entry.id==request.id);done="Automatic rank rule removed.";break;
   default:throw new InvalidOperationException("Unknown community action.");}
  // Only actions starting with "rank" call BroadcastViews; promotion rules do not.
  if(write){World.revision++;Record(identity,"Community",request.a,"","");dirty=true;Save();if(request.a.StartsWith("rank",StringComparison.Ordinal))BroadcastViews();}
  SocialStatus(peer,request.token,done);PublishSocial(peer,request.token);
  // Clan and integration changes can alter what others see, so every other online player gets a
  // fresh view.
  if(request.a.StartsWith("clan",StringComparison.Ordinal)||request.a=="integrationSet")foreach(var player in People().Where(candidate=>candidate.peer!=peer))PublishSocial(player.peer);
 }catch(Exception exception){SocialStatus(peer,request.token,exception.Message,true);}}
 /// <summary>
 /// The cooldown is keyed by identity rather than peer, so reconnecting does not reset it. Exempt
 /// callers skip both the check and the 5-unit stamp.
 /// </summary>
 void SocialTravel(long peer,Vec destination){if(!p.Policy.PublicTravel)throw new InvalidOperationException("Player travel is disabled by the server.");RequireSafeTravel(peer);var identity=Identity(peer);var exempt=CanUseAdminDebugBypass(peer);double wait;if(!exempt&&socialTravelCooldowns.TryGetValue(identity,out wait)&&Now<wait)throw new InvalidOperationException("Wait a few seconds before travelling again.");if(!exempt)socialTravelCooldowns[identity]=Now+5;SendEffect(peer,new Packet{a="Teleport",position=destination},long.MinValue,"",null,false);}
 /// <summary>
 /// Checks the rank again and does nothing if the player already holds it, so repeated grants add
 /// no duplicates.
 /// </summary>
 void GrantSocialRank(string identity,string rank){PublicRank(rank);if(World.assignments.Any(entry=>entry.identity==identity&&entry.role==rank))return;World.assignments.Add(new Assignment{identity=identity,role=rank});dirty=true;}
}}
