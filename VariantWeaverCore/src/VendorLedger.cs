/*
 * Keeps an in-memory ledger of player vendor shops and of the two-phase item transfers that change
 * them, all held in one VendorState. Each change that moves items starts with a Reserve method. It
 * checks ownership, revision and limits, records a pending VendorTransfer listing the items the
 * player must give up or receive, and returns it. Acknowledge later commits or fails that transfer
 * once the caller reports what was actually taken from the inventory. While a transfer is pending,
 * its shop and its owner cannot start another, and direct shop edits are refused, so the revision
 * recorded at reservation still matches at acknowledgement. Finished transfers are compacted but
 * kept, so their ids and request fingerprints make retries return the earlier result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace VariantWeaver.Core
{
    /// <summary>
    /// Thread-safe vendor state machine. Callers provide validated snapshots of items and appearances;
    /// item movements are reserved first and committed or failed on acknowledgement.
    /// </summary>
    public sealed class VendorLedger
    {
        /// <summary>
        /// Several of these limits are also reused below as maximum string lengths: MaxShops (1024)
        /// for appearance values and error text, MaxEarnings (256) for owner, world and prefab
        /// names, MaxCustomDataEntries (128) for ids and display names, and MaxListings (64) for
        /// fingerprints, which are exactly 64 hex characters.
        /// </summary>
        public const int MaxShops = 1024;
        public const int MaxShopsPerOwner = 16;
        public const int MaxListings = 64;
        public const int MaxEarnings = 256;
        /// <summary>
        /// Bounds the removals and additions lists of a pending transfer when ValidateState checks
        /// them.
        /// </summary>
        public const int MaxTransferItems = 320;
        /// <summary>
        /// Counts every stored transfer, including committed and failed ones, because finished
        /// transfers are never removed from State here.
        /// </summary>
        public const int MaxTransfers = 100000;
        public const int MaxAmount = 100000;
        public const int MaxCustomDataEntries = 128;
        /// <summary>
        /// Custom data size is measured as the summed character length of all keys and values, so
        /// 65536 characters in total.
        /// </summary>
        public const int MaxCustomDataLength = 64 * 1024;

        public VendorState State { get; }

        public VendorLedger(VendorState state)
        {
            State = state ?? throw new ArgumentNullException("state");
            // Validation runs at once and throws InvalidOperationException at the first broken
            // rule; it also compacts any finished transfers in the loaded state.
            ValidateState();
        }

        /// <summary>
        /// Synchronized makes each marked instance method lock on this ledger, so multi-step checks
        /// and updates do not interleave. The result is the shop object stored in State, not a
        /// copy, and removed shops are still found; null when no id matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorShop FindShop(string id)
        {
            return State.shops.FirstOrDefault(s => s.id == id);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorTransfer FindTransfer(string id)
        {
            return State.transfers.FirstOrDefault(t => t.id == id);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<VendorTransfer> Pending(string owner)
        {
            // Reserve and ValidateState allow one pending transfer per owner, so for data that
            // passed them this list holds at most one entry.
            return State.transfers.Where(t => t.owner == owner && t.state == "pending").ToList();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool Busy(string shop)
        {
            // For a pending placement the shop id is the proposed one, which is not yet in
            // State.shops, so this also reports a not-yet-stored shop as busy.
            return State.transfers.Any(t => t.shop == shop && t.state == "pending");
        }

        /// <summary>
        /// Reserves placing a new vendor by consuming exactly one deed item. The new shop is built
        /// now with a fresh id but kept only as the transfer's proposedShop; Acknowledge stores it
        /// on success.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorTransfer ReservePlace(string owner, string ownerName, Npc npc, VendorItem deed, string id)
        {
            Text(owner, MaxEarnings, "owner");
            Text(ownerName, MaxCustomDataEntries, "owner name", true);
            ValidateNpc(npc);
            ValidateItem(deed);
            Require(deed.amount == 1, "Place one vendor deed at a time.");
            // The fingerprint covers the deed including its grid position and the whole appearance
            // except its ids. Shop "" and revision 0 are used because no shop exists yet, so a
            // retry with the same id and arguments returns the first transfer even after it
            // committed.
            string fp = Fingerprint("place", owner, "", 0, ownerName, NpcKey(npc), ItemKey(deed, true));
            VendorTransfer old = Existing(owner, id, fp);
            if (old != null) { return old; }
            var pending = State.transfers.Where(t => t.operation == "place" && t.state == "pending").ToList();
            // Pending placements count against both caps as if already placed, e.g. an owner with
            // 15 active shops and one pending placement is at 16 and is refused. Removed shops
            // still count toward MaxShops but not toward the owner's limit.
            Require(State.shops.Count + pending.Count < MaxShops, "The vendor archive is full. Ask an admin to review it.");
            Require(State.shops.Count(s => !s.removed && s.owner == owner)
                + pending.Count(t => t.owner == owner) < MaxShopsPerOwner, "The vendor limit has been reached.");
            var shop = new VendorShop { id = Id.New(), owner = owner, ownerName = ownerName, npc = Copy(npc), placed = true };
            // The NPC id is derived from the new shop id, replacing whatever id the caller's
            // appearance carried.
            shop.npc.id = "vendor_" + shop.id;
            // Revision 0 is recorded because the shop is not stored yet; Acknowledge uses
            // proposedShop for placements instead of looking the shop up by revision.
            var transfer = Reserve(owner, shop, 0, id, "place", fp);
            transfer.proposedShop = shop;
            // The deed is the only item that must be reported removed when this placement is
            // acknowledged.
            transfer.removals.Add(Copy(deed));
            return transfer;
        }

        /// <summary>
        /// Packs a vendor away or sets it out again; ReservePurchase requires placed to be true.
        /// The revision bump makes any client holding the old revision refresh before its next
        /// request.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorShop SetPlaced(string owner, string shop, long revision, bool placed)
        {
            var item = Owned(owner, shop, revision);
            RequireActive(item);
            // Refusing edits while a transfer is pending keeps the revision fixed until
            // Acknowledge, which re-fetches the shop by the revision recorded at reservation.
            Require(!Busy(shop), "This vendor has a transfer still finishing.");
            item.placed = placed;
            item.revision++;
            return item;
        }

        /// <summary>
        /// Adds a shop directly, with no transfer and no item consumed, under the same id, global
        /// and per-owner limits as ReservePlace. A null id gets a generated one, and the appearance
        /// is copied as given, including its npc.id.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorShop CreateShop(string owner, string ownerName, Npc npc, string id = null, bool placed = true)
        {
            Text(owner, MaxEarnings, "owner");
            Text(ownerName, MaxCustomDataEntries, "owner name", true);
            ValidateNpc(npc);
            id = id ?? Id.New();
            Text(id, MaxCustomDataEntries, "shop id");
            // Ids of removed shops are also rejected, because removed shops stay in State.shops.
            Require(FindShop(id) == null, "That vendor already exists.");
            var pending = State.transfers.Where(t => t.operation == "place" && t.state == "pending").ToList();
            Require(State.shops.Count + pending.Count < MaxShops, "The vendor archive is full. Ask an admin to review it.");
            Require(State.shops.Count(s => !s.removed && s.owner == owner) + pending.Count(t => t.owner == owner) < MaxShopsPerOwner,
                "The vendor limit has been reached.");
            var item = new VendorShop { id = id, owner = owner, ownerName = ownerName ?? "", npc = Copy(npc), placed = placed };
            State.shops.Add(item);
            return item;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorShop UpdateShop(string owner, string shop, long revision, Npc npc, bool placed)
        {
            // Replaces the whole appearance with a copy and sets placed, as a single revision
            // step.
            var item = Owned(owner, shop, revision);
            RequireActive(item);
            Require(!Busy(shop), "This vendor has a transfer still finishing.");
            ValidateNpc(npc);
            item.npc = Copy(npc);
            item.placed = placed;
            item.revision++;
            return item;
        }

        /// <summary>
        /// Soft removal: the shop stays stored with its listings and earnings, disabled and
        /// unplaced, stamped with who removed it and when. Stocking and purchases are refused
        /// afterwards, while withdraw and collect still work for the owner.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorShop RemoveShop(string shop, long revision, string admin, string adminName, long removedAt)
        {
            Text(admin, MaxEarnings, "removing admin");
            Text(adminName, MaxCustomDataEntries, "removing admin name", true);
            Require(removedAt > 0, "Invalid vendor removal time.");
            // Uses Current rather than Owned, so the admin is not compared with the shop's owner;
            // only the revision must match.
            var item = Current(shop, revision);
            RequireActive(item);
            Require(!Busy(shop), "This vendor has a transfer still finishing. Try removing it after the transfer completes.");
            item.removed = true;
            item.placed = false;
            // ValidateState requires a removed shop to be unplaced, with a non-blank removedBy and
            // a positive removedAt, which these assignments satisfy.
            item.npc.enabled = false;
            item.removedBy = admin;
            item.removedByName = adminName;
            item.removedAt = removedAt;
            item.revision++;
            return item;
        }

        /// <summary>
        /// Reserves moving an item from the owner's inventory onto a new listing at the given
        /// price. The listing gets its id now but is added to the shop only when Acknowledge
        /// confirms the item was removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorTransfer ReserveStock(string owner, string shop, long revision, string id, VendorItem item, string paymentPrefab, int paymentAmount)
        {
            ValidateItem(item);
            ValidatePayment(paymentPrefab, paymentAmount);
            string fp = Fingerprint("stock", owner, shop, revision, ItemKey(item, true), paymentPrefab, paymentAmount.ToString(CultureInfo.InvariantCulture));
            // Existing runs before Owned, so a retry of a committed request still returns that
            // transfer even though the commit raised the shop's revision and Owned would now
            // reject the old one.
            var old = Existing(owner, id, fp);
            if (old != null) { return old; }
            var target = Owned(owner, shop, revision);
            RequireActive(target);
            // Only committed listings are counted; Reserve's busy check means no other stock
            // reservation can be waiting on this shop.
            Require(target.listings.Count < MaxListings, "This vendor has no free listing slots.");
            VendorTransfer transfer = Reserve(owner, target, revision, id, "stock", fp);
            transfer.listing = new VendorListing { id = Id.New(), item = Copy(item), paymentPrefab = paymentPrefab, paymentAmount = paymentAmount };
            transfer.removals.Add(Copy(item));
            return transfer;
        }

        /// <summary>
        /// The buyer need not own the shop. The listed item goes into additions for the buyer, and
        /// the price is recorded so Acknowledge can check the payment actually taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorTransfer ReservePurchase(string buyer, string shop, long revision, string id, string listing)
        {
            string fp = Fingerprint("purchase", buyer, shop, revision, listing);
            var old = Existing(buyer, id, fp);
            if (old != null) { return old; }
            var target = Current(shop, revision);
            RequireActive(target);
            Require(target.placed, "This vendor is packed away.");
            VendorListing entry = target.listings.FirstOrDefault(l => l.id == listing);
            Require(entry != null, "That listing has already been sold or removed.");
            // A full earnings list blocks new sales until the owner collects.
            Require(target.earnings.Count < MaxEarnings, "The owner needs to collect this vendor's earnings first.");
            VendorTransfer transfer = Reserve(buyer, target, revision, id, "purchase", fp);
            transfer.listing = Copy(entry);
            transfer.paymentPrefab = entry.paymentPrefab;
            transfer.paymentAmount = entry.paymentAmount;
            // Number of separate payment stacks the shop can still store, e.g. with 250 earnings
            // entries the payment must arrive in at most 6 items; Acknowledge enforces this
            // together with the exact total.
            transfer.paymentSlots = MaxEarnings - target.earnings.Count;
            transfer.additions.Add(Copy(entry.item));
            return transfer;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorTransfer ReserveWithdraw(string owner, string shop, long revision, string id, string listing)
        {
            string fp = Fingerprint("withdraw", owner, shop, revision, listing);
            var old = Existing(owner, id, fp);
            if (old != null) { return old; }
            // There is no RequireActive here, so the owner can take stock back from a removed
            // vendor. Nothing leaves the inventory, so the acknowledgement must report no removed
            // items.
            var target = Owned(owner, shop, revision);
            VendorListing entry = target.listings.FirstOrDefault(l => l.id == listing);
            Require(entry != null, "That listing has already been sold or removed.");
            VendorTransfer transfer = Reserve(owner, target, revision, id, "withdraw", fp);
            transfer.listing = Copy(entry);
            transfer.additions.Add(Copy(entry.item));
            return transfer;
        }

        /// <summary>index -1 collects all earnings; otherwise one vendor earnings entry.</summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorTransfer ReserveCollect(string owner, string shop, long revision, string id, int earningsIndex = -1)
        {
            // The index is part of the fingerprint, so collecting all (-1) and collecting entry 0
            // under one transfer id are different requests and the second is rejected.
            string fp = Fingerprint("collect", owner, shop, revision, earningsIndex.ToString(CultureInfo.InvariantCulture));
            var old = Existing(owner, id, fp);
            if (old != null) { return old; }
            var target = Owned(owner, shop, revision);
            Require(target.earnings.Count > 0, "There are no earnings to collect.");
            // Valid indexes run from -1 to Count-1, e.g. with 3 entries only -1, 0, 1 and 2 pass.
            Require(earningsIndex >= -1 && earningsIndex < target.earnings.Count,
                "That earnings entry is no longer available.");
            VendorTransfer transfer = Reserve(owner, target, revision, id, "collect", fp);
            transfer.earningsIndex = earningsIndex;
            // Additions are copies of the earnings as they are now; because the shop stays busy at
            // this revision, Acknowledge removes the same entry by the same index.
            if (earningsIndex == -1) { transfer.additions.AddRange(target.earnings.Select(Copy)); }
            else { transfer.additions.Add(Copy(target.earnings[earningsIndex])); }
            return transfer;
        }

        /// <summary>
        /// Finishes a pending transfer. A transfer that is no longer pending is returned unchanged,
        /// so repeated acknowledgements have no further effect. On failure the shop is untouched;
        /// on success removedItems must match what the reservation asked for, then the change is
        /// applied and the revision bumped, except for placements.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VendorTransfer Acknowledge(string owner, string id, bool success,
            List<VendorItem> removedItems = null, string error = "")
        {
            var transfer = FindTransfer(id);
            // An unknown id and a transfer belonging to someone else raise the same error.
            Require(transfer != null && transfer.owner == owner, "Unknown vendor transfer.");
            if (transfer.state != "pending") { return transfer; }
            // Non-placement operations re-fetch the stored shop at the reserved revision, which
            // throws if it has gone or its revision moved.
            VendorShop live = transfer.operation == "place"
                ? transfer.proposedShop : Current(transfer.shop, transfer.expectedRevision);
            // Withdraw and collect are left out so the owner of a removed vendor can still finish
            // recovering items.
            if (transfer.operation == "stock" || transfer.operation == "purchase"
                || transfer.operation == "place")
            {
                RequireActive(live);
            }
            if (!success)
            {
                // The error text must be non-null and at most MaxShops (1024) characters.
                Text(error, MaxShops, "transfer error", true);
                transfer.state = "failed";
                transfer.error = error ?? "";
                // The failed transfer keeps its id and fingerprint, so retrying with the same id
                // returns this failed result; a new attempt needs a new id.
                Compact(transfer);
                return transfer;
            }
            removedItems = removedItems ?? new List<VendorItem>();
            ValidateItems(removedItems, MaxEarnings);
            // Earnings are copied first so that a payment rejected below leaves the live shop
            // unchanged.
            var newEarnings = live.earnings.Select(Copy).ToList();
            if (transfer.operation == "purchase")
            {
                // For purchases removedItems is the buyer's payment. E.g. price 100 with 250
                // existing earnings: stacks of 60 and 40 of the listed prefab pass (2 items, at
                // most 6, summing to 100), while 99 in total or any stack of another prefab fails.
                Require(removedItems.Count > 0 && removedItems.Count <= transfer.paymentSlots
                    && removedItems.All(i => i.prefab == transfer.paymentPrefab)
                    && removedItems.Sum(i => (long)i.amount) == transfer.paymentAmount,
                    "The payment receipt does not match this purchase.");
                newEarnings.AddRange(removedItems.Select(Copy));
                Require(newEarnings.Count <= MaxEarnings, "The vendor's earnings storage is full.");
            }
            else
            {
                // SameItems ignores position and equipped state and compares total amounts per
                // item kind, so for stock of 5 identical items, reported stacks of 3 and 2 match.
                // Withdraw and collect have no removals, so only an empty list matches.
                Require(SameItems(transfer.removals, removedItems), "The inventory receipt does not match this transfer.");
            }
            switch (transfer.operation)
            {
                case "place":
                    // Checked again here because a shop with this id could have been created
                    // directly since the reservation.
                    Require(FindShop(live.id) == null, "That vendor already exists.");
                    State.shops.Add(live);
                    transfer.proposedShop = null;
                    break;
                case "stock":
                    live.listings.Add(Copy(transfer.listing));
                    break;
                case "purchase":
                    // Exactly one listing must be removed; listing ids within a shop were unique
                    // when validated.
                    Require(live.listings.RemoveAll(l => l.id == transfer.listing.id) == 1, "The reserved listing is missing.");
                    live.earnings = newEarnings;
                    break;
                case "withdraw":
                    Require(live.listings.RemoveAll(l => l.id == transfer.listing.id) == 1, "The reserved listing is missing.");
                    break;
                case "collect":
                    // The index was range-checked at reservation and the earnings could not change
                    // since, because the shop's revision still matches.
                    if (transfer.earningsIndex == -1) { live.earnings.Clear(); }
                    else { live.earnings.RemoveAt(transfer.earningsIndex); }
                    break;
                default:
                    throw new InvalidOperationException("Unknown vendor transfer operation.");
            }
            // A newly placed shop keeps the revision it was built with.
            if (transfer.operation != "place") { live.revision++; }
            transfer.state = "committed";
            Compact(transfer);
            return transfer;
        }

        /// <summary>
        /// Leaves id, owner, world, shop, operation, fingerprint, state and error untouched, which
        /// is what Existing and the identity checks in ValidateState still need for a finished
        /// transfer.
        /// </summary>
        private static void Compact(VendorTransfer transfer)
        {
            // Keep enough explicit state to show what happened and prevent a completed id from
            // being reused, without ever retaining replayable item payloads forever.
            transfer.expectedRevision = 0;
            transfer.removals = new List<VendorItem>();
            transfer.additions = new List<VendorItem>();
            transfer.removedInventoryItems = new List<VendorItem>();
            transfer.paymentPrefab = "";
            transfer.paymentAmount = 0;
            transfer.paymentSlots = 0;
            transfer.earningsIndex = -1;
            transfer.listing = null;
            transfer.proposedShop = null;
        }

        /// <summary>
        /// Shared final step of every Reserve method: checks ids, allows one pending transfer per
        /// shop and per owner, and appends the new pending transfer. The caller fills in the
        /// payload afterwards, still under its own lock, so other ledger methods never see it half
        /// built.
        /// </summary>
        private VendorTransfer Reserve(string owner, VendorShop target, long revision, string id, string operation,
            string fingerprint)
        {
            Text(owner, MaxEarnings, "owner");
            Text(id, MaxCustomDataEntries, "transfer id");
            Require(!Busy(target.id), "This vendor has a transfer still finishing.");
            // The owner here is the requester, so a buyer with a pending purchase cannot start any
            // other transfer either.
            Require(!State.transfers.Any(t => t.owner == owner && t.state == "pending"),
                "Your previous vendor transfer is still finishing.");
            // Finished transfers are never dropped here, so once this cap is reached no further
            // reservation succeeds.
            Require(State.transfers.Count < MaxTransfers, "The vendor transaction archive is full.");
            var transfer = new VendorTransfer
            {
                id = id, world = State.world, owner = owner, shop = target.id, operation = operation,
                fingerprint = fingerprint, expectedRevision = revision
            };
            State.transfers.Add(transfer);
            return transfer;
        }

        /// <summary>
        /// Runs before any other check. Returns null for a new id, returns the earlier transfer in
        /// whatever state it is now for an exact repeat by the same owner, and throws for any other
        /// reuse of the id.
        /// </summary>
        private VendorTransfer Existing(string owner, string id, string fingerprint)
        {
            Text(id, MaxCustomDataEntries, "transfer id");
            var old = FindTransfer(id);
            if (old == null) { return null; }
            Require(old.owner == owner && old.fingerprint == fingerprint,
                "That transfer id has already been used for another request.");
            return old;
        }

        private VendorShop Current(string shop, long revision)
        {
            var item = FindShop(shop);
            Require(item != null, "That vendor no longer exists.");
            // Optimistic concurrency: the caller passes the revision it last saw. The range check
            // keeps revision between 1 and long.MaxValue - 1, so the later increment cannot
            // overflow.
            Require(item.revision == revision && revision > 0 && revision < long.MaxValue,
                "This vendor changed. Refresh it before trying again.");
            return item;
        }

        private VendorShop Owned(string owner, string shop, long revision)
        {
            var item = Current(shop, revision);
            // Existence and revision are checked before ownership, so a stale revision reports a
            // change rather than an ownership error.
            Require(item.owner == owner, "Only this vendor's owner can change it.");
            return item;
        }

        private static void RequireActive(VendorShop shop)
        {
            // Used for stocking, purchases, placements and direct edits, but not for withdraw or
            // collect.
            Require(!shop.removed, "An admin removed this vendor. Its owner can still recover the stock and earnings.");
        }

        /// <summary>
        /// Checks the entire state against the same limits the operations enforce and throws at the
        /// first violation. It also compacts every finished transfer, so it changes loaded data as
        /// well as checking it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ValidateState()
        {
            Require(State.schema == 1, "Unsupported vendor data version.");
            Text(State.world, MaxEarnings, "world");
            Require(State.shops != null && State.shops.Count <= MaxShops
                && State.transfers != null && State.transfers.Count <= MaxTransfers, "Invalid vendor storage.");
            var ids = new HashSet<string>();
            foreach (var shop in State.shops)
            {
                Require(shop != null, "Invalid vendor.");
                Text(shop.id, MaxCustomDataEntries, "shop id");
                Text(shop.owner, MaxEarnings, "owner");
                Text(shop.ownerName, MaxCustomDataEntries, "owner name", true);
                Text(shop.removedBy, MaxEarnings, "removing admin", true);
                Text(shop.removedByName, MaxCustomDataEntries, "removing admin name", true);
                // Only removed shops are constrained here: they must be unplaced, with a non-blank
                // removedBy and a positive removedAt.
                Require(!shop.removed || (!shop.placed && !string.IsNullOrWhiteSpace(shop.removedBy)
                    && shop.removedAt > 0), "Invalid removed vendor state.");
                // ids collects every stored shop id, removed ones included; transfers are checked
                // against it below.
                Require(ids.Add(shop.id) && shop.revision > 0 && shop.revision < long.MaxValue, "Invalid vendor identity or revision.");
                ValidateNpc(shop.npc);
                Require(shop.listings != null && shop.listings.Count <= MaxListings, "Invalid vendor listings.");
                var listingIds = new HashSet<string>();
                foreach (var listing in shop.listings)
                {
                    ValidateListing(listing);
                    Require(listingIds.Add(listing.id), "Duplicate vendor listing.");
                }
                ValidateItems(shop.earnings, MaxEarnings);
            }
            // Removed shops do not count toward an owner's limit, matching the Reserve and create
            // checks.
            Require(State.shops.Where(s => !s.removed).GroupBy(s => s.owner).All(g => g.Count() <= MaxShopsPerOwner),
                "Too many vendors for one owner.");

            var transferIds = new HashSet<string>();
            var busy = new HashSet<string>();
            var owners = new HashSet<string>();
            foreach (var transfer in State.transfers)
            {
                Require(transfer != null, "Invalid vendor transfer.");
                Text(transfer.id, MaxCustomDataEntries, "transfer id");
                Text(transfer.owner, MaxEarnings, "owner");
                // A SHA-256 fingerprint in hex is exactly 64 characters, the limit given here.
                Text(transfer.fingerprint, MaxListings, "request fingerprint");
                Text(transfer.error, MaxShops, "transfer error", true);
                Require(transferIds.Add(transfer.id) && transfer.world == State.world
                    && (ids.Contains(transfer.shop) || transfer.operation == "place"), "Invalid vendor transfer identity.");
                Require(transfer.state == "pending" || transfer.state == "committed" || transfer.state == "failed",
                    "Invalid vendor transfer state.");
                Require(transfer.operation == "stock" || transfer.operation == "purchase"
                    || transfer.operation == "withdraw" || transfer.operation == "collect"
                    || transfer.operation == "place", "Invalid vendor transfer operation.");
                // Finished transfers need only identity checks, and compacting them drops any
                // payload still stored with them.
                if (transfer.state != "pending") { Compact(transfer); continue; }
                ValidateItems(transfer.removals, MaxTransferItems);
                ValidateItems(transfer.additions, MaxTransferItems);
                ValidateItems(transfer.removedInventoryItems, MaxEarnings);
                if (transfer.operation == "stock" || transfer.operation == "purchase" || transfer.operation == "withdraw")
                { ValidateListing(transfer.listing); }
                if (transfer.operation == "purchase") { ValidatePayment(transfer.paymentPrefab, transfer.paymentAmount); }
                if (transfer.state == "pending")
                {
                    // The busy and owners sets allow one pending transfer per shop and per owner
                    // across the whole state, as Reserve does.
                    Require(busy.Add(transfer.shop) && owners.Add(transfer.owner), "Overlapping pending vendor transfers.");
                    if (transfer.operation == "place")
                    {
                        var proposed = transfer.proposedShop;
                        // A pending placement must look exactly as ReservePlace left it: an
                        // unstored, placed, empty shop at revision 1 for the transfer's owner,
                        // expected revision 0, one deed of amount 1 to remove and nothing to add.
                        Require(proposed != null && proposed.id == transfer.shop && proposed.owner == transfer.owner
                            && proposed.placed && !proposed.removed && proposed.revision == 1 && !ids.Contains(proposed.id)
                            && proposed.listings != null && proposed.listings.Count == 0
                            && proposed.earnings != null && proposed.earnings.Count == 0
                            && transfer.expectedRevision == 0 && transfer.removals.Count == 1
                            && transfer.removals[0].amount == 1 && transfer.additions.Count == 0,
                            "Invalid pending vendor placement.");
                        Text(proposed.id, MaxCustomDataEntries, "shop id");
                        Text(proposed.ownerName, MaxCustomDataEntries, "owner name", true);
                        ValidateNpc(proposed.npc);
                        continue;
                    }
                    // Throws if the stored shop's revision moved past the reserved one, because a
                    // busy shop cannot be edited.
                    var shop = Current(transfer.shop, transfer.expectedRevision);
                    if (transfer.operation == "stock" || transfer.operation == "purchase") { RequireActive(shop); }
                    if (transfer.operation == "purchase" || transfer.operation == "withdraw")
                    {
                        // The listing recorded at reservation must still be on the shop unchanged,
                        // compared without inventory position.
                        Require(shop.listings.Any(l => l.id == transfer.listing.id && SameListing(l, transfer.listing)),
                            "Invalid reserved vendor listing.");
                    }
                    // Purchases are made by buyers, so only the other operations require the
                    // transfer owner to own the shop.
                    if (transfer.operation != "purchase") { Require(shop.owner == transfer.owner, "Invalid vendor transfer owner."); }
                    ValidatePlan(transfer, shop);
                }
            }
            var pendingPlacements = State.transfers.Where(t => t.state == "pending" && t.operation == "place").ToList();
            // Pending placements are added to the counts as in ReservePlace, but tested with at
            // most rather than below the cap, because stored data may already sit at a limit.
            Require(State.shops.Count + pendingPlacements.Count <= MaxShops
                && pendingPlacements.GroupBy(t => t.owner).All(g =>
                    State.shops.Count(s => !s.removed && s.owner == g.Key) + g.Count() <= MaxShopsPerOwner),
                "Too many reserved vendors.");
        }

        /// <summary>
        /// Rebuilds what the transfer should move from the shop's current contents and compares it
        /// with the stored removals and additions: stock gives the listing item to the vendor,
        /// purchase and withdraw return the listed item, and collect returns one or all earnings.
        /// </summary>
        private static void ValidatePlan(VendorTransfer transfer, VendorShop shop)
        {
            var givenToVendor = new List<VendorItem>();
            var returnedToPlayer = new List<VendorItem>();
            if (transfer.operation == "stock")
            {
                Require(shop.listings.Count < MaxListings && shop.listings.All(l => l.id != transfer.listing.id),
                    "Invalid pending stock listing.");
                givenToVendor.Add(transfer.listing.item);
            }
            if (transfer.operation == "purchase" || transfer.operation == "withdraw")
            { returnedToPlayer.Add(transfer.listing.item); }
            if (transfer.operation == "purchase")
            {
                // Payment slots must still fit the shop's free earnings space, e.g. 250 entries
                // leaves at most 6.
                Require(transfer.paymentPrefab == transfer.listing.paymentPrefab
                    && transfer.paymentAmount == transfer.listing.paymentAmount
                    && transfer.paymentSlots > 0 && transfer.paymentSlots <= MaxEarnings - shop.earnings.Count,
                    "Invalid pending purchase price or capacity.");
            }
            if (transfer.operation == "collect")
            {
                Require(transfer.earningsIndex >= -1 && transfer.earningsIndex < shop.earnings.Count,
                    "Invalid pending earnings selection.");
                if (transfer.earningsIndex == -1) { returnedToPlayer.AddRange(shop.earnings); }
                else { returnedToPlayer.Add(shop.earnings[transfer.earningsIndex]); }
            }
            Require(SameItems(givenToVendor, transfer.removals) && SameItems(returnedToPlayer, transfer.additions),
                "Invalid pending inventory transfer.");
        }

        /// <summary>
        /// Public and static, so it takes no lock. Grid positions run from -1 to 1023, and amount
        /// and quality run from 1 to 100000.
        /// </summary>
        public static void ValidateItem(VendorItem item)
        {
            Require(item != null, "Missing vendor item.");
            Text(item.prefab, MaxEarnings, "item prefab");
            Text(item.crafterName, MaxEarnings, "crafter name", true);
            Require(item.amount >= 1 && item.amount <= MaxAmount && item.quality >= 1 && item.quality <= MaxAmount
                && item.variant >= 0 && item.variant <= MaxAmount && item.worldLevel >= 0 && item.worldLevel <= MaxAmount
                && !float.IsNaN(item.durability) && !float.IsInfinity(item.durability) && item.durability >= 0,
                "Invalid vendor item state.");
            Require(item.gridX >= -1 && item.gridY >= -1 && item.gridX < MaxShops && item.gridY < MaxShops,
                "Invalid item inventory position.");
            Require(item.customData != null && item.customData.Count <= MaxCustomDataEntries, "Invalid item custom data.");
            long bytes = 0;
            foreach (var pair in item.customData)
            {
                Require(pair.Key != null && pair.Value != null, "Invalid item custom data.");
                // Summed as a long of character lengths; the 128-entry cap and this 65536 total
                // bound each item's custom data.
                bytes += pair.Key.Length + pair.Value.Length;
            }
            Require(bytes <= MaxCustomDataLength, "Item custom data is too large.");
        }

        private static void ValidateListing(VendorListing listing)
        {
            Require(listing != null, "Missing vendor listing.");
            Text(listing.id, MaxCustomDataEntries, "listing id");
            ValidateItem(listing.item);
            ValidatePayment(listing.paymentPrefab, listing.paymentAmount);
        }
        private static void ValidateItems(List<VendorItem> items, int limit)
        {
            // A null list fails here rather than later when the items are enumerated.
            Require(items != null && items.Count <= limit, "Too many items in this vendor transfer.");
            foreach (var item in items) { ValidateItem(item); }
        }
        private static void ValidatePayment(string prefab, int amount)
        {
            Text(prefab, MaxEarnings, "payment prefab");
            // The message's range matches MaxAmount.
            Require(amount >= 1 && amount <= MaxAmount, "The payment amount must be between 1 and 100000.");
        }
        private static void ValidateNpc(Npc npc)
        {
            Require(npc != null, "Missing vendor appearance.");
            // Appearance strings may be empty but not null, and each is at most 1024 characters.
            foreach (string value in new[] { npc.id, npc.name, npc.title, npc.graph, npc.hair, npc.beard, npc.chest,
                npc.legs, npc.helmet, npc.cape, npc.left, npc.right, npc.pose, npc.greeting })
            { Text(value, MaxShops, "appearance value", true); }
            // Scale must lie from 0.1 to 10; vectors and floats must be finite.
            Require(npc.position.Finite && npc.skin.Finite && npc.hairColor.Finite && !float.IsNaN(npc.yaw)
                && !float.IsInfinity(npc.yaw) && !float.IsNaN(npc.scale) && !float.IsInfinity(npc.scale)
                && npc.scale >= 0.1f && npc.scale <= 10, "Invalid vendor appearance or position.");
            // At most 128 patrol points, each finite.
            Require(npc.patrol != null && npc.patrol.Count <= MaxCustomDataEntries
                && npc.patrol.All(p => p.Finite), "Invalid vendor patrol.");
            Require(new[] { npc.patrolSpeed, npc.patrolWait, npc.greetRadius, npc.greetCooldown }.All(v =>
                !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0 && v <= 100000), "Invalid vendor movement or greeting.");
        }
        private static bool SameListing(VendorListing a, VendorListing b)
        {
            // Compares the item with its amount but without grid position or equipped state, so
            // the same stock moved within an inventory still matches.
            return a.id == b.id && a.paymentPrefab == b.paymentPrefab && a.paymentAmount == b.paymentAmount
                && ItemKey(a.item, false, true) == ItemKey(b.item, false, true);
        }
        private static bool SameItems(List<VendorItem> a, List<VendorItem> b)
        {
            // A null list on either side counts as a mismatch, while two empty lists match.
            if (a == null || b == null) { return false; }
            // Amounts are summed per item kind as long, so the lists match when each kind has the
            // same total, regardless of how it is split into stacks.
            var left = a.GroupBy(i => ItemKey(i, false, false)).ToDictionary(g => g.Key, g => g.Sum(i => (long)i.amount));
            var right = b.GroupBy(i => ItemKey(i, false, false)).ToDictionary(g => g.Key, g => g.Sum(i => (long)i.amount));
            return left.Count == right.Count && left.All(p => right.TryGetValue(p.Key, out long amount) && amount == p.Value);
        }

        private static void Text(string value, int max, string name, bool empty = false)
        {
            // Null always fails, blank text fails unless empty is allowed, and length is counted
            // in characters.
            Require(value != null && value.Length <= max && (empty || !string.IsNullOrWhiteSpace(value)),
                "Invalid vendor " + name + ".");
        }
        private static void Require(bool condition, string message)
        {
            // Every rule failure becomes an InvalidOperationException carrying a player-facing
            // message.
            if (!condition) { throw new InvalidOperationException(message); }
        }
        private static string Fingerprint(string operation, string owner, string shop, long revision, params string[] payload)
        {
            var builder = new StringBuilder();
            // Fields are length-prefixed before hashing, so the concatenation is unambiguous; the
            // SHA-256 digest is returned as 64 lowercase hex characters.
            foreach (string value in new[] { operation, owner, shop, revision.ToString(CultureInfo.InvariantCulture) }.Concat(payload))
            { Append(builder, value); }
            using (SHA256 hash = SHA256.Create())
            { return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", "").ToLowerInvariant(); }
        }
        private static string ItemKey(VendorItem item, bool location, bool amount = true)
        {
            var builder = new StringBuilder();
            // Each field is length-prefixed, so "ab" then "c" gives "2:ab1:c" while "a" then "bc"
            // gives "1:a2:bc". Excluded fields become empty strings but keep their place, and
            // durability uses round-trip formatting so equal floats give equal text.
            foreach (string value in new[] {
                item.prefab, amount ? item.amount.ToString(CultureInfo.InvariantCulture) : "",
                item.quality.ToString(CultureInfo.InvariantCulture), item.variant.ToString(CultureInfo.InvariantCulture),
                item.durability.ToString("R", CultureInfo.InvariantCulture), item.crafterId.ToString(CultureInfo.InvariantCulture),
                item.crafterName, item.worldLevel.ToString(CultureInfo.InvariantCulture), item.pickedUp.ToString(),
                item.cheated.ToString(), location ? item.gridX.ToString(CultureInfo.InvariantCulture) : "",
                location ? item.gridY.ToString(CultureInfo.InvariantCulture) : "", location ? item.equipped.ToString() : ""
            }) { Append(builder, value); }
            // Custom data is sorted by ordinal key order, so dictionary enumeration order cannot
            // change the key.
            foreach (var pair in item.customData.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                Append(builder, pair.Key);
                Append(builder, pair.Value);
            }
            return builder.ToString();
        }
        private static void Append(StringBuilder builder, string value)
        {
            // Null is written like an empty string, so the two produce the same key.
            value = value ?? "";
            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
        }
        /// <summary>
        /// Leaves out npc.id, zdoUser and zdoId; patrol points are included in order, so reordering
        /// them gives a different key.
        /// </summary>
        private static string NpcKey(Npc npc)
        {
            var b = new StringBuilder();
            foreach (string value in new[] { npc.name, npc.title, npc.graph, npc.hair, npc.beard, npc.chest, npc.legs,
                npc.helmet, npc.cape, npc.left, npc.right, npc.pose, npc.greeting })
            { Append(b, value); }
            foreach (float value in new[] { npc.position.x, npc.position.y, npc.position.z, npc.skin.x, npc.skin.y,
                npc.skin.z, npc.hairColor.x, npc.hairColor.y, npc.hairColor.z, npc.yaw, npc.scale, npc.patrolSpeed,
                npc.patrolWait, npc.greetRadius, npc.greetCooldown })
            { Append(b, value.ToString("R", CultureInfo.InvariantCulture)); }
            Append(b, npc.model.ToString(CultureInfo.InvariantCulture));
            Append(b, npc.enabled.ToString());
            foreach (var point in npc.patrol)
            { foreach (float value in new[] { point.x, point.y, point.z }) { Append(b, value.ToString("R", CultureInfo.InvariantCulture)); } }
            return b.ToString();
        }
        public static VendorItem Copy(VendorItem item)
        {
            return new VendorItem
            {
                prefab = item.prefab, amount = item.amount, quality = item.quality, variant = item.variant,
                durability = item.durability, crafterId = item.crafterId, crafterName = item.crafterName,
                worldLevel = item.worldLevel, gridX = item.gridX, gridY = item.gridY, equipped = item.equipped,
                pickedUp = item.pickedUp, cheated = item.cheated,
                customData = new Dictionary<string, string>(item.customData)
            };
        }
        private static VendorListing Copy(VendorListing listing)
        {
            return new VendorListing
            {
                id = listing.id, item = Copy(listing.item), paymentPrefab = listing.paymentPrefab,
                paymentAmount = listing.paymentAmount
            };
        }
        public static Npc Copy(Npc npc)
        {
            return new Npc
            {
                id = npc.id, name = npc.name, title = npc.title, graph = npc.graph, hair = npc.hair, beard = npc.beard,
                chest = npc.chest, legs = npc.legs, helmet = npc.helmet, cape = npc.cape, left = npc.left,
                right = npc.right, pose = npc.pose, position = npc.position, skin = npc.skin, hairColor = npc.hairColor,
                yaw = npc.yaw, scale = npc.scale, model = npc.model, enabled = npc.enabled, zdoUser = npc.zdoUser,
                zdoId = npc.zdoId, patrol = new List<Vec>(npc.patrol), patrolSpeed = npc.patrolSpeed,
                patrolWait = npc.patrolWait, greetRadius = npc.greetRadius, greetCooldown = npc.greetCooldown,
                greeting = npc.greeting
            };
        }
    }
}
