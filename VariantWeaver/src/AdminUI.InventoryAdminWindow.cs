/*
 * Draws the admin inventory window for the selected peer: a header with Refresh and Close, a
 * switch between an item list and a full report, a status message, and modal overlays for giving
 * items and confirming actions. The item page lists snapshot entries on the left and shows the
 * selected entry on the right, where the typed quantity is checked by InventoryAmount before a
 * removal packet is built. ConfirmInventoryAction only stores that packet in
 * inventoryConfirmation. DrawInventoryAdminConfirmation later shows it and, on Confirm, sends it
 * with p.Net.Request and sets inventoryActionWaiting until the player's client answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    void DrawInventoryAdminWindow()
    {
        InventoryAdminStyles();
        DrawMenuFrame(new Rect(0, 0, inventoryRect.width, inventoryRect.height));
        var enabled = GUI.enabled;
        // While a confirmation or the give picker is open, the window's own controls are disabled
        // so clicks only reach the overlays drawn near the end; the entry state is restored before
        // those overlays are drawn.
        GUI.enabled = enabled && inventoryConfirmation == null && !inventoryGivePicker;
        var closeWidth = TextButtonWidth("Close", 82);
        var refreshWidth = TextButtonWidth("Refresh", 82);
        // Close sits 18 px from the right edge and Refresh 10 px to its left; the title gets the
        // rest, at least 100 px. With width 800 and both buttons 82 wide: closeX 700, refreshX
        // 608, contentWidth 572.
        var closeX = inventoryRect.width - closeWidth - 18;
        var refreshX = closeX - refreshWidth - 10;
        var contentWidth = Mathf.Max(100, refreshX - 36);
        var title = InventoryPlayerName + " · Inventory";
        // The title row takes the tallest of the wrapped title and both buttons, so the buttons
        // and title share one height.
        var titleHeight = Mathf.Max(new[] { heading.CalcHeight(new GUIContent(title), contentWidth) + 2,
            TextButtonHeight("Refresh", refreshWidth, 30), TextButtonHeight("Close", closeWidth, 30) });
        GUI.Label(new Rect(18, 12, contentWidth, titleHeight), title, heading);
        var actionsEnabled = GUI.enabled;
        // Refresh is disabled while an inventory action is waiting for the player's reply.
        GUI.enabled = actionsEnabled && !inventoryActionWaiting;
        if (GUI.Button(new Rect(refreshX, 12, refreshWidth, titleHeight), "Refresh")) RequestInventory(selectedPeer);
        GUI.enabled = actionsEnabled;
        if (GUI.Button(new Rect(closeX, 12, closeWidth, titleHeight), "Close"))
        {
            // Closing also resets the inventory admin state and sets resetGuiFocus.
            inventoryOpen = false; ResetInventoryAdmin(); resetGuiFocus = true;
        }
        var headerY = 12 + titleHeight + 5;
        var playerIdentityHeight = Mathf.Max(24,
            inventoryMuted.CalcHeight(new GUIContent(InventoryPlayerIdentity), inventoryRect.width - 36) + 2);
        GUI.Label(new Rect(18, headerY, inventoryRect.width - 36, playerIdentityHeight), InventoryPlayerIdentity, inventoryMuted);
        headerY += playerIdentityHeight + 5;
        var itemsWidth = TextButtonWidth("Items", 116, navSelected);
        var reportWidth = TextButtonWidth("Full report", 116, navSelected);
        var giveWidth = TextButtonWidth("Give item…", 160);
        var navigationHeight = Mathf.Max(new[] { TextButtonHeight("Items", itemsWidth, 32, navSelected),
            TextButtonHeight("Full report", reportWidth, 32, navSelected), TextButtonHeight("Give item…", giveWidth, 32) });
        // inventoryPage holds "Items" or "Report"; any other value falls through to the item list
        // when the body is drawn.
        if (GUI.Button(new Rect(18, headerY, itemsWidth, navigationHeight), "Items", inventoryPage == "Items" ? navSelected : menuSkin.button)) inventoryPage = "Items";
        if (GUI.Button(new Rect(28 + itemsWidth, headerY, reportWidth, navigationHeight), "Full report", inventoryPage == "Report" ? navSelected : menuSkin.button)) inventoryPage = "Report";
        GUI.enabled = actionsEnabled && CanEditInventory;
        // The Give button appears only for inventoryAdmin and is enabled only when
        // CanEditInventory.
        if (inventoryAdmin && GUI.Button(new Rect(inventoryRect.width - giveWidth - 18, headerY, giveWidth, navigationHeight), "Give item…"))
        {
            // Opening the picker refreshes the catalog and starts from an empty search, no chosen
            // item and a quantity of "1".
            p.Catalog.Refresh(); inventoryGivePicker = true;
            inventoryGiveSearch = inventoryGiveItem = ""; inventoryQuantity = "1";
            ResetAdminItemSpecification();
            inventoryCatalogScroll = Vector2.zero; GUI.FocusControl(null);
        }
        GUI.enabled = actionsEnabled && !inventoryActionWaiting;
        var messageY = headerY + navigationHeight + 14;
        // The waiting text overrides the last action message; an empty or whitespace message falls
        // back to guidance that depends on CanEditInventory.
        var message = inventoryActionWaiting ? "Waiting for the player's inventory action…" : inventoryActionMessage;
        if (string.IsNullOrWhiteSpace(message))
        {
            message = CanEditInventory
                ? "Select an item to remove a quantity, or use Give item. Changes are confirmed by the player's client."
                : "This view is read-only. Refresh for an editable report; all clients must have the current WeaverEditor build.";
        }
        // The message area is at least 58 px tall and pinned to the bottom; the body fills the
        // space above it, never less than 100 px.
        var messageHeight = Mathf.Max(58, inventoryMuted.CalcHeight(new GUIContent(message), inventoryRect.width - 36) + 2);
        var body = new Rect(18, messageY, inventoryRect.width - 36,
            Mathf.Max(100, inventoryRect.height - messageY - messageHeight - 30));
        if (inventoryPage == "Report") DrawInventoryReport(body); else DrawInventoryItemList(body);
        // The message label is drawn with actionsEnabled, so it is not greyed while an action is
        // waiting.
        GUI.enabled = actionsEnabled;
        GUI.Label(new Rect(18, inventoryRect.height - messageHeight - 15, inventoryRect.width - 36, messageHeight), message, inventoryMuted);
        GUI.enabled = enabled;
        // Overlays are drawn after the body so they sit on top, and after GUI.enabled is restored
        // so their own buttons stay active.
        if (inventoryGivePicker) DrawInventoryGivePicker();
        if (inventoryConfirmation != null) DrawInventoryAdminConfirmation();
        // Only the top 44 px drag the window, leaving the right 220 px for the header buttons.
        GUI.DragWindow(new Rect(0, 0, inventoryRect.width - 220, 44));
        GUI.enabled = enabled;
    }

    /// <summary>
    /// Splits the body into a 60% scrolled list of entries and a detail panel for
    /// inventorySelection.
    /// </summary>
    void DrawInventoryItemList(Rect body)
    {
        // A missing snapshot gives an empty list, which shows the waiting or empty message instead
        // of rows.
        var entries = inventorySnapshot?.entries ?? new List<InventoryEntry>();
        var listWidth = body.width * 0.60f;
        var listRect = new Rect(body.x, body.y, listWidth, body.height);
        var rowWidth = listWidth - 20;
        var titleHeight = Mathf.Max(28, inventoryLabel.lineHeight + inventoryLabel.padding.vertical + 2);
        // A row fits the title, the wrapped location below it and the 43 px icon.
        float RowHeight(InventoryEntry entry) => Mathf.Max(76, titleHeight + 18 + inventoryMuted.CalcHeight(new GUIContent(entry.location), rowWidth - 77));
        // Content height skips null entries exactly as the row loop does, so the scroll extent
        // matches the drawn rows.
        var contentHeight = entries.Where(entry => entry != null).Sum(RowHeight);
        inventoryItemsScroll = GUI.BeginScrollView(listRect, inventoryItemsScroll,
            new Rect(0, 0, rowWidth, Mathf.Max(body.height, contentHeight)));
        float y = 0;
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index]; if (entry == null) continue;
            var rowTop = y; var rowHeight = RowHeight(entry); y += rowHeight;
            // Rows fully outside the visible scroll band are skipped after y has advanced, so
            // later rows keep their positions.
            if (rowTop + rowHeight < inventoryItemsScroll.y || rowTop > inventoryItemsScroll.y + body.height) continue;
            // Selection is matched by id, so a row stays highlighted when a refreshed snapshot
            // holds a new object with the same id.
            if (GUI.Button(new Rect(0, rowTop, rowWidth - 4, rowHeight - 6), "", inventorySelection?.id == entry.id ? navSelected : menuSkin.button))
            {
                // Choosing a row resets the quantity to "1" and scrolls the detail text to the
                // top.
                inventorySelection = entry; inventoryQuantity = "1"; inventoryDetailScroll = Vector2.zero;
                GUI.FocusControl(null);
            }
            VendorItemIcon(new Rect(8, rowTop + 15, 43, 43), new VendorItem
            {
                prefab = entry.prefab,
                quality = entry.quality
            });
            var title = entry.name + " × " + entry.amount;
            // The title is shortened to fit the row; the full text is kept as the tooltip.
            GUI.Label(new Rect(62, rowTop + 6, rowWidth - 77, titleHeight),
                new GUIContent(FittedPickerLabel(title, rowWidth - 77, inventoryLabel), title), inventoryLabel);
            GUI.Label(new Rect(62, rowTop + titleHeight + 8, rowWidth - 77, rowHeight - titleHeight - 18), entry.location, inventoryMuted);
        }
        if (entries.Count == 0)
            GUI.Label(new Rect(8, 12, rowWidth - 16, 100), inventoryWaiting
                ? "Waiting for the player's inventory…" : "No editable item stacks are listed. Full report includes the remaining inventory details.", inventoryLabel);
        GUI.EndScrollView();

        var detailRect = new Rect(body.x + listWidth + 14, body.y, body.width - listWidth - 14, body.height);
        GUI.Box(detailRect, "", framedPanel);
        if (inventorySelection == null)
        {
            GUI.Label(new Rect(detailRect.x + 14, detailRect.y + 15, detailRect.width - 28, 95),
                "Select an item to see its location, quality and removal options.", inventoryLabel);
            return;
        }
        // The stored selection is used as is; it is not looked up again in the current snapshot.
        var entry2 = inventorySelection;
        var labelWidth = Mathf.Max(92, inventoryLabel.CalcSize(new GUIContent("Quantity")).x + 6);
        var fieldHeight = Mathf.Max(34, menuSkin.textField.lineHeight + menuSkin.textField.padding.vertical + 2);
        // The panel is laid out bottom-up: Remove at the bottom, the quantity field above it, the
        // optional copy-settings button above that, and the text fills what is left.
        var controlsHeight = TextButtonHeight("Remove item…", detailRect.width - 28, 37);
        var removeY = detailRect.yMax - controlsHeight - 14;
        var quantityY = removeY - fieldHeight - 8;
        // Copy item settings appears only for admins when the entry carries settings.
        var hasSettings = inventoryAdmin && entry2.copy?.settings != null;
        var utilityHeight = hasSettings ? TextButtonHeight("Copy item settings", detailRect.width - 28, 36) : 0;
        var utilityY = hasSettings ? quantityY - utilityHeight - 10 : quantityY;
        var textRect = new Rect(detailRect.x + 14, detailRect.y + 14,
            detailRect.width - 28, Mathf.Max(40, utilityY - detailRect.y - 28));
        var textWidth = textRect.width - 20;
        var location = entry2.location + "\nQuality " + entry2.quality + " · Stack " + entry2.amount + "\n" + entry2.prefab;
        var removalExplanation = entry2.canRemove
            ? "Removal deletes these items from this player. It does not transfer them to you."
            : "This stack is read-only. It cannot be safely changed through this inventory view.";
        if (inventoryAdmin && entry2.copy != null) removalExplanation += "\n\n" + entry2.copy.note;
        var titleTextHeight = inventoryLabel.CalcHeight(new GUIContent(entry2.name), textWidth) + 2;
        var locationHeight = inventoryMuted.CalcHeight(new GUIContent(location), textWidth) + 2;
        var explanationHeight = inventoryMuted.CalcHeight(new GUIContent(removalExplanation), textWidth) + 2;
        inventoryDetailScroll = GUI.BeginScrollView(textRect, inventoryDetailScroll,
            new Rect(0, 0, textWidth, titleTextHeight + locationHeight + explanationHeight + 20));
        GUI.Label(new Rect(0, 0, textWidth, titleTextHeight), entry2.name, inventoryLabel);
        GUI.Label(new Rect(0, titleTextHeight + 8, textWidth, locationHeight), location, inventoryMuted);
        GUI.Label(new Rect(0, titleTextHeight + locationHeight + 16, textWidth, explanationHeight), removalExplanation, inventoryMuted);
        GUI.EndScrollView();
        var actionsEnabled = GUI.enabled; GUI.enabled = actionsEnabled && CanEditInventory;
        if (hasSettings && GUI.Button(new Rect(detailRect.x + 14, utilityY, detailRect.width - 28, utilityHeight), "Copy item settings")) CopyInspectedItemSettings();
        GUI.enabled = actionsEnabled;
        GUI.Label(new Rect(detailRect.x + 14, quantityY, labelWidth, fieldHeight), "Quantity", inventoryLabel);
        GUI.SetNextControlName("WeaverInventoryRemoveQuantity");
        inventoryQuantity = GUI.TextField(new Rect(detailRect.x + labelWidth + 22, quantityY,
            Mathf.Max(70, detailRect.width - labelWidth - 36), fieldHeight), inventoryQuantity, 10);
        var recordActions = GUI.enabled;
        // Remove is enabled only for an editable, removable stack whose typed quantity is 1 to
        // min(1000, amount). With amount 250, "300" fails; with amount 5000, "1000" passes and
        // "1001" fails.
        GUI.enabled = recordActions && CanEditInventory && entry2.canRemove &&
            InventoryAmount(Math.Min(1000, entry2.amount), out var requestedAmount);
        if (GUI.Button(new Rect(detailRect.x + 14, removeY, detailRect.width - 28, controlsHeight), "Remove item…"))
        {
            // Parsed again here to bring the amount into scope; the button is enabled only when
            // this parse succeeds.
            InventoryAmount(Math.Min(1000, entry2.amount), out var amount);
            // The fresh token is stored as inventoryActionToken when the request is confirmed.
            ConfirmInventoryAction(new Packet
            {
                op = "inventoryAdminRemove",
                peer = selectedPeer,
                id = inventorySnapshot!.id,
                b = entry2.id,
                number = amount,
                token = Id.New()
            }, "Remove " + amount + " × " + entry2.name + " from " + InventoryPlayerName + "?\n" +
               InventoryPlayerIdentity + "\n\nLocation: " + entry2.location + "\nThese items will be deleted.");
        }
        GUI.enabled = recordActions;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" and "1,000" fail while
    /// "007" parses to 7.
    /// </summary>
    bool InventoryAmount(int maximum, out int amount) =>
        int.TryParse(inventoryQuantity, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out amount) && amount >= 1 && amount <= maximum;

    /// <summary>
    /// Only records the pending request and its text; nothing is sent until Confirm is pressed in
    /// the confirmation overlay.
    /// </summary>
    void ConfirmInventoryAction(Packet request, string text)
    {
        inventoryConfirmation = request;
        inventoryConfirmText = text;
        inventoryConfirmScroll = Vector2.zero;
        GUI.FocusControl(null);
    }

    void DrawInventoryAdminConfirmation()
    {
        var width = inventoryRect.width - 48;
        var innerWidth = width - 68;
        var textHeight = inventoryLabel.CalcHeight(new GUIContent(inventoryConfirmText), innerWidth) + 2;
        // The dialog is at least 380 px or the text height plus 172, capped at the window height
        // less 64; longer text scrolls.
        var height = Mathf.Min(inventoryRect.height - 64, Mathf.Max(380, textHeight + 172));
        // Centred vertically but never above 32 px.
        var rect = new Rect(24, Mathf.Max(32, (inventoryRect.height - height) / 2), width, height);
        DialogueFill(new Rect(0, 0, inventoryRect.width, inventoryRect.height), new Color(0, 0, 0, .75f));
        DrawMenuFrame(rect);
        // Any op other than inventoryAdminRemove is titled as a give.
        var title = inventoryConfirmation.op == "inventoryAdminRemove" ? "Remove items?" : "Give items?";
        var titleHeight = Mathf.Max(36, heading.CalcHeight(new GUIContent(title), rect.width - 48) + 2);
        GUI.Label(new Rect(rect.x + 24, rect.y + 20, rect.width - 48, titleHeight), title, heading);
        var actionWidth = Mathf.Max(new[] { 160f, TextButtonWidth("Confirm", 160), TextButtonWidth("Cancel", 160) });
        var actionHeight = Mathf.Max(TextButtonHeight("Confirm", actionWidth, 40), TextButtonHeight("Cancel", actionWidth, 40));
        var actionY = rect.yMax - actionHeight - 27;
        var viewport = new Rect(rect.x + 24, rect.y + titleHeight + 38, rect.width - 48,
            actionY - rect.y - titleHeight - 52);
        inventoryConfirmScroll = GUI.BeginScrollView(viewport, inventoryConfirmScroll,
            new Rect(0, 0, innerWidth, Mathf.Max(textHeight, viewport.height)));
        GUI.Label(new Rect(0, 0, innerWidth, textHeight), inventoryConfirmText, inventoryLabel);
        GUI.EndScrollView();
        if (GUI.Button(new Rect(rect.x + 24, actionY, actionWidth, actionHeight), "Cancel")) inventoryConfirmation = null;
        // The null check stops Confirm from running in the same frame after Cancel has cleared the
        // request.
        if (inventoryConfirmation != null && GUI.Button(new Rect(rect.xMax - actionWidth - 24, actionY,
            actionWidth, actionHeight), "Confirm"))
        {
            // The pending request is cleared and the picker closed before sending, and the token
            // and time are kept so the reply can be matched to this request.
            var request = inventoryConfirmation; inventoryConfirmation = null; inventoryGivePicker = false; inventoryActionWaiting = true;
            inventoryActionRequestedAt = p.Now; inventoryActionToken = request.token; inventoryActionMessage = ""; p.Net.Request(request);
        }
    }
}
