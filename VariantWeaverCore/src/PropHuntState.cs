/*
 * Runs a prop hunt round as a string-named phase machine: Lobby, then an optional Countdown, then
 * Hiding and/or Hunting, then Finished. Players join in the Lobby, or as spectators while the
 * round runs. Start shuffles members into seekers and hiders, and the caller's periodic Tick calls
 * move phases along and pick the winner, while Tag and TakeWhistle only act during Hunting.
 * PropHuntRules checks event settings against world data, gates prop choices and cooldowns, and
 * folds a finished round into a capped score list. PropHuntAccess explains why a start request is
 * refused. All times are caller-supplied doubles on one clock, and non-finite times are refused or
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core;

/// <summary>Authoritative lifecycle for props, seekers and catches.</summary>
[Serializable]
public sealed class PropHuntRound
{
    public string id = Id.New();
    public string eventId = "";
    /// <summary>
    /// Phases are compared by exact string, so the names "Lobby", "Countdown", "Hiding", "Hunting"
    /// and "Finished" must match everywhere.
    /// </summary>
    public string phase = "Lobby";
    /// <summary>
    /// This is an absolute time on the caller's clock. It ends the countdown, hiding or hunting,
    /// depending on the phase.
    /// </summary>
    public double deadline;
    public double huntDuration;
    public double hideDuration;
    /// <summary>
    /// A value of 0 turns whistles off. nextWhistle holds the absolute time the next whistle is
    /// due.
    /// </summary>
    public double whistleInterval;
    public double nextWhistle;
    public double finished;
    public string result = "Waiting for players";
    public List<PropHuntMember> members = new();

    public bool Playing => phase is "Hiding" or "Hunting";
    /// <summary>
    /// Running also covers Countdown, so spectators can join and Tick keeps working before play
    /// starts.
    /// </summary>
    public bool Running => Playing || phase == "Countdown";

    /// <summary>
    /// Returns false instead of throwing. The limit counts every member in the list, including ones
    /// marked as left.
    /// </summary>
    public bool Join(string player, string name, long peer, int maximum)
    {
        if (phase != "Lobby" || string.IsNullOrEmpty(player) || members.Count >= maximum ||
            members.Any(member => member.player == player)) return false;
        members.Add(new PropHuntMember { player = player, name = name, peer = peer });
        return true;
    }

    public bool JoinSpectator(string player, string name, long peer, int maximum)
    {
        if (!Running || string.IsNullOrEmpty(player) || members.Count >= maximum ||
            members.Any(member => member.player == player)) return false;
        // Spectators are marked found, so Tag can never target them and Tick never counts them as
        // remaining hiders.
        members.Add(new PropHuntMember { player = player, name = name, peer = peer, spectator = true, found = true });
        return true;
    }

    public void Start(PropHuntEvent settings, double now, Random random)
    {
        // Requiring more members than seekers guarantees at least one hider.
        if (phase != "Lobby" || settings == null || !Finite(now) || random == null ||
            members.Count <= settings.seekers || members.Count < settings.minimumPlayers) throw new InvalidOperationException("Join with at least one seeker and one hider first.");
        if (members.Count > settings.maximumPlayers) throw new InvalidOperationException("This lobby has " + members.Count + " players, but its limit is " + settings.maximumPlayers + ". Some players need to leave before it can start.");
        // A Fisher–Yates shuffle runs on a copy, so the members list keeps its join order while
        // roles are random. With 5 members and 1 seeker, one random member seeks.
        var order = members.ToList();
        for (var i = order.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        // Every member's seeker flag is rewritten, which clears any left over from before.
        for (var i = 0; i < order.Count; i++) order[i].seeker = i < settings.seekers;
        hideDuration = settings.hideSeconds;
        huntDuration = settings.huntSeconds;
        // Negative values become 0, so a whistleSeconds of -1 gives silence here unless the caller
        // replaced it first.
        whistleInterval = Math.Max(0, settings.whistleSeconds);
        // With a countdown, Tick calls BeginActive once the deadline passes.
        if (settings.readySeconds > 0)
        {
            phase = "Countdown";
            deadline = now + settings.readySeconds;
            result = "Round starts soon. Stay inside the arena";
        }
        else BeginActive(now);
    }

    private void BeginActive(double now)
    {
        // A hide time of 0 skips straight to Hunting.
        phase = hideDuration > 0 ? "Hiding" : "Hunting"; deadline = now + (phase == "Hiding" ? hideDuration : huntDuration);
        // The first whistle is due one interval after hiding ends. With now 100, hide 30 and
        // interval 20, the deadline is 130 and the whistle is at 150.
        nextWhistle = (phase == "Hiding" ? deadline : now) + whistleInterval;
        result = phase == "Hiding" ? "Hiders are choosing their spots" : "The hunt is on";
    }

    public bool Tag(string seeker, string hider)
    {
        if (phase != "Hunting" || seeker == hider) return false;
        // The seeker must still be present. The target must be a present, unfound hider, which
        // excludes spectators.
        var hunter = members.Find(member => member.player == seeker && member.seeker && !member.left);
        var target = members.Find(member => member.player == hider && !member.seeker && !member.left && !member.found);
        if (hunter == null || target == null) return false;
        target.found = true;
        hunter.catches++;
        return true;
    }

    /// <summary>Returns the winning side or the new phase on a transition tick, otherwise empty.</summary>
    public string Tick(PropHuntEvent settings, double now)
    {
        // A finished or lobby round, or a bad time, does nothing and returns empty.
        if (!Running || !Finite(now)) return "";
        if (phase == "Countdown")
        {
            if (now < deadline) return "";
            BeginActive(now);
            return "Started";
        }

        // Seekers leaving is checked before hiders running out, so if both sides are gone the
        // hiders win. These checks also run during Hiding.
        var seekers = members.Any(member => member.seeker && !member.left);
        if (!seekers) return Finish("Hiders", "The seekers left the round");
        var hidersLeft = members.Any(member => !member.seeker && !member.left && !member.found);
        if (!hidersLeft) return Finish("Seekers", "The seekers found every prop");
        if (now < deadline) return "";
        if (phase == "Hiding")
        {
            // Hunting starts from the tick time, not the old deadline, so a late tick moves the
            // whole hunt later.
            phase = "Hunting"; deadline = now + huntDuration; nextWhistle = now + whistleInterval; result = "The hunt is on";
            return "Hunting";
        }
        // Reaching the hunting deadline with props still unfound means the hiders win.
        return Finish("Hiders", "Time is up. The remaining props win");
    }

    public bool TakeWhistle(double now)
    {
        if (phase != "Hunting" || whistleInterval <= 0 || !Finite(now) || now < nextWhistle) return false;
        // The next whistle is scheduled from the call time, so late calls push the schedule back
        // rather than catching up.
        nextWhistle = now + whistleInterval;
        return true;
    }

    private string Finish(string winners, string message)
    {
        // Finished makes Running false, so later Ticks return empty.
        phase = "Finished"; result = message;
        return winners;
    }

    public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

public static class PropHuntRules
{
    public static string Check(PropHuntEvent value, WorldData world)
    {
        // Returns the first problem found in a fixed order, or empty when every check passes.
        if (value == null || !Guid.TryParseExact(value.id, "N", out _) || string.IsNullOrWhiteSpace(value.name) ||
            value.name.Length > 80 || value.name.Any(character => char.IsControl(character) || character is '<' or '>')) return "Give the event a plain name up to 80 characters.";
        // A null world returns here, so the later graph checks can read world.
        if (world?.zones?.Any(zone => zone.id == value.zone) != true) return "Choose a saved zone for this event.";
        // Needs 1 to 32 distinct prefabs, each of which passes the costume check as a costume
        // prefab.
        if (value.props == null || value.props.Count < 1 || value.props.Count > 32 ||
            value.props.Distinct().Count() != value.props.Count || value.props.Any(prefab => CostumeRules.Check(new CostumeDefinition { prefab = prefab }) != "")) return "Choose between one and 32 different prop models.";
        // Seekers must also be fewer than the player limit, which leaves at least one hider slot.
        if (value.seekers < 1 || value.seekers > 8 || value.maximumPlayers < 2 || value.maximumPlayers > 32 || value.seekers >= value.maximumPlayers) return "Use one to eight seekers, with room for at least one hider.";
        if (value.minimumPlayers < 2 || value.minimumPlayers > value.maximumPlayers) return "Minimum players must be between two and the player limit.";
        if (!PropHuntRound.Finite(value.readySeconds) || value.readySeconds < 0 || value.readySeconds > 60) return "Ready countdown is 0 to 60 seconds.";
        if (!PropHuntRound.Finite(value.rewardCooldownSeconds) || value.rewardCooldownSeconds < -1 || value.rewardCooldownSeconds > 604800) return "Reward cooldown is 0 to 604800 seconds, or -1 for the server default.";
        if (value.lateJoin is not "Closed" and not "Spectate") return "Late arrivals can be refused or allowed to watch.";
        if (!PropHuntRound.Finite(value.outsideGraceSeconds) || value.outsideGraceSeconds < 0 || value.outsideGraceSeconds > 30) return "Boundary grace is 0 to 30 seconds.";
        var boundaryProblem = PropHuntBoundaryStyle.Check(value.boundary); if (boundaryProblem != "") return boundaryProblem;
        if (value.propChanges is not "Anytime" and not "Hiding" and not "Fixed") return "Choose when players can change their prop.";
        if (!PropHuntRound.Finite(value.propChangeCooldownSeconds) || value.propChangeCooldownSeconds < -1 || value.propChangeCooldownSeconds > 300) return "Prop change cooldown is 0 to 300 seconds, or -1 for the server default.";
        if (!CostumeRules.Finite(value.propMovementMultiplier) || value.propMovementMultiplier < 0.1f || value.propMovementMultiplier > 3) return "Prop movement is 0.1 to 3 times normal speed.";
        if (value.seekerWeapons is not "Sword" and not "Crossbow" and not "Both") return "Choose the sword, crossbow or both for seekers.";
        if (!PropHuntRound.Finite(value.crossbowReloadSeconds) || value.crossbowReloadSeconds < 1 || value.crossbowReloadSeconds > 10 ||
            !CostumeRules.Finite(value.crossbowRange) || value.crossbowRange < 5 || value.crossbowRange > 80) return "Crossbow reload is 1 to 10 seconds. Range is 5 to 80 metres.";
        if (!PropHuntRound.Finite(value.hideSeconds) || value.hideSeconds < 0 || value.hideSeconds > 300 ||
            !PropHuntRound.Finite(value.huntSeconds) || value.huntSeconds < 10 || value.huntSeconds > 1200) return "Hide time is 0 to 300 seconds. Hunt time is 10 to 1200 seconds.";
        // Only exactly -1, exactly 0, or 5 to 300 pass, so a value of 3 is refused.
        if (!PropHuntRound.Finite(value.whistleSeconds) ||
            (value.whistleSeconds != -1 && value.whistleSeconds != 0 && (value.whistleSeconds < 5 || value.whistleSeconds > 300))) return "Whistle interval is 5 to 300 seconds, 0 for silent, or -1 for the server default.";
        if (!value.boardPosition.Finite || Math.Abs(value.boardPosition.x) > 20000 || Math.Abs(value.boardPosition.z) > 20000 ||
            value.boardPosition.y < -1000 || value.boardPosition.y > 10000 || !CostumeRules.Finite(value.boardYaw)) return "Choose a valid scoreboard position.";
        if (value.winnerGraph != "" && !world.graphs.Any(graph => graph.id == value.winnerGraph && graph.published)) return "Choose a published graph for the winner's reward, or leave it empty.";
        // Empty or null hooks are allowed. Any set hook must name a published graph in this world.
        foreach (var hook in new[] { value.startGraph, value.tagGraph, value.caughtGraph, value.loseGraph, value.cancelGraph, value.cleanupGraph })
            if (!string.IsNullOrEmpty(hook) && !world.graphs.Any(graph => graph.id == hook && graph.published)) return "Event hooks must use published graphs.";
        return "";
    }

    /// <summary>
    /// Fixed never allows a change. Otherwise Hiding always allows one, and Hunting only under
    /// Anytime, since &amp;&amp; binds before ||.
    /// </summary>
    public static bool CanChangeProp(PropHuntEvent settings, string phase) =>
        settings != null && settings.propChanges != "Fixed" && (phase == "Hiding" || phase == "Hunting" && settings.propChanges == "Anytime");

    /// <summary>
    /// The first pick is allowed in either active phase even when changes are Fixed. Later picks
    /// also need CanChangeProp.
    /// </summary>
    public static bool CanChooseProp(PropHuntEvent settings, PropHuntMember member, string phase) =>
        settings != null && member != null && !member.left && !member.seeker && !member.found && !member.spectator &&
        (phase is "Hiding" or "Hunting") && (!member.initialPropChosen || CanChangeProp(settings, phase));

    public static double PropChangeRemaining(PropHuntMember member, double cooldown, double now)
    {
        // Before the first choice there is no cooldown.
        if (member == null || !member.initialPropChosen || !PropHuntRound.Finite(now) || !PropHuntRound.Finite(cooldown)) return 0;
        // A negative cooldown such as -1 counts as 0 here. With the last change at 100, a cooldown
        // of 15 and now at 110, 5 seconds remain.
        return Math.Max(0, member.lastPropChangeTime + Math.Max(0, cooldown) - now);
    }

    /// <summary>
    /// Returns the prefab without changing the member. The first-choice flag and cooldown only move
    /// when RecordPropChoice runs.
    /// </summary>
    public static string ChooseProp(PropHuntEvent settings, PropHuntMember member, string phase, string requested, double now, Random random)
    {
        if (!CanChooseProp(settings, member, phase) || !PropHuntRound.Finite(now) || random == null) throw new InvalidOperationException("You cannot change your prop right now.");
        if (PropChangeRemaining(member, settings.propChangeCooldownSeconds, now) > 0) throw new InvalidOperationException("Wait before changing your prop again.");
        if (!member.initialPropChosen)
        {
            if (requested == "random" || settings.props?.Contains(requested) != true) throw new InvalidOperationException("Choose your first prop from the event's list.");
            return requested;
        }
        if (requested != "random") throw new InvalidOperationException("Later prop changes are random. Use Change prop.");
        // Later changes pick uniformly among the listed props other than the current one.
        var candidates = settings.props.Where(prop => prop != member.currentProp).ToArray();
        if (candidates.Length == 0) throw new InvalidOperationException("This event has no other prop to change into.");
        return candidates[random.Next(candidates.Length)];
    }

    public static void RecordPropChoice(PropHuntMember member, string prefab, double now)
    {
        // Setting this switches later ChooseProp calls to random-only changes, and starts the
        // cooldown from now.
        member.initialPropChosen = true;
        member.currentProp = prefab;
        member.lastPropChangeTime = now;
    }

    /// <summary>Adds played rounds for everyone and preserves any achieved seeker or hider result.</summary>
    public static void AddScores(List<PropHuntScore> scores, PropHuntRound round, string winningSide)
    {
        // Members who left and spectators get no round played and no win.
        foreach (var member in round.members.Where(member => !member.left && !member.spectator))
        {
            var score = scores.Find(entry => entry.player == member.player);
            if (score == null) { score = new PropHuntScore { player = member.player }; scores.Add(score); }
            score.name = member.name;
            // Each counter is capped at 1,000,000.
            score.rounds = Math.Min(1000000, score.rounds + 1);
            score.catches = Math.Min(1000000, score.catches + member.catches);
            if (Winning(member, winningSide)) score.wins = Math.Min(1000000, score.wins + 1);
        }
        // Beyond 500 entries, the list keeps those with the latest lastRewardTime, then the most
        // wins, then the most catches.
        if (scores.Count > 500)
        {
            var kept = scores.OrderByDescending(score => score.lastRewardTime).ThenByDescending(score => score.wins).ThenByDescending(score => score.catches).Take(500).ToList();
            scores.Clear();
            scores.AddRange(kept);
        }
    }
    /// <summary>
    /// Every present seeker wins on a seeker victory, whatever their own catches. On a hider
    /// victory, only unfound hiders win.
    /// </summary>
    public static bool Winning(PropHuntMember member, string side) =>
        !member.left && !member.spectator && (side == "Seekers" ? member.seeker : !member.seeker && !member.found);

    /// <summary>
    /// The name and lastRewardTime are left as they are.
    /// </summary>
    public static void ResetScore(PropHuntScore score)
    {
        score.catches = 0;
        score.wins = 0;
        score.rounds = 0;
    }
}

public static class PropHuntAccess
{
    public static bool CanReopen(string phase) => phase == "Finished" || phase == "Cancelled";

    /// <summary>Explains why a start request cannot run or returns empty.</summary>
    public static string StartProblem(PropHuntEvent settings, PropHuntRound round, long peer, string identity,
        bool admin, bool callerReady, bool everyoneReady)
    {
        // Checks run in order. Admins skip the public-start, membership and caller-ready checks,
        // but not the size checks or everyoneReady.
        if (settings == null || !settings.enabled) return "This prop hunt is closed.";
        if (round == null || round.eventId != settings.id || round.phase != "Lobby") return "Join the next lobby before starting another round.";
        if (!admin && !settings.publicStart) return "An admin starts this event.";
        if (!admin && (string.IsNullOrEmpty(identity) || !round.members.Any(member => member.peer == peer && member.player == identity && !member.left)))
            return "Join this round before starting it.";
        if (!admin && !callerReady) return "Be alive and inside the arena to start the round.";
        // This counts all members, including those marked left, as Start does.
        if (round.members.Count > settings.maximumPlayers)
            return "This lobby has " + round.members.Count + " players, but its limit is "
                + settings.maximumPlayers + ". Some players need to leave before it can start.";
        // The minimum is always at least one more than the seeker count. With minimumPlayers 2 and
        // 2 seekers, it is 3.
        var minimum = Math.Max(settings.minimumPlayers, settings.seekers + 1);
        if (round.members.Count(member => !member.left) < minimum) return "Waiting for at least " + minimum + " players.";
        if (!everyoneReady) return "Every joined player must be alive and inside the arena.";
        return "";
    }
}
