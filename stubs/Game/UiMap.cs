// Stand-in for the game's Minimap (map modes and pins); the real game can't be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    private readonly List<PinData> m_pins = new List<PinData>();
    private Texture m_mapTexture;
    private Material m_mapLargeShader;
    private float m_pixelSize = 64f;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
    {
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SetMapMode(MapMode mode) { m_mode = mode; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, string author = null)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        System.Console.WriteLine("[Minimap] pin added: " + name + " " + pos);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    /// <summary>
    /// Does nothing here; the game's Minimap saves the explored map and pins into the player
    /// profile.
    /// </summary>
    public void SaveMapData() { }
}
