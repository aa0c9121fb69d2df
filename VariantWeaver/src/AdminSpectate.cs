/*
 * Runs an admin spectator camera on the client. It asks the server to spectate a chosen peer,
 * validates the server's target packets against the pending request, and then parks the local
 * player: frozen, in god and ghost mode, with its physics disabled. A camera rig then orbits the
 * streamed target position. While this runs, Harmony patches redirect the network reference
 * position to the target and keep the parked player's ZDOs loaded. Every exit path funnels into
 * Finish, which restores the saved player state and normally tells the server to stop the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver
{
    internal sealed class AdminSpectateClient : MonoBehaviour
    {
        /// <summary>
        /// The single component attached to the plugin's GameObject; the static API reads all state
        /// through it.
        /// </summary>
        private static AdminSpectateClient instance;
        private Plugin plugin;
        /// <summary>
        /// Empty means no request is waiting; otherwise it holds the token sent with spectateStart
        /// until a reply or the 20 second timeout.
        /// </summary>
        private string pendingToken = "";
        private long pendingPeer;
        private string pendingAccount = "";
        private float pendingAt;
        private float lastUpdate;
        private float startedAt;
        /// <summary>
        /// Non-null together with rig while a session runs; Finish clears both first.
        /// </summary>
        private SpectateTarget target;
        private SceneCameraRig rig;
        private ZNet net;
        /// <summary>
        /// Reference position from before spectating, put back by Finish.
        /// </summary>
        private Vector3 oldReference;
        private Vector3 focus;
        /// <summary>
        /// Last position received from the server for the target; it is substituted for the
        /// reference position while Active.
        /// </summary>
        private Vector3 streamingPosition;
        private bool targetLoaded;
        private float yaw;
        private float pitch;
        private float distance = 5f;
        private Player player;
        private ZDO playerZdo;
        private Rigidbody body;
        private PlayerController controls;
        /// <summary>
        /// ZDOs of colliders under and around the parked player, at most 16, kept near by
        /// RetainPlayer.
        /// </summary>
        private readonly List<ZDO> support = new List<ZDO>();
        /// <summary>
        /// The old* fields snapshot the local player and its body in Begin, so Finish can undo the
        /// freeze.
        /// </summary>
        private bool oldPlayerEnabled;
        private bool oldControlsEnabled;
        private bool oldKinematic;
        private bool oldCollisions;
        private bool oldGod;
        private bool oldGhost;
        private Vector3 oldVelocity;
        private Vector3 oldAngularVelocity;
        private GUIStyle overlayStyle;
        private GUIStyle overlaySource;
        /// <summary>
        /// May be null if the field is not found; Begin then records oldGod as false.
        /// </summary>
        private static readonly FieldInfo nativeGod = AccessTools.Field(typeof(Player), "m_godMode");
        /// <summary>
        /// Layers the camera collides with; also used to find support colliders under the parked
        /// player.
        /// </summary>
        private static readonly int cameraMask = LayerMask.GetMask(
            "terrain",
            "static_solid",
            "piece",
            "Default");
        internal static bool Active
        {
            get { return instance && instance.rig != null && instance.target != null; }
        }

        /// <summary>
        /// True only for the player captured in Begin, on the same ZNet instance, with a ready rig,
        /// spectate permission and a server update within the last 20 seconds.
        /// </summary>
        internal static bool Protects(Player player)
        {
            return Active && player && player == Player.m_localPlayer
                && player == instance.player && instance.net == ZNet.instance
                && instance.rig.Ready
                && instance.plugin && instance.plugin.Can("players.spectate")
                && Time.unscaledTime - instance.lastUpdate <= 20.0;
        }
        internal static bool Pending
        {
            get { return instance && instance.pendingToken != ""; }
        }
        /// <summary>
        /// While active this returns the running session's token; otherwise it returns the pending
        /// token, or an empty string.
        /// </summary>
        internal static string SessionToken
        {
            get
            {
                if (!instance) return "";
                return instance.target != null
                    ? instance.target.session
                    : instance.pendingToken;
            }
        }
        internal static string TargetName
        {
            get { return Active ? instance.target.name : ""; }
        }

        /// <summary>
        /// Creates the component on first use and always refreshes the plugin reference.
        /// </summary>
        private static AdminSpectateClient Ensure(Plugin plugin)
        {
            if (!instance)
                instance = plugin.gameObject.AddComponent<AdminSpectateClient>();
            instance.plugin = plugin;
            return instance;
        }
        /// <summary>
        /// Starts a request only; the camera begins when a matching spectateStart reply arrives in
        /// Receive.
        /// </summary>
        internal static void Start(
            Plugin plugin,
            long targetPeer,
            string account)
        {
            if (!plugin.Can("players.spectate"))
            {
                plugin.Status =
                    "Spectating requires server admin permission.";
                return;
            }
            AdminSpectateClient controller = Ensure(plugin);
            // Ends any current session or pending request first, which notifies the server with
            // the old token.
            controller.Finish(false);
            controller.pendingToken = Id.New();
            controller.pendingAccount =
                PlayerProfiles.CanonicalAccount(account);
            controller.pendingPeer = targetPeer;
            controller.pendingAt = Time.unscaledTime;
            plugin.Status = "Checking the selected player…";
            // If sending fails, the pending token is cleared so Pending does not stay true until
            // the timeout, and the error propagates to the caller.
            try
            {
                plugin.Net.Request(new Packet
                {
                    op = "spectateStart",
                    peer = targetPeer,
                    id = controller.pendingAccount,
                    token = controller.pendingToken
                });
            }
            catch
            {
                controller.pendingToken = "";
                throw;
            }
        }

        /// <summary>
        /// Returns false for ops it does not handle, so the caller can route them elsewhere; any
        /// spectate op is consumed even when it is ignored.
        /// </summary>
        internal static bool Receive(Plugin plugin, Packet packet)
        {
            if (packet.op != "spectateStart"
                && packet.op != "spectateUpdate"
                && packet.op != "spectateStopped") return false;
            // With no controller there is no session to end, so only a stop message is surfaced as
            // status.
            if (!instance)
            {
                if (packet.op == "spectateStopped")
                    plugin.SetStatus(
                        packet.text,
                        packet.textPresented
                            || packet.authoredText);
                return true;
            }
            AdminSpectateClient controller = instance;
            if (packet.op == "spectateStopped")
            {
                // A stop carrying the pending token is the server rejecting the request; no client
                // state beyond the token needs undoing.
                if (packet.token == controller.pendingToken
                    && controller.pendingToken != "")
                {
                    controller.pendingToken = "";
                    plugin.SetStatus(
                        packet.text,
                        packet.textPresented || packet.authoredText);
                }
                else if (packet.token == controller.target?.session)
                {
                    controller.Finish(true, false);
                    plugin.SetStatus(
                        packet.text,
                        packet.textPresented || packet.authoredText);
                }
                return true;
            }
            try
            {
                // Payloads over 4096 characters are rejected before parsing.
                if (packet.json == null || packet.json.Length > 4096)
                    throw new InvalidOperationException(
                        "Invalid spectate target.");
                SpectateTarget next =
                    Transport.Parse<SpectateTarget>(packet.json);
                string world = ZNet.instance
                    ? ZNet.instance.GetWorldUID().ToString(
                        CultureInfo.InvariantCulture)
                    : "";
                // The target must pass the rules check for this world, and the packet token must
                // equal the session inside the payload.
                if (!SpectateRules.ValidTarget(next, world)
                    || packet.token != next.session)
                    throw new InvalidOperationException(
                        "The spectate target belongs to another session "
                        + "or world.");
                if (packet.op == "spectateStart")
                {
                    // A reply that does not match the request still in flight (token, peer and
                    // canonical account) is declined back to the server without touching local
                    // state.
                    if (controller.pendingToken != next.session
                        || controller.pendingPeer != next.peer
                        || controller.pendingAccount != next.account)
                    {
                        plugin.Net.Request(new Packet
                        {
                            op = "spectateStop",
                            token = next.session
                        });
                        return true;
                    }
                    // Begin throws if the player cannot spectate; the catch below then ends the
                    // request and reports the reason.
                    controller.Begin(next);
                    controller.pendingToken = "";
                    controller.pendingAccount = "";
                }
                else if (controller.target != null
                    && SpectateRules.SamePlayer(controller.target, next))
                {
                    controller.target = next;
                    controller.streamingPosition =
                        Plugin.Unity(next.position);
                    controller.lastUpdate = Time.unscaledTime;
                }
            }
            catch (Exception error)
            {
                controller.Finish(true);
                plugin.Status = "Spectating stopped: "
                    + error.GetBaseException().Message;
            }
            return true;
        }

        /// <summary>
        /// Refuses while another camera mode, placement or world selection, a creature-controlling
        /// costume, or an unusual player state is active. It also refuses to spectate yourself.
        /// </summary>
        private void Begin(SpectateTarget next)
        {
            Player local = Player.m_localPlayer;
            if (!plugin.Can("players.spectate")
                || !local || local.IsDead()
                || local.IsTeleporting() || local.IsAttached()
                || !GameCamera.instance
                || GameCamera.InFreeFly() || SceneClient.CameraActive
                || SceneCameraPlacement.Active
                || plugin.UI.Placing
                || plugin.UI.WorldSelectionActive
                || CreatureCostumeControl.Controls(local)
                || BirdCostumeControl.Controls(local)
                || (CostumeClient.LocalCostume()?.costume.controlCreature
                    ?? false))
                throw new InvalidOperationException(
                    "Return to normal play before spectating.");
            ZNetView local_view = local.GetComponent<ZNetView>();
            Rigidbody body = local.GetComponent<Rigidbody>();
            if (!local_view || !local_view.IsValid() || !body
                || next.character == local.GetPlayerID())
                throw new InvalidOperationException(
                    "Select another connected player to spectate.");
            target = next;
            player = local;
            playerZdo = local_view.GetZDO();
            this.body = body;
            controls = local.GetComponent<PlayerController>();
            net = ZNet.instance;
            oldReference = net.GetReferencePosition();
            oldPlayerEnabled = local.enabled;
            oldControlsEnabled = controls && controls.enabled;
            oldKinematic = body.isKinematic;
            oldCollisions = body.detectCollisions;
            oldVelocity = body.linearVelocity;
            oldAngularVelocity = body.angularVelocity;
            oldGod = nativeGod?.GetValue(local) is bool god && god;
            oldGhost = AdminPrivacyClient.NativeGhost(local);
            // Collects the ZDOs the parked player stands on: a 3 m ray down from 1 m above the
            // feet, then colliders within 1.5 m until 16 are held.
            support.Clear();
            if (Physics.Raycast(local.transform.position + Vector3.up,
                Vector3.down, out RaycastHit under, 3f, cameraMask))
                RememberSupport(under.collider);
            foreach (Collider collider in Physics.OverlapSphere(
                local.transform.position, 1.5f, cameraMask))
            {
                if (support.Count >= 16) break;
                RememberSupport(collider);
            }
            // The target is already set here, so a failure makes Finish(false) restore everything
            // captured above before rethrowing.
            try
            {
                rig = new SceneCameraRig();
                yaw = rig.Rotation.eulerAngles.y;
                pitch = 15f;
                distance = 5f;
                streamingPosition = Plugin.Unity(next.position);
                focus = streamingPosition + Vector3.up * 1.7f;
                startedAt = lastUpdate = Time.unscaledTime;
                // Zeroes all inputs before disabling the player, so no held movement carries over
                // while it is frozen.
                local.SetControls(Vector3.zero, false, false, false,
                    false, false, false, false, false, false, false,
                    false);
                local.SetMoveDir(Vector3.zero);
                local.SetGodMode(true);
                local.SetGhostMode(true);
                if (controls) controls.enabled = false;
                local.enabled = false;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                plugin.UI.Open = false;
                // A delta of 0 makes ApplyCamera snap the focus straight to the target rather than
                // easing in from the player's old spot.
                ApplyCamera(0f);
                plugin.Status = "Spectating " + next.name
                    + ". Esc returns to your player.";
            }
            catch
            {
                Finish(false);
                throw;
            }
        }

        private void LateUpdate()
        {
            CheckSession();
            if (rig == null) return;
            try
            {
                // Time.unscaledTime is constant within a frame, so an Escape press in the frame
                // Begin ran does not immediately end the session.
                if (Time.unscaledTime > startedAt
                    && Input.GetKeyDown(KeyCode.Escape))
                {
                    Stop(plugin);
                    return;
                }
                // Holding Alt frees the mouse for the overlay, so look and zoom input are paused.
                if (Application.isFocused
                    && !PointerHeld())
                {
                    // Yaw wraps into the range 0 to 360, pitch is clamped to -70..80 and distance
                    // to 2..20 m. For example, a distance of 5 with one wheel notch up becomes 3.
                    yaw = Mathf.Repeat(
                        yaw + Input.GetAxisRaw("Mouse X") * 2f, 360f);
                    pitch = Mathf.Clamp(
                        pitch - Input.GetAxisRaw("Mouse Y") * 2f,
                        -70f, 80f);
                    distance = Mathf.Clamp(
                        distance - Input.mouseScrollDelta.y * 2f,
                        2f, 20f);
                }
                ApplyCamera(Time.unscaledDeltaTime);
            }
            catch (Exception error)
            {
                Finish(true);
                plugin.Status = "Spectating stopped: "
                    + error.GetBaseException().Message;
            }
        }
        /// <summary>
        /// Lets the plugin run the timeout and validity checks from its own update, and refreshes
        /// the plugin reference.
        /// </summary>
        internal static void Tick(Plugin plugin)
        {
            if (!instance) return;
            instance.plugin = plugin;
            instance.CheckSession();
        }

        private void CheckSession()
        {
            // A pending request with no reply for 20 seconds is dropped; Finish also sends a stop
            // for its token.
            if (pendingToken != ""
                && Time.unscaledTime - pendingAt > 20.0)
            {
                Finish(false);
                plugin.Status = "The spectate request timed out. "
                    + "Refresh the player list and retry.";
            }
            if (rig == null) return;
            try
            {
                // Any change that makes spectating invalid ends it through Stop, which reopens the
                // UI. This includes a lost rig, a new ZNet, a changed or dead local player, lost
                // permission, other camera modes, creature costumes and 20 seconds without
                // updates.
                if (!rig.Ready || net != ZNet.instance
                    || !player || player != Player.m_localPlayer
                    || player.IsDead() || player.IsTeleporting()
                    || !plugin.Can("players.spectate")
                    || SceneClient.CameraActive
                    || SceneCameraPlacement.Active
                    || CreatureCostumeControl.Controls(player)
                    || BirdCostumeControl.Controls(player)
                    || (CostumeClient.LocalCostume()?.costume
                        .controlCreature ?? false)
                    || Time.unscaledTime - lastUpdate > 20.0)
                    Stop(plugin);
            }
            catch (Exception error)
            {
                Finish(true);
                plugin.Status = "Spectating stopped: "
                    + error.GetBaseException().Message;
            }
        }
        /// <summary>
        /// Uses the live remote Player only if its ZDO's player ID matches and it sits within 8 m
        /// of the streamed position (64 = 8 squared). Otherwise it aims 1.7 m above the streamed
        /// position.
        /// </summary>
        private void ApplyCamera(float delta)
        {
            streamingPosition = Plugin.Unity(target.position);
            Vector3 sight = streamingPosition + Vector3.up * 1.7f;
            targetLoaded = false;
            ZDO zdo = ZDOMan.instance?.GetZDO(new ZDOID(
                target.zdoUser, target.zdoId));
            if (zdo != null && zdo.IsValid()
                && zdo.GetLong(ZDOVars.s_playerID, 0L)
                    == target.character
                && (ZNetScene.instance
                    ? ZNetScene.instance.FindInstance(zdo)
                    : null) is ZNetView view && view
                && view.GetComponent<Player>() is Player remote
                && remote
                && (remote.transform.position - streamingPosition).sqrMagnitude
                    <= 64f)
            {
                // Throwing here ends the session through the catch in LateUpdate.
                if (remote.IsDead())
                    throw new InvalidOperationException(
                        "The spectated player died.");
                sight = remote.GetEyePoint();
                // The overlay reports the area as loaded only when the remote player was found and
                // its zone is loaded.
                targetLoaded = ZoneSystem.instance
                    && ZoneSystem.instance.IsZoneLoaded(
                        streamingPosition);
            }
            // Focus jumps when the sight point is over 50 m away (2500 = 50 squared) or when delta
            // is 0. Otherwise it eases with rate 10, and delta is capped at 0.1 s. For example,
            // 0.016 s gives a blend of about 0.15, and 0.5 s is capped to give about 0.63.
            focus = (sight - focus).sqrMagnitude > 2500f || delta <= 0f
                ? sight
                : Vector3.Lerp(focus, sight,
                    1f - Mathf.Exp(-10f * Mathf.Min(delta, 0.1f)));
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 offset = rotation * Vector3.back * distance;
            // A 0.2 m sphere cast pulls the camera in front of obstacles, but no closer than 0.5
            // m. For example, distance 5 with a hit at 3 m gives 2.8 m.
            if (Physics.SphereCast(focus, 0.2f, offset.normalized,
                out RaycastHit hit, distance, cameraMask))
                offset = offset.normalized
                    * Mathf.Max(0.5f, hit.distance - 0.2f);
            net.SetReferencePosition(streamingPosition);
            rig.Apply(focus + offset, rotation, rig.Fov);
            CaptureCursor();
        }
        /// <summary>
        /// Holding Alt frees and shows the cursor so the Stop button can be clicked; otherwise the
        /// rig locks it.
        /// </summary>
        internal static void CaptureCursor()
        {
            if (!Application.isFocused) return;
            if (PointerHeld())
            {
                ZCursor.LockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else SceneCameraRig.LockCursor();
        }
        private static bool PointerHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt)
                || Input.GetKey(KeyCode.RightAlt);
        }
        private void OnGUI()
        {
            if (!Active) return;
            plugin?.UI.DrawOverlay(DrawSpectateHint);
        }
        private void DrawSpectateHint()
        {
            // The style is rebuilt only when the skin's label style changes, so a new GUIStyle is
            // not made every OnGUI call.
            if (overlaySource != GUI.skin.label)
            {
                overlaySource = GUI.skin.label;
                overlayStyle = new GUIStyle(overlaySource)
                {
                    richText = false,
                    fontSize = 16,
                    wordWrap = true
                };
            }
            // The panel is at most 680 px wide with 12 px margins. For example, a 1920 px screen
            // gives 680, and a 500 px screen gives 476.
            float width = Mathf.Max(1, Mathf.Min(680, Screen.width - 24));
            string text = "Spectating " + target.name
                + (targetLoaded
                    ? "" : " · Loading the player's area…")
                + "\nMouse: look · Wheel: distance · Esc: return"
                + "\nHold Alt to use the Stop button.";
            // 116 px on the right are left clear for the 80 px Stop button and its padding.
            float textWidth = Mathf.Max(1f, width - 116f);
            float textHeight = overlayStyle.CalcHeight(
                new GUIContent(text), textWidth);
            Rect box = new Rect(
                (Screen.width - width) / 2f, 16f, width,
                Mathf.Max(82f, textHeight + 16f));
            GUI.Box(box, "");
            GUI.Label(new Rect(box.x + 12f, box.y + 8f, textWidth,
                box.height - 16f), text, overlayStyle);
            if (GUI.Button(new Rect(box.xMax - 92f, box.y + 12f, 80f,
                32f), "Stop"))
                Stop(plugin);
        }
        /// <summary>
        /// Returns without doing anything when there is no controller. Otherwise the UI reopens by
        /// default.
        /// </summary>
        internal static void Stop(Plugin plugin, bool reopen = true)
        {
            if (!instance) return;
            instance.Finish(reopen);
            if (plugin)
                plugin.Status = "Spectating stopped.";
        }
        /// <summary>
        /// Safe to call repeatedly: a second call finds no target, rig or token and restores
        /// nothing. notify=false is used when the server has already ended the session or during
        /// teardown.
        /// </summary>
        private void Finish(bool reopen, bool notify = true)
        {
            // The session and the restore flag are captured before clearing. Clearing target first
            // makes Active false, so the SetReferencePosition patch lets oldReference through
            // unchanged.
            string session = target?.session ?? pendingToken;
            bool restore = target != null;
            SceneCameraRig activeRig = rig;
            target = null;
            rig = null;
            pendingToken = "";
            pendingAccount = "";
            try
            {
                // The early return still runs the finally block, so pending-only requests reach
                // the stop notification below.
                if (activeRig == null) return;
                activeRig.Dispose();
            }
            finally
            {
                if (restore)
                {
                    if (body)
                    {
                        body.isKinematic = oldKinematic;
                        body.detectCollisions = oldCollisions;
                        // Saved velocities are written back only when the body was not kinematic
                        // before.
                        if (!oldKinematic)
                        {
                            body.linearVelocity = oldVelocity;
                            body.angularVelocity = oldAngularVelocity;
                        }
                    }
                    if (player)
                    {
                        player.SetGodMode(oldGod);
                        player.SetGhostMode(oldGhost);
                        player.enabled = oldPlayerEnabled;
                    }
                    if (controls) controls.enabled = oldControlsEnabled;
                    if (net && net == ZNet.instance)
                        net.SetReferencePosition(oldReference);
                    plugin?.UI.EndSceneInput(false);
                    if (reopen && plugin && Player.m_localPlayer)
                        plugin.UI.Open = true;
                }
                player = null;
                playerZdo = null;
                body = null;
                controls = null;
                support.Clear();
                // The stop request needs a session token and a live ZNet; if sending fails, the
                // status still reports the stop.
                if (notify && session != "" && plugin && ZNet.instance)
                {
                    try
                    {
                        plugin.Net.Request(new Packet
                        {
                            op = "spectateStop",
                            token = session
                        });
                    }
                    catch { plugin.Status = "Spectating stopped."; }
                }
            }
        }
        /// <summary>
        /// Adds the parked player's ZDO and the support ZDOs to the scene's near list, so
        /// RemoveObjects counts them as near while the reference position is elsewhere. Invalid
        /// entries and duplicates are skipped.
        /// </summary>
        internal static void RetainPlayer(List<ZDO> near)
        {
            ZDO anchor = Active ? instance.playerZdo : null;
            if (anchor != null && anchor.IsValid()
                && !near.Contains(anchor))
                near.Add(anchor);
            if (!Active) return;
            foreach (ZDO zdo in instance.support)
            {
                if (zdo.IsValid() && !near.Contains(zdo))
                    near.Add(zdo);
            }
        }
        private void RememberSupport(Collider collider)
        {
            ZNetView view = collider
                ? collider.GetComponentInParent<ZNetView>()
                : null;
            ZDO zdo = view ? view.GetZDO() : null;
            if (zdo != null && zdo != playerZdo && zdo.IsValid()
                && !support.Contains(zdo))
                support.Add(zdo);
        }
        /// <summary>
        /// Substitutes the target position only while active on the same ZNet instance as Begin.
        /// </summary>
        internal static Vector3 ReferencePosition(Vector3 original)
        {
            return Active && instance.net == ZNet.instance
                ? instance.streamingPosition
                : original;
        }
        /// <summary>
        /// Ends everything locally without notifying the server.
        /// </summary>
        internal static void Reset()
        {
            if (instance) instance.Finish(false, false);
        }
        private void OnDisable()
        {
            Finish(false, false);
        }
        /// <summary>
        /// Clears the static reference only if it still points at this component.
        /// </summary>
        private void OnDestroy()
        {
            Finish(false, false);
            if (instance == this) instance = null;
        }
    }
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetReferencePosition))]
    internal static class AdminSpectateReference
    {
        /// <summary>
        /// Priority.Last orders this prefix after other prefixes on the method, so its substitution
        /// is the value the original receives.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(ref Vector3 pos)
        {
            pos = AdminSpectateClient.ReferencePosition(pos);
        }
    }
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetReferencePosition))]
    internal static class AdminSpectateReadReference
    {
        /// <summary>
        /// Reads of the reference position report the spectated spot as well, keeping them
        /// consistent with the redirected writes.
        /// </summary>
        private static void Postfix(ref Vector3 __result)
        {
            __result = AdminSpectateClient.ReferencePosition(__result);
        }
    }
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    internal static class AdminSpectateKeepPlayer
    {
        private static void Prefix(List<ZDO> currentNearObjects)
        {
            AdminSpectateClient.RetainPlayer(currentNearObjects);
        }
    }
    /// <summary>
    /// On the server, a peer whose uid has an admin spectate reference reports that position
    /// instead of its own; other peers are unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ZNetPeer), nameof(ZNetPeer.GetRefPos))]
    internal static class AdminSpectatePeerReference
    {
        private static void Postfix(
            ZNetPeer __instance,
            ref Vector3 __result)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin?.IsServer == true
                && plugin.Server != null
                && plugin.Server.TryAdminSpectateReference(
                    __instance.m_uid,
                    out Vector3 position))
                __result = position;
        }
    }
}
