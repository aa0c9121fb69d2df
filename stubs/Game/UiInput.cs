// Stand-in for the game's ZInput and ZCursor (named buttons over UnityEngine.Input); the real game can't be had here.
// Methods that Harmony patches carry NoInlining so a caller never gets an inlined copy that bypasses the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    /// <summary>
    /// A fixed keyboard and mouse table; the game's ZInput lets players rebind buttons and also
    /// reads gamepads.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Hide", KeyCode.R }, { "Use", KeyCode.E },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Map", KeyCode.M }, { "Inventory", KeyCode.Tab },
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse1 }, { "Hotbar1", KeyCode.Alpha1 }, { "Hotbar2", KeyCode.Alpha2 },
        { "Hotbar3", KeyCode.Alpha3 }, { "Hotbar4", KeyCode.Alpha4 }, { "Hotbar5", KeyCode.Alpha5 }, { "Hotbar6", KeyCode.Alpha6 },
        { "Hotbar7", KeyCode.Alpha7 }, { "Hotbar8", KeyCode.Alpha8 },
    };
    private static int s_resetFrame = -1;

    private static bool Blocked => Time.frameCount == s_resetFrame;

    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(string name) => !Blocked && s_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(string name) => !Blocked && s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key) => !Blocked && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key) => !Blocked && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButton(int button) => !Blocked && Input.GetMouseButton(button);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButtonDown(int button) => !Blocked && Input.GetMouseButtonDown(button);
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    public static void ResetAllButtonStates() { s_resetFrame = Time.frameCount; }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }
    public static void Show() { Cursor.visible = true; }
}
