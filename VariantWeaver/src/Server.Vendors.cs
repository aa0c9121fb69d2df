/*
 * Serves player-vendor requests on the server. ReceiveVendor rate-limits and size-checks each
 * incoming vendor packet, then dispatches it by op to browsing, placing, buying, stocking,
 * withdrawing, collecting earnings, packing, restyling or removing. Item-moving actions go through
 * StageVendor, which reserves a transfer in the vendor ledger inside ChangeVendor and sends it to
 * the client. The client answers with a vendorResult receipt that CompleteVendorReceipt
 * acknowledges. When a server-side character save is required, the receipt first waits in
 * vendorSaveWaits until FinishVendorSaves, polled from TickVendors, sees it confirmed. SyncVendor
 * and ReconcileVendors keep world NPC objects matched to shop records, and WalletGraphEffect runs
 * wallet nodes for the graph engine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Resolves the player ID that vendor transfers are bound to. Peer 0 stands for the local
        /// player, who yields 0 when absent. Other peers prefer the player ID stored on their
        /// character ZDO and fall back to the peer's own m_playerID when that ZDO is missing. A
        /// result of 0 means the character is not ready, and StageVendor refuses on it.
        /// </summary>
        private long VendorCharacter(long peer)
        {
            if (peer == 0) return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
            var character = ZNet.instance.GetPeer(peer);
            if (character == null) return 0;
            var zdo = ZDOMan.instance.GetZDO(character.m_characterID);
            return zdo?.GetLong(ZDOVars.s_playerID, character.m_playerID) ?? character.m_playerID;
        }

        /// <summary>
        /// Every vendor status message, success or failure, travels as a "vendorStatus" reply; the
        /// flag field carries whether it is an error.
        /// </summary>
        private void VendorNotice(long peer, string message, bool error = false)
        {
            p.Net.Reply(peer, new Packet { op = "vendorStatus", text = message, flag = error });
        }

        /// <summary>
        /// Looks up a shop for management. It passes when the requester's identity is the shop
        /// owner or Owner(peer) holds. It does not check that vendors are enabled or that the
        /// player is nearby; callers add RequireVendorEnabled where trading rules apply.
        /// </summary>
        private VendorShop ManagedVendor(long peer, string id)
        {
            var shop = vendors.FindShop(id) ?? throw new InvalidOperationException("That vendor no longer exists.");
            if (shop.owner != Identity(peer) && !Owner(peer))
                throw new InvalidOperationException("Only the owner or an admin can manage this vendor.");
            return shop;
        }

        private void RequireVendorEnabled()
        {
            if (!p.VendorsEnabled.Value) throw new InvalidOperationException(
                "Player vendors are disabled. Owners can still recover their stock and earnings.");
        }

        /// <summary>
        /// Trading requires the shop to be placed, not removed, and within a squared distance of
        /// 100 of the player. For example, an offset of (8, 6) gives 64 + 36 = 100, which is still
        /// allowed, while (8, 7) gives 113 and is refused.
        /// </summary>
        private void RequireVendorNear(long peer, VendorShop shop)
        {
            var target = People().Find(x => x.peer == peer)
                ?? throw new InvalidOperationException("Your player is not ready.");
            if (shop.removed || !shop.placed ||
                target.position.DistanceSquared(shop.npc.position) > 100)
                throw new InvalidOperationException("Move closer to this vendor to trade.");
        }

        /// <summary>
        /// Entry point for every vendor packet. All failures surface as a vendorStatus error to the
        /// sender and a log warning, so no branch needs its own reporting.
        /// </summary>
        private void ReceiveVendor(long peer, Packet packet)
        {
            try
            {
                // Vendor and trade state are loaded before any branch runs, so every check below
                // reads the current ledgers.
                LoadVendors(); LoadTrades(); Person actor = TradePerson(peer);
                // Receipts have their own gate so a burst of finished transfers is not refused as
                // repeated actions.
                if (packet.op == "vendorResult")
                {
                    if (!vendorReceiptRates.Allow(peer, packet.id, Now)) throw new InvalidOperationException("Please wait a moment.");
                    CompleteVendor(peer, actor, packet);
                    return;
                }
                // Ordinary actions are rate-limited per op name, whereas receipts above are
                // limited per transfer ID.
                if (!vendorRates.Allow(peer, packet.op, Now)) throw new InvalidOperationException("Please wait a moment.");
                // Caps the JSON payload at 65536 characters and the short b field at 64 before
                // anything parses them.
                if ((packet.json?.Length ?? 0) > 65536 || (packet.b?.Length ?? 0) > 64) throw new InvalidOperationException("The vendor request is too large.");
                switch (packet.op)
                {
                    // The request to include removed shops is honoured only when Owner(peer) is
                    // true; other players always get the filtered list.
                    case "vendorBrowse": ListVendors(peer, packet.flag && Owner(peer)); return;
                    // Opening goes through ShowVendor, which applies the distance rule to anyone
                    // who is neither the shop owner nor an admin.
                    case "vendorOpen": ShowVendor(peer, vendors.FindShop(packet.id) ?? throw new InvalidOperationException("That vendor no longer exists.")); return;
                    // Resends each transfer still open for this identity and current character, so
                    // a reconnecting client can finish or acknowledge it.
                    case "vendorResume": foreach (var transfer in PendingVendorTransfers(peer)) SendVendorTransfer(peer, transfer); return;
                    case "vendorPlace": PlaceVendor(peer, actor, packet); return;
                    case "vendorBuy":
                    {
                        RequireVendorEnabled();
                        var shop = vendors.FindShop(packet.id) ?? throw new InvalidOperationException("That vendor no longer exists.");
                        RequireVendorNear(peer, shop);
                        // The request token is validated by RequestId only when the reservation
                        // lambda runs inside StageVendor's ChangeVendor call.
                        StageVendor(peer, () => vendors.ReservePurchase(actor.identity, shop.id, (long)packet.value, RequestId(packet), packet.b));
                        return;
                    }
                    case "vendorDeposit":
                    {
                        RequireVendorEnabled();
                        var shop = ManagedVendor(peer, packet.id);
                        // Every listing check runs here, before the reservation is staged: the
                        // item stack, the payment prefab, the price between 1 and
                        // VendorPriceLimit, and a free listing slot.
                        var listing = Transport.Parse<VendorListing>(packet.json) ?? throw new InvalidOperationException("Choose an inventory stack.");
                        CheckVendorItem(listing.item, false); CheckVendorPayment(listing.paymentPrefab);
                        if (listing.paymentAmount < 1 || listing.paymentAmount > p.VendorPriceLimit.Value) throw new InvalidOperationException("The asking price must be between 1 and " + p.VendorPriceLimit.Value + ".");
                        if (shop.listings.Count >= p.VendorListings.Value) throw new InvalidOperationException("This vendor has no free listing slots.");
                        StageVendor(peer, () => vendors.ReserveStock(actor.identity, shop.id, (long)packet.value, RequestId(packet), listing.item, listing.paymentPrefab, listing.paymentAmount));
                        return;
                    }
                    // Withdrawing stock and collecting earnings stay open while vendors are
                    // disabled, so owners can always recover what they stored.
                    case "vendorWithdraw":
                        // Unlike buying and depositing, these two actions skip ManagedVendor and
                        // pass the requester's identity straight to the ledger reservation.
                        StageVendor(peer, () => vendors.ReserveWithdraw(actor.identity, packet.id, (long)packet.value, RequestId(packet), packet.b));
                        return;
                    case "vendorEarnings":
                        // EarningsIndex turns b into one earnings position, or -1 when b is empty
                        // or "all".
                        StageVendor(peer, () => vendors.ReserveCollect(actor.identity, packet.id, (long)packet.value, RequestId(packet), EarningsIndex(packet.b)));
                        return;
                    case "vendorPack":
                    {
                        var shop = ManagedVendor(peer, packet.id);
                        // Packing only clears the placed flag in the ledger. SyncVendor then
                        // disables the NPC, and stock and earnings stay with the shop.
                        ChangeVendor(() => vendors.SetPlaced(shop.owner, shop.id, (long)packet.value, false));
                        SyncVendor(shop); ShowVendor(peer, shop);
                        VendorNotice(peer, "Vendor packed. Place it again from My Vendors.");
                        return;
                    }
                    case "vendorAppearance":
                    {
                        RequireVendorEnabled();
                        var shop = ManagedVendor(peer, packet.id);
                        var look = Transport.Parse<Npc>(packet.json) ?? throw new InvalidOperationException("Missing vendor appearance.");
                        // Builds a JSON round-trip copy of the stored NPC, so the edits below do
                        // not touch the ledger record until UpdateShop commits them.
                        var n = Transport.Parse<Npc>(Transport.Json(shop.npc, false));
                        // A blank name keeps the current name, but a blank title clears it,
                        // because the fallbacks differ ("" for the title).
                        n.name = VendorLabel(look.name, 64, n.name); n.title = VendorLabel(look.title, 80, "");
                        // Any model value other than 1 becomes 0, so only two body models are
                        // possible.
                        n.model = look.model == 1 ? 1 : 0;
                        n.hair = VendorStyle(look.hair, true, n.hair); n.beard = VendorStyle(look.beard, false, n.beard);
                        n.skin = VendorColor(look.skin); n.hairColor = VendorColor(look.hairColor);
                        n.helmet = VendorOutfit(look.helmet, n.helmet, "helmet", ItemDrop.ItemData.ItemType.Helmet);
                        n.chest = VendorOutfit(look.chest, n.chest, "chest", ItemDrop.ItemData.ItemType.Chest);
                        n.legs = VendorOutfit(look.legs, n.legs, "legs", ItemDrop.ItemData.ItemType.Legs);
                        n.cape = VendorOutfit(look.cape, n.cape, "cape", ItemDrop.ItemData.ItemType.Shoulder);
                        n.left = VendorOutfit(look.left, n.left, "left hand", ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Torch);
                        n.right = VendorOutfit(look.right, n.right, "right hand", ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch);
                        n.pose = VendorPose(look.pose, n.pose);
                        // Saves the sanitized copy with the shop's current placed state, so
                        // restyling never packs or places the vendor.
                        ChangeVendor(() => vendors.UpdateShop(shop.owner, shop.id, (long)packet.value, n, shop.placed));
                        // Looks the shop up again so that syncing and the view both use the
                        // ledger's state after the update.
                        SyncVendor(vendors.FindShop(shop.id)); ShowVendor(peer, vendors.FindShop(shop.id));
                        VendorNotice(peer, "Appearance saved.");
                        return;
                    }
                    case "vendorRemove":
                    {
                        // Removal is limited to Owner(peer), not shop owners; the shop's stored
                        // stock and earnings are kept, per the notice below.
                        if (!Owner(peer)) throw new InvalidOperationException("Only an admin can remove a vendor.");
                        var shop = vendors.FindShop(packet.id) ?? throw new InvalidOperationException("That vendor no longer exists.");
                        // The removal records who removed the shop and when, with the time in Unix
                        // seconds.
                        ChangeVendor(() => vendors.RemoveShop(shop.id, (long)packet.value, actor.identity, actor.name, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                        SyncVendor(shop);
                        // Writes a "Vendor removed" record naming the remover, the vendor name and
                        // the shop owner.
                        Record(actor.identity, "Vendor removed", shop.npc.name + " · " + shop.ownerName, shop.owner, shop.ownerName);
                        ListVendors(peer, packet.flag); ShowVendor(peer, shop);
                        VendorNotice(peer, "Vendor removed. Its stock and earnings stay stored for the owner.");
                        return;
                    }
                    default: throw new InvalidOperationException("Unknown vendor action.");
                }
            }
            catch (Exception error)
            {
                // GetBaseException unwraps wrapped failures, such as those from reflection calls,
                // so the player sees the innermost message.
                VendorNotice(peer, error.GetBaseException().Message, true);
                p.LogWarning("Vendor: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Sends the shop view. The shop owner and Owner(peer) count as admins here and may view
        /// from any distance. Buyers must be nearby and receive a copy with the earnings cleared
        /// and the owner ID blanked. Field a tells the client whether the viewer is "owner",
        /// "admin" or "buyer"; b is "admin" only for Owner(peer), even when the viewer is the shop
        /// owner.
        /// </summary>
        private void ShowVendor(long peer, VendorShop shop)
        {
            bool admin = shop.owner == Identity(peer) || Owner(peer);
            if (!admin) RequireVendorNear(peer, shop);
            var public_ = Transport.Parse<VendorShop>(Transport.Json(shop, false));
            if (!admin) { public_.earnings.Clear(); public_.owner = ""; }
            p.Net.Reply(peer, new Packet
            {
                op = "vendorView", id = shop.id,
                flag = admin,
                a = shop.owner == Identity(peer) ? "owner" : admin ? "admin" : "buyer",
                b = Owner(peer) ? "admin" : "", json = Transport.Json(public_, false)
            });
        }

        /// <summary>
        /// Builds the "My Vendors" list. Admins see every shop that is not removed, plus removed
        /// ones when includeRemoved is set. Other players see only their own shops, and a removed
        /// one stays visible while it still holds listings or earnings, so it can be emptied. The
        /// summaries carry no listings or earnings. Placement listings for the viewer's character
        /// travel in field a.
        /// </summary>
        private void ListVendors(long peer, bool includeRemoved = false)
        {
            bool admin = Owner(peer);
            string identity = Identity(peer);
            var shops = vendors.State.shops.Where(
                s => admin ? (!s.removed || includeRemoved)
                           : s.owner == identity && (!s.removed ||
                               s.listings.Count > 0 || s.earnings.Count > 0))
                .Select(s => new VendorShop
                {
                    id = s.id, owner = s.owner, ownerName = s.ownerName,
                    npc = s.npc, placed = s.placed,
                    removed = s.removed, removedBy = s.removedBy,
                    removedByName = s.removedByName, removedAt = s.removedAt,
                    revision = s.revision
                }).ToList();
            var placementListings = VendorPlacementListings.ForViewer(
                vendors.State, identity, admin, VendorCharacter(peer));
            p.Net.Reply(peer, new Packet
            {
                op = "vendorList", flag = admin,
                json = Transport.Json(shops, false),
                a = Transport.Json(placementListings, false)
            });
        }

        /// <summary>
        /// A transfer is delivered only to the character that reserved it; any other character gets
        /// an error notice instead. A pending transfer goes out in full as "vendorTransfer", and
        /// any other state goes out as "vendorComplete" with an empty payload.
        /// </summary>
        private void SendVendorTransfer(long peer, VendorTransfer transfer)
        {
            if (transfer.character != VendorCharacter(peer))
            {
                VendorNotice(peer,
                    "A vendor transfer is waiting for your original character. Rejoin with that character to finish it.", true);
                return;
            }
            p.Net.Reply(peer, new Packet
            {
                op = transfer.state == "pending" ? "vendorTransfer" : "vendorComplete",
                id = transfer.id,
                json = transfer.state == "pending" ? Transport.Json(transfer, false) : ""
            });
        }

        /// <summary>
        /// Runs one reservation inside ChangeVendor and sends the result to the client. The need
        /// for a server-side save is decided before the reservation, and RequireSupported is called
        /// at that point when it applies.
        /// </summary>
        private void StageVendor(long peer, Func<VendorTransfer> reserve)
        {
            LoadTrades();
            bool requireServerSave = VendorCharacterStore.Required(peer);
            if (requireServerSave) VendorCharacterStore.RequireSupported();
            VendorTransfer transfer = null;
            ChangeVendor(() =>
            {
                string identity = Identity(peer);
                // Counts open vendor and trade transfers for this identity before and after the
                // reservation, so RequireCapacity can judge the growth the reservation caused.
                int before = vendors.Pending(identity).Count
                    + trades.PendingCount(identity);
                transfer = reserve();
                VendorTransfer sharedTransfer = transfer;
                PendingTransferRules.RequireCapacity(before,
                    vendors.Pending(identity).Count
                        + trades.PendingCount(identity));
                // Vendor and trade transfers share one receipt path, so an ID already used by a
                // trade would send the receipt to the wrong ledger.
                if (trades.FindTransfer(sharedTransfer.id) != null)
                    throw new InvalidOperationException(
                        "That transfer ID was already used for a player trade.");
                // Only a pending transfer is marked for a server save, because transfers in other
                // states get no receipt.
                if (sharedTransfer.state == "pending")
                    sharedTransfer.requireServerSave = requireServerSave;
                // When the ledger left the character unset, the transfer is bound to the
                // requester's current character; if that is still 0, the whole reservation is
                // refused.
                if (sharedTransfer.character == 0)
                    sharedTransfer.character = VendorCharacter(peer);
                if (sharedTransfer.character == 0) throw new InvalidOperationException(
                    "Your character is not ready.");
            }, 65011712);
            SendVendorTransfer(peer, transfer);
        }

        /// <summary>
        /// The token must be a GUID in "N" form, which is 32 hex digits with no hyphens. A
        /// hyphenated 36-character GUID is rejected.
        /// </summary>
        private static string RequestId(Packet request)
        {
            if (!Guid.TryParseExact(request.token, "N", out _))
                throw new InvalidOperationException("Invalid vendor request.");
            return request.token;
        }

        /// <summary>
        /// Parses the earnings selector. Null, empty or "all" gives -1, which the callers here use
        /// for every entry. Because NumberStyles.None permits no sign or spaces, "3" gives 3, while
        /// "-1", " 3" and "+3" throw.
        /// </summary>
        private static int EarningsIndex(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "all") return -1;
            if (!int.TryParse(value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out int position) || position < 0)
                throw new InvalidOperationException("Choose an earnings entry.");
            return position;
        }

        /// <summary>
        /// Ordinary receipts start without a confirmed save; FinishVendorSaves calls the receipt
        /// path with true once the save is confirmed.
        /// </summary>
        private void CompleteVendor(long peer, Person actor, Packet packet)
        {
            CompleteVendorReceipt(peer, actor, packet, false);
        }

        /// <summary>
        /// Handles a client's transfer receipt. Trade transfers are handed to CompleteTradeReceipt
        /// first. A vendor receipt must name a transfer this server issued, for the same identity
        /// and character.
        /// </summary>
        private void CompleteVendorReceipt(long peer, Person actor, Packet packet,
            bool saveConfirmed)
        {
            LoadTrades();
            if (trades.FindTransfer(packet.id) != null)
            {
                CompleteTradeReceipt(peer, actor, packet, saveConfirmed);
                return;
            }
            var result = Transport.Parse<VendorResult>(packet.json)
                ?? throw new InvalidOperationException("Missing transfer receipt.");
            var expected = vendors.FindTransfer(result.id)
                ?? throw new InvalidOperationException("This transfer was not issued by the server.");
            if (expected.owner != actor.identity || expected.character != VendorCharacter(peer))
                throw new InvalidOperationException("This transfer belongs to another player or character.");
            // A transfer that is no longer pending means a duplicate receipt; the client is simply
            // sent the settled state again.
            if (expected.state != "pending")
            {
                SendVendorTransfer(peer, expected);
                return;
            }
            // The client reports that its own save is still running, so the reservation is left
            // open and only a notice is sent.
            if (result.pending)
            {
                VendorNotice(peer, "Finishing the inventory save. Your trade is reserved.");
                return;
            }
            // A successful receipt that needs a server save is parked until VendorCharacterStore
            // confirms it. The wait entry stores the packet and expires at Now + 120;
            // FinishVendorSaves retries it and drops it after expiry.
            if (result.success && expected.requireServerSave &&
                !saveConfirmed &&
                !VendorCharacterStore.Confirmed(
                    peer, expected, result, packet.token, Now))
            {
                VendorCharacterStore.RequireSupported();
                vendorSaveWaits[result.id] = (peer, packet, Now + 120);
                VendorNotice(peer, "Waiting for ServerCharacters to finish saving. Your trade is reserved.");
                return;
            }
            // Items the client reports as removed are checked the same way as listed items. A
            // Vendor Deed is allowed only for a "place" transfer, which consumes one.
            foreach (var item in result.removed ?? new List<VendorItem>())
                CheckVendorItem(item, expected.operation == "place");
            ChangeVendor(() => expected = vendors.Acknowledge(actor.identity, result.id,
                result.success, result.removed, result.error), 67108864);
            vendorSaveWaits.Remove(result.id);
            SendVendorTransfer(peer, expected);
            var shop = vendors.FindShop(expected.shop);
            if (shop != null)
            {
                SyncVendor(shop);
                ShowVendor(peer, shop);
            }
            // The message follows the outcome: "committed" shows "Trade saved.", an empty error
            // shows "Nothing changed.", and otherwise the ledger's error text is shown, flagged as
            // an error only when the state is "failed".
            string final = expected.state == "committed" ? "Trade saved." :
                expected.error == "" ? "Nothing changed." : expected.error;
            VendorNotice(peer, final, expected.state == "failed");
        }

        /// <summary>
        /// Places a vendor at the requested point, facing request.value as the yaw. A non-empty id
        /// moves an existing packed shop directly in the ledger. An empty id starts a new placement
        /// that consumes a Vendor Deed through a staged transfer.
        /// </summary>
        private void PlaceVendor(long peer, Person actor, Packet request)
        {
            RequireVendorEnabled();
            CheckVendorPlacement(peer, request.position);
            float yaw = (float)request.value;
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
                throw new InvalidOperationException("Invalid facing direction.");
            if (request.id != "")
            {
                var managed = ManagedVendor(peer, request.id);
                // A placed vendor must be packed first, so a shop is never relocated while it is
                // trading.
                if (managed.placed)
                    throw new InvalidOperationException("Pack this vendor before moving it.");
                var n = Transport.Parse<Npc>(Transport.Json(managed.npc, false));
                n.position = request.position;
                n.yaw = yaw;
                // Moving uses request.number where other actions pass request.value, because value
                // holds the yaw here.
                ChangeVendor(() => vendors.UpdateShop(managed.owner, managed.id,
                    (long)request.number, n, true), 67108864);
                SyncVendor(vendors.FindShop(managed.id));
                ShowVendor(peer, vendors.FindShop(managed.id));
                return;
            }
            // Placements still waiting for a receipt count toward both limits, so a burst of deed
            // uses cannot exceed them.
            var pendingPlacements = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(vendors.State.transfers,
                    transfer => transfer.operation == "place" &&
                        transfer.state == "pending"));
            // Packed shops count toward the limit because only removed shops are excluded. For
            // example, with VendorsPerPlayer at 2, one packed shop and one pending placement give
            // 2 >= 2, and the request is refused.
            int placedAndPending = System.Linq.Enumerable.Count(
                vendors.State.shops,
                shop => !shop.removed && shop.owner == actor.identity) +
                System.Linq.Enumerable.Count(pendingPlacements,
                    transfer => transfer.owner == actor.identity);
            int worldTotal = System.Linq.Enumerable.Count(vendors.State.shops,
                shop => !shop.removed) + pendingPlacements.Count;
            if (worldTotal >= p.VendorsPerWorld.Value ||
                placedAndPending >= p.VendorsPerPlayer.Value)
                throw new InvalidOperationException(
                    "The vendor limit has been reached. Packed vendors also count.");
            var deed = Transport.Parse<VendorItem>(request.json) ??
                throw new InvalidOperationException("Use a Vendor Deed from your inventory.");
            CheckVendorItem(deed, true);
            // The deed must be exactly one Vendor Deed; a stack of two is refused.
            if (deed.prefab != "VW_VendorDeed" || deed.amount != 1)
                throw new InvalidOperationException("A Vendor Deed is required.");
            deed.customData.TryGetValue("vw_vendor_template", out string template);
            // Appearance comes from a copy of the world NPC whose id matches the deed's template
            // value. Without a match, a default named after the player is used.
            var appearance = World.npcs.Find(n => n.id == template) is Npc world
                ? Transport.Parse<Npc>(Transport.Json(world, false))
                : new Npc { name = actor.name + "'s vendor", title = "Player shop" };
            // Removes everything tied to the template NPC, such as its id, graph, patrol, greeting
            // and object IDs, so the vendor does not act as or point at that NPC.
            appearance.id = "";
            appearance.graph = "";
            appearance.patrol.Clear();
            appearance.greeting = "";
            appearance.greetRadius = 0;
            appearance.enabled = true;
            appearance.zdoId = 0;
            appearance.zdoUser = 0;
            // Scale is clamped to between 0.5 and 2. For example, a template scale of 3 becomes 2.
            appearance.scale = Mathf.Clamp(appearance.scale, .5f, 2f);
            appearance.position = request.position;
            appearance.yaw = yaw;
            StageVendor(peer, () => vendors.ReservePlace(actor.identity, actor.name, appearance,
                deed, RequestId(request)));
        }

        /// <summary>
        /// Validates one item stack for a vendor. The ledger's own rules run first. The item's
        /// prefab must be in the catalog and in ObjectDB with an ItemDrop, and it must not be a
        /// quest item or a personal key. A Vendor Deed passes only when allowDeed is set.
        /// </summary>
        private void CheckVendorItem(VendorItem item, bool allowDeed)
        {
            VendorLedger.ValidateItem(item);
            if (!p.Catalog.HasItem(item.prefab))
                throw new InvalidOperationException("This item's mod is not installed on the server.");
            if ((!allowDeed && item.prefab == "VW_VendorDeed") ||
                item.prefab.StartsWith("VW_Key_", StringComparison.Ordinal))
                throw new InvalidOperationException("Personal keys and vendor deeds cannot be sold.");
            var itemPrefab = ObjectDB.instance.GetItemPrefab(item.prefab);
            var drop = itemPrefab?.GetComponent<ItemDrop>();
            // The stack limit is at least 1. An item whose max stack size is 0 therefore still
            // allows a single item, while a stack of 51 is refused when the max is 50.
            if (!drop || drop.m_itemData.m_shared.m_questItem ||
                item.amount > Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize))
                throw new InvalidOperationException("Choose one valid inventory stack.");
            // Caps the item's custom data at 16384 characters of serialized JSON.
            if (Transport.Json(item.customData, false).Length > 16384)
                throw new InvalidOperationException("This item contains too much saved data for a vendor.");
        }

        /// <summary>
        /// Payment must be a regular catalog item that is not a deed, key or quest item.
        /// </summary>
        private void CheckVendorPayment(string prefab)
        {
            if (!p.Catalog.HasItem(prefab) || prefab == "VW_VendorDeed" ||
                prefab.StartsWith("VW_Key_", StringComparison.Ordinal))
                throw new InvalidOperationException("Choose a regular item for payment.");
            if (ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>()
                    .m_itemData.m_shared.m_questItem)
                throw new InvalidOperationException("Quest items cannot be used as payment.");
        }

        /// <summary>
        /// Checks a placement point. It must be finite, within a squared distance of 144 (12
        /// metres) of the player, and between -1000 and 10000 in height. It must also be at least 2
        /// metres (squared 4) from every placed shop and every pending placement. Owner(peer) skips
        /// the ward checks that follow.
        /// </summary>
        private void CheckVendorPlacement(long peer, Vec point)
        {
            var character = People().Find(x => x.peer == peer)
                ?? throw new InvalidOperationException("Your player is not ready.");
            if (!point.Finite || character.position.DistanceSquared(point) > 144 ||
                point.y < -1000 || point.y > 10000)
                throw new InvalidOperationException("Place your vendor within 12 metres.");
            bool tooClose = System.Linq.Enumerable.Any(vendors.State.shops,
                s => !s.removed && s.placed &&
                     s.npc.position.DistanceSquared(point) < 4) ||
                System.Linq.Enumerable.Any(vendors.State.transfers,
                    t => t.operation == "place" && t.state == "pending" &&
                         t.proposedShop.npc.position.DistanceSquared(point) < 4);
            if (tooClose)
                throw new InvalidOperationException("Leave at least two metres between vendors.");
            if (Owner(peer)) return;
            long character_ = VendorCharacter(peer);
            // Wards are read through reflection over PrivateArea's static area list. If the field
            // is not such a list, ward checks are skipped.
            var areasField = HarmonyLib.AccessTools.Field(typeof(PrivateArea), "m_allAreas");
            if (!(areasField.GetValue(null) is List<PrivateArea> areas)) return;
            foreach (var area in areas)
            {
                if (!area) continue;
                bool enabled = (bool)HarmonyLib.AccessTools.Method(
                    typeof(PrivateArea), "IsEnabled").Invoke(area, null);
                if (!enabled) continue;
                // Each enabled ward is tested with radius 0 at the exact point, so only wards
                // whose area contains the point matter.
                bool inside = (bool)HarmonyLib.AccessTools.Method(
                    typeof(PrivateArea), "IsInside").Invoke(area, new object[]
                    { Plugin.Unity(point), 0f });
                if (!inside) continue;
                var piece = area.GetComponent<Piece>();
                bool permitted = (bool)HarmonyLib.AccessTools.Method(
                    typeof(PrivateArea), "IsPermitted").Invoke(area, new object[] { character_ });
                // Inside such a ward, placing needs either the ward piece's creator ID to match
                // the character or the ward's permitted check to pass.
                if ((!piece || piece.GetCreator() != character_) && !permitted)
                    throw new InvalidOperationException(
                        "You do not have permission to place a vendor inside this ward.");
            }
        }

        /// <summary>
        /// Cleans a display label: angle brackets are dropped, line breaks become spaces, and the
        /// text is trimmed and then cut to the maximum length. For example, " Ann\r\nShop " becomes
        /// "Ann  Shop". Text left empty yields the fallback.
        /// </summary>
        private static string VendorLabel(string text, int maximum, string fallback)
        {
            text = (text ?? "").Replace("<", "").Replace(">", "")
                .Replace("\n", " ").Replace("\r", " ").Trim();
            return text.Length == 0 ? fallback : text.Substring(0, Math.Min(maximum, text.Length));
        }

        /// <summary>
        /// Non-finite colours are refused and each channel is clamped to 0 to 1. For example, (1.5,
        /// -0.2, 0.4) becomes (1, 0, 0.4).
        /// </summary>
        private static Vec VendorColor(Vec value)
        {
            if (!value.Finite) throw new InvalidOperationException("Invalid colour.");
            return new Vec(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y), Mathf.Clamp01(value.z));
        }

        /// <summary>
        /// A null or unchanged style keeps the current one, and an empty string clears it. Any
        /// other ID must be an ObjectDB item with an ItemDrop whose name starts with "Hair" or
        /// "Beard", compared case-insensitively.
        /// </summary>
        private string VendorStyle(string id, bool hair, string current)
        {
            if (id == null || id == current) return current;
            if (string.IsNullOrEmpty(id)) return "";
            var item = ObjectDB.instance.GetItemPrefab(id);
            bool matches = hair
                ? id.StartsWith("Hair", StringComparison.OrdinalIgnoreCase)
                : id.StartsWith("Beard", StringComparison.OrdinalIgnoreCase);
            if (!item || !item.GetComponent<ItemDrop>() || !matches)
                throw new InvalidOperationException(
                    "Choose a registered hair or beard style.");
            return id;
        }

        /// <summary>
        /// Uses the same null, unchanged and empty rules as VendorStyle. A new item must have one
        /// of the slot's allowed item types; Torch is listed for both hands.
        /// </summary>
        private static string VendorOutfit(string id, string current, string slot,
            params ItemDrop.ItemData.ItemType[] allowed)
        {
            if (id == null || id == current) return current;
            if (string.IsNullOrEmpty(id)) return "";
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (item?.m_itemData?.m_shared == null
                || !allowed.Contains(item.m_itemData.m_shared.m_itemType))
                throw new InvalidOperationException("Choose a registered item for the " + slot + " slot.");
            return id;
        }

        /// <summary>
        /// Null or unchanged keeps the pose, and "" is the standing pose named in the error text.
        /// Any value outside the four listed poses is refused.
        /// </summary>
        private static string VendorPose(string pose, string current)
        {
            if (pose == null || pose == current) return current;
            if (pose == "" || pose == "sit" || pose == "work" || pose == "wave")
                return pose;
            throw new InvalidOperationException(
                "Choose Standing, Sitting, Working or Wave.");
        }

        /// <summary>
        /// Matches world NPC objects to shop records. Each object's vendor ID comes from vw_vendor,
        /// or else from a vw_id that starts with "vendor_". Objects for missing, removed or packed
        /// shops are destroyed. When a shop's stored object ID already points at another valid
        /// object for it, the extra object is destroyed. Otherwise the shop adopts this object's
        /// ID. Removed shops then lose their object IDs and are disabled. The ledger is saved only
        /// when an ID or flag changed.
        /// </summary>
        private void ReconcileVendors()
        {
            if (ZDOMan.instance == null) return;
            bool changed = false;
            foreach (var zdo in NpcObjects())
            {
                string vendorId = zdo.GetString("vw_vendor", "");
                if (vendorId == "")
                {
                    string key = zdo.GetString("vw_id", "");
                    if (!key.StartsWith("vendor_", StringComparison.Ordinal)) continue;
                    vendorId = key.Substring("vendor_".Length);
                }
                var shop = vendors.FindShop(vendorId);
                if (shop == null || shop.removed || !shop.placed)
                {
                    DestroyNpcObject(zdo);
                    continue;
                }
                if (shop.npc.zdoId != 0)
                {
                    var existing = ZDOMan.instance.GetZDO(
                        new ZDOID(shop.npc.zdoUser, shop.npc.zdoId));
                    if (existing != null && existing != zdo && IsVendorObject(existing, shop))
                    {
                        DestroyNpcObject(zdo);
                        continue;
                    }
                }
                changed |= shop.npc.zdoUser != zdo.m_uid.UserID ||
                    shop.npc.zdoId != zdo.m_uid.ID;
                shop.npc.zdoUser = zdo.m_uid.UserID;
                shop.npc.zdoId = zdo.m_uid.ID;
            }
            foreach (var shop in System.Linq.Enumerable.Where(vendors.State.shops,
                         s => s.removed))
            {
                changed |= shop.npc.zdoUser != 0 || shop.npc.zdoId != 0;
                shop.npc.zdoUser = 0;
                shop.npc.zdoId = 0;
                shop.npc.enabled = false;
            }
            if (changed) SaveVendors();
        }

        /// <summary>
        /// An object belongs to a shop when it has the VW_Npc prefab hash and is tagged with the
        /// shop ID under either key.
        /// </summary>
        private static bool IsVendorObject(ZDO zdo, VendorShop shop)
        {
            return zdo != null &&
                zdo.GetPrefab() == "VW_Npc".GetStableHashCode() &&
                (zdo.GetString("vw_vendor", "") == shop.id ||
                    zdo.GetString("vw_id", "") == "vendor_" + shop.id);
        }

        /// <summary>
        /// Destroys every object tagged for this shop, not only the stored one, and then clears and
        /// disables the shop's NPC link. It saves only when the stored IDs had been set.
        /// </summary>
        private void RemoveVendorNpc(VendorShop shop)
        {
            foreach (var zdo in NpcObjects().Where(z => IsVendorObject(z, shop)))
                DestroyNpcObject(zdo);
            bool changed = shop.npc.zdoUser != 0 || shop.npc.zdoId != 0;
            shop.npc.zdoUser = 0;
            shop.npc.zdoId = 0;
            shop.npc.enabled = false;
            if (changed) SaveVendors();
        }

        /// <summary>
        /// Brings one shop's NPC object in line with its record. A removed shop only has its object
        /// torn down. Otherwise the NPC gets the "vendor_" ID and is enabled only while placed.
        /// </summary>
        private void SyncVendor(VendorShop shop)
        {
            if (shop == null) return;
            if (shop.removed)
            {
                if (shop.npc.zdoId != 0 || shop.npc.zdoUser != 0) RemoveVendorNpc(shop);
                return;
            }
            shop.npc.id = "vendor_" + shop.id;
            shop.npc.enabled = shop.placed;
            long oldUser = shop.npc.zdoUser;
            uint oldId = shop.npc.zdoId;
            var existing = ZDOMan.instance.GetZDO(new ZDOID(oldUser, oldId));
            // When the stored ID now belongs to an object that is not this vendor, the IDs are
            // cleared so that UpdateNpc does not act on that object.
            if (existing != null && !IsVendorObject(existing, shop))
            {
                shop.npc.zdoUser = 0;
                shop.npc.zdoId = 0;
            }
            UpdateNpc(shop.npc);
            var zdo = ZDOMan.instance.GetZDO(new ZDOID(shop.npc.zdoUser, shop.npc.zdoId));
            if (zdo != null)
            {
                // Tags the object so ReconcileVendors can find its shop again. vw_talk follows the
                // placed state.
                zdo.Set("vw_vendor", shop.id);
                zdo.Set("vw_vendor_owner", shop.ownerName);
                zdo.Set("vw_talk", shop.placed);
            }
            // Saves only when UpdateNpc changed the stored object ID.
            if (oldId != shop.npc.zdoId || oldUser != shop.npc.zdoUser) SaveVendors();
        }

        /// <summary>
        /// Trade ticks and pending save confirmations run on every call. Syncing all shop NPCs runs
        /// at most once per 3 units of Now. After a failure, the sync waits 30 instead.
        /// </summary>
        private void TickVendors()
        {
            TickTrades();
            FinishVendorSaves();
            if (Now < vendorActorTick) return;
            vendorActorTick = Now + 3.0;
            try
            {
                LoadVendors();
                foreach (var shop in vendors.State.shops) SyncVendor(shop);
            }
            catch (Exception e)
            {
                p.LogWarning("Vendors: " + e.Message);
                vendorActorTick = Now + 30;
            }
        }

        /// <summary>
        /// Drops the loaded vendor ledger along with the rate limiters, save waits and
        /// character-store state, and resets the sync timer so the next tick syncs at once.
        /// </summary>
        private void CloseVendors()
        {
            CloseTrades();
            vendors = null; vendorPath = ""; vendorActorTick = 0;
            vendorRates.Clear(); vendorReceiptRates.Clear(); vendorSaveWaits.Clear();
            VendorCharacterStore.Reset();
        }

        /// <summary>
        /// Retries receipts parked for a server save. Entries are dropped when the player has left
        /// or the wait has expired. They are also dropped when the transfer is gone or no longer
        /// pending. When the save is confirmed, the receipt is replayed with saveConfirmed set. The
        /// loop runs over a copy because entries are removed while it runs.
        /// </summary>
        private void FinishVendorSaves()
        {
            if ((vendors == null && trades == null) || vendorSaveWaits.Count == 0) return;
            foreach (var pair in vendorSaveWaits.ToArray())
            {
                var waiting = pair.Value;
                var waitingPerson = People().Find(person => person.peer == waiting.peer);
                if (waitingPerson == null || Now > waiting.expires)
                {
                    vendorSaveWaits.Remove(pair.Key);
                    continue;
                }
                // A waiting ID may belong to either ledger, so the vendor ledger is checked first
                // and the trade ledger second.
                var transfer = vendors?.FindTransfer(pair.Key)
                    ?? trades?.FindTransfer(pair.Key)?.transfer;
                var result = Transport.Parse<VendorResult>(waiting.packet.json);
                if (transfer == null || transfer.state != "pending")
                {
                    vendorSaveWaits.Remove(pair.Key);
                    continue;
                }
                if (!VendorCharacterStore.Confirmed(waiting.peer, transfer, result,
                        waiting.packet.token, Now)) continue;
                vendorSaveWaits.Remove(pair.Key);
                // Each replay is caught on its own, so one failing receipt does not stop the
                // remaining waits from being processed.
                try
                {
                    CompleteVendorReceipt(waiting.peer, waitingPerson, waiting.packet, true);
                }
                catch (Exception e)
                {
                    VendorNotice(waiting.peer, e.Message, true);
                    p.LogWarning("Vendor save: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Collects open vendor transfers for this identity that are bound to the current
        /// character, then adds pending trade transfers for the same identity and character. A
        /// ledger that is not loaded contributes nothing, and the result is a fixed array.
        /// </summary>
        internal IEnumerable<VendorTransfer> PendingVendorTransfers(long peer)
        {
            long character = VendorCharacter(peer);
            string identity = Identity(peer);
            var pendingVendor = (vendors?.Pending(identity)
                ?? Enumerable.Empty<VendorTransfer>()).Where(
                    transfer => transfer.character == character);
            return pendingVendor.Concat(trades?.Pending(identity, character)
                    ?? Enumerable.Empty<VendorTransfer>()).ToArray();
        }

        /// <summary>
        /// Handles the three wallet graph nodes and returns false for any other kind. The run's
        /// player must be the identity of its connected peer. The node text is parsed as a money
        /// amount with the trade ledger's decimals, and negative amounts are refused.
        /// HasWalletFunds compares available funds with the amount. Give and Take adjust the wallet
        /// and refresh the player's economy view. Any failure is logged and reported, and the
        /// node's result stays false.
        /// </summary>
        private bool WalletGraphEffect(Run run, Node node)
        {
            if (!new[] { "HasWalletFunds", "GiveWalletFunds", "TakeWalletFunds" }
                    .Contains(node.kind)) return false;
            bool result = false;
            try
            {
                if (!run.HasPlayer || run.player != Identity(run.peer))
                    throw new InvalidOperationException(
                        "This wallet node needs a connected player.");
                RequireEconomy(); LoadTrades();
                long amount = TradeMoney.Parse(node.text, trades.State.decimals);
                if (amount < 0) throw new InvalidOperationException(
                    "Use a nonnegative wallet amount.");
                if (node.kind == "HasWalletFunds") result = trades.Available(run.player) >= amount;
                else
                {
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // The adjustment ID is the first 32 lowercase hex digits of SHA-256 over
                        // run ID, node ID and step count. The same step of the same run therefore
                        // always produces the same ID.
                        string id = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                                run.id + ":" + node.id + ":" + run.steps)))
                            .Replace("-", "").Substring(0, 32).ToLowerInvariant();
                        ChangeTrade(() => trades.AdminAdjust(run.player,
                            "graph:" + run.graph.id,
                            node.kind == "TakeWalletFunds" ? -amount : amount, id));
                        ShowEconomy(run.peer); result = true;
                    }
                }
            }
            catch (Exception exception)
            {
                p.LogWarning("Wallet node: " + exception.GetBaseException().Message);
                if (run.HasPlayer) EconomyNotice(run.peer,
                    exception.GetBaseException().Message, true);
            }
            // The run is always completed, with false after any failure, so the graph continues
            // rather than stalling on this node.
            Engine.Complete(run.id, run.peer, result, -1); return true;
        }
    }
}
