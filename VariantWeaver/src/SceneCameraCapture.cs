/*
 * Shows the camera points of a cue as 3D markers in the world, and lets the local player fly the
 * game camera to place new points. SceneCameraMarkers is one shared component on the plugin's
 * object. Each LateUpdate it grows a pool of marker objects to match the cue's point count, places
 * the visible ones and joins neighbouring visible markers with lines, and OnGUI labels them on
 * screen. SceneCameraPlacement starts through Begin and takes over the game camera through a
 * SceneCameraRig. It turns mouse and keys into camera motion each frame and passes each placed
 * CameraPoint to a caller callback until Escape or a failed check calls Finish. The rig records
 * camera, field of view and cursor state and restores them on Dispose, while CinematicHud keeps
 * screen-space canvases off in between and puts back their recorded enabled state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    internal sealed class SceneCameraMarkers : MonoBehaviour
    {
        /// <summary>
        /// Shared by Ensure and Reset; OnDestroy clears it only when it still points at this
        /// component.
        /// </summary>
        private static SceneCameraMarkers instance;
        private Plugin plugin;
        /// <summary>
        /// Pooled marker objects: entry i shows cue.points[i]. The pool only grows in LateUpdate
        /// and is emptied by Reset or OnDestroy; entries past the current point count stay hidden.
        /// </summary>
        private readonly List<GameObject> markers = new List<GameObject>();
        /// <summary>
        /// Pooled path lines: entry i joins marker i to marker i + 1.
        /// </summary>
        private readonly List<LineRenderer> connections = new List<LineRenderer>();
        /// <summary>
        /// Created together in EnsureMaterials; a non-null body is the check that all three exist.
        /// </summary>
        private Material body;
        private Material lens;
        private Material arrow;

        /// <summary>
        /// Cached label style, rebuilt whenever GUI.skin.box is a different object from
        /// labelSource.
        /// </summary>
        private GUIStyle label;
        private GUIStyle labelSource;

        /// <summary>
        /// Adds the component on the first call, or again after it was destroyed (Unity's null
        /// check), and always rebinds plugin.
        /// </summary>
        internal static void Ensure(Plugin plugin)
        {
            if (!instance) instance = plugin.gameObject.AddComponent<SceneCameraMarkers>();
            instance.plugin = plugin;
        }

        private void LateUpdate()
        {
            CameraCue cue = plugin?.UI.MarkerCameraCue;
            // With no cue, no living local player, a running scene camera or no network instance,
            // every pooled object is deactivated but kept for reuse.
            if (cue == null || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || SceneClient.CameraActive || !ZNet.instance)
            {
                foreach (GameObject marker in markers)
                    if (marker) marker.SetActive(false);
                foreach (LineRenderer line in connections)
                    if (line) line.gameObject.SetActive(false);
                return;
            }

            EnsureMaterials();
            // When no shader was found the materials stay null and nothing is drawn;
            // EnsureMaterials tries again next frame.
            if (!body) return;
            while (markers.Count < cue.points.Count) markers.Add(CreateMarker());
            // Walks the whole pool so markers left over from a longer earlier cue are switched
            // off.
            for (int index = 0; index < markers.Count; index++)
            {
                bool visible = index < cue.points.Count;
                if (visible)
                {
                    CameraPoint value = cue.points[index];
                    Vector3 position = Plugin.Unity(value.position);
                    // A point is shown only if the UI filter allows it, its position and rotation
                    // are finite and it lies within 500 m of the player.
                    visible = plugin.UI.CameraMarkerVisible(cue, value) &&
                        value.position.Finite &&
                        value.rotation.Finite &&
                        Vector3.Distance(Player.m_localPlayer.transform.position, position) <= 500f;
                    // During placement, a marker within 0.8 m of the flying game camera is hidden,
                    // so the marker at the camera's own spot is not drawn.
                    if (visible && SceneCameraPlacement.Active && GameCamera.instance &&
                        Vector3.Distance(GameCamera.instance.transform.position, position) < 0.8f)
                        visible = false;
                    if (visible)
                    {
                        markers[index].transform.SetPositionAndRotation(position, Quaternion.Euler(Plugin.Unity(value.rotation)));
                    }
                }
                markers[index].SetActive(visible);
            }
            // Must run after the markers' active states are set, because line visibility reads
            // activeSelf.
            UpdateConnections(cue);
        }

        private void UpdateConnections(CameraCue cue)
        {
            // One line per pair of neighbours, never negative: 4 points need 3 lines, 0 or 1 point
            // need none.
            int required = Math.Max(0, cue.points.Count - 1);
            while (connections.Count < required)
            {
                // Layer 2 is Unity's Ignore Raycast layer. HideAndDontSave keeps the object out of
                // the hierarchy and out of scene unloads, which is why Reset and OnDestroy destroy
                // these objects explicitly.
                GameObject owner = new GameObject("WeaverEditor camera path")
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    layer = 2
                };
                owner.transform.SetParent(transform, false);
                LineRenderer line = owner.AddComponent<LineRenderer>();
                // arrow already exists here, since LateUpdate returns before this call when the
                // materials are missing.
                line.sharedMaterial = arrow;
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.startWidth = line.endWidth = 0.025f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                connections.Add(line);
            }
            for (int index = 0; index < connections.Count; index++)
            {
                bool visible = index + 1 < cue.points.Count &&
                    markers[index].activeSelf && markers[index + 1].activeSelf;
                connections[index].gameObject.SetActive(visible);
                if (visible)
                    connections[index].SetPositions(new[]
                    {
                        Plugin.Unity(cue.points[index].position),
                        Plugin.Unity(cue.points[index + 1].position)
                    });
            }
        }

        private void EnsureMaterials()
        {
            if (body) return;
            // Falls back to a second built-in shader; without either no materials are made.
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            if (!shader) return;
            body = new Material(shader) { color = new Color(0.24f, 0.25f, 0.28f), hideFlags = HideFlags.HideAndDontSave };
            lens = new Material(shader) { color = new Color(0.4f, 0.83f, 0.95f), hideFlags = HideFlags.HideAndDontSave };
            arrow = new Material(shader) { color = new Color(1f, 0.72f, 0.18f), hideFlags = HideFlags.HideAndDontSave };
        }

        /// <summary>
        /// Builds one marker under this component's object, from the shared model asset when
        /// available or from primitives otherwise. Every marker also gets an arrow pointing along
        /// local +Z.
        /// </summary>
        private GameObject CreateMarker()
        {
            GameObject root = new GameObject("WeaverEditor camera marker")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = 2
            };
            root.transform.SetParent(transform, false);
            GameObject model = WeaverModelAssets.Add(root, "camera_marker", body);
            if (model)
            {
                // Includes inactive children, giving the whole model the same flags and layer as
                // the fallback parts.
                foreach (Transform transform in model.GetComponentsInChildren<Transform>(true))
                {
                    transform.gameObject.hideFlags = HideFlags.HideAndDontSave;
                    transform.gameObject.layer = 2;
                }
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
            else
            {
                // Fallback shape: a box body behind the origin, a lens cylinder in front and two
                // reel cylinders on top. The 90° X rotation lays each cylinder's axis along Z.
                Part(root, PrimitiveType.Cube, new Vector3(0, 0, -0.18f), new Vector3(0.52f, 0.34f, 0.32f),
                    Quaternion.identity, body);
                Part(root, PrimitiveType.Cylinder, new Vector3(0, 0, 0.06f), new Vector3(0.23f, 0.15f, 0.23f),
                    Quaternion.Euler(90, 0, 0), lens);
                Part(root, PrimitiveType.Cylinder, new Vector3(-0.14f, 0.24f, -0.18f), new Vector3(0.24f, 0.08f, 0.24f),
                    Quaternion.Euler(90, 0, 0), body);
                Part(root, PrimitiveType.Cylinder, new Vector3(0.14f, 0.24f, -0.18f), new Vector3(0.24f, 0.08f, 0.24f),
                    Quaternion.Euler(90, 0, 0), body);
            }

            // Drawn as one strip: shaft from z 0.28 to the tip at 1.65, out to the left barb at x
            // -0.23, back to the tip, then to the right barb at x 0.23.
            LineRenderer line = root.AddComponent<LineRenderer>();
            line.sharedMaterial = arrow;
            // Local space, so the arrow moves and turns with the marker's root.
            line.useWorldSpace = false;
            line.startWidth = line.endWidth = 0.045f;
            line.positionCount = 5;
            line.SetPositions(new[]
            {
                new Vector3(0, 0, 0.28f), new Vector3(0, 0, 1.65f),
                new Vector3(-0.23f, 0, 1.32f), new Vector3(0, 0, 1.65f),
                new Vector3(0.23f, 0, 1.32f)
            });
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return root;
        }

        /// <summary>
        /// Adds one primitive child at the given local pose and material, with no collider and no
        /// shadows.
        /// </summary>
        private static void Part(GameObject root, PrimitiveType shape, Vector3 pos, Vector3 scale,
            Quaternion rotation, Material material)
        {
            GameObject owner = GameObject.CreatePrimitive(shape);
            owner.hideFlags = HideFlags.HideAndDontSave;
            owner.layer = 2;
            owner.transform.SetParent(root.transform, false);
            owner.transform.localPosition = pos;
            owner.transform.localRotation = rotation;
            owner.transform.localScale = scale;
            Collider collider = owner.GetComponent<Collider>();
            if (collider)
            {
                // Destroy only takes effect later in the frame, so the collider is disabled first
                // and takes no part in physics until then.
                collider.enabled = false;
                Destroy(collider);
            }
            Renderer renderer = owner.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private void OnGUI()
        {
            // Labels appear only while the editor UI and world selection are closed, no scene
            // camera runs and the player has world.edit permission.
            if (plugin == null || plugin.UI.Open || plugin.UI.WorldSelectionActive ||
                SceneClient.CameraActive || !GameCamera.instance ||
                plugin.UI.MarkerCameraCue == null || !Player.m_localPlayer || !plugin.Can("world.edit")) return;

            Camera camera = GameCamera.instance.GetComponent<Camera>();
            if (!camera) return;
            plugin.UI.DrawOverlay(() => DrawMarkerLabels(camera));
        }

        private void DrawMarkerLabels(Camera camera)
        {
            if (labelSource != GUI.skin.box)
            {
                labelSource = GUI.skin.box;
                label = new GUIStyle(labelSource)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                    richText = false
                };
            }

            for (int index = 0; index < markers.Count; index++)
            {
                GameObject marker = markers[index];
                if (!marker || !marker.activeSelf) continue;
                // Anchored half a metre above the marker. z <= 0 means the point is behind the
                // camera; points off screen are skipped as well.
                Vector3 screen = camera.WorldToScreenPoint(marker.transform.position + Vector3.up * 0.5f);
                if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width ||
                    screen.y < 0 || screen.y > Screen.height) continue;
                CameraCue cue = plugin.UI.MarkerCameraCue;
                // The pool can be longer than the current point list, so indexes past it get no
                // label.
                if (index >= cue.points.Count) continue;
                // Unlabelled points get a 1-based default name: index 0 becomes "Camera 1".
                string name = string.IsNullOrWhiteSpace(cue.points[index].label)
                    ? "Camera " + (index + 1)
                    : cue.points[index].label;
                string text = cue.name + " · " + name;
                // The measured width is clamped to 160–380 px, then capped at the screen width
                // minus 24. A 500 px text gets 380; on a 300 px screen it gets 276.
                float width = Mathf.Min(Screen.width - 24, Mathf.Clamp(label.CalcSize(new GUIContent(text)).x, 160, 380));
                float height = Mathf.Max(28, label.CalcHeight(new GUIContent(text), width));
                float x = Mathf.Clamp(screen.x - width / 2, 12, Screen.width - width - 12);
                // GUI y runs downward and screen y upward, so the value is flipped and the label
                // sits just above the anchor, kept 12 px inside the screen edges.
                float y = Mathf.Clamp(Screen.height - screen.y - height, 12, Screen.height - height - 12);
                GUI.Label(new Rect(x, y, width, height), text, label);
            }
        }

        /// <summary>
        /// Destroys the pooled objects but keeps the component and materials; the next LateUpdate
        /// rebuilds markers as needed.
        /// </summary>
        internal static void Reset()
        {
            if (!instance) return;
            foreach (GameObject marker in instance.markers) if (marker) Destroy(marker);
            instance.markers.Clear();
            foreach (LineRenderer line in instance.connections)
                if (line) Destroy(line.gameObject);
            instance.connections.Clear();
        }

        private void OnDestroy()
        {
            foreach (GameObject marker in markers) if (marker) Destroy(marker);
            markers.Clear();
            foreach (LineRenderer line in connections)
                if (line) Destroy(line.gameObject);
            connections.Clear();
            // Unlike Reset, this also frees the three materials.
            if (body) Destroy(body);
            if (lens) Destroy(lens);
            if (arrow) Destroy(arrow);
            if (instance == this) instance = null;
        }
    }

    /// <summary>
    /// The component exists between sessions; a session runs only while rig is non-null.
    /// </summary>
    internal sealed class SceneCameraPlacement : MonoBehaviour
    {
        private static SceneCameraPlacement instance;
        private Plugin plugin;
        private SceneCameraRig rig;
        /// <summary>
        /// place returns whether the point was accepted; count supplies the number shown in the
        /// hint.
        /// </summary>
        private Func<CameraPoint, bool> place;
        private Func<int> count;
        private Vector3 position;
        private Vector3 angles;
        private float fov;
        /// <summary>
        /// Movement and Escape are ignored on the frame Begin ran, so a key pressed on that frame
        /// is not read as input for the new session.
        /// </summary>
        private int startedFrame;
        /// <summary>
        /// A left click counts only after the button has been seen up once, so a button still held
        /// from the click that started placement places nothing.
        /// </summary>
        private bool clickReleased;
        private float hintUntil;
        private string hint = "";

        internal static bool Active => instance && instance.rig != null;

        internal static bool Begin(
            Plugin plugin,
            CameraPoint point,
            Func<CameraPoint, bool> place,
            Func<int> count)
        {
            // Each refusal leaves a message in plugin.Status and returns false without touching
            // the camera.
            if (Active || SceneClient.CameraActive || AdminSpectateClient.Active ||
                !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                !plugin.Can("world.edit") || !GameCamera.instance ||
                GameCamera.InFreeFly())
            {
                plugin.Status = "Your camera is not ready for placement. Return to normal play first.";
                return false;
            }
            // Only NaN and infinite FOV values are refused here; finite values are clamped to
            // 20–110 below.
            if (point == null || !point.position.Finite || !point.rotation.Finite ||
                float.IsNaN(point.fov) || float.IsInfinity(point.fov))
            {
                plugin.Status = "Enter a valid camera position, rotation and FOV first.";
                return false;
            }
            if (Vector3.Distance(Player.m_localPlayer.transform.position, Plugin.Unity(point.position)) > 500f)
            {
                plugin.Status = "Move within 500 metres of this camera before adjusting it.";
                return false;
            }
            if (!instance) instance = plugin.gameObject.AddComponent<SceneCameraPlacement>();
            try
            {
                instance.plugin = plugin;
                instance.rig = new SceneCameraRig();
                instance.place = place;
                instance.count = count;
                instance.position = Plugin.Unity(point.position);
                instance.angles = Plugin.Unity(point.rotation);
                // Pitch is moved into -180..180 and then clamped: 350 becomes -10, and 200 becomes
                // -160 and then -90.
                instance.angles.x = Mathf.Clamp(Mathf.DeltaAngle(0, instance.angles.x), -90, 90);
                instance.fov = Mathf.Clamp(point.fov, 20, 110);
                instance.startedFrame = Time.frameCount;
                instance.clickReleased = false;
                instance.hint = "";
                // Closes the editor UI; Finish later decides whether it reopens.
                plugin.UI.Open = false;
                instance.rig.Apply(instance.position, Quaternion.Euler(instance.angles), instance.fov);
                return true;
            }
            catch (Exception exception)
            {
                // If the rig was already built, Finish restores the camera before the error is
                // reported.
                instance?.Finish(false);
                plugin.Status = exception.GetBaseException().Message;
                return false;
            }
        }

        private void LateUpdate()
        {
            if (rig == null) return;
            try
            {
                // Losing the camera, the player, permission or the network ends the session
                // without reopening the UI.
                if (!rig.Ready || !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                    !plugin.Can("world.edit") || !ZNet.instance)
                {
                    Finish(false);
                    return;
                }
                // While unfocused, input is ignored and the rig is not re-applied; clickReleased
                // is reset so the click that refocuses the window places nothing.
                if (!Application.isFocused)
                {
                    clickReleased = false;
                    return;
                }
                // Escape ends the session and reopens the UI.
                if (Time.frameCount > startedFrame && Input.GetKeyDown(KeyCode.Escape))
                {
                    Finish(true);
                    return;
                }
                else if (Time.frameCount > startedFrame)
                {
                    // 2 degrees per raw mouse unit. Yaw wraps into 0–360 and pitch stays in ±90.
                    // Scrolling up lowers the FOV, which zooms in.
                    angles.y = Mathf.Repeat(angles.y + Input.GetAxisRaw("Mouse X") * 2, 360);
                    angles.x = Mathf.Clamp(angles.x - Input.GetAxisRaw("Mouse Y") * 2, -90, 90);
                    fov = Mathf.Clamp(fov - Input.mouseScrollDelta.y * 2, 20, 110);
                    // In metres per second: 6 base, 24 with Shift, 1.5 with Ctrl, 6 with both.
                    float speed = 6;
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) speed *= 4;
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) speed *= 0.25f;
                    // Horizontal keys follow the camera's full orientation, pitch included; Q/E
                    // move along world up.
                    Vector3 movement = new Vector3(Axis(KeyCode.D, KeyCode.A), 0, Axis(KeyCode.W, KeyCode.S));
                    Vector3 direction = Quaternion.Euler(angles) * movement +
                                        Vector3.up * Axis(KeyCode.E, KeyCode.Q);
                    // Keeps key combinations from moving faster: W+D+E has length √3 and is scaled
                    // to 1.
                    if (direction.sqrMagnitude > 1) direction.Normalize();
                    Vector3 playerPosition = Player.m_localPlayer.transform.position;
                    // The frame time is capped at 0.05 s, so a hitch moves the camera at most 1.2
                    // m at 24 m/s.
                    Vector3 proposed = position + direction * speed * Mathf.Min(Time.unscaledDeltaTime, 0.05f) -
                                       playerPosition;
                    if (proposed.magnitude > 500)
                        SetHint("500 m camera boundary");
                    // Keeps the camera within 500 m of the player, so it is pulled along when the
                    // player moves away.
                    position = playerPosition + Vector3.ClampMagnitude(proposed, 500);
                    if (!Input.GetMouseButton(0)) clickReleased = true;
                    // Left click, Enter or keypad Enter places a point; the session stays open for
                    // further points.
                    if ((clickReleased && Input.GetMouseButtonDown(0)) || Input.GetKeyDown(KeyCode.Return) ||
                        Input.GetKeyDown(KeyCode.KeypadEnter))
                    {
                        clickReleased = false;
                        // Stores the current pose, converted back with Plugin.Data.
                        CameraPoint value = new CameraPoint
                        {
                            position = Plugin.Data(position),
                            rotation = Plugin.Data(angles),
                            fov = fov
                        };
                        bool accepted = place?.Invoke(value) ?? false;
                        // When the callback refuses the point, the hint shows the current
                        // plugin.Status.
                        SetHint(accepted ? "Camera placed · move and left-click for the next one" : plugin.Status);
                    }
                }
                // Applied every frame, which also disables the game's camera controller again each
                // frame.
                rig.Apply(position, Quaternion.Euler(angles), fov);
            }
            catch (Exception exception)
            {
                // Any error ends the session with the UI reopened and the message in
                // plugin.Status.
                plugin.Status = "Camera placement: " + exception.GetBaseException().Message;
                Finish(true);
            }
        }

        private void SetHint(string text)
        {
            hint = text;
            // The hint shows for 3 seconds of unscaled time, so it is unaffected by the game's
            // time scale.
            hintUntil = Time.unscaledTime + 3;
        }

        /// <summary>
        /// +1 or -1 for one key; 0 for both keys or neither.
        /// </summary>
        private static float Axis(KeyCode positive, KeyCode negative) =>
            (Input.GetKey(positive) ? 1 : 0) - (Input.GetKey(negative) ? 1 : 0);

        private void OnGUI()
        {
            if (rig != null) plugin?.UI.DrawOverlay(DrawCameraHint);
        }

        private void DrawCameraHint()
        {
            // At most 780 px, leaves 12 px margins on narrow screens and is never below 1.
            float width = Mathf.Max(1, Mathf.Min(780, Screen.width - 24));
            string text =
                "PLACE SCENE CAMERAS · Left-click: place and keep flying · Esc: finish\nMouse: aim · WASD: fly · Q / E: down / up · Shift: faster · Ctrl: slower · Wheel: FOV\n" +
                $"{count?.Invoke() ?? 0} / {16} cameras · Position {position.x:0.00}, {position.y:0.00}, {position.z:0.00} · FOV {fov:0}\n" +
                (Time.unscaledTime < hintUntil ? hint : "Placed points stay in the draft. Use Save shot when finished.");
            // The box is at least 116 px tall and grows to fit the wrapped text.
            float height = Mathf.Max(116, GUI.skin.box.CalcHeight(new GUIContent(text), width) + 4);
            GUI.Box(new Rect((Screen.width - width) / 2, 16, width, height), text);
        }

        /// <summary>
        /// Clears rig and the callbacks before disposing, so re-entry from OnDisable or Reset
        /// returns early. The finally block ends scene input even if restoring the camera throws.
        /// </summary>
        private void Finish(bool reopen)
        {
            if (rig == null) return;
            SceneCameraRig value = rig;
            rig = null; place = null; count = null;
            try { value.Dispose(); }
            finally { plugin?.UI.EndSceneInput(reopen); }
        }

        internal static void Reset() { if (instance) instance.Finish(false); }
        private void OnDisable() => Finish(false);
    }

    /// <summary>
    /// Takes control of the game camera for one session and records everything it changes so
    /// Dispose can restore it.
    /// </summary>
    internal sealed class SceneCameraRig : IDisposable
    {
        private readonly GameCamera controller;
        private readonly Camera lens;
        private readonly bool wasEnabled;
        private readonly Vector3 oldPosition;
        private readonly Quaternion oldRotation;
        private readonly float oldFov;
        private readonly float oldSkyFov;
        private readonly CursorLockMode oldCursorLock;
        private readonly bool oldCursorVisible;
        private readonly CinematicHud hud;
        private bool disposed;

        /// <summary>
        /// False once the camera object is destroyed or GameCamera.instance points at another one.
        /// </summary>
        internal bool Ready => controller && lens && controller == GameCamera.instance;
        internal Vector3 Position => controller.transform.position;
        internal Quaternion Rotation => controller.transform.rotation;
        internal float Fov => lens.fieldOfView;

        internal SceneCameraRig()
        {
            controller = GameCamera.instance;
            lens = controller ? controller.GetComponent<Camera>() : null;
            if (!controller || !lens)
                throw new InvalidOperationException("The game camera is unavailable.");
            wasEnabled = controller.enabled;
            oldPosition = controller.transform.position;
            oldRotation = controller.transform.rotation;
            oldFov = lens.fieldOfView;
            // With no sky camera the main FOV is recorded, so the fields are always set.
            oldSkyFov = controller.m_skyCamera ? controller.m_skyCamera.fieldOfView : oldFov;
            oldCursorLock = Cursor.lockState;
            oldCursorVisible = Cursor.visible;
            hud = new CinematicHud();
            // Disabling the controller stops the game from moving the camera while the rig drives
            // it.
            controller.enabled = false;
        }

        /// <summary>
        /// Does nothing once disposed or when the camera is gone. The sky camera FOV follows the
        /// main one.
        /// </summary>
        internal void Apply(Vector3 position, Quaternion rotation, float fov)
        {
            if (!Ready || disposed) return;
            controller.enabled = false;
            controller.transform.SetPositionAndRotation(position, rotation);
            lens.fieldOfView = Mathf.Clamp(fov, 20, 110);
            if (controller.m_skyCamera) controller.m_skyCamera.fieldOfView = lens.fieldOfView;
            // Keeps canvases hidden; the canvas scan inside Hide runs at most every 0.25 s.
            hud.Hide();
            LockCursor();
        }

        internal static void LockCursor()
        {
            // Leaves the cursor alone while the window is unfocused.
            if (!Application.isFocused) return;
            ZCursor.LockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // Restore native presentation.
        public void Dispose()
        {
            // A second call does nothing. Camera restore runs in try, and the HUD and cursor are
            // restored in finally even if it throws.
            if (disposed) return;
            disposed = true;
            try
            {
                if (controller)
                {
                    controller.transform.SetPositionAndRotation(oldPosition, oldRotation);
                    controller.enabled = wasEnabled;
                    if (controller.m_skyCamera) controller.m_skyCamera.fieldOfView = oldSkyFov;
                }
                if (lens) lens.fieldOfView = oldFov;
            }
            finally
            {
                hud.Dispose();
                ZCursor.LockState = oldCursorLock;
                Cursor.visible = oldCursorVisible;
            }
        }
    }
    /// <summary>
    /// Hides the game's screen-space UI and puts back each canvas's recorded enabled state on
    /// Dispose.
    /// </summary>
    internal sealed class CinematicHud : IDisposable
    {
        /// <summary>
        /// Maps each canvas to its enabled state when first seen; that state is restored later,
        /// even if the canvas changes after that.
        /// </summary>
        private readonly Dictionary<Canvas, bool> canvases = new Dictionary<Canvas, bool>();
        private float nextScan;
        private bool disposed;

        internal CinematicHud()
        {
            // Also runs just before Unity renders canvases, so a canvas the game re-enables is
            // switched off again before drawing.
            Canvas.willRenderCanvases += Hide;
            Hide();
        }

        internal void Hide()
        {
            if (disposed) return;
            // FindObjectsOfTypeAll also returns assets and prefabs, so scene.IsValid keeps only
            // scene objects. Canvases whose root renders in world space are left visible.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.25f;
                foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
                    if (canvas && canvas.gameObject.scene.IsValid() && canvas.gameObject.activeInHierarchy &&
                        canvas.rootCanvas && canvas.rootCanvas.renderMode != RenderMode.WorldSpace &&
                        !canvases.ContainsKey(canvas))
                        canvases.Add(canvas, canvas.enabled);
            }
            foreach (KeyValuePair<Canvas, bool> item in canvases)
                if (item.Key) item.Key.enabled = false;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Unsubscribes first so Hide cannot switch canvases off again after they are restored.
            Canvas.willRenderCanvases -= Hide;
            foreach (KeyValuePair<Canvas, bool> item in canvases)
                if (item.Key) item.Key.enabled = item.Value;
            canvases.Clear();
        }
    }

    /// <summary>
    /// Four string fields, each defaulting to empty; [Serializable] lets Unity's serializer handle
    /// its public fields.
    /// </summary>
    [Serializable]
    public sealed class ServerConfigurationValue
    {
        public string section = "";
        public string key = "";
        public string value = "";
        public string expected = "";
    }
}
