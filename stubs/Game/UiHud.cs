// Stand-in for the game's HUD classes (MessageHud, EnemyHud, Hud, GuiBar, InventoryGui, Menu); the real game can't be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only prints the localized line to the console here; the game's MessageHud shows it on
    /// screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        var line = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine("[Message " + type + "] " + line);
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    private readonly Dictionary<Character, GameObject> m_huds = new Dictionary<Character, GameObject>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool TestShow(Character c)
    {
        var local = Player.m_localPlayer;
        return c && local && c != local && !c.IsDead()
            && Vector3.Distance(c.transform.position, local.transform.position) <= m_maxShowDistance;
    }

    /// <summary>
    /// Nothing in this stub adds to m_huds, so this only removes; the game's EnemyHud also creates
    /// a hud for each character that passes TestShow.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate()
    {
        foreach (var c in new List<Character>(m_huds.Keys))
            if (!c || !TestShow(c)) RemoveCharacterHud(c);
    }

    public void RemoveCharacterHud(Character c)
    {
        if (c is null || !m_huds.TryGetValue(c, out var hud)) return;
        if (hud) Destroy(hud);
        m_huds.Remove(c);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public void Awake() { instance = this; }
    public static bool IsUserHidden() => instance && instance.m_userHidden;
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public void SetValue(float v) { m_value = Mathf.Clamp01(v); }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public void Awake() { instance = this; }
    public void Hide() { m_visible = false; }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;
    public Transform m_menuDialog;
    private GameObject m_settingsInstance;
    private GameObject m_currentPlayersInstance;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_root && instance.m_root.gameObject.activeSelf;

    public void Show()
    {
        if (m_root) m_root.gameObject.SetActive(true);
        if (m_menuDialog) m_menuDialog.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) m_root.gameObject.SetActive(false); else Show();
    }
}
