/*
 * Answers graph conditions about prop hunt and custom event rounds, serves the wallet economy
 * (viewing, admin adjustments, settings, PayDay, TaxMan, and currency item deposits and
 * withdrawals), runs timed PayDay and tax, binds saved grave move records to live grave objects,
 * and routes grave recovery requests. Economy requests pass a size check and a per-peer rate
 * limit, run one action, and then refresh the sender's view through ShowEconomy. Wallet changes go
 * through ChangeTrade or StageTrade on the shared trades state. Grave binding runs across many
 * ticks using the graveBinding fields. Grave moves and undos are refused until that binding
 * reports ready.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Returns false for node kinds it does not handle, so the caller can try other handlers.
        /// For every handled kind it completes the run and returns true, even when no round exists
        /// for node.reference; pass then stays false.
        /// </summary>
        bool EventCondition(Run run, Node node)
        {
            bool phase = node.kind == "IsPropHuntPhase" || node.kind == "IsPropHuntSeeker" || node.kind == "IsPropHuntJoined";
            bool custom = node.kind == "IsEventPhase" || node.kind == "IsEventJoined";
            if (!phase && !custom) return false;
            bool pass = false;
            if (phase && propHuntRounds.TryGetValue(node.reference, out PropHuntRound round))
            {
                // A member counts only when both peer and player match and the member has neither
                // left nor become a spectator.
                PropHuntMember member = round.members.Find(value => value.peer == run.peer && value.player == run.player && !value.left && !value.spectator);
                // IsPropHuntPhase compares the round phase with node.text. IsPropHuntSeeker needs
                // an active seeker while the round is Playing. IsPropHuntJoined needs an active
                // member while the round is Running or still in "Lobby".
                pass = node.kind == "IsPropHuntPhase" ? round.phase == node.text : node.kind == "IsPropHuntSeeker" ? member != null && member.seeker && round.Playing : member != null && (round.Running || round.phase == "Lobby");
            }
            if (custom && customEventRounds.TryGetValue(node.reference, out CustomEventRound customRound))
            {
                if (node.kind == "IsEventJoined") pass = (customRound.Running || customRound.state == "Lobby") && customRound.members.Any(value => value.peer == run.peer && value.player == run.player && !value.left && !value.spectator);
                else
                {
                    CustomEventDefinition definition = World.customEvents.Find(value => value.id == node.reference);
                    // While the round is "Active" and its phase index is inside the definition's
                    // phase list, the phase id is compared. Otherwise the state string itself is
                    // compared. For example, phase -1 or a missing definition compares state, so
                    // node.text "Active" would match.
                    pass = (customRound.state == "Active" && definition != null && customRound.phase >= 0 && customRound.phase < definition.phases.Count ? definition.phases[customRound.phase].id : customRound.state) == node.text;
                }
            }
            // The run resumes with false when the round is missing, rather than waiting on it.
            Engine.Complete(run.id, run.peer, pass);
            return true;
        }

        void CloseCustomEvents()
        {
            // Clears every custom event collection this class keeps, including pending hook claims
            // and requests.
            customEventRounds.Clear();
            customEventOutside.Clear();
            customEventHookClaims.Clear();
            customEventRequests.Clear();
        }

        void EnsureWalletAccount(Person actor)
        {
            WalletAccount account = trades.State.accounts.FirstOrDefault(candidate => candidate.owner == actor.identity);
            // Creates or renames the account only when it is missing or its name changed, so
            // repeated browsing does not cause a trade change each time.
            if (account == null || account.name != actor.name) ChangeTrade(() => trades.Account(actor.identity, actor.name));
        }

        EconomySettings EconomyConfig()
        {
            // Snapshots the config entries into the settings object that admins see and send back
            // to SetEconomyConfig.
            return new EconomySettings
            {
                enabled = p.EconomyEnabled.Value,
                label = p.EconomyLabel.Value,
                itemPrefab = p.EconomyItemPrefab.Value,
                itemValue = p.EconomyItemValue.Value,
                payday = p.EconomyPaydayEnabled.Value,
                paydayAmount = p.EconomyPaydayAmount.Value,
                paydayMinutes = p.EconomyPaydayMinutes.Value,
                tax = p.EconomyTaxEnabled.Value,
                taxPercent = p.EconomyTaxPercent.Value,
                taxMinutes = p.EconomyTaxMinutes.Value
            };
        }

        long CurrencyItemUnits()
        {
            // The text is parsed into minor units at the wallet's decimal count. Zero or negative
            // values are rejected, so callers never receive a non-positive unit value.
            long value = TradeMoney.Parse(p.EconomyItemValue.Value, trades.State.decimals);
            if (value <= 0) throw new InvalidOperationException("The server currency item value must be positive.");
            return value;
        }

        decimal TaxPercent(string text)
        {
            // Only a decimal point is allowed, so a sign, thousands separators or an exponent fail
            // to parse. "12.5" passes, "-1" fails to parse, and "100.5" fails the range check.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) || value < 0 || value > 100)
                throw new InvalidOperationException("TaxMan percent must be between 0 and 100.");
            return value;
        }

        void ShowEconomy(long peer)
        {
            Person person = TradePerson(peer);
            bool admin = Owner(peer);
            economyPages.TryGetValue(peer, out var request);
            // A peer with no stored entry gets the default tuple, whose search is null and whose
            // page is 0.
            string search = request.search ?? "";
            // Non-admins always get an empty list. For admins, the search matches owner or name
            // without regard to case, and an empty search matches every account.
            List<WalletAccount> filtered = admin
                ? trades.State.accounts.Where(account => account.owner.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || account.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList()
                : new List<WalletAccount>();
            // This is the index of the last page at 20 accounts per page. With 41 accounts, 40/20
            // gives 2, so pages 0 to 2. With none, -1/20 truncates to 0.
            int pageCount = Math.Max(0, (filtered.Count - 1) / 20);
            // The clamped page is stored back, so later refreshes start from a page that exists.
            int page = Math.Max(0, Math.Min(request.page, pageCount));
            economyPages[peer] = (page, search);
            long itemUnits = 0;
            // A bad item value does not stop the view; the unit value is shown as 0 instead.
            try { itemUnits = CurrencyItemUnits(); }
            catch { }
            p.Net.Reply(peer, new Packet
            {
                op = "economyView",
                json = Transport.Json(new EconomyView
                {
                    balanceMinor = trades.Account(person.identity, "").balanceMinor,
                    availableMinor = trades.Available(person.identity),
                    decimals = trades.State.decimals,
                    label = Limit(p.EconomyLabel.Value, 32),
                    itemPrefab = p.EconomyItemPrefab.Value,
                    itemUnitsMinor = itemUnits,
                    enabled = p.EconomyEnabled.Value,
                    payday = p.EconomyPaydayEnabled.Value,
                    tax = p.EconomyTaxEnabled.Value,
                    admin = admin,
                    accounts = filtered.Skip(page * 20).Take(20).ToList(),
                    accountCount = filtered.Count,
                    accountPage = page,
                    accountSearch = search,
                    settings = admin ? EconomyConfig() : null
                })
            });
        }

        void EconomyNotice(long peer, string message, bool error = false)
            => p.Net.Reply(peer, new Packet { op = "economyStatus", text = message, flag = error });

        void ReceiveEconomy(long peer, Packet packet)
        {
            try
            {
                LoadTrades();
                Person actor = TradePerson(peer);
                // Oversized fields are rejected before any action runs.
                if ((packet.json?.Length ?? 0) > 65536 || (packet.text?.Length ?? 0) > 64 || (packet.b?.Length ?? 0) > 256)
                    throw new InvalidOperationException("The economy request is too large.");
                // Allows one request per peer per 0.1 seconds. The stamp is written before the
                // action runs, so failed actions also count.
                if (tradeRates.TryGetValue(peer, out double prior) && Now - prior < 0.1) throw new InvalidOperationException("Please wait a moment.");
                tradeRates[peer] = Now;
                switch (packet.op)
                {
                    case "economyBrowse":
                        // Only stores the page (clamped to 0–500) and the trimmed search.
                        // ShowEconomy at the end clamps the page to the real account count.
                        economyPages[peer] = (Math.Max(0, Math.Min(packet.number, 500)), (packet.text ?? "").Trim());
                        EnsureWalletAccount(actor);
                        break;
                    case "economyAdjust":
                        if (!Owner(peer)) throw new InvalidOperationException("Only an admin can adjust a wallet.");
                        string account = packet.a;
                        // An empty account field targets the player connected as packet.peer.
                        if (account == "") account = TradePerson(packet.peer).identity;
                        // Adjustments apply only to wallets that already exist; none are created
                        // here.
                        if (!trades.State.accounts.Any(candidate => candidate.owner == account)) throw new InvalidOperationException("Choose an existing wallet account.");
                        string target = account;
                        ChangeTrade(() => trades.Adjust(target, TradeMoney.Parse(packet.text, trades.State.decimals)));
                        Record(actor.identity, "Wallet adjustment", target + " · " + packet.text);
                        // Refreshes the view of every connected person with the adjusted identity.
                        foreach (Person listener in People().Where(person => person.identity == target).ToArray()) ShowEconomy(listener.peer);
                        EconomyNotice(peer, "Wallet updated.");
                        break;
                    case "economySettings":
                        if (!Owner(peer)) throw new InvalidOperationException("Only an admin can change economy settings.");
                        SetEconomyConfig(Transport.Parse<EconomySettings>(packet.json));
                        EconomyNotice(peer, "Economy settings saved.");
                        break;
                    case "economyPayday":
                    case "economyTax":
                        if (!Owner(peer)) throw new InvalidOperationException("Only an admin can run PayDay or TaxMan.");
                        RequireEconomy();
                        // The settings string passed to RunEconomy holds the PayDay amount with its
                        // decimal count, or the tax percent, so a repeat request with the same
                        // settings can be recognised as already completed.
                        string settings = packet.op == "economyPayday" ? TradeMoney.Parse(p.EconomyPaydayAmount.Value, trades.State.decimals).ToString(CultureInfo.InvariantCulture) + ":" + trades.State.decimals : TaxPercent(p.EconomyTaxPercent.Value).ToString(CultureInfo.InvariantCulture);
                        bool applied = false;
                        // The token and settings let RunEconomy report false for a request it has
                        // already completed. The callback is PayOnline for PayDay and TaxAccounts
                        // for tax.
                        ChangeTrade(() => applied = trades.RunEconomy(packet.token, actor.identity, packet.op, settings, packet.op == "economyPayday" ? PayOnline : TaxAccounts));
                        EconomyNotice(peer, !applied ? "This economy request was already completed." : packet.op == "economyPayday" ? "PayDay paid online accounts." : "TaxMan applied to available balances.");
                        break;
                    case "economyDeposit":
                    {
                        RequireEconomy();
                        RequireCurrencyItem();
                        // A payload that parses to null is reported as a wrong item choice.
                        VendorItem deposit = Transport.Parse<VendorItem>(packet.json) ?? throw new InvalidOperationException("Choose an ordinary currency item stack.");
                        CheckVendorItem(deposit, false);
                        if (deposit.prefab != p.EconomyItemPrefab.Value) throw new InvalidOperationException("Choose the server's currency item.");
                        // The item's unit value is read when the staged closure runs, not at
                        // request time.
                        StageTrade(peer, () => trades.CurrencyDeposit(actor.identity, VendorCharacter(peer), packet.token, deposit, CurrencyItemUnits()));
                        break;
                    }
                    case "economyWithdraw":
                    {
                        RequireEconomy();
                        RequireCurrencyItem();
                        // Withdrawals are limited to 1 to 100000 items per request.
                        if (packet.number < 1 || packet.number > 100000) throw new InvalidOperationException("Choose between 1 and 100000 currency items.");
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(p.EconomyItemPrefab.Value);
                        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                        // The drop prefab is set on the item data before the stack is captured.
                        item.m_dropPrefab = prefab;
                        var withdrawal = VendorInventory.Capture(item, packet.number);
                        // The withdrawal is captured as an unplaced, unequipped stack.
                        withdrawal.gridX = withdrawal.gridY = -1;
                        withdrawal.equipped = false;
                        StageTrade(peer, () => trades.CurrencyWithdraw(actor.identity, VendorCharacter(peer), packet.token, withdrawal, CurrencyItemUnits()));
                        break;
                    }
                    default: throw new InvalidOperationException("Unknown economy action.");
                }
                // Every successful action ends with a refreshed view for the sender.
                ShowEconomy(peer);
            }
            catch (Exception ex)
            {
                // A failure is shown to the sender and logged. The refresh is attempted, and a
                // second failure during it is swallowed.
                EconomyNotice(peer, ex.GetBaseException().Message, true);
                p.LogWarning("Economy: " + ex.GetBaseException().Message);
                if (trades != null) try { ShowEconomy(peer); } catch { }
            }
        }

        void RequireCurrencyItem()
        {
            // An empty prefab means no exchange. The last call is made only for its exception when
            // the item value is not positive.
            if (string.IsNullOrWhiteSpace(p.EconomyItemPrefab.Value)) throw new InvalidOperationException("The server has no item currency exchange configured.");
            CheckVendorPayment(p.EconomyItemPrefab.Value);
            CurrencyItemUnits();
        }

        void SetEconomyConfig(EconomySettings settings)
        {
            // The label must be 1–32 characters. The prefab may be empty but no longer than 256.
            // Both intervals must be 1–10080 minutes.
            if (settings == null || settings.label == null || settings.label.Length is < 1 or > 32 || settings.itemPrefab == null || settings.itemPrefab.Length > 256
                || settings.paydayMinutes < 1 || settings.paydayMinutes > 10080 || settings.taxMinutes < 1 || settings.taxMinutes > 10080)
                throw new InvalidOperationException("Check the currency name and payment intervals.");
            // Every parse and check runs before any config value is written, so a rejected request
            // leaves all settings unchanged.
            long itemValue = TradeMoney.Parse(settings.itemValue, trades.State.decimals);
            long payday = TradeMoney.Parse(settings.paydayAmount, trades.State.decimals);
            if (itemValue <= 0 || payday < 0) throw new InvalidOperationException("Use a positive item value and a nonnegative PayDay amount.");
            TaxPercent(settings.taxPercent);
            if (settings.itemPrefab != "") CheckVendorPayment(settings.itemPrefab);
            p.EconomyEnabled.Value = settings.enabled;
            p.EconomyLabel.Value = settings.label;
            p.EconomyItemPrefab.Value = settings.itemPrefab;
            // Money values are stored reformatted from parsed minor units, not as the client sent
            // them.
            p.EconomyItemValue.Value = TradeMoney.Format(itemValue, trades.State.decimals);
            p.EconomyPaydayEnabled.Value = settings.payday;
            p.EconomyPaydayAmount.Value = TradeMoney.Format(payday, trades.State.decimals);
            p.EconomyPaydayMinutes.Value = settings.paydayMinutes;
            p.EconomyTaxEnabled.Value = settings.tax;
            // The tax percent is stored as the received text, which TaxPercent has already
            // accepted.
            p.EconomyTaxPercent.Value = settings.taxPercent;
            p.EconomyTaxMinutes.Value = settings.taxMinutes;
            p.Config.Save();
            // Turning the economy off removes wallet offers from every open trade session.
            if (!settings.enabled) ChangeTrade(() =>
            {
                foreach (TradeSession session in trades.OpenSessions)
                    trades.DisableWalletOffers(session);
            });
        }

        /// <summary>
        /// Manual PayDay for each connected person, skipping busy wallets.
        /// </summary>
        void PayOnline()
        {
            long amount = TradeMoney.Parse(p.EconomyPaydayAmount.Value, trades.State.decimals);
            if (amount < 0) throw new InvalidOperationException("PayDay amount cannot be negative.");
            foreach (Person person in People())
            {
                WalletAccount account = trades.Account(person.identity, person.name);
                if (trades.WalletBusy(person.identity)) continue;
                // The payment is capped so the balance stops at 9000000000000 minor units. For
                // example, a balance of 8999999999990 with an amount of 50 adds only 10.
                trades.Adjust(person.identity, Math.Min(amount, 9000000000000L - account.balanceMinor));
                // Resetting lastPayday makes the timed PayDay wait a full interval after a manual
                // one.
                account.lastPayday = Now;
            }
        }

        void TaxAccounts()
        {
            // Converts the percent into a fraction; for example, "12.5" becomes 0.125.
            decimal rate = TaxPercent(p.EconomyTaxPercent.Value) / 100;
            foreach (WalletAccount account in trades.State.accounts)
            {
                if (trades.WalletBusy(account.owner)) continue;
                // Only the available balance is taxed, rounded down. For example, 1001 available
                // at 0.125 gives 125.125, so 125 is due.
                long due = (long)decimal.Floor(trades.Available(account.owner) * rate);
                trades.Adjust(account.owner, -due);
            }
            // The tax time is stamped after the loop, even when busy wallets were skipped.
            trades.State.lastTax = Now;
        }

        void TickEconomy()
        {
            if (!p.EconomyEnabled.Value)
            {
                // Forgetting who was online means everyone is treated as a newcomer when the
                // economy is turned back on, so their PayDay clocks restart.
                paydayOnline.Clear();
                return;
            }
            List<Person> players = People();
            HashSet<string> connected = players.Select(person => person.identity).ToHashSet();
            // paydayOnline holds identities seen in earlier ticks. Players who left are dropped,
            // and players not yet in it are this tick's newcomers.
            paydayOnline.RemoveWhere(identity => !connected.Contains(identity));
            List<Person> newcomers = players.Where(person => !paydayOnline.Contains(person.identity)).ToList();
            // PayDay is due when some already-tracked player's account has waited the interval in
            // seconds. For example, 30 minutes is 1800 seconds.
            bool paydayDue = p.EconomyPaydayEnabled.Value && players.Any(person => trades.State.accounts.Any(account => account.owner == person.identity && paydayOnline.Contains(person.identity)
                && Now - account.lastPayday >= p.EconomyPaydayMinutes.Value * 60d));
            bool taxDue = p.EconomyTaxEnabled.Value && Now - trades.State.lastTax >= p.EconomyTaxMinutes.Value * 60d;
            // Skips the trade change entirely when there is nothing to stamp, pay or tax.
            if (newcomers.Count == 0 && !paydayDue && !taxDue) return;
            ChangeTrade(() =>
            {
                // Newcomers' clocks start now, so joining never pays at once. These stamps also
                // make the loop below skip them in this tick.
                foreach (Person newcomer in newcomers) trades.Account(newcomer.identity, newcomer.name).lastPayday = Now;
                if (paydayDue)
                {
                    long amount = TradeMoney.Parse(p.EconomyPaydayAmount.Value, trades.State.decimals);
                    if (amount < 0) throw new InvalidOperationException("PayDay amount cannot be negative.");
                    foreach (Person person in players)
                    {
                        WalletAccount account = trades.Account(person.identity, person.name);
                        // Each player is checked against their own clock, because paydayDue only
                        // says that at least one player is due.
                        if (Now - account.lastPayday < p.EconomyPaydayMinutes.Value * 60d || trades.WalletBusy(person.identity)) continue;
                        trades.Adjust(person.identity, Math.Min(amount, 9000000000000L - account.balanceMinor));
                        account.lastPayday = Now;
                    }
                }
                if (!taxDue) return;
                // The first time tax is due with no earlier stamp, it only starts the clock
                // instead of taxing at once.
                if (trades.State.lastTax == 0) trades.State.lastTax = Now;
                else TaxAccounts();
            });
            // Newcomers are added after the change, so this tick's due check treated them as new.
            foreach (Person newcomer in newcomers) paydayOnline.Add(newcomer.identity);
        }

        /// <summary>
        /// Binding runs as a state machine across calls. The first call collects records, later
        /// calls scan grave objects in steps, and then at most 16 records are bound per call. It
        /// returns true only on calls that scanned objects.
        /// </summary>
        bool TickGraveBindings()
        {
            if (graveBindingsReady) return false;
            if (!graveBindingsStarted)
            {
                graveBindingsStarted = true;
                // Records already marked unavailable seed the set of unavailable identities.
                foreach (GraveMoveRecord value in World.graveMoves.Where(value => value.status == "unavailable")) unavailableGraveIdentities.Add(value.nativeId ?? "");
                // Live records whose nativeId is not a 32-digit Guid in "N" format are marked
                // unavailable and never bound.
                foreach (GraveMoveRecord value in World.graveMoves.Where(value => value.status != "failed" && value.status != "unavailable" && !Guid.TryParseExact(value.nativeId, "N", out _)))
                {
                    value.status = "unavailable";
                    unavailableGraveIdentities.Add(value.nativeId ?? "");
                    dirty = true;
                }
                // Keeps one record per nativeId: the one with the latest of movedAt or undoneAt.
                graveBindingRecords = World.graveMoves.Where(value => value.status != "failed" && value.status != "unavailable" && Guid.TryParseExact(value.nativeId, "N", out _))
                    .GroupBy(value => value.nativeId, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.OrderByDescending(value => Math.Max(value.movedAt, value.undoneAt)).First(), StringComparer.Ordinal);
                // With nothing to bind, loading is finished immediately.
                if (graveBindingRecords.Count == 0)
                {
                    graveBindingsReady = true;
                    return false;
                }
                graveBindingAccounts = PlayerProfiles.VerifiedAccounts(World.identities);
            }
            if (graveBindingQueue != null)
            {
                // Limits binding work to 16 records per call; when the queue empties, the working
                // data is released.
                for (int processed = 0; processed < 16 && graveBindingQueue.Count > 0; processed++) BindSavedGrave(graveBindingQueue.Dequeue());
                if (graveBindingQueue.Count == 0)
                {
                    graveBindingsReady = true;
                    graveBindingCandidates.Clear();
                    duplicateGraveIdentities.Clear();
                    graveBindingRecords = null;
                    graveBindingAccounts = null;
                    graveBindingQueue = null;
                }
                return false;
            }
            graveBindingPrefab = GraveRecoveryNative.PrefabName();
            // If the grave prefab is not known yet, the scan is retried on a later call.
            if (graveBindingPrefab == "") return false;
            int prefabHash = StringExtensionMethods.GetStableHashCode(graveBindingPrefab);
            List<ZDO> objects = new List<ZDO>();
            // graveBindingIndex is the cursor that lets the scan resume on the next call; complete
            // is true once every object has been visited.
            bool complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(graveBindingPrefab, objects, ref graveBindingIndex);
            foreach (ZDO candidate in objects)
            {
                if (!GraveRecoveryNative.IsGrave(candidate, prefabHash)) continue;
                string marker = GraveRecoveryNative.Identity(candidate);
                if (!graveBindingRecords.ContainsKey(marker)) continue;
                // The same marker on two different objects is recorded as a duplicate, and that
                // marker is never bound.
                if (graveBindingCandidates.TryGetValue(marker, out ZDO existing))
                {
                    if (existing.m_uid != candidate.m_uid) duplicateGraveIdentities.Add(marker);
                }
                else graveBindingCandidates.Add(marker, candidate);
            }
            // The queue is built only after the full scan, so every candidate and duplicate is
            // known first.
            if (complete) graveBindingQueue = new Queue<string>(graveBindingRecords.Keys);
            return true;
        }

        void BindSavedGrave(string marker)
        {
            GraveMoveRecord latest = graveBindingRecords[marker];
            // A duplicate, missing or no-longer-grave object, or a rebind the rules refuse, marks
            // every non-failed record for the marker unavailable.
            if (duplicateGraveIdentities.Contains(marker) || !graveBindingCandidates.TryGetValue(marker, out ZDO grave) || !GraveRecoveryNative.IsGrave(grave)
                || !GraveRules.CanRebind(latest, GraveReferenceFor(grave, true, graveBindingAccounts), GraveRecoveryNative.ItemsHash(grave), out _))
            {
                unavailableGraveIdentities.Add(marker);
                foreach (GraveMoveRecord value in World.graveMoves.Where(value => value.nativeId == marker && value.status != "failed")) value.status = "unavailable";
                dirty = true;
                return;
            }
            grave = graveBindingCandidates[marker];
            unavailableGraveIdentities.Remove(marker);
            // Only records matching the latest record's owner character and death ticks take the
            // new object id. Notices must also match the current world.
            foreach (GraveMoveRecord value in World.graveMoves.Where(value => value.nativeId == marker && value.ownerCharacter == latest.ownerCharacter && value.deathTicks == latest.deathTicks))
            {
                value.zdoUser = grave.m_uid.UserID;
                value.zdoId = grave.m_uid.ID;
            }
            foreach (GraveRecoveryNotice notice in World.graveNotices.Where(value => value.nativeId == marker && value.ownerCharacter == latest.ownerCharacter && value.world == GraveRecoveryNative.WorldId()))
            {
                notice.zdoUser = grave.m_uid.UserID;
                notice.zdoId = grave.m_uid.ID;
            }
            dirty = true;
        }

        void ClearGraveBindings()
        {
            // Resets every binding stage, so the next tick starts over from record collection.
            graveBindingsStarted = false;
            graveBindingsReady = false;
            graveBindingIndex = 0;
            graveBindingPrefab = "";
            graveBindingRecords = null;
            graveBindingAccounts = null;
            graveBindingQueue = null;
            graveBindingCandidates.Clear();
            duplicateGraveIdentities.Clear();
            unavailableGraveIdentities.Clear();
        }

        /// <summary>
        /// Returns false only for ops not starting with "grave", leaving them to other handlers.
        /// Errors in grave ops are reported through GraveStatus, and true is still returned.
        /// </summary>
        internal bool GraveRecoveryRequest(long peer, Packet request)
        {
            if (request.op == null || !request.op.StartsWith("grave", StringComparison.Ordinal)) return false;
            try
            {
                GraveRules.Normalize(World);
                // These three ops are handled before the "players.graves" permission check.
                if (request.op == "graveMovePrepared")
                {
                    GravePrepared(peer, request);
                    return true;
                }
                if (request.op == "graveMoveOwned")
                {
                    GraveOwned(peer, request);
                    return true;
                }
                if (request.op == "graveNoticeAck")
                {
                    GraveNoticeAck(peer, request);
                    return true;
                }
                Demand(peer, "players.graves");
                // Moves and undos wait until saved bindings have finished loading.
                if (!graveBindingsReady && (request.op == "graveMove" || request.op == "graveUndo"))
                    throw new InvalidOperationException("Saved grave recoveries are still loading. Wait a moment before moving a grave.");
                // Other ops are limited to one per peer per 0.15 seconds. graveState is exempt and
                // does not update the stamp.
                if (request.op != "graveState" && graveRequestRates.TryGetValue(peer, out double priorRequest) && Now - priorRequest < 0.15)
                    throw new InvalidOperationException("Wait a moment before another grave request.");
                if (request.op != "graveState") graveRequestRates[peer] = Now;
                switch (request.op)
                {
                    case "graveScan":
                        StartGraveScan(peer, request);
                        break;
                    case "graveState":
                        GraveState(peer);
                        break;
                    case "graveMove":
                        StartGraveMove(peer, request, false);
                        break;
                    case "graveUndo":
                        StartGraveMove(peer, request, true);
                        break;
                    case "gravePointSave":
                        SaveGravePoint(peer, request);
                        break;
                    case "gravePointDelete":
                        DeleteGravePoint(peer, request);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown grave recovery action.");
                }
            }
            catch (Exception ex) { GraveStatus(peer, request.token, request.id, ex.GetBaseException().Message, true, false); }
            return true;
        }

        void StartGraveScan(long peer, Packet request)
        {
            // The token must be a 32-digit "N" Guid, because it becomes the scan's key.
            if (!Guid.TryParseExact(request.token, "N", out _)) throw new InvalidOperationException("Invalid grave scan request.");
            string prefab = GraveRecoveryNative.PrefabName();
            if (prefab == "" || ZDOMan.instance == null) throw new InvalidOperationException("Native graves are not ready yet.");
            // Each peer keeps at most one scan; older ones are removed before the limit of 8
            // running scans is checked.
            foreach (var value in graveScans.Where(pair => pair.Value.peer == peer).ToArray()) graveScans.Remove(value.Key);
            if (graveScans.Count >= 8) throw new InvalidOperationException("Other grave scans are still running. Retry shortly.");
            RememberIdentities();
            // Each scan records the prefab and its hash, the verified accounts, and an expiry 120
            // seconds from now.
            graveScans[request.token] = new GraveScan
            {
                peer = peer,
                identity = Identity(peer),
                token = request.token,
                prefab = prefab,
                prefabHash = StringExtensionMethods.GetStableHashCode(prefab),
                accounts = PlayerProfiles.VerifiedAccounts(World.identities),
                expires = Now + 120
            };
        }
    }
}
