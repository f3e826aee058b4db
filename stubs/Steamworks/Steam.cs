// Stand-in for the Steam client (Steamworks.NET). This machine's user comes from settings (UserId,
// UserName); a lobby is a folder shared by the processes on this machine (LobbyFolder): owner, members,
// lobby data and member data are files, and P2P packets are files in the receiver's inbox per channel.
// Changes are noticed by polling in SteamAPI.RunCallbacks. No sockets, no addresses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Steamworks
{
    /// <summary>
    /// Lobby state lives in files under SteamAPI.LobbyFolder, each written to a temporary file and
    /// then moved into place. SteamMatchmaking keeps a snapshot of members, owner and lobby data,
    /// and Poll, run from RunCallbacks at most every 50 ms, compares that snapshot with the folder
    /// to raise join and data-change events. Packets are files named by send time, sender and a
    /// counter, read oldest name first and deleted once read.
    /// </summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => !(a == b);
    }

    /// <summary>
    /// Only two send types exist in this stub; Steamworks.NET also has the unreliable no-delay and
    /// reliable-with-buffering values.
    /// </summary>
    public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendReliable = 2 }

    public static class SteamAPI
    {
        /// <summary>Stand-in settings: this machine's Steam user.</summary>
        public static ulong UserId { get; set; } = 76561190000000001UL;
        public static string UserName { get; set; } = "Player";
        /// <summary>Stand-in setting: the folder that holds the shared lobby (none: no lobby can be made).</summary>
        public static string LobbyFolder { get; set; }

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Always succeeds here, while the real SteamAPI.Init returns false when Steam is not
        /// running.
        /// </summary>
        public static bool Init() { IsInitialized = true; return true; }
        public static void Shutdown() { SteamMatchmaking.LeaveLobby(); IsInitialized = false; }
        public static void RunCallbacks() { if (IsInitialized) SteamMatchmaking.Poll(); }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamAPI.UserId);
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID id) => SteamMatchmaking.MemberName(id);
    }

    public static class SteamMatchmaking
    {
        public static event Action<bool> LobbyEntered;            // true when this machine created it
        public static event Action LobbyLeft;
        public static event Action<string, string> LobbyDataChanged; // key, new value
        public static event Action<CSteamID> MemberJoined;

        private static string _dir;
        private static bool? _pendingEnter;
        private static bool _pendingLeft;
        // What the last poll saw, as Steam keeps it between callbacks: the owner never changes here.
        private static HashSet<ulong> _members = new HashSet<ulong>();
        /// <summary>
        /// Steam hands ownership to another member when the owner leaves; here _owner is read once
        /// on entering.
        /// </summary>
        private static CSteamID _owner;
        private static Dictionary<string, string> _data = new Dictionary<string, string>();
        private static DateTime _nextPoll;

        public static bool InLobby => _dir != null;

        public static bool CreateLobby()
        {
            if (!SteamAPI.IsInitialized || string.IsNullOrEmpty(SteamAPI.LobbyFolder)) return false;
            // A new lobby clears only what the stand-in keeps in the folder; other files there stay.
            foreach (string sub in new[] { "data", "members", "memberdata", "p2p" })
            {
                string dir = Path.Combine(SteamAPI.LobbyFolder, sub);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            Write(Path.Combine(SteamAPI.LobbyFolder, "owner"), SteamAPI.UserId.ToString());
            return Enter(true);
        }

        public static bool JoinLobby()
        {
            if (!SteamAPI.IsInitialized || string.IsNullOrEmpty(SteamAPI.LobbyFolder)) return false;
            if (!File.Exists(Path.Combine(SteamAPI.LobbyFolder, "owner"))) return false;
            return Enter(false);
        }

        private static bool Enter(bool created)
        {
            _dir = SteamAPI.LobbyFolder;
            Write(Path.Combine(_dir, "members", SteamAPI.UserId.ToString()), SteamAPI.UserName);
            string inbox = Path.Combine(_dir, "p2p", SteamAPI.UserId.ToString());
            if (Directory.Exists(inbox)) Directory.Delete(inbox, true);
            // A new lobby has only its owner: whoever joins next is seen joining.
            _members = created ? new HashSet<ulong> { SteamAPI.UserId } : ListMembers();
            _owner = ulong.TryParse(Read(Path.Combine(_dir, "owner")), out ulong owner) ? new CSteamID(owner) : CSteamID.Nil;
            _data = ReadData();
            _pendingEnter = created;
            return true;
        }

        /// <summary>
        /// Steam posts no callback for leaving a lobby, but this stub raises LobbyLeft on the next
        /// RunCallbacks.
        /// </summary>
        public static void LeaveLobby()
        {
            if (_dir == null) return;
            TryDelete(Path.Combine(_dir, "members", SteamAPI.UserId.ToString()));
            try { Directory.Delete(Path.Combine(_dir, "memberdata", SteamAPI.UserId.ToString()), true); } catch { }
            _dir = null;
            _pendingLeft = true;
        }

        public static CSteamID GetLobbyOwner() => _dir == null ? CSteamID.Nil : _owner;

        public static List<CSteamID> GetMembers() =>
            _dir == null ? new List<CSteamID>() : _members.OrderBy(id => id).Select(id => new CSteamID(id)).ToList();

        private static HashSet<ulong> ListMembers()
        {
            var set = new HashSet<ulong>();
            string dir = Path.Combine(_dir, "members");
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir))
                    if (ulong.TryParse(Path.GetFileName(f), out ulong id)) set.Add(id);
            return set;
        }

        internal static string MemberName(CSteamID id) => _dir == null ? "" : Read(Path.Combine(_dir, "members", id.m_SteamID.ToString())) ?? "";

        public static string GetLobbyData(string key) => _dir == null ? "" : Read(Path.Combine(_dir, "data", Escape(key))) ?? "";

        public static bool SetLobbyData(string key, string value)
        {
            if (_dir == null || GetLobbyOwner().m_SteamID != SteamAPI.UserId) return false;
            Write(Path.Combine(_dir, "data", Escape(key)), value ?? "");
            return true;
        }

        public static void SetLobbyMemberData(string key, string value)
        {
            if (_dir != null) Write(Path.Combine(_dir, "memberdata", SteamAPI.UserId.ToString(), Escape(key)), value ?? "");
        }

        public static string GetLobbyMemberData(CSteamID member, string key) =>
            _dir == null ? "" : Read(Path.Combine(_dir, "memberdata", member.m_SteamID.ToString(), Escape(key))) ?? "";

        /// <summary>Delivers what changed in the lobby folder since the last poll as callbacks.</summary>
        internal static void Poll()
        {
            if (_pendingEnter.HasValue) { bool c = _pendingEnter.Value; _pendingEnter = null; LobbyEntered?.Invoke(c); }
            if (_pendingLeft) { _pendingLeft = false; LobbyLeft?.Invoke(); }
            if (_dir == null || DateTime.UtcNow < _nextPoll) return;
            _nextPoll = DateTime.UtcNow.AddMilliseconds(50);

            // Only arrivals raise an event here; members who leave raise none, while Steam reports
            // departures through LobbyChatUpdate_t.
            HashSet<ulong> was = _members;
            _members = ListMembers();
            foreach (ulong id in _members) if (!was.Contains(id)) MemberJoined?.Invoke(new CSteamID(id));

            Dictionary<string, string> data = ReadData(), before = _data;
            _data = data;
            foreach (var kv in data)
                if (!before.TryGetValue(kv.Key, out string old) || old != kv.Value) LobbyDataChanged?.Invoke(kv.Key, kv.Value);
        }

        private static Dictionary<string, string> ReadData()
        {
            var d = new Dictionary<string, string>();
            string dir = Path.Combine(_dir, "data");
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir))
                    if (!f.EndsWith(".tmp")) d[Uri.UnescapeDataString(Path.GetFileName(f))] = Read(f) ?? "";
            return d;
        }

        internal static string Folder => _dir;
        private static string Escape(string key) => Uri.EscapeDataString(key);

        internal static void Write(string path, string text) => WriteBytes(path, System.Text.Encoding.UTF8.GetBytes(text));

        internal static void WriteBytes(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, true);
        }

        internal static string Read(string path)
        {
            for (int i = 0; i < 3; i++)
            {
                try { return File.Exists(path) ? File.ReadAllText(path) : null; }
                catch (IOException) { Thread.Sleep(2); }
            }
            return null;
        }

        internal static void TryDelete(string path) { try { File.Delete(path); } catch { } }
    }

    public static class SteamNetworking
    {
        private static long _sent;

        private static string Inbox(ulong member, int channel) =>
            Path.Combine(SteamMatchmaking.Folder, "p2p", member.ToString(), channel.ToString());

        /// <summary>
        /// sendType is ignored and every packet stays as a file until read, so even unreliable
        /// sends arrive, unlike Steam, which can drop them.
        /// </summary>
        public static bool SendP2PPacket(CSteamID remote, byte[] data, uint size, EP2PSend sendType, int channel)
        {
            if (SteamMatchmaking.Folder == null || data == null) return false;
            var copy = new byte[size];
            Array.Copy(data, copy, (int)size);
            string name = $"{DateTime.UtcNow.Ticks:D20}-{SteamAPI.UserId}-{Interlocked.Increment(ref _sent):D8}.pkt";
            SteamMatchmaking.WriteBytes(Path.Combine(Inbox(remote.m_SteamID, channel), name), copy);
            return true;
        }

        private static string Next(int channel)
        {
            if (SteamMatchmaking.Folder == null) return null;
            string dir = Inbox(SteamAPI.UserId, channel);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir, "*.pkt").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).FirstOrDefault();
        }

        public static bool IsP2PPacketAvailable(out uint msgSize, int channel)
        {
            msgSize = 0;
            string f = Next(channel);
            if (f == null) return false;
            msgSize = (uint)new FileInfo(f).Length;
            return true;
        }

        public static bool ReadP2PPacket(byte[] dest, uint size, out uint msgSize, out CSteamID remote, int channel)
        {
            msgSize = 0;
            remote = CSteamID.Nil;
            string f = Next(channel);
            if (f == null) return false;
            byte[] data;
            try { data = File.ReadAllBytes(f); } catch (IOException) { return false; }
            SteamMatchmaking.TryDelete(f);
            string[] parts = Path.GetFileNameWithoutExtension(f).Split('-');
            remote = new CSteamID(ulong.Parse(parts[1]));
            msgSize = (uint)Math.Min(size, data.Length);
            Array.Copy(data, dest, (int)msgSize);
            return true;
        }
    }
}
