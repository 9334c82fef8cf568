// Stand-in for the Steam client process behind Steamworks.NET: one signed-in user per process, whose
// friends, lobbies and P2P packets are shared with the other stand-in clients on this machine through
// a folder and loopback TCP (127.0.0.1 only). Nothing runs in the background: sockets are polled when
// the game calls SteamAPI.RunCallbacks or the SteamNetworking functions, on the caller's thread.
//
// Settings, read by SteamAPI.Init from environment variables:
//   STEAM_STANDIN_USER=<ulong>   the local user's Steam id. Unset: Steam is not running, Init is false.
//   STEAM_STANDIN_NAME=<name>    the persona name (default "user<id>").
//   STEAM_STANDIN_DIR=<folder>   the shared folder of the local "Steam network" (default /tmp/steam-standin).
//   STEAM_STANDIN_APPID=<ulong>  the app id this process plays (default 676510, the id Overlord names).
// Folder layout: users/<id>.user (id, name, pid, port, lobby, app, rich presence "rp.<key>"; port 0 =
// offline), lobbies/<lobbyid>.lobby (id, owner, type, max, members, game server), lobbies/next (lobby
// id counter), lobbies/.lock (cross-process lock), <id>/remote/ (remote storage files).
// Friends = every other user with a record. Records of dead processes count as offline, and offline
// users are dropped from lobbies when the lobbies are read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Steamworks
{
    internal static class LocalSteam
    {
        internal const ulong DefaultAppId = 676510;
        const ulong LobbyIdBase = 0x0186000000000000UL; // lobby ids sit apart from user ids
        const int MaxPacket = 1024 * 1024;               // Steam's limit for a reliable packet
        const int MaxPendingSend = 64 * 1024 * 1024;     // per peer, else the session fails
        const long MaxInboxBytes = 64L * 1024 * 1024;    // stop reading sockets beyond this
        const int MaxHeldPerUser = 256;                  // packets kept from a user not yet accepted

        internal static readonly object Gate = new object();
        internal static bool running;
        internal static ulong me;
        internal static string myName = "";
        internal static string dir;
        internal static ulong appId;
        static ulong shownLobby;
        static readonly List<ulong> myLobbies = new List<ulong>();
        static readonly SortedDictionary<string, string> richPresence = new SortedDictionary<string, string>(StringComparer.Ordinal);
        static List<ulong> friends = new List<ulong>();
        static readonly Dictionary<ulong, Lobby> lobbyCache = new Dictionary<ulong, Lobby>();
        static readonly HashSet<ulong> nameRequests = new HashSet<ulong>();
        static ulong callCounter;

        // ---- callbacks ----
        static readonly Dictionary<Type, List<ICallbackDispatch>> handlers = new Dictionary<Type, List<ICallbackDispatch>>();
        static readonly Queue<object> pending = new Queue<object>();

        internal static void Register(Type t, ICallbackDispatch cb)
        {
            lock (Gate)
            {
                if (!handlers.TryGetValue(t, out var list)) handlers[t] = list = new List<ICallbackDispatch>();
                if (!list.Contains(cb)) list.Add(cb);
            }
        }

        internal static void Unregister(Type t, ICallbackDispatch cb)
        {
            lock (Gate) { if (handlers.TryGetValue(t, out var list)) list.Remove(cb); }
        }

        internal static SteamAPICall_t NextCall() { return new SteamAPICall_t(++callCounter); }

        internal static void RunCallbacks()
        {
            object[] due;
            lock (Gate)
            {
                if (!running) return;
                lobbyCache.Clear();
                Pump();
                foreach (ulong id in nameRequests.ToList())
                    if (ReadRecord(id) != null) { nameRequests.Remove(id); pending.Enqueue(new PersonaStateChange_t { m_ulSteamID = id }); }
                due = pending.ToArray();
                pending.Clear();
            }
            foreach (object cb in due)
            {
                ICallbackDispatch[] hs;
                lock (Gate) hs = handlers.TryGetValue(cb.GetType(), out var list) ? list.ToArray() : Array.Empty<ICallbackDispatch>();
                foreach (var h in hs) h.Dispatch(cb);
            }
        }

        // ---- start and stop ----
        internal static bool Init()
        {
            lock (Gate)
            {
                if (running) return true;
                string user = Environment.GetEnvironmentVariable("STEAM_STANDIN_USER");
                if (string.IsNullOrWhiteSpace(user)) return false;
                if (!ulong.TryParse(user.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) || id == 0)
                {
                    Console.WriteLine("[Steam stand-in] STEAM_STANDIN_USER is not a user id: " + user);
                    return false;
                }
                string folder = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
                dir = Path.GetFullPath(string.IsNullOrWhiteSpace(folder) ? Path.Combine(Path.GetTempPath(), "steam-standin") : folder);
                string name = Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");
                string app = Environment.GetEnvironmentVariable("STEAM_STANDIN_APPID");
                if (string.IsNullOrWhiteSpace(app) || !ulong.TryParse(app.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out appId))
                    appId = DefaultAppId;
                me = id;
                myName = OneLine(string.IsNullOrEmpty(name) ? "user" + id : name);
                Directory.CreateDirectory(Path.Combine(dir, "users"));
                Directory.CreateDirectory(Path.Combine(dir, "lobbies"));
                Directory.CreateDirectory(RemoteDir());

                var old = ReadRecord(id);
                if (Online(old) && old.pid != Environment.ProcessId)
                {
                    Console.WriteLine("[Steam stand-in] user " + id + " is already signed in by process " + old.pid);
                    return false;
                }
                listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listenSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listenSocket.Listen(64);
                port = ((IPEndPoint)listenSocket.LocalEndPoint).Port;
                running = true;
                shownLobby = 0;
                WriteRecord();
                // Lobbies left behind by processes that died lose their offline members (empty ones go).
                Exclusive(() =>
                {
                    foreach (string f in Directory.GetFiles(Path.Combine(dir, "lobbies"), "*.lobby"))
                        if (ulong.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.None, CultureInfo.InvariantCulture, out ulong lobby))
                            ReadLobbyFile(lobby, true);
                    return 0;
                });
                Console.WriteLine("[Steam stand-in] signed in as " + me + " \"" + myName + "\" on 127.0.0.1:" + port + ", network folder " + dir);
                return true;
            }
        }

        internal static void Shutdown()
        {
            lock (Gate)
            {
                if (!running) return;
                foreach (ulong lobby in myLobbies.ToList()) LeaveLobby(lobby);
                foreach (var c in incoming) c.socket.Dispose();
                foreach (var c in outgoing.Values) FlushAndClose(c);
                incoming.Clear(); outgoing.Clear(); sessions.Clear(); requested.Clear(); failed.Clear();
                inbox.Clear(); held.Clear(); inboxBytes = 0;
                listenSocket.Dispose(); listenSocket = null;
                port = 0; shownLobby = 0; running = false;
                pending.Clear(); lobbyCache.Clear(); nameRequests.Clear(); richPresence.Clear(); friends.Clear();
                WriteRecord(); // port 0: offline, the name stays known to friends
                Console.WriteLine("[Steam stand-in] signed out " + me);
            }
        }

        // ---- user records ----
        internal sealed class UserRecord
        {
            public ulong id, lobby, app;
            public int pid, port;
            public string name = "";
            public Dictionary<string, string> rp = new Dictionary<string, string>();
        }

        static string OneLine(string s) { return s.Replace('\n', ' ').Replace('\r', ' '); }
        static string RecordPath(ulong id) { return Path.Combine(dir, "users", id.ToString(CultureInfo.InvariantCulture) + ".user"); }
        internal static string RemoteDir() { return Path.Combine(dir, me.ToString(CultureInfo.InvariantCulture), "remote"); }

        static void WriteRecord()
        {
            var sb = new StringBuilder();
            sb.Append("id=").Append(me).Append('\n').Append("name=").Append(myName).Append('\n')
              .Append("pid=").Append(Environment.ProcessId).Append('\n').Append("port=").Append(port).Append('\n')
              .Append("lobby=").Append(shownLobby).Append('\n').Append("app=").Append(running ? appId : 0).Append('\n');
            foreach (var kv in richPresence) sb.Append("rp.").Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            WriteAtomic(RecordPath(me), sb.ToString());
        }

        internal static void SetRichPresence(string key, string value)
        {
            key = OneLine(key).Replace('=', '_');
            // Steam caps rich presence at 30 keys, with keys up to 64 characters and values up to
            // 256; none of those limits apply here. '=' in a key becomes '_' and line breaks
            // become spaces, so each pair stays on one line of the record. An empty or null value
            // deletes the key.
            if (string.IsNullOrEmpty(value)) richPresence.Remove(key); else richPresence[key] = OneLine(value);
            WriteRecord();
        }

        static Dictionary<string, string> ReadKeyValues(string path)
        {
            string text;
            try { text = File.ReadAllText(path); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return d;
        }

        static ulong U(Dictionary<string, string> d, string key)
        {
            return d.TryGetValue(key, out string v) && ulong.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out ulong r) ? r : 0;
        }

        internal static UserRecord ReadRecord(ulong id)
        {
            if (id == 0) return null;
            var d = ReadKeyValues(RecordPath(id));
            if (d == null || U(d, "id") != id) return null;
            var r = new UserRecord { id = id, name = d.TryGetValue("name", out string n) ? n : "", pid = (int)U(d, "pid"), port = (int)U(d, "port"), lobby = U(d, "lobby"), app = U(d, "app") };
            foreach (var kv in d) if (kv.Key.StartsWith("rp.", StringComparison.Ordinal)) r.rp[kv.Key.Substring(3)] = kv.Value;
            return r;
        }

        internal static bool Online(UserRecord r)
        {
            if (r == null || r.port <= 0 || r.pid <= 0) return false;
            if (r.pid == Environment.ProcessId) return true;
            try { using (var p = Process.GetProcessById(r.pid)) return !p.HasExited; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>Re-reads the user folder: every other user with a record, in id order.</summary>
        internal static List<ulong> RefreshFriends()
        {
            var list = new List<ulong>();
            foreach (string f in Directory.GetFiles(Path.Combine(dir, "users"), "*.user"))
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) && id != me && id != 0)
                    list.Add(id);
            list.Sort();
            friends = list;
            return list;
        }

        internal static List<ulong> Friends() { return friends.Count > 0 ? friends : RefreshFriends(); }

        internal static string NameOf(ulong id)
        {
            if (id == me) return myName;
            var r = ReadRecord(id);
            return r != null ? r.name : "[unknown]";
        }

        /// <summary>True when the name still has to be fetched; PersonaStateChange_t follows when it is known.</summary>
        internal static bool RequestName(ulong id)
        {
            if (id == me || ReadRecord(id) != null) return false;
            nameRequests.Add(id);
            return true;
        }

        static void WriteAtomic(string path, string text)
        {
            string tmp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, true);
        }

        // ---- lobbies ----
        internal sealed class Lobby
        {
            public ulong id, owner, server;
            public int type, max;
            public uint ip;
            public ushort port;
            public List<ulong> members = new List<ulong>();
        }

        static string LobbyPath(ulong id) { return Path.Combine(dir, "lobbies", id.ToString(CultureInfo.InvariantCulture) + ".lobby"); }

        /// <summary>Runs f holding the network folder's lock, shared with the other processes.</summary>
        static T Exclusive<T>(Func<T> f)
        {
            string path = Path.Combine(dir, "lobbies", ".lock");
            FileStream fs = null;
            for (int attempt = 0; fs == null; attempt++)
            {
                try { fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 5000) { Thread.Sleep(1); }
            }
            using (fs) return f();
        }

        /// <summary>Reads a lobby file, dropping members who went offline (writes the file back if any did).</summary>
        static Lobby ReadLobbyFile(ulong id, bool prune)
        {
            if (id == 0) return null;
            var d = ReadKeyValues(LobbyPath(id));
            if (d == null || U(d, "id") != id) return null;
            var l = new Lobby { id = id, owner = U(d, "owner"), server = U(d, "server"), type = (int)U(d, "type"), max = (int)U(d, "max"), ip = (uint)U(d, "ip"), port = (ushort)U(d, "port") };
            if (d.TryGetValue("members", out string m))
                foreach (string s in m.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out ulong u)) l.members.Add(u);
            // This user counts as a member only while this process is in the lobby (a dead earlier run may be listed).
            if (prune && l.members.RemoveAll(u => u == me ? !myLobbies.Contains(id) : !Online(ReadRecord(u))) > 0)
            {
                if (l.members.Count == 0) { File.Delete(LobbyPath(id)); return null; }
                if (!l.members.Contains(l.owner)) l.owner = l.members[0];
                WriteLobbyFile(l);
            }
            return l;
        }

        static void WriteLobbyFile(Lobby l)
        {
            WriteAtomic(LobbyPath(l.id), "id=" + l.id + "\nowner=" + l.owner + "\ntype=" + l.type + "\nmax=" + l.max +
                "\nserver=" + l.server + "\nip=" + l.ip + "\nport=" + l.port + "\nmembers=" + string.Join(",", l.members) + "\n");
            lobbyCache.Clear();
        }

        /// <summary>The lobby as this client sees it, re-read once per RunCallbacks.</summary>
        internal static Lobby GetLobby(ulong id)
        {
            if (!running || id == 0) return null;
            if (!lobbyCache.TryGetValue(id, out var l))
            {
                l = Exclusive(() => ReadLobbyFile(id, true));
                lobbyCache[id] = l;
            }
            return l;
        }

        static void ShowLobby(ulong lobby) { shownLobby = lobby; WriteRecord(); }

        internal static void CreateLobby(ELobbyType type, int max)
        {
            ulong id = 0;
            try
            {
                id = Exclusive(() =>
                {
                    string counter = Path.Combine(dir, "lobbies", "next");
                    ulong n = File.Exists(counter) && ulong.TryParse(File.ReadAllText(counter).Trim(), out ulong v) ? v : 1;
                    WriteAtomic(counter, (n + 1).ToString(CultureInfo.InvariantCulture));
                    var l = new Lobby { id = LobbyIdBase + n, owner = me, type = (int)type, max = Math.Max(1, max) };
                    l.members.Add(me);
                    WriteLobbyFile(l);
                    return l.id;
                });
            }
            catch (IOException e) { Console.WriteLine("[Steam stand-in] CreateLobby failed: " + e.Message); }
            if (id == 0) { pending.Enqueue(new LobbyCreated_t { m_eResult = (EResult)2 }); return; }
            myLobbies.Add(id);
            ShowLobby(id);
            pending.Enqueue(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            pending.Enqueue(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = 1 });
        }

        internal static void JoinLobby(ulong id)
        {
            uint response = Exclusive(() =>
            {
                var l = ReadLobbyFile(id, true);
                if (l == null) return 2u;
                if (!l.members.Contains(me))
                {
                    // The lobby's type is never checked here, so anyone with the id can enter a
                    // private or friends-only lobby. Steam restricts entry to those lobbies.
                    if (l.members.Count >= l.max) return 4u;
                    // Unlike Steam, joining raises no LobbyChatUpdate_t for the members already
                    // inside. They see the newcomer only when they read the lobby file again,
                    // after their next RunCallbacks clears the cache.
                    l.members.Add(me);
                    WriteLobbyFile(l);
                }
                return 1u;
            });
            if (response == 1)
            {
                if (!myLobbies.Contains(id)) myLobbies.Add(id);
                ShowLobby(id);
            }
            else Console.WriteLine("[Steam stand-in] could not enter lobby " + id + (response == 2 ? ": it doesn't exist" : ": it is full"));
            pending.Enqueue(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = response });
        }

        internal static void LeaveLobby(ulong id)
        {
            if (!myLobbies.Remove(id)) return;
            Exclusive(() =>
            {
                var l = ReadLobbyFile(id, false);
                // Leaving raises no LobbyChatUpdate_t for the other members, unlike Steam. If the
                // owner leaves, ownership passes to the first remaining member in file order. If
                // no members remain, the file is deleted.
                if (l == null || !l.members.Remove(me)) return 0;
                if (l.members.Count == 0) { File.Delete(LobbyPath(id)); lobbyCache.Clear(); return 0; }
                if (l.owner == me) l.owner = l.members[0];
                WriteLobbyFile(l);
                return 0;
            });
            if (shownLobby == id) ShowLobby(myLobbies.Count > 0 ? myLobbies[myLobbies.Count - 1] : 0);
        }

        /// <summary>Only the owner sets the game server, as in Steam.</summary>
        internal static void SetLobbyGameServer(ulong id, uint ip, ushort gamePort, ulong server)
        {
            if (!myLobbies.Contains(id)) return;
            Exclusive(() =>
            {
                var l = ReadLobbyFile(id, false);
                if (l == null || l.owner != me) return 0;
                // Steam posts LobbyGameCreated_t to the lobby's members when the server is set;
                // nothing is posted here. The server, ip and port exist only as fields in the
                // lobby file.
                l.ip = ip; l.port = gamePort; l.server = server;
                WriteLobbyFile(l);
                return 0;
            });
        }

        // ---- P2P over loopback TCP ----
        // A connection carries one direction: the sender connects to the receiver's port, sends its
        // 8-byte user id, then frames of [int32 length][int32 channel][payload].
        sealed class Conn
        {
            public Socket socket;
            public ulong peer;
            public bool hello;
            public byte[] buf = new byte[64 * 1024];
            public int len;
        }

        struct Packet { public ulong from; public int channel; public byte[] data; }

        static Socket listenSocket;
        static int port;
        static readonly List<Conn> incoming = new List<Conn>();
        static readonly Dictionary<ulong, Conn> outgoing = new Dictionary<ulong, Conn>();
        static readonly HashSet<ulong> sessions = new HashSet<ulong>();   // accepted, or opened by our sending
        static readonly HashSet<ulong> requested = new HashSet<ulong>();  // P2PSessionRequest_t raised
        static readonly HashSet<ulong> failed = new HashSet<ulong>();     // P2PSessionConnectFail_t raised
        static readonly List<Packet> inbox = new List<Packet>();
        static readonly Dictionary<ulong, List<Packet>> held = new Dictionary<ulong, List<Packet>>();
        static long inboxBytes;

        /// <summary>Accepts connections, reads what arrived, flushes what waits to be sent.</summary>
        internal static void Pump()
        {
            if (!running) return;
            for (int i = 0; i < 64 && listenSocket.Poll(0, SelectMode.SelectRead); i++)
            {
                Socket s;
                try { s = listenSocket.Accept(); } catch (SocketException) { break; }
                s.Blocking = false;
                incoming.Add(new Conn { socket = s });
            }
            for (int i = incoming.Count - 1; i >= 0; i--)
                if (!Receive(incoming[i])) { incoming[i].socket.Dispose(); incoming.RemoveAt(i); }
            foreach (var c in outgoing.Values.ToList())
            {
                // Nothing is ever sent back on an outgoing connection, so readable means closed.
                bool closed;
                try { closed = c.socket.Poll(0, SelectMode.SelectRead) || c.socket.Poll(0, SelectMode.SelectError); }
                catch (SocketException) { closed = true; }
                if (closed || !Flush(c)) Fail(c.peer);
            }
        }

        static bool Receive(Conn c)
        {
            while (inboxBytes < MaxInboxBytes)
            {
                if (c.buf.Length - c.len < 4096) Array.Resize(ref c.buf, c.buf.Length * 2);
                int n = c.socket.Receive(c.buf, c.len, c.buf.Length - c.len, SocketFlags.None, out SocketError err);
                if (err == SocketError.WouldBlock) return true;
                if (err != SocketError.Success || n == 0) { Parse(c); return false; }
                c.len += n;
                if (!Parse(c)) return false;
            }
            return true;
        }

        static bool Parse(Conn c)
        {
            int at = 0;
            if (!c.hello)
            {
                if (c.len < 8) return true;
                c.peer = BitConverter.ToUInt64(c.buf, 0);
                c.hello = true;
                at = 8;
            }
            bool ok = true;
            while (c.len - at >= 8)
            {
                int size = BitConverter.ToInt32(c.buf, at), channel = BitConverter.ToInt32(c.buf, at + 4);
                if (size < 0 || size > MaxPacket) { ok = false; break; }
                if (c.len - at < 8 + size)
                {
                    if (c.buf.Length < 8 + size) { Buffer.BlockCopy(c.buf, at, c.buf, 0, c.len - at); c.len -= at; at = 0; Array.Resize(ref c.buf, 8 + size + 4096); }
                    break;
                }
                var data = new byte[size];
                Buffer.BlockCopy(c.buf, at + 8, data, 0, size);
                at += 8 + size;
                Deliver(new Packet { from = c.peer, channel = channel, data = data });
            }
            if (at > 0) { Buffer.BlockCopy(c.buf, at, c.buf, 0, c.len - at); c.len -= at; }
            return ok;
        }

        static void Deliver(Packet p)
        {
            if (sessions.Contains(p.from)) { inbox.Add(p); inboxBytes += p.data.Length; return; }
            if (!held.TryGetValue(p.from, out var list)) held[p.from] = list = new List<Packet>();
            if (list.Count >= MaxHeldPerUser) list.RemoveAt(0);
            list.Add(p);
            if (requested.Add(p.from)) pending.Enqueue(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(p.from) });
        }

        static bool Flush(Conn c)
        {
            int sent = 0;
            while (sent < c.len)
            {
                int n = c.socket.Send(c.buf, sent, c.len - sent, SocketFlags.None, out SocketError err);
                if (err == SocketError.WouldBlock) break;
                if (err != SocketError.Success) return false;
                sent += n;
            }
            if (sent > 0) { Buffer.BlockCopy(c.buf, sent, c.buf, 0, c.len - sent); c.len -= sent; }
            return true;
        }

        /// <summary>Sends what is still queued (waiting at most 2 s), then closes.</summary>
        static void FlushAndClose(Conn c)
        {
            try
            {
                c.socket.Blocking = true;
                c.socket.SendTimeout = 2000;
                if (c.len > 0) c.socket.Send(c.buf, 0, c.len, SocketFlags.None);
            }
            catch (SocketException) { }
            c.socket.Dispose();
        }

        static void Fail(ulong peer)
        {
            if (outgoing.Remove(peer, out var c)) c.socket.Dispose();
            if (failed.Add(peer))
            {
                Console.WriteLine("[Steam stand-in] P2P session with " + peer + " failed");
                pending.Enqueue(new P2PSessionConnectFail_t { m_steamIDRemote = new CSteamID(peer) });
            }
        }

        static Conn Connect(ulong peer)
        {
            var r = ReadRecord(peer);
            if (!Online(r)) return null;
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try { s.NoDelay = true; s.Connect(new IPEndPoint(IPAddress.Loopback, r.port)); }
            catch (SocketException) { s.Dispose(); return null; }
            s.Blocking = false;
            var c = new Conn { socket = s, peer = peer, hello = true };
            BitConverter.TryWriteBytes(new Span<byte>(c.buf, 0, 8), me);
            c.len = 8;
            failed.Remove(peer);
            return c;
        }

        /// <summary>
        /// No send type reaches this method, so every packet is queued and sent reliably and in
        /// order over TCP. Any size up to 1 MiB is accepted, whereas Steam holds unreliable sends
        /// to about 1200 bytes. Sending to a peer also counts as accepting that peer's session.
        /// </summary>
        internal static bool Send(ulong to, byte[] data, uint length, int channel)
        {
            if (!running || to == 0 || data == null || length > data.Length || length > MaxPacket) return false;
            sessions.Add(to);
            if (!outgoing.TryGetValue(to, out var c))
            {
                c = Connect(to);
                if (c == null) { Fail(to); return false; }
                outgoing[to] = c;
            }
            int need = c.len + 8 + (int)length;
            if (need > MaxPendingSend) { Fail(to); return false; }
            if (need > c.buf.Length) Array.Resize(ref c.buf, Math.Max(need, c.buf.Length * 2));
            BitConverter.TryWriteBytes(new Span<byte>(c.buf, c.len, 4), (int)length);
            BitConverter.TryWriteBytes(new Span<byte>(c.buf, c.len + 4, 4), channel);
            Buffer.BlockCopy(data, 0, c.buf, c.len + 8, (int)length);
            c.len = need;
            if (!Flush(c)) { Fail(to); return false; }
            return true;
        }

        static int FindPacket(int channel)
        {
            for (int i = 0; i < inbox.Count; i++) if (inbox[i].channel == channel) return i;
            return -1;
        }

        internal static bool Available(out uint size, int channel)
        {
            size = 0;
            if (!running) return false;
            int i = FindPacket(channel);
            if (i < 0) { Pump(); i = FindPacket(channel); }
            if (i < 0) return false;
            size = (uint)inbox[i].data.Length;
            return true;
        }

        /// <summary>Takes the next packet; one larger than the buffer is dropped and reported false.</summary>
        internal static bool Read(byte[] dest, uint cubDest, out uint size, out CSteamID remote, int channel)
        {
            size = 0; remote = CSteamID.Nil;
            if (!running) return false;
            int i = FindPacket(channel);
            if (i < 0) return false;
            var p = inbox[i];
            inbox.RemoveAt(i);
            inboxBytes -= p.data.Length;
            remote = new CSteamID(p.from);
            if (dest == null || p.data.Length > cubDest || p.data.Length > dest.Length) return false;
            Buffer.BlockCopy(p.data, 0, dest, 0, p.data.Length);
            size = (uint)p.data.Length;
            return true;
        }

        internal static bool Accept(ulong user)
        {
            if (!running || user == 0) return false;
            sessions.Add(user);
            requested.Remove(user);
            if (held.Remove(user, out var list))
                foreach (var p in list) { inbox.Add(p); inboxBytes += p.data.Length; }
            return true;
        }

        internal static bool Close(ulong user)
        {
            if (!running || user == 0) return false;
            if (outgoing.Remove(user, out var c)) FlushAndClose(c);
            sessions.Remove(user); requested.Remove(user); failed.Remove(user); held.Remove(user);
            return true;
        }
    }
}
