/*
 * Draws two admin tools: a searchable picker for giving registered items with quality, tier and
 * enchantment settings, and a read-only preview of the regular player menu. Clicking a catalog row
 * stores its id in inventoryGiveItem. DrawAdminItemSpecification reads that id, builds
 * inventoryGiveSpecification and returns the message that blocks giving. For the preview,
 * BeginPlayerMenuPreview sends a request under a fresh pending token. ReceivePlayerMenuPreview
 * accepts only replies carrying the expected token, promotes the pending token to the active one
 * and routes preview pages. EndPlayerMenuPreview and RestorePlayerMenuPreviewOwner return to the
 * saved tab, and UpdatePlayerMenuPreview runs each frame to end the preview on Escape or close.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Splatform;
using VariantWeaver.Core;
using Newtonsoft.Json;

namespace VariantWeaver
{
  public sealed partial class AdminUI
  {
    /// <summary>
    /// Draws a search field above a scrolling list of item rows that draws only the visible rows;
    /// clicking a row selects that item's id.
    /// </summary>
    private void DrawAdminItemCatalog(Rect frame)
    {
      // The field is at least 34 high and grows with the skin's line height and vertical padding.
      float filterHeight = Mathf.Max(34, menuSkin.textField.lineHeight + menuSkin.textField.padding.vertical + 2);
      GUI.SetNextControlName("WeaverInventoryGiveSearch");
      inventoryGiveSearch = GUI.TextField(new Rect(frame.x, frame.y, frame.width, filterHeight), inventoryGiveSearch, 100);
      // The filtered list is rebuilt only when the catalog entries object is replaced or the
      // search text differs from the last applied search; otherwise the cached list is reused
      // every frame.
      if (!ReferenceEquals(inventoryCatalogSource, p.Catalog.Entries) || inventoryCatalogSearch != inventoryGiveSearch)
      {
        // Give Item is a narrow reusable control for registered item content.
        inventoryCatalogSource = p.Catalog.Entries;
        inventoryCatalogSearch = inventoryGiveSearch;
        inventoryGiveItems.Clear();
        // Keeps entries of kind "Item" that have a live prefab, whose ItemDrop passes
        // AdminGiveCatalogItem, and whose name or id matches the search.
        inventoryGiveItems.AddRange(p.Catalog.Entries.Where(item => item.kind == "Item" && item.prefab
          && AdminGiveCatalogItem(item.prefab.GetComponent<ItemDrop>())
          && VendorMatches(inventoryGiveSearch, item.name, item.id)));
        // The scroll is reset so a shorter result list does not open scrolled past its end.
        inventoryCatalogScroll = Vector2.zero;
      }

      Rect resultsFrame = new Rect(frame.x, frame.y + filterHeight + 12, frame.width, frame.height - filterHeight - 12);
      float innerWidth = resultsFrame.width - 20;
      // The 68 reserved here covers the icon column: the icon sits at x 7 and is 40 wide, and the
      // labels start at x 57.
      float nameWidth = Mathf.Max(30, innerWidth - 68);
      float nameHeight = Mathf.Max(28, inventoryLabel.lineHeight + inventoryLabel.padding.vertical + 2);
      // A row holds the name line plus 39 for the 24-high id line and gaps; with a 28-high name
      // line, rows are 67 apart.
      float itemHeight = nameHeight + 39;
      // The content height is at least the viewport height; with 10 rows of 67 it is 670.
      inventoryCatalogScroll = GUI.BeginScrollView(resultsFrame, inventoryCatalogScroll,
        new Rect(0, 0, innerWidth, Mathf.Max(resultsFrame.height, inventoryGiveItems.Count * itemHeight)));
      for (int row = 0; row < inventoryGiveItems.Count; row++)
      {
        var catalogItem = inventoryGiveItems[row];
        float top = row * itemHeight;
        // Skips rows fully outside the viewport; with the scroll at 134 and rows 67 high, row 0
        // (bottom 67) is skipped and row 1 (bottom 134) is drawn.
        if (top + itemHeight < inventoryCatalogScroll.y || top > inventoryCatalogScroll.y + resultsFrame.height) continue;
        // The empty button is the click target for the whole row and is drawn before the icon and
        // labels so they sit on top of it; the selected style marks the current id.
        if (GUI.Button(new Rect(0, top, innerWidth - 4, itemHeight - 6), "",
          inventoryGiveItem == catalogItem.id ? navSelected : menuSkin.button))
          inventoryGiveItem = catalogItem.id;
        VendorItemIcon(new Rect(7, top + 10, 40, 40), new VendorItem { prefab = catalogItem.id });
        // The label text is shortened to fit the width, while the tooltip keeps the full name.
        GUI.Label(new Rect(57, top + 4, nameWidth, nameHeight),
          new GUIContent(FittedPickerLabel(catalogItem.name, nameWidth, inventoryLabel), catalogItem.name), inventoryLabel);
        GUI.Label(new Rect(57, top + nameHeight + 7, nameWidth, 24),
          new GUIContent(FittedPickerLabel(catalogItem.id, nameWidth, inventoryMuted), catalogItem.id), inventoryMuted);
      }
      // The message is drawn inside the scroll view at the top when the filter leaves nothing.
      if (inventoryGiveItems.Count == 0)
        GUI.Label(new Rect(8, 12, innerWidth - 16, 80), "No registered items match this search.", inventoryLabel);
      GUI.EndScrollView();
    }

    /// <summary>
    /// Draws the settings for the selected item and returns the message that blocks giving, or an
    /// empty string when ready. The finally block always closes the scroll view and area, even on
    /// an early return or an exception, which keeps the GUILayout begin and end calls balanced.
    /// </summary>
    private string DrawAdminItemSpecification(Rect frame)
    {
      GUI.Box(frame, "", framedPanel);
      // AdminItemSettingsButton reads inventorySpecificationWidth to size its buttons; the value
      // never drops below 32.
      inventorySpecificationWidth = Mathf.Max(32, frame.width - 52);
      GUILayout.BeginArea(new Rect(frame.x + 14, frame.y + 12, frame.width - 28, frame.height - 24));
      inventorySpecificationScroll = GUILayout.BeginScrollView(inventorySpecificationScroll);
      string error = "";
      try
      {
        // The prefab is null when there is no ObjectDB instance or no prefab has this id, which
        // leads to the "Choose an item" branch.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(inventoryGiveItem) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop)
        {
          GUILayout.Label("Choose an item", heading);
          GUILayout.Label("Quality is available for every registered item. Epic Loot adds tiers and eligible enchantments.", inventoryLabel);
          // A message is returned even though nothing failed, so having no item selected counts as
          // not ready.
          return "Choose an item from the list.";
        }
        GUILayout.Label(Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : inventoryGiveItem, heading);
        GUILayout.Label(inventoryGiveItem, inventoryMuted);
        if (inventoryCopiedItemNote != "")
        {
          GUILayout.Space(8);
          GUILayout.Label(inventoryCopiedItemNote, inventoryMuted);
          if (AdminItemSettingsButton(new GUIContent("Start fresh settings"))) ResetAdminItemSpecification();
        }

        GUILayout.Space(12);
        GUILayout.Label("Quantity", inventoryLabel);
        GUI.SetNextControlName("WeaverInventoryGiveQuantity");
        inventoryQuantity = AdminItemTextField(inventoryQuantity, 10);
        // The upper quality bound is clamped to 1..1000: a max quality of 4 gives 4, and 0 gives
        // 1.
        int qualityMaximum = Math.Min(1000, Math.Max(1, drop.m_itemData.m_shared.m_maxQuality));
        GUILayout.Label("Quality · 1 to " + qualityMaximum, inventoryLabel);
        GUI.SetNextControlName("WeaverInventoryGiveQuality");
        inventoryGiveQuality = AdminItemTextField(inventoryGiveQuality, 6);
        // NumberStyles.None accepts only digits, so "+3" or " 3" fail; on failure the
        // specification keeps its previous quality.
        if (!int.TryParse(inventoryGiveQuality, NumberStyles.None, CultureInfo.InvariantCulture, out int quality)
          || quality < 1 || quality > qualityMaximum)
          error = "Choose an item quality from 1 to " + qualityMaximum + ".";
        else inventoryGiveSpecification.quality = quality;
        // The eligibility clone is rebuilt when the source item data, its shared data or the
        // chosen quality changes, or when no clone exists yet. Otherwise the same clone is reused
        // across frames, so the prefab's own item data is never given the chosen quality.
        if (!ReferenceEquals(inventoryEligibilitySource, drop.m_itemData)
          || inventoryEligibilityItem == null || inventoryEligibilityItem.m_quality != inventoryGiveSpecification.quality
          || !ReferenceEquals(inventoryEligibilityItem.m_shared, drop.m_itemData.m_shared))
        {
          inventoryEligibilitySource = drop.m_itemData;
          inventoryEligibilityItem = drop.m_itemData.Clone();
          inventoryEligibilityItem.m_dropPrefab = prefab;
          inventoryEligibilityItem.m_quality = inventoryGiveSpecification.quality;
        }
        GUILayout.Space(12);
        GUILayout.Label("Enchantments", heading);
        // Without the enchantment bridge, only the quality error is returned and the enchantment
        // sections are skipped.
        if (!EpicLootAdminBridge.Available)
        {
          GUILayout.Label(EpicLootAdminBridge.Status, inventoryMuted);
          return error;
        }
        if (!EpicLootAdminBridge.Eligible(inventoryEligibilityItem))
        {
          GUILayout.Label("Epic Loot does not enchant this item. You can still give a plain item.", inventoryMuted);
          return error;
        }
        GUILayout.Label(EpicLootAdminBridge.Status, inventoryMuted);
        // A rarity below zero means a plain item with no tier.
        string tier = inventoryGiveSpecification.rarity < 0 ? "Plain item" : EpicLootAdminBridge.RarityName(inventoryGiveSpecification.rarity);
        if (AdminItemSettingsButton(new GUIContent("Tier: " + tier + " · choose"))) inventoryRarityPicker = !inventoryRarityPicker;
        if (inventoryRarityPicker)
        {
          // The loop starts at -1 so "Plain item" is offered before tiers 0 through RarityCount -
          // 1.
          for (int value = -1; value < EpicLootAdminBridge.RarityCount; value++)
          {
            string name = value < 0 ? "Plain item" : EpicLootAdminBridge.RarityName(value);
            if (AdminItemSettingsButton(new GUIContent(name), inventoryGiveSpecification.rarity == value ? navSelected : menuSkin.button))
            {
              // Enchantments belong to a tier, so switching tier drops the effects, their typed
              // text and the cached option key; the break stops drawing the rest of the list after
              // a pick.
              inventoryGiveSpecification.rarity = value;
              inventoryGiveSpecification.effects.Clear();
              inventoryEffectValues.Clear();
              inventoryEffectOptionsKey = "";
              inventoryRarityPicker = false;
              break;
            }
          }
        }
        if (inventoryGiveSpecification.rarity < 0)
        {
          GUILayout.Label("Choose a tier to select its enchantments.", inventoryMuted);
          return error;
        }
        DrawAdminSelectedEnchantments();
        // New enchantments are offered only while fewer than PlayerPageSize are selected.
        if (inventoryGiveSpecification.effects.Count < PlayerPageSize) DrawAdminAvailableEnchantments(inventoryEligibilityItem);
        // The key joins the item id with the JSON of the specification, so any change to quality,
        // tier, effects or values triggers revalidation; otherwise validation is repeated once
        // p.Now has moved more than 2 past the last check.
        string validationKey = inventoryGiveItem + ":" + Transport.Json(inventoryGiveSpecification);
        if (inventoryValidatedSpecification != validationKey || p.Now - inventorySpecificationValidatedAt > 2)
        {
          inventoryValidatedSpecification = validationKey;
          inventorySpecificationValidatedAt = p.Now;
          inventorySpecificationError = "";
          // The shape check runs before the bridge check; the base message of the first exception
          // is kept and shown until the next validation.
          try { AdminItemRestoration.ValidateShape(inventoryGiveSpecification); EpicLootAdminBridge.Validate(inventoryEligibilityItem, inventoryGiveSpecification); }
          catch (Exception exception) { inventorySpecificationError = exception.GetBaseException().Message; }
        }
        // A quality error takes precedence over the stored validation error.
        return error == "" ? inventorySpecificationError : error;
      }
      catch (Exception exception)
      {
        // Any exception raised while drawing is shown as a label and returned as the blocking
        // message.
        error = exception.GetBaseException().Message;
        GUILayout.Label(error, inventoryMuted);
      }
      finally
      {
        GUILayout.EndScrollView();
        GUILayout.EndArea();
      }
      return error;
    }
    /// <summary>
    /// Accepts an ItemDrop only if it has item data whose shared data carries a non-blank name.
    /// </summary>
    private static bool AdminGiveCatalogItem(ItemDrop item)
    {
      // View the catalogued item without cloning its complete shared item data.
      return item && item.m_itemData?.m_shared != null && !string.IsNullOrWhiteSpace(item.m_itemData.m_shared.m_name);
    }
    /// <summary>
    /// Iterates over a copy of the effects (ToArray) so that removing one inside the loop does not
    /// break enumeration.
    /// </summary>
    private void DrawAdminSelectedEnchantments()
    {
      foreach (var selected in inventoryGiveSpecification.effects.ToArray())
      {
        GUILayout.BeginVertical(framedPanel);
        // When no definition is found, the raw id is shown and the range line is omitted.
        var definition = EpicLootAdminBridge.Definition(selected.id, inventoryGiveSpecification.rarity, false);
        GUILayout.Label(definition?.name ?? selected.id, inventoryLabel);
        if (definition != null) GUILayout.Label("Value " + definition.minimum + " to " + definition.maximum + (definition.increment > 0 ? " · step " + definition.increment : ""), inventoryMuted);
        // Text is kept per effect id so partly typed input such as "1." survives between frames;
        // the first time, the value is formatted with G9, which round-trips a float.
        if (!inventoryEffectValues.TryGetValue(selected.id, out string textValue))
          textValue = selected.value.ToString("G9", CultureInfo.InvariantCulture);
        textValue = AdminItemTextField(textValue, 24);
        inventoryEffectValues[selected.id] = textValue;
        // Text that is unparseable, NaN or infinite sets the value to NaN rather than keeping the
        // last good number, so the specification and its JSON key change with the text.
        if (float.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
          && !float.IsNaN(value) && !float.IsInfinity(value)) selected.value = value; else selected.value = float.NaN;
        // The inset shrinks the button by the panel's horizontal padding so it fits inside the
        // framed box.
        if (AdminItemSettingsButton(new GUIContent("Remove enchantment"), null, framedPanel.padding.horizontal))
        {
          inventoryGiveSpecification.effects.Remove(selected);
          inventoryEffectValues.Remove(selected.id);
          // Clearing the options key makes the next draw fetch the eligible options again.
          inventoryEffectOptionsKey = "";
        }
        GUILayout.EndVertical();
      }
    }
    /// <summary>
    /// Options are cached under the same id plus JSON key as validation; they are fetched again
    /// when the key changes or once p.Now has moved more than 2 past the last fetch.
    /// </summary>
    private void DrawAdminAvailableEnchantments(ItemDrop.ItemData item)
    {
      string key = inventoryGiveItem + ":" + Transport.Json(inventoryGiveSpecification);
      if (inventoryEffectOptionsKey != key || p.Now - inventoryEffectOptionsAt > 2)
      {
        inventoryEffectOptionsKey = key; inventoryEffectOptionsAt = p.Now;
        inventoryEffectOptions = EpicLootAdminBridge.Options(item, inventoryGiveSpecification);
      }
      GUILayout.Space(8);
      GUILayout.Label("Add enchantment", inventoryLabel);
      inventoryEffectSearch = AdminItemTextField(inventoryEffectSearch, 100);
      // Filters by the search on name or id and draws at most 60 option buttons.
      foreach (var option in inventoryEffectOptions.Where(entry => VendorMatches(inventoryEffectSearch, entry.name, entry.id)).Take(60))
      {
        if (AdminItemSettingsButton(new GUIContent(option.name, option.description)))
        {
          // A new effect starts at the option's minimum, and its text is seeded to match so the
          // field shows the same number.
          inventoryGiveSpecification.effects.Add(new AdminMagicEffect { id = option.id, value = option.minimum });
          inventoryEffectValues[option.id] = option.minimum.ToString("G9", CultureInfo.InvariantCulture);
          inventoryEffectOptionsKey = "";
        }
      }
      if (inventoryEffectOptions.Count == 0) GUILayout.Label("No more eligible enchantments for this item and tier.", inventoryMuted);
      GUILayout.Label("Only eligible combinations are offered. Values must stay within the server's Epic Loot ranges.", inventoryMuted);
    }
    /// <summary>
    /// Buttons span the specification width minus the inset; the height comes from the style's
    /// CalcHeight at that width so wrapped text fits, with a floor of 32.
    /// </summary>
    private bool AdminItemSettingsButton(GUIContent content,
      GUIStyle style = null, float inset = 0)
    {
      if (style == null) style = menuSkin.button;
      float width = Mathf.Max(24, inventorySpecificationWidth - inset);
      float height = Mathf.Max(32, style.CalcHeight(content, width) + 2);
      return GUILayout.Button(content, style,
        GUILayout.MinWidth(0), GUILayout.ExpandWidth(true),
        GUILayout.MinHeight(height));
    }
    /// <summary>
    /// Uses the same minimum height formula as the catalog search field so text fields line up.
    /// </summary>
    private string AdminItemTextField(string value, int maximum)
    {
      float height = Mathf.Max(34,
        menuSkin.textField.lineHeight + menuSkin.textField.padding.vertical + 2);
      return GUILayout.TextField(value, maximum, GUILayout.MinWidth(0),
        GUILayout.ExpandWidth(true), GUILayout.MinHeight(height));
    }

    /// <summary>
    /// This is true only when the preview snapshot carries preview data flagged active; a null
    /// anywhere along the path gives false.
    /// </summary>
    public bool PlayerMenuPreviewActive => playerMenuPreview?.playerMenuPreview?.active ?? false;
    /// <summary>
    /// Pending covers both waiting for the begin reply and waiting for the end reply.
    /// </summary>
    public bool PlayerMenuPreviewPending => playerMenuPreviewWaiting || playerMenuPreviewEnding;

    /// <summary>
    /// The admin check uses the owner view saved when the preview began, so the panel still works
    /// while a player's view is shown.
    /// </summary>
    private void DrawPlayerMenuPreviewEntry()
    {
      var owner = playerMenuPreviewOwnerView ?? p.View;
      if (!owner.isAdmin) return;
      BeginPanel();
      GUILayout.Label("Player menu preview", heading);
      GUILayout.Label("Check the regular player journal, hidden pages and saved progress without changing your admin account.", small);
      bool previewFieldRow = BeginFieldRow("Preview as", 144);
      // FirstOrDefault on a value tuple yields a default with a null label when nothing matches,
      // hence the fallback.
      string selectedName = PlayerPreviewTargets().FirstOrDefault(row => row.id == playerMenuPreviewTarget).label ?? "Regular player";
      if (PickerButton(selectedName)) OpenPlayerMenuPreviewPicker(identity =>
      {
        playerMenuPreviewTarget = identity;
        playerMenuPreviewTargetLabel = PlayerPreviewTargets().FirstOrDefault(row => row.id == identity).label ?? "Regular player";
      });
      EndFieldRow(previewFieldRow);
      // GUI.enabled is saved and restored so that disabling this button does not disable controls
      // drawn later.
      bool oldEnabled = GUI.enabled;
      bool start = CanStartPlayerMenuPreview(out string startBlocker);
      GUI.enabled = oldEnabled && start && !PlayerMenuPreviewPending;
      if (MenuButton("Open player preview")) BeginPlayerMenuPreview(playerMenuPreviewTarget);
      GUI.enabled = oldEnabled;
      GUILayout.Label(start ? "Read only. Purchases, travel, rewards and other changes are blocked." : startBlocker, small);
      EndPanel();
    }

    /// <summary>
    /// Yields "Regular player" with an empty id first, then online players, then profiles, each
    /// sorted by name ignoring case. The ordinal set drops repeated identities, so a profile of a
    /// player already listed as online is skipped. A profile uses recordIdentity when set,
    /// otherwise identity.
    /// </summary>
    private IEnumerable<(string id, string label)> PlayerPreviewTargets()
    {
      yield return ("", "Regular player");
      var owner = playerMenuPreviewOwnerView ?? p.View;
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var player in owner.players.OrderBy(person => person.name, StringComparer.OrdinalIgnoreCase))
        if (!string.IsNullOrEmpty(player.identity) && seen.Add(player.identity)) yield return (player.identity, player.name + " · Online");
      foreach (var profile in owner.profiles.OrderBy(profile => profile.name, StringComparer.OrdinalIgnoreCase))
      {
        string identity = string.IsNullOrEmpty(profile.recordIdentity) ? profile.identity : profile.recordIdentity;
        if (!string.IsNullOrEmpty(identity) && seen.Add(identity)) yield return (identity, profile.name + (profile.online ? " · Online" : " · Offline"));
      }
    }
    /// <summary>
    /// After OpenPicker, the picker labels are replaced with PickerLabel-formatted text in the same
    /// order as the values.
    /// </summary>
    private void OpenPlayerMenuPreviewPicker(Action<string> selected)
    {
      var values = PlayerPreviewTargets().ToList();
      OpenPicker("Preview player", selected, values);
      pickItems = values.Select(row => (row.id, PickerLabel(row.label))).ToList();
    }
    private bool CanStartPlayerMenuPreview(out string reason)
    {
      if (!(playerMenuPreviewOwnerView ?? p.View).isAdmin) { reason = "Only a server admin can open player preview."; return false; }
      if (p.ServerConfigurationPending) { reason = "Wait for server settings to finish saving before opening player preview."; return false; }
      if (inventoryWaiting || inventoryActionWaiting || inventoryConfirmation != null || skillWaiting || skillInspectWaiting || skillConfirmation != null
        || skillUndoConfirmation ||
        tradeWaiting || tradeConfirmation != null || tradeView?.session != null || socialWaiting || socialConfirmation != null
        || vendorWaiting || vendorConfirmation != null || vendorRemovalSelection != null || HasTeleportRequest
        || (Player.m_localPlayer && Player.m_localPlayer.IsTeleporting()) || (Player.m_localPlayer && Player.m_localPlayer.IsDead())
        || Dialogue != null || preview != null || GraveActionPending
        || pendingEditorSaves.Count > 0 || SceneClient.CameraActive || SceneCameraPlacement.Active || AdminSpectateClient.Active || AdminSpectateClient.Pending)
      { reason = "Finish the current inventory, trade, travel or reward action before opening player preview."; return false; }
      reason = ""; return true;
    }
    /// <summary>
    /// If no preview is active yet, the admin's view and current tab are saved; switching targets
    /// during a preview keeps the originals. The fresh pending token lets replies to older requests
    /// be ignored.
    /// </summary>
    public void BeginPlayerMenuPreview(string targetIdentity = "")
    {
      if (!CanStartPlayerMenuPreview(out string reason)) { p.Status = reason; return; }
      if (!PlayerMenuPreviewActive) { playerMenuPreviewOwnerView = p.View; playerMenuPreviewReturnTab = tab; }
      ClearPlayerPreviewLayers();
      playerMenuPreviewPendingToken = Id.New();
      playerMenuPreviewTarget = targetIdentity ?? "";
      playerMenuPreviewWaiting = true; playerMenuPreviewEnding = false; playerMenuPreviewRequestedAt = p.Now;
      playerMenuPreviewMessage = "Loading the player journal…"; playerMenuRequested = true; playerPage = 0; Open = true;
      p.Net.Request(new Packet { op = "playerMenuPreviewBegin", id = playerMenuPreviewTarget, token = playerMenuPreviewPendingToken });
    }
    /// <summary>
    /// Ends using the pending token while a request is outstanding, otherwise the active one. The
    /// ending flag makes a begin snapshot that arrives later send another end request.
    /// </summary>
    public void EndPlayerMenuPreview()
    {
      if (!PlayerMenuPreviewActive && !PlayerMenuPreviewPending) return;
      playerMenuPreviewEnding = true; playerMenuPreviewWaiting = false; playerMenuPreviewRequestedAt = p.Now;
      playerMenuPreviewMessage = "Returning to admin tools…"; Open = true;
      p.Net.Request(new Packet { op = "playerMenuPreviewEnd", token = playerMenuPreviewPendingToken != "" ? playerMenuPreviewPendingToken : playerMenuPreviewToken });
    }
    private void ClearPlayerPreviewLayers()
    {
      ClearVendorUi(); ResetSocialUI(); ResetInventoryAdmin(); inventoryOpen = inventoryWaiting = false; picker = null; cardDropdown = null; publishReview = null;
      playerSearch = ""; travelScroll = kitsScroll = journalScroll = appearanceScroll = Vector2.zero; expandedPlayerKits.Clear(); playerKitPage.Clear();
      resetGuiFocus = true;
    }
    private void ResetPlayerMenuPreview()
    {
      playerMenuPreview = null; playerMenuPreviewOwnerView = null; playerMenuPreviewToken = playerMenuPreviewPendingToken = "";
      playerMenuPreviewWaiting = playerMenuPreviewEnding = playerMenuPreviewDetails = false; playerMenuPreviewMessage = "";
      playerMenuPreviewDetailsScroll = Vector2.zero;
    }
    private void RestorePlayerMenuPreviewOwner()
    {
      // The return tab is read first and restored after the preview state is cleared.
      string restoredTab = playerMenuPreviewReturnTab; ClearPlayerPreviewLayers(); ResetPlayerMenuPreview();
      playerMenuRequested = false; tab = restoredTab; Open = true; p.Status = "Returned to admin tools.";
    }
    /// <summary>
    /// Clears the waiting flags so a refused action does not leave the social, trade, vendor or
    /// inventory pages waiting, and copies the refusal into their messages.
    /// </summary>
    public void RefusePlayerMenuPreviewAction()
    {
      p.Status = "Player preview is read only. Exit preview to make changes.";
      playerMenuPreviewMessage = p.Status;
      socialWaiting = tradeWaiting = vendorWaiting = inventoryActionWaiting = false;
      socialMessage = tradeMessage = vendorMessage = playerMenuPreviewMessage;
    }
    /// <summary>
    /// Returns true when the packet was handled, or swallowed, by the preview.
    /// </summary>
    public bool ReceivePlayerMenuPreview(Packet packet)
    {
      if (packet == null) return false;
      // An owner snapshot that arrives while the preview is being drawn is stored for later rather
      // than applied.
      if (packet.op == "snapshot" && drawingPlayerMenuPreview) { playerMenuPreviewDeferredOwnerSnapshot = packet; return true; }
      if (packet.op == "playerMenuPreviewSnapshot")
      {
        Snapshot snapshot; try { snapshot = Transport.Parse<Snapshot>(packet.json); }
        catch (Exception exception) { playerMenuPreviewMessage = "The player preview could not be read: " + exception.Message; return true; }
        // Replies are matched to the pending token when one exists, otherwise to the active token;
        // stale snapshots are ignored but still consumed.
        string expected = playerMenuPreviewPendingToken != "" ? playerMenuPreviewPendingToken : playerMenuPreviewToken;
        if (snapshot?.playerMenuPreview == null || snapshot.playerMenuPreview.token != expected) return true;
        // An inactive snapshot means the preview is over, so the admin view is restored.
        if (!snapshot.playerMenuPreview.active) { RestorePlayerMenuPreviewOwner(); return true; }
        playerMenuPreview = snapshot; playerMenuPreviewToken = snapshot.playerMenuPreview.token; playerMenuPreviewPendingToken = "";
        // The clock offset is serverTime minus p.Now; a serverTime of 1000 with p.Now at 990 gives
        // 10.
        playerMenuPreviewClockOffset = snapshot.serverTime - p.Now; playerMenuPreviewWaiting = false; playerMenuPreviewMessage = snapshot.playerMenuPreview.reason;
        playerMenuPreviewTargetLabel = snapshot.playerMenuPreview.targetName; playerMenuRequested = true; Open = true;
        // If exit was requested while the begin request was in flight, the end request is now sent
        // with the confirmed token.
        if (playerMenuPreviewEnding) EndPlayerMenuPreview();
        return true;
      }
      if (packet.op == "playerMenuPreviewStatus")
      {
        // When the pending request gets a status and no preview is active, the begin did not take
        // effect, so the owner view is restored. The status is set again afterwards because the
        // restore replaces it with "Returned to admin tools.".
        if (packet.token == playerMenuPreviewPendingToken && playerMenuPreviewPendingToken != "")
        {
          playerMenuPreviewPendingToken = "";playerMenuPreviewWaiting = false;p.SetStatus(packet.text,packet.textPresented || packet.authoredText);playerMenuPreviewMessage = p.Status;
          if (!PlayerMenuPreviewActive) { RestorePlayerMenuPreviewOwner(); p.SetStatus(packet.text,packet.textPresented || packet.authoredText); }
          else if (playerMenuPreviewEnding) EndPlayerMenuPreview();
          socialWaiting = tradeWaiting = vendorWaiting = false;
        }
        else if (packet.token == playerMenuPreviewToken && playerMenuPreviewPendingToken == "") { p.SetStatus(packet.text,packet.textPresented || packet.authoredText);playerMenuPreviewMessage = p.Status;socialWaiting = tradeWaiting = vendorWaiting = false; }
        return true;
      }
      if (packet.op == "playerMenuPreviewRead")
      {
        // Pages are applied only while the preview is active, not pending, and the token matches;
        // the inner JSON packet is then routed by its op.
        if (!PlayerMenuPreviewActive || PlayerMenuPreviewPending || packet.token != playerMenuPreviewToken) return true;
        try { var real = Transport.Parse<Packet>(packet.json); switch (real?.op) { case "socialView": ReceiveSocial(real); break; case "economyView": ReceiveEconomy(real); break; case "tradeView": ReceiveTrade(real); break;
          case "vendorList": ShowVendor(real); break; case "vendorView": ShowVendor(real); Open = true; break; } }
        catch (Exception exception) { playerMenuPreviewMessage = "This preview page could not be read: " + exception.Message; }
        return true;
      }
      // While a preview is active or pending, these page packets from outside the preview are
      // swallowed so they do not overwrite the preview pages.
      if (PlayerMenuPreviewActive || PlayerMenuPreviewPending)
        return new[] { "socialView", "tradeView", "economyView", "vendorList", "vendorView" }.Contains(packet.op);
      return false;
    }
    /// <summary>
    /// Runs each frame and returns true while a preview is active or pending.
    /// </summary>
    private bool UpdatePlayerMenuPreview()
    {
      if (!PlayerMenuPreviewActive && !PlayerMenuPreviewPending) return false;
      // Without a local player or ZNet instance, the preview state is dropped locally with no end
      // request.
      if (!Player.m_localPlayer || !ZNet.instance) { ResetPlayerMenuPreview();return false; }
      // Closing the menu or pressing Escape ends the preview once; later frames are skipped
      // because the ending flag is already set.
      if (!Open || Input.GetKeyDown(KeyCode.Escape)) { if (!playerMenuPreviewEnding) { EscapeFrame = Time.frameCount; EndPlayerMenuPreview(); } }
      // The waiting message changes once more than 15 has passed since the last request.
      if (PlayerMenuPreviewPending && p.Now - playerMenuPreviewRequestedAt > 15) playerMenuPreviewMessage = "Still waiting for the server. Exit preview to try returning to admin tools.";
      return true;
    }
  }
}
