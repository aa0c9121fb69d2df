// Stand-in for the game's chat window (the real game can't be had here): the line the player typed and its sending.
using UnityEngine;

public class GuiInputField : MonoBehaviour { public string text = ""; }

public class Chat : Terminal
{
    public static Chat instance;
    public GuiInputField m_input;

    private void Awake() { instance = this; m_input = gameObject.AddComponent<GuiInputField>(); }

    // The typed line is sent on Return.
    private void Update() { if (m_input.text.Length > 0 && Input.GetKeyDown(KeyCode.Return)) InputText(); }

    // Sends the typed line to everyone; here it is printed.
    private void InputText() { System.Console.WriteLine("[Chat] " + m_input.text); m_input.text = ""; }
}
