/*
 * Draws the quest conversation screen, the quest tracker HUD and its settings, and the scene
 * dialogue subtitle panel with its cue editor. DrawQuestConversation shows the speech, optional
 * group tabs, a scrollable list of replies and a quest card for the selected quest reply, and
 * returns the clicked reply. TickQuestHud decides each frame whether the tracker is shown, using
 * the quest list, the pause-menu state and a timed notice that QuestHudNotice sets by comparing
 * snapshots. DrawSceneDialogue and the cue preview share one cached GUIStyle built by
 * SceneDialogueStyle, so each of them sets the font size it needs before drawing.
 */
using UnityEngine;
using System;
using System.Linq;
using VariantWeaver.Core;
using System.Collections.Generic;
using System.Reflection;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Returns the index into dialogueNode.choices of the reply clicked this frame, or -1 when
        /// none was clicked.
        /// </summary>
        int DrawQuestConversation(float width, float height)
        {
            // Keeps the original indices rather than the reply objects, so the number badges, the
            // group filter and the returned value all refer to positions in the full choices list.
            var replyIndexes = Enumerable.Range(0, dialogueNode.choices.Count).Where(VisibleReply).ToList();
            bool hasCards = replyIndexes.Any(i => dialogueNode.choices[i].quest != null);
            // 388 is the 56 px outer margin plus the 332 px column that the quest card takes at
            // width - 332, so the reply area shrinks only when a card will be drawn.
            float contentWidth = hasCards ? width - 388f : width - 56f;
            DrawSpeech(new Rect(28f, 104f, contentWidth, 180f));

            var groups = DialogueFormatting.ReplyGroups(replyIndexes.Select(i => dialogueNode.choices[i]));
            // A stored group that is no longer offered falls back to the first group, or to
            // "Conversation" when there are no groups, so a stale tab never filters out every
            // reply.
            if (!groups.Contains(dialogueGroup)) dialogueGroup = groups.FirstOrDefault() ?? "Conversation";
            bool multipleGroups = groups.Length > 1;
            if (multipleGroups)
            {
                // Tab widths must match the per-button width and gap below, or the scroll area will
                // not fit the last tab.
                float tabsWidth = groups.Sum(g => Mathf.Max(100f, tradeButton.CalcSize(new GUIContent(g)).x + 28f) + 8f);
                // The content is at least contentWidth - 16 wide, so a short tab strip fills the
                // area; for example, tabs measuring 50 and 120 px get 100 and 148 px, giving 108 +
                // 156 = 264 px.
                dialogueGroupScroll = GUI.BeginScrollView(new Rect(28f, 296f, contentWidth, 52f), dialogueGroupScroll, new Rect(0f, 0f, Mathf.Max(contentWidth - 16f, tabsWidth), 38f));
                float tabX = 0f;
                foreach (var group in groups)
                {
                    float buttonWidth = Mathf.Max(100f, tradeButton.CalcSize(new GUIContent(group)).x + 28f);
                    if (GUI.Button(new Rect(tabX, 0f, buttonWidth, 38f), group, dialogueGroup == group ? tradeSelected : tradeButton))
                    {
                        dialogueGroup = group;
                        // Switching tabs resets the reply scroll so that the new list starts at
                        // the top.
                        responseScroll = Vector2.zero;
                    }
                    tabX += buttonWidth + 8f;
                }
                GUI.EndScrollView();
            }

            var visibleReplies = replyIndexes.Where(i => dialogueNode.choices[i].group == dialogueGroup).ToList();
            // The tab strip pushes the reply view down 53 px, and 49 px stays free at the bottom
            // for the hint; for example, at height 800 with no tabs, viewTop is 302 and viewHeight
            // is 449.
            float rowWidth = contentWidth - 24f, tabHeight = multipleGroups ? 53f : 0f, viewTop = 302f + tabHeight, viewHeight = height - viewTop - 49f;
            // Content height must use the same row height and gap as drawing, or the scroll range
            // will cut off the last replies.
            float contentHeight = visibleReplies.Sum(i => ReplyRowHeight(rowWidth, i) + 10f);
            int replyIndex = -1;
            responseScroll = GUI.BeginScrollView(new Rect(28f, viewTop, contentWidth, viewHeight), responseScroll, new Rect(0f, 0f, rowWidth, Mathf.Max(viewHeight, contentHeight)));
            float y = 0f;
            foreach (int i in visibleReplies)
            {
                var reply = dialogueNode.choices[i];
                string lock_ = ReplyLockReason(reply);
                float rowHeight = ReplyRowHeight(rowWidth, i);
                Rect row = new Rect(0f, y, rowWidth, rowHeight);
                // The previous GUI.enabled is saved and restored, so a locked row is disabled
                // without turning on controls that an outer scope had already disabled. An empty
                // lock reason means the reply is unlocked.
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && lock_ == "";
                if (GUI.Button(row, "", responseStyle)) replyIndex = i;
                GUI.enabled = wasEnabled;
                // The badge shows i + 1 from the full choices list, not the row's position within
                // the current group.
                GUI.Label(new Rect(14f, y + 15f, 36f, 30f), (i + 1).ToString(), tradeButton);
                float textHeight = tradeLabel.CalcHeight(new GUIContent(reply.text), rowWidth - 74f);
                GUI.Label(new Rect(58f, y + 12f, rowWidth - 74f, textHeight), reply.text, tradeLabel);
                // The lock reason sits 20 px below the text, and it gets the rest of the row
                // height that ReplyRowHeight reserved for it.
                if (lock_ != "") GUI.Label(new Rect(58f, y + textHeight + 20f, rowWidth - 74f, rowHeight - textHeight - 24f), lock_, tradeSmall);
                // Hovering over a quest reply makes its card the one shown. The mouse position is
                // in scroll-view coordinates here, the same space as row.
                if (reply.quest != null && row.Contains(Event.current.mousePosition)) SelectQuestReply(i);
                y += rowHeight + 10f;
            }
            GUI.EndScrollView();
            // Drawn after the scroll view, on top of its empty area.
            if (visibleReplies.Count == 0) GUI.Label(new Rect(40f, viewTop + 13f, rowWidth, 50f), "No replies are available yet.", tradeSmall);

            if (hasCards)
            {
                // The card selection is kept only while it is a visible reply with a quest.
                // Otherwise the first visible quest reply is chosen, or -1 if there is none.
                if (!replyIndexes.Contains(questReplySelection) || dialogueNode.choices[questReplySelection]?.quest == null)
                    SelectQuestReply(replyIndexes.Where(i => dialogueNode.choices[i].quest != null).DefaultIfEmpty(-1).First());
                // The bounds check stops a -1 selection from indexing choices.
                if (questReplySelection >= 0 && questReplySelection < dialogueNode.choices.Count)
                    DrawQuestDialogueCard(new Rect(width - 332f, 104f, 304f, height - 158f), dialogueNode.choices[questReplySelection].quest);
            }

            string hint = awaitingDialogue ? "Checking with the server..." : "1 to 8 to respond   ·   Space to reveal text   ·   Esc to leave";
            // The hint is at least 22 px tall, grows when it wraps, and sits 8 px above the bottom
            // edge.
            float hintHeight = Mathf.Max(22f, dialogueHint.CalcHeight(new GUIContent(hint), width - 56f) + 2f);
            GUI.Label(new Rect(28f, height - hintHeight - 8f, width - 56f, hintHeight), hint, dialogueHint);
            return replyIndex;
        }

        // A reply row fits its number badge, the wrapped text and, when locked, the reason below it.
        float ReplyRowHeight(float rowWidth, int i)
        {
            var reply = dialogueNode.choices[i]; string lock_ = ReplyLockReason(reply);
            float textHeight = tradeLabel.CalcHeight(new GUIContent(reply.text), rowWidth - 74f);
            // Mirrors the offsets in DrawQuestConversation. An unlocked reply with 20 px of text
            // gets max(60, 44) = 60, and a locked one with 50 px of text and an 18 px reason gets
            // 50 + 24 + 18 + 8 = 100.
            return Mathf.Max(60f, textHeight + 24f + (lock_ != "" ? tradeSmall.CalcHeight(new GUIContent(lock_), rowWidth - 74f) + 8f : 0f));
        }

        /// <summary>
        /// Draws a bordered, scrollable quest card with the title, a state and stage line, the
        /// instruction, the objective rows and the rewards, and does nothing for a null card.
        /// </summary>
        void DrawQuestDialogueCard(Rect area, QuestDialogueCard card)
        {
            if (card == null) return;
            GUI.Box(area, GUIContent.none, traderInset);
            var cardTitle = new GUIStyle(tradeLabel) { font = ValheimFont(), fontSize = 23, fontStyle = FontStyle.Bold };
            cardTitle.normal.textColor = Theme.Accent;
            float contentWidth = area.width - 42f, titleHeight = cardTitle.CalcHeight(new GUIContent(card.title), contentWidth);
            // Shows the objectives of the current stage together with any objective already
            // completed, whatever its stage.
            var objectives = card.objectives.Where(o => o.stage == card.stage || card.completed.Contains(o.id)).ToArray();
            var balance = QuestObjectives.ItemCounts(objectives, card.completed, TradeBalance);
            // The sum must follow the drawing steps below: 12 + 32 + 22 = 66 px of gaps around the
            // title, status line and instruction, a 12 px gap after each objective and reward row,
            // and 32 px for the REWARD header. If it drifts from them, the scroll range will clip
            // the last rows.
            float neededHeight = titleHeight + 66f + tradeLabel.CalcHeight(new GUIContent(card.instruction), contentWidth)
                + objectives.Sum(o => Mathf.Max(38f, tradeSmall.CalcHeight(new GUIContent(QuestObjectives.Progress(o, card.completed, TradeBalance, TradeName)), contentWidth - 48f)) + 12f) + (card.rewards.Count > 0 ? 32 : 0)
                + card.rewards.Sum(r => Mathf.Max(36f, tradeSmall.CalcHeight(new GUIContent(r.amount.ToString() + " " + TradeName(r.prefab)), contentWidth - 46f)) + 12f);
            questDetailsScroll = GUI.BeginScrollView(new Rect(area.x + 14f, area.y + 14f, area.width - 28f, area.height - 28f), questDetailsScroll, new Rect(0f, 0f, contentWidth, Mathf.Max(area.height - 28f, neededHeight)));
            GUI.Label(new Rect(0f, 0f, contentWidth, titleHeight), card.title, cardTitle);
            float y = titleHeight + 12f;
            GUI.Label(new Rect(0f, y, contentWidth, 22f), card.state.ToUpperInvariant() + "  ·  Stage " + card.stage, tradeSmall);
            y += 32f;
            float instructionHeight = tradeLabel.CalcHeight(new GUIContent(card.instruction), contentWidth);
            GUI.Label(new Rect(0f, y, contentWidth, instructionHeight), card.instruction, tradeLabel);
            y += instructionHeight + 22f;
            foreach (var objective in objectives)
            {
                string progress = QuestObjectives.Progress(objective, card.completed, TradeBalance, TradeName);
                float rowHeight = Mathf.Max(38f, tradeSmall.CalcHeight(new GUIContent(progress), contentWidth - 48f));
                // Item objectives show the item's icon. Kind "Npc" uses the NPCs glyph, and every
                // other kind uses the Spawners glyph.
                if (objective.kind == "Item") TradeIcon(new Rect(0f, y, 38f, 38f), objective.reference);
                else DrawMenuGlyph(new Rect(0f, y, 38f, 38f), objective.kind == "Npc" ? "NPCs" : "Spawners");
                GUI.Label(new Rect(48f, y, contentWidth - 48f, rowHeight), progress, tradeSmall);
                y += rowHeight + 12f;
            }
            if (card.rewards.Count > 0)
            {
                GUI.Label(new Rect(0f, y, contentWidth, 26f), "REWARD", tradeSmall);
                y += 32f;
                foreach (var reward in card.rewards)
                {
                    TradeIcon(new Rect(0f, y, 36f, 36f), reward.prefab);
                    string rewardText = reward.amount + " " + TradeName(reward.prefab);
                    float rewardTextHeight = Mathf.Max(36f, tradeSmall.CalcHeight(new GUIContent(rewardText), contentWidth - 46f));
                    GUI.Label(new Rect(46f, y, contentWidth - 46f, rewardTextHeight), rewardText, tradeSmall);
                    y += rewardTextHeight + 12f;
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Both properties read and write the settings values directly, with no local copy, so
        /// assigning questHud changes QuestHudEnabled itself.
        /// </summary>
        bool questHud { get { return p.QuestHudEnabled.Value; } set { p.QuestHudEnabled.Value = value; } }
        bool questMap { get { return p.QuestMapEnabled.Value; } set { p.QuestMapEnabled.Value = value; } }
        /// <summary>
        /// A missing field, or a value that is not a GameObject, counts as not visible.
        /// </summary>
        static bool PauseSubmenuVisible(FieldInfo field)
        { var panel = field?.GetValue(Menu.instance) as GameObject; return panel && panel.activeInHierarchy; }
        internal bool PauseHudEditing
        {
            get
            {
                // True only while the plain pause menu is up: its root and menu dialog are active,
                // the settings and players submenus are hidden, and no admin window, dialogue,
                // teleport request or placement is in progress.
                return Application.isFocused && p.QuestHudDragWithEscape.Value && !Open && Dialogue == null && !HasTeleportRequest && !Placing
                    && Menu.instance && Menu.instance.m_root && Menu.instance.m_root.gameObject.activeInHierarchy
                    && Menu.instance.m_menuDialog && Menu.instance.m_menuDialog.gameObject.activeInHierarchy
                    && !PauseSubmenuVisible(PauseSettingsField) && !PauseSubmenuVisible(PausePlayersField);
            }
        }
        /// <summary>
        /// Runs each frame, hiding the tracker or passing it the quests to show, the preview and
        /// drag state, and any unexpired notice.
        /// </summary>
        void TickQuestHud()
        {
            // The preview that OpenHudPositioning requests lasts only until the pause menu closes.
            if (!Menu.IsVisible()) previewQuestHud = false;
            bool canDraw = !SceneClient.CameraActive && !SceneCameraPlacement.Active && Application.isFocused
                && Player.m_localPlayer && !Open && Dialogue == null && !HasTeleportRequest
                && !Placing && !Inspecting && !viewingZone && (!Menu.instance || !PauseSubmenuVisible(PauseSettingsField) && !PauseSubmenuVisible(PausePlayersField));
            // Only active quests that are not hidden are tracked, capped at QuestHudMax in list
            // order.
            var quests = p.View.quests.Where(q => q != null && q.state == "active" && !hiddenQuests.Contains(q.id)).Take(p.QuestHudMax.Value).ToArray();
            // While HUD editing is possible, a sample tracker is shown when the player asked for
            // it or there are no quests to place.
            bool preview = PauseHudEditing && (previewQuestHud || quests.Length == 0);
            bool hasNotice = Time.unscaledTime < hudNoticeUntil && hudNotice != "";
            // The tracker is created lazily, the first time there is something to draw, and is
            // hidden instead of destroyed otherwise.
            if (!canDraw || !questHud || (quests.Length == 0 && !preview && !hasNotice)) { questTracker?.Hide(); return; }
            if (questTracker == null) questTracker = new QuestTrackerView(this);
            questTracker.Tick(quests, preview, PauseHudEditing, Time.unscaledTime < hudNoticeUntil ? hudNotice : "");
        }
        /// <summary>
        /// Compares quest states in the earlier snapshot with the current view and shows a
        /// five-second notice (unscaled time) for the first quest that is new or has changed state.
        /// </summary>
        void QuestHudNotice(Snapshot before)
        {
            if (before == null) return;
            // A null quest list counts as empty, and for duplicate ids the first entry's state
            // wins. For example, if a was active before and is complete now, the notice reads
            // "Quest complete: " plus its name.
            var prior = (before.quests ?? new List<QuestJournal>()).Where(q => q != null).GroupBy(q => q.id).ToDictionary(g => g.Key, g => g.First().state);
            // A quest absent from the earlier snapshot also counts as changed and gets "Quest
            // updated: ". Only the first change found is announced.
            var changed = p.View.quests.FirstOrDefault(q => q != null && (!prior.TryGetValue(q.id, out string old) || old != q.state));
            if (changed == null) return;
            hudNotice = (changed.state == "complete" ? "Quest complete: " : "Quest updated: ") + changed.name;
            hudNoticeUntil = Time.unscaledTime + 5f;
        }
        void ResetQuestHudPosition()
        {
            // Also cancels any drag in progress on the tracker.
            p.QuestHudX.Value = 0.02f; p.QuestHudY.Value = 0.65f; questTracker?.CancelDrag();
        }
        void OpenHudPositioning()
        {
            // Closing the admin UI and showing the pause menu meets the conditions of
            // PauseHudEditing, so the sample tracker appears and can be dragged at once.
            questHud = true; previewQuestHud = true; p.QuestHudDragWithEscape.Value = true; Open = false; picker = null;
            if (Menu.instance) Menu.instance.Show();
        }
        void HudSettingsControls()
        {
            ToggleSetting(p.QuestHudEnabled, "Show quest tracker");
            ToggleSetting(p.QuestHudDragWithEscape, "Drag quest tracker while Esc menu is open");
            ToggleSetting(p.QuestMapEnabled, "Show tracked destinations on my map");
            GUILayout.Label("Scale  ·  " + p.QuestHudScale.Value.ToString("0.00") + "×", small);
            // Rounded to two decimals and written only when it differs, so an idle slider does not
            // rewrite the setting every frame.
            float scale = (float)Math.Round(GUILayout.HorizontalSlider(p.QuestHudScale.Value, .65f, 1.6f), 2);
            if (scale != p.QuestHudScale.Value) p.QuestHudScale.Value = scale;
            GUILayout.Label("Width  ·  " + p.QuestHudWidth.Value.ToString() + " px", small);
            // Snaps to steps of 10 px; a slider value of 347 becomes round(34.7) * 10 = 350.
            int width = Mathf.RoundToInt(GUILayout.HorizontalSlider(p.QuestHudWidth.Value, 280f, 520f) / 10f) * 10;
            if (width != p.QuestHudWidth.Value) p.QuestHudWidth.Value = width;
            GUILayout.Label("Background opacity  ·  " + Mathf.RoundToInt(p.QuestHudOpacity.Value * 100f).ToString() + "%", small);
            float opacity = (float)Math.Round(GUILayout.HorizontalSlider(p.QuestHudOpacity.Value, .35f, 1f), 2);
            if (opacity != p.QuestHudOpacity.Value) p.QuestHudOpacity.Value = opacity;
            GUILayout.Label("Tracked quests  ·  " + p.QuestHudMax.Value.ToString(), small);
            // Rounded to a whole count from 1 to 6 and assigned every frame, even when unchanged.
            p.QuestHudMax.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(p.QuestHudMax.Value, 1f, 6f));
            ToggleSetting(p.QuestHudCompact, "Compact quest rows");
            ActionButtons(("Move tracker", OpenHudPositioning), ("Reset position", ResetQuestHudPosition));
            GUILayout.Label("While playing, press Esc and drag the tracker. Release to save. Close Esc to lock it again. A sample tracker appears when no quests are active.", small);
        }
        /// <summary>
        /// Rebuilds the shared subtitle style only when the theme key or appearanceRevision
        /// changes. Clearing sceneDialogueLayoutText forces DrawSceneDialogue to measure again with
        /// the new style.
        /// </summary>
        void SceneDialogueStyle()
        {
            Setup();
            string key = ThemeKey + "|" + appearanceRevision;
            if (sceneDialogueStyle != null && sceneDialogueStyleKey == key) return;
            sceneDialogueStyleKey = key;
            sceneDialogueLayoutText = null;
            sceneDialogueStyle = new GUIStyle(menuSkin.label) {
                font = ValheimFont(), alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true,
                fontSize = p.MenuFontSize.Value + 9, padding = new RectOffset(0, 0, 0, 0) };
        }
        /// <summary>
        /// Draws the subtitle panel centered near the bottom of the screen, with the panel size
        /// measured from the full text but only the revealed text drawn.
        /// </summary>
        internal void DrawSceneDialogue(SceneDialogueText text, string visible, string color)
        {
            if (text == null) return;
            SceneDialogueStyle();
            ColorUtility.TryParseHtmlString(color, out Color lineColor);
            sceneDialogueStyle.normal.textColor = lineColor;
            // For example, at 1920x1080 the width is min(1000, 1651.2) = 1000 and the panel may be
            // at most 453.6 px tall, leaving a 936 px text column.
            float width = Mathf.Min(1000f, Screen.width * .86f), maximumHeight = Screen.height * .42f;
            // Layout is measured again only when a different text object arrives or the screen
            // size changes. The text is compared by reference.
            if (sceneDialogueLayoutText != text || sceneDialogueScreenWidth != Screen.width || sceneDialogueScreenHeight != Screen.height)
            {
                sceneDialogueLayoutText = text;
                sceneDialogueScreenWidth = Screen.width;
                sceneDialogueScreenHeight = Screen.height;
                sceneDialogueStyle.fontSize = p.MenuFontSize.Value + 9;
                float textHeight = sceneDialogueStyle.CalcHeight(new GUIContent(text.Text), width - 64f);
                // Shrinks the font one point at a time until the text fits within the 48 px
                // padding, or until it reaches PlayerPageSize, after which the text may overflow.
                while (textHeight > maximumHeight - 48f && sceneDialogueStyle.fontSize > PlayerPageSize)
                {
                    sceneDialogueStyle.fontSize--;
                    textHeight = sceneDialogueStyle.CalcHeight(new GUIContent(text.Text), width - 64f);
                }
                sceneDialogueFontSize = sceneDialogueStyle.fontSize;
                // For example, 120 px of text gives a 168 px panel; the panel is never under 100
                // px or over the maximum.
                sceneDialoguePanelHeight = Mathf.Clamp(textHeight + 48f, 100f, maximumHeight);
            }
            // The cached size is applied again on every call because the editor preview sets its
            // own size on the same shared style.
            sceneDialogueStyle.fontSize = sceneDialogueFontSize;
            float bottomMargin = Mathf.Max(24f, Screen.height * .06f);
            var panel = new Rect((Screen.width - width) * .5f, Screen.height - sceneDialoguePanelHeight - bottomMargin, width, sceneDialoguePanelHeight);
            DrawNorseFrame(panel);
            // The panel is sized from text.Text, so it stays the same size as the visible
            // characters are revealed.
            GUI.Label(new Rect(panel.x + 32f, panel.y + 24f, width - 64f, panel.height - 48f), visible, sceneDialogueStyle);
        }
        /// <summary>
        /// Edits a dialogue cue's text, colors, speed and duration, and draws a live preview of it.
        /// </summary>
        void DrawSceneDialogueControls(SceneTimelineCue cue)
        {
            // A name unique to the cue lets the focus check below tell which cue's text area holds
            // the keyboard.
            string controlName = "scene-dialogue-" + cue.id;
            GUI.SetNextControlName(controlName);
            cue.text = GUILayout.TextArea(cue.text ?? "", 2000, GUILayout.MinHeight(74f));
            if (GUI.GetNameOfFocusedControl() == controlName)
            {
                // Copies the selection out of the focused editor state while this area has focus,
                // because clicking the button below moves focus away. Min and max keep backward
                // selections in order.
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                sceneDialogueSelection = cue.id;
                sceneDialogueSelectionStart = Math.Min(editor.cursorIndex, editor.selectIndex);
                sceneDialogueSelectionEnd = Math.Max(editor.cursorIndex, editor.selectIndex);
            }
            cue.textColor = Field("Text color", cue.textColor);
            Pick("Color preset", cue.textColor, value => cue.textColor = value, ("#F2DDB2", "Parchment"), ("#FFFFFF", "White"), ("#E2B960", "Gold"), ("#A7D4EA", "Blue"), ("#82D5BF", "Green"), ("#F3A781", "Ember"), ("#D6A2E8", "Purple"));
            Pick("Selected words color", sceneDialogueWordColor, value => sceneDialogueWordColor = value, ("#E2B960", "Gold"), ("#FFFFFF", "White"), ("#A7D4EA", "Blue"), ("#82D5BF", "Green"), ("#F3A781", "Ember"), ("#D6A2E8", "Purple"));
            sceneDialogueWordColor = Field("Custom word color", sceneDialogueWordColor);
            GUILayout.BeginHorizontal();
            bool enabled = GUI.enabled;
            // Enabled only when the stored selection belongs to this cue and covers at least one
            // character.
            GUI.enabled = enabled && sceneDialogueSelection == cue.id && sceneDialogueSelectionEnd > sceneDialogueSelectionStart;
            if (GUILayout.Button("Color selected words"))
            {
                WorkshopAction(() => {
                    cue.text = SceneDialogueText.ColorSelection(cue.text, sceneDialogueSelectionStart, sceneDialogueSelectionEnd, sceneDialogueWordColor);
                    // The stored indices refer to the text before color tags were added, so the
                    // selection and the keyboard focus are cleared.
                    sceneDialogueSelection = ""; GUIUtility.keyboardControl = 0;
                });
            }
            GUI.enabled = enabled;
            if (GUILayout.Button("Remove word colors"))
                WorkshopAction(() => { cue.text = SceneDialogueText.Parse(cue.text, 500, 2000).PlainText; sceneDialogueSelection = ""; });
            GUILayout.EndHorizontal();
            GUILayout.Label("Select words in the text, choose a color, then use Color selected words. You can also write <color=#E2B960>gold words</color>.", small);
            cue.textSpeed = SliderNumber("Text speed %", cue.textSpeed, 0f, 200f, 5f);
            GUILayout.Label("0 shows the whole message. 60 matches the usual Dialogue Node speed.", small);
            cue.seconds = SliderNumber("Visible seconds", cue.seconds, 1f, 30f, .5f);
            DrawSceneDialoguePreview(cue);
        }
        void DrawSceneDialoguePreview(SceneTimelineCue cue)
        {
            if (!sceneSubtitlePreviews.TryGetValue(cue.id, out var preview))
            {
                // When the cache holds 64 previews it is emptied all at once rather than trimmed
                // entry by entry.
                if (sceneSubtitlePreviews.Count >= 64) sceneSubtitlePreviews.Clear();
                sceneSubtitlePreviews[cue.id] = preview = new SceneSubtitlePreview();
            }
            // Parses again only when the text differs, so an unchanged cue reuses its parse result
            // every frame.
            if (preview.source != cue.text)
            {
                preview.source = cue.text; preview.parsed = null; preview.error = "";
                try { preview.parsed = SceneDialogueText.Parse(cue.text, 500, 2000); }
                catch (InvalidOperationException ex) { preview.error = ex.Message; }
            }
            if (preview.parsed == null) { GUILayout.Label(preview.error, small); return; }
            SceneDialogueStyle();
            // The preview uses a smaller size (+5 rather than +9), which changes the shared style
            // that DrawSceneDialogue then resets.
            sceneDialogueStyle.fontSize = p.MenuFontSize.Value + 5;
            // An invalid color shows a hint and falls back to the theme text color for the
            // preview.
            if (!ColorUtility.TryParseHtmlString(cue.textColor, out Color color)) { GUILayout.Label("Enter a text color such as #F2DDB2 before saving.", small); color = Theme.Text; }
            sceneDialogueStyle.normal.textColor = color;
            GUILayout.Label(preview.parsed.Text, sceneDialogueStyle, GUILayout.MinHeight(44f));
            // For example, 5 visible seconds at speed 60 allows 5 * 60 * 0.5 = 150 characters, so
            // a 200-character message shows the warning.
            if (cue.textSpeed > 0f && preview.parsed.CharacterCount > cue.seconds * cue.textSpeed * .5f)
                GUILayout.Label("This message needs more visible time to finish typing at this speed.", small);
        }
    }
}
