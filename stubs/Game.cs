/*
 * Stand-in for the game's own types that the plug-in calls: ZPackage, the network (ZNet,
 * ZNetPeer, ISocket, ZRpc) over loopback TCP on 127.0.0.1, Player, PlayerController and Terminal.
 * The game itself is not rebuilt. A connection carries frames of (method name, package bytes);
 * a client first announces its player name and user id, the server gives each connection a uid.
 * The reading thread queues received calls and ZNet.Update hands them to the handlers on the
 * host's thread once a frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(double value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A TCP connection; its host name is the user id that the client announced.</summary>
public sealed class ZSocket : ISocket
{
    internal readonly TcpClient Client;
    internal string HostName = "";
    public ZSocket(TcpClient client) { Client = client; }
    public string GetHostName() => HostName;
}

public sealed class ZRpc
{
    private readonly ZSocket socket;
    private readonly BinaryWriter writer;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly ConcurrentQueue<KeyValuePair<string, ZPackage>> received = new ConcurrentQueue<KeyValuePair<string, ZPackage>>();
    private volatile bool connected = true;

    public ZRpc(ZSocket socket)
    {
        this.socket = socket;
        writer = new BinaryWriter(socket.Client.GetStream());
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = (rpc, p) => handler(rpc, (T)(object)p);

    public void Invoke(string name, ZPackage package)
    {
        byte[] data = package.GetArray();
        try { lock (writer) { writer.Write(name); writer.Write(data.Length); writer.Write(data); writer.Flush(); } }
        catch (Exception) { Close(); }
    }

    public bool IsConnected() => connected;

    internal void Close() { connected = false; socket.Client.Close(); }

    private void Receive()
    {
        try
        {
            BinaryReader reader = new BinaryReader(socket.Client.GetStream());
            while (true)
            {
                string name = reader.ReadString();
                received.Enqueue(new KeyValuePair<string, ZPackage>(name, new ZPackage(reader.ReadBytes(reader.ReadInt32()))));
            }
        }
        catch (Exception) { connected = false; }
    }

    internal void Dispatch()
    {
        while (received.TryDequeue(out KeyValuePair<string, ZPackage> call))
            if (handlers.TryGetValue(call.Key, out Action<ZRpc, ZPackage> handler)) handler(this, call.Value);
    }
}

public sealed class ZNetPeer
{
    public bool m_server;
    public ZRpc m_rpc;
    public long m_uid;
    public ISocket m_socket;
    public string m_playerName = "";
    internal bool ready;
    public bool IsReady() => ready;
}

public sealed class ZNet
{
    private const string PeerInfoRpc = "PeerInfo";
    public static ZNet instance;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private readonly HashSet<string> admins = new HashSet<string>();
    private readonly TcpListener listener;
    private readonly bool dedicated;
    private readonly long worldUid;
    private long nextUid;

    /// <summary>A server on 127.0.0.1:port; dedicated when no local player plays on it.</summary>
    public ZNet(int port, long worldUid, bool dedicated, IEnumerable<string> admins)
    {
        this.worldUid = worldUid; this.dedicated = dedicated; this.admins.UnionWith(admins);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
    }

    /// <summary>A client connected to 127.0.0.1:port that announces its player name and user id.</summary>
    public ZNet(int port, string playerName, string userId)
    {
        ZSocket socket = new ZSocket(new TcpClient(IPAddress.Loopback.ToString(), port));
        ZNetPeer server = new ZNetPeer { m_server = true, m_rpc = new ZRpc(socket), m_socket = socket, ready = true };
        peers.Add(server);
        ZPackage info = new ZPackage(); info.Write(playerName); info.Write(userId);
        server.m_rpc.Invoke(PeerInfoRpc, info);
    }

    public bool IsServer() => listener != null;
    public bool IsDedicated() => dedicated;
    public long GetWorldUID() => worldUid;
    public List<ZNetPeer> GetPeers() => peers.ToList();
    public ZNetPeer GetPeer(long uid) => peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => peers.FirstOrDefault(p => p.m_server);
    public bool IsAdmin(long uid) => peers.Any(p => p.m_uid == uid && admins.Contains(p.m_socket.GetHostName()));

    /// <summary>
    /// One network frame: accepts new connections, hands on the received calls and drops the
    /// peers whose connection closed.
    /// </summary>
    public void Update()
    {
        while (listener != null && listener.Pending())
        {
            ZSocket socket = new ZSocket(listener.AcceptTcpClient());
            ZNetPeer peer = new ZNetPeer { m_rpc = new ZRpc(socket), m_socket = socket, m_uid = ++nextUid };
            peer.m_rpc.Register<ZPackage>(PeerInfoRpc, (rpc, p) => { peer.m_playerName = p.ReadString(); socket.HostName = p.ReadString(); peer.ready = true; });
            peers.Add(peer);
        }
        foreach (ZNetPeer peer in peers.ToList()) peer.m_rpc.Dispatch();
        peers.RemoveAll(p => !p.m_rpc.IsConnected());
    }

    /// <summary>Closes the listener and every connection.</summary>
    public void Shutdown()
    {
        listener?.Stop();
        foreach (ZNetPeer peer in peers) peer.m_rpc.Close();
        peers.Clear();
    }
}

public class Player
{
    public static Player m_localPlayer;
    private readonly string name;
    /// <summary>The arguments of the last SetControls call, as text.</summary>
    public string Controls = "";

    public Player(string name) { this.name = name; }

    public string GetPlayerName() => name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool block, bool jump, bool run) =>
        Controls = $"move={movedir} attack={attack} block={block} jump={jump} run={run}";
}

public class PlayerController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    /// <summary>One controller frame: hands the host's movement to the local player.</summary>
    public void Step(Vector3 movement) => Player.m_localPlayer?.SetControls(movement, false, false, false, false);
}

public class Terminal
{
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public sealed class ConsoleCommand
    {
        internal readonly Action<ConsoleEventArgs> action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action,
            bool isCheat = false, bool isNetwork = false, Func<List<string>> optionsFetcher = null)
        {
            this.action = action;
            commands[command] = this;
        }
    }

    public sealed class ConsoleEventArgs
    {
        public string FullLine;
        public Terminal Context;
    }

    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs a typed console line; its first word picks the command.</summary>
    public void TryRunCommand(string line)
    {
        string word = line.Trim().Split(' ')[0];
        if (commands.TryGetValue(word, out ConsoleCommand command)) command.action(new ConsoleEventArgs { FullLine = line, Context = this });
        else AddString("Unknown command: " + word);
    }
}
