/*
 * Draws the admin chest editor and the in-game conversation window, and keeps graph editing
 * consistent across server snapshots and local recovery drafts. Chest edits are made on the object
 * held in the chest field and reach the server only through the saveChest, giveChestKey and
 * deleteChest packets. A conversation opens in ShowDialogue, is drawn each frame by
 * DrawConversation, is answered through ChooseDialogue or the number keys, and ends in
 * CloseDialogue or EndConversation. Dialogue, displayedDialogue, dialogueNode and awaitingDialogue
 * are the state those steps share. GraphForEditing chooses between a server graph and a saved
 * local draft, keyed by a SHA-256 digest of the world identity.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
  /// <summary>
  /// Stops unless the viewer holds chests.edit. Selecting from the browser passes a Copy of the
  /// world entry, so edits below change only the chest field until Save chest sends it.
  /// </summary>
  private void Chests()
  {
    if (!Need("chests.edit")) return;
    GUILayout.Label("Event reward chests", heading);
    GUILayout.Label("Named world chests dispense a kit after access checks. They are reward objects, with per-player or shared claims. Loot cannot be deposited into them.", small);
    Button("New chest", () => SelectChest(new()));
    EntityBrowser("Chest", chest?.id, id => SelectChest(Copy(p.View.world.chests.First(c => c.id == id))));
    if (chest is null) return;
    GUILayout.BeginHorizontal();
    GUILayout.Label(chest.name, heading); GUILayout.FlexibleSpace();
    GUILayout.Label(SavedLabel("chest", chest.id, Transport.Json(chest, false)), small);
    GUILayout.EndHorizontal();
    if (Section("chest:identity", "Chest settings", expanded: true, chest.enabled ? "Enabled" : "Disabled"))
    {
      BeginPanel();
      chest.name = Field("Chest name", chest.name);
      chest.enabled = MenuToggle(chest.enabled, "Chest enabled");
      chest.scale = Number("Size ×", chest.scale, 144);
      chest.health = Number("Chest health", chest.health, 144);
      EndPanel();
    }
    if (Section("chest:rewards", "Rewards", expanded: true, chest.once ? "One-time" : $"Refills · {chest.cooldown:0.###} s"))
    {
      BeginPanel();
      Pick("Loot kit", chest.kit, v => chest.kit = v, p.View.world.kits.Select(k => (k.id, k.name)));
      // Null when no kit is picked or the id no longer matches a kit, which hides the summary and
      // the edit button.
      var reward = p.View.world.kits.FirstOrDefault(k => k.id == chest.kit);
      if (reward is not null)
      {
        GUILayout.Label($"{reward.items.Count} entries · {KitEditing.Total(reward)} items", small);
        if (p.Can("kits.edit")) Button("Edit reward kit", () =>
        {
          SelectKit(Copy(reward));
          // Switching to the Community tab and resetting scroll takes the admin to the kit editor
          // that SelectKit has just filled.
          tab = "Community"; scroll = Vector2.zero;
        });
      }
      chest.once = MenuToggle(chest.once, "One-time reward");
      chest.shared = MenuToggle(chest.shared, "One claim shared by the whole server");
      // A one-time chest hides the refill field but keeps its stored cooldown value.
      if (!chest.once)
      {
        // The cast narrows the stored cooldown to the float that Number edits.
        chest.cooldown = Number("Refill (s)", (float)chest.cooldown, 144);
        GUILayout.Label("Save applies the refill time to active cooldowns.", small);
      }
      GraphPicker("After claim", chest.onClaim, v => chest.onClaim = v);
      EndPanel();
    }
    if (Section("chest:access", "Access and protection", expanded: false, (chest.locked ? "Locked" : "Unlocked") + (chest.protect ? " · protected" : "")))
    {
      BeginPanel();
      chest.locked = MenuToggle(chest.locked, "Lock access until a graph unlocks this chest");
      chest.protect = MenuToggle(chest.protect, "Protect from damage and destruction");
      GUILayout.Label("Protection is shared by everyone. A Protect Chest action can release it after an event.", small);
      // Weaver key types are listed by their prefab id first, then catalog items whose id is not a
      // Weaver key prefab, so a key type is not offered twice.
      Pick("Required key", chest.keyItem, v => chest.keyItem = v, WeaverKeys.Types.Select(t => (WeaverKeys.Prefab(t), $"{WeaverKeys.Name(t)} · personal, one use")).Concat(p.Catalog.Entries.Where(e => e.kind == "Item" && WeaverKeys.FromPrefab(e.id) == "").Select(e => (e.id, $"{e.name} · {e.id}"))));
      // A Weaver key forces one key and consumption on every frame it is selected, replacing any
      // earlier count or consume setting.
      if (WeaverKeys.FromPrefab(chest.keyItem) != "")
      {
        chest.keyCount = 1; chest.consumeKey = true;
        GUILayout.Label("Give Key issues a personal key for this chest. It works once, for its recipient only.", small);
        // Only chest.id is sent, so the key is issued for the chest as last saved, not for unsaved
        // edits.
        Button("Give saved chest key to me", () => Send(new() { op = "giveChestKey", id = chest.id }));
      }
      else if (chest.keyItem != "")
      {
        // The cast truncates, so an entry of 2.7 is stored as 2.
        chest.keyCount = (int)Number("Key count", chest.keyCount, 144);
        chest.consumeKey = MenuToggle(chest.consumeKey, "Consume key when the reward is delivered");
      }
      chest.requiredVariable = Field("Quest variable", chest.requiredVariable);
      // Value and scope are edited only while a variable name is set; with an empty name their old
      // values stay stored.
      if (chest.requiredVariable != "")
      {
        chest.requiredValue = Field("Required value", chest.requiredValue);
        Pick("Quest scope", chest.variableScope, v => chest.variableScope = v, new[] { "Player", "Global" }.Select(s => (s, s)));
      }
      GUILayout.Label("An empty quest variable allows access without a quest check.", small);
      EndPanel();
    }
    if (Section("chest:placement", "Placement", expanded: false, ""))
    {
      BeginPanel();
      chest.position = Vector("Position", chest.position);
      chest.yaw = Number("Rotation", chest.yaw, 144);
      EndPanel();
    }
    DrawEntityDependencies("Chest", chest.id, (chest.onClaim, "After claim"));
    GUILayout.BeginHorizontal();
    Button("Place chest in world", () => Place("chest"));
    Button("Use my position", () => chest.position = Plugin.Data(Player.m_localPlayer.transform.position));
    Button("Save chest", () => Send(new() { op = "saveChest", json = Transport.Json(chest, false) }));
    GUILayout.EndHorizontal();
    // The duplicate gets a fresh id and zero zdoId and zdoUser, so it shares none of those values
    // with the original, and opens unsaved.
    Button("Duplicate chest", () =>
    {
      var duplicate = Copy(chest);
      duplicate.id = Id.New();
      duplicate.zdoId = 0;
      duplicate.zdoUser = 0;
      duplicate.name += " copy";
      SelectChest(duplicate);
    });
    ConfirmButton("Delete chest", () =>
    {
      Send(new() { op = "deleteChest", id = chest.id });
      // Clearing the selection makes the next frame stop at the null check above.
      chest = null;
    });
  }
  /// <summary>
  /// Takes one of two paths. When the displayed packet is the same object as Dialogue and id and a
  /// non-empty token match, only the choices are replaced, keeping text and scroll positions and
  /// ending the wait set by ChooseDialogue. Otherwise the window is opened fresh: menu closed,
  /// trader reset, text restarted, and both Dialogue and displayedDialogue set to this packet so
  /// DrawConversation does not reopen it.
  /// </summary>
  public void ShowDialogue(Packet packet)
  {
    var node = Transport.Parse<Node>(packet.json);
    // A packet without a node or choices is ignored and leaves the current conversation untouched.
    if (node is null || node.choices is null) return;
    if (this.Dialogue is not null && (object)displayedDialogue == (object)this.Dialogue && dialogueNode is not null && packet.token != "" && this.Dialogue.id == packet.id && this.Dialogue.token == packet.token)
    {
      dialogueNode.choices = node.choices;
      awaitingDialogue = false;
      dialogueOpenedAt = Time.unscaledTimeAsDouble;
      return;
    }
    Open = false;
    awaitingDialogue = false;
    ResetTrader();
    dialogueText.Show(packet.id, packet.text, node.append, node.textSpeed, Time.unscaledTimeAsDouble, node.dialogueRichText);
    this.Dialogue = packet;
    displayedDialogue = packet;
    dialogueNode = node;
    dialogueOpenedAt = Time.unscaledTimeAsDouble;
    speechScroll = responseScroll = chestRewardScroll = Vector2.zero;
    dialogueGroup = "";
    // -1 means no quest reply is selected.
    questReplySelection = -1;
    questDetailsScroll = Vector2.zero;
    ReleaseInput();
  }
  /// <summary>
  /// Acts only when the id matches the open conversation, so an end message for an older one cannot
  /// close a newer one. Portrait audio is stopped by the prefix plus id key.
  /// </summary>
  public void EndConversation(string id)
  {
    if (Dialogue?.id != id) return;
    SceneClient.Execute(p, new() { a = "StopUrlAudio", b = DialoguePortraitPrefix + id });
    ResetTrader();
    awaitingDialogue = false;
    Dialogue = null;
    dialogueText.Clear();
    ReleaseDialoguePortrait();
    ReleaseInput();
  }
  /// <summary>
  /// Builds the styles once; a non-null speechStyle marks them as built. Sizes follow the menu font
  /// size: at 14, speech is 21, speaker 31, replies 18 and the hint max(12, 13) = 13.
  /// </summary>
  void DialogueStyles()
  {
    if (speechStyle is not null) return;
    Font display = ValheimFont();
    dialogueBackground = ThemedTexture(Theme.Background, Theme.Accent, 8);
    responseBackground = ThemedTexture(Theme.Raised, Theme.Border, 6);
    responseHover = ThemedTexture(Theme.Hover, Theme.Accent, 6);
    dialoguePanel = new GUIStyle { border = new RectOffset(8, 8, 8, 8) };
    dialoguePanel.normal.background = dialogueBackground;
    speechStyle = new GUIStyle(menuSkin.label)
    {
      font = BodyFont, fontSize = p.MenuFontSize.Value + 7, wordWrap = true,
      richText = false, padding = new RectOffset(0, 10, 4, 4)
    };
    speechStyle.normal.textColor = Theme.Text;
    speakerStyle = new GUIStyle(speechStyle)
    {
      font = display, fontSize = p.MenuFontSize.Value + 17,
      fontStyle = FontStyle.Bold, wordWrap = false
    };
    speakerStyle.normal.textColor = Theme.Accent;
    responseStyle = new GUIStyle(menuSkin.button)
    {
      font = BodyFont, fontSize = p.MenuFontSize.Value + 4,
      alignment = TextAnchor.MiddleLeft, wordWrap = true,
      padding = new RectOffset(18, 18, 12, 12), border = new RectOffset(6, 6, 6, 6)
    };
    responseStyle.normal.background = responseBackground;
    responseStyle.hover.background = responseHover;
    responseStyle.active.background = responseHover;
    dialogueHint = new GUIStyle(small)
    {
      fontSize = Math.Max(12, p.MenuFontSize.Value - 1),
      wordWrap = false, richText = false
    };
  }
  Texture2D ConversationTexture(Color fill) => ThemedTexture(fill, Theme.Border, 8);
  /// <summary>
  /// Acts only when no reply is pending, the index is in range, the reply is visible and has no
  /// lock reason. Quest and chest menus drop the window at once and expect a new packet from the
  /// server. Other kinds set awaitingDialogue, which disables the controls in DrawConversation
  /// until ShowDialogue clears it.
  /// </summary>
  void ChooseDialogue(int choice)
  {
    var active = Dialogue;
    var node = dialogueNode;
    if (
      !awaitingDialogue && active is not null && node is not null &&
      choice >= 0 && choice < node.choices.Count && VisibleReply(choice) &&
      ReplyLockReason(node.choices[choice]) == ""
    ) {
      if (active.a == "questMenu" || active.a == "chestMenu") Dialogue = null;
      else awaitingDialogue = true;
      ReleaseInput();
      // A preview answers its local runner and sends nothing to the server.
      if (active.a == "preview") { preview?.Reply(choice); return; }
      if (active.a == "questMenu")
      {
        // An empty target asks the server to interact with the entity again; otherwise the chosen
        // quest continues.
        p.Net.Request(node.choices[choice].target == ""
          ? new Packet { op = "interact", id = active.id, flag = true }
          : new Packet { op = "questContinue", id = node.choices[choice].target });
        return;
      }
      if (active.a == "chestMenu")
      {
        // When the node names a key, the matching item reference is looked up in the local
        // inventory and sent with the claim; with no key, an empty string is sent.
        p.Net.Request(new Packet
        {
          op = "claimChest", id = active.id,
          text = node.key == "" ? "" : KeyItems.Find(Player.m_localPlayer.GetInventory(), node.key, node.reference)
        });
        return;
      }
      // The token and choice index let the server match this answer to the effect that asked for
      // it.
      p.Net.Request(new() { op = "effectResult", id = active.id, token = active.token, flag = true, number = choice });
    }
  }
  /// <summary>
  /// Captures the packet before clearing it so its kind decides the follow-up. Previews stop
  /// locally, quest and chest menus send nothing, and other conversations tell the server with
  /// closeConversation.
  /// </summary>
  void CloseDialogue()
  {
    var active = Dialogue;
    if (active is not null)
      SceneClient.Execute(p, new() { a = "StopUrlAudio", b = DialoguePortraitPrefix + active.id });
    ResetTrader(); Dialogue = null;
    dialogueText.Clear();
    ReleaseDialoguePortrait(); ReleaseInput();
    if (active?.a == "preview") { StopPreview(); return; }
    if (active is not null && active.a != "questMenu" && active.a != "chestMenu")
      p.Net.Request(new() { op = "closeConversation", id = active.id });
  }
  void DialogueKeys()
  {
    if (Dialogue is null) return;
    // Escape records the frame it was handled on and closes before any other key is read.
    if (Input.GetKeyDown(KeyCode.Escape)) { EscapeFrame = Time.frameCount; CloseDialogue(); return; }
    // While a trader text field has focus, Space and the number keys are left to typing.
    if (traderTyping) return;
    if (Input.GetKeyDown(KeyCode.Space)) dialogueText.Reveal();
    if (IsTrader) return;
    // Keys 1 to 8 map to choices 0 to 7; more choices are reachable only by clicking.
    for (var choice = 0; choice < Math.Min(8, dialogueNode?.choices.Count ?? 0); choice++)
      if (Input.GetKeyDown(KeyCode.Alpha1 + choice)) { ChooseDialogue(choice); return; }
  }
  void DrawConversation()
  {
    // Dialogue may be set without going through ShowDialogue; a mismatch with the displayed packet
    // replays it here, and a failure drops the conversation with a status message.
    if ((object)displayedDialogue != (object)Dialogue)
    {
      try { ShowDialogue(Dialogue); }
      catch (Exception exception)
      {
        Dialogue = null; ResetTrader(); p.Status = "Dialogue could not open: " + exception.Message;
        return;
      }
    }
    if (Dialogue is null || dialogueNode is null) return;
    var stylesWereMissing = speechStyle is null;
    DialogueStyles();
    if (stylesWereMissing || tradeLabel is null) SetupTraderStyles();
    var trader = IsTrader;
    var chestReward = Dialogue.a == "chestMenu";
    if (chestReward) ChestRewardStyles();
    var storyPanel = dialogueNode.choices.Any(choice => choice?.quest is not null);
    // The design size depends on the kind: trader 980×770, quest panel 1000×720, plain 900×640.
    var design = trader ? new Vector2(980, 770) : storyPanel ? new Vector2(1000, 720) : new Vector2(900, 640);
    // Scales to fit with a 12-pixel margin per side, never above 1 and never below .05. A trader
    // on 1280×720 gives min(1256/980, 696/770) ≈ .904, a rect about 885.9×696 at (197.1, 12).
    var fit = Mathf.Max(.05f, Mathf.Min(1, Mathf.Min(
      (Screen.width - 24) / design.x, (Screen.height - 24) / design.y)));
    var originX = (Screen.width - design.x * fit) / 2; var originY = (Screen.height - design.y * fit) / 2;
    dialogueRect = new(originX, originY, design.x * fit, design.y * fit);
    DialogueFill(new(0, 0, Screen.width, Screen.height), new(0, 0, 0, .5f));
    var previousMatrix = GUI.matrix; var wasEnabled = GUI.enabled;
    // Everything inside the try is laid out in design units and scaled by this matrix; the finally
    // restores matrix and enabled state even if drawing throws.
    GUI.matrix = Matrix4x4.TRS(new Vector3(originX, originY, 0), Quaternion.identity, new Vector3(fit, fit, 1));
    int optionClicked = -1; bool leaveClicked = false;
    try
    {
      const float pad = 28; float width = design.x;
      DrawNorseFrame(new(0, 0, width, design.y));
      DialogueFill(new(0, 0, width, 3), Theme.Accent); DialogueFill(new(0, design.y - 2, width, 2), Theme.Border);
      var eyebrowStyle = chestReward ? chestRewardChrome : dialogueHint;
      var leaveStyle = chestReward ? chestRewardLeave : responseStyle;
      var eyebrow = chestReward ? "EVENT CHEST  /  REWARDS" : trader ? "TRADER  /  GOODS & EXCHANGES" : "WeaverEditor  /  DIALOGUE";
      var leaveWidth = Mathf.Max(88, leaveStyle.CalcSize(new GUIContent("Leave")).x + 6);
      var leaveHeight = Mathf.Max(43, leaveStyle.CalcHeight(new GUIContent("Leave"), leaveWidth) + 2);
      var eyebrowWidth = width - leaveWidth - pad - 44;
      var eyebrowHeight = Mathf.Max(24, eyebrowStyle.CalcHeight(new GUIContent(eyebrow), eyebrowWidth) + 2);
      GUI.Label(new(pad, 15, eyebrowWidth, eyebrowHeight), eyebrow, eyebrowStyle);
      var speaker = string.IsNullOrWhiteSpace(Dialogue.b) ? (chestReward ? "Event reward" : "Narrator") : Dialogue.b;
      var portraitWidth = chestReward ? 58 : dialogueNode.dialoguePortrait ? 68 : 0;
      float speakerY = 15 + eyebrowHeight + 3;
      var speakerWidth = width - leaveWidth - pad * 2 - 28 - portraitWidth;
      var speakerHeight = Mathf.Max(dialogueNode.dialoguePortrait ? 56 : 44, speakerStyle.CalcHeight(new GUIContent(speaker), speakerWidth) + 2);
      if (chestReward) DrawMenuGlyph(new(pad, speakerY, 46, 46), "Chests");
      else if (dialogueNode.dialoguePortrait) DrawDialoguePortrait(new(pad, speakerY, 56, 56));
      GUI.Label(new(pad + portraitWidth, speakerY, speakerWidth, speakerHeight), new GUIContent(FittedPickerLabel(speaker, speakerWidth, speakerStyle), speaker), speakerStyle);
      leaveClicked = GUI.Button(new(width - leaveWidth - pad, speakerY, leaveWidth, leaveHeight), "Leave", leaveStyle);
      float bodyY = Mathf.Max(speakerY + speakerHeight, speakerY + leaveHeight) + 8;
      DialogueFill(new(pad, bodyY, width - pad * 2, 1), Theme.Border);
      // The body moves down only by how far bodyY passes 88; at bodyY 100 it shifts 12 and the
      // body height shrinks by the same amount.
      float scrollY = Mathf.Max(0, bodyY - 88);
      GUI.matrix *= Matrix4x4.Translate(new Vector3(0, scrollY, 0));
      // Controls stay disabled while a reply waits for the server.
      GUI.enabled = GUI.enabled && !awaitingDialogue;
      if (chestReward) optionClicked = DrawChestReward(width, design.y - scrollY);
      else if (trader) optionClicked = DrawTrader(width, design.y - scrollY);
      else optionClicked = DrawQuestConversation(width, design.y - scrollY);
    }
    finally { GUI.matrix = previousMatrix; GUI.enabled = wasEnabled; }
    // Clicks are handled after the GUI state is restored, so closing or answering runs outside the
    // scaled drawing.
    if (leaveClicked) CloseDialogue();
    else if (optionClicked >= 0) ChooseDialogue(optionClicked);
  }
  /// <summary>
  /// For the linked graph fields of the NPC and zone being edited, keeps the local value unless the
  /// server changed it between the previous and current snapshot. Local "A", before "B", saved "B"
  /// keeps "A"; before "B", saved "C" takes "C". An entity missing from the previous snapshot gives
  /// a null before, so a non-null server value wins.
  /// </summary>
  void SyncEditingLinks(Snapshot previous)
  {
    string Merge(string local, string before, string saved) => before == saved ? local : saved;
    if (previous is null) return;
    if (npc is not null)
    {
      var serverNpc = p.View.world.npcs.Find(n => n.id == npc.id);
      var earlier = previous.world.npcs.Find(n => n.id == npc.id);
      if (serverNpc is not null)
        npc.graph = Merge(npc.graph, earlier?.graph, serverNpc.graph);
    }
    if (zone is not null)
    {
      var serverZone = p.View.world.zones.Find(z => z.id == zone.id);
      var earlier = previous.world.zones.Find(z => z.id == zone.id);
      if (serverZone is not null)
      {
        zone.enter = Merge(zone.enter, earlier?.enter, serverZone.enter);
        zone.exit = Merge(zone.exit, earlier?.exit, serverZone.exit);
        zone.stay = Merge(zone.stay, earlier?.stay, serverZone.stay);
        zone.first = Merge(zone.first, earlier?.first, serverZone.first);
        zone.last = Merge(zone.last, earlier?.last, serverZone.last);
      }
    }
  }
  /// <summary>
  /// Keeps the current binding while it still points at this graph. Otherwise it binds to the first
  /// NPC using the graph, else the first zone event using it; with neither, the target is emptied
  /// and kind and event keep their old values.
  /// </summary>
  private void RestoreGraphBinding()
  {
    var npcs = p.View.world.npcs.Where(n => n.graph == graph.id).ToList();
    var zones = p.View.world.zones.SelectMany(z => new[]
    {
      (z.id, "enter", z.enter), (z.id, "exit", z.exit), (z.id, "stay", z.stay),
      (z.id, "first", z.first), (z.id, "last", z.last)
    }).Where(x => x.Item3 == graph.id).ToList();
    if (bindKind == "Npc" && npcs.Any(n => n.id == bindTarget)) return;
    if (bindKind == "Zone" && zones.Any(z => z.Item1 == bindTarget && z.Item2 == bindEvent)) return;
    bindTarget = "";
    if (npcs.Count > 0)
    {
      bindKind = "Npc"; bindTarget = npcs[0].id;
    }
    else if (zones.Count > 0)
    {
      bindKind = "Zone"; bindTarget = zones[0].Item1; bindEvent = zones[0].Item2;
    }
  }
  /// <summary>
  /// Returns the lowercase hex SHA-256 of the UTF-8 text, 64 characters; null hashes as the empty
  /// string.
  /// </summary>
  private static string Digest(string value)
  {
    using var sha = SHA256.Create();
    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")))
      .Replace("-", "").ToLowerInvariant();
  }
  /// <summary>
  /// Joins the world UID (empty without ZNet), the world name, and "host" on the server or else the
  /// remote host name or "local", so drafts from different worlds or servers are told apart.
  /// </summary>
  private string CurrentRecoveryWorld()
  {
    return Digest(
      (ZNet.instance ? ZNet.instance.GetWorldUID().ToString() : "") +
      "|" + p.View.world.world + "|" +
      (p.IsServer ? "host" : (ZNet.instance?.GetServerRPC()?.GetSocket()?.GetHostName() ?? "local")));
  }
  private string RecoveryPath(string id)
  {
    // A digest of the graph id, not the id itself, names the record.
    return LocalRecordPaths.Current(RecoveryDirectory, recoveryWorld, Digest(id));
  }
  private string RecoveryDirectory => Path.Combine(Paths.ConfigPath, "VariantWeaver", "recovery");
  private static string GraphContent(Graph value) => value is null ? "" : JsonConvert.SerializeObject(value, RecoverySettings);
  /// <summary>
  /// A draft with the id is preferred to the published graph.
  /// </summary>
  private Graph ServerDraft(string id) => p.View.world.drafts.Find(g => g.id == id) ?? p.View.world.graphs.Find(g => g.id == id);
  /// <summary>
  /// Looks in the in-memory cache, then on disk; a disk draft is cached only if its graph id and
  /// world match. A draft is used only when its content differs from the server graph. A conflict
  /// means the draft was based on a different server version than the current one, and the stored
  /// baseline stays the draft's so later checks compare against that version.
  /// </summary>
  private Graph GraphForEditing(Graph source)
  {
    recoveryWorld = CurrentRecoveryWorld();
    RecoveryDraft local = null;
    if (p.GraphAutosaveEnabled.Value && !recoveryDrafts.TryGetValue(source.id, out local))
    {
      try
      {
        var path = LocalRecordPaths.Existing(RecoveryDirectory, recoveryWorld, Digest(source.id));
        if (path != null) local = Transport.Parse<RecoveryDraft>(LocalRecordPaths.ReadAllText(path));
      }
      catch (Exception exception) { p.LogWarning("Could not read a recovery draft: " + exception.Message); }
      if (local?.graph is not null && local.graph.id == source.id && local.world == recoveryWorld)
        recoveryDrafts[source.id] = local;
      else local = null;
    }
    // Cached drafts are checked again, since recoveryWorld may have changed since they were
    // loaded.
    if (!ValidRecovery(local, source.id)) local = null;
    var baseline = Digest(GraphContent(source));
    recoveredGraph = local?.graph is not null && GraphContent(local.graph) != GraphContent(source);
    recoveryConflict = recoveredGraph && local.baseline != baseline;
    recoveryBaselines[source.id] = recoveredGraph ? local.baseline : baseline;
    if (recoveredGraph)
    {
      p.Status = local.baseline == Digest(GraphContent(source))
        ? "Recovered your local draft. Save it when ready."
        : "Recovered local edits. Server content also changed; compare before saving.";
      return Copy(local.graph);
    }
    return Copy(source);
  }
  /// <summary>
  /// Rejects drafts from another world, ids blank or over 64 characters, a different id when one is
  /// given, graphs with no nodes or more than 256, null nodes, link lists or choices, and unknown
  /// node kinds. Any exception from the layout check also counts as invalid.
  /// </summary>
  private bool ValidRecovery(RecoveryDraft local, string id = null)
  {
    var graph = local?.graph;
    if (graph is null || local.world != recoveryWorld ||
      string.IsNullOrWhiteSpace(graph.id) || graph.id.Length > 64 ||
      (id is not null && graph.id != id) || graph.nodes is null || graph.nodes.Count == 0 ||
      graph.nodes.Count > 256 || graph.nodes.Any(n => n is null || n.choices is null ||
      n.nextLinks is null || n.falseLinks is null || n.choices.Any(c => c is null) ||
      NodeCatalog.Get(n.kind) is null))
      return false;
    try { GraphLayout.Capture(graph).Validate(); return true; }
    catch { return false; }
  }
  /// <summary>
  /// Writes the current graph as a recovery draft before another graph replaces it, when autosave
  /// is on.
  /// </summary>
  private void BeforeGraphSwitch()
  {
    if (graph is not null && p.GraphAutosaveEnabled.Value) WriteRecoveryDraft();
  }
}
