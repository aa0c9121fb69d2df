/*
 * Draws the admin Players tab and a read-only preview of the player menu, as part of the partial
 * AdminUI class using Unity's immediate-mode GUI. The preview temporarily swaps p.View and
 * serverClockOffset for the preview snapshot while drawing, and always puts them back in a finally
 * block. The Players tab chooses a sub-page from the viewer's permissions. Its Known players list
 * reads a profile cache that is rebuilt only when the p.View.profiles reference changes, keeps
 * search results until the search text changes, and pages and clips rows to fit. Skill admin
 * packets are also routed here and matched to the currently selected player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using VariantWeaver.Core;
using static UnityEngine.GUILayout;
using Random = System.Random;

namespace VariantWeaver;

public sealed partial class AdminUI
    {
        /// <summary>
        /// Called each GUI pass while a preview is open; it draws either a waiting dialog or the
        /// player's own screens rendered from the preview snapshot.
        /// </summary>
        private void DrawPlayerMenuPreview()
        {
            // Clears keyboard and hot control once after the flag is set, so a text field or drag
            // held in the admin view does not stay captured inside the preview.
            if (resetGuiFocus)
            {
                GUIUtility.keyboardControl = 0;
                GUIUtility.hotControl = 0;
                resetGuiFocus = false;
            }
            // Until preview data has arrived, only a centred 620x260 dialog with the status
            // message and an exit button is shown, and the method returns before any view state is
            // swapped.
            if (PlayerMenuPreviewPending || !PlayerMenuPreviewActive)
            {
                // Centres the dialog; on a 1920x1080 screen the origin is (650, 410).
                var waiting = new Rect((Screen.width - 620f) / 2f, (Screen.height - 260f) / 2f, 620f, 260f);
                GUI.Window(934070, waiting, _ =>
                {
                    DrawMenuFrame(new Rect(0, 0, waiting.width, waiting.height));
                    BeginArea(new Rect(22, 22, waiting.width - 44f, waiting.height - 44f));
                    Label("Player preview", heading);
                    Label(playerMenuPreviewMessage, small);
                    if (MenuButton("Exit preview")) EndPlayerMenuPreview();
                    EndArea();
                }, "");
                return;
            }
            // Originals are captured before the swap so the finally block can restore them even if
            // drawing throws; without this the admin UI would keep rendering the preview's view
            // and clock.
            var originalView = p.View;
            var originalOffset = serverClockOffset;
            try
            {
                // Marks the span in which drawing happens inside the preview; the finally block
                // clears it again.
                drawingPlayerMenuPreview = true;
                p.View = playerMenuPreview;
                serverClockOffset = playerMenuPreviewClockOffset;
                // With a vendor open, the vendor screen is drawn with the floating preview window
                // over it; otherwise the ordinary player menu is drawn.
                if (HasVendor)
                {
                    DrawVendor();
                    DrawPlayerPreviewFloatingControls();
                }
                else DrawPlayerMenu();
                // The picker is drawn after the menu, clamped to the screen, and raised so it
                // stays above the preview windows.
                if (picker != null)
                {
                    ClampPicker();
                    pickerRect = GUI.Window(PickerWindowId, pickerRect, DrawPicker, "");
                    GUI.BringWindowToFront(PickerWindowId);
                }
                if (playerMenuPreviewDetails) DrawPlayerPreviewDetails();
            }
            finally
            {
                p.View = originalView;
                serverClockOffset = originalOffset;
                drawingPlayerMenuPreview = false;
                // A deferred owner snapshot is applied only after p.View is restored, so
                // ReceiveClient acts on the admin's real view instead of the preview. The field is
                // cleared first so each snapshot is handled at most once.
                var deferred = playerMenuPreviewDeferredOwnerSnapshot;
                playerMenuPreviewDeferredOwnerSnapshot = null;
                if (deferred != null) p.ReceiveClient(deferred);
            }
        }

        /// <summary>
        /// Banner placed inside the admin menu while a preview is active. "Switch player" opens the
        /// picker with BeginPlayerMenuPreview as its callback, and the details button toggles the
        /// details window.
        /// </summary>
        private void DrawPlayerPreviewBanner()
        {
            if (!PlayerMenuPreviewActive) return;
            BeginPanel();
            Label("PLAYER PREVIEW · " + playerMenuPreviewTargetLabel, heading);
            Label("Read only. Your admin account and powers stay active.", small);
            ActionButtons(("Exit preview", EndPlayerMenuPreview),
                ("Why is it hidden?", () => playerMenuPreviewDetails = !playerMenuPreviewDetails),
                ("Switch player", () => OpenPlayerMenuPreviewPicker(BeginPlayerMenuPreview)));
            if (!string.IsNullOrEmpty(playerMenuPreviewMessage)) Label(playerMenuPreviewMessage, small);
            EndPanel();
            Space(8f);
        }

        /// <summary>
        /// Small window pinned to the top centre of the screen. Width is capped at 760 or the
        /// screen width minus 32; on a 640-wide screen that gives 608, with 576 left for text.
        /// Height is the measured caption and notice heights plus the button height and 38 pixels
        /// of padding.
        /// </summary>
        private void DrawPlayerPreviewFloatingControls()
        {
            var width = Mathf.Min(760f, Screen.width - 32);
            var textWidth = width - 32f;
            var caption = "PLAYER PREVIEW · " + playerMenuPreviewTargetLabel;
            var buttonWidth = TextButtonWidth("Exit preview", 130f);
            var buttonHeight = TextButtonHeight("Exit preview", buttonWidth, 34f);
            var height = heading.CalcHeight(new GUIContent(caption), textWidth)
                + small.CalcHeight(new GUIContent("Read only. Your admin account and powers stay active."), textWidth)
                + buttonHeight + 38f;
            var rect = new Rect((Screen.width - width) / 2f, 8f, width, height);
            GUI.Window(934071, rect, _ =>
            {
                BeginArea(new Rect(16f, 12f, textWidth, height - 24f));
                Label(caption, heading);
                Label("Read only. Your admin account and powers stay active.", small);
                BeginHorizontal();
                if (GUILayout.Button("Exit preview", GUILayout.Width(buttonWidth), GUILayout.Height(buttonHeight)))
                    EndPlayerMenuPreview();
                if (GUILayout.Button("View details", GUILayout.Width(TextButtonWidth("View details", 130f)), GUILayout.Height(buttonHeight)))
                    playerMenuPreviewDetails = !playerMenuPreviewDetails;
                EndHorizontal();
                EndArea();
            }, "", menuSkin.box);
        }

        /// <summary>
        /// Details window explaining why pages are shown or hidden. The rect is centred only while
        /// its width is still 0, so the first open is centred; later frames keep the dragged
        /// position that GUI.Window returns, but size is re-clamped to the screen every frame.
        /// </summary>
        private void DrawPlayerPreviewDetails()
        {
            var width = Mathf.Min(780f, Screen.width - 40);
            var height = Mathf.Min(720f, Screen.height - 40);
            if (playerMenuPreviewDetailsRect.width == 0)
                playerMenuPreviewDetailsRect = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
            playerMenuPreviewDetailsRect.width = width;
            playerMenuPreviewDetailsRect.height = height;
            playerMenuPreviewDetailsRect = GUI.Window(934072, playerMenuPreviewDetailsRect, _ =>
            {
                DrawMenuFrame(new Rect(0, 0, width, height));
                BeginArea(new Rect(22, 20, width - 44, height - 40));
                BeginHorizontal();
                Label("Player view details", heading);
                FlexibleSpace();
                if (GUILayout.Button("Close", GUILayout.Width(TextButtonWidth("Close", 84f)), GUILayout.Height(TextButtonHeight("Close", 84f, 34f)))) playerMenuPreviewDetails = false;
                EndHorizontal();
                playerMenuPreviewDetailsScroll = BeginScrollView(playerMenuPreviewDetailsScroll);
                // Identity data comes from the preview snapshot, not from the admin's own view.
                var identity = playerMenuPreview.playerMenuPreview;
                Label(identity.targetName + (identity.generic ? " · Generic view" : identity.online ? " · Online" : " · Offline"), heading);
                Label("This preview always uses the regular player journal. Staff tools are removed from the view.", small);
                var roles = identity.roleNames ?? System.Array.Empty<string>();
                Label(roles.Length == 0 ? "Saved roles: none" : "Saved roles: " + string.Join(", ", roles), small);
                Space(8);
                Label("Pages shown by the server", heading);
                // The visibility reported here combines two rules: a "community." page is shown as
                // hidden whenever page.community is hidden, and page.community itself is shown as
                // hidden when all of its social tabs are hidden.
                foreach (var page in Plugin.PlayerMenuVisibilityOptions)
                {
                    var visible = PlayerMenuVisible(page.Item1);
                    var detail = visible ? "Shown" : "Hidden by server setting";
                    if (page.Item1.StartsWith("community.", System.StringComparison.Ordinal) && !PlayerMenuVisible("page.community"))
                    {
                        visible = false;
                        detail = "Hidden with Community page";
                    }
                    else if (page.Item1 == "page.community" && visible && VisibleSocialPages().Length == 0)
                    {
                        visible = false;
                        detail = "All Community tabs are hidden";
                    }
                    // The toggle is drawn disabled so it only displays state; the previous
                    // GUI.enabled is restored so later controls are unaffected.
                    var enabled = GUI.enabled;
                    GUI.enabled = false;
                    MenuToggle(visible, page.Item2 + " · " + detail);
                    GUI.enabled = enabled;
                }
                Space(8);
                Label("Requirements", heading);
                // p.View at this point is the preview view swapped in by DrawPlayerMenuPreview, so
                // these policy flags are the ones the previewed player sees.
                Label(p.View.policy.PublicTravel ? "Public travel is enabled." : "Public travel is disabled by server rules.", small);
                Label(p.View.policy.PublicKits ? "Public kits are enabled." : "Public kits are disabled by server rules.", small);
                Label("Only public destinations and kits appear here. Empty lists may mean the server has not published any.", small);
                Label(identity.generic ? "A generic player has no saved quests, homes, wallet or costume rewards." : "Saved quests, homes, wallet and costume rewards come from this player's server records.", small);
                Label("Carried items, distance, combat and client inventory cannot be tested from this preview. Live travel and claim checks still run when the player acts.", small);
                Label("Appearance settings shown here belong to your device and cannot be changed in preview.", small);
                EndScrollView();
                EndArea();
            }, "");
            GUI.BringWindowToFront(934072);
        }

        /// <summary>
        /// Maximum list height is 30% of the window height, clamped to 160–260; a 700-pixel window
        /// gives 210.
        /// </summary>
        private float AdminListHeight => Mathf.Clamp(window.height * 0.30f, 160f, 260f);
        /// <summary>
        /// Each row is at least two font lines plus 20, or the measured height of two lines at
        /// width 100 if that is larger, plus the style's vertical margin; 8 is added once. With
        /// fontSize 14, a smaller measured height and a margin of 4, five rows give 5 × 52 + 8 =
        /// 268.
        /// </summary>
        private float AdminListRowsHeight(int count)
        {
            EnsureAdminListStyles();
            var rowHeight = Mathf.Max(adminListStyle.fontSize * 2f + 20f,
                adminListStyle.CalcHeight(new GUIContent("Player\nDetail"), 100f));
            return count * (rowHeight + adminListStyle.margin.vertical) + 8f;
        }
        /// <summary>
        /// Counts above one page are treated as a full page, and the result is clamped between 64
        /// and AdminListHeight.
        /// </summary>
        private float AdminListHeightFor(int count) => Mathf.Clamp(AdminListRowsHeight(Math.Min(count, PlayerPageSize)), 64f, AdminListHeight);
        private GUIStyle AdminDetailStyle
        {
            get
            {
                EnsureAdminListStyles();
                return adminDetailStyle;
            }
        }
        /// <summary>
        /// Styles are rebuilt only when the `small` style object is replaced, which is checked by
        /// reference, so derived styles follow a new skin without being recreated every frame.
        /// </summary>
        private void EnsureAdminListStyles()
        {
            if (ReferenceEquals(adminStyleSource, small)) return;
            adminStyleSource = small;
            adminDetailStyle = new GUIStyle(small)
            {
                wordWrap = true, richText = false, stretchWidth = true
            };
            adminListStyle = new GUIStyle(GUI.skin.button)
            {
                alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false
            };
        }

        /// <summary>
        /// Sub-page choice depends on permissions: spectate permission alone still allows the
        /// Online page, and graves-only access forces the Graves page.
        /// </summary>
        private void Players()
        {
            Label("Players", heading);
            var canView = p.Can("players.view");
            var canOnline = canView || p.Can("players.spectate");
            var canGraves = p.Can("players.graves");
            // A viewer with neither online nor graves access is shown the permission requirement
            // and nothing else.
            if (!canOnline && !canGraves) { Need("players.view"); return; }
            if (!canOnline) playersPage = "Graves";
            else if (!canView && playersPage == "Known players") playersPage = "Online";
            else if (playersPage == "Graves" && !canGraves) playersPage = "Online";
            // Only admins get the Builds tab, and Graves appears for non-admins only with graves
            // permission; for example a non-admin without it sees two tabs.
            var labels = p.View.isAdmin
                ? new[] { "Online", "Known players", "Graves", "Builds" }
                : canGraves ? new[] { "Online", "Known players", "Graves" } : new[] { "Online", "Known players" };
            // IndexOf gives -1 when the current page has no tab here. The enable rule maps tab
            // index 0 to online, 1 to view, 2 to graves and any other index to admin.
            var selected = EqualColumnTabs(Array.IndexOf(labels, playersPage), labels, labels.Length, 36f,
                index => index switch { 2 => canGraves, 1 => canView, 0 => canOnline, _ => p.View.isAdmin });
            // A tab change clears any pending confirmation and text focus so neither carries over
            // to the new page.
            if (selected >= 0 && labels[selected] != playersPage)
            {
                playersPage = labels[selected];
                confirmation = "";
                GUI.FocusControl(null);
            }
            Space(8f);
            switch (playersPage)
            {
                case "Known players": DrawKnownPlayers(); break;
                case "Graves": DrawGraveRecovery(); break;
                case "Builds": DrawBuildRecovery(); break;
                // Any page name not listed, including "Online", falls back to the online list.
                default: DrawOnlinePlayers(); break;
            }
        }

        /// <summary>
        /// Known players: searchable, paged list of saved profiles, with a detail panel for the
        /// selected one.
        /// </summary>
        private void DrawKnownPlayers()
        {
            if (!Need("players.view")) return;
            var search = Field("Search profiles", profileSearch);
            // A new search restarts at the first page with the scroll position reset.
            if (search != profileSearch) { profileSearch = search; profilePage = 0; profileScroll = Vector2.zero; }
            var matches = FilteredAdminProfiles();
            // Also clamps profilePage into range when the number of matches shrinks.
            DrawAdminPageControls(ref profilePage, matches.Count, PlayerPageSize);
            var listOpen = BeginBoundedList(ref profileScroll, AdminListRowsHeight(Math.Min(matches.Count, PlayerPageSize)), AdminListHeight);
            foreach (var item in matches.Skip(profilePage * PlayerPageSize).Take(PlayerPageSize))
            {
                // The selected row is tinted with the theme accent, and the tint is reset to white
                // after the loop.
                GUI.backgroundColor = item.identity == selectedProfileIdentity ? Theme.Accent : Color.white;
                var detail = item.online ? "Online" : "Last seen " + AdminTime(item.lastSeen);
                if (AdminListButton(ProfileName(item), detail)) SelectAdminProfile(item);
            }
            GUI.backgroundColor = Color.white;
            EndBoundedList(listOpen);
            if (matches.Count == 0) Label("No saved profiles match this search.", AdminDetailStyle);

            // The detail panel is drawn only when the selected identity is found in the cache.
            cachedProfileIdentities.TryGetValue(selectedProfileIdentity, out var profile);
            if (profile == null)
            {
                Label("Select a profile to read its saved identity and staff notes.", AdminDetailStyle);
                return;
            }

            Space(8);
            // A collapsed section stops drawing here.
            if (!Section("players:profile", "Selected profile", true, profile.online ? "Online" : "Offline")) return;
            BeginPanel();
            Label(ProfileName(profile), heading);
            // The account falls back to the identity, and values starting with "host:" are blanked
            // so DrawAdminValue shows "Not recorded".
            var account = string.IsNullOrWhiteSpace(profile.account) ? profile.identity : profile.account;
            if (account.StartsWith("host:", StringComparison.Ordinal)) account = "";
            DrawAdminValue("Platform ID", account);
            // The saved identity is shown only when it exists and differs from the displayed
            // account.
            var saved = string.IsNullOrWhiteSpace(profile.recordIdentity) ? profile.identity : profile.recordIdentity;
            if (!string.IsNullOrWhiteSpace(saved) && saved != account) DrawAdminValue("Saved identity", saved);
            DrawAdminValue("Known names", profile.names == null || profile.names.Count == 0 ? ProfileName(profile) : string.Join(", ", profile.names));
            DrawAdminValue("Character IDs", profile.characters == null || profile.characters.Count == 0 ? "Not recorded" : string.Join(" · ", profile.characters));
            DrawAdminValue("Last seen", AdminTime(profile.lastSeen));
            Label("Staff notes", AdminDetailStyle);
            // Both the note field and its save button are disabled without players.moderate; the
            // earlier GUI.enabled state is restored afterwards. The request targets
            // recordIdentity, falling back to identity.
            var noteEnabled = GUI.enabled;
            GUI.enabled = noteEnabled && p.Can("players.moderate");
            profileNote = TextArea(profileNote, 2000, GUILayout.Height(76f), MinWidth(0f));
            Button("Save staff note", () => p.Net.Request(new Packet
            {
                op = "adminProfileNote",
                id = string.IsNullOrEmpty(profile.recordIdentity) ? profile.identity : profile.recordIdentity,
                text = profileNote
            }));
            GUI.enabled = noteEnabled;
            var buttons = new List<(string text, Action action)>();
            if (p.Can("players.graves")) buttons.Add(("Graves for this player", () => OpenProfileGraves(profile)));
            if (p.Can("history.view")) buttons.Add(("History for this player", () => OpenProfileHistory(profile)));
            // Jumps to the Online page with this player's peer selected.
            if (profile.online) buttons.Add(("Online controls", () => { selectedPeer = profile.peer; playersPage = "Online"; }));
            ActionButtons(buttons.ToArray());
            if (!profile.online) Label("Inventory and character controls are available when the player is online.", AdminDetailStyle);
            EndPanel();
            DrawManagedPlayerCostumes(profile.identity, ProfileName(profile), profile.online, profile.peer);
        }

        /// <summary>
        /// Re-selecting the same profile does nothing, so a staff note being edited is not
        /// overwritten by the saved copy.
        /// </summary>
        private void SelectAdminProfile(VariantWeaver.Core.PlayerProfile profile)
        {
            if (selectedProfileIdentity == profile.identity) return;
            selectedProfileIdentity = profile.identity;
            profileNote = profile.note ?? "";
            confirmation = "";
        }

        /// <summary>
        /// Links from an online player to their saved profile, graves and history; nothing is drawn
        /// when no online profile matches the peer.
        /// </summary>
        private void DrawOnlineProfileLinks(Person selected)
        {
            var profile = OnlineAdminProfile(selected);
            if (profile == null) return;
            var links = new List<(string text, Action action)>
            {
                ("Saved profile", () => { SelectAdminProfile(profile); playersPage = "Known players"; })
            };
            if (p.Can("players.graves")) links.Add(("Player graves", () => OpenProfileGraves(profile)));
            if (p.Can("history.view")) links.Add(("Player history", () => OpenProfileHistory(profile)));
            ActionButtons(links.ToArray());
        }

        /// <summary>
        /// The spectate button is disabled for the viewer's own peer and while a request is
        /// pending. The account sent prefers the profile's account over the session identity and is
        /// canonicalised first.
        /// </summary>
        private void DrawOnlineSpectate(Person selected)
        {
            if (!p.Can("players.spectate")) return;
            var enabled = GUI.enabled;
            GUI.enabled = enabled && selected.peer != SelfPeer() && !AdminSpectateClient.Pending;
            Button("Spectate player", () =>
            {
                var profile = OnlineAdminProfile(selected);
                var account = !string.IsNullOrEmpty(profile?.account) ? profile.account : selected.identity;
                AdminSpectateClient.Start(p, selected.peer, PlayerProfiles.CanonicalAccount(account));
            });
            GUI.enabled = enabled;
            if (AdminSpectateClient.Pending) Button("Cancel spectate request", () => AdminSpectateClient.Stop(p, true));
        }

        /// <summary>
        /// The cache is rebuilt only when the profile list object changes, checked by reference. A
        /// rebuild drops cached search results. For duplicates the first identity, or the first
        /// online profile per peer, is kept, and a null identity is stored under "".
        /// </summary>
        private void EnsureAdminProfileCache()
        {
            var source = p.View.profiles;
            if (profileCacheReady && ReferenceEquals(source, cachedProfileSource)) return;
            profileCacheReady = true;
            cachedProfileSource = source;
            cachedProfileMatches = null;
            cachedProfileIdentities.Clear();
            cachedOnlineProfiles.Clear();
            foreach (var profile in source ?? Enumerable.Empty<VariantWeaver.Core.PlayerProfile>())
            {
                if (profile == null) continue;
                var identity = profile.identity ?? "";
                if (!cachedProfileIdentities.ContainsKey(identity)) cachedProfileIdentities.Add(identity, profile);
                if (profile.online && !cachedOnlineProfiles.ContainsKey(profile.peer)) cachedOnlineProfiles.Add(profile.peer, profile);
            }
        }

        /// <summary>
        /// Search runs again only when the search text changes or a cache rebuild has cleared the
        /// previous matches.
        /// </summary>
        private List<VariantWeaver.Core.PlayerProfile> FilteredAdminProfiles()
        {
            EnsureAdminProfileCache();
            if (cachedProfileMatches == null || cachedProfileSearch != profileSearch)
            {
                cachedProfileSearch = profileSearch;
                cachedProfileMatches = PlayerProfiles.Search(cachedProfileSource, profileSearch);
            }
            return cachedProfileMatches;
        }

        /// <summary>
        /// Returns null when the peer has no online profile in the cache.
        /// </summary>
        private VariantWeaver.Core.PlayerProfile OnlineAdminProfile(Person selected)
        {
            EnsureAdminProfileCache();
            return cachedOnlineProfiles.TryGetValue(selected.peer, out var profile) ? profile : null;
        }

        /// <summary>
        /// The note is reloaded only when the selected peer or identity changes, so edits survive
        /// redraws. It falls back from the profile note to the world player record, then to an
        /// empty string.
        /// </summary>
        private void EnsureOnlineStaffNote(Person selected)
        {
            if (onlineNotePeer == selected.peer && onlineNoteIdentity == selected.identity) return;
            onlineNotePeer = selected.peer;
            onlineNoteIdentity = selected.identity;
            var profile = OnlineAdminProfile(selected);
            onlineStaffNote = profile?.note
                ?? p.View.world.players.Find(record => record.identity == selected.identity)?.note
                ?? "";
            note = "";
        }

        /// <summary>
        /// Players with a profile are saved through the profile op using recordIdentity, falling
        /// back to identity; otherwise the plain "note" op is keyed by the session identity.
        /// </summary>
        private void SaveOnlineStaffNote(Person selected)
        {
            var profile = OnlineAdminProfile(selected);
            p.Net.Request(new Packet
            {
                op = profile == null ? "note" : "adminProfileNote",
                id = profile == null ? selected.identity : string.IsNullOrEmpty(profile.recordIdentity) ? profile.identity : profile.recordIdentity,
                text = onlineStaffNote
            });
        }

        private static string ProfileName(VariantWeaver.Core.PlayerProfile profile)
            => !string.IsNullOrWhiteSpace(profile.name) ? profile.name : "Unnamed player";

        /// <summary>
        /// Two-line list button with the same row height formula as AdminListRowsHeight, rounded
        /// up. Each line is clipped to the width separately, and the tooltip holds the unclipped
        /// text.
        /// </summary>
        private bool AdminListButton(string name, string detail)
        {
            EnsureAdminListStyles();
            var height = Mathf.Ceil(Mathf.Max(adminListStyle.fontSize * 2f + 20f, adminListStyle.CalcHeight(new GUIContent("Player\nDetail"), 100f)));
            var rect = GUILayoutUtility.GetRect(GUIContent.none, adminListStyle,
                MinHeight(height), MinWidth(0), ExpandWidth(true));
            var availableWidth = Mathf.Max(1f, rect.width - 2f);
            var visible = AdminClip(name ?? "", availableWidth, adminListStyle)
                + "\n" + AdminClip(detail ?? "", availableWidth, adminListStyle);
            return GUI.Button(rect, new GUIContent(visible, name + "\n" + detail), adminListStyle);
        }

        /// <summary>
        /// Binary search for the longest prefix that still fits with an ellipsis added. mid rounds
        /// up so that setting low = mid always makes progress. When not even one character fits,
        /// the result is just "…".
        /// </summary>
        private static string AdminClip(string text, float width, GUIStyle style)
        {
            if (style.CalcSize(new GUIContent(text)).x <= width) return text;
            var low = 0;
            var high = text.Length;
            while (low < high)
            {
                var mid = (low + high + 1) / 2;
                if (style.CalcSize(new GUIContent(text.Substring(0, mid) + "…")).x <= width) low = mid;
                else high = mid - 1;
            }
            return text.Substring(0, low) + "…";
        }

        private void DrawAdminValue(string label, string value)
        {
            Label(label, small);
            Label(string.IsNullOrWhiteSpace(value) ? "Not recorded" : value, AdminDetailStyle, MinWidth(0f));
        }

        private void DrawAdminPageControls(ref int page, int count, int pageSize)
        {
            // Ceiling division with at least one page: 0 results give 1 page, and 25 results at
            // size 10 give 3. The page is then clamped into 0 to pageCount − 1.
            var pageCount = Math.Max(1, (count + pageSize - 1) / pageSize);
            page = Math.Max(0, Math.Min(page, pageCount - 1));
            var status = count + (count == 1 ? " result" : " results") + " · Page " + (page + 1) + " of " + pageCount;
            // On narrow panels the status is placed above the buttons instead of between them.
            var compact = ContentPanelWidth < 440f;
            if (compact) Label(status, AdminDetailStyle);
            BeginHorizontal();
            var enabled = GUI.enabled;
            GUI.enabled = enabled && page > 0;
            if (GUILayout.Button("Previous", GUILayout.Width(TextButtonWidth("Previous", 85f))))
                page--;
            GUI.enabled = enabled;
            FlexibleSpace();
            if (!compact) Label(status, small);
            FlexibleSpace();
            GUI.enabled = enabled && page + 1 < pageCount;
            if (GUILayout.Button("Next", GUILayout.Width(TextButtonWidth("Next", 65f))))
                page++;
            GUI.enabled = enabled;
            EndHorizontal();
        }

        /// <summary>
        /// An empty or null search matches everything; a whitespace-only search trims to "" and
        /// also matches. Matching ignores case.
        /// </summary>
        private static bool AdminContains(string value, string searchText)
            => string.IsNullOrEmpty(searchText) || (value ?? "").IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Text that cannot be parsed is returned unchanged. Times without an offset are read as
        /// UTC and shown in local time.
        /// </summary>
        private static string AdminTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Not recorded";
            if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)) return value;
            return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the Players tab and the history filters to their defaults.
        /// </summary>
        private void ResetAdminProfileHistoryState()
        {
            playersPage = "Online";
            selectedPeer = 0;
            onlinePlayerSearch = "";
            onlinePlayerPage = 0;
            onlinePlayerScroll = Vector2.zero;
            profileSearch = "";
            profilePage = 0;
            profileScroll = Vector2.zero;
            selectedProfileIdentity = "";
            profileNote = "";
            // long.MinValue cannot equal a real selected peer, so the next EnsureOnlineStaffNote
            // call reloads the note.
            onlineNotePeer = long.MinValue;
            onlineNoteIdentity = "";
            onlineStaffNote = "";
            note = "";
            profileCacheReady = false;
            cachedProfileSource = null;
            cachedProfileMatches = null;
            cachedProfileIdentities.Clear();
            cachedOnlineProfiles.Clear();
            ResetHistoryFilters();
        }

        /// <summary>
        /// Returns false only for unrelated ops. Skill packets are always consumed, but they are
        /// ignored when the viewer is not an admin or the packet's peer is no longer both the skill
        /// target and the selected player.
        /// </summary>
        public bool ReceiveAdminSkills(Packet packet)
        {
            if (packet.op != "skillAdminView" && packet.op != "skillAdminStatus") return false;
            if (!p.View.isAdmin || packet.peer != skillTarget || selectedPeer != skillTarget) return true;
            if (packet.op == "skillAdminView")
            {
                try
                {
                    playerSkills = Transport.Parse<AdminSkillsSnapshot>(packet.json);
                    skillInspectWaiting = false;
                    // A missing entry list is thrown so that it goes through the same catch path,
                    // which clears the snapshot and shows the message.
                    if (playerSkills?.entries == null) throw new InvalidOperationException("The skills report is empty. Refresh to try again.");
                    // A selected skill absent from the new report is deselected.
                    if (selectedSkill.HasValue && !playerSkills.entries.Any(entry => entry.skill == selectedSkill))
                        selectedSkill = null;
                }
                catch (Exception failure)
                {
                    playerSkills = null;
                    skillMessage = failure.GetBaseException().Message;
                }
            }
            else if (string.IsNullOrEmpty(packet.token) || packet.token == skillActionToken)
            {
                if (packet.b == "pending") return true;
                skillWaiting = skillInspectWaiting = false;
                skillConfirmation = null;
                skillUndoConfirmation = false;
                skillActionToken = "";
                skillMessage = packet.text ?? "";
                p.Status = skillMessage;
                if (packet.flag) playerSkills = null;
            }
            return true;
        }
    }
