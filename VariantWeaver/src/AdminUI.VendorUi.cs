/*
 * Runs the client side of player vendors: starting and confirming vendor placement from a deed or
 * a packed shop, taking in vendor packets from the server, and drawing the vendor window with its
 * tabs, confirmation dialog and item icons. Server replies come in through ShowVendor, which sorts
 * list, status and view packets into the shared vendor fields. Requests go out through
 * VendorRequest, which tags each one with a token and sets a waiting flag that UpdateVendor clears
 * after a timeout. DrawVendor runs inside an IMGUI pass, scales a fixed 1040-wide layout to the
 * screen, and disables the controls behind it while an overlay is open or a reply is pending.
 * CloseVendor resets the open window, and ClearVendorUi also resets the lists and caches.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Returns without doing anything unless there is a local player and the item is a deed
        /// that is still in that player's inventory. Placement uses revision 0, and the captured
        /// deed is later sent as the packet's JSON.
        /// </summary>
        public void BeginVendorPlacement(string templateId, ItemDrop.ItemData deed)
        {
            if (!Player.m_localPlayer || !VendorItems.IsDeed(deed) || !Player.m_localPlayer.GetInventory().ContainsItem(deed)) return;
            // Captures one unit of the deed before any window is closed. The deed itself stays in
            // the inventory at this point.
            var instance = VendorInventory.Capture(deed, 1);
            var template = p.View.world.npcs.Find((Npc n) => n.id == templateId);
            CloseVendor();
            if (Dialogue != null) CloseDialogue();
            // If templateId matches no world NPC, placement starts from a fresh Npc named "Player
            // vendor".
            npc = template == null ? new Npc { name = "Player vendor" } : Copy(template);
            // The vendor starts out facing the same way as the player.
            npc.yaw = Player.m_localPlayer.transform.eulerAngles.y;
            Place("npc");
            vendorPlacementActive = true;
            vendorPlacementDeed = instance; vendorPlacementRevision = 0;
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            p.Status = "Place your vendor. Left-click to confirm, Q/E to turn, Esc to cancel. The deed is used after placement succeeds.";
            ReleaseInput();
        }

        /// <summary>
        /// Sets up placement for a shop the player already owns. It refuses a shop that is unknown,
        /// removed (VendorForPlacement returns null for these), or already placed.
        /// </summary>
        public void BeginVendorPlacement(string shopId)
        {
            var found = VendorForPlacement(shopId);
            if (found == null || found.placed || !Player.m_localPlayer) return;
            CloseVendor(); if (Dialogue != null) CloseDialogue();
            npc = Copy(found.npc);
            Place("npc");
            vendorPlacementActive = true;
            // The checked cast throws OverflowException for a revision beyond int range.
            // VendorAction clamps the revision instead.
            vendorPlacementShop = found.id; vendorPlacementRevision = checked((int)found.revision);
            p.Status = "Place your packed vendor. Left-click to confirm, Q/E to turn, Esc to cancel.";
            ReleaseInput();
        }

        private void ConfirmVendorPlacement()
        {
            // Builds the packet from the placement fields before EndPlacement runs. For shop
            // placement the JSON is empty, because vendorPlacementDeed is not set on that path.
            Packet request = new Packet
            {
                op = "vendorPlace", id = vendorPlacementShop, number = vendorPlacementRevision,
                json = vendorPlacementDeed == null ? "" : Transport.Json(vendorPlacementDeed),
                position = Plugin.Data(placementPoint), value = yaw,
                token = Id.New()
            };
            EndPlacement();
            // Reopens the menu on the "My Vendors" tab so the result of the placement shows there.
            playerPage = 4; tab = "My Vendors"; Open = true; ReleaseInput();
            // Sent straight through p.Net.Request rather than VendorRequest, so no waiting flag or
            // pending token is set for it.
            p.Net.Request(request);
        }

        public bool HasVendor => vendorShop != null;
        public bool VendorTyping => HasVendor && vendorTyping;
        /// <summary>
        /// True only on the Appearance page of a shop that is not removed and that the viewer may
        /// manage.
        /// </summary>
        public bool VendorAppearanceVisible => HasVendor && !vendorShop.removed && vendorPage == "Appearance" && vendorCanManage;

        public VendorShop VendorForPlacement(string shopId)
        {
            // Checks the open shop first, then the cached myVendors list. Null entries are
            // skipped.
            VendorShop shop = vendorShop?.id == shopId ? vendorShop : myVendors.FirstOrDefault(x => x != null && x.id == shopId);
            // Serializing and parsing the shop again returns a separate object, so changes made
            // during placement do not touch the cached entry.
            return shop != null && !shop.removed ? Transport.Parse<VendorShop>(Transport.Json(shop)) : null;
        }

        public void ShowVendor(Packet packet)
        {
            if (packet == null) return;
            if (packet.op == "vendorList")
            {
                // A null parse becomes an empty list, so later code can always iterate it.
                myVendors = Transport.Parse<List<VendorShop>>(packet.json) ?? new List<VendorShop>();
                // packet.a carries the pending placement statuses. An empty or unparsable value
                // gives an empty list.
                pendingVendorPlacements = string.IsNullOrEmpty(packet.a) ? new List<VendorPlacementStatus>() : Transport.Parse<List<VendorPlacementStatus>>(packet.a) ?? new List<VendorPlacementStatus>();
                vendorAdmin = packet.flag; vendorBrowseLoaded = true;
                // The removal selection survives only if the same shop is still listed, not
                // removed, and at the same revision. Any change clears it so the admin has to look
                // again.
                if (vendorRemovalSelection != null && !myVendors.Any(shop => shop != null && shop.id == vendorRemovalSelection.id && !shop.removed && shop.revision == vendorRemovalSelection.revision))
                {
                    vendorRemovalSelection = null;
                    p.Status = "The vendor changed. Review its latest details before removing it.";
                }
                return;
            }
            // A status clears the wait only if its token is empty or matches the pending one. A
            // late reply to an older request therefore does not end the wait for a newer one.
            if (packet.op == "vendorStatus") { vendorMessage = packet.text ?? ""; p.Status = vendorMessage; if (string.IsNullOrEmpty(packet.token) || packet.token == vendorPendingToken) { vendorWaiting = false; vendorPendingToken = ""; } return; }
            if (packet.op != "vendorView") return;
            VendorShop incoming = Transport.Parse<VendorShop>(packet.json);
            if (incoming == null || incoming.npc == null) return;
            vendorAdmin = packet.b == "admin";
            // A removed-shop view that answers a removal started from the list only ends the wait
            // while no vendor window is open. It does not open a window.
            if (incoming.removed && incoming.id == vendorListRemovalViewId && !HasVendor)
            {
                vendorListRemovalViewId = "";
                vendorWaiting = false;
                vendorPendingToken = "";
                return;
            }
            // changed means another shop, or the first one opened; revised means the same shop
            // with a new revision. For example, a reply for the open shop going from revision 4 to
            // 5 takes the revised branch: the page stays, but the appearance draft is reloaded.
            bool changed = vendorShop == null || vendorShop.id != incoming.id;
            bool revised = vendorShop != null && vendorShop.revision != incoming.revision;
            if (changed)
            {
                // Opening a different shop resets the page, search, selection, scroll positions
                // and appearance draft.
                vendorPage = "Shop"; vendorSearch = ""; vendorSelected = ""; vendorScroll = vendorStockScroll = vendorEarningsScroll = Vector2.zero;
                vendorInventorySelection = null;
                vendorMessage = "";
                vendorAppearance = Copy(incoming.npc); vendorAppearanceScroll = Vector2.zero; vendorAppearancePage = "Outfit & pose";
            }
            else if (revised)
            {
                vendorBrowseLoaded = false;
                vendorAppearance = Copy(incoming.npc);
                if (vendorConfirmation != null) vendorMessage = "The shop changed. Review the latest stock before confirming.";
            }
            // Setting vendorInventoryReadAt to -100 makes the next VendorInventoryItems call read
            // the inventory again.
            vendorShop = incoming; vendorBrowseLoaded = false; vendorInventoryReadAt = -100d;
            // packet.flag grants management, and packet.a set to "owner" marks the viewer as the
            // owner rather than an admin.
            vendorCanManage = packet.flag; vendorIsOwner = packet.a == "owner";
            // Non-managers only get the Shop page. Removed shops have no Shop or Appearance tab,
            // so the page moves to Stock unless Earnings is already showing.
            if (!vendorCanManage) vendorPage = "Shop";
            else if (incoming.removed) { if (vendorPage != "Earnings") vendorPage = "Stock"; vendorStockPage = "Listed stock"; }
            // Every view packet discards any open confirmation or picker and ends the pending
            // wait.
            vendorConfirmation = null; vendorPaymentPicker = false; vendorOutfitSlot = ""; vendorWaiting = false; vendorPendingToken = "";
            vendorTyping = false;
            // Hides the menu and any dialogue while the vendor window is shown.
            Open = false; if (Dialogue != null) CloseDialogue();
            ReleaseInput();
        }

        public void CloseVendor()
        {
            // Clears only the state of the open window. myVendors and the other list caches are
            // kept.
            vendorShop = null; vendorAppearance = null; vendorConfirmation = null; vendorInventorySelection = null; vendorPaymentPicker = false; vendorOutfitSlot = ""; vendorWaiting = false; vendorPendingToken = ""; vendorTyping = false;
            DisposeNpcPreview();
            // Records the current frame in EscapeFrame.
            EscapeFrame = Time.frameCount; ReleaseInput();
        }
        /// <summary>
        /// A full reset, including lists and caches. The timestamps go back to -100 so the next
        /// read or request is not held back by the time checks.
        /// </summary>
        public void ClearVendorUi() { CloseVendor(); myVendors.Clear(); pendingVendorPlacements.Clear(); vendorRemovalSelection = null; vendorListRemovalViewId = ""; vendorAdmin = vendorShowRemoved = vendorBrowseLoaded = false; vendorBrowseRequestedAt = vendorInventoryReadAt = -100d; vendorInventoryItems.Clear(); vendorPaymentItems.Clear(); vendorPaymentDatabase = null; vendorCachedPaymentSearch = null; vendorOutfitItems.Clear(); vendorOutfitDatabase = null; vendorCachedOutfitKey = null; vendorStyleKey = ""; }

        /// <summary>
        /// Runs once per frame. It returns true when the vendor UI handled the frame or a vendor
        /// window is open, and false otherwise.
        /// </summary>
        public bool UpdateVendor()
        {
            // If no reply arrives within 35 on the p.Now clock, the wait is dropped so the buttons
            // become usable again.
            if (vendorWaiting && p.Now - vendorRequestedAt > 35d)
            {
                vendorWaiting = false; vendorPendingToken = ""; vendorListRemovalViewId = ""; vendorMessage = "The server has not replied. Refresh before trying again.";
                p.Status = vendorMessage;
            }
            // On the My Vendors tab, Escape first cancels a pending removal selection and claims
            // the frame.
            if (vendorRemovalSelection != null && Open && tab == "My Vendors" && Input.GetKeyDown(KeyCode.Escape))
            {
                vendorRemovalSelection = null;
                EscapeFrame = Time.frameCount;
                ReleaseInput();
                return true;
            }
            if (!HasVendor) return false;
            // The window closes if the local player no longer exists.
            if (!Player.m_localPlayer) { CloseVendor(); return true; }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape closes one layer at a time: confirmation, then payment picker, then
                // outfit picker, then the window. With the payment picker open, the first press
                // closes the picker and the second closes the window.
                if (vendorConfirmation != null) vendorConfirmation = null;
                else if (vendorPaymentPicker) vendorPaymentPicker = false;
                else if (!string.IsNullOrEmpty(vendorOutfitSlot)) vendorOutfitSlot = "";
                else CloseVendor();
                EscapeFrame = Time.frameCount; ReleaseInput();
            }
            return true;
        }

        private void VendorStyles()
        {
            DialogueStyles();
            if (tradeLabel == null) SetupTraderStyles();
            // Styles are cached by theme and appearance revision, and rebuilt only when either one
            // changes.
            string key = ThemeKey + "|" + appearanceRevision.ToString();
            if (vendorLabel != null && vendorStyleKey == key) return;
            vendorStyleKey = key;
            // Rich text is off, so names containing angle brackets are shown as typed.
            vendorLabel = new GUIStyle(menuSkin.label) { fontSize = 17, wordWrap = true, richText = false };
            vendorSmall = new GUIStyle(vendorLabel) { fontSize = 14 };
            vendorMuted = new GUIStyle(vendorSmall); vendorMuted.normal.textColor = Theme.Muted;
            vendorHeading = new GUIStyle(vendorLabel) { fontSize = 22, fontStyle = FontStyle.Bold }; vendorHeading.normal.textColor = Theme.Accent;
            vendorButton = new GUIStyle(menuSkin.button) { fontSize = 16, wordWrap = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(9, 9, 5, 5) };
            vendorSelectedStyle = new GUIStyle(vendorButton); vendorSelectedStyle.normal.background = ThemedTexture(Theme.Hover, Theme.Accent, 6f); vendorSelectedStyle.normal.textColor = Theme.Accent;
            vendorField = new GUIStyle(menuSkin.textField) { fontSize = 16, richText = false };
            vendorCard = new GUIStyle(framedPanel);
            vendorSingleLine = new GUIStyle(vendorLabel) { wordWrap = false };
            vendorMutedLine = new GUIStyle(vendorMuted) { wordWrap = false };
        }

        public void DrawVendor()
        {
            if (!HasVendor) return;
            VendorStyles();
            // The name area is at least 40 tall and wraps at a width of 720.
            float nameHeight = Mathf.Max(40f, speakerStyle.CalcHeight(new GUIContent(vendorShop.npc.name), 720f) + 2f);
            float actionY = Mathf.Max(91f, 45f + nameHeight + 4f);
            float subtitleHeight = Mathf.Max(23f, vendorMutedLine.lineHeight + vendorMutedLine.padding.vertical + 2f);
            // A name that fits in 40 gives actionY = max(91, 89) = 91 and closing = max(125, 119)
            // = 125. That makes tabY 139, bodyOffset 0 and contentHeight 760. A taller name moves
            // everything below it down by bodyOffset.
            float closing = Mathf.Max(125f, actionY + subtitleHeight + 5f);
            float tabY = closing + 14f;
            float bodyOffset = tabY - 139f;
            float contentHeight = 760f + bodyOffset;
            // Scales the layout to fit the screen with a 12-pixel margin on each side, never above
            // 1 and never below .05. On a 1280×720 screen with contentHeight 760, the scale is
            // min(1, 1.208, 0.916) = 0.916 and left is about 164.
            float fitScale = Mathf.Max(.05f, Mathf.Min(1f, (Screen.width - 24f) / 1040f, (Screen.height - 24f) / contentHeight));
            float left = (Screen.width - 1040f * fitScale) / 2f;
            float top = (Screen.height - contentHeight * fitScale) / 2f;

            // The dimming is drawn before the matrix changes, so it covers the whole unscaled
            // screen.
            DialogueFill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .62f));
            Matrix4x4 oldMatrix = GUI.matrix;
            bool oldEnabled = GUI.enabled;
            GUI.matrix = Matrix4x4.TRS(new Vector3(left, top, 0f), Quaternion.identity, new Vector3(fitScale, fitScale, 1f));
            bool leave = false;
            try
            {
                traderTooltip = "";
                DrawNorseFrame(new Rect(0, 0, 1040, contentHeight));
                // Controls behind an open confirmation, payment picker or outfit picker are
                // disabled.
                GUI.enabled = oldEnabled && vendorConfirmation == null && !vendorPaymentPicker && string.IsNullOrEmpty(vendorOutfitSlot);
                string state = vendorShop.removed ? "REMOVED · RECOVERY ONLY" : vendorShop.placed ? "OPEN FOR BUSINESS" : "PACKED & STORED";
                GUI.Label(new Rect(28, 18, 710, 24), "PLAYER VENDOR  /  " + state, vendorMuted);
                DrawTraderLine(new Rect(28, 45, 720f, nameHeight), vendorShop.npc.name, speakerStyle);
                leave = GUI.Button(new Rect(925, 30, 88, 40), "Leave", vendorButton);
                string ownerLine = "Owned by " + vendorShop.ownerName; if (!string.IsNullOrWhiteSpace(vendorShop.npc.title)) ownerLine += "  ·  " + vendorShop.npc.title;
                DrawTraderLine(new Rect(28, actionY, 790, subtitleHeight), ownerLine, vendorMutedLine);
                bool rowsEnabled = GUI.enabled; GUI.enabled = rowsEnabled && !vendorWaiting;
                if (GUI.Button(new Rect(925, 82, 88, 34), "Refresh", vendorButton)) VendorRequest(new Packet { op = "vendorOpen", id = vendorShop.id });
                GUI.enabled = rowsEnabled;
                DialogueFill(new Rect(28, closing, 984, 1), Theme.Border);

                float tabX = 28;
                // Non-managers see only Shop. Removed shops offer Stock and Earnings for recovery.
                string[] tabs = !vendorCanManage ? new[] { "Shop" } : vendorShop.removed ? new[] { "Stock", "Earnings" } : new[] { "Shop", "Stock", "Earnings", "Appearance" };
                foreach (string item in tabs)
                {
                    // Switching to Appearance reloads the draft from the shop's NPC, discarding
                    // any edits not yet sent.
                    if (GUI.Button(new Rect(tabX, tabY, 142, 38), item, vendorPage == item ? vendorSelectedStyle : vendorButton)) { vendorPage = item; GUI.FocusControl(null); if (item == "Appearance") vendorAppearance = Copy(vendorShop.npc); }
                    tabX += 152;
                }
                if (vendorCanManage) GUI.Label(new Rect(644, tabY + 7, 186, 24), vendorIsOwner ? "OWNER CONTROLS" : "ADMIN CONTROLS", vendorMuted);
                bool removalEnabled = GUI.enabled; GUI.enabled = removalEnabled && !vendorWaiting;
                // Only admins get the remove button, and only for shops that are not removed.
                if (vendorAdmin && !vendorShop.removed && GUI.Button(new Rect(844, tabY, 168, 38), "Remove vendor", vendorButton)) ConfirmVendorRemoval(vendorShop);
                GUI.enabled = removalEnabled;

                bool bodyEnabled = GUI.enabled; GUI.enabled = bodyEnabled && !vendorWaiting;
                // The page bodies use fixed coordinates, so they are shifted down by bodyOffset to
                // sit below the tabs.
                Matrix4x4 oldBodyMatrix = GUI.matrix; GUI.matrix *= Matrix4x4.Translate(new Vector3(0f, bodyOffset, 0f));
                if (vendorPage == "Stock" && vendorCanManage) DrawVendorStock();
                else if (vendorPage == "Earnings" && vendorCanManage) DrawVendorEarnings();
                else if (vendorPage == "Appearance" && vendorCanManage && !vendorShop.removed) DrawVendorAppearance();
                else DrawVendorShop();
                GUI.matrix = oldBodyMatrix; GUI.enabled = bodyEnabled;

                DialogueFill(new Rect(28, 690 + bodyOffset, 984, 1), Theme.Border);
                string footer = vendorWaiting ? "Waiting for the server…" : vendorMessage;
                if (string.IsNullOrEmpty(footer)) footer = "Each listing is one complete lot. Review the item and payment before buying.  ·  Esc to leave";
                GUI.Label(new Rect(28, 703 + bodyOffset, 984, 43), footer, vendorMuted);
                GUI.enabled = oldEnabled;
                // Overlays are drawn after GUI.enabled is restored, so they stay usable. They are
                // drawn in this order so the confirmation ends up on top.
                if (vendorPaymentPicker) DrawVendorPaymentPicker();
                if (!string.IsNullOrEmpty(vendorOutfitSlot)) DrawVendorOutfitPicker();
                if (vendorConfirmation != null) DrawVendorConfirmation();
                if (vendorConfirmation == null && !vendorPaymentPicker && string.IsNullOrEmpty(vendorOutfitSlot)) DrawTraderTooltip(1040, contentHeight);
                // Typing counts as active while the focused control's name starts with
                // "WeaverVendor".
                vendorTyping = (GUI.GetNameOfFocusedControl() ?? "").StartsWith("WeaverVendor", StringComparison.Ordinal);
            }
            finally { GUI.matrix = oldMatrix; GUI.enabled = oldEnabled; }
            // Closing happens after the finally block has restored the GUI matrix and enabled
            // state.
            if (leave) CloseVendor();
        }

        /// <summary>
        /// Only one request can be in flight at a time; while one is waiting, new ones are dropped.
        /// A token already set on the packet is kept.
        /// </summary>
        private void VendorRequest(Packet request) { if (vendorWaiting) return; request.token = string.IsNullOrEmpty(request.token) ? Id.New() : request.token; vendorPendingToken = request.token; vendorRequestedAt = p.Now; vendorWaiting = true; vendorMessage = ""; p.Net.Request(request); }
        private List<ItemDrop.ItemData> VendorInventoryItems()
        {
            if (PlayerMenuPreviewActive)
            {
                vendorInventoryItems.Clear();
                return vendorInventoryItems;
            }
            // The inventory is re-read at most once every .4 on the p.Now clock; between reads the
            // cached list is returned. During the player menu preview the list is empty.
            if (p.Now - vendorInventoryReadAt < .4d) return vendorInventoryItems;
            vendorInventoryReadAt = p.Now;
            vendorInventoryItems.Clear();
            // Besides VendorInventory.Eligible, items whose prefab is a vendor deed or a VW_Key_
            // prefab are excluded. The list is ordered by grid row, then column.
            if (Player.m_localPlayer) vendorInventoryItems.AddRange(Player.m_localPlayer.GetInventory().GetAllItems().Where(VendorInventory.Eligible).Where(x => VendorRegularItem(x.m_dropPrefab.name)).OrderBy(x => x.m_gridPos.y).ThenBy(x => x.m_gridPos.x));
            return vendorInventoryItems;
        }
        private static bool VendorRegularItem(string prefab) => prefab != "VW_VendorDeed" && !prefab.StartsWith("VW_Key_", StringComparison.Ordinal);
        /// <summary>
        /// number carries the revision clamped to 0..int.MaxValue (a revision of -3 gives 0), while
        /// value carries it unclamped.
        /// </summary>
        private Packet VendorAction(string op, string listing = "", object payload = null) => new Packet { op = op, id = vendorShop.id, b = listing, number = (int)Math.Min(int.MaxValue, Math.Max(0, vendorShop.revision)), value = vendorShop.revision, json = payload == null ? "" : Transport.Json(payload), token = Id.New() };
        /// <summary>
        /// flag passes along whether removed shops are being shown.
        /// </summary>
        private Packet VendorRemoveAction(VendorShop shop) => new Packet { op = "vendorRemove", id = shop.id, number = (int)Math.Min(int.MaxValue, Math.Max(0, shop.revision)), value = shop.revision, flag = vendorShowRemoved, token = Id.New() };
        private static string VendorRemovalDetails(VendorShop shop) => "Remove " + shop.npc.name + "?\nOwned by " + shop.ownerName + ".\n\n" + "The vendor disappears and cannot be placed again. Its stock and earnings stay stored for the owner to recover.";
        private void ConfirmVendorRemoval(VendorShop shop) => ConfirmVendor("Remove this vendor?", VendorRemovalDetails(shop), VendorRemoveAction(shop));
        private void ConfirmVendor(string titleText, string detail, Packet request) { vendorConfirmTitle = titleText; vendorConfirmText = detail; vendorConfirmation = request; GUI.FocusControl(null); }
        private void DrawVendorConfirmation()
        {
            // The removal dialog is 72 taller and grows equally up and down: the frame top moves
            // from 224 to 188 and its height becomes 378.
            float extra = vendorConfirmation.op == "vendorRemove" ? 72f : 0f;
            DialogueFill(new Rect(0, 0, 1040, 760), new Color(0, 0, 0, .72f));
            DrawNorseFrame(new Rect(245, 224 - extra / 2f, 550, 306 + extra));
            GUI.Label(new Rect(275, 250 - extra / 2f, 490, 38), vendorConfirmTitle, vendorHeading);
            GUI.Label(new Rect(275, 300 - extra / 2f, 490, 138 + extra), vendorConfirmText, vendorLabel);
            if (GUI.Button(new Rect(275, 459 + extra / 2f, 236, 42), "Cancel", vendorButton)) vendorConfirmation = null;
            // The confirmation is cleared before sending. If a request is still waiting,
            // VendorRequest ignores this one.
            if (vendorConfirmation != null && GUI.Button(new Rect(529, 459 + extra / 2f, 236, 42), vendorConfirmation.op == "vendorRemove" ? "Remove vendor" : "Confirm", vendorSelectedStyle)) { Packet action = vendorConfirmation; vendorConfirmation = null; VendorRequest(action); }
        }

        /// <summary>
        /// An empty query matches everything. Otherwise it is a trimmed, case-insensitive substring
        /// match, with null values treated as empty.
        /// </summary>
        private static bool VendorMatches(string query, params string[] values) => string.IsNullOrWhiteSpace(query) || values.Any(value => (value ?? "").IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Falls back to the prefab name, and to "Unknown item" if the prefab is null.
        /// </summary>
        private string VendorName(string prefab) { string name = TradeName(prefab); return string.IsNullOrWhiteSpace(name) ? prefab ?? "Unknown item" : name; }
        private string VendorItemTitle(VendorItem item) => item == null ? "Unavailable item" : item.amount + " × " + VendorName(item.prefab);
        private void VendorPaymentIcon(Rect rect, string prefab) => VendorItemIcon(rect, new VendorItem { prefab = prefab });

        private string VendorItemDetails(VendorItem item)
        {
            if (item == null) return "";
            ItemDrop source = TradeItem(item.prefab);
            // Quality is shown as at least 1.
            string result = "Quality " + Math.Max(1, item.quality);
            if (source && source.m_itemData.m_shared.m_useDurability)
            {
                // Works on a clone so that setting the quality does not change the prefab's item
                // data. A durability of 150 against a maximum of 200 shows "Condition 75%".
                ItemDrop.ItemData measured = source.m_itemData.Clone();
                measured.m_quality = item.quality;
                float maximum = measured.GetMaxDurability();
                if (maximum > 0f) result += "  ·  Condition " + Mathf.Clamp(Mathf.RoundToInt(item.durability / maximum * 100f), 0, 100) + "%";
            }
            // Variant 0 is not shown; otherwise the style is numbered from 1, so variant 2 shows
            // "Style 3".
            if (item.variant > 0) result += "  ·  Style " + (item.variant + 1);
            return result;
        }

        private void VendorItemIcon(Rect rect, VendorItem item)
        {
            ItemDrop source = item == null ? null : TradeItem(item.prefab);
            Sprite[] icons = source ? source.m_itemData.m_shared.m_icons : null;
            // The variant is clamped into the range of the icon array.
            Sprite icon = icons != null && icons.Length > 0 ? icons[Mathf.Clamp(item.variant, 0, icons.Length - 1)] : null;
            DialogueFill(rect, Theme.Background);
            if (!icon || !icon.texture) { GUI.Label(rect, "?", GUI.skin.button); return; }
            // Reading textureRect can throw UnityException, which is handled like a missing icon.
            Rect activeRect; try { activeRect = icon.textureRect; } catch (UnityException) { GUI.Label(rect, "?", GUI.skin.button); return; }
            if (activeRect.width <= 0f || activeRect.height <= 0f) return;
            // Fits the sprite inside a 3-pixel inset while keeping its aspect ratio. A 64×64
            // sprite in a 48×48 rect gets scale 42/64 and is drawn 42×42, centered.
            float scale = Mathf.Min((rect.width - 6f) / activeRect.width, (rect.height - 6f) / activeRect.height);
            var place = new Rect(rect.center.x - activeRect.width * scale / 2f, rect.center.y - activeRect.height * scale / 2f, activeRect.width * scale, activeRect.height * scale);
            // Converts the sprite's pixel rect into normalized texture coordinates for
            // DrawTextureWithTexCoords.
            var coordinates = new Rect(activeRect.x / icon.texture.width, activeRect.y / icon.texture.height, activeRect.width / icon.texture.width, activeRect.height / icon.texture.height);
            GUI.DrawTextureWithTexCoords(place, icon.texture, coordinates);
        }
    }
}
