// Stand-in for the game's PlayerProfile, the saved character file (the real game can't be had here).
using System;
using System.IO;

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public static string s_directory = Path.Combine(Path.GetTempPath(), "characters");
    public FileHelpers.FileSource m_fileSource;
    protected string m_filename;
    protected string m_playerName = "";
    protected long m_playerID;
    protected byte[] m_playerData;
    protected bool m_logoutPoint;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
    }
    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;
    public bool HaveLogoutPoint() => m_logoutPoint;
    public void SaveLogoutPoint() => m_logoutPoint = true;
    public void ClearLoguoutPoint() => m_logoutPoint = false;
    /// <summary>
    /// Only the inventory is packed here, plus name and ID; the game serializes the whole player
    /// into this data.
    /// </summary>
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.GetInventory().Save(pkg);
        m_playerData = pkg.GetArray();
        m_playerName = player.GetPlayerName();
        m_playerID = player.GetPlayerID();
    }
    private string FilePath() => Path.Combine(s_directory, m_filename + ".fch");
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        try
        {
            Directory.CreateDirectory(s_directory);
            using BinaryWriter w = new BinaryWriter(File.Create(FilePath()));
            w.Write(m_playerID); w.Write(m_playerName); w.Write(m_logoutPoint);
            byte[] data = m_playerData ?? new byte[0];
            w.Write(data.Length); w.Write(data);
            return true;
        }
        catch (Exception) { return false; }
    }
    public bool Load()
    {
        try
        {
            using BinaryReader r = new BinaryReader(File.OpenRead(FilePath()));
            m_playerID = r.ReadInt64(); m_playerName = r.ReadString(); m_logoutPoint = r.ReadBoolean();
            m_playerData = r.ReadBytes(r.ReadInt32());
            return true;
        }
        catch (Exception) { return false; }
    }
}
