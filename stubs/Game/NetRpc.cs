// Stand-in for the game's RPC layer (ISocket, ZRpc, ZRoutedRpc; the real game can't be had here).
// A call is serialized into a ZPackage (method hash + arguments) and handed to ISocket.Send; the receiving ZRpc
// reads packages from its socket in Update() (or gets one through Deliver) and calls the handler registered there.
// ZLoopbackSocket.CreatePair gives two connected in-process ends; ZTcpSocket carries packages between processes.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    string GetHostName();
    void Close();
}

public class ZLoopbackSocket : ISocket
{
    private readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    private ZLoopbackSocket m_other;
    private readonly string m_hostName;
    private bool m_closed;

    private ZLoopbackSocket(string hostName) { m_hostName = hostName; }

    // a.GetHostName() returns nameOfB (what a sees of the other end) and b.GetHostName() returns nameOfA.
    public static void CreatePair(string nameOfA, string nameOfB, out ZLoopbackSocket a, out ZLoopbackSocket b)
    {
        a = new ZLoopbackSocket(nameOfB);
        b = new ZLoopbackSocket(nameOfA);
        a.m_other = b;
        b.m_other = a;
    }

    public bool IsConnected() => !m_closed;
    public string GetHostName() => m_hostName;
    public void Close() { m_closed = true; if (m_other != null) m_other.m_closed = true; }
    public void Send(ZPackage pkg) { if (!m_closed) m_other.m_inbox.Enqueue(pkg.GetArray()); }
    public ZPackage Recv() => m_inbox.Count > 0 ? new ZPackage(m_inbox.Dequeue()) : null;
}

// Over TCP: each package goes as a 4-byte length and its bytes. Recv reads only what has arrived, so it never blocks a frame.
public class ZTcpSocket : ISocket
{
    public string m_hostName;
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly byte[] m_header = new byte[4];
    private byte[] m_body;
    private int m_got;
    private bool m_closed;

    public ZTcpSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = hostName;
    }

    public bool IsConnected() => !m_closed;
    public string GetHostName() => m_hostName;
    public void Close() { m_closed = true; m_client.Close(); }

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        byte[] data = pkg.GetArray();
        var frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        data.CopyTo(frame, 4);
        try { m_stream.Write(frame, 0, frame.Length); }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { Close(); }
    }

    public ZPackage Recv()
    {
        try
        {
            while (!m_closed)
            {
                if (m_body != null && m_got == m_body.Length)
                {
                    var pkg = new ZPackage(m_body);
                    m_body = null; m_got = 0;
                    return pkg;
                }
                if (m_client.Available == 0)
                {
                    if (m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0) Close();
                    return null;
                }
                if (m_body == null)
                {
                    m_got += m_stream.Read(m_header, m_got, 4 - m_got);
                    if (m_got < 4) continue;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(m_header);
                    if (length < 0 || length > 64 << 20) { Close(); return null; }
                    m_body = new byte[length]; m_got = 0;
                }
                else m_got += m_stream.Read(m_body, m_got, m_body.Length - m_got);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { Close(); }
        return null;
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object parameter in parameters ?? Array.Empty<object>()) pkg.WriteValue(parameter);
        m_socket.Send(pkg);
    }

    // Reads every package waiting on the socket and runs its handler; returns false once the socket is closed.
    public bool Update()
    {
        if (m_socket == null) return false;
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null) Deliver(pkg);
        return m_socket.IsConnected();
    }

    public void Deliver(ZPackage pkg)
    {
        pkg.SetPos(0);
        if (!m_functions.TryGetValue(pkg.ReadInt(), out Delegate f)) return;
        Type[] types = f.GetType().GetGenericArguments();
        var args = new object[types.Length];
        args[0] = this;
        for (int i = 1; i < types.Length; i++) args[i] = pkg.ReadValue(types[i]);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { System.Console.Error.WriteLine((e.InnerException ?? e).ToString()); }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // Called by ZNet for every new peer so routed calls from that end arrive here.
    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new ZPackage();
        foreach (object parameter in parameters ?? Array.Empty<object>()) data.WriteValue(parameter);
        var pkg = new ZPackage();
        pkg.Write(ZNet.GetUID()); pkg.Write(targetPeerID); pkg.Write(methodName.GetStableHashCode()); pkg.Write(data);
        Route(pkg);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg);

    private void Route(ZPackage pkg)
    {
        pkg.SetPos(0);
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        int method = pkg.ReadInt();
        ZPackage data = pkg.ReadPackage();
        long self = ZNet.GetUID();
        if (target == self || target == Everybody) Handle(sender, method, data);
        if (target == self || ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady() || peer.m_uid == sender) continue;
            if (target == Everybody || peer.m_uid == target || (peer.m_server && !ZNet.instance.IsServer())) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    private void Handle(long sender, int method, ZPackage data)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        Type[] types = f.GetType().GetGenericArguments();
        var args = new object[types.Length];
        args[0] = sender;
        data.SetPos(0);
        for (int i = 1; i < types.Length; i++) args[i] = data.ReadValue(types[i]);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { System.Console.Error.WriteLine((e.InnerException ?? e).ToString()); }
    }
}
