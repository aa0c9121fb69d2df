/*
 * Serializable records for clans, homes, checkpoints, play progress and rank promotion rules.
 * Their defaults come from field initialisers, and they have no behaviour of their own.
 */
namespace VariantWeaver.Core;

using System;
using System.Collections.Generic;

[Serializable]
public sealed class PlayerClan
{
    public string id = Id.New(), name = "", leader = "";
    public List<string> members = new(), invitations = new();
    public int revision;
}

[Serializable]
public sealed class PersonalHome
{
    public string id = Id.New(), player = "", name = "Home";
    public Vec position;
}

[Serializable]
public sealed class PersonalCheckpoint
{
    /// <summary>
    /// Checkpoints carry a key alongside the player but no id field, unlike homes, clans and
    /// promotions.
    /// </summary>
    public string player = "", key = "", name = "Checkpoint";
    public Vec position;
}

[Serializable]
public sealed class SocialProgress
{
    public string player = "";
    public double playedSeconds;
    public List<string> promotions = new();
    public bool returnAfterDeath;
}

[Serializable]
public sealed class RankPromotion
{
    public string id = Id.New(), rank = "";
    public int completedQuests;
    public double playedHours;
    public bool enabled = true;
}
