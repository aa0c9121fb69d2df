/*
 * Draws the player-facing menu pages of an immediate-mode Unity GUI: kit claim cards, the quest
 * journal, admin controls for menu visibility, player size and the prop-hunt boundary, and prop
 * choice cards with cached names and icons. Page visibility comes from a server-sent map in which
 * admins, a null map and missing keys all count as visible, and RefreshPlayerMenuVisibility moves
 * the open page or social tab off anything that became hidden. Admin visibility and size changes
 * send a request tagged with a fresh token and mark that key as pending. Only a reply carrying the
 * same token clears it, with an elapsed-time check as the fallback. Because drawing runs on every
 * GUI event, methods save and restore GUI.enabled around the controls they disable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Draws one kit as a panel with a header row, a claim button, an optional strip of preview
        /// icons and an expandable, paged list of its full contents.
        /// </summary>
        void DrawVikingKit(Kit reward, bool allowed)
        {
            // A value above zero means the kit is still cooling down for this player; it drives
            // the status text, the button label and whether the button is enabled.
            var cooldown = PlayerClaimRemaining("kit", reward.id);
            BeginPanel();
            GUILayout.BeginHorizontal();
            var icon = GUILayoutUtility.GetRect(48, 58, GUILayout.Width(48));
            DrawMenuGlyph(icon, "Kits");
            GUILayout.BeginVertical();
            GUILayout.Label(reward.name, heading);
            GUILayout.Label(cooldown > 0 ? "Available in " + PersonalCooldowns.Format(cooldown) : "Ready to claim", small);
            GUILayout.Label(reward.items.Count + " item types" + (reward.cooldown > 0 ? "  ·  " + CooldownLabel(reward.cooldown) + " between claims" : ""), small);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // Save GUI.enabled so that disabling the claim button does not leak into later
            // controls; it is restored right after the button.
            var enabled = GUI.enabled;
            // The button is usable only when the caller allows it, the menu is not a preview and
            // the cooldown has run out.
            GUI.enabled = enabled && !PlayerMenuPreviewActive && allowed && cooldown <= 0;
            var claimLabel = cooldown > 0 ? PersonalCooldowns.Format(cooldown) : "Claim kit";
            // A click only sends the request; the cooldown shown here is read again from
            // PlayerClaimRemaining on later frames.
            if (GUILayout.Button(claimLabel, GUILayout.Width(TextButtonWidth(claimLabel, 112)), GUILayout.MinHeight(44)))
                p.Net.Request(new Packet { op = "kit", id = reward.id });
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            if (p.ShowKitContents.Value)
            {
                GUILayout.Space(6);
                GUILayout.BeginHorizontal();
                // The strip shows at most the first six items, and each icon carries an empty
                // label whose tooltip gives the amount, the name and the chance text.
                foreach (var item in reward.items.Take(6))
                {
                    var kitIcon = GUILayoutUtility.GetRect(46, 46, GUILayout.Width(46), GUILayout.Height(46));
                    // Layout events only need the rect, so the icon is painted on Repaint alone.
                    if (Event.current.type == EventType.Repaint) TradeIcon(kitIcon, item.prefab);
                    GUI.Label(kitIcon, new GUIContent("", item.amount + " × " + TradeName(item.prefab) + " · " + KitRewards.ChanceLabel(item)));
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // expandedPlayerKits holds the ids of kits whose full list is open; the button
                // flips this kit's membership.
                var expanded = expandedPlayerKits.Contains(reward.id);
                if (MenuButton((expanded ? "Hide contents" : "View all contents") + "  ·  " + reward.items.Count + " item types", 30))
                {
                    if (expanded) expandedPlayerKits.Remove(reward.id); else expandedPlayerKits.Add(reward.id);
                }
                if (expanded)
                {
                    // A kit with no stored page starts at page 0.
                    playerKitPage.TryGetValue(reward.id, out var page);
                    // Ceiling division by the page size of 24: 25 items give (25+23)/24 = 2 pages,
                    // and 0 items give 0, which Max raises to 1 so the clamp range stays valid.
                    var pages = Math.Max(1, (reward.items.Count + 23) / 24);
                    // The clamp covers a kit whose item count shrank since its page was stored,
                    // and the corrected page is written back.
                    page = Mathf.Clamp(page, 0, pages - 1);
                    playerKitPage[reward.id] = page;
                    foreach (var item in reward.items.Skip(page * 24).Take(24)) DrawPublicKitItem(item);
                    if (reward.items.Count == 0) GUILayout.Label("This kit is empty.", small);
                    if (pages > 1)
                    {
                        GUILayout.BeginHorizontal();
                        // Previous is disabled on the first page and Next on the last; a click
                        // only updates the stored page, so the list drawn this frame still shows
                        // the old page.
                        GUI.enabled = enabled && page > 0;
                        if (GUILayout.Button("Previous")) playerKitPage[reward.id] = page - 1;
                        GUI.enabled = enabled;
                        GUILayout.Label("Page " + (page + 1) + " / " + pages, small);
                        GUI.enabled = enabled && page + 1 < pages;
                        if (GUILayout.Button("Next")) playerKitPage[reward.id] = page + 1;
                        GUI.enabled = enabled;
                        GUILayout.EndHorizontal();
                    }
                }
            }
            EndPanel();
        }

        /// <summary>
        /// Draws the quest journal: an optional builder shortcut, the tracker controls, a filter
        /// tab row and one panel per quest that passes the filter.
        /// </summary>
        void DrawVikingQuests()
        {
            // Only users with the graphs.edit permission see the shortcut; a click drops the
            // player menu request, switches to the Weaver tab and opens the quest builder.
            if (p.Can("graphs.edit") && GUILayout.Button("Quest builder", GUILayout.Width(TextButtonWidth("Quest builder", 150)), GUILayout.MinHeight(34)))
            {
                playerMenuRequested = false;
                tab = "Weaver";
                questBuilderOpen = true;
            }
            GUILayout.Label("Your saga", heading);
            GUILayout.Label("Track objectives, follow destinations and return to quest givers when your task is done.", small);
            QuestTrackerControls();
            GUILayout.Space(6);
            string[] filters = { "Active", "Finished", "All" };
            // The filter is stored as the chosen tab's string and mapped back to an index on each
            // draw.
            questFilter = filters[EqualColumnTabs(Array.IndexOf(filters, questFilter), filters, 3, 36)];
            GUILayout.Space(6);
            // "Active" also includes expired quests so they can still be dismissed, "Finished"
            // takes every other state, such as complete or cooldown, and "All" keeps everything.
            var visibleQuests = p.View.quests.Where(q => questFilter == "All" || (questFilter == "Active" ? q.state == "active" || q.state == "expired" : q.state != "active" && q.state != "expired")).ToArray();
            if (visibleQuests.Length == 0)
            {
                BeginPanel();
                // With the Active filter this reads "No active quests to show."; with All the
                // filter word is dropped.
                GUILayout.Label("No " + (questFilter == "All" ? "" : questFilter.ToLowerInvariant() + " ") + "quests to show.", heading);
                GUILayout.Label("Speak to a quest giver to begin your next journey.", small);
                EndPanel();
            }
            foreach (var quest in visibleQuests)
            {
                BeginPanel();
                GUILayout.BeginHorizontal();
                var icon = GUILayoutUtility.GetRect(38, 44, GUILayout.Width(38));
                DrawMenuGlyph(icon, "Quests");
                GUILayout.BeginVertical();
                GUILayout.Label(quest.name, heading);
                // Any state other than complete, expired or cooldown is shown as ACTIVE, and the
                // quest giver's name is appended only when it is not empty.
                GUILayout.Label((quest.state == "complete" ? "COMPLETED" : quest.state == "expired" ? "EXPIRED" : quest.state == "cooldown" ? "COOLDOWN" : "ACTIVE") + (quest.npcName == "" ? "" : "  ·  " + quest.npcName), small);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                GUILayout.Label(quest.instruction);
                string custom = QuestObjective(quest, 32);
                // An empty string from QuestObjective means there is no extra objective line, so
                // the row and its item icon are skipped.
                if (custom != "")
                {
                    GUILayout.BeginHorizontal();
                    if (!string.IsNullOrEmpty(quest.objectiveItem))
                    {
                        var requirementIcon = GUILayoutUtility.GetRect(28, 28, GUILayout.Width(28), GUILayout.Height(28));
                        if (Event.current.type == EventType.Repaint) TradeIcon(requirementIcon, quest.objectiveItem);
                    }
                    GUILayout.Label(custom, small, GUILayout.MinHeight(28));
                    GUILayout.EndHorizontal();
                }
                // Distance is shown only when a local player exists and the menu is not a preview;
                // the square root of the squared distance is rounded to whole metres.
                if (quest.hasDestination && Player.m_localPlayer != null && !PlayerMenuPreviewActive)
                    GUILayout.Label("Destination  ·  " + Math.Sqrt(quest.position.DistanceSquared(Plugin.Data(Player.m_localPlayer.transform.position))).ToString("0") + " m away", small);
                // An expiry above zero means the quest has a timer: complete and cooldown quests
                // show when they return, the Reset timer mode shows a reset, and any other quest
                // shows time remaining.
                if (quest.expiresAt > 0)
                    GUILayout.Label((quest.state == "complete" || quest.state == "cooldown" ? "Available again in " : quest.timerMode == "Reset" ? "Resets in " : "Time remaining  ") + QuestCountdown(quest.expiresAt), small);
                if (quest.state == "active")
                {
                    // hiddenQuests lists the quests left off the HUD, so every active quest is
                    // tracked unless it was switched off.
                    var visibleOnHud = !hiddenQuests.Contains(quest.id);
                    var questEnabled = GUI.enabled;
                    GUI.enabled = questEnabled && !PlayerMenuPreviewActive;
                    // The toggle's result is applied on every draw, so the hidden set follows the
                    // toggle each frame.
                    if (MenuToggle(visibleOnHud, "Track on HUD")) hiddenQuests.Remove(quest.id); else hiddenQuests.Add(quest.id);
                    GUI.enabled = questEnabled;
                }
                // Active and expired quests get a confirmed button, labelled Dismiss for expired
                // and Abandon otherwise; both send the same abandonQuest request.
                if (quest.state == "active" || quest.state == "expired")
                    ConfirmButton((quest.state == "expired" ? "Dismiss " : "Abandon ") + quest.name, () => p.Net.Request(new Packet { op = "abandonQuest", id = quest.id }));
                EndPanel();
            }
        }

        void DrawMenuGlyph(Rect r, string kind)
        {
            DrawJournalIcon(r, kind);
        }

        /// <summary>
        /// Admins see every page, and so does everyone when no map was received or the key is
        /// absent; only an explicit false hides a page.
        /// </summary>
        bool PlayerMenuVisible(string key) =>
            p.View.isAdmin || p.View.playerMenuVisibility == null || !p.View.playerMenuVisibility.TryGetValue(key, out var visible) || visible;

        /// <summary>
        /// Social subpages are looked up under "community." plus the lower-case page name.
        /// </summary>
        string[] VisibleSocialPages() => SocialPages.Where(page => PlayerMenuVisible("community." + page.ToLowerInvariant())).ToArray();

        /// <summary>
        /// Out-of-range indexes count as hidden, and index 5 is also hidden when none of the social
        /// subpages is visible, so it cannot open empty.
        /// </summary>
        bool PlayerPageVisible(int page)
        {
            if (page < 0 || page >= PlayerPageKeys.Length || !PlayerMenuVisible(PlayerPageKeys[page])) return false;
            if (page == 5 && VisibleSocialPages().Length == 0) return false;
            return true;
        }

        int[] VisiblePlayerPages() => Enumerable.Range(0, PlayerPageKeys.Length).Where(PlayerPageVisible).ToArray();

        /// <summary>
        /// When the open page becomes hidden, the menu jumps to the first visible page, or to -1
        /// when there is none. The search is cleared and focus reset only when the page really
        /// changes.
        /// </summary>
        void RefreshPlayerMenuVisibility()
        {
            var pages = VisiblePlayerPages();
            if (!pages.Contains(playerPage))
            {
                var next = pages.Length == 0 ? -1 : pages[0];
                if (playerPage != next)
                {
                    playerPage = next;
                    playerSearch = "";
                    resetGuiFocus = true;
                }
            }
            var socialPages = VisibleSocialPages();
            // With no visible subpages, any non-empty selection is cleared; otherwise a selection
            // that is no longer visible is replaced by the first visible subpage.
            if (socialPages.Length == 0 ? socialPage != "" : !socialPages.Contains(socialPage))
            {
                if (socialPages.Length != 0) SelectSocialPage(socialPages[0]);
                else { socialPage = ""; socialPicker = ""; socialConfirmation = null; }
                resetGuiFocus = true;
            }
        }

        /// <summary>
        /// Admin-only settings with one toggle per option. Each toggle shows the value it requested
        /// while a change is pending and the server's value otherwise.
        /// </summary>
        void DrawPlayerMenuVisibilitySettings()
        {
            if (!p.View.isAdmin || !Section("settings:playervisibility", "Player menu visibility")) return;
            BeginPanel();
            GUILayout.Label("Choose which pages regular players see in F8. Admins keep every page.", small);
            GUILayout.Label("These settings hide menu pages. Features, saved data and commands stay available.", small);
            foreach (var (key, label) in Plugin.PlayerMenuVisibilityOptions)
            {
                // Same default as PlayerMenuVisible: a null map or a missing key counts as
                // visible.
                var serverVisible = p.View.playerMenuVisibility == null || !p.View.playerMenuVisibility.TryGetValue(key, out var savedVisible) || savedVisible;
                pendingMenuVisibility.TryGetValue(key, out var pending);
                // A pending change is dropped once the server already reports the requested value
                // or more than 15 clock units have passed, so the toggle unlocks even when no
                // reply arrives.
                if (pending != null && (p.Now - pending.sent > 15 || serverVisible == pending.visible)) { pendingMenuVisibility.Remove(key); pending = null; }
                var wasEnabled = GUI.enabled;
                // The toggle stays disabled while its change is pending, so a key never has two
                // requests in flight.
                GUI.enabled = wasEnabled && pending == null;
                var displayVisible = pending != null ? pending.visible : serverVisible;
                var nextVisible = MenuToggle(displayVisible, label + (pending == null ? "" : "  ·  Saving…"));
                GUI.enabled = wasEnabled;
                // A change is detected by comparing the toggle's result with the value it
                // displayed, and every request gets a new token that the reply must echo.
                if (nextVisible != displayVisible)
                {
                    var requested = new MenuVisibilityChange { token = Id.New(), visible = nextVisible, sent = p.Now };
                    pendingMenuVisibility[key] = requested;
                    p.Net.Request(new Packet { op = "playerMenuVisibility", a = key, flag = nextVisible, token = requested.token });
                }
            }
            GUILayout.Label("Changes are saved in the server config and shared with players automatically.", small);
            EndPanel();
        }

        /// <summary>
        /// Handles the server's answer to a visibility change. Replies whose key has no pending
        /// change or whose token differs are ignored. Otherwise the pending entry is removed and
        /// the status text is shown, and unless the flag is set or no json came back, the parsed
        /// map replaces the whole visibility map and the open pages are refreshed. A parse failure
        /// only sets the status, because the pending entry is already gone.
        /// </summary>
        public void ReceivePlayerMenuVisibility(Packet packet)
        {
            if (packet == null || !pendingMenuVisibility.TryGetValue(packet.a ?? "", out var pending) || pending.token != packet.token) return;
            pendingMenuVisibility.Remove(packet.a);
            p.SetStatus(packet.text, packet.textPresented || packet.authoredText);
            if (packet.flag || string.IsNullOrEmpty(packet.json)) return;
            try
            {
                p.View.playerMenuVisibility = Transport.Parse<Dictionary<string, bool>>(packet.json) ?? new Dictionary<string, bool>();
                RefreshPlayerMenuVisibility();
            }
            catch (Exception e) { p.Status = "Menu visibility reply could not be read: " + e.Message; }
        }

        /// <summary>
        /// Clears all per-peer resize state together (drafts, tokens, messages, waiting flags and
        /// request times) so no stale reply can match an old token.
        /// </summary>
        void ResetPlayerSizeUI()
        {
            playerSizeDrafts.Clear();
            playerSizeTokens.Clear();
            playerSizeMessages.Clear();
            playerSizeWaiting.Clear();
            playerSizeRequested.Clear();
        }

        /// <summary>
        /// Returns false only for other ops, so the caller can try other handlers. Replies for
        /// non-admins or with a token that does not match are consumed and ignored. Any status
        /// other than "waiting" unlocks the buttons.
        /// </summary>
        internal bool ReceivePlayerSizeStatus(Packet packet)
        {
            if (packet.op != "playerSizeStatus") return false;
            if (!p.View.isAdmin || !playerSizeTokens.TryGetValue(packet.peer, out var token) || token != packet.token) return true;
            ActionMessages.Prepare(packet);
            playerSizeMessages[packet.peer] = packet.text;
            if (packet.a != "waiting") playerSizeWaiting.Remove(packet.peer);
            if (packet.a == "done")
                playerSizeDrafts[packet.peer] = packet.value.ToString("0.##", CultureInfo.InvariantCulture);
            return true;
        }

        void DrawPlayerSize(long peer, string name, bool self = false)
        {
            if (!p.View.isAdmin) return;
            // The 35-unit timeout is checked before the section, so a stalled request is released
            // even while the section is collapsed.
            if (playerSizeWaiting.Contains(peer) && playerSizeRequested.TryGetValue(peer, out var requestedAt) && p.Now - requestedAt > 35)
            {
                playerSizeWaiting.Remove(peer);
                playerSizeMessages[peer] = "No confirmation arrived. Check the current size before trying again.";
            }
            // The collapsed header still shows the current scale, for example "1.5×".
            if (!Section("players:size:" + peer, self ? "Your size" : "Player size", false,
                    PlayerSizeClient.ForPeer(peer).ToString("0.##", CultureInfo.InvariantCulture) + "×")) return;
            BeginPanel();
            GUILayout.Label("Resize " + name + ". This stays saved for this world until an admin changes or resets it.", small);
            if (!playerSizeDrafts.TryGetValue(peer, out var draft))
                draft = PlayerSizeClient.ForPeer(peer).ToString("0.##", CultureInfo.InvariantCulture);
            draft = Field("Size multiplier (0.1–10)", draft);
            // Going past 512 drafts clears them all, including unsaved text for other peers,
            // before this peer's draft is stored.
            if (playerSizeDrafts.Count > 512) playerSizeDrafts.Clear();
            playerSizeDrafts[peer] = draft;
            // Invariant-culture parsing makes "1.5" read the same in every locale, and
            // PlayerSizeRules.Valid decides whether the number is accepted.
            var valid = float.TryParse(draft, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && PlayerSizeRules.Valid(scale);
            var enabled = GUI.enabled;
            GUI.enabled = enabled && !playerSizeWaiting.Contains(peer);
            // The predicate is false only for Apply (index 0) with an invalid draft, so Reset is
            // always offered, and both buttons are disabled while a reply is awaited.
            ActionButtons(index => index != 0 || valid,
                ("Apply size", () => RequestPlayerSize(peer, scale)),
                ("Reset to 1×", () => RequestPlayerSize(peer, 1)));
            GUI.enabled = enabled;
            if (!valid) GUILayout.Label("Use a number from 0.1 to 10.", small);
            if (playerSizeMessages.TryGetValue(peer, out var message) && message != "") GUILayout.Label(message, small);
            GUILayout.Label("Models, walking pace, collisions and camera follow the size. Health, stamina and admin powers stay as they are.", small);
            EndPanel();
        }

        /// <summary>
        /// A new token replaces the peer's previous one, so ReceivePlayerSizeStatus ignores late
        /// replies to earlier requests. If sending throws, the waiting flag is removed so the
        /// buttons unlock, and the exception still propagates.
        /// </summary>
        void RequestPlayerSize(long peer, float scale)
        {
            var token = Id.New();
            playerSizeTokens[peer] = token;
            playerSizeWaiting.Add(peer);
            playerSizeRequested[peer] = p.Now;
            playerSizeMessages[peer] = "Waiting for the player's size change…";
            try { p.Net.Request(new Packet { op = "playerSizeSet", peer = peer, value = scale, token = token }); }
            catch { playerSizeWaiting.Remove(peer); throw; }
        }

        /// <summary>
        /// Edits how the prop-hunt arena outline looks, with a slider range set for each property.
        /// </summary>
        void DrawPropHuntBoundarySettings()
        {
            if (!Section("propHunt:boundary", "Player boundary", true)) return;
            var editable = propHuntDraft;
            // Makes sure the draft passed to SharedPropHuntRules has a boundary.
            editable.boundary ??= new PropHuntBoundaryStyle();
            // With GUI disabled the controls show the boundary from SharedPropHuntRules; otherwise
            // they edit the draft's boundary, which is created with defaults when missing.
            var boundary = !GUI.enabled ? p.SharedPropHuntRules(editable).boundary : (propHuntDraft.boundary ??= new PropHuntBoundaryStyle());
            BeginPanel();
            GUILayout.Label("A thin edge follows the arena perimeter. Everyone nearby can see it during a round.", small);
            boundary.enabled = MenuToggle(boundary.enabled, "Show the arena boundary to nearby players");
            if (boundary.enabled)
            {
                boundary.color = Field("Color (#RRGGBB)", boundary.color);
                boundary.height = SliderNumber("Height above ground (m)", boundary.height, 0, 3, 0.05f);
                boundary.width = SliderNumber("Line width (m)", boundary.width, 0.03f, 1, 0.01f);
                boundary.opacity = SliderNumber("Opacity", boundary.opacity, 0, 1, 0.05f);
                boundary.distance = SliderNumber("View distance (m)", boundary.distance, 10, 200, 5);
                // The slider returns a float that is truncated to an int.
                boundary.detail = (int)SliderNumber("Detail points", boundary.detail, 32, 128, 4);
                GUILayout.Label("The outline has no collision or filled walls. Boundary grace and outside warnings keep their own rules.", small);
            }
            EndPanel();
        }

        /// <summary>
        /// Styles are rebuilt only when the skin's button style instance changes; the reference
        /// check makes every other call return at once.
        /// </summary>
        void SetupPropChoiceStyles()
        {
            if (ReferenceEquals(propChoiceSource, menuSkin.button)) return;
            propChoiceSource = menuSkin.button;
            propChoiceCard = new GUIStyle(menuSkin.button) { padding = new RectOffset(), margin = new RectOffset() };
            propChoiceCurrent = new GUIStyle(propChoiceCard);
            // The current choice borrows the button's on-state background, so it looks pressed.
            propChoiceCurrent.normal.background = menuSkin.button.onNormal.background;
            propChoiceName = new GUIStyle(heading) { padding = new RectOffset(), fontSize = MenuTextSize + 3 };
            propChoiceHint = new GUIStyle(small) { padding = new RectOffset(), alignment = TextAnchor.MiddleLeft };
        }

        /// <summary>
        /// Resolves and caches a display name and icon for a model id. The cache is emptied
        /// whenever the catalog's entry list instance changes. The name comes from the piece name
        /// when non-empty, else the item name, else the catalog name, else the model id, and is
        /// then localized.
        /// </summary>
        PropChoiceLook PropLook(string model)
        {
            if (!ReferenceEquals(propChoiceCatalog, p.Catalog.Entries)) { propChoiceCatalog = p.Catalog.Entries; propChoiceLooks.Clear(); }
            if (propChoiceLooks.TryGetValue(model, out var cached)) return cached;
            var entry = propChoiceCatalog.FirstOrDefault(entry => entry.id == model);
            // A catalog entry without a prefab falls back to CostumeModel.FindPrefab.
            var source = entry?.prefab ? entry.prefab : CostumeModel.FindPrefab(model);
            var piece = source ? source.GetComponent<Piece>() : null;
            var item = source ? source.GetComponent<ItemDrop>() : null;
            var name = entry?.name ?? model;
            if (piece && piece.m_name != "") name = piece.m_name;
            else if (item) name = item.m_itemData.m_shared.m_name;
            if ((Localization.instance?.Localize(name) ?? name) is string localized) name = localized;
            // A name still equal to the id, or still an unlocalized "$" token, is built from the
            // id: "piece_wood_wall" becomes "Wood wall".
            if (name == model || name.StartsWith("$", StringComparison.Ordinal))
            {
                name = model.StartsWith("piece_", StringComparison.Ordinal) ? model.Substring(6)
                    : model.StartsWith("Pickable_", StringComparison.Ordinal) ? model.Substring(9) : model;
                name = name.Replace('_', ' ');
                if (name.Length > 0) name = char.ToUpperInvariant(name[0]) + name.Substring(1);
            }
            cached = new PropChoiceLook
            {
                name = name,
                icon = piece ? piece.m_icon : item ? item.m_itemData.GetIcon() : null
            };
            propChoiceLooks[model] = cached;
            return cached;
        }

        /// <summary>
        /// Paints only on Repaint. A missing sprite or texture, or a texture rect that throws,
        /// falls back to the Costume navigation icon.
        /// </summary>
        void DrawPropChoiceIcon(Rect rect, PropChoiceLook look)
        {
            if (Event.current.type != EventType.Repaint) return;
            var sprite = look.icon;
            if (!sprite || !sprite.texture) { DrawNavigationIcon(rect, "Costume"); return; }
            Rect source;
            try { source = sprite.textureRect; }
            catch (UnityException) { DrawNavigationIcon(rect, "Costume"); return; }
            if (source.width <= 0 || source.height <= 0) return;
            // Uniform scaling keeps the aspect ratio: a 64×32 sprite in a 48×48 rect gets fit =
            // min(0.75, 1.5) = 0.75 and is drawn 48×24, centred with 12 px above and below.
            var fit = Mathf.Min(rect.width / source.width, rect.height / source.height);
            var drawn = new Rect(rect.center.x - source.width * fit / 2, rect.center.y - source.height * fit / 2,
                source.width * fit, source.height * fit);
            // Normalized texture coordinates select only the sprite's region of a possibly shared
            // texture.
            var coords = new Rect(source.x / sprite.texture.width, source.y / sprite.texture.height,
                source.width / sprite.texture.width, source.height / sprite.texture.height);
            GUI.DrawTextureWithTexCoords(drawn, sprite.texture, coords);
        }
    }
}
