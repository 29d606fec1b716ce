using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Roguenarok.Foundation;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives Plugin through the example host's frame. One plug-in runs at a time; the other side of the
/// network is a bare ZNet that the test reads and writes itself.
/// </summary>
public sealed class PluginTests : IDisposable
{
    private const string RequestRpc = "Roguenarok.Foundation.Request.v1", StateRpc = "Roguenarok.Foundation.State.v1", ReplyRpc = "Roguenarok.Foundation.Reply.v1";
    private static readonly StringWriter Log = new StringWriter();
    private static int nextPort = 27150;
    private readonly int port = nextPort++;
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly GameObject loader = new GameObject("BepInEx_Manager");
    private readonly Terminal terminal = new Terminal();
    private readonly List<ZNet> others = new List<ZNet>();

    public PluginTests()
    {
        Console.SetOut(Log);
        Log.GetStringBuilder().Clear();
        Paths.BepInExRootPath = root;
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
    }

    public void Dispose()
    {
        loader.SendMessage("OnDestroy");
        ZNet.instance?.Shutdown();
        others.ForEach(n => n.Shutdown());
        ZNet.instance = null; Player.m_localPlayer = null;
    }

    private string CheckpointPath => Path.Combine(root, "Roguenarok", "state", "42", "raid-state.xml");
    private string Screen => GUI.Text.ToString();

    private void Load(ZNet net, string player = null)
    {
        ZNet.instance = net;
        if (player != null) Player.m_localPlayer = new Player(player);
        loader.AddComponent<Plugin>();
        Frame();
    }

    private ZNet Server(bool dedicated = true) => new ZNet(port, 42, dedicated, new[] { "alice" });

    private ZNet Other(ZNet net) { others.Add(net); return net; }

    private void Frame()
    {
        others.ForEach(n => n.Update());
        Program.Frame(loader, new PlayerController(), Vector3.zero);
    }

    private void Until(Func<bool> done)
    {
        double end = Time.realtimeSinceStartupAsDouble + 5;
        while (!done()) { Assert.True(Time.realtimeSinceStartupAsDouble < end, "timed out; log:\n" + Log); Frame(); Thread.Sleep(10); }
    }

    private void Run(double seconds)
    {
        double end = Time.realtimeSinceStartupAsDouble + seconds;
        while (Time.realtimeSinceStartupAsDouble < end) { Frame(); Thread.Sleep(10); }
    }

    private string Command(string line)
    {
        terminal.TryRunCommand(line);
        return Log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Last();
    }

    private static IEnumerable<string> PatchedMethods() =>
        Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Prefixes.Count > 0).Select(m => m.Name).OrderBy(n => n);

    private void Press(KeyCode key) { Input.Pressed.Add(key); Frame(); }

    private static List<ZPackage> Capture(ZRpc rpc, string name)
    {
        List<ZPackage> packages = new List<ZPackage>();
        rpc.Register<ZPackage>(name, (r, p) => packages.Add(p));
        return packages;
    }

    private static ZPackage Request(string action, int seconds = 0, string version = Plugin.Version)
    {
        ZPackage p = new ZPackage(); p.Write(1); p.Write(version); p.Write(action); p.Write(seconds);
        return p;
    }

    private static string Text(ZPackage reply) { reply.ReadInt(); return reply.ReadString(); }

    /// <summary>Reads a snapshot up to its admin flag.</summary>
    private static (RaidPhase Phase, bool Admin) Read(ZPackage p)
    {
        p.ReadInt(); p.ReadString(); p.ReadString(); p.ReadLong(); p.ReadLong(); p.ReadString();
        RaidPhase phase = (RaidPhase)p.ReadInt(); p.ReadDouble(); p.ReadString();
        return (phase, p.ReadBool());
    }

    private static ZPackage Snapshot(string epoch, long sequence, RaidPhase phase, bool admin = false, string version = Plugin.Version, string result = "")
    {
        ZPackage p = new ZPackage();
        p.Write(1); p.Write(version); p.Write(epoch); p.Write(sequence); p.Write(7L); p.Write("raid1");
        p.Write((int)phase); p.Write(120.0); p.Write(result); p.Write(admin); p.Write(2);
        p.Write("alice"); p.Write("Alice"); p.Write(true); p.Write("bob"); p.Write("Bob"); p.Write(false);
        return p;
    }

    /// <summary>A bare server, and the plug-in as the client Alice; returns the server's RPC to her and her requests.</summary>
    private (ZRpc Rpc, List<ZPackage> Requests) LoadClient()
    {
        ZNet server = Other(Server());
        ZNet.instance = new ZNet(port, "Alice", "alice");
        while (server.GetPeers().Count == 0) { server.Update(); Thread.Sleep(5); }
        ZRpc rpc = server.GetPeers()[0].m_rpc;
        List<ZPackage> requests = Capture(rpc, RequestRpc);
        Load(ZNet.instance, "Alice");
        Until(() => requests.Count == 1);
        return (rpc, requests);
    }

    private void Send(ZRpc rpc, ZPackage snapshot) { rpc.Invoke(StateRpc, snapshot); Run(.2); }

    [Fact]
    public void LoadBindsTheConfigAppliesBothPatchesAndRegistersTheCommand()
    {
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", "local.roguenarok.foundation.cfg"),
            $"[Interface]\nShowHUD = false\n[Server]\nStateDirectory = {root}/custom\n");
        Load(Server(false), "Hal");
        Assert.Contains("Roguenarok Foundation 0.2.0: protocol 1", Log.ToString());
        Assert.True(File.Exists(Path.Combine(root, "custom", "42", "raid-state.xml")));
        Assert.DoesNotContain("ROGUENAROK", Screen);
        Assert.Equal(new[] { "SetControls", "TakeInput" }, PatchedMethods());
        Assert.StartsWith("[Roguenarok] Фаза: Waiting", Command("rogue status"));
    }

    [Fact]
    public void ServerWritesANewCheckpointAndRestoresItAfterARestart()
    {
        Load(Server());
        Assert.Contains("source=new", Log.ToString());
        Assert.Contains("<revision>0</revision>", File.ReadAllText(CheckpointPath));
        Command("rogue start 60");
        ZNet.instance.Shutdown();
        ZNet.instance = new ZNet(nextPort++, 42, true, new string[0]);
        Frame();
        Assert.Contains("source=file, phase=Preparing", Log.ToString());
    }

    [Fact]
    public void UnreadableCheckpointBlocksCommandsAndIsLeftUntouched()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CheckpointPath));
        File.WriteAllText(CheckpointPath, "not xml");
        Load(Server());
        Assert.Contains("Raid checkpoint load failed", Log.ToString());
        Assert.Contains("Ошибка хранилища рейда", Command("rogue start 60"));
        loader.SendMessage("OnDestroy");
        Assert.Equal("not xml", File.ReadAllText(CheckpointPath));
    }

    [Fact]
    public void CommandsComeFromTheConsoleTheTextFieldAndTheButtons()
    {
        Load(Server(false), "Hal");
        Assert.Contains("от 10 до 2700", Command("rogue start 5"));
        Assert.Contains("Неверные аргументы", Command("rogue finish now"));
        Assert.Contains("Подготовка к рейду", Command("rogue start 60"));
        Press(KeyCode.F6);
        GUI.Typed = "rogue extract"; Frame();
        GUI.Clicked = "Выполнить команду"; Frame();
        Assert.Contains("Эвакуация возможна только во время рейда.", Screen);
        GUI.Clicked = "Завершить"; Frame(); Frame();
        Assert.Contains("ROGUENAROK · ЗАВЕРШЁН", Screen);
    }

    [Fact]
    public void TimerRunsOutWhileTheServerIsDownAndSavesTheNewRevision()
    {
        RaidState state = new RaidState();
        state.Execute("start", 10, true, 0, new Member[0]);
        new RaidStore(CheckpointPath).Save(state, 0, DateTime.UtcNow.AddHours(-1));
        Load(Server());
        Assert.Contains("Finished; Время рейда вышло.", Log.ToString());
        Assert.Contains("<revision>2</revision>", File.ReadAllText(CheckpointPath));
    }

    [Fact]
    public void FailedWriteRollsTheChangeBackAndBlocksCommands()
    {
        Load(Server());
        Directory.CreateDirectory(CheckpointPath + ".tmp");
        Assert.Contains("Изменение отменено", Command("rogue start 60"));
        Assert.Contains("Ошибка хранилища рейда", Command("rogue status"));
        Assert.Contains("<phase>Waiting</phase>", File.ReadAllText(CheckpointPath));
    }

    [Fact]
    public void MembersAreThePlayersOnlineAtStartAndFollowWhoStaysConnected()
    {
        Load(Server());
        ZNet bob = Other(new ZNet(port, "Bob", "bob"));
        Other(new ZNet(port, "Carl", "carl"));
        Until(() => ZNet.instance.GetPeers().Count(p => p.IsReady()) == 2);
        Command("rogue start 60");
        Assert.Contains("id=\"carl\" name=\"Carl\" connected=\"true\"", File.ReadAllText(CheckpointPath));
        bob.Shutdown(); others.Remove(bob);
        Until(() => File.ReadAllText(CheckpointPath).Contains("id=\"bob\" name=\"Bob\" connected=\"false\""));
    }

    [Fact]
    public void SnapshotsGoOutEverySecondAndAtOnceAfterAChangeWithEachPeersAdminFlag()
    {
        Load(Server());
        List<ZPackage> alice = Capture(Other(new ZNet(port, "Alice", "alice")).GetServerPeer().m_rpc, StateRpc);
        List<ZPackage> bob = Capture(Other(new ZNet(port, "Bob", "bob")).GetServerPeer().m_rpc, StateRpc);
        Until(() => alice.Count >= 2 && bob.Count >= 2);
        Assert.Equal((RaidPhase.Waiting, true), Read(alice.Last()));
        Assert.Equal((RaidPhase.Waiting, false), Read(bob.Last()));
        Command("rogue start 60");
        int count = alice.Count;
        Run(.2);
        Assert.Equal(RaidPhase.Preparing, Read(alice[count]).Phase);
    }

    [Fact]
    public void RequestsRunWithThePeersRightsAndGetAReplyAndASnapshot()
    {
        Load(Server());
        ZRpc bob = Other(new ZNet(port, "Bob", "bob")).GetServerPeer().m_rpc, alice = Other(new ZNet(port, "Alice", "alice")).GetServerPeer().m_rpc;
        List<ZPackage> bobReplies = Capture(bob, ReplyRpc), aliceReplies = Capture(alice, ReplyRpc), aliceStates = Capture(alice, StateRpc);
        Until(() => ZNet.instance.GetPeers().Count(p => p.IsReady()) == 2);
        bob.Invoke(RequestRpc, Request("start", 60));
        Until(() => bobReplies.Count == 1);
        Assert.Contains("только администратору", Text(bobReplies[0]));
        alice.Invoke(RequestRpc, Request("start", 60));
        Until(() => aliceReplies.Count == 1);
        Assert.StartsWith("Подготовка к рейду", Text(aliceReplies[0]));
        Assert.Equal(RaidPhase.Preparing, Read(aliceStates.Last()).Phase);
        Assert.Contains("Command 'start' from peer 2", Log.ToString());
    }

    [Fact]
    public void RequestsAreDroppedWhenTooSoonOversizedOfAnotherVersionOrMalformed()
    {
        Load(Server());
        ZRpc alice = Other(new ZNet(port, "Alice", "alice")).GetServerPeer().m_rpc;
        List<ZPackage> replies = Capture(alice, ReplyRpc);
        Until(() => ZNet.instance.GetPeers().Any(p => p.IsReady()));
        ZPackage truncated = new ZPackage(); truncated.Write(1); truncated.Write(Plugin.Version);
        alice.Invoke(RequestRpc, Request("status"));
        foreach (ZPackage request in new[] { Request("status"), Request(new string('x', 1100)), Request("status", 0, "9.9.9"), truncated })
        {
            alice.Invoke(RequestRpc, request);
            Run(.4);
        }
        Assert.Single(replies);
        Assert.Contains("Rejected malformed request", Log.ToString());
    }

    [Fact]
    public void ClientSyncsAtOnceShowsSnapshotsAndRepliesAndReportsALostConnection()
    {
        (ZRpc rpc, List<ZPackage> requests) = LoadClient();
        requests[0].ReadInt(); requests[0].ReadString();
        Assert.Equal("sync", requests[0].ReadString());
        Send(rpc, Snapshot("a", 1, RaidPhase.Active));
        Assert.Contains("ROGUENAROK · РЕЙД", Screen);
        ZPackage reply = new ZPackage(); reply.Write(1); reply.Write("Ответ сервера.");
        rpc.Invoke(ReplyRpc, reply);
        Press(KeyCode.F6);
        Until(() => Screen.Contains("Ответ сервера."));
        others[0].Shutdown(); others.Clear();
        Until(() => !Screen.Contains("== Roguenarok"));
        Press(KeyCode.F6);
        Assert.Contains("Соединение с сервером потеряно.", Screen);
    }

    [Fact]
    public void ClientDropsStaleOversizedForeignMalformedAndInvalidSnapshots()
    {
        (ZRpc rpc, _) = LoadClient();
        Send(rpc, Snapshot("a", 5, RaidPhase.Active));
        ZPackage truncated = new ZPackage(); truncated.Write(1); truncated.Write(Plugin.Version); truncated.Write("a");
        foreach (ZPackage bad in new[] { Snapshot("a", 4, RaidPhase.Evacuating), Snapshot("a", 6, RaidPhase.Evacuating, version: "9.9.9"),
            Snapshot("a", 7, RaidPhase.Evacuating, result: new string('x', 17000)), Snapshot("a", 8, (RaidPhase)9), truncated })
            Send(rpc, bad);
        Assert.Contains("ROGUENAROK · РЕЙД", Screen);
        Assert.Contains("Rejected malformed snapshot", Log.ToString());
        Send(rpc, Snapshot("b", 1, RaidPhase.Finished));
        Send(rpc, Snapshot("a", 9, RaidPhase.Evacuating));
        Assert.Contains("ROGUENAROK · ЗАВЕРШЁН", Screen);
    }

    [Fact]
    public void HudCountsDownBetweenSnapshotsAndWarnsWhenTheyStop()
    {
        (ZRpc rpc, _) = LoadClient();
        Send(rpc, Snapshot("a", 1, RaidPhase.Active));
        Assert.Contains("РЕЙД\n02:00 · 1/2 игроков", Screen.Replace("\r", ""));
        Run(5.2);
        Assert.Contains("01:55 · 1/2 игроков\nНет свежих данных сервера", Screen.Replace("\r", ""));
    }

    [Fact]
    public void PanelOpensWithF6ClosesWithEscapeAndFreesTheCursorMeanwhile()
    {
        (ZRpc rpc, _) = LoadClient();
        Send(rpc, Snapshot("a", 1, RaidPhase.Active));
        Press(KeyCode.F6);
        Assert.Contains("== Roguenarok Foundation 0.2.0 · F6 ==", Screen);
        Assert.Contains("[Эвакуация] (off)", Screen);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Press(KeyCode.Escape);
        Assert.DoesNotContain("== Roguenarok", Screen);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
    }

    [Fact]
    public void OpenPanelGatesTheLocalPlayersInput()
    {
        Load(Server(false), "Hal");
        Press(KeyCode.F6);
        Assert.False(new PlayerController().TakeInput());
        Player other = new Player("Other");
        Player.m_localPlayer.SetControls(new Vector3(0, 0, 1), true, true, true, true);
        other.SetControls(new Vector3(0, 0, 1), true, true, true, true);
        Assert.Equal("move=(0, 0, 0) attack=False block=False jump=False run=False", Player.m_localPlayer.Controls);
        Assert.Equal("move=(0, 0, 1) attack=True block=True jump=True run=True", other.Controls);
        Press(KeyCode.F6);
        Assert.True(new PlayerController().TakeInput());
    }

    [Fact]
    public void ShutdownSavesAndRemovesThePatches()
    {
        Load(Server(false), "Hal");
        Command("rogue start 60");
        loader.SendMessage("OnDestroy");
        Assert.Contains("<revision>1</revision>", File.ReadAllText(CheckpointPath));
        Assert.Empty(PatchedMethods());
    }

    [Fact]
    public void ListenHostRunsCommandsItselfAndCountsAsAMember()
    {
        Load(Server(false), "Hal");
        Command("rogue start 60");
        Press(KeyCode.F6);
        Assert.Contains("ПОДГОТОВКА · ревизия 1 · права: администратор", Screen);
        Assert.Contains("1/1 игроков", Screen);
        Assert.Contains("id=\"local-host\" name=\"Hal\"", File.ReadAllText(CheckpointPath));
    }
}
