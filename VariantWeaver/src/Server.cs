/*
 * Handles admin-side server requests: staff notes on player profiles, admin privacy sessions
 * (ghost, devcommands, debugmode) published as a roster, and player skill inspection and change
 * requests that travel through the target's client. Each request handler takes the sending peer
 * and a Packet, returns false when the op is not its own, and returns true once it has consumed
 * the request, even when the request is ignored. A skill change works in steps: an inspection
 * sends a capture to the target, the target's snapshot is checked and forwarded to the requester,
 * and only then may a change be sent to the target as an effect. Privacy sessions must be
 * refreshed within 15 seconds, and TickAdminPrivacy prunes them and re-sends the roster every 5
 * seconds while any are visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    private readonly Plugin p;
    /// <summary>
    /// Set when world data changes without an immediate save; the staff-note path restores its
    /// earlier value if saving fails.
    /// </summary>
    private bool dirty;
    private double lastSave, lastZones, lastActors;
    private long saveGeneration;
    private WorldImageStore imageStore;
    public GraphEngine Engine;
    private double spawnWindow;
    private int spawnedThisWindow;
    private WorldEdit pendingEdit;
    private double nextSocialTick, lastSocialPersist;
    private TradeLedger trades;
    private double tradeTick;
    private VendorLedger vendors;
    private double vendorActorTick;
    /// <summary>
    /// Time gates compared against Now; nextProfileSeen limits last-seen updates to one pass per 60
    /// seconds.
    /// </summary>
    private double nextPortalSync, nextDecorationSync, nextZoneEnemyRules, nextProfileSeen;
    /// <summary>
    /// Incremented on every visible privacy change and sent in the roster, so receivers can tell a
    /// newer roster from an older one; it is reset to 0 by ClearAdminPrivacy.
    /// </summary>
    private long adminPrivacyRevision;
    /// <summary>
    /// Next time a roster is re-sent even with no change; each broadcast sets it 5 seconds ahead.
    /// </summary>
    private double nextPrivacyRenewal;
    private BuildOperation buildOperation;
    private Task<List<BuildRecoverySummary>> buildSummaryRead;
    private WorldData costumeAccessWorld;
    private double nextCostumeAccessRefresh;
    private long costumeRevision;
    private double nextCostumeRenewal;
    private bool graveBindingsStarted;
    private bool graveBindingsReady;
    private int graveBindingIndex;
    private string graveBindingPrefab;
    private Dictionary<string, GraveMoveRecord> graveBindingRecords;
    private Dictionary<long, string> graveBindingAccounts;
    private Queue<string> graveBindingQueue;
    private const int GraveScanLimit = 2000;
    private double nextGraveNotices;
    private int nextGraveScan;
    private bool graveRecordsChecked;
    private MediaStore mediaStore;
    private double nextPlayerActivityPoll;
    private double nextPlayerActivitySeen;
    private PlayerMenuPreviewSession playerMenuPreviewReadContext;
    private TradeState previewTradeCache;
    private VendorState previewVendorCache;
    private DateTime previewTradeStamp;
    private DateTime previewVendorStamp;
    private double nextPlayerSizeZones;
    private WorldData playerSizeWorldSource;
    private List<PlayerRecord> playerSizeRecordSource;
    private int playerSizeRecordCount;
    private double nextPlayerSizes;
    private long playerSizeRevision;
    /// <summary>
    /// Seconds before a skill inspection or a skill action expires; the skill code reuses this
    /// teleport constant.
    /// </summary>
    private const double PlayerTeleportLifetime = 30;
    private const double PlayerTeleportCooldown = 10;
    private double nextPropHuntArenaRules;
    private double nextPropHuntTick;
    private double nextAudioWarmup;
    private double nextAudioScopeCheck;
    private double nextIdentityScan;
    private double nextGreetingCleanup;

    /// <summary>
    /// Always evaluated for peer 0, the local process, combining ownership, the two permissions,
    /// the config switch and whether an edit is in progress.
    /// </summary>
    internal bool CanUseAdminBuildBypass(bool editing) =>
        AdminBuildRules.Allows(Owner(0), Can(0, "world.edit"), Can(0, "admin.powers"), p.AdminBuildBypass.Value, editing);
    internal bool CanUseAdminMysticalBuildBypass(bool editing) =>
        AdminBuildRules.Allows(Owner(0), Can(0, "world.edit"), Can(0, "admin.powers"), p.AdminMysticalBuildBypass.Value,
            editing);
    /// <summary>
    /// Debug bypass needs the config switch, ownership, admin.powers and the devcommands policy
    /// before any per-peer check.
    /// </summary>
    internal bool CanUseAdminDebugBypass(long peer)
    {
        if (!p.AdminDebugBypass.Value || !Owner(peer) || !Can(peer, "admin.powers") || !p.Policy.AllowDevcommands)
            return false;
        // The local host simply follows its own debug mode.
        if (peer == 0)
            return Player.m_localPlayer && Player.m_debugMode;
        // A remote peer needs a debugmode session refreshed within the last 15 seconds and
        // reported under the peer's current account; an older or foreign session denies the
        // bypass.
        if (!adminPrivacy.TryGetValue(peer, out var session) || !session.state.debugmode ||
            Now - session.updated > 15 || session.account != Identity(peer))
            return false;
        // The session's character must equal the peer's current character, so a report made for
        // another character grants nothing.
        var allowedCharacter = new ZDOID(session.state.characterOwner, session.state.characterObject);
        return allowedCharacter != ZDOID.None && CostumeCharacter(peer) == allowedCharacter;
    }

    /// <summary>
    /// Merges stored world records with everyone currently online, stamping online players as seen
    /// now.
    /// </summary>
    private List<VariantWeaver.Core.PlayerProfile> AdminProfiles()
    {
        // The "u" pattern is the invariant universal sortable form, so stamps compare and sort as
        // plain strings.
        string now = DateTime.UtcNow.ToString("u");
        return PlayerProfiles.Build(World, People().Select(person => new OnlinePlayerProfile
        {
            identity = person.identity, name = person.name, lastSeen = now,
            peer = person.peer, position = person.position,
            character = ProfileCharacter(person.peer)
        }));
    }

    /// <summary>
    /// Returns the player ID used to tie skills to a character, or 0 when it cannot be found yet;
    /// NewSkillInspection treats 0 as still loading.
    /// </summary>
    private static long ProfileCharacter(long peer)
    {
        if (peer == 0 && Player.m_localPlayer) return Player.m_localPlayer.GetPlayerID();
        // A remote peer that is missing or not ready yields 0.
        ZNetPeer remote = ZNet.instance?.GetPeer(peer);
        if (remote == null || !remote.IsReady()) return 0;
        ZDO zdo = ZDOMan.instance?.GetZDO(remote.m_characterID);
        // Prefers the player ID stored on the character's ZDO; when the ZDO or value is absent the
        // nullable is null and the peer's own m_playerID is used instead.
        return zdo?.GetLong(ZDOVars.s_playerID, 0L) is var playerId && playerId.HasValue
            ? playerId.Value : remote.m_playerID;
    }

    /// <summary>
    /// Saves a moderator's note for a known player, creating a stored record if the player only
    /// appears online.
    /// </summary>
    private bool AdminProfileRequest(long peer, Packet packet)
    {
        if (packet.op != "adminProfileNote") return false;
        Demand(peer, "players.moderate");
        // Allows at most one action per 0.075 seconds per peer, using the shared rate table.
        if (rate.TryGetValue(peer, out var nextClick) && Now - nextClick < 0.075)
            throw new InvalidOperationException("Please wait before sending another action.");
        rate[peer] = Now;
        // Matches either the stored record identity or the live identity, so notes work for
        // offline records and online players.
        VariantWeaver.Core.PlayerProfile profile = AdminProfiles().FirstOrDefault(candidate =>
            candidate.recordIdentity == packet.id || candidate.identity == packet.id);
        // The empty-id check comes after the lookup, so an empty id is rejected even when some
        // profile happened to match it.
        if (profile == null || string.IsNullOrEmpty(packet.id))
            throw new InvalidOperationException("That player is no longer in the known player list. Refresh and retry.");
        // An empty recordIdentity means no stored record yet, so the live identity becomes the
        // record key.
        string recordIdentity = profile.recordIdentity.Length > 0 ? profile.recordIdentity : profile.identity;
        PlayerRecord record = World.players.Find(value => value.identity == recordIdentity);
        bool added = record == null;
        if (record == null) World.players.Add(record = new PlayerRecord { identity = recordIdentity, name = profile.name, lastSeen = profile.lastSeen });
        // Captures note, revision, audit list and dirty flag so a failed save leaves the world as
        // it was.
        string priorNote = record.note;
        int priorRevision = World.revision;
        List<Audit> priorAudit = World.audit.ToList();
        bool priorDirty = dirty;
        try
        {
            record.note = Limit(packet.text, 2000);
            World.revision++;
            Record(Identity(peer), "Staff note", profile.name, profile.account, profile.name);
            Save();
        }
        catch
        {
            // A record created for this note is removed again rather than left with an empty note.
            if (added) World.players.Remove(record); else record.note = priorNote;
            World.revision = priorRevision;
            World.audit = priorAudit;
            dirty = priorDirty;
            throw;
        }
        // Views are broadcast and the status sent only after the save succeeded.
        BroadcastViews();
        p.Net.Reply(peer, new() { op = "status", text = "Staff note saved for " + profile.name + "." });
        return true;
    }

    private void TickAdminProfiles(List<Person> people)
    {
        // Runs at most once per 60 seconds no matter how often it is called.
        if (Now < nextProfileSeen) return;
        nextProfileSeen = Now + 60;
        foreach (Person person in people) RememberPlayerSeen(person);
    }

    /// <summary>
    /// Updates or creates the stored record for an online person; it marks the world dirty instead
    /// of saving at once.
    /// </summary>
    private void RememberPlayerSeen(Person person)
    {
        if (person == null || string.IsNullOrEmpty(person.identity)) return;
        PlayerRecord record = World.players.Find(value => value.identity == person.identity);
        if (record == null) World.players.Add(record = new PlayerRecord { identity = person.identity });
        record.name = Limit(person.name, 100);
        record.lastSeen = DateTime.UtcNow.ToString("u");
        dirty = true;
    }

    /// <summary>
    /// When a world path is set, records last-seen for people still connected, then clears the
    /// timer so the next tick records at once.
    /// </summary>
    private void CloseAdminProfiles()
    {
        if (path != "")
            foreach (Person person in lastPeople.Values.Where(person => connected.Contains(person.peer)))
                RememberPlayerSeen(person);
        nextProfileSeen = 0;
    }

    private string KnownPlayerName(string identity)
    {
        // LastOrDefault makes the newest matching record win when identities repeat.
        PlayerRecord record = World.players.LastOrDefault(candidate => candidate.identity == identity);
        if (!string.IsNullOrEmpty(record?.name)) return record.name;
        // Falls back to the identity table by canonical account, and gives an empty string when
        // neither source has a name.
        string account = PlayerProfiles.ResolveAccount(identity, World.identities);
        return World.identities.LastOrDefault(candidate =>
            PlayerProfiles.CanonicalAccount(candidate.account) == account)?.name ?? "";
    }

    /// <summary>
    /// Receives a client's privacy flags; requests that fail any check are consumed silently with
    /// no reply.
    /// </summary>
    internal bool AdminPrivacyRequest(long peer, Packet request)
    {
        if (request.op != "adminPrivacy") return false;
        // Only owners, admin.powers holders or spectators are heard, and payloads over 512
        // characters are dropped unparsed.
        if (!PrivacyAllowed(peer) || request.json == null || request.json.Length > 512) return true;
        var state = Transport.Parse<AdminPrivacyState>(request.json);
        ZDOID character = CostumeCharacter(peer);
        // The reported character must be the sender's current character, so flags cannot be set
        // for someone else's character.
        if (state == null || character == ZDOID.None ||
            character.UserID != state.characterOwner || character.ID != state.characterObject) return true;
        adminPrivacy.TryGetValue(peer, out AdminPrivacySession previous);
        // A request weakens the session when it turns off any flag that was on before.
        bool weakens = previous != null && ((previous.state.ghost && !state.ghost) ||
                                            (previous.state.devcommands && !state.devcommands) ||
                                            (previous.state.debugmode && !state.debugmode));
        // Within 0.1 seconds of the last change only weakening requests pass, and each flag is
        // ANDed with the old one. Example: old ghost on, devcommands off; a fast request for ghost
        // off, devcommands on becomes both off.
        if (adminPrivacyRates.TryGetValue(peer, out double lastChange) && Now - lastChange < .1)
        {
            if (!weakens) return true;
            state.ghost &= previous.state.ghost;
            state.devcommands &= previous.state.devcommands;
            state.debugmode &= previous.state.debugmode;
        }
        // The rate stamp is taken before the cap check below, so a rejected new session still
        // counts as a change.
        adminPrivacyRates[peer] = Now;
        bool oldKnown = previous != null && (previous.state.ghost || previous.state.devcommands);
        bool newKnown = state.ghost || state.devcommands;
        // Only ghost and devcommands make a character appear in the roster, so debugmode alone
        // never counts as a visible change.
        bool changed = oldKnown != newKnown || (newKnown && (previous == null ||
            previous.state.characterOwner != state.characterOwner ||
            previous.state.characterObject != state.characterObject ||
            previous.state.ghost != state.ghost || previous.state.devcommands != state.devcommands));
        // New sessions stop at 64; existing sessions can still be updated.
        if (previous == null && adminPrivacy.Count >= 64) return true;
        // A debugmode-only session is kept because the debug bypass needs it, even though it never
        // shows in the roster.
        if (newKnown || state.debugmode)
            adminPrivacy[peer] = new() { account = Identity(peer), state = state, updated = Now };
        else
            adminPrivacy.Remove(peer);
        if (changed) PrivacyChanged();
        return true;
    }

    private bool PrivacyAllowed(long peer) =>
        Owner(peer) || Can(peer, "admin.powers") || spectateSessions.ContainsKey(peer);

    /// <summary>
    /// Spectate hiding is checked first; otherwise the first session for that character decides.
    /// </summary>
    internal bool AdminHiddenOnMap(ZDOID character)
    {
        if (SpectateHidesCharacter(character)) return true;
        foreach (AdminPrivacySession session in adminPrivacy.Values)
            if (session.state.characterOwner == character.UserID && session.state.characterObject == character.ID)
                return session.state.ghost || session.state.devcommands;
        return false;
    }

    /// <summary>
    /// Builds one roster entry per character, ORing the flags of admin sessions and approved
    /// spectate states; sessions without ghost or devcommands are left out.
    /// </summary>
    private AdminPrivacyRoster CurrentAdminPrivacy() => new()
    {
        world = ZNet.instance ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "",
        revision = adminPrivacyRevision,
        states = adminPrivacy.Values.Where(session => session.state.ghost || session.state.devcommands)
            .Select(session => session.state).Concat(ApprovedSpectatePrivacy())
            .GroupBy(state => new ZDOID(state.characterOwner, state.characterObject))
            .Select(group => new AdminPrivacyState
            {
                characterOwner = group.Key.UserID,
                characterObject = group.Key.ID,
                ghost = group.Any(state => state.ghost),
                devcommands = group.Any(state => state.devcommands),
                debugmode = group.Any(state => state.debugmode)
            }).ToArray()
    };

    /// <summary>
    /// On the server, ZNet's non-public SendPlayerList is called by reflection so the player list
    /// is sent again after a visibility change; if the method is not found nothing is called.
    /// </summary>
    private void PrivacyChanged()
    {
        adminPrivacyRevision++;
        BroadcastAdminPrivacy();
        if (ZNet.instance && ZNet.instance.IsServer())
            AccessTools.Method(typeof(ZNet), "SendPlayerList")?.Invoke(ZNet.instance, null);
    }

    private void BroadcastAdminPrivacy()
    {
        Packet packet = new() { op = "adminPrivacyRoster", json = Transport.Json(CurrentAdminPrivacy(), false) };
        // Iterates a copy of the connected set before sending each client a reply.
        foreach (long client in connected.ToArray()) p.Net.Reply(client, packet);
        // The local player gets the roster too when the host is not in the connected set.
        if (Player.m_localPlayer && !connected.Contains(0)) p.Net.Reply(0, packet);
        nextPrivacyRenewal = Now + 5;
    }

    /// <summary>
    /// Drops privacy sessions that went 15 seconds without refresh, lost permission, changed
    /// account or changed character.
    /// </summary>
    private void TickAdminPrivacy()
    {
        bool changed = false;
        foreach (var item in adminPrivacy.ToArray())
        {
            AdminPrivacyState state = item.Value.state;
            var character = new ZDOID(state.characterOwner, state.characterObject);
            // Removing a session only counts as a change if it was visible in the roster.
            if (Now - item.Value.updated > 15 || !PrivacyAllowed(item.Key) ||
                Identity(item.Key) != item.Value.account || CostumeCharacter(item.Key) != character)
            { adminPrivacy.Remove(item.Key); changed |= state.ghost || state.devcommands; }
        }
        // Rate stamps of peers no longer known to ZNet are pruned, keeping peer 0; the ToArray
        // copy allows removal during the loop.
        foreach (long stale in adminPrivacyRates.Keys.Where(peer => peer != 0 &&
            (object)ZNet.instance?.GetPeer(peer) == null).ToArray()) adminPrivacyRates.Remove(stale);
        // Without a change, the roster is still re-sent every 5 seconds while spectators or
        // visible sessions exist.
        if (changed) PrivacyChanged();
        else if (Now >= nextPrivacyRenewal && (spectateSessions.Count > 0 ||
            adminPrivacy.Values.Any(session => session.state.ghost || session.state.devcommands)))
            BroadcastAdminPrivacy();
    }

    /// <summary>
    /// Resets all privacy state, including the revision counter back to 0.
    /// </summary>
    private void ClearAdminPrivacy()
    {
        adminPrivacy.Clear();
        adminPrivacyRates.Clear();
        adminPrivacyRevision = 0;
        nextPrivacyRenewal = 0;
    }

    /// <summary>
    /// Claims every op beginning with "skillAdmin" and turns any failure into a notice to the
    /// sender plus a warning log.
    /// </summary>
    private bool AdminSkillsRequest(long peer, Packet packet)
    {
        if (packet.op == null || !packet.op.StartsWith("skillAdmin", StringComparison.Ordinal)) return false;
        try
        {
            // Called before each skill request is handled.
            TickAdminSkills();
            if (packet.op == "skillAdminSnapshot") { ReceiveSkillsSnapshot(peer, packet); return true; }
            if (packet.op == "skillAdminResult") { FinishSkillChange(peer, packet); return true; }
            if (packet.op != "skillAdminInspect" && packet.op != "skillAdminChange" && packet.op != "skillAdminUndo") throw new InvalidOperationException("Unknown player skill action.");
            // Change and undo need edit rights; inspection only needs view rights.
            RequireSkillAdmin(peer, packet.op != "skillAdminInspect");
            if (packet.op == "skillAdminInspect")
            {
                CheckSkillRate(peer);
                RequestSkillInspection(peer, packet.peer);
            }
            else if (packet.op == "skillAdminUndo")
                RequestSkillUndo(peer, packet);
            else RequestSkillChange(peer, packet);
        }
        catch (Exception error)
        {
            // The base exception's message is what reaches the user and the log.
            SkillNotice(peer, packet.peer, packet.token, error.GetBaseException().Message, true, false);
            p.LogWarning("Admin skills: " + error.GetBaseException().Message);
        }
        return true;
    }
    /// <summary>
    /// Throws unless the peer may edit or view skills under the SkillLevelRules check, which also
    /// takes the AllowInspect policy.
    /// </summary>
    private void RequireSkillAdmin(long peer, bool editing)
    {
        if (!(editing
            ? SkillLevelRules.CanEdit(Owner(peer), Can(peer, "players.view"), Can(peer, "players.moderate"), p.Policy.AllowInspect)
            : SkillLevelRules.CanInspect(Owner(peer), Can(peer, "players.view"), p.Policy.AllowInspect)))
            throw new InvalidOperationException("Only an admin can inspect or change player skills. Server inspection must be enabled.");
    }
    /// <summary>
    /// One skill request per 0.15 seconds per peer; the stamp is only updated when the check
    /// passes.
    /// </summary>
    private void CheckSkillRate(long peer)
    {
        if (skillRates.TryGetValue(peer, out double last) && Now - last < 0.15)
            throw new InvalidOperationException("Please wait a moment before another skill request.");
        skillRates[peer] = Now;
    }
    /// <summary>
    /// The target must be online and, unless it is the local host, in the connected set; a zero
    /// character ID means still loading.
    /// </summary>
    private SkillInspection NewSkillInspection(long requester, long target)
    {
        Person player = People().Find(candidate => candidate.peer == target) ??
            throw new InvalidOperationException("This player is offline. Skills can be changed when they join.");
        if (target != 0 && !connected.Contains(target))
            throw new InvalidOperationException("This player needs the same WeaverEditor build before skills can be inspected.");
        long character = ProfileCharacter(target);
        if (character == 0) throw new InvalidOperationException("The player's character is still loading. Try again shortly.");
        // Carries a fresh token the target must echo, and expires 30 seconds later.
        return new() { requester = requester, target = target, requesterIdentity = Identity(requester),
            targetIdentity = player.identity, character = character, token = Id.New(),
            expires = Now + PlayerTeleportLifetime };
    }
    /// <summary>
    /// A requester keeps at most one open inspection: older ones are dropped before the limit of
    /// 128 is checked.
    /// </summary>
    private void RequestSkillInspection(long requester, long target)
    {
        foreach (string stale in skillInspections.Where(pair => pair.Value.requester == requester)
            .Select(pair => pair.Key).ToArray()) skillInspections.Remove(stale);
        if (skillInspections.Count >= 128)
            throw new InvalidOperationException("Too many skill inspections are open. Wait a moment and refresh.");
        SkillInspection inspection = NewSkillInspection(requester, target);
        string id = Id.New(); skillInspections[id] = inspection;
        // The id and token go only to the target, whose client must return both with its snapshot.
        p.Net.Reply(target, new() { op = "skillAdminCapture", id = id, token = inspection.token });
    }
    /// <summary>
    /// An inspection stays valid only while the same peer has the same identity and the same
    /// character ID.
    /// </summary>
    private bool CurrentSkillInspection(long peer, SkillInspection inspection)
    {
        return inspection.target == peer && inspection.targetIdentity == Identity(peer) &&
               inspection.character == ProfileCharacter(peer);
    }
    /// <summary>
    /// Accepts the target's skill report; unknown ids, repeat replies, expired ones, token
    /// mismatches and replies from another peer are ignored without notice.
    /// </summary>
    private void ReceiveSkillsSnapshot(long peer, Packet packet)
    {
        if (!skillInspections.TryGetValue(packet.id, out SkillInspection inspection) || inspection.snapshot != null ||
            inspection.expires < Now || packet.token != inspection.token || inspection.target != peer) return;
        // If the target switched character or identity, the inspection is dropped and the
        // requester is told if still the same account.
        if (!CurrentSkillInspection(peer, inspection))
        {
            skillInspections.Remove(packet.id);
            if (inspection.requesterIdentity == Identity(inspection.requester))
                SkillNotice(inspection.requester, peer, "", "The player's character changed during inspection. Refresh and try again.", true, false);
            return;
        }
        // The requester's rights are checked again, since they may have changed while waiting; a
        // failure propagates to AdminSkillsRequest.
        RequireSkillAdmin(inspection.requester, false);
        if (inspection.requesterIdentity != Identity(inspection.requester)) { skillInspections.Remove(packet.id); return; }
        // A false flag means the target reported a failure, whose text is passed on to the
        // requester.
        if (!packet.flag) { skillInspections.Remove(packet.id); SkillNotice(inspection.requester, peer, "", Limit(packet.text, 500), true, false); return; }
        AdminSkillsSnapshot snapshot;
        try
        {
            // Reports longer than 262144 characters are refused before parsing.
            if (packet.json == null || packet.json.Length > 262144) throw new InvalidOperationException("The skills report is too large.");
            snapshot = Transport.Parse<AdminSkillsSnapshot>(packet.json);
            ValidateSkillSnapshot(snapshot, packet.id, inspection.character);
        }
        catch (Exception error)
        {
            skillInspections.Remove(packet.id);
            SkillNotice(inspection.requester, peer, "", error.GetBaseException().Message, true, false);
            p.LogWarning("Admin skill inspection: " + error.GetBaseException().Message); return;
        }
        // Once a snapshot arrives the inspection lives 90 seconds, time for the admin to choose a
        // change.
        inspection.snapshot = snapshot; inspection.expires = Now + 90;
        // Undo fields sent by the client are cleared so only server-side undo data from
        // PopulateSkillUndo reaches the requester.
        snapshot.undoId = snapshot.undoDescription = "";
        snapshot.undoExpires = 0;
        PopulateSkillUndo(inspection);
        p.Net.Reply(inspection.requester, new() { op = "skillAdminView", peer = peer, json = Transport.Json(snapshot, false) });
    }
    /// <summary>
    /// Rejects reports for another inspection or character, reports with more than 512 entries, and
    /// a non-finite or negative total cap when the cap is enabled.
    /// </summary>
    private static void ValidateSkillSnapshot(AdminSkillsSnapshot snapshot, string id, long character)
    {
        if (snapshot == null || snapshot.id != id ||
            snapshot.character != character || character == 0 || snapshot.entries == null ||
            snapshot.entries.Count > 512)
            throw new InvalidOperationException("The skills report belongs to another character or is invalid.");
        if (snapshot.totalCapEnabled && (float.IsNaN(snapshot.totalCap) || float.IsInfinity(snapshot.totalCap) ||
                                         snapshot.totalCap < 0))
            throw new InvalidOperationException("The skills report has an invalid total cap.");
        var definitions = new HashSet<int>();
        foreach (AdminSkillEntry entry in snapshot.entries)
        {
            // Each entry needs a skill that is not 0 or 999 and not repeated, a name of at most
            // 256 characters, a definition of exactly 64 hex digits, a valid level and progress
            // between 0 and 1.
            if (entry == null || entry.skill == 0 || entry.skill == 999 || !definitions.Add(entry.skill) ||
                entry.name == null || entry.name.Length > 256 ||
                entry.definition == null || entry.definition.Length != 64 ||
                !entry.definition.All(Uri.IsHexDigit) ||
                !SkillLevelRules.ValidLevel(entry.level) || float.IsNaN(entry.progress) || float.IsInfinity(entry.progress) ||
                entry.progress < 0 || entry.progress > 1)
                throw new InvalidOperationException("The skills report contains invalid or repeated skills.");
            if (!SkillLevelRules.ValidExperience(entry.experience))
                throw new InvalidOperationException("The skills report contains invalid experience values.");
        }
    }
    /// <summary>
    /// Starts a skill change on the target; with an undo record it restores a prior change instead.
    /// </summary>
    private void RequestSkillChange(long peer, Packet packet, SkillUndoRecord undo = null)
    {
        // Token and id must be 32-digit hex GUIDs (format "N"), json must be empty and the
        // operation must be set, add or subtract.
        if (!Guid.TryParseExact(packet.token, "N", out _) || !Guid.TryParseExact(packet.id, "N", out _) ||
            !SkillLevelRules.ValidLevel(packet.value) || !string.IsNullOrEmpty(packet.json) ||
            (packet.a != "set" && packet.a != "add" && packet.a != "subtract"))
            throw new InvalidOperationException("Choose a registered skill and an amount between 0 and 100.");
        // Requests are deduplicated per requester account and client token.
        string dedupeKey = Identity(peer) + ":" + packet.token;
        // The fingerprint covers target, inspection, skill, operation, round-trip value and undo
        // id, so a retry must be the identical action.
        string fingerprint = VendorInventory.Digest(packet.peer + ":" + packet.id + ":" + packet.number + ":" +
                                                    packet.a + ":" + packet.value.ToString("R", CultureInfo.InvariantCulture) + ":" + (undo?.id));
        // A retry of the same action gets the stored status again; the same token with different
        // content is refused.
        if (skillRequestIds.TryGetValue(dedupeKey, out string existingId) && skillChanges.TryGetValue(existingId, out SkillChangeRequest existing))
        {
            if (existing.fingerprint != fingerprint)
                throw new InvalidOperationException("That skill request was already used for another action.");
            SkillNotice(peer, existing.inspection.target, packet.token, existing.result, existing.error, existing.pending);
            return;
        }
        // Used tokens are remembered after the change record is gone, so an old token cannot start
        // a new change.
        if (usedSkillRequestIds.Contains(dedupeKey))
            throw new InvalidOperationException("That skill change was already handled. Refresh before trying again.");
        // The rate check follows deduplication, so identical retries are answered without being
        // rate limited.
        CheckSkillRate(peer);
        if (!skillInspections.TryGetValue(packet.id, out SkillInspection inspection) ||
            inspection.expires < Now || inspection.snapshot == null || inspection.requester != peer ||
            inspection.requesterIdentity != Identity(peer) || !CurrentSkillInspection(packet.peer, inspection))
            throw new InvalidOperationException("The skills inspection expired. Refresh before making a change.");
        // Only one change per target may be in flight until its reply or timeout, because each
        // action records previousLevel from the same snapshot and a second change would build on
        // stale values.
        if (skillChanges.Values.Any(request => request.inspection.target == packet.peer && request.pending))
            throw new InvalidOperationException("This player has a skill change still finishing.");
        // Caps active change records at 256 and remembered tokens at 65536.
        if (skillChanges.Count >= 256 || usedSkillRequestIds.Count >= 65536)
            throw new InvalidOperationException("The skill action history is full. Wait before trying another change.");
        // Only skills present in the inspected snapshot can be changed.
        AdminSkillEntry entry = inspection.snapshot.entries.Find(candidate => candidate.skill == packet.number) ??
            throw new InvalidOperationException("That skill is not in the player's registered skills list.");
        double changedLevel = SkillLevelRules.Resolve(entry.level, packet.a, packet.value);
        // The cap check receives the current level, the new level and the sum of every level in
        // the snapshot.
        SkillLevelRules.CheckCap(entry.level, changedLevel, inspection.snapshot.entries.Sum(item => (double)item.level),
            inspection.snapshot.totalCapEnabled, inspection.snapshot.totalCap);
        // The action records the level and experience from the snapshot, plus undo details when
        // restoring, and expires after 30 seconds.
        var action = new AdminSkillAction
        {
            id = Id.New(), world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
            character = inspection.character, expires = Now + PlayerTeleportLifetime, skill = entry.skill,
            definition = entry.definition, previousLevel = entry.level, previousExperience = entry.experience,
            undo = undo != null, undoId = undo?.id ?? "", restoreExperience = undo?.beforeExperience ?? 0,
            operation = packet.a, amount = packet.value,
            adminName = Limit(People().Find(value => value.peer == peer)?.name ?? "Admin", 128)
        };
        // A new server token, distinct from the client's token, is what the target must return;
        // the record is kept for 600 seconds.
        var record = new SkillChangeRequest
        {
            inspection = inspection, action = action, requestToken = packet.token,
            serverToken = Id.New(), fingerprint = fingerprint, skillName = entry.name,
            forgetAfter = Now + 600, undo = undo
        };
        // The change and both token tables are updated before the effect is sent, so a fast retry
        // finds the pending request.
        skillChanges[action.id] = record;
        skillRequestIds[dedupeKey] = action.id;
        usedSkillRequestIds.Add(dedupeKey);
        // The effect goes to the target's client, which answers later with skillAdminResult.
        p.Net.Reply(packet.peer, new() { op = "skillAdminEffect", id = action.id, token = record.serverToken, json = Transport.Json(action, false) });
    }
}
