/*
 * Draws the trade and wallet screens of the admin panel with Unity's immediate-mode GUI: an offer
 * card for each trade party, a paged inventory picker, parcels waiting to be collected, and the
 * wallet with its admin accounts and settings sections. Deposits, withdrawals, balance changes and
 * settings saves build a Packet and hand it to ConfirmTradeAction; the packet is only sent to
 * RequestTrade when DrawTradeConfirmation's Confirm button is pressed. Returning an offer,
 * collecting a parcel and browsing call RequestTrade at once. Scroll positions, page indexes, the
 * selected inventory item and typed amounts live in fields, because the layout is rebuilt every
 * frame. Buttons are disabled by saving GUI.enabled, narrowing it and restoring the saved value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

// ===================================================================
// Admin panel.
// ===================================================================
public sealed partial class AdminUI
{
  /// <summary>
  /// The own flag picks which of the two scroll fields is read and written back, so the local and
  /// remote cards scroll independently.
  /// </summary>
  void DrawTradeOffer(string title, TradeParty party, bool own, float width, float offerHeight)
  {
    GUILayout.BeginVertical(tradeMenuCard, GUILayout.Width(width));
    GUILayout.Label(title, heading);
    GUILayout.Label((own ? "You" : party.name) + (party.confirmed ? " · Confirmed" : " · Reviewing"), tradeMenuHint);
    // Vector2 is a value type, so the updated position must be stored back after EndScrollView or
    // the card would snap to the top each frame.
    var scroll = own ? ownTradeOfferScroll : otherTradeOfferScroll;
    scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(offerHeight));
    foreach (var offer in party.items)
    {
      GUILayout.BeginHorizontal(GUILayout.MinHeight(TradeOfferRowHeight(offer, own, width)));
      var icon = GUILayoutUtility.GetRect(38, 40, GUILayout.Width(38));
      // A null item passes a null prefab and variant 0 to the icon drawer.
      DrawTradeMenuIcon(icon, offer.item?.prefab, offer.item?.variant ?? 0);
      GUILayout.BeginVertical();
      GUILayout.Label(VendorItemTitle(offer.item), tradeMenuText, GUILayout.MinWidth(0));
      GUILayout.Label(VendorItemDetails(offer.item), tradeMenuHint, GUILayout.MinWidth(0));
      GUILayout.EndVertical();
      // Returning an item skips the review step and sends tradeWithdraw immediately, with the
      // offer id carried in b.
      if (own && GUILayout.Button("Return", GUILayout.Width(TextButtonWidth("Return", 76)), GUILayout.MinHeight(32f))) { var packet = TradeAction("tradeWithdraw"); packet.b = offer.id; RequestTrade(packet, false); }
      GUILayout.EndHorizontal();
    }
    if (party.items.Count == 0)
    {
      GUILayout.Label("No items offered", tradeMenuText);
      GUILayout.Label(own ? "Choose an item below to add it here." : "Their items appear here when they add an offer.", tradeMenuHint);
    }
    GUILayout.EndScrollView();
    if (own) ownTradeOfferScroll = scroll; else otherTradeOfferScroll = scroll;
    // The wallet line appears only when the trade view reports the economy as enabled.
    if (tradeView.economyEnabled) GUILayout.Label("Wallet: " + Money(party.walletMinor, tradeView.decimals, tradeView.label), tradeMenuText);
    GUILayout.EndVertical();
  }
  /// <summary>
  /// Builds one line per offered item and adds a money line only when walletMinor is positive, so a
  /// party with no items and a zero balance yields "Nothing".
  /// </summary>
  string TradeOfferSummary(TradeParty party)
  {
    var lines = party.items.Select(x => VendorItemTitle(x.item) + " · " + VendorItemDetails(x.item)).ToList();
    if (party.walletMinor > 0) lines.Add(Money(party.walletMinor, tradeView.decimals, tradeView.label));
    return lines.Count > 0 ? string.Join("\n", lines) : "Nothing";
  }

  /// <summary>
  /// With wallet set, the list keeps only stacks of the economy's deposit item and the review sends
  /// economyDeposit instead of tradeDeposit.
  /// </summary>
  void DrawTradeInventory(bool wallet)
  {
    EnsureTradeMenuStyles();
    if (PlayerMenuPreviewActive) { GUILayout.Label("This player's carried inventory is not available in menu preview.", small); return; }
    var player = Player.m_localPlayer; if (!player) return;
    // The inventory is re-read at most once per unit of p.Now, and the refresh runs even while the
    // section below is collapsed.
    if (p.Now >= tradeInventoryRead)
    {
      tradeInventoryRead = p.Now + 1;
      tradeInventory.Clear(); tradeInventory.AddRange(player.GetInventory().GetAllItems().Where(i => VendorInventory.Eligible(i)));
      // Clears the selection when that stack has left the inventory, so later lines never act on a
      // stale item.
      if (!tradeInventory.Contains(tradeInventorySelected)) tradeInventorySelected = null;
    }
    if (!Section(wallet ? "wallet:deposit" : "trade:inventory", wallet ? "Deposit from inventory" : "Add items from your inventory")) return;
    BeginPanel();
    var oldSearch = tradeSearch; tradeSearch = Field("Search items", tradeSearch);
    // A new search resets to the first page, because the old page could lie beyond the shorter
    // filtered list.
    if (tradeSearch != oldSearch) tradeInventoryPage = 0;
    // An empty search matches every name, since IndexOf with an empty string returns 0.
    var visible = tradeInventory.Where(x => (!wallet || x.m_dropPrefab.name == economyView.itemPrefab) && VendorName(x.m_dropPrefab.name).IndexOf(tradeSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
    if (!visible.Contains(tradeInventorySelected)) tradeInventorySelected = null;
    // Ceiling division with a minimum of one page: 17 items give (17+7)/8 = 3 pages, and 0 items
    // give 1. The clamp pulls the page back inside range after the list shrinks.
    var pages = Math.Max(1, (visible.Count + 7) / 8); tradeInventoryPage = Mathf.Clamp(tradeInventoryPage, 0, pages - 1);
    foreach (var item in visible.Skip(tradeInventoryPage * 8).Take(8))
    {
      var text = VendorName(item.m_dropPrefab.name) + " × " + item.m_stack + "\nQuality " + item.m_quality;
      // Rows are at least 58 high so the 42-pixel icon fits. Text height is measured in a narrower
      // width than the menu to allow for the row style's wide left padding.
      var height = Mathf.Max(58f, tradeMenuRow.CalcHeight(new GUIContent(text), TradeMenuWidth - 112f));
      var row = GUILayoutUtility.GetRect(new GUIContent(text), tradeMenuRow, GUILayout.Height(height), GUILayout.ExpandWidth(true));
      // Choosing a stack resets the amount to "1" and clears keyboard focus so a focused Amount
      // field does not keep showing its old text.
      if (GUI.Button(row, text, tradeInventorySelected == item ? tradeMenuSelectedRow : tradeMenuRow)) { tradeInventorySelected = item; tradeQuantity = "1"; GUI.FocusControl(null); }
      // The icon is drawn after the button so it sits on top of the button's left padding.
      DrawTradeMenuIcon(new Rect(row.x + 10, row.center.y - 21, 42, 42), item.m_dropPrefab.name, item.m_variant);
    }
    TradePager(ref tradeInventoryPage, pages);
    if (visible.Count == 0) GUILayout.Label(tradeSearch != "" ? "No items match your search." : wallet ? "You do not have the wallet's deposit item." : "No items can be offered from your inventory right now.", tradeMenuText);
    if (tradeInventorySelected == null) { GUILayout.Label("Select an item, choose an amount, then review it before sending.", tradeMenuHint); EndPanel(); return; }
    GUILayout.Space(8); GUILayout.Label("Selected: " + VendorName(tradeInventorySelected.m_dropPrefab.name), heading);
    tradeQuantity = Field("Amount", tradeQuantity);
    GUILayout.Label("You have " + tradeInventorySelected.m_stack + " in this stack.", tradeMenuHint);
    var oldEnabled = GUI.enabled;
    // The amount must parse and lie between 1 and the smaller of the stack size and 1000. With a
    // stack of 20, "25" fails and so does "abc".
    var valid = int.TryParse(tradeQuantity, out var amount) && amount >= 1 && amount <= tradeInventorySelected.m_stack && amount <= 1000;
    GUI.enabled = oldEnabled && valid;
    // The lambda runs only on a click, and GUI.enabled is false while the amount is invalid, so
    // the captured amount is always a valid value when it runs.
    TradeMenuButton(wallet ? "Review deposit" : "Review item offer", () =>
    {
      // Capture takes the chosen amount from the selected stack, and that snapshot is serialized
      // into the packet's json.
      var offered = VendorInventory.Capture(tradeInventorySelected, amount);
      var packet = wallet ? new() { op = "economyDeposit" } : TradeAction("tradeDeposit");
      packet.json = Transport.Json(offered, false);
      var text = wallet ? "Deposit " + VendorItemTitle(offered) + " into your wallet?" : "Offer " + VendorItemTitle(offered) + "?\n" + VendorItemDetails(offered) + "\n\nThe server holds this item until the trade finishes or you cancel.";
      ConfirmTradeAction(packet, text);
    });
    GUI.enabled = oldEnabled;
    if (!valid) GUILayout.Label("Choose a whole number from 1 to " + Math.Min(1000, tradeInventorySelected.m_stack) + ".", tradeMenuHint);
    EndPanel();
  }

  /// <summary>
  /// Lists undelivered parcels from the page the server last sent, two per page, with a Collect
  /// button that works only for the character that owns the parcel.
  /// </summary>
  void DrawTradeRecovery()
  {
    var parcels = tradeView.parcels.Where(x => !x.delivered).ToList();
    // parcelCount is the server's total across pages, so this check can hide the section even when
    // the filtered local list is empty.
    if (tradeView.parcelCount == 0) return;
    GUILayout.Space(12); GUILayout.Label("Items to collect", heading); GUILayout.Label("Completed trades and returned offers wait here until you collect them.", tradeMenuText);
    foreach (var parcel in parcels)
    {
      BeginPanel(); GUILayout.Label(parcel.label, small); foreach (var item in parcel.items) GUILayout.Label(VendorItemTitle(item), small);
      var mine = Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == parcel.character;
      // Collect stays disabled while a transfer is recorded on the parcel or another character is
      // active.
      var old = GUI.enabled; GUI.enabled = old && mine && parcel.transfer == "";
      Button(parcel.transfer == "" ? "Collect" : "Finishing transfer…", () => RequestTrade(new() { op = "tradeRecover", id = parcel.id }, false));
      GUI.enabled = old;
      if (!mine) GUILayout.Label("Use the original character to collect these items.", small);
      EndPanel();
    }
    // Two parcels per page: 5 parcels give (5+1)/2 = 3 pages. A changed page asks the server for
    // that page with tradeBrowse.
    var oldPage = tradeParcelPage; TradePager(ref tradeParcelPage, Math.Max(1, (tradeView.parcelCount + 1) / 2));
    if (tradeParcelPage != oldPage) RequestTrade(new() { op = "tradeBrowse", number = tradeParcelPage }, false);
  }

  /// <summary>
  /// Requests wallet data while none is pending and returns until economyView arrives. A stored
  /// confirmation replaces the whole menu, and the call at the bottom shows the review panel in the
  /// same frame a button sets one.
  /// </summary>
  void DrawEconomyMenu()
  {
    // A settings refresh repeats the current account search and page, so the admin list stays
    // where it was.
    if (walletSettingsRefresh && !tradeWaiting) { walletSettingsRefresh = false; RequestTrade(new() { op = "economyBrowse", text = economyAccountSearch, number = economyAccountPage }, true); }
    if (economyView == null && !tradeWaiting) RequestTrade(new() { op = "economyBrowse" }, false);
    TradeHeader("Wallet", "economyBrowse"); if (economyView == null) return;
    EnsureTradeMenuStyles();
    if (tradeConfirmation != null) { DrawTradeConfirmation(); return; }
    BeginPanel(); GUILayout.Label("Your balance", tradeMenuHint);
    GUILayout.Label(Money(economyView.balanceMinor, economyView.decimals, economyView.label), heading);
    if (economyView.availableMinor != economyView.balanceMinor) GUILayout.Label("Available: " + Money(economyView.availableMinor, economyView.decimals, economyView.label) + " · The rest is reserved for an open trade.", small);
    if (!economyView.enabled) GUILayout.Label("Wallet payments are disabled by the server. Saved balances are kept.", small);
    else GUILayout.Label("Wallet funds can be offered in player trades. Item deposits and withdrawals are set by the server.", tradeMenuText);
    EndPanel();
    // Wallet actions are disabled while a request is pending or the server has the wallet turned
    // off.
    var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && !tradeWaiting && economyView.enabled;
    if (economyView.itemPrefab != "")
    {
      GUILayout.Label("1 " + VendorName(economyView.itemPrefab) + " = " + Money(economyView.itemUnitsMinor, economyView.decimals, economyView.label), small);
      // The deposit picker draws with the GUI.enabled set above and restores it itself.
      DrawTradeInventory(true);
      economyQuantity = Field("Items to withdraw", economyQuantity);
      // Withdrawals accept a whole number from 1 to 1000 and are not checked against the balance
      // here.
      var count = int.TryParse(economyQuantity, out var quantity) && quantity >= 1 && quantity <= 1000;
      GUI.enabled = oldEnabled && !tradeWaiting && economyView.enabled && count;
      Button("Review withdrawal", () => ConfirmTradeAction(new() { op = "economyWithdraw", number = quantity }, "Withdraw " + quantity + " × " + VendorName(economyView.itemPrefab) + " from your wallet?"));
    }
    GUI.enabled = oldEnabled;
    GUILayout.Label("PayDay: " + (economyView.payday ? "On" : "Off") + " · TaxMan: " + (economyView.tax ? "On" : "Off"), small);
    if (economyView.admin && Section("wallet:admin", "Admin accounts"))
    {
      economyAccountSearch = Field("Find account", economyAccountSearch);
      // The Search button trims the query to 64 characters and omits the page.
      Button("Search accounts", () => RequestTrade(new() { op = "economyBrowse", text = economyAccountSearch.Length > 64 ? economyAccountSearch[..64] : economyAccountSearch }, false));
      var oldAccountPage = economyAccountPage;
      // Twenty accounts per page: 45 accounts give (45+19)/20 = 3 pages.
      TradePager(ref economyAccountPage, Math.Max(1, (economyView.accountCount + 19) / 20));
      if (economyAccountPage != oldAccountPage) RequestTrade(new() { op = "economyBrowse", text = economyAccountSearch, number = economyAccountPage }, false);
      Pick("Account", economyAccount, id => economyAccount = id, economyView.accounts.Select(x => (x.owner, x.name + " · " + x.owner)));
      // The picked account is looked up only in the current page of results, so switching pages
      // can hide the balance controls until another account is picked.
      var account = economyView.accounts.Find(x => x.owner == economyAccount);
      if (account != null)
      {
        GUILayout.Label("Balance: " + Money(account.balanceMinor, economyView.decimals, economyView.label), small);
        economyAmount = Field("Add or subtract", economyAmount);
        // Admin balance changes ignore economyView.enabled and are blocked only while a request is
        // pending. The amount is sent as typed text.
        GUI.enabled = oldEnabled && !tradeWaiting;
        Button("Review balance change", () => ConfirmTradeAction(new() { op = "economyAdjust", a = account.owner, text = economyAmount }, "Change " + account.name + "'s wallet by " + economyAmount + " " + economyView.label + "?"));
        GUI.enabled = oldEnabled;
      }
    }
    if (economyView.admin && Section("wallet:settings", "Economy settings")) DrawEconomySettings();
    DrawTradeConfirmation();
  }
  /// <summary>
  /// Edits economySettings in place and sends nothing until Save is confirmed. Discard replaces the
  /// draft with a copy of the server's settings. Both intervals are clamped to 1 through 10080
  /// minutes.
  /// </summary>
  void DrawEconomySettings()
  {
    if (economySettings == null) return; var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && !tradeWaiting;
    economySettings.enabled = MenuToggle(economySettings.enabled, "Wallet enabled");
    economySettings.label = Field("Currency name", economySettings.label);
    // The first option, with an empty id, turns item deposits off. The rest are catalog entries of
    // kind "Item".
    Pick("Deposit item", economySettings.itemPrefab, value => economySettings.itemPrefab = value,
      new[] { ("", "No item deposits") }.Concat(p.Catalog.Entries.Where(x => x.kind == "Item").Select(x => (x.id, x.name))));
    economySettings.itemValue = Field("Value per item", economySettings.itemValue);
    economySettings.payday = MenuToggle(economySettings.payday, "PayDay · recurring payment to players");
    economySettings.paydayAmount = Field("Payment", economySettings.paydayAmount);
    economySettings.paydayMinutes = Mathf.Clamp((int)Number("Pay every (minutes)", economySettings.paydayMinutes, 144f), 1, 10080);
    economySettings.tax = MenuToggle(economySettings.tax, "TaxMan · recurring wallet tax");
    economySettings.taxPercent = Field("Tax percent", economySettings.taxPercent);
    economySettings.taxMinutes = Mathf.Clamp((int)Number("Tax every (minutes)", economySettings.taxMinutes, 144f), 1, 10080);
    GUILayout.Label("PayDay and TaxMan start off. Physical Coins are separate from this saved wallet unless you enable item deposits.", small);
    ActionButtons(("Save settings", () => ConfirmTradeAction(new() { op = "economySettings", json = Transport.Json(economySettings, false) }, "Apply these economy settings to the server?")),
      ("Discard", () => economySettings = Copy(economyView.settings)));
    ActionButtons(("Run PayDay now", () => ConfirmTradeAction(new() { op = "economyPayday" }, "Run the configured PayDay payment now?")),
      ("Run TaxMan now", () => ConfirmTradeAction(new() { op = "economyTax" }, "Apply the configured wallet tax now?")));
    GUI.enabled = oldEnabled;
  }
  /// <summary>
  /// Amounts are kept in minor units and converted with the given number of decimals by
  /// TradeMoney.Format before the currency label is appended.
  /// </summary>
  static string Money(long amount, int decimals, string label) => TradeMoney.Format(amount, decimals) + " " + label;
  /// <summary>
  /// Stores the packet and prompt with the current session revision, or 0 when there is no session.
  /// </summary>
  void ConfirmTradeAction(Packet packet, string text) { tradeConfirmation = packet; tradeConfirmationText = text; tradeConfirmationRevision = tradeView?.session?.revision ?? 0; }
  /// <summary>
  /// Confirm sends the stored packet but leaves it stored. Only Back clears it here.
  /// </summary>
  void DrawTradeConfirmation()
  {
    if (tradeConfirmation == null) return;
    EnsureTradeMenuStyles(); BeginPanel(); GUILayout.Label(tradeConfirmation.op == "tradeConfirm" ? "Check both offers" : "Review this action", heading);
    GUILayout.Label(tradeConfirmationText, tradeMenuText);
    var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && !tradeWaiting;
    // The two buttons share the menu width minus the panel padding and a 12-pixel gap, each at
    // least 90 wide.
    GUILayout.BeginHorizontal(); var buttonWidth = Mathf.Max(90, (TradeMenuWidth - framedPanel.padding.horizontal - 12) / 2);
    if (GUILayout.Button("Confirm", GUILayout.Width(buttonWidth), GUILayout.MinHeight(36))) RequestTrade(tradeConfirmation, false);
    if (GUILayout.Button("Back", GUILayout.Width(buttonWidth), GUILayout.MinHeight(36))) tradeConfirmation = null;
    GUILayout.EndHorizontal(); GUI.enabled = oldEnabled; EndPanel();
  }
  float TradeMenuWidth => MenuContentWidth;
  /// <summary>
  /// Styles are rebuilt only when the framedPanel reference changes. Several copy an earlier one,
  /// so the order matters: hint from text, selected row from row, step from hint, active step from
  /// step.
  /// </summary>
  void EnsureTradeMenuStyles()
  {
    if (tradeMenuSource == framedPanel) return; tradeMenuSource = framedPanel;
    tradeMenuText = new(menuSkin.label) { wordWrap = true, richText = false, padding = new(0, 0, 1, 1) }; tradeMenuText.normal.textColor = Theme.Text;
    tradeMenuHint = new(tradeMenuText); tradeMenuHint.normal.textColor = Theme.Muted;
    tradeMenuCard = new(framedPanel) { margin = new(0, 0, 3, 5), padding = new(10, 10, 6, 6) };
    tradeMenuRow = new(playerTabStyle) { alignment = TextAnchor.MiddleLeft, wordWrap = true, richText = false, padding = new(64, 12, 8, 8), margin = new(0, 0, 2, 3) };
    tradeMenuSelectedRow = new(tradeMenuRow) { normal = { background = playerTabSelected.normal.background, textColor = Theme.Accent } };
    tradeMenuStep = new(tradeMenuHint) { alignment = TextAnchor.MiddleCenter, padding = new(6, 6, 8, 8) };
    tradeMenuActiveStep = new(tradeMenuStep) { normal = { textColor = Theme.Accent } };
  }
  /// <summary>
  /// Splits the row into three equal columns whose height fits the tallest wrapped label, at least
  /// 30. The accent underline is painted only on Repaint events beneath the current step. A current
  /// value outside 0 to 2 highlights none.
  /// </summary>
  void DrawTradeSteps(int current)
  {
    var steps = new[] { "1  Choose player", "2  Add offers", "3  Both confirm" };
    var height = Mathf.Max(30f, steps.Max(step => tradeMenuActiveStep.CalcHeight(new(step), TradeMenuWidth / steps.Length)));
    var rect = GUILayoutUtility.GetRect(0, 0, height, height, GUILayout.ExpandWidth(true));
    var width = rect.width / steps.Length;
    for (var i = 0; i < steps.Length; i++)
    {
      var style = i == current ? tradeMenuActiveStep : tradeMenuStep; var area = new Rect(rect.x + i * width, rect.y, width, rect.height);
      GUI.Label(area, steps[i], style); if (i == current && Event.current.type == EventType.Repaint) DialogueFill(new(area.x+8,area.yMax-2,area.width-16,2), Theme.Accent);
    }
  }
  void TradeMenuButton(string text, Action action) { if (GUILayout.Button(text, GUILayout.MinHeight(36))) action(); }
  /// <summary>
  /// The variant is clamped into the icon array, so an out-of-range variant shows the nearest icon
  /// instead of failing.
  /// </summary>
  void DrawTradeMenuIcon(Rect rect, string prefab, int variant = 0)
  {
    DialogueFill(rect, Theme.Background);
    var item = TradeItem(prefab);
    var icons = item ? item.m_itemData.m_shared.m_icons : null;
    var sprite = icons != null && icons.Length > 0 ? icons[Mathf.Clamp(variant, 0, icons.Length - 1)] : null;
    if (!sprite || !sprite.texture) { GUI.Label(rect, "?", GUI.skin.button); return; }
    Rect source;
    // Unity throws from textureRect for tightly packed atlas sprites, so that case falls back to
    // the "?" label.
    try { source = sprite.textureRect; } catch (UnityException) { GUI.Label(rect, "?", GUI.skin.button); return; }
    if (source.width <= 0 || source.height <= 0) return;
    // The scale keeps the aspect ratio and leaves a 3-pixel margin on each side. A 64 by 32 source
    // in a 42 by 42 rect scales by min(36/64, 36/32) = 0.5625.
    var scale = Mathf.Min((rect.width - 6f) / source.width, (rect.height - 6f) / source.height);
    var size = new Rect(rect.center.x - source.width * scale / 2f, rect.center.y - source.height * scale / 2f,
      source.width * scale, source.height * scale);
    // Texture coordinates are the sprite's pixel rect divided by the texture size, so only the
    // sprite's part of a shared atlas is drawn.
    var texture = new Rect(source.x / sprite.texture.width, source.y / sprite.texture.height, source.width / sprite.texture.width, source.height / sprite.texture.height);
    GUI.DrawTextureWithTexCoords(size, sprite.texture, texture, true);
  }
  /// <summary>
  /// Draws nothing for a single page. Callers compare the page before and after the call to detect
  /// a change and request new data.
  /// </summary>
  void TradePager(ref int page, int pages)
  {
    if (pages <= 1) return; var width = Mathf.Max(TextButtonWidth("Previous", 90), TextButtonWidth("Next", 90));
    GUILayout.BeginHorizontal();
    if (GUILayout.Button("Previous", GUILayout.Width(width), GUILayout.MinHeight(32f))) page = Math.Max(0, page - 1);
    GUILayout.Label((page + 1) + " / " + pages, small);
    if (GUILayout.Button("Next", GUILayout.Width(width), GUILayout.MinHeight(32f))) page = Math.Min(pages - 1, page + 1);
    GUILayout.EndHorizontal();
  }
  void DrawTravelRules()
  {
    // A missing view or policy shows the waiting message, and the rules label appears once the
    // policy arrives.
    var policy = p.View?.policy;
    if (policy == null) { GUILayout.Label("Waiting for the server's travel rules.", small); return; }
    var gear = policy.BlockTravelWithRestrictedItems ? "Restricted items blocked" : "Restricted items allowed";
    var weight = policy.BlockTravelWhenEncumbered ? "Carry limit enforced" : "No carry limit for travel";
    GUILayout.Label("Server rules: " + gear + " · " + weight, small);
  }
}
