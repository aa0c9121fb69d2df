/*
 * Runs an admin's read-only player menu preview. Begin and end packets create or drop a session in
 * playerMenuPreviews, keyed by the admin's peer. While a session is open, that peer's other
 * packets are intercepted and either refused with a notice or answered with a view of the chosen
 * target player. Each read first goes through CheckedPlayerMenuPreview, which re-validates the
 * admin and refreshes the target. The read then runs inside WithPlayerMenuPreview, whose
 * playerMenuPreviewReadContext lets TryPlayerMenuPreviewIdentity and InPlayerMenuPreviewRead
 * substitute the target for the admin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Peer 0 is the local host and uses LocalIdentity; otherwise this is the socket's host
        /// name. It is empty when ZNet is missing or the peer is unknown, because the
        /// null-conditional chain stops before GetHostName.
        /// </summary>
        private string PreviewNativeIdentity(long peer)
        {
            return peer == 0 ? LocalIdentity() : ZNet.instance?.GetPeer(peer)?.m_socket.GetHostName() ?? "";
        }

        /// <summary>
        /// For peer 0 the check only tests that a local Player object exists, through Unity's
        /// implicit bool. Remote peers are checked with ZNet.IsAdmin against their host-name
        /// identity.
        /// </summary>
        private bool PreviewNativeAdmin(long peer)
        {
            return peer == 0
                ? Player.m_localPlayer
                : ZNet.instance && ZNet.instance.IsAdmin(PreviewNativeIdentity(peer));
        }

        /// <summary>
        /// Returns false to hand the packet back to normal handling and true when the preview code
        /// consumed it. Packets other than begin or end from peers without a session, and ops that
        /// RealInfrastructure accepts with their token, always pass through untouched.
        /// </summary>
        private bool PlayerMenuPreviewRequest(long peer, Packet packet)
        {
            bool begin = packet.op == "playerMenuPreviewBegin";
            bool end = packet.op == "playerMenuPreviewEnd";
            if (!begin && !end && !playerMenuPreviews.ContainsKey(peer))
                return false;
            if (!begin && !end && PlayerMenuPreviewRules.RealInfrastructure(packet.op, packet.token))
                return false;
            try
            {
                // The admin check runs before both begin and end. A non-admin's end is therefore
                // reported through the catch block instead of closing anything.
                if (!PlayerMenuPreviewRules.CanBegin(PreviewNativeAdmin(peer)))
                    throw new InvalidOperationException("Only a server admin can preview player menus.");
                if (end)
                {
                    // An end carrying a token other than the open session's is ignored, so a late
                    // end from an earlier preview cannot close a newer one. With no session at
                    // all, the end still runs and replies.
                    if (playerMenuPreviews.TryGetValue(peer, out var current) && packet.token != current.context.token) return true;
                    playerMenuPreviews.Remove(peer);
                    ClearPlayerMenuPreviewRates(peer);
                    // The closing snapshot carries only the request's token so the client can
                    // match it. PublishView then sends the peer's ordinary view.
                    p.Net.Reply(peer, new Packet
                    {
                        op = "playerMenuPreviewSnapshot",
                        json = Transport.Json(new Snapshot
                        {
                            playerMenuPreview = new PlayerMenuPreviewContext
                            {
                                token = packet.token ?? ""
                            }
                        })
                    });
                    PublishView(peer);
                    return true;
                }
                if (begin)
                {
                    // At most 64 previews may be open at once. A peer that already has one may
                    // replace it without counting against the cap.
                    if (playerMenuPreviews.Count >= 64 && !playerMenuPreviews.ContainsKey(peer))
                        throw new InvalidOperationException("Too many player previews are open.");
                    // The token must be a GUID in "N" form, 32 hex digits with no hyphens.
                    if (!Guid.TryParseExact(packet.token, "N", out _))
                        throw new InvalidOperationException("Open player preview again from the admin menu.");
                    RequirePlayerMenuPreviewReady(peer);
                    var preview = NewPlayerMenuPreview(peer, packet.id, packet.token);
                    // Rate entries are cleared so that throttling from an earlier session does not
                    // delay the new one.
                    ClearPlayerMenuPreviewRates(peer);
                    playerMenuPreviews[peer] = preview;
                    PublishPlayerMenuPreview(peer);
                    return true;
                }
                var session = CheckedPlayerMenuPreview(peer);
                // Ops that MenuRead does not allow get a notice instead of an exception, and the
                // session stays open.
                if (!PlayerMenuPreviewRules.MenuRead(packet.op, packet.a))
                {
                    PreviewNotice(peer, session.context.token, "This is a read-only player preview. Exit preview to use that action.");
                    return true;
                }
                if (packet.op == "hello")
                {
                    // Protocol 9 must match the protocol value that BuildPlayerMenuPreviewSnapshot
                    // reports.
                    if (packet.number != 9)
                        throw new InvalidOperationException("Install the same WeaverEditor build on the server and every client.");
                    PublishPlayerMenuPreview(peer);
                    return true;
                }
                // The throttle key is per peer, op and argument, e.g. peer 42, op "social", a "x"
                // gives "42:social:x". A repeat of that exact key within 0.1 of Now's units is
                // rejected, while different pages are not blocked.
                var key = peer.ToString(CultureInfo.InvariantCulture) + ":" + packet.op + ":" + packet.a;
                if (playerMenuPreviewRates.TryGetValue(key, out var last) && Now - last < 0.1)
                    throw new InvalidOperationException("Wait a moment before refreshing this preview page.");
                playerMenuPreviewRates[key] = Now;
                var read = WithPlayerMenuPreview(session, () => BuildPlayerMenuPreviewRead(session, packet));
                p.Net.Reply(peer, new Packet { op = "playerMenuPreviewRead", token = session.context.token, json = Transport.Json(read) });
            }
            catch (Exception error)
            {
                // Begin and end errors are tagged with the request's own token; other errors use
                // the open session's token, or "" if the session is gone. GetBaseException unwraps
                // wrapped exceptions down to the innermost message.
                PreviewNotice(peer, begin || end
                    ? packet.token ?? ""
                    : playerMenuPreviews.TryGetValue(peer, out var current) ? current.context.token : "",
                    error.GetBaseException().Message);
            }
            return true;
        }

        /// <summary>
        /// A preview is refused while the admin is part of any unfinished action. These include
        /// pending entries and receipts whose expiry (Item4 or Item6) is not yet past, and any key
        /// query regardless of time. They also include pending inventory or skill changes, size
        /// changes, return trips or teleports, vendor transfers, and any open trade whose ledger
        /// includes the admin's identity.
        /// </summary>
        private void RequirePlayerMenuPreviewReady(long peer)
        {
            var identity = PreviewNativeIdentity(peer);
            var working = pending.Values.Any(value => value.Item1 == peer && value.Item4 >= Now)
                || commandReceipts.Values.Any(value => (value.Item1 == peer || value.Item2 == peer) && value.Item6 >= Now)
                || keyQueries.Values.Any(value => value.Item1 == peer)
                || adminInventoryActions.Values.Any(value => value.pending && (value.requester == peer || value.target == peer))
                || skillChanges.Values.Any(value => value.pending && (value.inspection.requester == peer || value.inspection.target == peer))
                || playerSizeChanges.Values.Any(value => value.actor == peer || value.target == peer)
                || (returnTrips.Busy(ReturnIdentity(peer)) || playerTeleportRequests.Values.Any(value => value.requester == peer || value.target == peer))
                || PendingVendorTransfers(peer).Any()
                || trades?.State.sessions.Any(value => TradeLedger.Open(value) && TradeLedger.Includes(value, identity)) == true;
            if (working) throw new InvalidOperationException("Finish the current reward, inventory, trade or travel action before opening player preview.");
        }

        private PlayerMenuPreviewSession NewPlayerMenuPreview(long peer, string target, string token)
        {
            // A null target, one over 128 characters, or one containing control characters is
            // rejected. An empty target selects the generic preview.
            if (target == null || target.Length > 128 || target.Any(char.IsControl))
                throw new InvalidOperationException("Choose a known player or the generic player preview.");
            // The admin must appear in People(); their position seeds the session. Expiry starts
            // 30 * 60 after Now.
            var admin = People().Find(person => person.peer == peer)
                ?? throw new InvalidOperationException("Your admin character is not ready yet.");
            var context = new PlayerMenuPreviewContext
            {
                active = true,
                generic = string.IsNullOrEmpty(target),
                token = token,
                expires = Now + 30 * 60,
                reason = "Read-only view. Client-local appearance settings stay yours."
            };
            var session = new PlayerMenuPreviewSession
            {
                requester = peer,
                requesterIdentity = PreviewNativeIdentity(peer),
                position = admin.position,
                context = context
            };
            if (context.generic)
            {
                // The generic target identity is derived from the token, so each generic session
                // has its own identity. It is always shown as online.
                context.targetIdentity = "player-menu-preview:" + context.token;
                context.targetName = "Regular player";
                context.online = true;
                return session;
            }
            // A player matches by exact identity or by resolving to the same account. An online
            // match is preferred for identity and name; otherwise the last matching entry in
            // World.players is used.
            var account = PlayerProfiles.ResolveAccount(target, World.identities);
            var online = People().Find(person =>
                person.identity == target || PlayerProfiles.ResolveAccount(person.identity, World.identities) == account);
            var known = World.players.LastOrDefault(person =>
                person.identity == target || PlayerProfiles.ResolveAccount(person.identity, World.identities) == account);
            if (online == null && known == null)
                throw new InvalidOperationException("That player is not known to this server. Refresh the player list.");
            context.targetIdentity = online?.identity ?? known.identity;
            context.targetName = online?.name ?? known.name;
            // Role names are the target's distinct assignments, capped at 100.
            context.roleNames = World.assignments.Where(value => value.identity == context.targetIdentity)
                .Select(value => value.role).Distinct().Take(100).ToArray();
            context.online = online != null;
            // An offline target has targetPeer -1 and a default Vec position, which later blocks
            // non-owner vendor views.
            session.targetPeer = online?.peer ?? -1;
            session.position = online?.position ?? new Vec();
            if (!context.online)
                context.reason += " This player is offline; live guild and nearby-player details are unavailable.";
            return session;
        }

        private PlayerMenuPreviewSession CheckedPlayerMenuPreview(long peer)
        {
            // The session ends if it is missing, if the peer is no longer an admin, or if the
            // peer's identity differs from the one recorded at begin. It is removed before
            // throwing, so callers that need its token must read it first.
            if (!playerMenuPreviews.TryGetValue(peer, out var session) || !PreviewNativeAdmin(peer) || session.requesterIdentity != PreviewNativeIdentity(peer))
            {
                playerMenuPreviews.Remove(peer);
                throw new InvalidOperationException("Your player menu preview ended. Open it again from the admin menu.");
            }
            // Expiry slides forward 30 * 60 on every successful check.
            session.context.expires = Now + 30 * 60;
            if (!session.context.generic)
            {
                // The refresh matches only the stored target identity, not the account resolution
                // used at begin. Name, online state, peer, position and roles are all recomputed.
                var online = People().Find(person => person.identity == session.context.targetIdentity);
                session.targetPeer = online?.peer ?? -1;
                session.context.online = online != null;
                session.position = online?.position ?? new Vec();
                session.context.targetName = online?.name ?? session.context.targetName;
                session.context.roleNames = World.assignments.Where(value => value.identity == session.context.targetIdentity)
                    .Select(value => value.role).Distinct().Take(100).ToArray();
            }
            else
            {
                // A generic preview follows the admin's own position and keeps the last known one
                // if the admin is not found.
                session.position = People().Find(person => person.peer == peer)?.position ?? session.position;
            }
            return session;
        }

        /// <summary>
        /// The previous context is saved and restored in finally. Nested reads unwind correctly,
        /// and an exception never leaves the context set.
        /// </summary>
        private T WithPlayerMenuPreview<T>(PlayerMenuPreviewSession session, Func<T> read)
        {
            var previous = playerMenuPreviewReadContext;
            playerMenuPreviewReadContext = session;
            try { return read(); }
            finally { playerMenuPreviewReadContext = previous; }
        }

        /// <summary>
        /// identity is always filled with the current read's target, or "" outside a read. The
        /// return value says whether that read belongs to this peer, so callers should use identity
        /// only when it is true.
        /// </summary>
        private bool TryPlayerMenuPreviewIdentity(long peer, out string identity)
        {
            identity = playerMenuPreviewReadContext?.context.targetIdentity ?? "";
            return playerMenuPreviewReadContext?.requester == peer;
        }

        private bool InPlayerMenuPreviewRead(long peer) { return playerMenuPreviewReadContext?.requester == peer; }

        private bool PublishPlayerMenuPreview(long peer)
        {
            if (!playerMenuPreviews.ContainsKey(peer)) return false;
            // The token is captured before CheckedPlayerMenuPreview, because a failed check
            // removes the session. The closing snapshot still needs that token.
            var token = playerMenuPreviews[peer].context.token;
            PlayerMenuPreviewSession session;
            try { session = CheckedPlayerMenuPreview(peer); }
            catch (Exception error)
            {
                PreviewNotice(peer, "", error.Message);
                p.Net.Reply(peer, new Packet
                {
                    op = "playerMenuPreviewSnapshot",
                    json = Transport.Json(new Snapshot { playerMenuPreview = new PlayerMenuPreviewContext { token = token } })
                });
                return false;
            }
            var snapshot = WithPlayerMenuPreview(session, () => BuildPlayerMenuPreviewSnapshot(session));
            p.Net.Reply(peer, new Packet { op = "playerMenuPreviewSnapshot", json = Transport.Json(snapshot) });
            return true;
        }

        /// <summary>
        /// Builds a snapshot as a non-admin would see it, with no capabilities, an empty role list,
        /// only public warps and kits, and enabled custom events stripped of their phases.
        /// </summary>
        private Snapshot BuildPlayerMenuPreviewSnapshot(PlayerMenuPreviewSession session)
        {
            var identity = session.context.targetIdentity;
            var world = new WorldData
            {
                schema = World.schema, revision = World.revision, world = World.world,
                welcome = World.welcome, rules = World.rules,
                roles = new List<Role>(),
                warps = World.warps.Where(warp => warp.isPublic).ToList(),
                kits = World.kits.Where(kit => kit.isPublic).ToList(),
                customEvents = World.customEvents.Where(value => value.enabled).Select(value => new CustomEventDefinition
                {
                    id = value.id, name = value.name, minimumPlayers = value.minimumPlayers, maximumPlayers = value.maximumPlayers, phases = new List<CustomEventPhase>()
                }).ToList()
            };
            // Only active unlocks for the target count. Duplicate unlocks of one reward are
            // grouped and the first one's expiry is used.
            var unlocked = World.costumeUnlocks.Where(value => value.player == identity && CostumeAccess.Active(value, Now)).GroupBy(value => value.reward).ToDictionary(group => group.Key, group => group.First());
            return new Snapshot
            {
                isAdmin = false, capabilities = Array.Empty<string>(), world = world, serverTime = Now,
                policy = p.Policy, imageLimits = WorldImageRules.ServerLimits, audioMaximumFileMb = p.AudioMaximumFileMb.Value, actionMessages = MessageSettings.Export(), playerMenuVisibility = p.ExportPlayerMenuVisibility(),
                personalClaims = PersonalClaims(session.requester), quests = Journal(session.requester),
                costumes = CurrentCostumes(), adminPrivacy = CurrentAdminPrivacy(),
                availableCostumes = World.costumeRewards.Where(value => unlocked.ContainsKey(value.id)).Select(value =>
                {
                    // Each reward is copied before its accessExpires is set, so the stored world
                    // rewards are not modified.
                    var reward = value.Copy(); reward.accessExpires = unlocked[value.id].expires; return reward;
                }).ToList(),
                conversations = World.npcs.Where(value => value.enabled).Select(value => new NpcConversation
                {
                    id = value.id,
                    name = value.name,
                    title = value.title,
                    talk = p.Policy.NpcTalk && World.graphs.Any(graph => graph.id == value.graph && graph.published)
                }).ToList(),
                playerMenuPreview = session.context, protocol = 9
            };
        }

        /// <summary>
        /// Only these five read ops produce a view; any other op reaching here is rejected. Only
        /// the social reply echoes the request token.
        /// </summary>
        private Packet BuildPlayerMenuPreviewRead(PlayerMenuPreviewSession session, Packet request)
        {
            switch (request.op)
            {
                case "social":
                    return new Packet { op = "socialView", token = request.token, json = Transport.Json(PreviewSocial(session)) };
                case "economyBrowse":
                    return new Packet { op = "economyView", json = Transport.Json(PreviewEconomy(session)) };
                case "tradeBrowse":
                    return new Packet { op = "tradeView", json = Transport.Json(PreviewTrade(session, request.number)) };
                case "vendorBrowse":
                    // Lists the target's own shops. Removed shops are kept only while they still
                    // hold listings or earnings, and the projection sends no listings or earnings.
                    return new Packet
                    {
                        op = "vendorList",
                        flag = false,
                        json = Transport.Json(PreviewVendorState().shops.Where(shop =>
                            shop.owner == session.context.targetIdentity && (!shop.removed || shop.listings.Count > 0 || shop.earnings.Count > 0))
                            .Select(shop => new VendorShop
                            {
                                id = shop.id, owner = shop.owner, ownerName = shop.ownerName,
                                npc = shop.npc, placed = shop.placed, removed = shop.removed, revision = shop.revision
                            }).ToList())
                    };
                case "vendorOpen":
                    // Owners may open any of their shops. Anyone else needs the shop placed and
                    // not removed, and the target online within squared distance 100 of the NPC,
                    // so 10 units.
                    var vendor = PreviewVendorState().shops.Find(value => value.id == request.id)
                        ?? throw new InvalidOperationException("That vendor is no longer available.");
                    var owner = vendor.owner == session.context.targetIdentity;
                    if (!owner && (vendor.removed || !vendor.placed || !session.context.online || session.position.DistanceSquared(vendor.npc.position) > 100))
                        throw new InvalidOperationException("This player is not close enough to view that vendor.");
                    // Serializing and parsing produces a separate object, so clearing earnings and
                    // owner for a buyer view leaves the stored shop unchanged.
                    var visible = Transport.Parse<VendorShop>(Transport.Json(vendor));
                    if (!owner) { visible.earnings.Clear(); visible.owner = ""; }
                    return new Packet { op = "vendorView", id = visible.id, flag = owner, a = owner ? "owner" : "buyer", json = Transport.Json(visible) };
                default:
                    throw new InvalidOperationException("That page is unavailable in player preview.");
            }
        }

        /// <summary>
        /// Builds the social page for the target identity with admin set to false. Guild details
        /// are read only while the target is online, using its peer.
        /// </summary>
        private SocialView PreviewSocial(PlayerMenuPreviewSession session)
        {
            var identity = session.context.targetIdentity;
            var clan = World.clans.Find(value => value.members.Contains(identity));
            var view = new SocialView
            {
                admin = false,
                player = identity,
                clan = clan,
                guildsEnabled = p.GuildsIntegration.Value,
                groupsEnabled = p.GroupsIntegration.Value,
                clanProvider = p.ClanProvider.Value,
                preferGuilds = SocialIntegrations.UseGuilds(p),
                guildsReady = SocialIntegrations.GuildsReady(p),
                guildsStatus = SocialIntegrations.GuildsStatus(p),
                groupsStatus = SocialIntegrations.GroupsStatus(p),
                guild = session.context.online ? SocialIntegrations.ReadGuild(p, session.targetPeer) : null,
                guilds = SocialIntegrations.GuildSummaries(p),
                clansEnabled = p.ClansEnabled.Value,
                homesEnabled = p.HomesEnabled.Value,
                homesRequireOwnedWard = p.HomesRequireOwnedWard.Value,
                checkpointsEnabled = p.CheckpointsEnabled.Value,
                homesLimit = p.HomesPerPlayer.Value,
                clanLimit = p.ClanMembersLimit.Value,
                clans = World.clans.Select(SummarizeClan).ToList(),
                invitations = World.clans.Where(value => value.invitations.Contains(identity)).Select(SummarizeClan).ToList(),
                homes = World.homes.Where(value => value.player == identity).ToList(),
                checkpoint = World.checkpoints.Find(value => value.player == identity),
                progress = World.socialProgress.Find(value => value.player == identity) ?? new SocialProgress { player = identity },
                completedQuests = CompletedSocialQuests(identity),
                ranks = World.assignments.Where(value => value.identity == identity && World.roles.Any(role => role.name == value.role && role.capabilities.Count == 0)).Select(value => value.role).Distinct().ToList(),
                availableRanks = World.roles.Where(value => value.capabilities.Count == 0 && value.name != "Admin").Select(value => value.name).ToList(),
                promotions = World.rankPromotions,
                players = (clan?.members ?? new List<string>()).Concat(People().Select(value => value.identity)).Distinct()
                    .Select(value => new SocialPlayer { identity = value, name = SocialName(value) }).Take(GraveScanLimit).ToList()
            };
            // ranks holds the target's roles that have no capabilities; availableRanks lists every
            // capability-free role except "Admin". The players list joins clan members with online
            // identities, removes duplicates and is capped at GraveScanLimit.
            return view;
        }
    }
}
