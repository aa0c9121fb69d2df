/*
 * Draws several pages of an in-game IMGUI admin window: a searchable pick-list window, the player
 * dashboard, online-player moderation, an item spawn browser and an NPC editor. OpenPicker fills
 * shared picker state (callback, items, search text, scroll, focus flag), and DrawPicker reads and
 * clears that state on each GUI pass. Almost every action is sent to the server as a Packet
 * through p.Net.Request rather than applied locally. Pages are gated by p.Can or Need permission
 * checks. ConfirmButton keeps one shared confirmation field, so destructive buttons need two
 * clicks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VariantWeaver.Core;
using Object = UnityEngine.Object;

namespace VariantWeaver
{
public sealed partial class AdminUI
{
    /// <summary>
    /// Stores the callback and a fresh item list, with a "None" row first whose empty id reaches
    /// the callback like any other id. The rect is positioned only on the first open, so later
    /// opens keep where the user dragged it, and is then clamped to the current screen.
    /// </summary>
    void OpenPicker(string label, Action<string> selected, IEnumerable<(string id, string name)> items)
    {
        picker = selected;
        pickerTitle = label;
        pickItems = new List<(string id, string name)>
        {
            ("", "None")
        };
        pickItems.AddRange(items.Select((item) => (item.id, PickerLabel(item.name))));
        pickSearch = "";
        pickScroll = Vector2.zero;
        // Asks DrawPicker to move keyboard focus into the search field on its next repaint.
        pickerFocus = true;
        if (!pickerPositioned)
        {
            // Centres the window horizontally: at a screen width of 1920, x = (1920 - 620) / 2 =
            // 650.
            pickerRect = new Rect((float)(Screen.width - 620) / 2f, 80f, 620f, 660f);
            pickerPositioned = true;
        }

        ClampPicker();
    }

    /// <summary>
    /// Returns null as "" and skips the regex when no "&lt;color" substring exists. Otherwise it
    /// strips opening and closing color tags case-insensitively, so
    /// "&lt;color=red&gt;Axe&lt;/color&gt;" becomes "Axe".
    /// </summary>
    static string PickerLabel(string label)
    {
        if (string.IsNullOrEmpty(label) || label.IndexOf("<color", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return label ?? "";
        }

        return System.Text.RegularExpressions.Regex.Replace(label, "</?color(?:=[^>]*)?>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Reserves a layout rect that stretches to the available width and draws the text shortened to
    /// fit it. The tooltip falls back to the full text, so truncated labels can still be read.
    /// </summary>
    bool PickerButton(string text, string tooltip = null)
    {
        GUIStyle button = GUI.skin.button;
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(text), button, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
        return GUI.Button(rect, new GUIContent(FittedPickerLabel(text, rect.width, button), tooltip ?? text), button);
    }

    /// <summary>
    /// Returns the text unchanged when it fits within width minus a 4px margin, or when width is
    /// not positive. It returns "" when even a lone ellipsis does not fit. Otherwise it returns the
    /// longest prefix that still fits with "…" appended.
    /// </summary>
    static string FittedPickerLabel(string text, float width, GUIStyle style)
    {
        if (text == null)
        {
            text = "";
        }

        if (width <= 0f || style.CalcSize(new GUIContent(text)).x <= width - 4f)
        {
            return text;
        }

        if (style.CalcSize(new GUIContent("…")).x > width - 4f)
        {
            return "";
        }

        // Binary search over prefix length: low is always a length known to fit (0 is safe because
        // the ellipsis alone fits), and high is the largest length not yet ruled out.
        int low = 0;
        int high = text.Length;
        while (low < high)
        {
            // Rounds up so the loop still progresses when high = low + 1. For a 10-char text, the
            // first probe is 5; if that fits, the next is 8, and so on.
            int count = (low + high + 1) / 2;
            if (style.CalcSize(new GUIContent(text.Substring(0, count) + "…")).x <= width - 4f)
            {
                low = count;
            }
            else
            {
                high = count - 1;
            }
        }

        // Steps back one char so the cut never leaves a lone high surrogate from a split surrogate
        // pair.
        if (low > 0 && char.IsHighSurrogate(text[low - 1]))
        {
            low--;
        }

        // Trims trailing spaces so the ellipsis sits directly after the last visible word.
        return text.Substring(0, low).TrimEnd() + "…";
    }

    void ClampPicker()
    {
        // Keeps the 620x660 size unless the screen is too small, with a 200px floor. A 500px-wide
        // screen gives a width of 470.
        pickerRect.width = Mathf.Min(620, Mathf.Max(200, Screen.width - 30));
        pickerRect.height = Mathf.Min(660, Mathf.Max(200, Screen.height - 40));
        // Keeps the window fully on screen. Max(0, …) keeps the clamp range valid when the screen
        // is narrower than the window.
        pickerRect.x = Mathf.Clamp(pickerRect.x, 0f, Mathf.Max(0, Screen.width - pickerRect.width));
        pickerRect.y = Mathf.Clamp(pickerRect.y, 0f, Mathf.Max(0, Screen.height - pickerRect.height));
    }

    /// <summary>
    /// On focus loss it hides the quest tracker, releases input and abandons any node drag or pan.
    /// It also flags the placement click as held, so a stale mouse state is not acted on after
    /// focus returns.
    /// </summary>
    public void OnFocusChanged(bool focused)
    {
        if (!focused)
        {
            questTracker?.Hide();
            ReleaseInput();
            placingClickHeld = true;
            dragNode = "";
            panning = false;
        }
    }

    /// <summary>
    /// Window function for the picker. Controls are disabled while a Dialogue is open, and the
    /// incoming GUI.enabled value is restored at the end.
    /// </summary>
    void DrawPicker(int windowId)
    {
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && Dialogue == null;
        DrawMenuFrame(new Rect(0f, 0f, pickerRect.width, pickerRect.height));
        float num = TextButtonWidth("Close", 65f);
        string text = "Select " + pickerTitle;
        float num2 = pickerRect.width - num - 40f;
        // The header row takes the greater of the Close button's height and the wrapped title's
        // height, so a long title wraps instead of overlapping the button.
        float value = Mathf.Max(TextButtonHeight("Close", num, 30f), heading.CalcHeight(new GUIContent(text), num2) + 2f);
        GUI.Label(new Rect(15f, 10f, num2, value), text, heading);
        if (GUI.Button(new Rect(pickerRect.width - num - 15f, 10f, num, value), "Close"))
        {
            // Closing clears the callback without calling it, so nothing is selected. Resetting
            // keyboardControl takes focus off the search field.
            picker = null;
            GUIUtility.keyboardControl = 0;
        }

        float y = value + 17f;
        float num3 = Mathf.Max(28f, menuSkin.textField.lineHeight + menuSkin.textField.padding.vertical + 2f);
        float num4 = Mathf.Max(52f, GUI.skin.label.CalcSize(new GUIContent("Search")).x + 6f);
        GUI.Label(new Rect(15f, y, num4, num3), "Search");
        GUI.SetNextControlName("vw_picker_search");
        string text2 = GUI.TextField(new Rect(20f + num4, y, pickerRect.width - num4 - 35f, num3), pickSearch);
        if (text2 != pickSearch)
        {
            pickSearch = text2;
            // A changed search scrolls back to the top so the first matches are visible.
            pickScroll = Vector2.zero;
        }

        // Focus is requested once, during Repaint, and the flag is then cleared so the user can
        // move focus away afterwards.
        if (pickerFocus && Event.current.type == EventType.Repaint)
        {
            GUI.FocusControl("vw_picker_search");
            pickerFocus = false;
        }

        // Case-insensitive substring match, where an empty search matches every row. At most 300
        // rows are drawn per frame, and the "None" row is kept only while the search is a
        // substring of "None".
        List<(string id, string name)> list = pickItems.Where((x) => x.name.IndexOf(pickSearch, StringComparison.OrdinalIgnoreCase) >= 0).Take(300).ToList();
        float height = Mathf.Max(32f, GUI.skin.button.lineHeight + GUI.skin.button.padding.vertical + 4f);
        float y2 = y + num3 + 12f;
        // Content height is at least one row, so an empty result still gives the scroll view a
        // non-zero area. The narrower content and button widths leave room for the scrollbar.
        pickScroll = GUI.BeginScrollView(new Rect(15f, y2, pickerRect.width - 30f, pickerRect.height - y2 - 15f), pickScroll, new Rect(0f, 0f, pickerRect.width - 52f, Math.Max(1, list.Count) * height));
        for (int i = 0; i < list.Count; i++)
        {
            Rect rect = new Rect(0f, (float)i * height, pickerRect.width - 54f, height - 4f);
            string text3 = FittedPickerLabel(list[i].name, rect.width, GUI.skin.button);
            if (GUI.Button(rect, new GUIContent(text3, list[i].name)))
            {
                // The callback is copied and cleared before invoking, so a callback that opens
                // another picker is not overwritten afterwards. The break stops drawing rows for
                // the now-closed picker.
                Action<string> action = picker;
                picker = null;
                GUIUtility.keyboardControl = 0;
                action?.Invoke(list[i].id);
                break;
            }
        }

        GUI.EndScrollView();
        if (GUI.enabled)
        {
            // Only the top strip is draggable, and it excludes the right 90px where the Close
            // button sits.
            GUI.DragWindow(new Rect(0f, 0f, pickerRect.width - 90f, 40f));
        }

        GUI.enabled = enabled;
    }

    void Dashboard()
    {
        GUILayout.Label("Build a living world", title);
        GUILayout.Label("Place an NPC or zone, create a graph in WeaverEditor, publish it, then bind its interactions to your world.");
        GUILayout.Space(15f);
        WorldMarkerButton();
        GUILayout.Label(p.View.world.world, heading);
        // Summary counts come from the client's view of the world plus the local asset catalog.
        GUILayout.Label(p.View.world.npcs.Count + " NPCs  ·  " + p.View.world.zones.Count + " zones  ·  " + p.View.world.graphs.Count + " published graphs  ·  " + p.Catalog.Entries.Count + " registered assets");
        GUILayout.Space(15f);
        GUILayout.Label("Server rules", heading);
        GUILayout.Label(p.View.world.rules);
        GUILayout.Space(15f);
        GUILayout.Label("Player travel and kits", heading);
        GUILayout.BeginHorizontal();
        Button("Travel · " + p.View.world.warps.Count((Warp w) => w.isPublic) + " destinations", () => OpenPlayerMenu(false));
        Button("Kits · " + p.View.world.kits.Count((Kit k) => k.isPublic) + " public kits", () => OpenPlayerMenu(true));
        GUILayout.EndHorizontal();
        GUILayout.Space(15f);
        DrawPlayerMenuPreviewEntry();
        report = Field("Player report", report);
        // Sends the report text and clears the field straight away, without waiting for any server
        // reply.
        Button("Send report to admins", () =>
        {
            p.Net.Request(new Packet
            {
                op = "report",
                text = report
            });
            report = "";
        });
        if (p.Can("admin.powers"))
        {
            // The toggle only sends a request when clicked. ClientActions.Duty is not changed
            // here, so the toggle shows whatever state is current.
            bool flag = MenuToggle(ClientActions.Duty, "Admin duty");
            if (flag != ClientActions.Duty)
            {
                p.Net.Request(new Packet
                {
                    op = "player",
                    a = "Duty",
                    peer = SelfPeer(),
                    flag = flag
                });
            }
        }

        GUILayout.Label("Graphs with item or creature references use the live mod catalog. Rescan in Mods after another mod registers content.", small);
    }

    /// <summary>
    /// The host returns 0, and a client returns its own ZNet UID. Packets use this value to target
    /// the local player's character.
    /// </summary>
    long SelfPeer()
    {
        if (!p.IsServer)
        {
            return ZNet.GetUID();
        }

        return 0L;
    }

    void DrawOnlinePlayers()
    {
        // Either permission opens the page. Spectate-only users see position and spectate
        // controls, but the method returns before any moderation tools.
        if (!p.Can("players.view") && !p.Can("players.spectate"))
        {
            Need("players.view");
            return;
        }

        string text = Field("Search online", onlinePlayerSearch);
        // A new search resets both the page and the scroll position, so the user is never left on
        // a page past the end of the filtered list.
        if (text != onlinePlayerSearch)
        {
            onlinePlayerSearch = text;
            onlinePlayerPage = 0;
            onlinePlayerScroll = Vector2.zero;
        }

        List<Person> list = p.View.players.Where((Person x) => AdminContains(x.name + " " + x.identity, onlinePlayerSearch)).ToList();
        DrawAdminPageControls(ref onlinePlayerPage, list.Count, 12);
        onlinePlayerScroll = GUILayout.BeginScrollView(onlinePlayerScroll, GUILayout.Height(AdminListHeightFor(list.Count)));
        foreach (Person item in list.Skip(onlinePlayerPage * 12).Take(12))
        {
            GUI.backgroundColor = ((item.peer == selectedPeer) ? Theme.Accent : Color.white);
            if (AdminListButton(item.name, item.identity))
            {
                // Switching players drops the inventory fetched for the previous one, so it is
                // never shown under the new name.
                if (selectedPeer != item.peer)
                {
                    inspectedItems = Array.Empty<string>();
                }

                selectedPeer = item.peer;
            }
        }

        GUI.backgroundColor = Color.white;
        GUILayout.EndScrollView();
        if (list.Count == 0)
        {
            GUILayout.Label("No online players match this search.", AdminDetailStyle);
        }

        DrawAdminPowers();
        // The selection is looked up by peer every frame, so details vanish once that player
        // leaves the list.
        Person selected = p.View.players.Find((Person x) => x.peer == selectedPeer);
        if (selected == null)
        {
            return;
        }

        GUILayout.Space(10f);
        GUILayout.Label(selected.name, heading);
        if (p.Can("players.view"))
        {
            DrawOnlineProfileLinks(selected);
        }

        GUILayout.Label("Position: " + selected.position.x.ToString("0") + ", " + selected.position.y.ToString("0") + ", " + selected.position.z.ToString("0"));
        DrawOnlineSpectate(selected);
        if (!p.Can("players.view"))
        {
            return;
        }

        DrawManagedPlayerCostumes(selected.identity, selected.name, true, selected.peer);
        // The predicate receives each button's index: Heal (index 2) always passes, while teleport
        // and bring require players.teleport.
        ActionButtons((int index) => index == 2 || p.Can("players.teleport"), ("Teleport to player", delegate
        {
            p.Net.Request(new Packet
            {
                op = "teleportPlayer",
                peer = selected.peer
            });
        }), ("Bring player here", delegate
        {
            p.Net.Request(new Packet
            {
                op = "bringPlayer",
                peer = selected.peer
            });
        }), ("Heal", delegate
        {
            p.Net.Request(new Packet
            {
                op = "player",
                a = "Heal",
                peer = selected.peer
            });
        }));
        EnsureOnlineStaffNote(selected);
        GUILayout.Label("Private staff note", AdminDetailStyle);
        bool enabled = GUI.enabled;
        // The staff note is only editable with players.moderate, and its length is capped at 2000
        // characters.
        GUI.enabled = enabled && p.Can("players.moderate");
        onlineStaffNote = GUILayout.TextArea(onlineStaffNote, 2000, GUILayout.Height(64f), GUILayout.MinWidth(0f));
        GUI.enabled = enabled;
        // One shared reason field supplies the text for Warn, Kick and Ban.
        note = Field("Reason", note);
        GUILayout.Label("Warnings, kicks and bans use this reason.", AdminDetailStyle);
        ActionButtons(("Warn", delegate
        {
            p.Net.Request(new Packet
            {
                op = "player",
                a = "Warn",
                peer = selected.peer,
                text = note
            });
        }), ("Save private note", delegate
        {
            SaveOnlineStaffNote(selected);
        }), ("View inventory", delegate
        {
            RequestInventory(selected.peer);
        }));
        DrawPlayerSkills(selected);
        DrawPlayerSize(selected.peer, selected.name, false);
        GUILayout.BeginHorizontal();
        // Kick and Ban go through ConfirmButton, so each needs a second click.
        ConfirmButton("Kick player", delegate
        {
            p.Net.Request(new Packet
            {
                op = "player",
                a = "Kick",
                peer = selected.peer,
                text = note
            });
        });
        ConfirmButton("Ban player", delegate
        {
            p.Net.Request(new Packet
            {
                op = "player",
                a = "Ban",
                peer = selected.peer,
                text = note
            });
        });
        GUILayout.EndHorizontal();
    }

    void DrawAdminPowers()
    {
        if (!p.Can("admin.powers"))
        {
            return;
        }

        GUILayout.Space(12f);
        GUILayout.Label("Your admin powers", heading);
        Player localPlayer = Player.m_localPlayer;
        // Each switch shows the character's actual current state as read from the game, not a
        // cached flag.
        DrawPowerSwitches(("God", ((Character)localPlayer).InGodMode(), "God"), ("Ghost", AdminPrivacyDevcommandsCostume.GenuineGhost(localPlayer), "Ghost"), ("Fly", AdminFlight.NativeFlying(localPlayer), "Fly"), ("Free camera", GameCamera.InFreeFly(), "Camera"));
        bool enabled = GUI.enabled;
        // Debug mode and devcommands are greyed out unless the server policy allows devcommands.
        GUI.enabled = enabled && p.View.policy.AllowDevcommands;
        DrawPowerSwitches(("Debug mode", ClientActions.DebugMode, "Debug"), ("Devcommands", ClientActions.DevCommands, "Devcommands"));
        GUI.enabled = enabled;
        if (!p.View.policy.AllowDevcommands)
        {
            GUILayout.Label("Debug and devcommands controls are disabled by the server.", small);
        }

        GUILayout.Label("These toggles apply to your character only and are restored when admin duty ends.", small);
        DrawPlayerSize(SelfPeer(), localPlayer.GetPlayerName(), true);
    }

    /// <summary>
    /// Requests that the named power be turned on or off for the local player.
    /// </summary>
    void Power(string name, bool on)
    {
        p.Net.Request(new Packet
        {
            op = "player",
            a = name,
            peer = SelfPeer(),
            flag = on
        });
    }

    /// <summary>
    /// The first click arms the button and relabels it "Confirm: …", and the second click disarms
    /// it and runs the action. The field holds one label, so arming Kick after Ban disarms Ban.
    /// </summary>
    void ConfirmButton(string label, Action action)
    {
        string text = ((confirmation == label) ? ("Confirm: " + label) : label);
        float width = Mathf.Min(MenuContentWidth, TextButtonWidth(text, 110f));
        if (GUILayout.Button(text, GUILayout.Width(width), GUILayout.MinHeight(TextButtonHeight(text, width, 34f))))
        {
            if (confirmation == label)
            {
                confirmation = "";
                action();
            }
            else
            {
                confirmation = label;
            }
        }
    }

    void Items()
    {
        if (Need("items.spawn"))
        {
            GUILayout.Label("Live content browser", heading);
            search = Field("Search", search);
            amount = Field("Quantity", amount);
            // A failed parse leaves 0, which is then clamped to 1. "5000" becomes 1000.
            int.TryParse(amount, out var result);
            result = Mathf.Clamp(result, 1, 1000);
            // Only "Item" entries are listed, matched on name or id. Favorites sort first, the
            // stable order otherwise keeps catalog order, and at most 150 rows are drawn.
            foreach (Content item in (from x in p.Catalog.Entries
                                      where x.kind == "Item" && (x.name + " " + x.id).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                                      orderby favorites.Contains(x.id) descending
                                      select x).Take(150))
            {
                GUILayout.BeginHorizontal();
                // The bool cast uses Unity's object check, so a missing or destroyed icon is
                // skipped.
                if ((bool)item.icon)
                {
                    GUILayout.Label(item.icon, GUILayout.Width(30f), GUILayout.Height(30f));
                }

                // Remove only runs when the star is clicked. If the id was absent, Remove returns
                // false and the id is added, which toggles the favorite.
                if (GUILayout.Button(favorites.Contains(item.id) ? "★" : "☆", iconButtonStyle, GUILayout.Width(30f) ) && !favorites.Remove(item.id))
                {
                    favorites.Add(item.id);
                }

                GUILayout.Label(item.name + "\n" + item.id, small);
                GUILayout.FlexibleSpace();
                // Item options depend on p.View.isAdmin, separately from the items.spawn gate
                // above.
                if (p.View.isAdmin && GUILayout.Button(new GUIContent("Item options", "Choose quality and available enchantments."), GUILayout.Width(TextButtonWidth("Item options", 104f))))
                {
                    OpenAdminItemRestoration(item.id);
                }

                if (GUILayout.Button("Give × " + result, GUILayout.Width(TextButtonWidth("Give × " + result, 100f))))
                {
                    p.Net.Request(new Packet
                    {
                        op = "player",
                        a = "GiveItem",
                        b = item.id,
                        number = result,
                        peer = SelfPeer()
                    });
                }

                GUILayout.EndHorizontal();
            }
        }
    }

    /// <summary>
    /// The editor works on a copy of the NPC, so edits reach the world data only when Save sends it
    /// to the server.
    /// </summary>
    void Npcs()
    {
        if (!Need("npcs.edit"))
        {
            return;
        }

        GUILayout.Label("Placeable NPCs", heading);
        GUILayout.BeginHorizontal();
        Button("New NPC", () => SelectNpc(new VariantWeaver.Core.Npc()));
        if (npc != null)
        {
            Button("Duplicate selected", delegate
            {
                // The duplicate gets a new id, and its ZDO fields are zeroed so it carries none of
                // the original's world-object identifiers.
                VariantWeaver.Core.Npc npc2 = Copy(npc);
                npc2.id = VariantWeaver.Core.Id.New();
                npc2.name += " copy";
                npc2.zdoUser = 0L;
                npc2.zdoId = 0u;
                SelectNpc(npc2);
            });
        }

        GUILayout.EndHorizontal();
        EntityBrowser("Npc", npc?.id, delegate (string id)
        {
            // First throws if the chosen id is missing from the world's NPC list.
            SelectNpc(Copy(p.View.world.npcs.First((VariantWeaver.Core.Npc n) => n.id == id)));
        });
        if (npc == null)
        {
            return;
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label(npc.name, heading);
        GUILayout.FlexibleSpace();
        GUILayout.Label(SavedLabel("npc", npc.id, Transport.Json(npc, false)), small);
        GUILayout.EndHorizontal();
        if (Section("npc:identity", "Identity", true, npc.enabled ? "Enabled" : "Disabled"))
        {
            BeginPanel();
            npc.name = Field("Name", npc.name);
            npc.title = Field("Title", npc.title);
            npc.enabled = MenuToggle(npc.enabled, "Enabled");
            EndPanel();
        }

        if (Section("npc:appearance", "Appearance", false, "Body, clothing and colors"))
        {
            DrawNpcAppearanceEditor();
        }

        if (Section("npc:interaction", "Interaction", true, (npc.graph == "") ? "No dialogue" : "Dialogue linked"))
        {
            BeginPanel();
            GraphPicker("On interaction", npc.graph, delegate (string v)
            {
                npc.graph = v;
            });
            GUILayout.Label((npc.graph == "") ? "Save this NPC, then create or select a conversation." : "Talk is available to all players while this NPC is enabled.", small);
            Button((npc.graph == "") ? "Create dialogue in WeaverEditor" : "Edit linked dialogue", EditNpcGraph);
            EndPanel();
        }

        if (Section("npc:routine", "Routine", false, npc.patrol.Count + " patrol points" + ((npc.greeting != "") ? " · greeting" : "")))
        {
            BeginPanel();
            DrawNpcRoutineEditor();
            EndPanel();
        }

        if (Section("npc:placement", "Placement", false, ""))
        {
            BeginPanel();
            npc.position = Vector("Position", npc.position);
            npc.yaw = Number("Rotation", npc.yaw, 144f);
            EndPanel();
        }

        DrawEntityDependencies("Npc", npc.id, (npc.graph, "Talk"));
        GUILayout.BeginHorizontal();
        Button("Place in world", () => Place("npc"));
        // Copies the local player's current world position into the NPC, converted through
        // Plugin.Data.
        Button("Use my position", () => npc.position = Plugin.Data(((Component)Player.m_localPlayer).transform.position));
        Button("Save NPC", () => Send(new Packet
        {
            op = "saveNpc",
            json = Transport.Json(npc, false)
        }));
        GUILayout.EndHorizontal();
        // The editor is cleared as soon as the delete is sent, without waiting for the server to
        // confirm.
        ConfirmButton("Delete NPC", delegate
        {
            Send(new Packet
            {
                op = "deleteNpc",
                id = npc.id
            });
            npc = null;
        });
    }
}
}
