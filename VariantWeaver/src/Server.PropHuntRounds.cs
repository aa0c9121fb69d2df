/*
 * Runs the server side of prop hunt rounds: joining, lobby pruning, starting, role assignment,
 * tagging, prop changes, the periodic tick and finishing with scores. Rounds are kept in
 * propHuntRounds keyed by event id. Each handler re-checks the same conditions against the world:
 * the event is enabled, its zone exists and is enabled, and the player stands inside it with a
 * living character. TickPropHunts drives the flow, pruning lobbies, forfeiting members who stay
 * outside past a grace period and acting on what the round's own Tick reports. Members seen
 * outside are tracked in propHuntOutside under "roundId:player" markers, which the tick drops once
 * their round is neither in the lobby nor running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    
public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// Checks run in a fixed order, so the player gets the first failing reason: presence in the
    /// world, zone, living character, admin costume, then membership elsewhere. The lobby is
    /// fetched only after every check passes.
    /// </summary>
    void JoinPropHunt(long peer, PropHuntEvent settings)
    {
        var effective = EffectivePropHuntSettings(settings);
        var person = People().Find(candidate => candidate.peer == peer)
            ?? throw new InvalidOperationException("Join the world first.");
        var zone = World.zones.Find(candidate => candidate.id == settings.zone);
        if (!settings.enabled || zone == null || !zone.enabled || !zone.Contains(person.position))
            throw new InvalidOperationException("Enter the prop hunt zone before joining.");
        if (!CostumeCharacterAlive(peer, CostumeCharacter(peer)))
            throw new InvalidOperationException("Join with a living character.");
        WornCostume joined;
        // Only admins are checked here: one wearing an adminOnly costume must take it off before
        // joining as a player.
        if (Can(peer, "admin.powers") && costumes.TryGetValue(peer, out joined)
            && joined.state.adminOnly)
            throw new InvalidOperationException(
                "Remove your admin costume before joining as a player.");
        // A member flagged left does not block joining, and rounds that are neither running nor in
        // the lobby are ignored.
        if (propHuntRounds.Values.Any(round => round.members.Any(member =>
            member.peer == peer && !member.left
                && (round.Running || round.phase == "Lobby"))))
            throw new InvalidOperationException(
                "You already joined a prop hunt. Leave it before joining another.");
        if (customEventRounds.Values.Any(round =>
            (round.Running || round.state == "Lobby")
            && round.members.Any(member => member.peer == peer && !member.left)))
            throw new InvalidOperationException("Leave your other event first.");
        var round = PropHuntLobby(settings, true);
        // In a running round with lateJoin "Spectate", the player is added as a spectator instead
        // of a player. Names are cut to 80 characters.
        var joinedSuccessfully = round.Running && effective.lateJoin == "Spectate"
            ? round.JoinSpectator(person.identity, Limit(person.name, 80), peer,
                effective.maximumPlayers)
            : round.Join(person.identity, Limit(person.name, 80), peer,
                effective.maximumPlayers);
        if (!joinedSuccessfully)
            throw new InvalidOperationException("This round has started or its lobby is full.");
        PublishPropHunt(settings);
    }

    /// <summary>
    /// Returns a reason the round cannot start, or whatever PropHuntAccess.StartProblem reports
    /// once the local checks pass. Members who left count as ready. Everyone else must match a
    /// present person by peer and identity, stand in the enabled zone and be alive. The caller's
    /// own readiness is worked out the same way, but it also requires the peer's current Identity
    /// to match the person's identity.
    /// </summary>
    string PropHuntStartProblem(long peer, PropHuntEvent settings,
        PropHuntRound round)
    {
        if (!settings.enabled) return "This prop hunt is closed.";
        if (round.phase != "Lobby")
            return "Join the next lobby before starting another round.";
        var zone = World.zones.Find(candidate => candidate.id == settings.zone);
        var people = People();            var person = people.Find(candidate =>
            candidate.peer == peer && Identity(candidate.peer) == candidate.identity);
        var everyoneReady = round.members.All(member =>
            member.left || people.Any(candidate => candidate.peer == member.peer && candidate.identity == member.player
                && zone != null && zone.enabled && zone.Contains(candidate.position)
                && CostumeCharacterAlive(candidate.peer, CostumeCharacter(candidate.peer))));        return PropHuntAccess.StartProblem(EffectivePropHuntSettings(settings),
            round, peer, Identity(peer), Owner(peer), person != null
                && zone != null && zone.enabled && zone.Contains(person.position)
                && CostumeCharacterAlive(person.peer, CostumeCharacter(person.peer)),
            everyoneReady);
    }

    /// <summary>
    /// Runs only in the lobby and returns whether any member was removed. A member who is missing,
    /// or alive but not meeting the requirements, gets outsideGraceSeconds counted from the first
    /// pass that saw them. A present but dead member is removed at once. Example: with a grace of
    /// 10 and a member first seen outside at Now 100, the member stays at 109 and is removed at
    /// 110.
    /// </summary>
    bool PrunePropHuntLobby(PropHuntEvent settings, PropHuntRound round,
        List<Person> people)
    {
        if (round.phase != "Lobby") return false;
        bool changed = false;
        var zone = World.zones.Find(value => value.id == settings.zone);
        // ToArray takes a snapshot because members are removed inside the loop.
        foreach (var member in round.members.ToArray())
        {
            var person = people.Find(value => value.peer == member.peer
                && value.identity == member.player);
            bool living = person != null
                && CostumeCharacterAlive(person.peer, CostumeCharacter(person.peer));
            var marker = round.id + ":" + member.player;
            bool required = settings.enabled && zone != null && zone.enabled
                && person != null && zone.Contains(person.position) && living;
            if (!member.left && required)
            {
                propHuntOutside.Remove(marker);
                continue;
            }
            if (person == null || living)
            {
                if (!propHuntOutside.TryGetValue(marker, out var since))
                    propHuntOutside[marker] = since = Now;
                if (Now - since < EffectivePropHuntSettings(settings).outsideGraceSeconds)
                    continue;
            }
            round.members.Remove(member);
            propHuntOutside.Remove(marker);
            changed = true;
            // Only members still present and either connected or the local host (peer 0 with a
            // local player) get the updated view and the notice.
            if (person != null && ((member.peer == 0 && Player.m_localPlayer)
                || connected.Contains(member.peer)))
            {
                SendPropHuntView(member.peer, settings, round, false);
                p.Net.Reply(member.peer, new Packet {
                    op = "notice",
                    text = "You left the prop hunt lobby. Enter the arena to join again." });
            }
        }
        return changed;
    }

    /// <summary>
    /// Re-validates every member and then every configured prop prefab before round.Start, so a bad
    /// zone, player or prefab throws without changing the round. CheckPrefab returns an empty
    /// string when the prefab is usable.
    /// </summary>
    void StartPropHunt(PropHuntEvent settings, PropHuntRound round)
    {
        if (!settings.enabled) throw new InvalidOperationException("Enable this prop hunt first.");
        var zone = World.zones.Find(a => a.id == settings.zone);
        var people = People();            if (zone == null || !zone.enabled || round.members.Any(member => !people.Any(person =>
            person.peer == member.peer && person.identity == member.player
                && zone.Contains(person.position)
                && CostumeCharacterAlive(person.peer, CostumeCharacter(person.peer)))))
            throw new InvalidOperationException(
                "Every joined player must be alive and inside the event zone.");
        foreach (var prop in settings.props)
        {
            var problem = CostumeModel.CheckPrefab(CostumeModel.FindPrefab(prop));
            if (problem != "") throw new InvalidOperationException(problem);
        }
        round.Start(EffectivePropHuntSettings(settings), Now, propHuntRandom);
        // Roles are applied here only if Start leaves the round playing. Otherwise the tick
        // applies them when Tick reports "Started".
        if (round.Playing) ApplyPropHuntRoles(settings, round);        PublishPropHunt(settings);
    }

    /// <summary>
    /// Clears each active non-spectator's costume and gives seekers the sword. Each hider is
    /// dressed as a prop drawn at random from settings.props, with its bar hidden. The costume
    /// source "propHunt:&lt;event id&gt;" is the one the later costume checks match.
    /// </summary>
    void ApplyPropHuntRoles(PropHuntEvent settings, PropHuntRound round)
    {
        var active = EffectivePropHuntSettings(settings);
        try
        {
            foreach (var member in round.members.Where(member => !member.left && !member.spectator))
            {
                ClearPlayerCostume(member.peer, "");
                if (member.seeker) IssuePropHuntSword(member.peer, active, round);
                else
                {
                    member.currentProp = settings.props[propHuntRandom.Next(settings.props.Count)];
                    ApplyPlayerCostume(member.peer, new CostumeDefinition {
                        prefab = member.currentProp, hideBar = true }, "propHunt:" + settings.id);
                }
            }
        }
        catch
        {
            // Any failure while dressing stops the round and rethrows, so start hooks are queued
            // only after every member was handled.
            StopPropHunt(settings, round, "A prop could not load. The round was cancelled");
            throw;
        }
        QueuePropHuntMembers(settings, round, "start", active.startGraph);
    }

    /// <summary>
    /// In the lobby the member is removed outright. Once the round has started, the member stays in
    /// the list flagged left, so every later member filter skips them.
    /// </summary>
    void LeavePropHunt(long peer, PropHuntRound round)
    {
        var member = round.members.Find(value => value.peer == peer && !value.left);
        if (member == null) return;
        if (round.phase == "Lobby") round.members.Remove(member);
        else member.left = true;        ClearPlayerCostume(peer, "propHunt:" + round.eventId);
        ClearPropHuntSword(peer);
        // Loss and cleanup hooks go only to non-spectators leaving a running round.
        if (round.Running && !member.spectator)
        {
            var active = EffectivePropHuntSettings(PropHuntById(round.eventId));
            QueuePropHuntHook(active, round, member, "loss", active.loseGraph);
            QueuePropHuntHook(active, round, member, "cleanup", active.cleanupGraph);
        }
        PublishPropHunt(PropHuntById(round.eventId));
    }

    void TagPropHunt(long peer, PropHuntEvent settings, PropHuntRound round,
        long targetPeer, float maximumDistance = 3.25f,
        bool validatedContact = false)
    {
        var people = People();            var seeker = people.Find(person => person.peer == peer);
        var target = people.Find(person => person.peer == targetPeer);
        var zone = World.zones.Find(value => value.id == settings.zone);
        // If none of these layers exists, the mask is zero and the line-of-sight test is skipped.
        int obstructionMask = LayerMask.GetMask("terrain", "piece", "static_solid",
            "Default_small");
        // The line is cast one unit above each position and ignores triggers. validatedContact
        // skips both this test and the distance test.
        bool obstructed = !validatedContact && seeker != null && target != null
            && obstructionMask != 0
            && Physics.Linecast(Plugin.Unity(seeker.position) + Vector3.up,
                Plugin.Unity(target.position) + Vector3.up,
                obstructionMask, QueryTriggerInteraction.Ignore);
        // round.Tag comes last in the chain, so the round records a tag only after every other
        // check has passed. Distance is compared squared: with the default 3.25, targets up to
        // 10.5625 squared units away qualify.
        if (!settings.enabled || seeker == null || target == null || zone == null || !zone.enabled
            || (!validatedContact && seeker.position.DistanceSquared(target.position)
                > maximumDistance * maximumDistance)
            || obstructed || !zone.Contains(seeker.position)
                || !zone.Contains(target.position)
                || !CostumeCharacterAlive(peer, CostumeCharacter(peer))
                || !CostumeCharacterAlive(targetPeer, CostumeCharacter(targetPeer))
                || !round.Tag(seeker.identity, target.identity))
            throw new InvalidOperationException("Hit an unfound prop directly with your Pro Hunt Sword.");
        // Only the found player's prop costume is removed. Hooks go to the seeker, labelled with
        // the target's identity, and to the target.
        ClearPlayerCostume(targetPeer, "propHunt:" + settings.id);
        var active = EffectivePropHuntSettings(settings);
        QueuePropHuntHook(active, round,
            round.members.Find(member => member.player == seeker.identity), "tag:" + target.identity,
            active.tagGraph);
        QueuePropHuntHook(active, round,
            round.members.Find(member => member.player == target.identity),
            "caught", active.caughtGraph);
        p.Net.Reply(targetPeer, new Packet { op = "notice",
            text = "You were found! Wait for the next round." });
        PublishPropHunt(settings);
    }

    /// <summary>
    /// Returns false only when the peer is in no playing round. In every other case it returns
    /// true, leaving definition null when the request is refused or ignored. Only an active,
    /// unfound hider whose identity still matches, asking with a "prop:" reward id, gets further.
    /// An invalid arena position or a pending cooldown throws instead.
    /// </summary>
    internal bool TryPropHuntCostume(long peer, string rewardId,
        out CostumeDefinition definition)
    {
        definition = null;
        var round = propHuntRounds.Values.FirstOrDefault(a =>
            a.Playing && a.members.Any(k => k.peer == peer && !k.left));
        if (round == null) return false;
        var member = round.members.Find(m => m.peer == peer);
        var settings = World.propHunts.Find(n => n.id == round.eventId);
        if (member.player != Identity(peer) || member.seeker || member.found
            || member.spectator || settings == null
            || rewardId == null || !rewardId.StartsWith("prop:", StringComparison.Ordinal)) return true;
        var zone = World.zones.Find(value => value.id == settings.zone && value.enabled);
        var person = People().Find(value => value.peer == peer && value.identity == member.player);
        if (!settings.enabled || zone == null || person == null || !zone.Contains(person.position)
            || !CostumeCharacterAlive(peer, CostumeCharacter(peer)))
            throw new InvalidOperationException(
                "Enter the event arena with a living character to change your prop.");
        var active = EffectivePropHuntSettings(settings);
        if (!PropHuntRules.CanChooseProp(active, member, round.phase)) return true;
        var wait = PropHuntRules.PropChangeRemaining(member,
            active.propChangeCooldownSeconds, Now);
        // The wait is rounded up for the message, so 2.3 seconds left shows as 3. The message is
        // cut to 2000 characters before {seconds} is replaced.
        if (wait > 0)
        {
            var message = p.HuntSetting<string>("Prop change cooldown message");
            if (string.IsNullOrWhiteSpace(message))
                message = "Wait {seconds} seconds before changing your prop.";
            throw new InvalidOperationException(Limit(message, 2000)
                .Replace("{seconds}", Math.Ceiling(wait).ToString()));
        }
        // Strips the five-character "prop:" prefix. Until a first prop is chosen, only prefabs on
        // the event's list are accepted. After that, ChooseProp decides what is worn.
        var prefab = rewardId.Substring(5);
        if (!member.initialPropChosen && !settings.props.Contains(prefab)) return true;
        var selected = PropHuntRules.ChooseProp(active, member,
            round.phase, prefab, Now, propHuntRandom);
        definition = new CostumeDefinition { prefab = selected, hideBar = true };
        return true;
    }

    /// <summary>
    /// Records the choice, which starts its cooldown, only when the worn costume carries this
    /// event's source and the same prefab. A choice that was never applied is therefore not
    /// counted.
    /// </summary>
    internal void CompletePropHuntCostumeChoice(long peer, string prefab)
    {
        var round = propHuntRounds.Values.FirstOrDefault(value => value.Playing
            && value.members.Any(member => member.peer == peer && !member.left
                && !member.seeker && !member.found));
        if (round == null) return;
        var member = round.members.Find(value => value.peer == peer
            && value.player == Identity(peer));
        if (member == null || !costumes.TryGetValue(peer, out var worn)
            || worn.state.source != "propHunt:" + round.eventId
            || worn.state.costume.prefab != prefab) return;
        PropHuntRules.RecordPropChoice(member, prefab, Now);
        PublishPropHunt(PropHuntById(round.eventId));
    }
    /// <summary>
    /// A worn costume stays allowed only if its source is "propHunt:" plus the id of a playing
    /// round that still holds this peer as an active, unfound hider. The prefab must also still be
    /// on that event's prop list. A missing event or any other case returns false.
    /// </summary>
    internal bool PropHuntCostumeStillAllowed(long peer, CostumeState state)
    {
        if (state == null || !(state.source?.StartsWith("propHunt:",
            StringComparison.Ordinal) ?? false)) return false;
        if (propHuntRounds.TryGetValue(state.source.Substring(
            "propHunt:".Length), out var round) && round.Playing && round.members.Any(member =>
                member.peer == peer && member.player == Identity(peer)
                    && !member.seeker && !member.found && !member.left && !member.spectator))
            return World.propHunts.Find(value => value.id == round.eventId)?.props
                .Contains(state.costume.prefab) ?? false;
        return false;
    }

    void TickPropHunts()
    {
        // Throttled to one pass per second of Now.
        if (Now < nextPropHuntTick) return;        nextPropHuntTick = Now + 1;
        var people = People();            foreach (var settings in World.propHunts)
        {
            // The lobby is pruned before a running round is checked. PrunePropHuntLobby returns
            // false for any round that is not in the lobby.
            if (propHuntRounds.TryGetValue(settings.id, out var lobby)
                && PrunePropHuntLobby(settings, lobby, people)) PublishPropHunt(settings);
            if (propHuntRounds.TryGetValue(settings.id, out var round) && round.Running)
            {
                var whistle = EffectivePropHuntSettings(settings).whistleSeconds;
                // A changed whistle interval restarts the whistle timer from now.
                if (round.whistleInterval != whistle)
                {
                    round.whistleInterval = whistle;
                    round.nextWhistle = Now + whistle;
                }
                var zone = World.zones.Find(value => value.id == settings.zone);
                // A missing or disabled zone, or a disabled event, stops the running round.
                if (zone == null || !zone.enabled || !settings.enabled)
                {
                    StopPropHunt(settings, round, "The event zone is disabled. The round was stopped");
                    continue;
                }
                foreach (var member in round.members.Where(member => !member.left))
                {
                    var person = people.Find(value => value.peer == member.peer
                        && value.identity == member.player);
                    bool living = person != null
                        && CostumeCharacterAlive(member.peer, CostumeCharacter(member.peer));
                    bool valid = person != null && zone.Contains(person.position) && living;
                    var marker = round.id + ":" + member.player;
                    // This uses the same grace rule as the lobby: missing members and members
                    // alive outside the zone wait out outsideGraceSeconds, while dead members
                    // forfeit on this pass.
                    if (valid) { propHuntOutside.Remove(marker); continue; }
                    if (person == null || living)
                    {
                        if (!propHuntOutside.TryGetValue(marker, out var since))
                            propHuntOutside[marker] = since = Now;
                        if (Now - since < EffectivePropHuntSettings(settings).outsideGraceSeconds)
                            continue;
                    }
                    // Forfeiting members are flagged rather than removed, and they lose their
                    // costume and sword.
                    member.left = true;
                    ClearPlayerCostume(member.peer, "propHunt:" + settings.id);
                    ClearPropHuntSword(member.peer);
                    if (!member.spectator)
                    {
                        var active = EffectivePropHuntSettings(settings);
                        QueuePropHuntHook(active, round, member, "loss", active.loseGraph);
                        QueuePropHuntHook(active, round, member, "cleanup", active.cleanupGraph);
                    }
                    SendPropHuntView(member.peer, settings, round, false);
                    p.Net.Reply(member.peer, new Packet { op = "notice",
                        text = "You forfeited this prop hunt round." });
                }
                // A non-spectator leaving during the countdown cancels the round instead of
                // starting it short.
                if (round.phase == "Countdown" && round.members.Any(member =>
                    member.left && !member.spectator))
                {
                    StopPropHunt(settings, round,
                        "A player left during the countdown. Join again to start a new round");
                    continue;
                }
                // Tick reports a winning side, "Started", or anything else, which is handled as a
                // normal pass that may whistle. A role failure here is only logged because
                // ApplyPropHuntRoles has already stopped the round.
                var event_ = round.Tick(EffectivePropHuntSettings(settings), Now);
                if (event_ == "Hiders" || event_ == "Seekers")
                    FinishPropHunt(settings, round, event_);
                else if (event_ == "Started")
                {
                    try { ApplyPropHuntRoles(settings, round); }
                    catch (Exception exception) { p.LogWarning("Prop hunt start: " + exception.Message); }
                }
                else WhistlePropHunt(settings, round, people);
                PublishPropHunt(settings);
            }
            SyncPropHuntBoard(settings);
        }
        // Drops requests and viewers of peers that are no longer connected, except peer 0. Viewers
        // also expire once the time in Item2 has passed.
        foreach (var peer in propHuntRequests.Keys.Where(peer => peer != 0 && !connected.Contains(peer)).ToArray())
            propHuntRequests.Remove(peer);
        foreach (var peer in propHuntViewers.Keys.Where(peer =>
            propHuntViewers[peer].Item2 <= Now || (peer != 0 && !connected.Contains(peer))).ToArray())
            propHuntViewers.Remove(peer);
        var playingRounds = new HashSet<string>(propHuntRounds.Values
            .Where(round => round.Running || round.phase == "Lobby")
            .Select(round => round.id));
        // Outside markers are kept only for rounds still in the lobby or running, matched by their
        // "roundId:" prefix.
        foreach (var key in propHuntOutside.Keys.Where(key => !playingRounds.Any(id =>
            key.StartsWith(id + ":", StringComparison.Ordinal))).ToArray())
            propHuntOutside.Remove(key);
        PublishPropHuntArenaRules();
        TickCustomEvents();
        TickPropHuntHooks();
    }
    /// <summary>
    /// Members who are not alive inside the zone at the end are flagged left first, so they get no
    /// hooks.
    /// </summary>
    void FinishPropHunt(PropHuntEvent settings, PropHuntRound round, string winningSide)
    {
        var people = People();            var zone = World.zones.Find(a => a.id == settings.zone);
        foreach (var member in round.members.Where(member => !member.left))
        {
            var person = people.Find(value => value.peer == member.peer
                && value.identity == member.player);
            if (person != null && zone?.Contains(person.position) == true
                && CostumeCharacterAlive(member.peer, CostumeCharacter(member.peer))) continue;
            member.left = true;
        }
        round.finished = Now;
        // The JSON snapshot of all scores lets a failed save restore them.
        string before = Transport.Json(World.propHuntScores, false);
        var scores = World.propHuntScores.Where(a => a.eventId == settings.id).ToList();
        var rules = EffectivePropHuntSettings(settings);
        var rewarded = new HashSet<string>();
        // Winner rewards need event graphs allowed and an existing winner graph. Active players
        // qualify, and spectators qualify only when their side won. Existing entries must be past
        // rewardCooldownSeconds, and new entries stop once the event's entries plus those picked
        // reach 500. Example: with 499 entries and one new player already picked, the next new
        // player is skipped.
        if (p.HuntSetting<bool>("Allow event graphs") && rules.winnerGraph != ""
            && World.graphs.Any(value => value.name == rules.winnerGraph))
            foreach (var member in round.members.Where(value => !value.left
                && (!value.spectator || (value.seeker ? "Seekers" : "Hiders") == winningSide)))
            {
                var score = scores.Find(value => value.player == member.player);
                if (score == null && scores.Count + rewarded.Count >= 500) continue;
                if (score == null || Now - score.lastRewardTime >= rules.rewardCooldownSeconds)
                    rewarded.Add(member.player);
            }
        foreach (var player in rewarded)
        {
            var score = scores.Find(value => value.player == player);
            if (score == null) scores.Add(score = new PropHuntScore
                { player = player, eventId = settings.id });
            score.lastRewardTime = Now;
        }
        PropHuntRules.AddScores(scores, round, winningSide);
        // After AddScores, every entry of this event is restamped with the event id, and rewarded
        // players get the reward time.
        foreach (var score in scores)
        {
            score.eventId = settings.id;
            if (rewarded.Contains(score.player)) score.lastRewardTime = Now;
        }
        // Replaces this event's scores in the world with the updated list.
        World.propHuntScores.RemoveAll(value => value.eventId == settings.id);
        World.propHuntScores.AddRange(scores);
        dirty = true;
        // Costumes and swords are cleared for all members, including those flagged left.
        foreach (var member in round.members)
        {
            ClearPlayerCostume(member.peer, "propHunt:" + settings.id);
            ClearPropHuntSword(member.peer);
        }
        // If saving fails, the scores are restored from the snapshot, the round keeps a result
        // message and no hooks are queued.
        try { Save(); }
        catch (Exception exception)
        {
            World.propHuntScores = Transport.Parse<List<PropHuntScore>>(before);
            round.result = "The round ended, but its results could not be saved. "
                + "Ask an admin to check storage";
            p.LogWarning("Prop hunt results: " + exception.Message);
            return;
        }
        // Hooks are queued only after a successful save. Rewarded members get a win hook.
        // Non-spectators get a loss hook when on the losing side, and a cleanup hook in every
        // case.
        foreach (var member in round.members.Where(value => !value.left))
        {
            if (rewarded.Contains(member.player))
                QueuePropHuntHook(rules, round, member, "win",
                    rules.winnerGraph);
            if (member.spectator) continue;
            if (!PropHuntRules.Winning(member, winningSide))
                QueuePropHuntHook(rules, round, member, "loss", rules.loseGraph);
            QueuePropHuntHook(rules, round, member, "cleanup", rules.cleanupGraph);
        }
        Record("server", "Prop hunt finished", settings.name + ": " + winningSide, "", "");
    }
}}
