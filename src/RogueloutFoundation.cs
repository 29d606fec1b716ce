/*
 * Runs a raid timer where the server holds the authoritative state. On the server, Update loads
 * the per-world checkpoint once a world UID exists, ticks the shared RaidState, writes each new
 * revision, and pushes snapshots to peers once a second or at once after a change or a request.
 * Clients bind to the server RPC, ask for a sync every 2 s until the first snapshot and every 10 s
 * after it, and keep the newest accepted snapshot as a View that drives the HUD and the F6 panel.
 * Console, panel buttons and text field all go through ExecuteLine and SendRequest, which run
 * commands locally on the server or send them as a request RPC that comes back as a reply plus a
 * fresh snapshot. A failed write rolls the state back and sets storageBlocked, which stops ticks
 * and commands until ZNet.instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Utils;
using UnityEngine;

namespace Roguenarok.Foundation
{
    [BepInPlugin(Plugin.Guid, "Roguenarok Foundation", Plugin.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.roguenarok.foundation";
        public const string Version = "0.2.0";
        /// <summary>
        /// Protocol and Version are written into every package and compared exactly on receipt, so
        /// a mismatched package is dropped without an answer.
        /// </summary>
        private const int Protocol = 1;
        private const string RequestRpc = "Roguenarok.Foundation.Request.v1";
        private const string StateRpc = "Roguenarok.Foundation.State.v1";
        private const string ReplyRpc = "Roguenarok.Foundation.Reply.v1";

        private static Plugin instance;
        private Harmony harmony;
        private ConfigEntry<bool> hudEnabled;
        private ConfigEntry<string> stateDirectory;
        private RaidStore store;
        /// <summary>
        /// Revision of the last successful write; -1 makes the first SaveCheckpoint after loading
        /// write the file.
        /// </summary>
        private long savedRevision = -1;
        /// <summary>
        /// Once set, ticks, membership refreshes, commands and writes all stop; only ResetNetwork
        /// clears it.
        /// </summary>
        private bool storageBlocked;

        /// <summary>
        /// Maps each peer RPC that already has the request handler to its peer, so the handler is
        /// registered once per connection.
        /// </summary>
        private readonly Dictionary<ZRpc, ZNetPeer> registered = new Dictionary<ZRpc, ZNetPeer>();
        /// <summary>
        /// Time of the last accepted request per RPC, used for the 0.35 s rate limit in
        /// ReceiveRequest.
        /// </summary>
        private readonly Dictionary<ZRpc, double> lastRequest = new Dictionary<ZRpc, double>();
        /// <summary>
        /// Compares each snapshot's epoch and sequence with those already accepted, so an older
        /// snapshot cannot replace a newer one.
        /// </summary>
        private readonly SnapshotOrder order = new SnapshotOrder();

        private ZNet network;
        private ZRpc serverRpc;
        private RaidState state;
        /// <summary>
        /// A fresh GUID on each server load, so snapshots from this load carry a different epoch
        /// than any earlier one even though sequence starts again at 0.
        /// </summary>
        private string epoch;
        /// <summary>
        /// Bumped before each broadcast and after each handled request, giving every snapshot a
        /// newer position than the last.
        /// </summary>
        private long sequence;
        private double nextBroadcast;
        private double nextSync;

        /// <summary>
        /// Snapshot shown by the HUD and panel; the server builds it with MakeView, clients decode
        /// it from a state package.
        /// </summary>
        private sealed class View
        {
            public string Epoch;
            public long Sequence;
            public long Revision;
            public string RaidId;
            public RaidPhase Phase;
            public double Remaining;
            public string Result;
            public bool Admin;
            public List<Member> Members = new List<Member>();
        }
        private View view;
        /// <summary>
        /// Local time when view was set; DisplayRemaining subtracts the time since then so the
        /// timer keeps counting down between snapshots.
        /// </summary>
        private double receivedAt;
        private string reply = "Ожидание синхронизации с сервером.";
        private string input = "rogue start 300";
        /// <summary>
        /// Static so that the Harmony prefixes below can read it without the plugin instance.
        /// </summary>
        internal static bool MenuOpen;
        private Rect menuRect = new Rect(35f, 140f, 550f, 380f);
        /// <summary>
        /// Cursor state captured when the panel opens and restored when it closes.
        /// </summary>
        private CursorLockMode savedLock;
        private bool savedVisible;

        /// <summary>
        /// Real time since startup, which Unity keeps independent of Time.timeScale, so pausing or
        /// slowing the game does not stretch raid timers.
        /// </summary>
        private static double Now => Time.realtimeSinceStartupAsDouble;

        private void Awake()
        {
            instance = this;
            hudEnabled = Config.Bind("Interface", "ShowHUD", true,
                "Show raid status and timer. F6 opens the test panel.");
            stateDirectory = Config.Bind("Server", "StateDirectory",
                Path.Combine(Paths.BepInExRootPath, "Roguenarok", "state"),
                "Server-only checkpoint directory; one subdirectory per world UID.");
            harmony = new Harmony(Guid);
            // Applies every Harmony patch class in this assembly, which includes the two menu
            // input patches.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // The console command runs locally (isNetwork false) and goes through the same parsing
            // as the panel's text field.
            new Terminal.ConsoleCommand("rogue", "Roguenarok: status | start [10..2700 seconds] | extract | finish | reset",
                OnCommand, optionsFetcher: null, isCheat: false, isNetwork: false);
            Logger.LogInfo($"Roguenarok Foundation {Version}: protocol {Protocol}; exact client/server version required. F6 test panel. Server raid checkpoints enabled.");
        }

        private void OnDestroy()
        {
            // Writes any unsaved revision before teardown.
            SaveCheckpoint();
            SetMenu(false);
            harmony?.UnpatchSelf();
            instance = null;
        }

        /// <summary>
        /// Runs whenever ZNet.instance differs from the cached one, as when entering or leaving a
        /// world. The checkpoint is saved first because store is cleared below, after which nothing
        /// could be written.
        /// </summary>
        private void ResetNetwork(ZNet net)
        {
            SaveCheckpoint();
            SetMenu(false);
            network = net;
            registered.Clear();
            lastRequest.Clear();
            serverRpc = null;
            view = null;
            order.Reset();
            nextSync = nextBroadcast = 0;
            state = null;
            store = null;
            storageBlocked = false;
            savedRevision = -1;
            epoch = null;
            sequence = 0;
        }

        private void Update()
        {
            ZNet net = ZNet.instance;
            if (network != net) ResetNetwork(net);
            if (net == null) { SetMenu(false); return; }
            // F6 toggles the panel only with a local player; if the player disappears the panel
            // closes so the cursor is restored.
            if (Player.m_localPlayer != null)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SetMenu(!MenuOpen);
                if (MenuOpen && Input.GetKeyDown(KeyCode.Escape)) SetMenu(false);
            }
            else if (MenuOpen) SetMenu(false);
            if (net.IsServer()) UpdateServer(net);
            else UpdateClient(net);
        }

        private void UpdateServer(ZNet net)
        {
            // Lazy setup waits until the world UID is non-zero, since the checkpoint path depends
            // on it.
            if (state == null)
            {
                if (net.GetWorldUID() == 0) return;
                // Path is StateDirectory/<world UID>/raid-state.xml.
                store = new RaidStore(Path.Combine(stateDirectory.Value,
                    net.GetWorldUID().ToString(CultureInfo.InvariantCulture), "raid-state.xml"));
                epoch = System.Guid.NewGuid().ToString("N");
                try
                {
                    state = store.Load(Now, DateTime.UtcNow, out string source);
                    Logger.LogInfo($"Restored raid checkpoint: source={source}, phase={state.Phase}, id={state.Id}, remaining={state.Remaining(Now):0.0}s; file={store.FilePath}");
                    // Because savedRevision is still -1, this writes the restored state back to
                    // disk at once.
                    SaveCheckpoint();
                }
                catch (Exception e)
                {
                    // On a failed load an empty state is used only for display; storageBlocked
                    // keeps SaveCheckpoint from ever touching the existing files.
                    state = new RaidState();
                    storageBlocked = true;
                    Logger.LogError("Raid checkpoint load failed; raid commands disabled. Files preserved. " + e);
                }
                Logger.LogInfo($"Server raid controller ready: {state.Phase}; persistent={!storageBlocked}.");
            }
            // Client peers with an RPC, excluding the server's own peer entry.
            List<ZNetPeer> peers = net.GetPeers().Where(p => !p.m_server && p.m_rpc != null).ToList();
            foreach (ZNetPeer peer in peers)
                if (!registered.ContainsKey(peer.m_rpc))
                {
                    // The closure passes the peer object along, so ReceiveRequest can check that
                    // the peer is still current for its uid.
                    peer.m_rpc.Register<ZPackage>(RequestRpc, (rpc, package) => ReceiveRequest(peer, rpc, package));
                    registered.Add(peer.m_rpc, peer);
                }
            // ToList takes a copy first, because entries are removed from registered inside the
            // loop.
            foreach (ZRpc rpc in registered.Keys.Where(r => !peers.Any(p => p.m_rpc == r)).ToList())
            {
                registered.Remove(rpc); lastRequest.Remove(rpc);
            }

            // The copy lets a change be undone if it cannot be written, so memory never runs ahead
            // of the checkpoint on disk.
            RaidState before = state.Copy();
            bool changed = !storageBlocked && state.Tick(Now);
            if (changed && !SaveCheckpoint()) { state = before; changed = false; }
            if (changed) Logger.LogInfo($"Raid {state.Id}: {state.Phase}; {state.Result}");
            // Broadcasts at most once a second unless the tick changed something or nextBroadcast
            // was zeroed by a request.
            if (Now < nextBroadcast && !changed) return;
            nextBroadcast = Now + 1;
            before = state.Copy();
            // Membership refresh uses the same copy-and-rollback rule as the tick.
            if (!storageBlocked && state.RefreshMembers(OnlineMembers(net)) && !SaveCheckpoint()) state = before;
            sequence++;
            // Only peers that are ready and still connected get the snapshot.
            foreach (ZNetPeer peer in peers.Where(p => p.IsReady() && p.m_rpc.IsConnected())) SendState(peer);
            // A listen-server host has no server RPC, so it builds its own view with admin rights.
            if (!net.IsDedicated()) { view = MakeView(true); receivedAt = Now; }
        }

        private IEnumerable<Member> OnlineMembers(ZNet net)
        {
            foreach (ZNetPeer peer in net.GetPeers().Where(p => !p.m_server && p.IsReady() && p.m_rpc.IsConnected()))
            {
                // The socket host name serves as the member id; peers without one are left out.
                string id = peer.m_socket.GetHostName();
                if (!string.IsNullOrEmpty(id)) yield return new Member(id, CleanName(peer.m_playerName));
            }
            // A peer-to-peer host is a player but is not its own socket peer.
            if (!net.IsDedicated() && Player.m_localPlayer != null)
                yield return new Member("local-host", CleanName(Player.m_localPlayer.GetPlayerName()));
        }

        private static string CleanName(string name)
        {
            // Blank names get a fixed placeholder name.
            if (string.IsNullOrWhiteSpace(name)) return "Игрок";
            // Strips angle brackets, turns line breaks into spaces and cuts to 48 characters; for
            // example "<b>Bob</b>" becomes "bBob/b".
            string cleaned = name.Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
            return cleaned.Substring(0, Math.Min(48, cleaned.Length));
        }

        private void UpdateClient(ZNet net)
        {
            ZRpc rpc = net.GetServerPeer()?.m_rpc;
            if (rpc == null || !rpc.IsConnected())
            {
                // The serverRpc guard makes the loss message and the menu close happen once, not
                // every frame.
                if (serverRpc != null) { serverRpc = null; view = null; order.Reset(); reply = "Соединение с сервером потеряно."; SetMenu(false); }
                return;
            }
            if (serverRpc != rpc)
            {
                // A new server connection clears ordering and view, registers both handlers, and
                // zeroes nextSync so a sync request goes out at once.
                serverRpc = rpc; view = null; order.Reset(); nextSync = 0;
                rpc.Register<ZPackage>(StateRpc, ReceiveState);
                rpc.Register<ZPackage>(ReplyRpc, ReceiveReply);
                Logger.LogInfo("Server connection bound; requesting raid snapshot.");
            }
            // Polls every 2 s until the first snapshot arrives, then every 10 s.
            if (Now >= nextSync) { nextSync = Now + (view == null ? 2 : 10); SendRequest("sync", 0); }
        }

        private void ReceiveRequest(ZNetPeer peer, ZRpc rpc, ZPackage package)
        {
            // Ignores requests unless this is the server, the state is loaded, and the sender is
            // still the current, ready peer for its uid on the same RPC.
            if (network == null || !network.IsServer() || state == null ||
                network.GetPeer(peer.m_uid) != peer || peer.m_rpc != rpc || !peer.IsReady())
                return;
            // A request within 0.35 s of the last accepted one is dropped without any reply. The
            // timestamp is set before the package is validated, so malformed requests count too.
            if (lastRequest.TryGetValue(rpc, out double previous) && Now - previous < .35) return;
            lastRequest[rpc] = Now;
            try
            {
                // Requests over 1024 bytes, or with a different protocol or version, are dropped
                // silently.
                if (package.Size() > 1024 || package.ReadInt() != Protocol || package.ReadString() != Version) return;
                string action = package.ReadString(); int seconds = package.ReadInt();
                bool admin = network.IsAdmin(peer.m_uid);
                string result = ExecuteServer(action, seconds, admin);
                if (action != "sync" && action != "status")
                    Logger.LogInfo($"Command '{action}' from peer {peer.m_uid}: {result}");
                sequence++;
                // A sync gets no reply text, only the snapshot below; every other action gets its
                // result string.
                if (action != "sync")
                {
                    ZPackage r = new ZPackage(); r.Write(Protocol); r.Write(result); rpc.Invoke(ReplyRpc, r);
                }
                // The requester gets a snapshot right away, and zeroing nextBroadcast makes the
                // next Update send one to every peer.
                SendState(peer); nextBroadcast = 0;
            }
            catch (Exception e) { Logger.LogWarning("Rejected malformed request: " + e.GetType().Name); }
        }

        private string ExecuteServer(string action, int seconds, bool admin)
        {
            if (state == null) return "Контроллер рейда ещё загружается.";
            if (storageBlocked) return "Ошибка хранилища рейда. Команды отключены до восстановления файлов и перезапуска сервера.";
            // Copy, execute, then save. If the write fails the copy is restored and storageBlocked
            // is already set, so later commands are refused with the storage message.
            RaidState before = state.Copy();
            string result = state.Execute(action, seconds, admin, Now, OnlineMembers(network));
            if (!SaveCheckpoint()) { state = before; return "Не удалось сохранить рейд. Изменение отменено, команды отключены. Проверь журнал сервера."; }
            return result;
        }

        private bool SaveCheckpoint()
        {
            // Without a store or state there is nothing to write, which counts as success unless
            // storage is blocked.
            if (store == null || state == null || storageBlocked) return !storageBlocked;
            // Persist only new revisions.
            if (savedRevision == state.Revision) return true;
            // Any exception blocks all later writes and returns false so the caller rolls back.
            try { store.Save(state, Now, DateTime.UtcNow); savedRevision = state.Revision; return true; }
            catch (Exception e) { storageBlocked = true; Logger.LogError("Raid checkpoint write failed; state changes blocked. " + e); return false; }
        }

        /// <summary>
        /// Members are copied so the view stays fixed while the state changes; Remaining is
        /// computed at build time.
        /// </summary>
        private View MakeView(bool admin) => new View
        {
            Epoch = epoch, Sequence = sequence, Revision = state.Revision, RaidId = state.Id,
            Phase = state.Phase, Remaining = state.Remaining(Now),
            Result = storageBlocked ? "Ошибка сохранения рейда: управление отключено." : state.Result,
            Admin = admin, Members = state.Members.Select(m => m.Copy()).ToList()
        };

        /// <summary>
        /// The admin flag is worked out per peer, so each client's snapshot carries its own rights.
        /// </summary>
        private void SendState(ZNetPeer peer)
        {
            View v = MakeView(network.IsAdmin(peer.m_uid));
            ZPackage p = new ZPackage();
            // Field order must match the reads in ReceiveState exactly.
            p.Write(Protocol); p.Write(Version); p.Write(v.Epoch); p.Write(v.Sequence);
            p.Write(v.Revision); p.Write(v.RaidId); p.Write((int)v.Phase); p.Write(v.Remaining);
            p.Write(v.Result); p.Write(v.Admin); p.Write(v.Members.Count);
            foreach (Member m in v.Members) { p.Write(m.Id); p.Write(m.Name); p.Write(m.Connected); }
            peer.m_rpc.Invoke(StateRpc, p);
        }

        private void ReceiveState(ZRpc rpc, ZPackage p)
        {
            // Accepts snapshots only from the bound server connection, and never on the server
            // itself.
            if (rpc != serverRpc || network == null || network.IsServer()) return;
            try
            {
                // Snapshots over 16 KiB are dropped.
                if (p.Size() > 16 * 1024 || p.ReadInt() != Protocol || p.ReadString() != Version) return;
                View v = new View { Epoch = p.ReadString(), Sequence = p.ReadLong(), Revision = p.ReadLong(),
                    RaidId = p.ReadString(), Phase = (RaidPhase)p.ReadInt(), Remaining = p.ReadDouble(),
                    Result = p.ReadString(), Admin = p.ReadBool() };
                int count = p.ReadInt();
                // The phase must be a defined value, the member count must be 0 to 64, and
                // remaining time must be finite and between 0 and 3000 s; member entries are read
                // only after these checks pass.
                if (!Enum.IsDefined(typeof(RaidPhase), v.Phase) || count < 0 || count > 64 ||
                    double.IsNaN(v.Remaining) || double.IsInfinity(v.Remaining) || v.Remaining < 0 || v.Remaining > 3000) return;
                for (int i = 0; i < count; i++) v.Members.Add(new Member(p.ReadString(), CleanName(p.ReadString()), p.ReadBool()));
                if (!order.Accept(v.Epoch, v.Sequence)) return; // stale never overwrites newer
                bool firstView = view == null;
                view = v; receivedAt = Now;
                // Only the first accepted snapshot updates the reply text and is logged.
                if (firstView) { reply = "Синхронизация выполнена."; Logger.LogInfo($"Raid snapshot received: {v.Phase}, revision {v.Revision}, admin={v.Admin}"); }
            }
            catch (Exception e) { Logger.LogWarning("Rejected malformed snapshot: " + e.GetType().Name); }
        }

        private void ReceiveReply(ZRpc rpc, ZPackage p)
        {
            if (rpc != serverRpc) return;
            // Replies over 4096 bytes or with a different protocol are ignored, and read errors
            // are swallowed.
            try { if (p.Size() <= 4096 && p.ReadInt() == Protocol) { reply = p.ReadString(); Logger.LogInfo(reply); } } catch { }
        }

        private void SendRequest(string action, int seconds)
        {
            if (network == null) { reply = "Сначала подключись к серверу."; return; }
            // On the server the command runs directly with admin rights. The sequence bump and
            // zeroed nextBroadcast push the result to every peer on the next Update, and a listen
            // host refreshes its own view.
            if (network.IsServer()) { reply = ExecuteServer(action, seconds, true); sequence++; nextBroadcast = 0; if (!network.IsDedicated()) { view = MakeView(true); receivedAt = Now; } return; }
            if (serverRpc == null || !serverRpc.IsConnected()) { reply = "Нет соединения с сервером."; return; }
            // Layout must match the reads in ReceiveRequest: protocol, version, action, seconds.
            ZPackage p = new ZPackage(); p.Write(Protocol); p.Write(Version); p.Write(action); p.Write(seconds);
            serverRpc.Invoke(RequestRpc, p);
        }

        private void ExecuteLine(string line)
        {
            // A leading "rogue" is optional, so console lines and the panel's text field parse the
            // same way.
            string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0 && parts[0].Equals("rogue", StringComparison.OrdinalIgnoreCase))
                parts = parts.Skip(1).ToArray();
            if (parts.Length == 0) { reply = "rogue status | start [10..2700] | extract | finish | reset"; return; }
            string action = parts[0].ToLowerInvariant(); int seconds = 300;
            // start takes at most one argument and every other action takes none; a second token
            // must parse as an integer. "rogue start 600" sends 600, "start" alone sends 300,
            // "finish now" is rejected. The 10..2700 range is not checked here.
            if (action == "start" && parts.Length > 2 || action != "start" && parts.Length > 1 ||
                parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
            { reply = "Неверные аргументы команды."; return; }
            SendRequest(action, seconds);
        }

        private void OnCommand(Terminal.ConsoleEventArgs args)
        {
            // On a client the reply printed here is still the previous one, because the server's
            // answer arrives later through ReceiveReply.
            ExecuteLine(args.FullLine);
            args.Context.AddString("[Roguenarok] " + reply);
        }

        /// <summary>
        /// Example: a snapshot with 120 s remaining received 3.4 s ago gives 116.6 s, which the HUD
        /// rounds up to 117 and shows as 01:57; the result never drops below 0.
        /// </summary>
        private double DisplayRemaining => view == null ? 0 : Math.Max(0, view.Remaining - (Now - receivedAt));

        private static string PhaseName(RaidPhase p)
        {
            switch (p)
            {
                case RaidPhase.Waiting: return "ОЖИДАНИЕ";
                case RaidPhase.Preparing: return "ПОДГОТОВКА";
                case RaidPhase.Active: return "РЕЙД";
                case RaidPhase.Evacuating: return "ЭВАКУАЦИЯ";
                // The default covers the finished phase and any other value.
                default: return "ЗАВЕРШЁН";
            }
        }

        private void SetMenu(bool open)
        {
            // Returns early when nothing changes, so opening twice does not overwrite the saved
            // cursor state with the unlocked one.
            if (MenuOpen == open) return;
            if (open) { savedLock = Cursor.lockState; savedVisible = Cursor.visible; }
            MenuOpen = open;
            if (!open) { Cursor.lockState = savedLock; Cursor.visible = savedVisible; }
        }

        private void LateUpdate()
        {
            if (MenuOpen)
            {
                // Reapplied every frame while the panel is open, so the cursor stays free for as
                // long as the panel is shown.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        private void OnGUI()
        {
            if (Player.m_localPlayer == null) return;
            if (hudEnabled.Value)
            {
                GUIStyle s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, richText = false };
                // Shows the phase, the countdown as mm:ss rounded up, and connected members out of
                // all members.
                string text = view == null ? "ROGUENAROK · синхронизация…" :
                    $"ROGUENAROK · {PhaseName(view.Phase)}\n{TimeSpan.FromSeconds(Math.Ceiling(DisplayRemaining)):mm\\:ss} · {view.Members.Count(m => m.Connected)}/{view.Members.Count} игроков";
                // Warns when no snapshot has arrived for more than 5 s, while the server normally
                // broadcasts every second.
                if (view != null && Now - receivedAt > 5) text += "\nНет свежих данных сервера";
                GUI.Box(new Rect(Screen.width / 2f - 170f, 20f, 340f, 90f), "");
                GUI.Label(new Rect(Screen.width / 2f - 165f, 23f, 330f, 80f), text + "\nF6 · управление", s);
            }
            if (MenuOpen) menuRect = GUILayout.Window(812941, menuRect, DrawMenu, "Roguenarok Foundation " + Version + " · F6");
        }

        private void DrawMenu(int id)
        {
            GUILayout.Label(view == null ? "Ожидание сервера" :
                $"{PhaseName(view.Phase)} · ревизия {view.Revision} · права: {(view.Admin ? "администратор" : "игрок")}");
            if (view != null)
            {
                GUILayout.Label("ID рейда: " + (view.RaidId == "" ? "—" : view.RaidId));
                foreach (Member m in view.Members) GUILayout.Label(m.Name + (m.Connected ? " · подключён" : " · отключён"));
            }
            if (view != null && !string.IsNullOrEmpty(view.Result)) GUILayout.Label(view.Result);
            GUILayout.Space(8);
            GUILayout.Label("Тестовый каркас: мир, инвентарь и награды не изменяются.");
            GUILayout.Label("Рейд сохраняется. Таймер учитывает время простоя сервера.");
            // Buttons are enabled only when the snapshot says admin; the server still takes its
            // own admin flag from IsAdmin for each request.
            GUI.enabled = view != null && view.Admin;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Рейд 5 минут")) SendRequest("start", 300);
            if (GUILayout.Button("Эвакуация")) SendRequest("extract", 0);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Завершить")) SendRequest("finish", 0);
            if (GUILayout.Button("Сбросить")) SendRequest("reset", 0);
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            // The text field is limited to 120 characters.
            input = GUILayout.TextField(input, 120);
            if (GUILayout.Button("Выполнить команду")) ExecuteLine(input);
            GUILayout.Label(reply);
            if (GUILayout.Button("Обновить статус")) SendRequest("status", 0);
            if (GUILayout.Button("Закрыть")) SetMenu(false);
            // Only the top 25 pixels of the window work as a drag handle.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }

    // These patches only gate game controls while the UI is visible.
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class MenuInputPatch
    {
        /// <summary>
        /// While the panel is open, the original TakeInput is skipped and reports false.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!Plugin.MenuOpen) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class MenuControlPatch
    {
        /// <summary>
        /// For the local player only, every Vector3 argument to SetControls becomes zero and every
        /// other argument false while the panel is open.
        /// </summary>
        private static void Prefix(Player __instance, object[] __args)
        {
            if (!Plugin.MenuOpen || __instance != Player.m_localPlayer) return;
            for (int i = 0; i < __args.Length; i++)
                __args[i] = __args[i] is Vector3 ? Vector3.zero : false;
        }
    }

}

namespace Roguenarok.Foundation
{
    /// <summary>
    /// A raid participant; Connected defaults to true, and Copy gives an independent instance for
    /// snapshots.
    /// </summary>
    public sealed class Member
    {
        public string Id;
        public string Name;
        public bool Connected;
        public Member(string id, string name, bool connected = true) { Id = id; Name = name; Connected = connected; }
        public Member Copy() => new Member(Id, Name, Connected);
    }
}
