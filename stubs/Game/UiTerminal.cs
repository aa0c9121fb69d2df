// Stand-in for the game's Terminal/Console, Localization and AudioMan; the real game can't be had here.
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var command = (text ?? "").Trim().Split(' ')[0].ToLowerInvariant();
        if (command == "devcommands")
        {
            m_cheat = !m_cheat;
            System.Console.WriteLine("[Console] Dev commands: " + m_cheat);
        }
        else if (!silentFail) System.Console.WriteLine("[Console] Unknown command: " + text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// Only strips $ signs; the game looks up each $ token in its translation tables.
    /// </summary>
    public string Localize(string text) => text?.Replace("$", "");
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public static float m_sfxVolume = 1f;
    public void Awake() { instance = this; }
    public static float GetSFXVolume() => m_sfxVolume;
}
