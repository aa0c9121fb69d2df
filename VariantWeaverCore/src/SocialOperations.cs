/*
 * Serializable view types that gather a player's social state and options in one object. They hold
 * feature switches and limits, the player's own clan, guild, checkpoint and progress, and lists of
 * clans, invitations, players, homes, guilds, ranks and promotions. ClanSummary and SocialPlayer
 * carry only names, ids and counts rather than full records.
 */
namespace VariantWeaver.Core;

using System;
using System.Collections.Generic;

[Serializable] public sealed class ClanSummary { public string id = "", name = "", leaderName = ""; public int memberCount; }
[Serializable] public sealed class SocialPlayer { public string identity = "", name = ""; }

[Serializable]
public sealed class SocialView
{
    /// <summary>
    /// homesRequireOwnedWard is the only switch here that starts true, and clanProvider starts as
    /// "Auto".
    /// </summary>
    public bool clansEnabled, homesEnabled, checkpointsEnabled, admin, homesRequireOwnedWard = true;
    public bool guildsEnabled, groupsEnabled, preferGuilds, guildsReady;
    public int homesLimit, clanLimit, completedQuests;
    public string player = "", clanProvider = "Auto", guildsStatus = "", groupsStatus = "";
    public PlayerClan clan;
    public ExternalGuild guild;
    public PersonalCheckpoint checkpoint;
    public SocialProgress progress;
    public List<ClanSummary> clans = new(), invitations = new();
    public List<PlayerClan> managedClans = new();
    public List<SocialPlayer> players = new();
    public List<PersonalHome> homes = new(), managedHomes = new();
    public List<ExternalGuild> guilds = new();
    public List<string> ranks = new(), availableRanks = new();
    public List<RankPromotion> promotions = new();
}

[Serializable] public sealed class ExternalGuild { public string id = "", name = ""; public bool leader; public int memberCount; }
