/*
 * Runs the client side of player-to-player trading and the wallet economy view. Every request goes
 * through RequestTrade, which stamps a fresh token and sets tradeWaiting. ReceiveTrade and
 * ReceiveEconomy store the returned view or message, and they clear the wait only for that token
 * or an empty one. On each GUI pass DrawTradeMenu fetches a view if none is held and works out
 * which party is the local player. It then draws invitations, offers, inventory, wallet funds and
 * recovery according to the session state. An open tradeConfirmation replaces the normal body, and
 * ResetTradeUI returns all of this shared state to its starting values.
 */
namespace VariantWeaver;

public sealed partial class AdminUI {
  public void ReceiveTrade(Packet packet) {
    if (packet.op == "tradeView") {
      Core.TradeView received = Transport.Parse<Core.TradeView>(packet.json);
      if (received == null) return;
      // Suppose a trade confirmation dialog is open and the incoming session revision differs from
      // tradeConfirmationRevision. Confirming would then apply to an offer the player has not
      // seen, so the dialog is dropped and the player is asked to review again.
      if (tradeConfirmation?.op.StartsWith("trade", StringComparison.Ordinal) == true &&
        received.session?.revision != tradeConfirmationRevision) {
        tradeConfirmation = null;
        tradeMessage = "The offer changed. Review it again before confirming.";
      }
      tradeView = received;
      // The parcel page follows the server's view, so a refresh lands on the page the server
      // actually returned.
      tradeParcelPage = received.parcelPage;
    } else tradeMessage = packet.text;
    // A reply carrying an older, non-empty token leaves the wait in place, so a stale answer
    // cannot unlock the buttons while a newer request is still pending.
    if (packet.token == tradeToken || packet.token == "") tradeWaiting = false;
  }
  public void ReceiveEconomy(Packet packet) {
    if (packet.op == "economyView") {
      economyView = Transport.Parse<Core.EconomyView>(packet.json);
      if (economyView != null) economyAccountPage = economyView.accountPage;
      // The settings are copied only when no copy is held, so later views do not overwrite the
      // local copy. ResetTradeUI nulls it so that the next view supplies a fresh one.
      if (economySettings == null && economyView?.settings != null)
        economySettings = Copy(economyView.settings);
    } else tradeMessage = packet.text;
    if (packet.token == tradeToken || packet.token == "") tradeWaiting = false;
  }
  /// <summary>
  /// Clears every piece of trade and economy UI state, including the pending token, so any reply
  /// that arrives afterwards no longer matches tradeToken.
  /// </summary>
  void ResetTradeUI() {
    tradeView = null;
    economyView = null; economySettings = null;
    tradeInventorySelected = null; tradeInventory.Clear();
    tradeWaiting = false; tradeConfirmation = null; tradeToken = tradeMessage = "";
    tradeParcelPage = economyAccountPage = tradeInventoryPage = tradePeoplePage = 0;
    economyAccountSearch = nearbyTradeSearch = ""; ownTradeOfferScroll = otherTradeOfferScroll = Vector2.zero;
    walletSettingsRefresh = tradeSettingsRefresh = false;
  }
  /// <summary>
  /// Calls made while a request is outstanding are dropped, so at most one trade request is in
  /// flight. Passing refreshOnly keeps an open confirmation dialog alive across the refresh.
  /// </summary>
  void RequestTrade(Packet packet, bool refreshOnly = false) {
    if (tradeWaiting) return;
    // The token pairs the reply with this request, and tradeRequested feeds the timeout in
    // TradeHeader.
    packet.token = Core.Id.New(); tradeToken = packet.token; tradeWaiting = true; tradeRequested = p.Now;
    if (!refreshOnly) tradeConfirmation = null;
    tradeMessage = "Waiting for the server…"; p.Net.Request(packet);
  }
  /// <summary>
  /// Sends the session id and revision the player is looking at. With no session this gives an
  /// empty id and 0, and the checked cast throws OverflowException if the revision exceeds the int
  /// range.
  /// </summary>
  Packet TradeAction(string op) => new() { op = op, id = tradeView?.session?.id ?? "", number = checked((int)(tradeView?.session?.revision ?? 0)) };
  void TradeHeader(string title, string browse) {
    // Once p.Now has advanced more than 35 past the request without a reply, the wait is released
    // so the player can refresh instead of staying locked.
    if (tradeWaiting && p.Now - tradeRequested > 35) { tradeWaiting = false; tradeMessage = "No reply yet. Refresh before trying again."; }
    GUILayout.BeginHorizontal();
    GUILayout.Label(title, heading);
    GUILayout.FlexibleSpace();
    // GUI.enabled is saved and restored so that the disabled Refresh button does not grey out the
    // controls that follow it.
    bool enabled = GUI.enabled; GUI.enabled = enabled && !tradeWaiting;
    if (GUILayout.Button("Refresh", GUILayout.Width(TextButtonWidth("Refresh", 85)), GUILayout.MinHeight(34))) RequestTrade(new() { op = browse });
    GUI.enabled = enabled;
    GUILayout.EndHorizontal();
    if (tradeMessage != "") GUILayout.Label(tradeMessage, small);
  }
  void DrawTradeMenu() {
    EnsureTradeMenuStyles();
    // Refreshes on the current parcel page with refreshOnly set, so an open confirmation dialog is
    // not discarded.
    if (tradeSettingsRefresh && !tradeWaiting) {
      tradeSettingsRefresh = false;
      RequestTrade(new() { op = "tradeBrowse", number = tradeParcelPage }, true);
    }
    // Fetches automatically whenever no view is held and nothing is pending, for example right
    // after ResetTradeUI.
    if (tradeView == null && !tradeWaiting) RequestTrade(new() { op = "tradeBrowse" });
    TradeHeader("Player trade", "tradeBrowse");
    if (tradeView == null) { GUILayout.Label("Finding nearby players and your saved trades…", tradeMenuText); return; }
    bool enabled = GUI.enabled; GUI.enabled = enabled && !tradeWaiting && !tradeView.busy;
    var session = tradeView.session; bool active = session != null && session.state != "settled" && session.state != "cancelled";
    // The local party is the side whose identity matches tradeView.self, and the other side is the
    // counterpart. For example, if second matches self, then own is second and other is first.
    var own = active ? session.first.identity == tradeView.self ? session.first : session.second : null;
    var other = active ? session.first.identity == tradeView.self ? session.second : session.first : null;
    // This also counts as confirmed while the tradeConfirm dialog is open, so the step display
    // advances as soon as the player starts confirming.
    bool ownConfirmed = own?.confirmed == true || tradeConfirmation?.op == "tradeConfirm";
    // The step index is 0 when there is no active session or the session is invited, 2 once the
    // player has confirmed, and 1 otherwise.
    DrawTradeSteps(active ? session.state == "invited" ? 0 : ownConfirmed ? 2 : 1 : 0);
    GUILayout.Space(6);
    // The confirmation dialog replaces the rest of the menu, with the controls re-enabled so its
    // buttons still work while the menu is busy.
    if (tradeConfirmation != null) { GUI.enabled = enabled; DrawTradeConfirmation(); return; }
    if (session == null || session.state == "settled" || session.state == "cancelled") {
      if (session != null) GUILayout.Label(session.state == "settled" ? "Trade completed. Your new items are ready to collect below." : "Trade cancelled. " + session.reason, tradeMenuText);
      DrawTradeInvitations();
    } else {
      GUIContent title = new("Trading with " + other.name);
      float titleHeight = Mathf.Max(28, heading.CalcHeight(title, TradeMenuWidth) + 6);
      GUILayout.Label(title, heading, GUILayout.Height(titleHeight));
      if (session.state == "invited") {
        BeginPanel();
        GUILayout.Label(own.accepted ? "Invitation sent" : "You have a trade invitation", heading);
        GUILayout.Label(own.accepted ? "Waiting for " + other.name + " to accept. You can cancel below." : other.name + " wants to exchange items with you. Accept to review both offers.", tradeMenuText);
        if (!own.accepted) TradeMenuButton("Accept invitation", () => RequestTrade(TradeAction("tradeAccept")));
        EndPanel();
      } else {
        DrawTradeControls(own, other);
        float columnWidth = TradeMenuWidth;
        // Offers sit side by side at widths of 680 or more. For example, a width of 700 gives two
        // columns of (700 - 12) / 2 = 344.
        bool side = columnWidth >= 680;
        if (side) GUILayout.BeginHorizontal();
        float sectionWidth = side ? (columnWidth - 12) / 2 : columnWidth;
        // Both columns share one preview height, the taller of the two clamped to the range 64 to
        // 260, so that they line up.
        float previewHeight = Mathf.Clamp(Mathf.Max(TradeOfferPreviewHeight(own, true, sectionWidth), TradeOfferPreviewHeight(other, false, sectionWidth)), 64, 260);
        DrawTradeOffer("YOU GIVE", own, true, sectionWidth, previewHeight);
        if (side) GUILayout.Space(8);
        DrawTradeOffer("YOU RECEIVE", other, false, sectionWidth, previewHeight);
        if (side) GUILayout.EndHorizontal();
        GUILayout.Space(6);
        DrawTradeInventory(false);
        if (tradeView.economyEnabled && Section("trade:wallet", "Add wallet funds", false, "Available: " + Money(tradeView.availableMinor, tradeView.decimals, tradeView.label))) {
          BeginPanel();
          tradeAmount = Field("Wallet offer", tradeAmount);
          TradeMenuButton("Update wallet offer", () => RequestTrade(new() { op = "tradeWallet", id = session.id, number = checked((int)session.revision), text = tradeAmount }));
          GUILayout.Label("Enter 0 to remove wallet funds from your offer.", tradeMenuHint);
          EndPanel();
        }
      }
      // Only the invited state needs this extra Cancel button, because DrawTradeControls already
      // draws one for active offers.
      if (session.state == "invited") {
        GUI.enabled = enabled && !tradeWaiting;
        TradeMenuButton("Cancel trade", () => ConfirmTradeAction(TradeAction("tradeCancel"), "Cancel this trade? Deposited items will be returned through your saved recovery parcels."));
      }
    }
    GUI.enabled = enabled && !tradeWaiting;
    DrawTradeRecovery();
    GUI.enabled = enabled;
    DrawTradeConfirmation();
  }
  void DrawTradeControls(Core.TradeParty own, Core.TradeParty other) {
    float buttonHeight = Mathf.Max(36, menuSkin.button.CalcHeight(new("Review and confirm trade"), TradeMenuWidth / 2));
    Rect row = GUILayoutUtility.GetRect(0, 0, buttonHeight, buttonHeight, GUILayout.ExpandWidth(true));
    // The row is split into two buttons with an 8-pixel gap. For example, a row 600 wide gives two
    // buttons of 296.
    float buttonWidth = (row.width - 8) / 2;
    bool enabled = GUI.enabled;
    // The Confirm button is disabled once the player's own offer is confirmed. Restoring enabled
    // afterwards keeps Cancel clickable.
    GUI.enabled = enabled && !own.confirmed;
    if (GUI.Button(new(row.x, row.y, buttonWidth, buttonHeight), own.confirmed ? "Your offer is confirmed" : "Review and confirm trade"))
      ConfirmTradeAction(TradeAction("tradeConfirm"), "You give:\n" + TradeOfferSummary(own) + "\n\nYou receive:\n" + TradeOfferSummary(other) + "\n\nThe trade finishes after both players confirm.");
    GUI.enabled = enabled;
    if (GUI.Button(new(row.x + buttonWidth + 8, row.y, buttonWidth, buttonHeight), "Cancel trade"))
      ConfirmTradeAction(TradeAction("tradeCancel"), "Cancel this trade? Deposited items will be returned through your saved recovery parcels.");
    GUILayout.Label(other.confirmed ? other.name + " has confirmed. Changing an offer clears both confirmations." : "Both players confirm. Changing an offer clears both confirmations.", tradeMenuHint);
  }
  void DrawTradeInvitations() {
    BeginPanel();
    GUILayout.Label("Choose a trading partner", heading);
    if (!tradeView.enabled) { GUILayout.Label("Direct trading is disabled by the server. You can still collect saved items below.", tradeMenuText); EndPanel(); return; }
    GUILayout.Label("Invite a nearby player. You will both see the items and payment before confirming.", tradeMenuText);
    // The search field appears only when more than four players are nearby or a search is already
    // active. Any edit to it jumps back to the first page.
    if (tradeView.nearby.Count > 4 || nearbyTradeSearch != "") { string before = nearbyTradeSearch; nearbyTradeSearch = Field("Find player", nearbyTradeSearch); if (before != nearbyTradeSearch) tradePeoplePage = 0; }
    // A null name is treated as empty. An empty search string matches at index 0, so with no
    // search every nearby player is listed.
    var matching = tradeView.nearby.Where(person => (person.name ?? "").IndexOf(nearbyTradeSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
    // Matches are paged eight at a time, rounding up, with at least one page. For example, 17
    // matches give (17 + 7) / 8 = 3 pages, and 0 matches give 1 page so the clamp has a valid
    // range.
    int pages = Math.Max(1, (matching.Count + 7) / 8);
    tradePeoplePage = Mathf.Clamp(tradePeoplePage, 0, pages - 1);
    foreach (var person in matching.Skip(tradePeoplePage * 8).Take(8)) {
      GUILayout.BeginHorizontal(tradeMenuCard, GUILayout.MinHeight(52));
      GUILayout.Label(person.name, tradeMenuText, GUILayout.MinWidth(0));
      GUILayout.FlexibleSpace();
      if (GUILayout.Button("Invite to trade", GUILayout.Width(TextButtonWidth("Invite to trade", 132)), GUILayout.Height(34))) RequestTrade(new() { op = "tradeInvite", peer = person.peer });
      GUILayout.EndHorizontal();
    }
    TradePager(ref tradePeoplePage, pages);
    if (tradeView.nearby.Count == 0) { GUILayout.Space(6); GUILayout.Label("No players nearby", heading); GUILayout.Label("Move closer to someone and press Refresh. Your inventory stays yours until you add an offer.", tradeMenuText); }
    else if (matching.Count == 0) GUILayout.Label("No players match that name.", tradeMenuText);
    EndPanel();
  }
  /// <summary>
  /// For the player's own offers, the text width also leaves room for the Return button plus an
  /// 8-pixel gap. The result never drops below 40.
  /// </summary>
  float TradeOfferTextWidth(bool own, float width) {
    float buttonWidth = own ? TextButtonWidth("Return", 76) + 8 : 0;
    return Mathf.Max(40, width - tradeMenuCard.padding.horizontal - buttonWidth - 70);
  }
  float TradeOfferRowHeight(Core.TradeEscrowOffer offer, bool own, float width) {
    float textWidth = TradeOfferTextWidth(own, width);
    float titleHeight = tradeMenuText.CalcHeight(new(VendorItemTitle(offer.item)), textWidth);
    float detailHeight = tradeMenuHint.CalcHeight(new(VendorItemDetails(offer.item)), textWidth);
    // Each row is at least 52 high, and grows to fit the wrapped title and detail text.
    return Mathf.Max(52, titleHeight + detailHeight + tradeMenuText.margin.vertical + tradeMenuHint.margin.vertical + 8);
  }
  float TradeOfferPreviewHeight(Core.TradeParty party, bool own, float width) {
    // Only the first two offered items count, so the preview is sized for at most two rows. Each
    // row adds 4 for spacing, plus 4 overall.
    if (party.items.Count > 0) return party.items.Take(2).Sum(offer => TradeOfferRowHeight(offer, own, width) + 4) + 4;
    float textWidth = Mathf.Max(40, width - tradeMenuCard.padding.horizontal - 20);
    string help = own ? "Choose an item below to add it here." : "Their items appear here when they add an offer.";
    return tradeMenuText.CalcHeight(new("No items offered"), textWidth) + tradeMenuHint.CalcHeight(new(help), textWidth) + tradeMenuText.margin.vertical + tradeMenuHint.margin.vertical + 8;
  }
}
