// Stand-in for the game's GameCamera (third-person camera behind the local player); the real game can't be had here.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float m_distance = 4f;
    private float m_fov = 65f;
    private Camera m_camera;
    public Camera m_skyCamera;
    private bool m_freeFly;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        if (!m_camera) m_camera = gameObject.AddComponent<Camera>();
        var sky = new GameObject("SkyCamera");
        sky.transform.SetParent(transform);
        m_skyCamera = sky.AddComponent<Camera>();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() => instance && instance.m_freeFly;

    public void ToggleFreeFly() { m_freeFly = !m_freeFly; }

    private void LateUpdate() { UpdateCamera(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)] private void UpdateCamera(float dt)
    {
        UpdateMouseCapture();
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
        if (m_freeFly || !Player.m_localPlayer) return;
        GetCameraPosition(dt, out var pos, out var rot);
        transform.SetPositionAndRotation(pos, rot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void UpdateMouseCapture()
    {
        ZCursor.LockState = Menu.IsVisible() ? CursorLockMode.None : CursorLockMode.Locked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        var player = Player.m_localPlayer;
        rot = player.GetLookDir() == Vector3.zero ? player.transform.rotation : Quaternion.LookRotation(player.GetLookDir());
        var eye = player.transform.position + GetCameraBaseOffset(player);
        var end = eye - rot * Vector3.forward * m_distance;
        CollideRay2(eye, ref end);
        pos = end;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private Vector3 GetCameraBaseOffset(Player player) => Vector3.up * 1.8f;

    /// <summary>
    /// Empty in this stub, so the camera is never pulled in front of walls; the game's CollideRay2
    /// shortens the camera ray where it hits geometry.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void CollideRay2(Vector3 eye, ref Vector3 end) { }
}
