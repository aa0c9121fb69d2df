// Stand-in for the game's network session (ZNet, ZNetPeer; the real game can't be had here).
// Host: add ZNet to a GameObject (Awake makes ZDOMan and ZRoutedRpc if missing), set m_isServer, then wire peers with
// AddLoopbackPeer (server side) or ConnectToServer (client side). ZNet.Update pumps every peer's ZRpc.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L && m_socket != null && m_socket.IsConnected();
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet m_instance;
    public static ZNet instance => m_instance;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public string m_worldName = "World";
    public long m_worldUID = 1L;
    public double m_netTime = 2040.0;
    public readonly HashSet<string> m_adminList = new HashSet<string>();
    public readonly HashSet<string> m_bannedList = new HashSet<string>();
    private bool m_publicReferencePosition;
    private Vector3 m_referencePosition;
    private float m_periodicTimer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();

    public void Awake()
    {
        m_instance = this;
        // Each session has its own objects and routed RPCs, as the game's ZNet creates them.
        new ZDOMan();
        new ZRoutedRpc();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void Update()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (!peer.m_rpc.Update()) Disconnect(peer);
        if (m_isServer) m_netTime += Time.deltaTime;
        m_periodicTimer += Time.deltaTime;
        if (m_periodicTimer >= 2f)
        {
            m_periodicTimer = 0f;
            SendPeriodicData(2f);
        }
    }

    public static long GetUID() => ZDOMan.instance != null ? ZDOMan.instance.GetSessionID() : 0L;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public List<PlayerInfo> GetPlayerList() => m_players;

    // Server side: a new client peer joined through the given socket.
    public ZNetPeer AddPeer(ISocket socket, long uid, string playerName, ZDOID characterID)
    {
        // A client joins here at once with the uid and name passed in, with no handshake; the
        // game's server learns these from the client during a connection handshake that checks the
        // version and password.
        var peer = new ZNetPeer(socket, false) { m_uid = uid, m_playerName = playerName ?? "", m_characterID = characterID };
        if (m_bannedList.Contains(socket.GetHostName()) || m_bannedList.Contains(peer.m_playerName)) { socket.Close(); return null; }
        peer.m_rpc.Register<Vector3, bool>("RefPos", (rpc, pos, publicPos) => { peer.m_refPos = pos; peer.m_publicRefPos = publicPos; });
        peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
        return peer;
    }

    // Server side, in process: wires a loopback pair and returns the client's end (register handlers on it and Invoke from it;
    // call its Update() to receive what the server sends).
    public ZRpc AddLoopbackPeer(long uid, string hostName, string playerName, out ZNetPeer peer)
    {
        ZLoopbackSocket.CreatePair("server", hostName, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
        peer = AddPeer(serverEnd, uid, playerName, ZDOID.None);
        return new ZRpc(clientEnd);
    }

    // Client side: the connection to the server.
    public ZNetPeer ConnectToServer(ISocket socket, long serverUid)
    {
        m_isServer = false;
        var peer = new ZNetPeer(socket, true) { m_uid = serverUid };
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
        return peer;
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket?.Close();
    }

    public void Kick(string user)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.m_playerName == user || peer.m_socket.GetHostName() == user || peer.m_uid.ToString() == user) Disconnect(peer);
    }

    public void Ban(string user)
    {
        m_bannedList.Add(user);
        Kick(user);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector3 GetReferencePosition() => m_referencePosition;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    public void SendPeriodicData(float dt)
    {
        if (m_isServer)
        {
            UpdatePlayerList();
            SendPlayerList();
            return;
        }
        GetServerRPC()?.Invoke("RefPos", GetReferencePosition(), IsReferencePositionPublic());
    }

    public void UpdatePlayerList()
    {
        m_players.Clear();
        if (!m_isDedicated && Player.m_localPlayer)
        {
            Player local = Player.m_localPlayer;
            m_players.Add(new PlayerInfo
            {
                m_name = local.GetPlayerName(), m_host = "", m_characterID = local.GetZDOID(),
                m_publicPosition = m_publicReferencePosition, m_position = m_publicReferencePosition ? m_referencePosition : Vector3.zero
            });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady() || peer.m_server) continue;
            m_players.Add(new PlayerInfo
            {
                m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID,
                m_publicPosition = peer.m_publicRefPos, m_position = peer.m_publicRefPos ? peer.m_refPos : Vector3.zero
            });
        }
    }

    private void SendPlayerList()
    {
        var pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo info in m_players)
        {
            pkg.Write(info.m_name ?? ""); pkg.Write(info.m_host ?? ""); pkg.Write(info.m_characterID);
            pkg.Write(info.m_publicPosition); pkg.Write(info.m_position);
        }
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    public void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            m_players.Add(new PlayerInfo
            {
                m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(),
                m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3()
            });
    }

    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        ZDOID self = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        foreach (PlayerInfo info in m_players)
            if (info.m_publicPosition && info.m_characterID != self && !info.m_characterID.IsNone()) playerList.Add(info);
    }
}
