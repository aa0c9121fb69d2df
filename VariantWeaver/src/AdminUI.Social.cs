/*
 * Draws the social pages of the admin menu with Unity's immediate-mode GUI: clans, integrations,
 * homes, checkpoint and ranks. It also runs the incoming teleport consent prompt and provides
 * trader helpers. Each panel reads the shared social state and turns button presses into Packet
 * messages, sent through SendSocial or, for actions that need a confirmation text first, through
 * ConfirmSocial. The teleport prompt holds one pending request together with the transport, local
 * player, open time and deadline captured when the request arrived. UpdateTeleportRequest checks
 * those every frame, DrawTeleportRequest renders them, and AnswerTeleportRequest sends the single
 * reply. Trader helpers cache item prefabs per ObjectDB instance and reset all trader view state
 * together.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Draws pending invitations, then either a create form or the chosen clan's roster and
        /// leader actions, then an optional paged list of all clans. Only creating a clan and
        /// sending invitations check clansEnabled. Leaving, kicking, disbanding and changing leader
        /// stay usable while clans are disabled, as the label below says.
        /// </summary>
        private void DrawSocialClans()
        {
            DrawSocialIntegrations();
            if (!social.clansEnabled)
                GUILayout.Label("Clans are disabled. Existing members and leaders can still leave or disband.", small);
            // Each invitation gets its own Join and Decline pair, and both send the invitation id.
            foreach (var invitation in social.invitations)
            {
                BeginPanel();
                GUILayout.Label($"Invitation to {invitation.name}", heading);
                GUILayout.Label($"Leader: {invitation.leaderName}", small);
                GUILayout.BeginHorizontal();
                if (MenuButton("Join", 32f))
                    SendSocial(new Packet { a = "clanJoin", id = invitation.id });
                if (MenuButton("Decline", 32f))
                    SendSocial(new Packet { a = "clanDecline", id = invitation.id });
                GUILayout.EndHorizontal();
                EndPanel();
            }
            var clan = social.clan;
            if (social.admin)
            {
                // Admins pick which managed clan to view, and the choice is kept in
                // socialClanSelection.
                SocialChoice("clan", "Manage clan", socialClanSelection,
                    social.managedClans.Select(entry => (entry.id, entry.name)), value => socialClanSelection = value);
                // When the selection matches no managed clan (for example, nothing chosen yet),
                // the player's own clan is shown instead. If that is also null, the create form
                // appears.
                clan = social.managedClans.Find(entry => entry.id == socialClanSelection) ?? clan;
            }
            if (clan == null)
            {
                BeginPanel();
                GUILayout.Label("Start a clan", heading);
                GUILayout.Label("Invite friends to a shared clan. Membership does not give anyone admin permissions.", small);
                socialClanName = Field("Clan name", socialClanName);
                // The outer GUI.enabled is saved and combined with the local conditions, so a
                // panel the caller already disabled stays disabled. It is restored right after the
                // button. The same pattern repeats throughout this file.
                var oldEnabled = GUI.enabled;
                // Creating needs clans enabled, guilds not preferred and a name with at least one
                // non-whitespace character. The name is sent untrimmed.
                GUI.enabled = oldEnabled && social.clansEnabled && !social.preferGuilds && socialClanName.Trim().Length > 0;
                if (MenuButton("Create clan", 34f))
                    SendSocial(new Packet { a = "clanCreate", text = socialClanName });
                GUI.enabled = oldEnabled;
                EndPanel();
            }
            else
            {
                BeginPanel();
                GUILayout.Label(clan.name, heading);
                GUILayout.Label($"{clan.members.Count} / {social.clanLimit} members · Leader: {SocialPlayerName(clan.leader)}", small);
                // Admins and the clan's own leader get management buttons. The leader's row never
                // shows Make leader or Remove.
                var leaderControls = social.admin || clan.leader == social.player;
                foreach (var member in clan.members)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(SocialPlayerName(member) + (member == clan.leader ? " · Leader" : ""), GUILayout.MinHeight(32f));
                    if (leaderControls && member != clan.leader)
                    {
                        // Leader actions send clan.id plus clan.revision in number, which is the
                        // revision of the clan data this panel was drawn from.
                        if (GUILayout.Button("Make leader", GUILayout.Width(TextButtonWidth("Make leader", 100f)), GUILayout.MinHeight(32f)))
                            ConfirmSocial(new Packet { a = "clanLeader", id = clan.id, number = clan.revision, b = member },
                                $"Make {SocialPlayerName(member)} the leader of {clan.name}? The new leader will manage invitations and members.");
                        if (GUILayout.Button("Remove", GUILayout.Width(TextButtonWidth("Remove", 80f)), GUILayout.MinHeight(32f)))
                            ConfirmSocial(new Packet { a = "clanKick", id = clan.id, number = clan.revision, b = member },
                                $"Remove {SocialPlayerName(member)} from {clan.name}?");
                    }
                    GUILayout.EndHorizontal();
                }
                if (leaderControls)
                {
                    // Invite candidates exclude current members. The choice goes into
                    // socialPlayerSelection, which the home and rank pickers also use, so a player
                    // picked here stays picked there.
                    SocialChoice("invite", "Invite player", socialPlayerSelection,
                        social.players.Where(player => !clan.members.Contains(player.identity)).Select(player => (player.identity, player.name)),
                        value => socialPlayerSelection = value);
                    var oldEnabled = GUI.enabled;
                    // An empty socialPlayerSelection means no player is chosen, and the button
                    // stays disabled.
                    GUI.enabled = oldEnabled && social.clansEnabled && socialPlayerSelection != "";
                    if (MenuButton("Send invitation", 32f))
                        SendSocial(new Packet { a = "clanInvite", id = clan.id, number = clan.revision, b = socialPlayerSelection });
                    GUI.enabled = oldEnabled;
                    if (clan.invitations.Count > 0)
                        GUILayout.Label("Invited: " + string.Join(", ", clan.invitations.Select(SocialPlayerName)), small);
                    if (MenuButton("Disband clan…", 32f))
                        ConfirmSocial(new Packet { a = "clanDisband", id = clan.id, number = clan.revision },
                            $"Disband {clan.name}? Its member list and invitations will be removed.");
                }
                // Leave is offered only when the local player is in the displayed clan, so an
                // admin viewing someone else's clan does not see it.
                if (clan.members.Contains(social.player) && MenuButton("Leave clan…", 32f))
                    ConfirmSocial(new Packet { a = "clanLeave" },
                        $"Leave {clan.name}? A leader with other members must choose a new leader first.");
                EndPanel();
            }
            socialShowClans = MenuToggle(socialShowClans, "Browse clans");
            if (!socialShowClans) return;
            // Math.Max keeps at least one page, so an empty clan list shows "1 / 1".
            var clanPages = Math.Max(1, (social.clans.Count + 11) / PlayerPageSize);
            // Clamps the current page after the list shrinks. For example, page index 4 with 3
            // pages becomes index 2.
            socialClanPage = Math.Max(0, Math.Min(socialClanPage, clanPages - 1));
            BeginPanel();
            foreach (var summary in social.clans.Skip(socialClanPage * PlayerPageSize).Take(PlayerPageSize))
                GUILayout.Label($"{summary.name} · {summary.memberCount} members · {summary.leaderName}", small, GUILayout.MinHeight(26f));
            GUILayout.BeginHorizontal();
            if (MenuButton("Previous", 30f)) socialClanPage = Math.Max(0, socialClanPage - 1);
            GUILayout.Label((socialClanPage + 1) + " / " + clanPages, small);
            if (MenuButton("Next", 30f)) socialClanPage = Math.Min(clanPages - 1, socialClanPage + 1);
            GUILayout.EndHorizontal();
            EndPanel();
        }

        /// <summary>
        /// Shows guild and party status to everyone. Admins also get provider and integration
        /// switches, which only send integrationSet packets. The displayed values come from social
        /// and change only when new state arrives.
        /// </summary>
        private void DrawSocialIntegrations()
        {
            BeginPanel();
            GUILayout.Label(social.preferGuilds ? "Guilds" : "Clans and integrations", heading);
            GUILayout.Label(social.guildsStatus, small);
            if (social.guild != null)
                GUILayout.Label($"Your guild: {social.guild.name} · {social.guild.memberCount} members" + (social.guild.leader ? " · Leader" : ""), GUILayout.MinHeight(30f));
            if (social.preferGuilds)
                GUILayout.Label("Use the original Guilds menu to create a guild or manage members. Saved WeaverEditor clans remain below.", small);
            // Menu preview has no client party data, so a fixed note replaces the local group
            // summary.
            GUILayout.Label(PlayerMenuPreviewActive ? "Client-local party details are unavailable in menu preview." : SocialIntegrations.LocalGroupSummary(social.groupsEnabled), small);
            if (social.admin)
            {
                GUILayout.Space(6f);
                // Picking a provider sends the change immediately. The shown choice stays
                // social.clanProvider until the state updates.
                SocialChoice("provider", "Clan provider", social.clanProvider, new[] {
                    ("Auto", "Auto"), ("Weaver", "WeaverEditor"), ("Guilds", "Guilds")
                }, value => SendSocial(new Packet { a = "integrationSet", b = "Provider", text = value }));
                var guilds = MenuToggle(social.guildsEnabled, "Read Guilds membership on the server");
                // A packet is sent only on the frame the toggle differs from the current state,
                // not on every redraw.
                if (guilds != social.guildsEnabled)
                    SendSocial(new Packet { a = "integrationSet", b = "Guilds", flag = guilds });
                var groups = MenuToggle(social.groupsEnabled, "Show personal Groups party");
                if (groups != social.groupsEnabled)
                    SendSocial(new Packet { a = "integrationSet", b = "Groups", flag = groups });
                GUILayout.Label(social.groupsStatus, small);
            }
            EndPanel();
        }

        /// <summary>
        /// Lists the player's own homes, each drawn by DrawSocialHome. For admins it also lists the
        /// homes of one selected player in admin mode.
        /// </summary>
        private void DrawSocialHomes()
        {
            BeginPanel();
            GUILayout.Label($"Your homes · {social.homes.Count} / {social.homesLimit}", heading);
            GUILayout.Label("/sethome Name saves this spot. /home Name visits it. /delhome Name removes it.", small);
            if (social.homesRequireOwnedWard)
                GUILayout.Label("Save or move a home inside an active ward owned by you or bound to your guild.", small);
            if (!social.homesEnabled)
                GUILayout.Label("Homes are disabled by the server. Saved locations are kept.", small);
            socialHomeName = Field("Home name", socialHomeName);
            var oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && social.homesEnabled;
            // Saving is gated only by homesEnabled, and the name field is not checked here. Saving
            // under an existing name moves that home, as the confirmation states.
            if (MenuButton("Save current position", 34f))
                ConfirmSocial(new Packet { a = "homeSave", text = socialHomeName },
                    $"Save {socialHomeName} at your current position? An existing home with this name will move here.");
            GUI.enabled = oldEnabled;
            EndPanel();
            foreach (var home in social.homes)
                DrawSocialHome(home, false);
            // Non-admins stop here, after their own homes.
            if (!social.admin) return;
            socialShowHomes = MenuToggle(socialShowHomes, "Manage player homes");
            if (!socialShowHomes) return;
            SocialChoice("homesPlayer", "Player", socialPlayerSelection,
                social.players.Select(player => (player.identity, player.name)), value => socialPlayerSelection = value);
            // Only homes of the player picked in the shared socialPlayerSelection are listed.
            foreach (var home in social.managedHomes.Where(home => home.player == socialPlayerSelection))
                DrawSocialHome(home, true);
        }

        /// <summary>
        /// With admin set, the row names the owner, hides Travel and sends the admin removal action
        /// instead of the personal one.
        /// </summary>
        private void DrawSocialHome(PersonalHome home, bool admin)
        {
            BeginPanel();
            GUILayout.Label(home.name + (admin ? " · " + SocialPlayerName(home.player) : ""), heading);
            GUILayout.Label($"{home.position.x:0}, {home.position.y:0}, {home.position.z:0}", small);
            GUILayout.BeginHorizontal();
            var oldEnabled = GUI.enabled;
            // Only Travel depends on homesEnabled. Remove stays usable when homes are disabled, so
            // saved locations can still be deleted.
            GUI.enabled = oldEnabled && social.homesEnabled;
            if (!admin && MenuButton("Travel", 32f))
                SendSocial(new Packet { a = "homeVisit", id = home.id });
            GUI.enabled = oldEnabled;
            if (MenuButton("Remove…", 32f))
                ConfirmSocial(new Packet { a = admin ? "homeAdminRemove" : "homeRemove", id = home.id },
                    $"Remove {home.name}{(admin ? " for " + SocialPlayerName(home.player) : "")}? This removes the saved location only.");
            GUILayout.EndHorizontal();
            EndPanel();
        }

        /// <summary>
        /// Shows the return-after-death toggle and the saved checkpoint. Return is gated by
        /// checkpointsEnabled, while Clear always works.
        /// </summary>
        private void DrawSocialCheckpoint()
        {
            BeginPanel();
            GUILayout.Label("Your checkpoint", heading);
            GUILayout.Label("NPC and zone graphs can save a checkpoint. Normal beds and portals keep working as usual.", small);
            if (!social.checkpointsEnabled)
                GUILayout.Label("Checkpoints are disabled by the server. Your saved checkpoint is kept.", small);
            // Missing progress data counts as the option being off. The toggle then sends a packet
            // only when the user changes it.
            var returnAfterDeath = social.progress?.returnAfterDeath ?? false;
            var enabled = MenuToggle(returnAfterDeath, "Return to my checkpoint after dying");
            if (enabled != returnAfterDeath) SendSocial(new Packet { a = "checkpointToggle", flag = enabled });
            if (social.checkpoint == null)
            {
                GUILayout.Label("No checkpoint saved yet.", small);
            }
            else
            {
                GUILayout.Label(social.checkpoint.name, heading);
                GUILayout.Label("Checkpoint key: " + social.checkpoint.key, small);
                GUILayout.BeginHorizontal();
                var oldEnabled = GUI.enabled;
                GUI.enabled = oldEnabled && social.checkpointsEnabled;
                if (MenuButton("Return to checkpoint", 34f))
                    SendSocial(new Packet { a = "checkpointReturn" });
                GUI.enabled = oldEnabled;
                if (MenuButton("Clear checkpoint…", 34f))
                    ConfirmSocial(new Packet { a = "checkpointClear" },
                        $"Clear {social.checkpoint.name}? A graph can set another checkpoint later.");
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("WeaverEditor combat and travel restrictions also apply to homes and checkpoints.", small);
            EndPanel();
        }

        /// <summary>
        /// Lists earned ranks and automatic promotion rules for everyone, and adds rank and rule
        /// editing for admins.
        /// </summary>
        private void DrawSocialRanks()
        {
            BeginPanel();
            GUILayout.Label("Your ranks", heading);
            GUILayout.Label(social.ranks.Count == 0 ? "No ranks yet." : string.Join(" · ", social.ranks), small);
            // Playtime seconds are clamped at zero and shown in hours with one decimal. For
            // example, 5400 seconds displays as "1.5 hours".
            GUILayout.Label($"Playtime: {TimeSpan.FromSeconds(Math.Max(0, social.progress?.playedSeconds ?? 0)).TotalHours:0.0} hours · Completed quests: {social.completedQuests}", small);
            GUILayout.Label("Rank rules use saved WeaverEditor playtime and currently completed quests.", small);
            EndPanel();
            foreach (var rule in social.promotions)
            {
                BeginPanel();
                GUILayout.Label($"{rule.rank}{(rule.enabled ? "" : " · Paused")}", heading);
                GUILayout.Label($"{rule.completedQuests} completed quests · {rule.playedHours:0.##} hours played", small);
                // Rule removal is admin-only and confirmed, and the confirmation notes that earned
                // ranks remain.
                if (social.admin && MenuButton("Remove rule…", 32f))
                    ConfirmSocial(new Packet { a = "promotionRemove", id = rule.id }, $"Remove the automatic rule for {rule.rank}? Earned ranks are kept.");
                EndPanel();
            }
            if (!social.admin) return;
            BeginPanel();
            GUILayout.Label("Rank controls", heading);
            GUILayout.Label("These ranks have no permissions. Use Roles for staff access.", small);
            socialRankName = Field("New rank", socialRankName);
            if (MenuButton("Create rank", 32f))
                SendSocial(new Packet { a = "rankCreate", text = socialRankName });
            SocialChoice("rank", "Rank", socialRankSelection, social.availableRanks.Select(rank => (rank, rank)), value => socialRankSelection = value);
            SocialChoice("rankPlayer", "Player", socialPlayerSelection, social.players.Select(player => (player.identity, player.name)), value => socialPlayerSelection = value);
            // rankActive holds the outer enabled state so both gated groups below can restore it.
            var rankActive = GUI.enabled;
            // Grant and Remove need both a rank and a player chosen. Each uses an empty string to
            // mean nothing picked.
            GUI.enabled = rankActive && socialRankSelection != "" && socialPlayerSelection != "";
            GUILayout.BeginHorizontal();
            if (MenuButton("Grant rank", 32f))
                SendSocial(new Packet { a = "rankGrant", b = socialPlayerSelection, text = socialRankSelection });
            if (MenuButton("Remove rank…", 32f))
                ConfirmSocial(new Packet { a = "rankRemove", b = socialPlayerSelection, text = socialRankSelection }, $"Remove {socialRankSelection} from {SocialPlayerName(socialPlayerSelection)}?");
            GUILayout.EndHorizontal();
            GUI.enabled = rankActive;
            socialRuleQuests = Field("Completed quests", socialRuleQuests);
            socialRuleHours = Field("Hours played", socialRuleHours);
            // Quest count must parse as a non-negative int. Something like "-1" or "2.5" leaves
            // the rule button disabled.
            var parsedQuests = int.TryParse(socialRuleQuests, out var quests) && quests >= 0;
            // Hours must parse through NumericText.TryDouble and be finite and non-negative. NaN
            // and infinity are rejected explicitly because they can parse.
            var parsedHours = NumericText.TryDouble(socialRuleHours, out var hours) && !double.IsNaN(hours) && !double.IsInfinity(hours) && hours >= 0;
            GUI.enabled = rankActive && socialRankSelection != "" && parsedQuests && parsedHours;
            if (MenuButton("Add automatic rule", 34f))
                SendSocial(new Packet { a = "promotionSave", json = Transport.Json(new RankPromotion { rank = socialRankSelection, completedQuests = quests, playedHours = hours }, false) });
            GUI.enabled = rankActive;
            EndPanel();
        }
        /// <summary>
        /// Stays true after an accept as well, until CloseTeleportRequest, expiry or a context
        /// change clears the request.
        /// </summary>
        public bool HasTeleportRequest => incomingTeleport != null;

        /// <summary>
        /// Accepts a visit or bring request only when id and token are both exactly 32
        /// characters long. A repeat of the request already shown is ignored. Any other request that arrives
        /// while one is open, or while there is no live local player, is declined as
        /// InvalidRecipient without being shown.
        /// </summary>
        public void ShowTeleportRequest(Packet packet)
        {
            // Malformed or unknown requests are dropped with no reply at all. Only well-formed
            // requests that cannot be shown are declined below.
            if (packet == null || string.IsNullOrEmpty(packet.id) || packet.id.Length != 32 ||
                string.IsNullOrEmpty(packet.token) || packet.token.Length != 32 ||
                (packet.a != "visit" && packet.a != "bring")) return;
            if (incomingTeleport != null && incomingTeleport.id == packet.id &&
                incomingTeleport.token == packet.token) return;
            // A second request while one is open is declined here, since an exact repeat already
            // returned above. The same happens when the local player is missing, dead or
            // teleporting.
            if (HasTeleportRequest || !Player.m_localPlayer ||
                Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting())
            {
                p.Net.Request(new Packet
                {
                    op = "teleportDecision",
                    id = packet.id,
                    token = packet.token,
                    flag = false,
                    number = (int)Plugin.TeleportConsentFailure.InvalidRecipient
                });
                return;
            }
            // The transport and player captured here let UpdateTeleportRequest notice a reconnect
            // or a player swap later.
            incomingTeleport = packet;
            teleportPromptTransport = p.Net;
            teleportPromptPlayer = Player.m_localPlayer;
            teleportPromptAnswered = false;
            teleportPromptOpened = Time.unscaledTimeAsDouble;
            // Lifetime is packet.number seconds, clamped to 0–30. For example, 45 becomes 30 and
            // -5 becomes 0, so a zero lifetime expires on the next update.
            double lifetime = Math.Min(
                30,
                Math.Max(0, packet.number));
            // When server time is known, a finite server deadline in value can shorten the
            // lifetime. For example, value - Now - offset = 12 reduces 30 to 12. A past deadline
            // gives 0.
            if (p.View.serverTime > 0 && !double.IsNaN(packet.value) && !double.IsInfinity(packet.value))
                lifetime = Math.Min(lifetime, Math.Max(0, packet.value - p.Now - serverClockOffset));
            teleportPromptDeadline = teleportPromptOpened + lifetime;
            // Hides the quest tracker and clears UI selection so no previously selected control
            // keeps focus while the prompt is up.
            questTracker?.Hide();
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            ReleaseInput();
        }

        public void CloseTeleportRequest(Packet packet)
        {
            // Only a close matching both the id and the token of the open request applies. A close
            // for an older request is ignored.
            if (incomingTeleport == null || packet.id != incomingTeleport.id ||
                packet.token != incomingTeleport.token) return;
            p.SetStatus(packet.text, packet.textPresented || packet.authoredText);
            ClearTeleportRequest();
        }

        /// <summary>
        /// Resets every prompt field and hides the view, but keeps the view object for reuse.
        /// DisposeTeleportRequest is the path that destroys it.
        /// </summary>
        private void ClearTeleportRequest()
        {
            var hadRequest = HasTeleportRequest;
            incomingTeleport = null;
            teleportPromptTransport = null;
            teleportPromptPlayer = null;
            teleportPromptAnswered = false;
            teleportPrompt?.Hide();
            // Selection and input are released only when a request was actually pending, so
            // clearing twice does nothing extra.
            if (hadRequest)
            {
                if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
                ReleaseInput();
            }
        }

        private void DisposeTeleportRequest()
        {
            ClearTeleportRequest();
            teleportPrompt?.Dispose();
            teleportPrompt = null;
        }

        /// <summary>
        /// Runs once per frame and returns false only when no request is pending. It returns true
        /// on every other path, including frames where the request is cleared.
        /// </summary>
        private bool UpdateTeleportRequest()
        {
            if (!HasTeleportRequest) return false;
            // A changed transport or local player drops the request without replying, since the
            // captured transport is no longer the current one.
            if (p.Net != teleportPromptTransport || !teleportPromptPlayer ||
                Player.m_localPlayer != teleportPromptPlayer)
            {
                ClearTeleportRequest();
                return true;
            }
            // At the deadline, an unanswered request is declined as Expired. An already accepted
            // one just closes.
            if (Time.unscaledTimeAsDouble >= teleportPromptDeadline)
            {
                if (!teleportPromptAnswered)
                    AnswerTeleportRequest(false, (int)Plugin.TeleportConsentFailure.Expired);
                ClearTeleportRequest();
                return true;
            }
            // A dead or teleporting recipient declines as InvalidRecipient. AnswerTeleportRequest
            // clears the prompt on that decline path.
            if (!teleportPromptAnswered && (teleportPromptPlayer.IsDead() || teleportPromptPlayer.IsTeleporting()))
            {
                AnswerTeleportRequest(false, (int)Plugin.TeleportConsentFailure.InvalidRecipient);
                return true;
            }
            // An unfocused window only hides the view. The request and its deadline keep running.
            if (!Application.isFocused)
            {
                teleportPrompt?.Hide();
                return true;
            }
            // Escape records the current frame in EscapeFrame and declines an unanswered request.
            // After an answer, it only records the frame.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                EscapeFrame = Time.frameCount;
                if (!teleportPromptAnswered)
                    AnswerTeleportRequest(false);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Creates the view lazily and passes the remaining seconds, clamped at zero. The last
        /// argument tells the view whether the 0.4 second delay has passed, which is the same
        /// threshold AnswerTeleportRequest enforces for accepting.
        /// </summary>
        private void DrawTeleportRequest()
        {
            if (!HasTeleportRequest || !Application.isFocused)
            {
                teleportPrompt?.Hide();
                return;
            }
            teleportPrompt ??= new TeleportConsentView(this);
            teleportPrompt.Tick(incomingTeleport,
                Math.Max(0, teleportPromptDeadline - Time.unscaledTimeAsDouble),
                teleportPromptAnswered,
                Time.unscaledTimeAsDouble - teleportPromptOpened >= 0.4);
        }

        /// <summary>
        /// Sends at most one reply per request, and only over the transport captured when the
        /// prompt opened.
        /// </summary>
        private void AnswerTeleportRequest(bool accept, int reason =
            (int)Plugin.TeleportConsentFailure.Declined)
        {
            if (!HasTeleportRequest || teleportPromptAnswered || teleportPromptTransport != p.Net) return;
            if (accept)
            {
                // An accept is ignored without being recorded in the first 0.4 seconds, after the
                // deadline, while unfocused, or when the recipient is no longer the live local
                // player. A later click can still accept.
                if (!Application.isFocused ||
                    Time.unscaledTimeAsDouble - teleportPromptOpened < 0.4 ||
                    Time.unscaledTimeAsDouble >= teleportPromptDeadline ||
                    !teleportPromptPlayer || teleportPromptPlayer != Player.m_localPlayer ||
                    teleportPromptPlayer.IsDead() || teleportPromptPlayer.IsTeleporting())
                    return;
            }
            // The prompt is marked answered before sending, so a second click during the request
            // cannot send another reply.
            var request = incomingTeleport;
            teleportPromptAnswered = true;
            ReleaseInput();
            try
            {
                teleportPromptTransport.Request(new Packet
                {
                    op = "teleportDecision",
                    id = request.id,
                    token = request.token,
                    flag = accept,
                    number = reason
                });
                // A decline closes the prompt at once. An accept leaves it open and marked
                // answered until the server's close arrives or the deadline passes.
                if (!accept && incomingTeleport?.id == request.id) ClearTeleportRequest();
            }
            catch (Exception exception)
            {
                // A send failure shows the exception message in the status and drops the prompt
                // locally.
                p.Status = "Teleport reply could not be sent. The request will expire: " + exception.Message;
                ClearTeleportRequest();
            }
        }

        /// <summary>
        /// Returns every trader view field to its starting state. A selection of -1 means no item
        /// is selected. The prefab cache is emptied and its ObjectDB reference cleared, so
        /// TradeItem rebuilds the cache on next use.
        /// </summary>
        private void ResetTrader()
        {
            traderSearch = "";
            traderTab = "All";
            traderSelection = -1;
            traderTyping = false;
            traderScroll = Vector2.zero;
            traderNavigation = Vector2.zero;
            traderDetails = Vector2.zero;
            tradeItems.Clear();
            tradeBalances.Clear();
            balanceFrame = -1;
            traderDatabase = null;
        }

        /// <summary>
        /// Builds trader styles by copying the dialogue styles, so speechStyle, responseStyle,
        /// dialoguePanel and the response textures must already exist. Later styles copy earlier
        /// ones, so the order of these lines matters.
        /// </summary>
        private void SetupTraderStyles()
        {
            tradeLabel = new GUIStyle(speechStyle) { fontSize = 17, padding = new RectOffset(0, 0, 0, 0) };
            tradeSmall = new GUIStyle(tradeLabel) { fontSize = 14 };
            tradeSmall.normal.textColor = Theme.Muted;
            traderLine = new GUIStyle(tradeLabel) { wordWrap = false };
            traderSmallLine = new GUIStyle(tradeSmall) { wordWrap = false };
            tradeButton = new GUIStyle(responseStyle) { fontSize = 16, alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(8, 8, 5, 5) };
            tradeSelected = new GUIStyle(tradeButton);
            tradeSelected.normal.background = responseHover;
            tradeSearchStyle = new GUIStyle(GUI.skin.textField) { fontSize = 16, richText = false,
                padding = new RectOffset(10, 10, 8, 8) };
            tradeSearchStyle.normal.background = responseBackground;
            tradeSearchStyle.focused.background = responseHover;
            tradeSearchStyle.normal.textColor = Theme.Text;
            tradeSearchStyle.focused.textColor = Color.white;
            traderCard = new GUIStyle(dialoguePanel);
            traderCard.normal.background = ThemedTexture(Theme.Panel, Theme.Border, 6);
            traderInset = new GUIStyle(traderCard);
            traderInset.normal.background = ThemedTexture(Theme.Raised, Theme.Border, 6);
        }

        /// <summary>
        /// Looks up the ItemDrop for a prefab name and caches hits. The cache belongs to one
        /// ObjectDB instance.
        /// </summary>
        private ItemDrop TradeItem(string prefab)
        {
            if (!ObjectDB.instance || string.IsNullOrEmpty(prefab)) return null;
            // A new ObjectDB instance empties the cache, so entries from an older database are
            // never returned.
            if (traderDatabase != ObjectDB.instance) { tradeItems.Clear(); traderDatabase = ObjectDB.instance; }
            // Unity's null check skips cached components that have been destroyed, and those are
            // looked up again.
            if (tradeItems.TryGetValue(prefab, out var item) && item) return item;
            var prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            item = prefabObject ? prefabObject.GetComponent<ItemDrop>() : null;
            // Misses are not cached, so an unknown prefab is queried again on every call.
            if (item) tradeItems[prefab] = item;
            return item;
        }

        /// <summary>
        /// Uses the item's shared name, or the raw prefab name when no item is found. Either result
        /// is localized only when Localization.instance exists.
        /// </summary>
        private string TradeName(string prefab)
        {
            var item = TradeItem(prefab);
            var name = item ? item.m_itemData.m_shared.m_name : prefab;
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }
    }
}
