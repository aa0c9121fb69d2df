/*
 * Draws an NPC trader screen from the current dialogue node's choices. Category tabs and a search
 * box filter the trade choices into a scrolling list, a side panel summarises the selected offer,
 * and choices without a valid trade become navigation buttons below. DrawTrader returns the index
 * of the clicked choice, or -1, and keeps the selection, scroll positions and tooltip in fields
 * between GUI passes. Inventory counts come from TradeBalance, which caches them once per frame.
 * DrawTraderLine shortens long text and records the full text, which DrawTraderTooltip draws last
 * so it sits on top.
 */
namespace VariantWeaver;

public sealed partial class AdminUI {
  int TradeBalance(string prefab) {
    // During a preview dialogue, counts come from the preview object rather than the real
    // inventory.
    if (Dialogue?.a == "preview" && preview != null) return preview.Count(prefab);
    // The cache is emptied whenever the frame number changes. Many rows query the same prefab, but
    // ClientActions.Available then runs at most once per prefab per frame.
    if (balanceFrame != Time.frameCount) { tradeBalances.Clear(); balanceFrame = Time.frameCount; }
    if (!tradeBalances.TryGetValue(prefab, out int balance))
      tradeBalances[prefab] = balance = ClientActions.Available(prefab);
    return balance;
  }
  void TradeIcon(Rect rect, string prefab) {
    DialogueFill(rect, Theme.Background);
    ItemDrop item = TradeItem(prefab);
    Sprite icon = item ? item.m_itemData.GetIcon() : null;
    if (icon == null || icon.texture == null) { GUI.Label(rect, "?", tradeButton); return; }
    Rect coordinates;
    // Reading textureRect can throw UnityException. In that case the icon falls back to a question
    // mark.
    try { coordinates = icon.textureRect; } catch (UnityException) { GUI.Label(rect, "?", tradeButton); return; }
    if (coordinates.width <= 0 || coordinates.height <= 0) return;
    // The icon is scaled uniformly to fit with a 3-pixel margin on each side and then centred. For
    // example, a 64×32 sprite in a 52×52 rect gets scale min(46/64, 46/32) = 0.71875 and is drawn
    // 46×23.
    float scale = Mathf.Min((rect.width - 6) / coordinates.width, (rect.height - 6) / coordinates.height);
    Rect drawn = new(rect.center.x - coordinates.width * scale / 2, rect.center.y - coordinates.height * scale / 2, coordinates.width * scale, coordinates.height * scale);
    // Texture coordinates are the sprite's pixel rect divided by the texture size, which gives
    // values between 0 and 1.
    Rect texture = new(coordinates.x / icon.texture.width, coordinates.y / icon.texture.height, coordinates.width / icon.texture.width, coordinates.height / icon.texture.height);
    GUI.DrawTextureWithTexCoords(drawn, icon.texture, texture, true);
  }
  bool VisibleOffer(Core.TradeOffer offer) {
    // Null or invalid offers are never shown. The "All" tab accepts every category.
    if (offer == null || !offer.Valid || (traderTab != "All" && traderTab != offer.Category)) return false;
    if (string.IsNullOrWhiteSpace(traderSearch)) return true;
    string search = traderSearch.Trim();
    // The trimmed search matches, case-insensitively, either the display name or the raw prefab
    // string of the item or the payment.
    return TradeName(offer.item).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
      TradeName(offer.payment).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
      offer.item.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
      offer.payment.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
  }
  int DrawTrader(float width, float height) {
    int selected = -1;
    traderTooltip = "";
    DrawSpeech(new(28, 101, width - 56, 98));
    float x = 28f;
    foreach (string category in new[] { "All", "Buy", "Sell", "Barter" }) {
      if (GUI.Button(new(x, 215, 76, 36), category, traderTab == category ? tradeSelected : tradeButton)) {
        // Switching tabs resets the scroll position and the selection, so a hidden offer cannot
        // stay selected.
        traderTab = category; traderScroll = Vector2.zero; traderSelection = -1;
      }
      x += 82;
    }
    GUI.Label(new(380, 224, 65, 22), "Search", tradeSmall);
    GUI.SetNextControlName("WeaverTradeSearch");
    string filtered = GUI.TextField(new(443, 215, width - 520, 36), traderSearch, 80, tradeSearchStyle);
    // traderTyping is true while the search field holds keyboard focus.
    traderTyping = GUI.GetNameOfFocusedControl() == "WeaverTradeSearch";
    if (filtered != traderSearch) { traderSearch = filtered; traderScroll = Vector2.zero; traderSelection = -1; }
    if (GUI.Button(new(width - 68, 215, 40, 36), "×", tradeButton)) {
      traderSearch = "";
      traderSelection = -1;
      GUI.FocusControl(null);
      traderTyping = false;
    }
    // The visible list stores indices into dialogueNode.choices, so traderSelection and the return
    // value stay choice indices rather than row numbers.
    List<int> visible = Enumerable.Range(0, dialogueNode.choices.Count)
      .Where(i => TraderChoiceReady(i) && VisibleOffer(dialogueNode.choices[i]?.trade)).ToList();
    // If filtering hid the current selection, it falls back to the first visible offer, or to -1
    // when none are visible.
    if (!visible.Contains(traderSelection)) traderSelection = visible.Count == 0 ? -1 : visible[0];
    float listWidth = width - 366;
    float top = 263;
    float cardHeight = height - 388;
    float listHeight = cardHeight - 46;
    GUI.Box(new(28, top, listWidth, cardHeight), GUIContent.none, traderCard);
    GUI.Label(new(42, top + 12, listWidth - 28, 24), "Browse offers  ·  " + visible.Count + " available", tradeSmall);
    // Rows are 90 apart, and the content is never shorter than the viewport.
    traderScroll = GUI.BeginScrollView(new(40, top + 44, listWidth - 24, listHeight - 10), traderScroll, new(0, 0, listWidth - 47, Mathf.Max(listHeight - 10, visible.Count * 90)));
    for (int row = 0; row < visible.Count; row++) {
      int original = visible[row];
      Core.TradeOffer offer = dialogueNode.choices[original].trade;
      float y = row * 90;
      float rowWidth = listWidth - 47;
      // Rows entirely outside the scrolled area are skipped. For example, at a scroll offset of
      // 200, a row at y 90 ends at 173 and is not drawn.
      if (y + 83 < traderScroll.y || y > traderScroll.y + listHeight) continue;
      if (GUI.Button(new(0, y, rowWidth, 83), "", traderSelection == original ? tradeSelected : tradeButton)) {
        traderSelection = original;
        traderDetails = Vector2.zero;
        GUI.FocusControl(null);
        traderTyping = false;
      }
      // For a Sell offer the row leads with the payment and price the player hands over, and the
      // detail line shows the item and amount received.
      bool sell = offer.Category == "Sell";
      string product = sell ? offer.payment : offer.item;
      int amount = sell ? offer.price : offer.amount;
      TradeIcon(new(10, y + 15, 52, 52), product);
      string action = sell ? "Sell " : offer.Category == "Buy" ? "Buy " : "Get ";
      DrawTraderLine(new(74, y + 8, rowWidth - 86, 24), action + amount + " × " + TradeName(product), traderLine);
      string detail = sell ? "Receive " + offer.amount + " × " + TradeName(offer.item) : "Give " + offer.price + " × " + TradeName(offer.payment);
      DrawTraderLine(new(74, y + 35, rowWidth - 86, 24), detail, traderSmallLine);
      int balance = TradeBalance(offer.payment);
      DrawTraderLine(new(74, y + 61, rowWidth - 86, 18), balance < offer.price ? "Need " + (offer.price - balance) + " more " + TradeName(offer.payment) : "Ready to exchange", traderSmallLine);
    }
    if (visible.Count == 0) GUI.Label(new(16, 20, listWidth - 75, 80), "No matching offers. Try another category or clear your search.", tradeLabel);
    GUI.EndScrollView();
    // previewWidth is the summary panel's x position and previewHeight its width of 298.
    float previewWidth = width - 326;
    float previewHeight = 298;
    GUI.Box(new(previewWidth, top, previewHeight, cardHeight), GUIContent.none, traderCard);
    GUI.Label(new(previewWidth + 14, top + 12, previewHeight - 28, 24), "Exchange summary", tradeSmall);
    if (traderSelection >= 0) {
      Core.TradeOffer offer = dialogueNode.choices[traderSelection].trade;
      float contentWidth = previewHeight - 44;
      float cardContentHeight = Mathf.Max(88, dialogueHint.CalcHeight(new("YOU RECEIVE"), contentWidth - 20) + 79);
      Rect previewRect = new(previewWidth + 12, top + 44, previewHeight - 24, cardHeight - 102);
      traderDetails = GUI.BeginScrollView(previewRect, traderDetails, new(0, 0, contentWidth, cardContentHeight * 2 + 60));
      DrawTraderExchangeCard(new(0, 0, contentWidth, cardContentHeight), "YOU RECEIVE", offer.item, offer.amount);
      DrawTraderExchangeCard(new(0, cardContentHeight + 10, contentWidth, cardContentHeight), "YOU GIVE", offer.payment, offer.price);
      // TradeItem returns an ItemDrop, which converts to false when no item exists for that
      // prefab.
      bool available = TradeItem(offer.item) && TradeItem(offer.payment);
      bool ready = TradeBalance(offer.payment) >= offer.price;
      string message = !available ? "An item is unavailable in this build." : !ready ? "You need more " + TradeName(offer.payment) + "." : "This exchanges one bundle.";
      DrawTraderLine(new(2, cardContentHeight * 2 + 20, contentWidth - 4, 25), message, traderSmallLine);
      GUI.EndScrollView();
      bool enabled = GUI.enabled;
      // A direct offer also needs enough payment on hand. Any other offer only needs both items to
      // exist, since it leads to a review rather than an immediate exchange.
      GUI.enabled = enabled && available && (!offer.direct || ready);
      if (GUI.Button(new(previewWidth + 12, top + cardHeight - 48, previewHeight - 24, 36), offer.direct ? "Exchange items" : "Review exchange", tradeButton)) selected = traderSelection;
      GUI.enabled = enabled;
    } else
      GUI.Label(new(previewWidth + 16, top + 54, previewHeight - 32, 100), "Choose an offer on the left to see exactly what you give and receive.", tradeLabel);
    // Navigation takes every choice without a valid trade, including choices whose trade is null.
    List<int> navigation = Enumerable.Range(0, dialogueNode.choices.Count)
      .Where(i => TraderChoiceReady(i) && dialogueNode.choices[i]?.trade?.Valid != true).ToList();
    float navigationTop = height - 112;
    float navigationWidth = (width - 80) / 3;
    DialogueFill(new(28, navigationTop - 12, width - 56, 1), Theme.Border);
    // Buttons are laid out three per row, 62 apart. For example, 4 choices need (4 + 2) / 3 = 2
    // rows, which is 124 high.
    traderNavigation = GUI.BeginScrollView(new(28, navigationTop, width - 56, 70), traderNavigation, new(0, 0, width - 80, Mathf.Max(60, (navigation.Count + 2) / 3 * 62)));
    for (int i = 0; i < navigation.Count; i++) {
      int option = navigation[i];
      if (GUI.Button(new(i % 3 * navigationWidth, i / 3 * 62, navigationWidth - 10, 56), dialogueNode.choices[option]?.text ?? "Continue", tradeButton)) selected = option;
    }
    GUI.EndScrollView();
    string hint = awaitingDialogue ? "Waiting for the server…" : "Select an offer to review it   ·   Esc to leave";
    float hintHeight = Mathf.Max(20, dialogueHint.CalcHeight(new(hint), width - 56) + 2);
    GUI.Label(new(28, height - hintHeight - 8, width - 56, hintHeight), hint, dialogueHint);
    // The tooltip is drawn last so that it covers the list and the summary panel.
    DrawTraderTooltip(width, height);
    return selected;
  }
  void DrawTraderExchangeCard(Rect rect, string title, string prefab, int amount) {
    GUI.Box(rect, GUIContent.none, traderInset);
    float titleHeight = Mathf.Max(18, dialogueHint.CalcHeight(new(title), rect.width - 20) + 2);
    GUI.Label(new(rect.x + 10, rect.y + 8, rect.width - 20, titleHeight), title, dialogueHint);
    float y = rect.y + 14 + titleHeight;
    TradeIcon(new(rect.x + 10, y, 42, 42), prefab);
    DrawTraderLine(new(rect.x + 62, y, rect.width - 72, 30), amount + " × " + TradeName(prefab), traderLine);
    DrawTraderLine(new(rect.x + 62, y + 32, rect.width - 72, 20), "In your inventory: " + TradeBalance(prefab), traderSmallLine);
  }
  void DrawTraderLine(Rect rect, string text, GUIStyle style) {
    string display = text;
    // A binary search finds the longest prefix that still fits with an ellipsis. The middle rounds
    // up, so setting low to middle always makes progress and the loop ends.
    if (style.CalcSize(new(display)).x > rect.width) {
      int low = 0, high = text.Length;
      while (low < high) {
        int middle = (low + high + 1) / 2;
        string candidate = text.Substring(0, middle) + "…";
        if (style.CalcSize(new(candidate)).x <= rect.width) low = middle;
        else high = middle - 1;
      }
      // The cut steps back one character rather than split a surrogate pair.
      if (low > 0 && char.IsHighSurrogate(text[low - 1])) low--;
      display = text.Substring(0, low) + "…";
    }
    GUI.Label(rect, new GUIContent(display, text), style);
    // Only hovering over truncated text sets the tooltip. DrawTrader clears it at the start of
    // each pass.
    if (display != text && rect.Contains(Event.current.mousePosition)) traderTooltip = text;
  }
  void DrawTraderTooltip(float width, float height) {
    if (traderTooltip == "") return;
    float tooltipWidth = Mathf.Min(360, width - 56);
    float tooltipHeight = tradeLabel.CalcHeight(new(traderTooltip), tooltipWidth - 24) + 20;
    Vector2 pointer = Event.current.mousePosition;
    // The tooltip sits 16 pixels right of and 22 below the pointer, clamped to stay 28 pixels
    // inside the screen edges.
    Rect rect = new(Mathf.Clamp(pointer.x + 16, 28, width - tooltipWidth - 28), Mathf.Clamp(pointer.y + 22, 28, height - tooltipHeight - 28), tooltipWidth, tooltipHeight);
    GUI.Box(rect, GUIContent.none, traderInset);
    GUI.Label(new(rect.x + 12, rect.y + 10, rect.width - 24, rect.height - 20), traderTooltip, tradeLabel);
  }
}
