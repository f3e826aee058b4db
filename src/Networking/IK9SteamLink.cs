using System.Collections.Generic;

namespace K9_Patrol.Source.Networking;

/// <summary>
/// Snapshot row for the host → clients unit broadcast.
/// </summary>
internal struct K9SnapshotEntry
{
    internal int OfficerId;
    /// <summary>
    /// Carried with the integer id so receivers can match the officer by either key.
    /// </summary>
    internal string OfficerGuid;
    internal byte State;
    internal string TargetPlayerCode;
}

/// <summary>
/// Transport for K9 Patrol's host ↔ client party broadcast.
/// </summary>
internal interface IK9SteamLink
{
    bool IsInLobby { get; }

    /// <summary>Player code of the local player.</summary>
    string LocalPlayerCode { get; }

    bool Init();
    void Pump();
    void Dispose();

    /// <summary>
    /// Host only; both payloads are strings, so clients must parse them back.
    /// </summary>
    void PublishHostKeys(string tuningPayload, string scentsPayload);
    void PublishModBeacon();
    List<string> GetMembersWithoutMod();

    /// <summary>Client → host.</summary>
    void SendContrabandToHost(uint seq, byte flags, byte minStealth, float scent);

    /// <summary>Host → clients.</summary>
    void BroadcastUnit(byte op, int officerId, string officerGuid, byte state, string targetPlayerCode);
    /// <summary>
    /// Sends full state at once, unlike BroadcastUnit, which sends a single officer's change.
    /// </summary>
    void BroadcastSnapshot(List<K9SnapshotEntry> entries);
    void BroadcastEvent(byte kind, int officerId, string officerGuid);
}
