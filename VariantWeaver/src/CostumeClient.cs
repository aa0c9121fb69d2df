/*
 * Shows costumes on players on the client side. It takes in roster and status packets and keeps a
 * replica of the active costume states, along with per-ZDOID lookup tables that stay valid for 45
 * seconds after each roster it accepts. A quarter-second Tick matches CostumeAvatar components to
 * the players who should wear a costume, and each avatar hides the player's own renderers every
 * frame and animates a built model or follows a controlled creature body. Harmony patches send
 * Character visibility, player death, hover names and enemy HUD display through these lookups.
 * CostumeNpcHuds copies the enemy HUD template to draw name and health bars over costumed players.
 * Travel calls move the local player's controlled body and tell the server when control can
 * resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver;

internal static class CostumeClient
{
    /// <summary>
    /// Holds the accepted roster; Active(now) gives the states that Tick and LocalCostume read.
    /// </summary>
    private static readonly CostumeReplica replica = new();
    /// <summary>
    /// One avatar per player who currently wears a costume; Tick rebuilds it against the wanted
    /// set, and Reset empties it.
    /// </summary>
    private static readonly Dictionary<Player, CostumeAvatar> avatars = new();
    /// <summary>
    /// Tokens that failed to render or whose wearer died; each lookup skips them, and Tick drops a
    /// token once it is no longer among the active states.
    /// </summary>
    private static readonly HashSet<string> suppressed = new();
    private static readonly Dictionary<ZDOID, string> protectedCharacters = new();
    /// <summary>
    /// Keyed by the character ZDOID and also by the body ZDOID when bodyObject is not zero, each
    /// entry holding its own Copy of the state.
    /// </summary>
    private static readonly Dictionary<ZDOID, CostumeState> presentations = new();
    /// <summary>
    /// Token of the local costume that has creature control, or empty; when it changes, Tick stops
    /// both controllers before ticking them again.
    /// </summary>
    private static string controlToken = "";
    internal static bool TravelInProgress { get; private set; }
    /// <summary>
    /// Tick does nothing until this time passes; setting it to 0 makes the next Tick run at once.
    /// </summary>
    private static double nextScan;
    private static double protectionExpires;
    /// <summary>
    /// BeginTravel records the player and transport so AbandonTravel clears only the travel that
    /// the same pair started.
    /// </summary>
    private static Player travelPlayer;
    private static Transport travelTransport;
    /// <summary>
    /// Admin-only states need the admin.powers permission; any other state can control only when
    /// its source starts with "reward:". A state without controlCreature never can.
    /// </summary>
    internal static bool CanControl(Plugin plugin, CostumeState state) => state != null && state.costume.controlCreature && (
        state.adminOnly ? plugin.Can("admin.powers") :
        state.source.StartsWith("reward:", StringComparison.Ordinal));

    /// <summary>
    /// Matches only a body ZDO whose owner and id are the ones stored in the state and whose
    /// VW_CostumeBody string still equals the token. A reused ZDO with another token, a suppressed
    /// token or a lapsed window gives null.
    /// </summary>
    internal static CostumeState ForBody(Component component)
    {
        var id = component ? component.GetComponent<ZNetView>() : null;
        if (!id || !id.IsValid() || Time.realtimeSinceStartupAsDouble >= protectionExpires) return null;
        var uid = id.GetZDO().m_uid;
        return presentations.TryGetValue(uid, out var state)
            && state.bodyOwner == uid.UserID && state.bodyObject == uid.ID
            && state.token == id.GetZDO().GetString("VW_CostumeBody", "")
            && !suppressed.Contains(state.token)
            ? state : null;
    }

    /// <summary>
    /// Same ownership and token checks as ForBody, but it skips admin-only states and ignores both
    /// expiry and suppression, so it still finds the body after the protection window has lapsed.
    /// </summary>
    internal static CostumeState LastPlayerBody(Component component)
    {
        var id = component ? component.GetComponent<ZNetView>() : null;
        if (!id || !id.IsValid()) return null;
        var uid = id.GetZDO().m_uid;
        return presentations.TryGetValue(uid, out var state) && !state.adminOnly
            && state.bodyOwner == uid.UserID && state.bodyObject == uid.ID
            && state.token == id.GetZDO().GetString("VW_CostumeBody", "") ? state : null;
    }

    /// <summary>
    /// Tries in order: the live lookup, then the server's own record when this instance hosts, then
    /// any raw presentation that is not admin-only and controls a creature, even if it has expired
    /// or was suppressed.
    /// </summary>
    internal static CostumeState PlayerAttackState(Player player)
    {
        if (!player) return null;
        var state = ForCharacter(player);
        if (state != null) return state;
        var plugin = Plugin.Instance;
        state = plugin && plugin.IsServer
            ? plugin.Server?.CostumeCharacterState(player.GetZDOID()) : null;
        if (state != null) return state;
        return presentations.TryGetValue(player.GetZDOID(), out state)
            && !state.adminOnly && state.costume.controlCreature
            ? state : null;
    }

    /// <summary>
    /// Acts only for a local costume with creature control. It stops both controllers before it
    /// moves the owned body to the destination.
    /// </summary>
    internal static void BeginTravel(Vector3 destination)
    {
        var state = LocalCostume();
        if (state == null || !state.costume.controlCreature) return;
        TravelInProgress = true;
        travelPlayer = Player.m_localPlayer;
        travelTransport = Plugin.Instance?.Net;
        CreatureCostumeControl.Stop();
        BirdCostumeControl.Stop();
        MoveBody(state, destination);
    }

    /// <summary>
    /// Clears the travel fields before any early return, so a dead or uncostumed player still
    /// leaves travel mode. It then brings the body back to the player and asks the server to
    /// resume.
    /// </summary>
    internal static void FinishTravel(bool arrived)
    {
        if (!TravelInProgress) return;
        TravelInProgress = false;
        travelPlayer = null;
        travelTransport = null;
        var player = Player.m_localPlayer;
        var state = LocalCostume();
        if (!player || player.IsDead() || state == null) return;
        MoveBody(state, player.transform.position);
        Plugin.Instance?.Net.Request(new Packet { op = "costumeTravelResume", token = state.token });
    }

    /// <summary>
    /// Leaves the body where it is and only ends travel mode.
    /// </summary>
    internal static void AbandonTravel(Player player, Transport transport)
    {
        if (travelPlayer != player || travelTransport != transport) return;
        TravelInProgress = false;
        travelPlayer = null;
        travelTransport = null;
    }

    /// <summary>
    /// Only the ZNetView owner moves the body. A non-kinematic rigidbody has its velocity zeroed
    /// first, and the ZDO position is written too, so the stored network position matches the
    /// transform.
    /// </summary>
    private static void MoveBody(CostumeState state, Vector3 position)
    {
        var body = CostumeBody.FindRoot(state);
        var view = body ? body.GetComponent<ZNetView>() : null;
        if (!view || !view.IsOwner()) return;
        var body2D = body.GetComponent<Rigidbody>();
        if (body2D && !body2D.isKinematic) body2D.linearVelocity = Vector3.zero;
        body.transform.position = position;
        view.GetZDO().SetPosition(position);
    }
    
    /// <summary>
    /// Returns true for each costume op it knows, even when an oversized roster (over 262144
    /// characters) is dropped, so the caller will not pass that packet on.
    /// </summary>
    internal static bool Receive(Plugin plugin, Packet packet)
    {
        if (packet.op == "costumeClaimed")
        {
            CostumeClaimItems.Claimed(packet.token);
            plugin.SetStatus(packet.text, packet.textPresented || packet.authoredText);
            return true;
        }
        if (packet.op == "costumeRoster")
        {
            if (packet.json != null && packet.json.Length <= 262144)
                ReceiveRoster(plugin, Transport.Parse<CostumeRoster>(packet.json));
            return true;
        }
        if (packet.op != "costumeStatus") return false;
        plugin.SetStatus(packet.text, packet.textPresented || packet.authoredText);
        return true;
    }

    /// <summary>
    /// The replica decides whether the roster applies to this world UID; a rejected roster leaves
    /// the tables and the expiry time as they were.
    /// </summary>
    internal static void ReceiveRoster(Plugin plugin, CostumeRoster roster)
    {
        if (!ZNet.instance) return;
        var world = ZNet.instance.GetWorldUID()
            .ToString(CultureInfo.InvariantCulture);
        var now = Time.realtimeSinceStartupAsDouble;
        if (!replica.Receive(roster, world, now)) return;
        protectedCharacters.Clear();
        presentations.Clear();
        foreach (var state in roster.states)
        {
            // A token that is already suppressed does not regain protection from a new roster.
            if (state.adminOnly && !suppressed.Contains(state.token))
                protectedCharacters[
                    new ZDOID(state.characterOwner, state.characterObject)] = state.token;
            presentations[new ZDOID(state.characterOwner, state.characterObject)] =
                state.Copy();
            if (state.bodyObject != 0)
                presentations[new ZDOID(state.bodyOwner, state.bodyObject)] =
                    state.Copy();
        }
        // This TTL covers a missed next roster without reviving state after a
        // service refuses or withdraws it.
        protectionExpires = now + 45;
        nextScan = 0;
    }

    /// <summary>
    /// True only inside the protection window and only for characters of admin-only states.
    /// </summary>
    internal static bool IsProtected(Player player) => player &&
        Time.realtimeSinceStartupAsDouble < protectionExpires &&
        protectedCharacters.ContainsKey(player.GetZDOID());

    /// <summary>
    /// Reads the replica directly, so unlike ForCharacter it ignores suppression and the protection
    /// window.
    /// </summary>
    internal static CostumeState LocalCostume()
    {
        if (!Player.m_localPlayer) return null;
        var character = Player.m_localPlayer.GetZDOID();
        var now = Time.realtimeSinceStartupAsDouble;
        return replica.Active(now).FirstOrDefault(state =>
            state.characterOwner == character.UserID
            && state.characterObject == character.ID);
    }

    /// <summary>
    /// A body ZDOID matches too, because presentations stores the state under both ids.
    /// </summary>
    internal static CostumeState ForCharacter(Character character)
    {
        if (!character) return null;
        return Time.realtimeSinceStartupAsDouble < protectionExpires
            && presentations.TryGetValue(character.GetZDOID(), out var state)
            && !suppressed.Contains(state.token)
        ? state : null;
    }

    internal static Player CostumePlayer(CostumeState state) => state == null ? null :
        Player.GetAllPlayers().FirstOrDefault(player => player &&
        player.GetZDOID().UserID == state.characterOwner &&
        player.GetZDOID().ID == state.characterObject);

    /// <summary>
    /// Uses the avatar's ViewHeight while a costume is worn, the game height otherwise, and 0 for a
    /// null player.
    /// </summary>
    internal static float Height(Player player) =>
        player && avatars.TryGetValue(player, out var avatar) && avatar ? avatar.ViewHeight
        : (player ? player.GetHeight() : 0f);

    /// <summary>
    /// Runs at most every 0.25 s: it syncs creature control, prunes suppression, works out which
    /// players should wear which state, then removes stale avatars and adds missing ones.
    /// </summary>
    internal static void Tick(Plugin plugin)
    {
        var now = Time.realtimeSinceStartupAsDouble;
        if (now < nextScan) return;
        nextScan = now + 0.25;
        var states = replica.Active(now);
        var localState = LocalCostume();
        var token = localState != null && localState.costume.controlCreature
            ? localState.token : "";
        if (controlToken != token)
        {
            CreatureCostumeControl.Stop();
            BirdCostumeControl.Stop();
            controlToken = token;
        }
        BirdCostumeControl.Tick(plugin, localState);
        CreatureCostumeControl.Tick(plugin, localState);
        // The lambda parameter hides the local token here; this prunes suppressed tokens whose
        // state is gone.
        suppressed.RemoveWhere(token =>
            !states.Any(state => state.token == token));

        var wanted = new Dictionary<Player, CostumeState>();
        if (Player.m_localPlayer)
            foreach (var player in Player.GetAllPlayers())
            {
                if (!player || !player.gameObject.activeInHierarchy) continue;
                var character = player.GetZDOID();
                var state = states.FirstOrDefault(item =>
                    item.characterOwner == character.UserID &&
                    item.characterObject == character.ID &&
                    !suppressed.Contains(item.token));
                if (state == null) continue;
                AdminPrivacyClient.TrackBody(player, state);
                // A creature costume whose body has not loaded is skipped without being
                // suppressed, so it is tried again on the next tick.
                if (state.costume.controlCreature
                    && !CostumeBody.FindRoot(state)) continue;
                // A dead wearer gets its token suppressed instead of an avatar, which also sends a
                // removal request for the local player.
                if (player.IsDead()) Suppress(player, state.token, plugin);
                else wanted[player] = state;
            }

        // Iterates a snapshot because Remove changes the dictionary. A player destroyed, not
        // Ready, no longer wanted, or with a changed token loses its avatar, and the loop below
        // rebuilds it in the same tick.
        foreach (var pair in avatars.ToArray())
        {
            if (!pair.Key || !pair.Value || !pair.Value.Ready ||
                !wanted.TryGetValue(pair.Key, out var state) ||
                pair.Value.Token != state.token) Remove(pair.Key, pair.Value);
        }
        foreach (var pair in wanted)
        {
            if (avatars.ContainsKey(pair.Key)) continue;
            CostumeAvatar avatar = null;
            try
            {
                avatar = pair.Key.gameObject.AddComponent<CostumeAvatar>();
                avatar.Wear(pair.Key, pair.Value);
                avatars.Add(pair.Key, avatar);
            }
            catch (Exception exception)
            {
                if (avatar) { avatar.Restore(); UnityEngine.Object.Destroy(avatar); }
                Suppress(pair.Key, pair.Value.token, plugin);
                plugin.LogWarning("Costume " + pair.Value.costume.prefab +
                    " could not be displayed: " + exception.Message);
                if (pair.Key == Player.m_localPlayer)
                    plugin.Status = "Costume unavailable: " + exception.Message +
                        " Your normal appearance has been kept.";
            }
        }
    }

    private static void Remove(Player player, CostumeAvatar avatar)
    {
        if (avatar) { avatar.Restore(); UnityEngine.Object.Destroy(avatar); }
        avatars.Remove(player);
    }

    /// <summary>
    /// HashSet.Add returns false for a known token, so protection removal and the server request
    /// happen once per token. Only the local player's own costume sends costumeRemove.
    /// </summary>
    private static void Suppress(Player player, string token, Plugin plugin)
    {
        if (!suppressed.Add(token)) return;
        if (player) protectedCharacters.Remove(player.GetZDOID());
        if (player == Player.m_localPlayer && plugin && ZNet.instance)
        {
            try
            {
                plugin.Net.Request(new Packet
                { op = "costumeRemove", token = token });
            }
            catch (Exception exception)
            {
                plugin.LogWarning("Costume removal will be reconciled by the server: " +
                    exception.Message);
            }
        }
    }

    internal static void RenderingFailed(Player player, string token)
    {
        if (token != "") Suppress(player, token, Plugin.Instance);
    }

    /// <summary>
    /// The token is read before Remove, because Restore sets Token to empty.
    /// </summary>
    internal static void PlayerDied(Player player)
    {
        if (!player || !avatars.TryGetValue(player, out var avatar)) return;
        var token = avatar ? avatar.Token : "";
        Remove(player, avatar);
        if (token != "") Suppress(player, token, Plugin.Instance);
    }

    /// <summary>
    /// Returns every table, timer and travel field to its starting value, and restores each avatar
    /// before destroying it.
    /// </summary>
    internal static void Reset()
    {
        CreatureCostumeControl.Stop();
        BirdCostumeControl.Stop();
        foreach (var avatar in avatars.Values)
            if (avatar) { avatar.Restore(); UnityEngine.Object.Destroy(avatar); }
        avatars.Clear();
        suppressed.Clear();
        replica.Clear();
        protectedCharacters.Clear();
        presentations.Clear();
        protectionExpires = 0;
        controlToken = "";
        TravelInProgress = false;
        travelPlayer = null;
        travelTransport = null;
        nextScan = 0;
    }

    internal static float CameraHeight() => Player.m_localPlayer &&
        avatars.TryGetValue(Player.m_localPlayer, out var avatar) && avatar ? avatar.ViewHeight : 0f;
}

/// <summary>
/// The high execution order makes this LateUpdate run after scripts with a lower order, so hiding
/// is applied late in the frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class CostumeAvatar : MonoBehaviour
{
    internal string Token { get; private set; } = "";
    private Player player;
    private CostumeModel model;
    private Character controlledBody;
    private GameObject controlledRoot;
    private CostumeDefinition definition;
    /// <summary>
    /// Renderers this avatar holds hidden through RendererSuppression; each one is released in
    /// Restore or once it is destroyed.
    /// </summary>
    private readonly HashSet<Renderer> hiddenRenderers = new();
    private readonly List<Renderer> rendererScan = new();
    private readonly List<Renderer> removedRenderers = new();
    private float nextRendererScan;
    private bool visible = true;
    private Vector3 previousPosition;
    /// <summary>
    /// Reflection handle for Character.m_lodVisible; Wear reads it to start with the player's
    /// current visibility.
    /// </summary>
    private static readonly System.Reflection.FieldInfo LodVisible =
        HarmonyLib.AccessTools.Field(typeof(Character), "m_lodVisible");

    /// <summary>
    /// Ready is true when the player exists and either a creature root or a built model root
    /// exists. It is false after Restore.
    /// </summary>
    internal bool Ready => player && (controlledRoot || model != null && model.Root);

    /// <summary>
    /// A controlled body of height 2 at scale y 1.5 gives 3, clamped to 0.2–60. A root without a
    /// Character at scale y 4 gives 2, clamped to 0.2–5. A model of view height 1.8 with offset 0.2
    /// and multiplier 1 gives 2.
    /// </summary>
    internal float ViewHeight => controlledBody
        ? Mathf.Clamp(controlledBody.GetHeight() * controlledBody.transform.localScale.y,
            0.2f, 60f)
        : controlledRoot
        ? Mathf.Clamp(controlledRoot.transform.localScale.y * 0.5f, 0.2f, 5f)
        : ((model?.ViewHeight ?? 0) + (definition?.offset.y ?? 0)) *
            PlayerSizeClient.Multiplier(player);

    /// <summary>
    /// Throws when a creature body has not loaded, and Tick catches this. Other costumes build a
    /// model from the prefab, passing whether the source starts with "propHunt:".
    /// </summary>
    internal void Wear(Player target, CostumeState state)
    {
        player = target;
        definition = state.costume.Copy();
        if (definition.controlCreature)
        {
            controlledRoot = CostumeBody.FindRoot(state);
            if (!controlledRoot) throw new InvalidOperationException(
                "Creature body is not loaded yet.");
            controlledBody = controlledRoot.GetComponent<Character>();
            CostumeBody.Configure(controlledBody);
        }
        else
        {
            model = CostumeModel.Build(
                CostumeModel.FindPrefab(definition.prefab), player.transform, definition,
                state.source.StartsWith("propHunt:", StringComparison.Ordinal));
        }
        Token = state.token;
        previousPosition = player.transform.position;
        // Visible defaults to true when the field is missing or its value is not a bool.
        visible = LodVisible?.GetValue(player) is not bool value || value;
        HidePlayerRenderers();
        SetVisible(visible);
    }

    /// <summary>
    /// Rescans the player's renderers, inactive ones included, at most every 0.25 s of unscaled
    /// time, but applies Hold to the held set on every call.
    /// </summary>
    private void HidePlayerRenderers()
    {
        if (!Ready) return;
        if (Time.unscaledTime >= nextRendererScan)
        {
            nextRendererScan = Time.unscaledTime + .25f;
            rendererScan.Clear();
            player.GetComponentsInChildren(true, rendererScan);
            foreach (var renderer in rendererScan)
            {
                if (!renderer) continue;
                // Renderers under the costume model root are skipped so the costume itself stays
                // visible.
                if (!(model != null &&
                      renderer.transform.IsChildOf(model.Root.transform)) &&
                    !hiddenRenderers.Contains(renderer))
                    hiddenRenderers.Add(renderer);
            }
            // Drop renderers that have been destroyed since the last scan.
            foreach (var renderer in hiddenRenderers) if (!renderer) removedRenderers.Add(renderer);
            foreach (var renderer in removedRenderers)
            {
                RendererSuppression.Release(renderer, this);
                hiddenRenderers.Remove(renderer);
            }
            removedRenderers.Clear();
        }
        foreach (var renderer in hiddenRenderers)
            RendererSuppression.Hold(renderer, this);
    }

    /// <summary>
    /// The model is active only when asked to be visible, the player is alive, and the player's
    /// visual is missing or active in the hierarchy.
    /// </summary>
    internal void SetVisible(bool value)
    {
        visible = value;
        if (model != null && model.Root)
            model.Root.SetActive(value && player && !player.IsDead() &&
                (!player.GetVisual() || player.GetVisual().activeInHierarchy));
    }

    private void LateUpdate()
    {
        if (!Ready) return;
        // A dead player triggers Restore here; Ready then becomes false and Tick removes the
        // component.
        if (player.IsDead()) { Restore(); return; }
        try
        {
            // Another plugin may re-enable the original renderers after Harmony's
            // postfix. Re-apply every frame so only the costume remains visible.
            HidePlayerRenderers();
            SetVisible(visible);
            var delta = Time.deltaTime;
            // Only horizontal movement counts. A move of 0.05 m over 0.01 s gives speed 5, while a
            // jump of 10 m or more (sqrMagnitude of at least 100) gives 0, so a teleport does not
            // spike the animation.
            var movement = player.transform.position - previousPosition;
            previousPosition = player.transform.position;
            movement.y = 0;
            var speed = delta > 0.0001f && movement.sqrMagnitude < 100f
                ? movement.magnitude / delta : 0;
            model?.Animate(delta, speed, definition.animate);
        }
        catch (Exception exception)
        {
            // The token is kept before Restore clears it, so the failure still suppresses the
            // right costume.
            var failedToken = Token;
            Restore();
            CostumeClient.RenderingFailed(player, failedToken);
            Plugin.Instance?.LogWarning("Costume rendering stopped; normal appearance restored: " + exception.Message);
        }
    }

    /// <summary>
    /// Can run more than once, since OnDisable and OnDestroy both call it; later calls find empty
    /// sets and a null model.
    /// </summary>
    internal void Restore()
    {
        foreach (var renderer in hiddenRenderers)
            RendererSuppression.Release(renderer, this);
        hiddenRenderers.Clear(); rendererScan.Clear(); removedRenderers.Clear();
        model?.Dispose(); model = null; controlledBody = null; controlledRoot = null; Token = "";
    }
    private void OnDisable() => Restore();
    private void OnDestroy() => Restore();
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.SetVisible))]
internal static class CostumeVisibility
{
    /// <summary>
    /// Passes the game's visibility changes to the avatar, so the model follows the player's
    /// visibility.
    /// </summary>
    private static void Postfix(Character __instance, bool visible)
    {
        if (__instance is Player player)
            player.GetComponent<CostumeAvatar>()?.SetVisible(visible);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class CostumeDeath
{
    /// <summary>
    /// High priority makes this prefix run ahead of lower-priority death prefixes, removing the
    /// avatar at the start of death handling.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
    private static void Prefix(Player __instance) => CostumeClient.PlayerDied(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
internal static class CostumeHud
{
    /// <summary>
    /// For a costumed character it skips the original method and reports false, so the standard
    /// enemy HUD is not shown.
    /// </summary>
    private static bool Prefix(Character c, ref bool __result)
    {
        if (CostumeClient.ForCharacter(c) == null) return true;
        __result = false;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
internal static class CostumeHoverName
{
    /// <summary>
    /// A costumed player's hover name becomes the costume prefab's display name, or empty when
    /// hideBar is set.
    /// </summary>
    private static void Postfix(Player __instance, ref string __result)
    {
        var state = CostumeClient.ForCharacter(__instance);
        if (state != null) __result = state.costume.hideBar
            ? "" : CostumeNpcHuds.Name(state.costume.prefab);
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.LateUpdate))]
internal static class CostumeHudRefresh
{
    /// <summary>
    /// Each frame removes the standard HUD for costumed players and their creature bodies before
    /// EnemyHud updates.
    /// </summary>
    private static void Prefix(EnemyHud __instance)
    {
        foreach (var player in Player.GetAllPlayers())
            if (CostumeClient.ForCharacter(player) != null)
            {
                __instance.RemoveCharacterHud(player);
                var body = CostumeBody.Find(CostumeClient.ForCharacter(player));
                if (body) __instance.RemoveCharacterHud(body);
            }
    }

    /// <summary>
    /// Adds the bar manager to the HUD object the first time it is needed, then refreshes it every
    /// frame.
    /// </summary>
    private static void Postfix(EnemyHud __instance)
    {
        var manager = __instance.GetComponent<CostumeNpcHuds>();
        if (!manager) manager = __instance.gameObject.AddComponent<CostumeNpcHuds>();
        manager.Refresh(__instance);
    }
}

internal sealed class CostumeNpcHuds : MonoBehaviour
{
    private sealed class Bar
    {
        internal GameObject root;
        internal TMPro.TextMeshProUGUI name;
        internal GuiBar fast;
        internal GuiBar slow;
    }
    /// <summary>
    /// Bars made for costumed players, each a copy of the enemy HUD template.
    /// </summary>
    private readonly Dictionary<Player, Bar> bars = new();
    /// <summary>
    /// Players refreshed during the current pass; bars for anyone not in it are destroyed at the
    /// end.
    /// </summary>
    private readonly HashSet<Player> seen = new();

    /// <summary>
    /// Prefers the Character name, then the ItemDrop item name, then the raw prefab name, and
    /// localizes it when Localization exists.
    /// </summary>
    internal static string Name(string prefabName)
    {
        var prefab = CostumeModel.FindPrefab(prefabName);
        var character = prefab ? prefab.GetComponent<Character>() : null;
        var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        var name = character ? character.m_name
            : item ? item.m_itemData.m_shared.m_name : prefabName;
        return Localization.instance == null ? name
            : Localization.instance.Localize(name);
    }

    internal void Refresh(EnemyHud hud)
    {
        seen.Clear();
        var camera = Utils.GetMainCamera();
        var local = Player.m_localPlayer;
        foreach (var player in Player.GetAllPlayers())
        {
            if (!player) continue;
            var state = CostumeClient.ForCharacter(player);
            if (state == null || state.costume.hideBar || player.IsDead() ||
                AdminPrivacyClient.Hidden(player)) continue;
            seen.Add(player);
            if (!bars.TryGetValue(player, out var bar))
            {
                // If the template has no Name text component, the player is skipped and gets no
                // bar.
                if (!hud.m_baseHud || !hud.m_hudRoot ||
                    !hud.m_baseHud.transform.Find("Name")?.GetComponent<TMPro.TextMeshProUGUI>())
                    continue;
                bar = Create(hud);
                bars[player] = bar;
            }
            // A bar shows only with a camera and local player, while the HUD is not hidden by the
            // user, and within m_maxShowDistance (compared as squares).
            var visible = camera && local && !Hud.IsUserHidden() &&
                (player.transform.position - local.transform.position).sqrMagnitude < hud.m_maxShowDistance * hud.m_maxShowDistance;
            if (visible)
            {
                // The bar sits 0.3 above the costume height; points behind the camera or off
                // screen hide it.
                var point = Utils.WorldToScreenPointScaled(camera,
                    player.transform.position + Vector3.up *
                    (CostumeClient.Height(player) + .3f));
                visible = point.z > 0 && point.x >= 0 && point.x <= Screen.width &&
                    point.y >= 0 && point.y <= Screen.height;
                bar.root.transform.position = point;
            }
            bar.name.text = Name(state.costume.prefab);
            bar.root.SetActive(visible);
            if (visible)
            {
                var fraction = player.GetHealthPercentage();
                if (bar.fast) bar.fast.SetValue(fraction);
                if (bar.slow) bar.slow.SetValue(fraction);
            }
        }
        // Iterates a snapshot so entries can be removed; a destroyed player or one not seen this
        // pass loses its bar.
        foreach (var pair in bars.ToArray())
            if (!pair.Key || !seen.Contains(pair.Key))
            {
                if (pair.Value.root) Destroy(pair.Value.root);
                bars.Remove(pair.Key);
            }
    }

    private static Bar Create(EnemyHud hud)
    {
        // The clone keeps the template's layout but is renamed so it can be told apart.
        var root = Instantiate(hud.m_baseHud, hud.m_hudRoot.transform);
        root.name = "WeaverEditor.CostumeNpcHud";

        // Hide level and alert markers; leave health plus a plain name.
        foreach (var path in new[] { "level_2", "level_3", "Alerted", "Aware",
            "Health/health_fast_friendly" })
            root.transform.Find(path)?.gameObject.SetActive(false);

        return new Bar
        {
            root = root,
            name = root.transform.Find("Name").GetComponent<TMPro.TextMeshProUGUI>(),
            fast = root.transform.Find("Health/health_fast")
                ?.GetComponent<GuiBar>(),
            slow = root.transform.Find("Health/health_slow")
                ?.GetComponent<GuiBar>()
        };
    }

    /// <summary>
    /// Destroys every bar root this manager created.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var bar in bars.Values)
            if (bar.root) Destroy(bar.root);
        bars.Clear();
    }
}
