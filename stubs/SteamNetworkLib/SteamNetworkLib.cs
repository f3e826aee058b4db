// A small working replacement for the SteamNetworkLib library, written from K9 Patrol's calls only, over
// the Steamworks stand-in: SteamNetworkClient (lobby, lobby and member data, members, message handlers),
// P2PManager, P2PMessage, MessageSerializer's own framing, the event args and the member type.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Steamworks;
using SteamNetworkLib.Core;
using SteamNetworkLib.Events;
using SteamNetworkLib.Models;
using SteamNetworkLib.Utilities;

namespace SteamNetworkLib.Models
{
    /// <summary>
    /// P2PManager frames each message with MessageSerializer and hands it to SteamNetworking.
    /// ProcessIncomingMessages drains up to 256 packets per channel, from MinReceiveChannel to
    /// MaxReceiveChannel, and passes each one to the handler registered for its type name, dropping
    /// unframed or unknown ones. Lobby events reach subscribers only after Initialize hooks
    /// SteamMatchmaking and SteamAPI.RunCallbacks is pumped.
    /// </summary>
    public abstract class P2PMessage
    {
        public abstract string MessageType { get; }
        public abstract byte[] Serialize();
        public abstract void Deserialize(byte[] data);
    }

    public class MemberInfo
    {
        public CSteamID SteamId { get; internal set; }
        public ulong SteamId64 => SteamId.m_SteamID;
        public string DisplayName { get; internal set; }
        public bool IsLocalPlayer { get; internal set; }
    }
}

namespace SteamNetworkLib.Events
{
    public class LobbyJoinedEventArgs : EventArgs { }
    public class LobbyCreatedEventArgs : EventArgs { }
    public class LobbyLeftEventArgs : EventArgs { }
    public class LobbyDataChangedEventArgs : EventArgs
    {
        public string Key { get; internal set; }
        public string NewValue { get; internal set; }
    }
    public class MemberJoinedEventArgs : EventArgs
    {
        public MemberInfo Member { get; internal set; }
    }
}

namespace SteamNetworkLib.Utilities
{
    /// <summary>Framing: "SNL1", one byte of type-name length, the type name (UTF-8), then the payload.</summary>
    public static class MessageSerializer
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SNL1");

        public static byte[] SerializeMessage(P2PMessage message)
        {
            byte[] type = Encoding.UTF8.GetBytes(message.MessageType);
            if (type.Length > 255) throw new ArgumentException("message type name too long");
            byte[] payload = message.Serialize() ?? new byte[0];
            var buf = new byte[Magic.Length + 1 + type.Length + payload.Length];
            Magic.CopyTo(buf, 0);
            buf[Magic.Length] = (byte)type.Length;
            type.CopyTo(buf, Magic.Length + 1);
            payload.CopyTo(buf, Magic.Length + 1 + type.Length);
            return buf;
        }

        public static bool IsValidMessage(byte[] data)
        {
            if (data == null || data.Length < Magic.Length + 1) return false;
            for (int i = 0; i < Magic.Length; i++) if (data[i] != Magic[i]) return false;
            return data.Length >= Magic.Length + 1 + data[Magic.Length];
        }

        public static string GetMessageType(byte[] data) =>
            IsValidMessage(data) ? Encoding.UTF8.GetString(data, Magic.Length + 1, data[Magic.Length]) : null;

        public static T CreateMessage<T>(byte[] data) where T : P2PMessage, new()
        {
            if (!IsValidMessage(data)) throw new ArgumentException("not a framed message");
            int start = Magic.Length + 1 + data[Magic.Length];
            var payload = new byte[data.Length - start];
            Array.Copy(data, start, payload, 0, payload.Length);
            var msg = new T();
            msg.Deserialize(payload);
            return msg;
        }
    }
}

namespace SteamNetworkLib.Core
{
    public class NetworkRules
    {
        public int MinReceiveChannel { get; set; }
        public int MaxReceiveChannel { get; set; } = 3;
        public EP2PSend DefaultSendType { get; set; } = EP2PSend.k_EP2PSendReliable;
    }

    public class P2PManager
    {
        private readonly SteamNetworkClient _client;
        internal P2PManager(SteamNetworkClient client) { _client = client; }

        public Task<bool> SendMessageAsync(CSteamID target, P2PMessage message, int channel, EP2PSend sendType)
        {
            byte[] data = MessageSerializer.SerializeMessage(message);
            if (data.Length > GetMaxPacketSize(sendType)) return Task.FromResult(false);
            return Task.FromResult(SteamNetworking.SendP2PPacket(target, data, (uint)data.Length, sendType, channel));
        }

        /// <summary>Sends to every lobby member but this one.</summary>
        public void BroadcastMessage(P2PMessage message, int channel, EP2PSend sendType)
        {
            foreach (MemberInfo m in _client.GetLobbyMembers())
                if (!m.IsLocalPlayer) SendMessageAsync(m.SteamId, message, channel, sendType);
        }

        public int GetMaxPacketSize(EP2PSend sendType) =>
            sendType == EP2PSend.k_EP2PSendUnreliable ? 1200 : 1024 * 1024;
    }
}

namespace SteamNetworkLib
{
    public class SteamNetworkClient : IDisposable
    {
        private readonly NetworkRules _rules;
        private readonly Dictionary<string, Action<byte[], CSteamID>> _handlers = new Dictionary<string, Action<byte[], CSteamID>>();
        private bool _subscribed;

        public event EventHandler<LobbyJoinedEventArgs> OnLobbyJoined;
        public event EventHandler<LobbyCreatedEventArgs> OnLobbyCreated;
        public event EventHandler<LobbyLeftEventArgs> OnLobbyLeft;
        public event EventHandler<LobbyDataChangedEventArgs> OnLobbyDataChanged;
        public event EventHandler<MemberJoinedEventArgs> OnMemberJoined;

        public SteamNetworkClient(NetworkRules rules = null) { _rules = rules ?? new NetworkRules(); }

        public P2PManager P2PManager { get; private set; }
        public ulong LocalPlayerId64 => SteamUser.GetSteamID().m_SteamID;
        public bool IsInLobby => SteamMatchmaking.InLobby;
        public bool IsHost => IsInLobby && SteamMatchmaking.GetLobbyOwner().m_SteamID == LocalPlayerId64;

        /// <summary>False while Steam is not up.</summary>
        public bool Initialize()
        {
            if (!SteamAPI.IsInitialized) return false;
            P2PManager = new P2PManager(this);
            SteamMatchmaking.LobbyEntered += Entered;
            SteamMatchmaking.LobbyLeft += Left;
            SteamMatchmaking.LobbyDataChanged += DataChanged;
            SteamMatchmaking.MemberJoined += Joined;
            _subscribed = true;
            return true;
        }

        private void Entered(bool created)
        {
            if (created) OnLobbyCreated?.Invoke(this, new LobbyCreatedEventArgs());
            else OnLobbyJoined?.Invoke(this, new LobbyJoinedEventArgs());
        }
        private void Left() => OnLobbyLeft?.Invoke(this, new LobbyLeftEventArgs());
        private void DataChanged(string key, string value) => OnLobbyDataChanged?.Invoke(this, new LobbyDataChangedEventArgs { Key = key, NewValue = value });
        private void Joined(CSteamID id) => OnMemberJoined?.Invoke(this, new MemberJoinedEventArgs { Member = Member(id) });

        public string GetLobbyData(string key) => SteamMatchmaking.GetLobbyData(key);
        public void SetLobbyData(string key, string value) { if (!SteamMatchmaking.SetLobbyData(key, value)) throw new InvalidOperationException("only the lobby owner can set lobby data"); }
        public void SetMyData(string key, string value) => SteamMatchmaking.SetLobbyMemberData(key, value);

        public Dictionary<CSteamID, string> GetDataForAllPlayers(string key)
        {
            var d = new Dictionary<CSteamID, string>();
            foreach (CSteamID id in SteamMatchmaking.GetMembers()) d[id] = SteamMatchmaking.GetLobbyMemberData(id, key);
            return d;
        }

        public List<MemberInfo> GetLobbyMembers()
        {
            var list = new List<MemberInfo>();
            foreach (CSteamID id in SteamMatchmaking.GetMembers()) list.Add(Member(id));
            return list;
        }

        public MemberInfo GetHostMember()
        {
            CSteamID owner = SteamMatchmaking.GetLobbyOwner();
            return owner == CSteamID.Nil ? null : Member(owner);
        }

        private MemberInfo Member(CSteamID id) => new MemberInfo
        {
            SteamId = id,
            DisplayName = SteamFriends.GetFriendPersonaName(id),
            IsLocalPlayer = id.m_SteamID == LocalPlayerId64,
        };

        public void RegisterMessageHandler<T>(Action<T, CSteamID> handler) where T : P2PMessage, new()
        {
            _handlers[new T().MessageType] = (data, sender) => handler(MessageSerializer.CreateMessage<T>(data), sender);
        }

        /// <summary>Reads this client's receive channels and hands each framed message to its handler.</summary>
        public void ProcessIncomingMessages()
        {
            if (!IsInLobby) return;
            for (int ch = _rules.MinReceiveChannel; ch <= _rules.MaxReceiveChannel; ch++)
            {
                for (int n = 0; n < 256 && SteamNetworking.IsP2PPacketAvailable(out uint size, ch); n++)
                {
                    var buf = new byte[size];
                    if (!SteamNetworking.ReadP2PPacket(buf, size, out uint read, out CSteamID sender, ch)) break;
                    string type = MessageSerializer.GetMessageType(buf);
                    if (type != null && _handlers.TryGetValue(type, out var h)) h(buf, sender);
                }
            }
        }

        public void Dispose()
        {
            if (!_subscribed) return;
            _subscribed = false;
            SteamMatchmaking.LobbyEntered -= Entered;
            SteamMatchmaking.LobbyLeft -= Left;
            SteamMatchmaking.LobbyDataChanged -= DataChanged;
            SteamMatchmaking.MemberJoined -= Joined;
        }
    }
}
