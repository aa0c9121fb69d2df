/*
 * Handles social bookkeeping, community graph nodes for ranks, guilds and checkpoints, and the
 * storage and packet handling of direct player trades and vendor ledgers. TickSocial adds up
 * online playtime per identity and grants rank promotions whose playtime and quest thresholds are
 * met. Trade and vendor ledgers load lazily, one JSON file per world under the config folder.
 * Every trade or vendor mutation goes through ChangeTrade or ChangeVendor: they snapshot the state
 * as JSON, apply the change, write the file through a temporary file, and rebuild the ledger from
 * the snapshot if anything throws. ReceiveTrade checks the rate, size and offer revision before it
 * acts, and TickTrades cancels stale sessions and retries parcels that were never delivered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// Runs at most once per PlayerTeleportCooldown seconds. Each pass adds the time since an
    /// identity's last stamp to its stored playtime, then checks every enabled promotion rule
    /// against that playtime and the identity's completed quest count.
    /// </summary>
    private void TickSocial()
    {
        if (Now < nextSocialTick) return; nextSocialTick = Now + PlayerTeleportCooldown;
        // People are grouped by identity and the first entry is kept, so an identity that appears
        // on several peers is counted and promoted only once per pass.
        EnsureSocialData(); Person[] people = People().GroupBy(person => person.identity).Select(group => group.First()).ToArray(); HashSet<string> online = new(people.Select(person => person.identity));
        // Stamps of offline identities are dropped, so an identity's first pass after it
        // reconnects only sets a stamp and time spent offline is never counted.
        foreach (string identity in socialPlaytime.Keys.Where(identity => !online.Contains(identity)).ToArray()) socialPlaytime.Remove(identity);
        foreach (Person person in people)
        {
            SocialProgress progress = ProgressFor(person.identity);
            // The gap is clamped between 0 and PlayerTeleportLifetime. For example, with a cap of
            // 5 and a stamp 12 seconds old, only 5 seconds are added. A negative gap adds nothing.
            if (socialPlaytime.TryGetValue(person.identity, out double connected)) progress.playedSeconds += Math.Max(0, Math.Min(PlayerTeleportLifetime, Now - connected));
            // The stamp is renewed even when promotions are off, so playtime keeps accruing and is
            // ready when promotions are turned on.
            socialPlaytime[person.identity] = Now;
            if (!p.RankPromotionsEnabled.Value) continue;
            bool granted = false;
            int quests = CompletedSocialQuests(person.identity);
            foreach (RankPromotion rule in World.rankPromotions.Where(rule => rule.enabled))
            {
                // A rule is skipped if its id was already applied or a threshold is unmet. For
                // example, playedHours 2 needs 7200 played seconds.
                if (progress.promotions.Contains(rule.id) || progress.playedSeconds < rule.playedHours * 3600 || quests < rule.completedQuests) continue;
                // The rule id is recorded only after GrantSocialRank returns. An
                // InvalidOperationException is swallowed, so that rule is simply tried again on
                // the next pass.
                try { GrantSocialRank(person.identity, rule.rank); progress.promotions.Add(rule.id); Record(person.identity, "Automatic rank", rule.rank); granted = true; SocialStatus(person.peer, "", "You earned the " + rule.rank + " rank."); }
                catch (InvalidOperationException) { }
            }
            // The view and social panel are published once per person, even if several rules
            // granted ranks in the same pass.
            if (granted) { PublishView(person.peer); PublishSocial(person.peer); }
        }
        // While anyone is online, the data is marked dirty at most once every 60 seconds so that
        // accrued playtime is saved periodically.
        if (people.Length > 0 && Now - lastSocialPersist >= 60) { dirty = true; lastSocialPersist = Now; }
        // Travel cooldowns whose expiry time has passed are removed, and requests keyed by peers
        // that are no longer present are dropped.
        foreach (string identity in socialTravelCooldowns.Where(entry => entry.Value <= Now).Select(entry => entry.Key).ToArray()) socialTravelCooldowns.Remove(identity);
        foreach (long peer in socialRequests.Keys.Where(peer => !people.Any(person => person.peer == peer)).ToArray()) socialRequests.Remove(peer);
    }
    /// <summary>
    /// Marks the data dirty if any identity was being tracked, then resets both timers to 0 so the
    /// next TickSocial pass runs at once.
    /// </summary>
    private void ClearSocial() { if (socialPlaytime.Count > 0) { dirty = true; } socialRequests.Clear(); socialPlaytime.Clear(); socialTravelCooldowns.Clear(); nextSocialTick = 0; lastSocialPersist = 0; }
    /// <summary>
    /// Returns false for node kinds outside this list so other handlers can take them. For listed
    /// kinds it always completes the run with ok and returns true. Any exception becomes ok =
    /// false, a logged warning and a status message to the player.
    /// </summary>
    private bool SocialGraphEffect(Run run, Node node)
    {
        if (new[] { "GrantRank", "RemoveRank", "SetCheckpoint", "HasCheckpoint", "ClearCheckpoint", "HasGuild", "InGuild", "IsGuildLeader", "SameGuild", "HasGroup" }.Contains(node.kind) == false) return false;
        bool ok = false;
        try
        {
            EnsureSocialData(); if (!run.HasPlayer || string.IsNullOrEmpty(run.player)) throw new InvalidOperationException("This node needs a player.");
            switch (node.kind)
            {
                case "HasGuild": ok = SocialIntegrations.ReadGuild(p, run.peer) is not null; break;
                // A missing guild yields null, and null compared with true is false. The guild
                // name is matched without regard to case.
                case "InGuild": ok = SocialIntegrations.ReadGuild(p, run.peer)?.name.Equals(node.text, StringComparison.OrdinalIgnoreCase) == true; break;
                case "IsGuildLeader": ok = SocialIntegrations.ReadGuild(p, run.peer)?.leader == true; break;
                // The target is looked up by identity among people present. Both guilds must exist
                // and match on id and on name, so an absent target gives false.
                case "SameGuild":
                    { ExternalGuild a = SocialIntegrations.ReadGuild(p, run.peer); Person target = People().Find(person => person.identity == node.text); ExternalGuild bGuild = target is null ? null : SocialIntegrations.ReadGuild(p, target.peer); ok = a is not null && bGuild is not null && a.id == bGuild.id && a.name == bGuild.name; break; }
                // HasGroup has no check here and always reports false.
                case "HasGroup": ok = false; break;
                case "GrantRank": GrantSocialRank(run.player, node.text); ok = true; break;
                // PublicRank runs before the removal, so if it throws, nothing is removed. The
                // node succeeds even when no assignment matched.
                case "RemoveRank": PublicRank(node.text); World.assignments.RemoveAll(entry => entry.identity == run.player && entry.role == node.text); ok = true; break;
                // A blank key matches any checkpoint the player owns.
                case "HasCheckpoint": ok = World.checkpoints.Any(checkpoint => checkpoint.player == run.player && (string.IsNullOrWhiteSpace(node.key) || checkpoint.key == node.key)); break;
                // Succeeds only if at least one checkpoint was removed.
                case "ClearCheckpoint": ok = World.checkpoints.RemoveAll(checkpoint => checkpoint.player == run.player && (string.IsNullOrWhiteSpace(node.key) || checkpoint.key == node.key)) > 0; break;
                case "SetCheckpoint":
                    if (!p.CheckpointsEnabled.Value) throw new InvalidOperationException("Checkpoints are disabled by the server.");
                    // An empty reference means the checkpoint uses the run's origin. A reference
                    // that names no warp is an error rather than a silent fallback.
                    string key = SocialText(node.key, 64); Warp destination = string.IsNullOrEmpty(node.reference) ? null : World.warps.Find(entry => entry.id == node.reference);
                    if (!string.IsNullOrEmpty(node.reference) && destination is null) throw new InvalidOperationException("The checkpoint's destination was removed.");
                    Vec position = destination is not null ? destination.position : run.origin; if (!position.Finite) throw new InvalidOperationException("The checkpoint position is not ready.");
                    // Each player keeps a single checkpoint. Setting a new one overwrites the key,
                    // name and position of the existing entry.
                    PersonalCheckpoint checkpoint = World.checkpoints.Find(entry => entry.player == run.player);
                    if (checkpoint is null) { checkpoint = new() { player = run.player }; World.checkpoints.Add(checkpoint); }
                    // An empty display name falls back to the checkpoint key.
                    checkpoint.key = key; checkpoint.name = string.IsNullOrWhiteSpace(node.text) ? key : SocialText(node.text, 64); checkpoint.position = position; ok = true; break;
            }
            // Only the mutating kinds mark data dirty and republish, and only when they succeeded.
            // Rank changes also republish the view.
            if (new[] { "GrantRank", "RemoveRank", "SetCheckpoint", "ClearCheckpoint" }.Contains(node.kind) && ok)
            { dirty = true; PublishSocial(run.peer); if (node.kind == "GrantRank" || node.kind == "RemoveRank") PublishView(run.peer); }
        }
        catch (Exception error) { p.LogWarning("Community node: " + error.Message); if (run.HasPlayer) SocialStatus(run.peer, "", error.Message, true); }
        // The run is completed on success and failure alike, so a failed node still advances the
        // graph with ok = false.
        Engine.Complete(run.id, run.peer, ok); return true;
    }

    /// <summary>
    /// Checks a node at edit time with the same limits used when it runs. A value for which
    /// IsTemplateInput returns true for the given input type skips the literal lookup.
    /// </summary>
    private void ValidateSocialNode(Node node, Graph template = null)
    {
        if (node.kind == "InGuild") SocialText(node.text, 64);
        if (node.kind == "SameGuild" && !IsTemplateInput(template, node.text, "Text"))
            KnownSocialPlayer(node.text);
        if ((node.kind == "GrantRank" || node.kind == "RemoveRank") && !IsTemplateInput(template, node.text, "Text"))
            PublicRank(node.text);
        if (node.kind != "SetCheckpoint") return;
        // The key is always checked, but the name only when set, which matches the runtime
        // fallback of the name to the key.
        SocialText(node.key, 64); if (!string.IsNullOrWhiteSpace(node.text)) SocialText(node.text, 64);
        if (!string.IsNullOrEmpty(node.reference) && !IsTemplateInput(template, node.reference, "Warp") &&
            World.warps.All(entry => entry.id != node.reference)) throw new InvalidOperationException("The checkpoint's destination is missing.");
    }

    /// <summary>
    /// Does nothing once loaded. A missing file starts a new state stamped with the world id and
    /// the configured decimal places. A file that fails to parse or belongs to another world throws
    /// instead of being overwritten.
    /// </summary>
    private void LoadTrades()
    {
        if (trades is not null) return; string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
        tradePath = Path.Combine(Paths.ConfigPath, "VariantWeaver", "trades-world-" + world + ".json");
        TradeState state = File.Exists(tradePath)
            ? Transport.Parse<TradeState>(File.ReadAllText(tradePath))
            : new()
            {
                world = world,
                decimals = p.EconomyDecimalPlaces.Value
            }; if (state is null || state.world != world) throw new InvalidDataException("Trade data could not be loaded. Keep the file and its backup.");
        trades = new(state);
        // Sessions still open at load are cancelled with a collect message. If that fails, trades
        // is reset to null so the next LoadTrades call starts over.
        try { if (trades.OpenSessions.Any()) ChangeTrade(() => { foreach (TradeSession session in trades.OpenSessions) trades.Cancel(session.id, "The server restarted. Deposited items are ready to collect."); }); }
        catch { trades = null; throw; }
    }
    private void WriteTrades(string data)
    {
        // Rejects data over 64 MiB before touching the disk.
        if (ContentTransfer.ByteCount(data) > 67108864) throw new InvalidOperationException("Trade storage is full. Ask an admin to review it.");
        // The data is written to a .tmp file and flushed through to the disk, then swapped in.
        // File.Replace keeps the previous file as .bak; the first save just moves the temporary
        // file into place.
        Directory.CreateDirectory(Path.GetDirectoryName(tradePath)); string temporary = tradePath + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) using (StreamWriter writer = new(stream)) { writer.Write(data); writer.Flush(); stream.Flush(true); }
        if (File.Exists(tradePath)) File.Replace(temporary, tradePath, tradePath + ".bak"); else File.Move(temporary, tradePath);
    }
    /// <summary>
    /// The state is serialized before the change. If the change or the write throws, the ledger is
    /// rebuilt from that snapshot and the exception is rethrown, so memory matches the last
    /// successful write.
    /// </summary>
    private void ChangeTrade(Action change)
    {
        string before = Transport.Json(trades.State, false);
        try { change(); WriteTrades(Transport.Json(trades.State, false)); }
        catch { trades = new(Transport.Parse<TradeState>(before)); throw; }
    }
    private Person TradePerson(long peer) => People().Find(person => person.peer == peer) ?? throw new InvalidOperationException("Your player is not ready.");
    private void RequireTrading() { if (!p.DirectTradeEnabled.Value) throw new InvalidOperationException("Player trading is disabled. Pending items can still be collected."); }
    private void RequireEconomy() { if (!p.EconomyEnabled.Value) throw new InvalidOperationException("Server wallets are disabled."); }
    /// <summary>
    /// Both parties must be present, still on the character recorded in the session, and within
    /// DirectTradeDistance. Squared distances are compared; with a distance of 5, the limit is 25.
    /// </summary>
    private void RequireTradeNear(TradeSession session)
    {
        List<Person> people = People();
        Person first = people.Find(person => person.identity == session.first.identity);
        Person second = people.Find(person => person.identity == session.second.identity);
        float maximum = p.DirectTradeDistance.Value;
        if (first is null || second is null || VendorCharacter(first.peer) != session.first.character ||
            VendorCharacter(second.peer) != session.second.character || first.position.DistanceSquared(second.position) > maximum * maximum)
            throw new InvalidOperationException("Both players must stay nearby with their original characters.");
    }
    /// <summary>
    /// The client's packet.number must equal the session revision, so an action sent from an
    /// outdated view of the offer is rejected.
    /// </summary>
    private TradeSession ActorTrade(Person actor, Packet packet)
    {
        TradeSession session = trades.FindSession(packet.id) ?? throw new InvalidOperationException("Trade missing.");
        if (TradeLedger.Party(session, actor.identity).character != VendorCharacter(actor.peer))
            throw new InvalidOperationException("Resume this trade with its original character.");
        if (packet.number != session.revision) throw new InvalidOperationException("The offer changed. Review it before continuing.");
        return session;
    }
    private void ShowTrade(long peer, TradeSession session = null)
    {
        Person actor = TradePerson(peer); session ??= trades.Active(actor.identity);
        // The result is discarded, so this call is kept only for any exception it raises.
        if (session is not null) TradeLedger.Party(session, actor.identity);
        float distance = p.DirectTradeDistance.Value;
        var all = trades.Undelivered(actor.identity);
        // Parcels are shown two per page. The stored page is clamped to the last page: with 5
        // parcels that is (5-1)/2 = 2, so a request for page 7 shows page 2. With none, (0-1)/2
        // truncates to 0.
        if (!tradePages.TryGetValue(peer, out int parcelPage)) parcelPage = 0;
        parcelPage = Math.Max(0, Math.Min(parcelPage, Math.Max(0, (all.Count - 1) / 2)));
        tradePages[peer] = parcelPage;
        // Nearby candidates exclude the actor by peer and by identity, and leave out anyone whose
        // VendorCharacter is 0.
        var nearby = People()
            .Where(person => person.peer != peer && person.identity != actor.identity && VendorCharacter(person.peer) != 0 && person.position.DistanceSquared(actor.position) <= distance * distance)
            .Select(person => new TradeNearbyPlayer { peer = person.peer, identity = person.identity, name = person.name }).ToList();
        p.Net.Reply(peer, new Packet
        {
            op = "tradeView",
            json = Transport.Json(new TradeView
            {
                session = session, self = actor.identity, balanceMinor = trades.Account(actor.identity).balanceMinor,
                availableMinor = trades.Available(actor.identity), decimals = trades.State.decimals, label = Limit(p.EconomyLabel.Value, 32),
                economyEnabled = p.EconomyEnabled.Value,
                enabled = p.DirectTradeEnabled.Value, busy = session is not null && trades.Busy(session.id),
                nearby = nearby, parcels = all.Skip(parcelPage * 2).Take(2).ToList(), parcelCount = all.Count, parcelPage = parcelPage
            }, false)
        });
    }
    /// <summary>
    /// Refreshes only parties who are present; absent parties are skipped.
    /// </summary>
    private void ShowTradeParties(TradeSession session)
    {
        foreach (Person actor in People().Where(person => TradeLedger.Includes(session, person.identity)).ToArray())
            ShowTrade(actor.peer, session);
    }
    private void TradeNotice(long peer, string message, bool error = false) =>
        p.Net.Reply(peer, new Packet { op = "tradeStatus", text = message, flag = error });
    /// <summary>
    /// Vendors are loaded first because transfer ids must not collide with vendor transfers. The
    /// pending counts from both ledgers before and after the reservation go to RequireCapacity. If
    /// any check fails, ChangeTrade rolls the reservation back.
    /// </summary>
    private void StageTrade(long peer, Func<VendorTransfer> reserve)
    {
        LoadVendors();
        bool serverSave = VendorCharacterStore.Required(peer);
        if (serverSave) VendorCharacterStore.RequireSupported();
        VendorTransfer transfer = null;
        ChangeTrade(() =>
        {
            string identity = Identity(peer);
            int before = vendors.Pending(identity).Count + trades.PendingCount(identity);
            transfer = reserve();
            if (vendors.FindTransfer(transfer.id) is not null)
                throw new InvalidOperationException("That transfer ID was already used for a vendor action.");
            PendingTransferRules.RequireCapacity(before, vendors.Pending(identity).Count + trades.PendingCount(identity));
            if (transfer.character != VendorCharacter(peer)) throw new InvalidOperationException("Collect this transfer with its original character.");
            // Only a still-pending transfer is flagged for server-side save confirmation.
            if (transfer.state == "pending") transfer.requireServerSave = serverSave;
        });
        // The transfer is sent to the client only after the ledger change has been written.
        SendVendorTransfer(peer, transfer);
    }
    private void ReceiveTrade(long peer, Packet packet)
    {
        try
        {
            LoadTrades(); Person actor = TradePerson(peer);
            // One request per peer per 0.1 seconds. A rejected request throws before the stamp is
            // set, so it does not extend the wait.
            if (tradeRates.TryGetValue(peer, out double last) && Now - last < 0.1) throw new InvalidOperationException("Please wait a moment.");
            tradeRates[peer] = Now;
            // Caps the JSON payload at 65536 characters and the text field at 64.
            if ((packet.json?.Length ?? 0) > 65536 || (packet.text?.Length ?? 0) > 64) throw new InvalidOperationException("The trade request is too large.");
            if (packet.op == "tradeBrowse")
            {
                // The requested page is clamped to 0..50000 here, and ShowTrade clamps it again to
                // the pages that exist.
                tradePages[peer] = Math.Max(0, Math.Min(packet.number, 50000));
                EnsureWalletAccount(actor);
                ShowTrade(peer);
                return;
            }
            // Recovery, browsing and invitations need no active session, so they are handled
            // before the revision check in ActorTrade.
            if (packet.op == "tradeRecover")
            {
                StageTrade(peer, () => trades.Deliver(actor.identity, packet.id,
                    Id.New(), null));
                ShowTrade(peer);
                return;
            }
            if (packet.op == "tradeInvite")
            {
                RequireTrading(); Person target = TradePerson(packet.peer); float maximum = p.DirectTradeDistance.Value;
                if (target.peer == peer || target.identity == actor.identity || actor.position.DistanceSquared(target.position) > maximum * maximum)
                    throw new InvalidOperationException("Choose another nearby player.");
                TradeSession invitation = null;
                // The invitation is written with both parties' current characters and expires 300
                // seconds from now.
                ChangeTrade(() => invitation = trades.Invite(packet.token, new TradeParty { identity = actor.identity, name = actor.name, character = VendorCharacter(actor.peer) }, new TradeParty { identity = target.identity, name = target.name, character = VendorCharacter(target.peer) }, Now + 300));
                ShowTradeParties(invitation);
                p.Net.Reply(target.peer, new Packet { op = "notice", text = actor.name + " invited you to trade. Use /trade to accept." });
                return;
            }
            TradeSession session = ActorTrade(actor, packet);
            // Cancelling is allowed before the trading-enabled, distance and expiry checks, so a
            // party can always back out.
            if (packet.op == "tradeCancel") { ChangeTrade(() => trades.Cancel(session.id, "Trade cancelled.")); ShowTradeParties(trades.FindSession(session.id)); return; }
            RequireTrading();
            RequireTradeNear(session);
            if (session.expires < Now) throw new InvalidOperationException("This trade expired. Start a new invitation.");
            switch (packet.op)
            {
                case "tradeAccept": ChangeTrade(() => trades.Accept(actor.identity, packet.id, packet.number)); break;
                case "tradeDeposit":
                    var item = Transport.Parse<VendorItem>(packet.json) ?? throw new InvalidOperationException("Choose an inventory stack.");
                    CheckVendorItem(item, false); StageTrade(peer, () => trades.Deposit(actor.identity, packet.id, packet.number, packet.token, item)); break;
                case "tradeWithdraw": StageTrade(peer, () => trades.WithdrawOffer(actor.identity, packet.id, packet.number, packet.b, packet.token)); break;
                case "tradeWallet": RequireEconomy(); ChangeTrade(() => trades.SetWallet(actor.identity, packet.id, packet.number, TradeMoney.Parse(packet.text, trades.State.decimals))); break;
                case "tradeConfirm":
                    // Confirming needs wallets enabled only when either side offered money.
                    if (session.first.walletMinor > 0 || session.second.walletMinor > 0) RequireEconomy();
                    ChangeTrade(() => trades.Confirm(actor.identity, packet.id, packet.number)); break;
                default: throw new InvalidOperationException("Unknown player trade action.");
            }
            // The session is read again so the view and the settled check reflect the ledger after
            // the change.
            session = trades.FindSession(session.id); ShowTradeParties(session);
            if (session.state == "settled") TradeNotice(peer, "Both players confirmed. Your traded items are ready to collect.");
        }
        catch (Exception error)
        {
            // GetBaseException gives the innermost message to the player and the log. The view
            // refresh afterwards is best effort, and its errors are ignored.
            TradeNotice(peer, error.GetBaseException().Message, true);
            p.LogWarning("Player trade: " + error.GetBaseException().Message);
            if (trades is not null) { try { ShowTrade(peer); } catch { } }
        }
    }
    /// <summary>
    /// Applies the client's receipt for a trade parcel. The receipt must name a transfer the ledger
    /// issued, carry the packet's id, and come from the owning identity and character.
    /// </summary>
    private void CompleteTradeReceipt(long peer, Person actor, Packet packet, bool saveConfirmed)
    {
        VendorResult result = Transport.Parse<VendorResult>(packet.json) ??
            throw new InvalidOperationException("Trade receipt missing.");
        TradeTransfer parcel = trades.FindTransfer(result.id) ??
            throw new InvalidOperationException("This transfer was not issued by the server.");
        VendorTransfer transfer = parcel.transfer;
        if (result.id != packet.id || transfer.owner != actor.identity ||
            transfer.character != VendorCharacter(peer))
            throw new InvalidOperationException("This receipt belongs to another player or character.");
        // A transfer that is no longer pending is just resent, so a repeated receipt changes
        // nothing.
        if (transfer.state != "pending")
        {
            SendVendorTransfer(peer, transfer);
            return;
        }
        if (result.pending)
        {
            TradeNotice(peer, "Finishing the character save. Your items are reserved.");
            return;
        }
        // A successful receipt that needs a server save is parked in vendorSaveWaits with a 120
        // second deadline unless the save is already confirmed. saveConfirmed lets a later retry
        // get past this step.
        if (result.success && transfer.requireServerSave && !saveConfirmed &&
            !VendorCharacterStore.Confirmed(peer, transfer, result, packet.token, Now))
        {
            VendorCharacterStore.RequireSupported();
            vendorSaveWaits[result.id] = (peer, packet, Now + 120);
            TradeNotice(peer, "Waiting for the server to confirm the character save.");
            return;
        }
        // Each removed item is checked before the ledger acknowledges the receipt.
        foreach (VendorItem item in result.removed ?? []) CheckVendorItem(item, false);
        ChangeTrade(() => transfer = trades.Acknowledge(actor.identity, result));
        vendorSaveWaits.Remove(result.id);
        SendVendorTransfer(peer, transfer);
        // The notice is flagged as an error only when the transfer ended as failed.
        TradeNotice(peer, transfer.state == "committed"
            ? "Items transferred."
            : transfer.error,
            transfer.state == "failed");
        // If the parcel's session no longer exists, the economy view is shown instead of the trade
        // view.
        TradeSession updatedSession = trades.FindSession(parcel.session);
        if (updatedSession is not null) ShowTradeParties(updatedSession);
        else ShowEconomy(peer);
    }
    /// <summary>
    /// Runs at most once per second. Any failure is logged and postpones the next pass by
    /// PlayerTeleportLifetime seconds.
    /// </summary>
    private void TickTrades()
    {
        if (Now < tradeTick) return; tradeTick = Now + 1;
        try
        {
            LoadTrades();
            // When wallets are off, money offers in open sessions are withdrawn in one saved
            // change, and the affected parties are refreshed.
            if (!p.EconomyEnabled.Value &&
                trades.OpenSessions.Any(session =>
                    session.first.walletMinor > 0 || session.second.walletMinor > 0))
            {
                ChangeTrade(() =>
                {
                    foreach (TradeSession session in trades.OpenSessions)
                        trades.DisableWalletOffers(session);
                });
                foreach (TradeSession session in trades.OpenSessions)
                    ShowTradeParties(session);
            }
            foreach (TradeSession session in trades.OpenSessions)
            {
                // Cancel reasons are checked in order: trading disabled, then expired, then the
                // proximity check.
                string reason = !p.DirectTradeEnabled.Value ? "Player trading was disabled." : session.expires < Now ? "Trade timed out." : "";
                if (reason == "") try { RequireTradeNear(session); } catch { reason = "A player left or moved too far away."; }
                if (reason != "") { ChangeTrade(() => trades.Cancel(session.id, reason)); ShowTradeParties(trades.FindSession(session.id)); }
            }
            // For each present person with no pending transfer on their current character, at most
            // one unattempted parcel is staged for delivery. Each person adds at most one, so the
            // loop stops once 4 were staged in this pass.
            int repaired = 0;
            foreach (Person actor in People())
            {
                long character = VendorCharacter(actor.peer);
                if (trades.Pending(actor.identity, character).Any()) continue;
                foreach (TradeParcel parcel in trades.Unattempted(actor.identity, character).Take(1))
                {
                    StageTrade(actor.peer, () => trades.Deliver(actor.identity, parcel.id,
                        Id.New(), null));
                    repaired++;
                }
                if (repaired >= 4) break;
            }
            // TickEconomy runs only after the trade ledger loaded and the session checks passed,
            // inside the same error handling.
            TickEconomy();
        }
        catch (Exception error) { p.LogWarning("Player trades: " + error.GetBaseException().Message); tradeTick = Now + PlayerTeleportLifetime; }
    }
    /// <summary>
    /// Drops the loaded ledger and resets the timers and per-peer caches, so the next LoadTrades
    /// reads the file again.
    /// </summary>
    private void CloseTrades() { trades = null; tradePath = ""; tradeTick = 0; tradeRates.Clear(); tradePages.Clear(); economyPages.Clear(); paydayOnline.Clear(); }
    /// <summary>
    /// Also requires schema 1. The ledger is assigned before ReconcileVendors, and both the ledger
    /// and its path are cleared if reconciling throws, so the next call reloads.
    /// </summary>
    private void LoadVendors()
    {
        if (vendors is not null) return; string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
        string path = Path.Combine(Paths.ConfigPath, "VariantWeaver", "vendors-world-" + world + ".json");
        VendorState state = File.Exists(path) ? Transport.Parse<VendorState>(File.ReadAllText(path)) : new() { world = world };
        if (state is null || state.schema != 1 || state.world != world) throw new InvalidDataException("Vendor data could not be loaded. Keep the file and its backup.");
        VendorLedger ledger = new(state);
        vendors = ledger; vendorPath = path;
        try { ReconcileVendors(); }
        catch { vendors = null; vendorPath = ""; throw; }
    }
    /// <summary>
    /// Saves with the default cap of 64 MiB.
    /// </summary>
    private void SaveVendors() => WriteVendors(Transport.Json(vendors.State, false), 67108864);
    /// <summary>
    /// Uses the same write-temp, flush, then replace-with-backup sequence as the trade file, with a
    /// size cap set by the caller.
    /// </summary>
    private void WriteVendors(string data, int maximumBytes)
    {
        if (ContentTransfer.ByteCount(data) > maximumBytes) throw new InvalidOperationException("Vendor storage is full. Ask an admin to review it.");
        Directory.CreateDirectory(Path.GetDirectoryName(vendorPath)); string temporary = vendorPath + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new(stream)) { writer.Write(data); writer.Flush(); stream.Flush(true); }
        if (File.Exists(vendorPath)) File.Replace(temporary, vendorPath, vendorPath + ".bak"); else File.Move(temporary, vendorPath);
    }
    /// <summary>
    /// Snapshots the vendor state, applies the change and writes it. On any exception the ledger is
    /// rebuilt from the snapshot and the exception is rethrown.
    /// </summary>
    private void ChangeVendor(Action change, int maximumBytes = 67108864)
    {
        string before = Transport.Json(vendors.State, false);
        try { change(); WriteVendors(Transport.Json(vendors.State, false), maximumBytes); }
        catch { vendors = new(Transport.Parse<VendorState>(before)); throw; }
    }
}
