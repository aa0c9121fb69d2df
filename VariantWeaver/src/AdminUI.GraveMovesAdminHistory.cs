/*
 * Renders admin panels for grave recovery, action history, integration status and player inventory
 * management. Unity's immediate-mode GUI redraws them on every frame. Grave actions go through two
 * steps: a button stages a request packet in graveConfirmation with a fresh token, and
 * DrawGraveConfirmation sends it only after Confirm, recording the token, operation and start
 * time. While a confirmation is staged, the grave buttons are disabled. History filters are edited
 * in place; any change resets paging, and FilteredAdminHistory caches the query result by source
 * list and a copied filter. Inventory replies are accepted only for the selected peer, and a
 * stalled action times out after 35 time units.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using VariantWeaver.Core;
using static VariantWeaver.OptionalIntegration;
using UnityObject = UnityEngine.Object;

namespace VariantWeaver {
public sealed partial class AdminUI {
        /// <summary>
        /// Returns before drawing anything when Section reports false; the count shown next to the
        /// title includes null entries, which the list below drops.
        /// </summary>
        void DrawRecoveryPoints() {
            if (!Section("graves:points", "Saved recovery points", false, (graveRecoveryState.points?.Count ?? 0).ToString(CultureInfo.InvariantCulture))) return;
            BeginPanel();
            // Null entries are dropped and names are sorted case-insensitively, so the page order
            // stays stable from frame to frame; for example "alpha", "Beta", "gamma" keep that
            // order whatever their case.
            List<GraveRecoveryPoint> points = (graveRecoveryState.points ?? new List<GraveRecoveryPoint>()).Where(x => x != null).OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase).ToList();
            const int pageSize = 6;
            // With 13 points and a page size of 6 there are pages 0 to 2; page 2 shows
            // Skip(12).Take(6), which is the single last point.
            DrawAdminPageControls(ref gravePointPage, points.Count, pageSize);
            foreach (GraveRecoveryPoint point in points.Skip(gravePointPage * pageSize).Take(pageSize)) {
                GUILayout.Label(point.name, AdminDetailStyle);
                GUILayout.Label(GravePosition(point.position), AdminDetailStyle);
                GUILayout.BeginHorizontal();
                // GUI.enabled is saved and restored around these buttons, so the disabling affects
                // only them; while a grave action is pending or a confirmation is staged, no
                // second request can be staged.
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && !GraveActionPending && graveConfirmation == null;
                // Only sets the local destination choice; nothing is sent to the server here.
                if (GUILayout.Button("Use destination")) { graveDestinationMode = "point"; gravePointId = point.id; }
                // Removal is staged for confirmation, and the packet carries only the point id.
                if (GUILayout.Button("Remove")) PrepareGraveConfirmation(new Packet { op = "gravePointDelete", id = point.id }, $"Remove recovery point {point.name}?");
                GUI.enabled = enabled;
                GUILayout.EndHorizontal();
                GUILayout.Space(5);
            }
            if (points.Count == 0) GUILayout.Label("No recovery points saved yet.", AdminDetailStyle);

            GUILayout.Space(8);
            GUILayout.Label("New recovery point", heading);
            bool controlsEnabled = GUI.enabled;
            GUI.enabled = controlsEnabled && !GraveActionPending && graveConfirmation == null;
            gravePointName = Field("Name", gravePointName);
            // The name is truncated to 100 characters on every frame, so longer pasted text is cut
            // down immediately.
            if (gravePointName.Length > 100) gravePointName = gravePointName.Substring(0, 100);
            gravePointPosition = GraveCoordinates("Recovery coordinates", gravePointPosition);
            // The button is drawn only when a local player exists; the player's world position is
            // converted to the packet's vector type through Plugin.Data.
            if (Player.m_localPlayer && GUILayout.Button("Use my position"))
                gravePointPosition = Plugin.Data(Player.m_localPlayer.transform.position);
            // Saving also needs a name that is not blank and coordinates that are all finite; the
            // other buttons above do not depend on these.
            GUI.enabled = controlsEnabled && !GraveActionPending && graveConfirmation == null && !string.IsNullOrWhiteSpace(gravePointName) &&
                          gravePointPosition.Finite;
            if (GUILayout.Button("Save recovery point")) {
                // The name was checked with IsNullOrWhiteSpace, so the trimmed name saved here is
                // never empty.
                GraveRecoveryPoint point = new() { name = gravePointName.Trim(), position = gravePointPosition };
                PrepareGraveConfirmation(new Packet { op = "gravePointSave", json = Transport.Json(point) }, $"Save recovery point {point.name} at {GravePosition(point.position)}?");
            }
            GUI.enabled = controlsEnabled;
            // The prefix match covers both gravePointSave and gravePointDelete, so either
            // confirmation appears in this panel, while graveUndo appears under the moves list
            // instead.
            if (graveConfirmation != null && graveConfirmation.request.op.StartsWith("gravePoint", StringComparison.Ordinal)) DrawGraveConfirmation();
            EndPanel();
        }

        void DrawGraveMoves() {
            if (!Section("graves:moves", "Recent recovery moves", false, (graveRecoveryState.moves?.Count ?? 0).ToString(CultureInfo.InvariantCulture))) return;
            BeginPanel();
            // With an empty graveProfileAccount every record is kept. Otherwise a record is kept
            // when its canonical account matches or when its owner character is in
            // graveOwnerCharacters. The newest movedAt comes first.
            List<GraveMoveRecord> allRecords = (graveRecoveryState.moves ?? new List<GraveMoveRecord>())
                .Where(x => {
                    if (x == null) return false;
                    return graveProfileAccount.Length == 0 ||
                        PlayerProfiles.CanonicalAccount(x.account) == graveProfileAccount ||
                        graveOwnerCharacters.Contains(x.ownerCharacter);
                })
                .OrderByDescending(x => x.movedAt)
                .ToList();
            const int pageSize = 6;
            DrawAdminPageControls(ref graveMovePage, allRecords.Count, pageSize);
            foreach (GraveMoveRecord record in allRecords.Skip(graveMovePage * pageSize).Take(pageSize)) {
                GUILayout.Label(
                    $"{(string.IsNullOrWhiteSpace(record.ownerName) ? "Unknown owner" : record.ownerName)} · {record.status}", AdminDetailStyle);
                GUILayout.Label($"{GraveMoveTime(record.movedAt)} · Admin: {record.actor}", AdminDetailStyle);
                GUILayout.Label($"From {GravePosition(record.from)}\nTo {GravePosition(record.to)}", AdminDetailStyle);
                bool enabled = GUI.enabled;
                // Undo is offered only for records whose status is exactly "moved" and whose
                // undoneAt is zero or negative, so a move that has already been undone stays
                // disabled.
                GUI.enabled = enabled && !GraveActionPending && graveConfirmation == null && record.status == "moved" && record.undoneAt <= 0;
                if (MenuButton("Undo this move", 28f)) PrepareGraveConfirmation(new Packet { op = "graveUndo", id = record.id },
                    $"Return {(string.IsNullOrWhiteSpace(record.ownerName) ? "this grave" : record.ownerName + "'s grave")} to {GravePosition(record.from)}? The server will check that it still matches this move.");
                GUI.enabled = enabled;
                GUILayout.Space(7);
            }
            if (allRecords.Count == 0) GUILayout.Label("No recovery moves recorded for this filter.", AdminDetailStyle);
            // Exact match, so only a staged undo shows its confirmation under this list.
            if (graveConfirmation != null && graveConfirmation.request.op == "graveUndo") DrawGraveConfirmation();
            EndPanel();
        }

        /// <summary>
        /// Does nothing while an action is pending or without the "players.graves" permission. Each
        /// staging gets a new 32-hex-digit token (format "N" has no hyphens), so cancelling and
        /// staging again never reuses a token.
        /// </summary>
        private void PrepareGraveConfirmation(Packet request, string summary) {
            if (GraveActionPending || !p.Can("players.graves")) return;
            request.token = Guid.NewGuid().ToString("N");
            graveConfirmation = new GraveConfirmation { request = request, summary = summary };
            graveStatus = "";
        }

        private void DrawGraveConfirmation() {
            if (graveConfirmation == null) return;
            GUILayout.Space(6);
            GUILayout.Label(graveConfirmation.summary, AdminDetailStyle);
            GUILayout.BeginHorizontal();
            // The staged packet is taken and the confirmation cleared before sending, so the
            // Confirm row disappears on the next frame; the token, operation and start time stay
            // in fields after the request leaves.
            if (MenuButton("Confirm")) {
                Packet packet = graveConfirmation.request;
                graveConfirmation = null;
                graveActionToken = packet.token;
                gravePendingOperation = packet.op;
                graveActionStarted = p.Now;
                p.Net.Request(packet);
            }
            // Cancel discards the staged packet without sending anything.
            if (MenuButton("Cancel")) graveConfirmation = null;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Builds "user:id" with invariant digits; for example zdoUser 12 and zdoId 345 give
        /// "12:345".
        /// </summary>
        private static string GraveKey(GraveReference grave) =>
            grave.zdoUser.ToString(CultureInfo.InvariantCulture) + ":" + grave.zdoId.ToString(CultureInfo.InvariantCulture);

        private static string GraveOwner(GraveReference grave) =>
            string.IsNullOrWhiteSpace(grave.ownerName) ? "Unknown owner" : grave.ownerName;

        /// <summary>
        /// One decimal per axis in invariant culture; for example (12.34, 3, -4.07) gives "X 12.3
        /// Y 3.0  Z -4.1".
        /// </summary>
        private static string GravePosition(Vec position) =>
            $"X {position.x.ToString("0.0", CultureInfo.InvariantCulture)}  Y {position.y.ToString("0.0", CultureInfo.InvariantCulture)}  Z {position.z.ToString("0.0", CultureInfo.InvariantCulture)}";

        /// <summary>
        /// A negative itemCount means the contents are unknown; 1 gives "1 item stack" and 0 gives
        /// "0 item stacks".
        /// </summary>
        private static string GraveContents(GraveReference grave) =>
            grave.itemCount < 0 ? "Contents not loaded" : grave.itemCount + (grave.itemCount == 1 ? " item stack" : " item stacks");

        /// <summary>
        /// Ticks at or below zero, or beyond the DateTime range, are treated as missing.
        /// </summary>
        private static string GraveDeathTime(long ticks) {
            if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks) return "Death time not recorded";
            double seconds = ticks / (double)TimeSpan.TicksPerSecond;
            // Uses the environment manager's day calculation when it exists, otherwise a
            // 1200-second day; for example 36,000 seconds (360,000,000,000 ticks) gives day 30 in
            // the fallback.
            int day = EnvMan.instance ? EnvMan.instance.GetDay(seconds) : (int)(seconds / 1200d);
            return $"World day {day.ToString(CultureInfo.InvariantCulture)}";
        }

        private static string GraveMoveTime(double seconds) {
            if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "Time not recorded";
            // Values below 1e9 are shown as raw server seconds; larger values are read as Unix
            // seconds and shown in local time.
            if (seconds < 1e9) return $"Server time {seconds.ToString("0.0", CultureInfo.InvariantCulture)}";
            try {
                // FromUnixTimeSeconds throws for values outside the supported range, and that
                // exception is turned into "Time not recorded" below.
                DateTimeOffset time = DateTimeOffset.FromUnixTimeSeconds((long)seconds).ToLocalTime();
                return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            } catch (ArgumentOutOfRangeException) { return "Time not recorded"; }
        }

        void DrawFilteredHistory() {
            GUILayout.Space(8);
            GUILayout.Label("Action and graph history", heading);
            if (Section("history:filters", "Filters", true)) {
                // A snapshot of the text filters is taken before their fields are drawn and
                // compared afterwards, so any keystroke resets the page and scroll. The action
                // filter is left out because its picker callback resets them itself.
                string before = historyFilter.actor + "\n" + historyFilter.subject + "\n" + historyFilter.text + "\n" + historyFilter.from + "\n" + historyFilter.to;
                GUILayout.BeginHorizontal();
                GUILayout.Label("Action", GUILayout.Width(144));
                // Picker choices are the distinct, non-blank actions in the current audit list,
                // sorted case-insensitively, each passed as a pair of the same string for label
                // and value.
                if (GUILayout.Button(new GUIContent(string.IsNullOrEmpty(historyFilter.action) ? "All actions" : historyFilter.action, historyFilter.action), GUILayout.MinWidth(0)))
                    OpenPicker("History action", action => { historyFilter.action = action; historyFilter.page = 0; historyScroll = Vector2.zero; }, (p.View.world.audit ?? new List<Audit>()).Where(x => x != null)
                        .Select(x => x.action).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => (x, x)));
                GUILayout.EndHorizontal();
                string subject = Field("Player", historyFilter.subject);
                // Editing the player text drops the profile name and aliases set by
                // OpenProfileHistory, because they no longer match the typed subject.
                if (subject != historyFilter.subject) { historyProfileName = ""; historyFilter.subjectAliases.Clear(); }
                historyFilter.subject = subject;
                historyFilter.actor = Field("Admin / actor", historyFilter.actor);
                historyFilter.from = Field("From (UTC)", historyFilter.from);
                historyFilter.to = Field("Through (UTC)", historyFilter.to);
                GUILayout.Label("Dates use yyyy-MM-dd. The through date includes that whole day.", AdminDetailStyle);
                historyFilter.text = Field("Search", historyFilter.text);
                if (historyFilter.actor + "\n" + historyFilter.subject + "\n" + historyFilter.text + "\n" + historyFilter.from + "\n" + historyFilter.to != before) {
                    historyFilter.page = 0;
                    historyScroll = Vector2.zero;
                }
                if (!string.IsNullOrEmpty(historyProfileName)) {
                    GUILayout.Label($"Player filter: {historyProfileName}", AdminDetailStyle);
                    GUILayout.Label("Older entries may match saved names. Their player identity was not recorded separately.", AdminDetailStyle);
                }
                Button("Clear filters", ResetHistoryFilters);
            }
            // Invalid or reversed dates stop the method here, so no list is drawn until the dates
            // are fixed.
            string dateError = HistoryDateError();
            if (dateError.Length > 0) {
                GUILayout.Label(dateError, AdminDetailStyle);
                return;
            }
            // The page returned by the query is copied back into the filter before the page
            // controls run, so the controls start from the page the query actually used.
            HistoryPage page = FilteredAdminHistory();
            historyFilter.page = page.page;
            int previousPage = historyFilter.page;
            DrawAdminPageControls(ref historyFilter.page, page.total, page.pageSize);
            // A page change makes the filter differ from the cached copy, so the second query
            // really runs and the list shows the new page on this frame.
            if (previousPage != historyFilter.page) {
                historyScroll = Vector2.zero;
                page = FilteredAdminHistory();
            }
            GUILayout.Label("Newest entries first. Select an entry for its details.", AdminDetailStyle);
            historyScroll = GUILayout.BeginScrollView(historyScroll, GUILayout.Height(AdminListHeight));
            foreach (Audit entry in page.entries) {
                // The highlight compares by reference, so only the exact stored entry object is
                // marked.
                GUI.backgroundColor = ReferenceEquals(entry, selectedHistoryEntry) ? Theme.Accent : Color.white;
                string admin = string.IsNullOrWhiteSpace(entry.actorName) ? entry.actor : entry.actorName;
                string subject = string.IsNullOrWhiteSpace(entry.subjectName) ? entry.subject : entry.subjectName;
                string subtitle = "Admin: " + (string.IsNullOrWhiteSpace(admin) ? "Not recorded" : admin);
                if (!string.IsNullOrWhiteSpace(subject)) subtitle += " · Player: " + subject;
                else if (!string.IsNullOrEmpty(historyProfileName)) subtitle += " · Older record";
                if (AdminListButton(AdminTime(entry.time) + " · " + entry.action, subtitle)) selectedHistoryEntry = entry;
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndScrollView();
            if (page.total == 0) GUILayout.Label("No history entries match these filters.", AdminDetailStyle);
            // The detail panel appears only when an entry is selected and its section reports
            // true.
            if (selectedHistoryEntry == null || !Section("history:entry", "Selected entry", true)) return;
            BeginPanel();
            DrawAdminValue("When", AdminTime(selectedHistoryEntry.time));
            DrawAdminValue("Action", selectedHistoryEntry.action);
            DrawAdminValue("Admin / actor", HistoryIdentity(selectedHistoryEntry.actorName, selectedHistoryEntry.actor));
            if (!string.IsNullOrWhiteSpace(selectedHistoryEntry.subject) || !string.IsNullOrWhiteSpace(selectedHistoryEntry.subjectName))
                DrawAdminValue("Player", HistoryIdentity(selectedHistoryEntry.subjectName, selectedHistoryEntry.subject));
            else GUILayout.Label("This older entry records any player name or identity in its details.", AdminDetailStyle);
            DrawAdminValue("Details", selectedHistoryEntry.detail);
            EndPanel();
        }

        private HistoryPage FilteredAdminHistory() {
            // Reuse the last query result while the history source and the
            // filter are unchanged, instead of filtering on every frame.
            List<Audit> source = p.View.world.audit;
            if (cachedHistoryPage != null && ReferenceEquals(source, cachedHistorySource) &&
                SameHistoryFilter(historyFilter, cachedHistoryFilter)) return cachedHistoryPage;
            cachedHistorySource = source;
            cachedHistoryPage = AuditHistory.Query(source, historyFilter);
            // The cached filter is a copy, aliases list included, because historyFilter is changed
            // in place; keeping the same reference would make every later comparison equal. Its
            // page is the page the query used.
            cachedHistoryFilter = new HistoryFilter {
                actor = historyFilter.actor,
                subject = historyFilter.subject,
                subjectAliases = new List<string>(historyFilter.subjectAliases ?? new List<string>()),
                action = historyFilter.action,
                text = historyFilter.text,
                from = historyFilter.from,
                to = historyFilter.to,
                page = cachedHistoryPage.page,
                pageSize = historyFilter.pageSize
            };
            return cachedHistoryPage;
        }

        /// <summary>
        /// A null previous filter never matches. Aliases are compared in order, with null treated
        /// as an empty list.
        /// </summary>
        private static bool SameHistoryFilter(HistoryFilter current, HistoryFilter previous) =>
            previous != null && current.actor == previous.actor && current.subject == previous.subject &&
            current.action == previous.action && current.text == previous.text && current.from == previous.from &&
            current.to == previous.to && current.page == previous.page && current.pageSize == previous.pageSize &&
            (current.subjectAliases ?? Enumerable.Empty<string>()).SequenceEqual(previous.subjectAliases ?? Enumerable.Empty<string>());

        private string HistoryDateError() {
            // A whitespace-only date counts as absent, so it can never produce an error.
            bool hasFrom = !string.IsNullOrWhiteSpace(historyFilter.from);
            bool hasTo = !string.IsNullOrWhiteSpace(historyFilter.to);
            bool fromValid = TryHistoryTime(historyFilter.from, out DateTimeOffset from);
            bool toValid = TryHistoryTime(historyFilter.to, out DateTimeOffset to);
            if ((hasFrom && !fromValid) || (hasTo && !toValid)) return "Enter a valid date such as 2026-10-08, or leave the date empty.";
            // A plain yyyy-MM-dd "through" value (ten characters after trimming) is extended to
            // the last tick of that UTC day, so from and through on the same day are accepted. The
            // last representable day maps to DateTimeOffset.MaxValue, because adding a day to it
            // would overflow.
            if (hasTo && toValid && historyFilter.to.Trim().Length == 10) to = to.Year == 9999 && to.Month == 12 && to.Day == 31 ?
                DateTimeOffset.MaxValue : new DateTimeOffset(to.UtcDateTime.Date.AddDays(1).AddTicks(-1));
            if (hasFrom && hasTo && from > to) return "The from date must come before the through date.";
            return "";
        }

        /// <summary>
        /// Parses with invariant culture, assumes UTC when no offset is given, converts to UTC and
        /// tolerates surrounding and inner whitespace; null or empty text fails.
        /// </summary>
        private static bool TryHistoryTime(string value, out DateTimeOffset time) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite, out time);
        /// <summary>
        /// When both parts are present the result is the name and the identity on two lines; when
        /// one is blank, the other is returned on its own.
        /// </summary>
        private static string HistoryIdentity(string name, string identity) =>
            string.IsNullOrWhiteSpace(name) ? identity : string.IsNullOrWhiteSpace(identity) ? name : $"{name}\n{identity}";

        /// <summary>
        /// Requires the "history.view" permission. Filters are reset first, so no earlier action,
        /// text or date limits stay active. The subject is the account, or the identity when the
        /// account is blank, and the profile's saved names become aliases.
        /// </summary>
        private void OpenProfileHistory(VariantWeaver.Core.PlayerProfile profile) {
            if (!p.Can("history.view")) return;
            ResetHistoryFilters();
            historyFilter.subject = string.IsNullOrWhiteSpace(profile.account) ? profile.identity : profile.account;
            historyFilter.subjectAliases = new List<string>(profile.names ?? new List<string>());
            historyProfileName = ProfileName(profile);
            tab = "History"; scroll = Vector2.zero;
            LoadSections();
            sectionStates["history:filters"] = true; confirmation = "";
            // Clearing keyboard focus stops a focused text field from keeping its old edit text
            // over the new subject.
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Clearing the three cache fields makes the next FilteredAdminHistory call query again.
        /// </summary>
        private void ResetHistoryFilters() {
            historyFilter = new HistoryFilter();
            historyScroll = Vector2.zero;
            selectedHistoryEntry = null;
            historyProfileName = "";
            cachedHistorySource = null;
            cachedHistoryFilter = null;
            cachedHistoryPage = null;
        }

        void DrawIntegrationStatus() {
            if (!p.View.isAdmin) return;
            GUILayout.Label("Integration status", heading);
            GUILayout.Label(p.IsServer ? "Loaded on this host" : "Loaded on this client", small);
            GUILayout.Label("Known integrations are checked once here. Registered items and skills still work with other mods; WeaverEditor does not change their code or save data.", small);
            // The status list is captured once, on first draw; it is rebuilt only after Rescan.
            integrationStatus ??= AdminIntegrationStatus.Capture(p);
            if (GUILayout.Button("Rescan integrations", GUILayout.MinWidth(0),
                GUILayout.MinHeight(TextButtonHeight("Rescan integrations", MenuContentWidth)))) {
                // The rescan refreshes the catalog, resets registered skill integrations and
                // rescans the loot bridge before capturing again, so the new status reflects those
                // refreshed sources.
                p.Catalog.Refresh();
                RegisteredSkillIntegrations.Reset();
                EpicLootAdminBridge.Rescan();
                integrationStatus = AdminIntegrationStatus.Capture(p);
            }
            foreach (IntegrationStatusEntry entry in integrationStatus) {
                GUILayout.BeginVertical(framedPanel);
                // An empty version string is left out of the title entirely.
                GUILayout.Label(entry.name + (entry.version == "" ? "" : " · " + entry.version), heading);
                GUILayout.Label(entry.state, small);
                GUILayout.Label(entry.detail, small);
                GUILayout.EndVertical();
            }
            GUILayout.Space(12);
        }

        /// <summary>
        /// Returns every piece of inventory admin state to its defaults: no snapshot or selection,
        /// nothing waiting, quantity "1" and the "Items" page.
        /// </summary>
        public void ResetInventoryAdmin() {
            inventorySnapshot = null;
            inventorySelection = null;
            inventoryAdmin = inventoryActionWaiting = inventoryGivePicker = false;
            inventoryConfirmation = null;
            inventoryActionToken = inventoryActionMessage = inventoryGiveItem = inventoryGiveSearch = "";
            inventoryConfirmText = inventoryCatalogSearch = "";
            inventoryQuantity = "1";
            inventoryPage = "Items";
            inventoryItemsScroll = inventoryCatalogScroll = inventoryDetailScroll = Vector2.zero;
            inventoryCatalogSource = null;
            inventoryGiveItems.Clear();
        }

        public void ShowPlayerInventory(Packet packet) {
            // Packets arriving while the inventory view is closed, or for a peer other than the
            // selected one, are ignored.
            if (packet is null || !inventoryOpen || packet.peer != selectedPeer) return;
            InventorySnapshot editable = null;
            if (!string.IsNullOrWhiteSpace(packet.json)) {
                // A parse failure only sets a message, leaving editable null so the plain report
                // text is shown instead.
                try { editable = Transport.Parse<InventorySnapshot>(packet.json); }
                catch (Exception) { inventoryActionMessage = "The editable inventory report could not be read. Refresh to try again."; }
            }
            ShowPlayerInventory(packet.peer, editable?.text ?? packet.text);
            inventorySnapshot = editable;
            // Edit rights come from the packet's b value being exactly "admin".
            inventoryAdmin = packet.b == "admin";
            inventorySelection = null;
            inventoryItemsScroll = Vector2.zero;
            // Without an editable snapshot, the view switches to the read-only report page.
            if (editable == null) inventoryPage = "Report";
        }

        public void ShowInventoryAdminStatus(Packet packet) {
            // Only a reply carrying the current action token is accepted, so replies to older or
            // abandoned actions are ignored.
            if (packet is null || !inventoryOpen || packet.peer != selectedPeer || packet.token != inventoryActionToken) return;
            inventoryActionWaiting = false;
            inventoryActionToken = "";
            inventoryConfirmation = null;
            string message = packet.text ?? "";
            if (packet.flag) {
                // A failed action leaves the editable state unverified, so it
                // is dropped until a fresh snapshot arrives.
                inventorySnapshot = null;
                inventorySelection = null;
                inventoryActionMessage = message + " Refresh the inventory before trying again.";
                p.Status = inventoryActionMessage;
            } else {
                // On success a fresh inventory is requested, so the editable view reflects the
                // server's result.
                RequestInventory(selectedPeer);
                inventoryActionMessage = message;
                p.Status = message;
            }
        }

        private void UpdateInventoryAdmin() {
            // Acts only while an action is waiting and once p.Now is more than 35 past the request
            // time; the snapshot is then dropped, because its state is unverified.
            if (!inventoryActionWaiting || p.Now - inventoryActionRequestedAt <= 35d) return;
            inventoryActionWaiting = false;
            inventorySnapshot = null;
            inventoryActionMessage =
                "The action has not been confirmed. Refresh and check the player's inventory before trying again.";
            p.Status = inventoryActionMessage;
        }

        /// <summary>
        /// Closes the innermost open layer, the confirmation before the give picker, and returns
        /// false when neither is open so the caller can handle the close itself.
        /// </summary>
        private bool CloseInventoryAdminLayer() {
            if (inventoryConfirmation != null) inventoryConfirmation = null;
            else if (inventoryGivePicker) inventoryGivePicker = false;
            else return false;
            resetGuiFocus = true;
            return true;
        }

        /// <summary>
        /// Falls back to "Player" when the selected peer is not in the player list.
        /// </summary>
        private string InventoryPlayerName => p.View.players.FirstOrDefault(player => player.peer == selectedPeer)?.name ?? "Player";
        private string InventoryPlayerIdentity {
            get {
                string id = p.View.players.FirstOrDefault(player => player.peer == selectedPeer)?.identity;
                // Falls back to the numeric peer value when no identity is known.
                return string.IsNullOrWhiteSpace(id) ? $"Player ID: " + selectedPeer.ToString() : $"Player ID: {id}";
            }
        }
        /// <summary>
        /// Editing needs admin rights, no inventory load or action in flight, and a snapshot with a
        /// non-blank id.
        /// </summary>
        private bool CanEditInventory => inventoryAdmin && !inventoryWaiting && !inventoryActionWaiting && inventorySnapshot != null &&
                                          !string.IsNullOrWhiteSpace(inventorySnapshot.id);

        /// <summary>
        /// Styles are rebuilt only when the theme key or appearance revision changes; the cache key
        /// joins the two with "|".
        /// </summary>
        private void InventoryAdminStyles() {
            string key = ThemeKey + "|" + appearanceRevision;
            if (inventoryLabel != null && inventoryStyleKey == key) return;
            inventoryStyleKey = key;
            // The text style is cleared here, so no style built for the previous theme is kept.
            inventoryTextStyle = null;
            inventoryLabel = new GUIStyle(menuSkin.label) { richText = false, wordWrap = true };
            inventoryLabel.normal.textColor = Theme.Text;
            inventoryMuted = new GUIStyle(inventoryLabel) { fontSize = 13 };
            inventoryMuted.normal.textColor = Theme.Muted;
        }
}
}
