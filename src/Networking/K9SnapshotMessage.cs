/*
 * Turns a list of officer entries into a pipe-separated UTF-8 text message and parses it back. The
 * first segment is the protocol version. Each later segment holds four tilde-separated fields:
 * officer id, guid, state byte and target player code. Deserialize sets Accepted only after every
 * segment parses. On any failure it returns early, so Entries keeps its previous list and Accepted
 * stays false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SteamNetworkLib.Models;

namespace K9_Patrol.Source.Networking
{
    internal sealed class K9SnapshotMessage : P2PMessage
    {
        internal const string TypeName = "k9p.snapshot";

        public override string MessageType => TypeName;
        public bool Accepted { get; private set; }

        public List<Entry> Entries = new List<Entry>();

        public K9SnapshotMessage() { }

        internal K9SnapshotMessage(List<Entry> entries)
        {
            Entries = entries ?? new List<Entry>();
            // A message built from entries is accepted without parsing. The parameterless
            // constructor leaves Accepted false until Deserialize succeeds.
            Accepted = true;
        }

        public override byte[] Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(K9Proto.Version.ToString(K9Proto.Inv));
            foreach (var e in Entries)
            {
                // For example, officer 3 with guid "g", state 2 and no target appends "|3~g~2~". A
                // null guid or target is written as empty.
                sb.Append('|')
                  .Append(e.OfficerId.ToString(K9Proto.Inv)).Append('~')
                  .Append(e.OfficerGuid ?? string.Empty).Append('~')
                  .Append(e.State.ToString(K9Proto.Inv)).Append('~')
                  .Append(e.TargetPlayerCode ?? string.Empty);
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public override void Deserialize(byte[] data)
        {
            Accepted = false;
            try
            {
                string[] seg = Encoding.UTF8.GetString(data).Split('|');
                if (seg.Length < 1) return;
                int v;
                // Only K9Proto.Version is read; any other version is rejected rather than parsed.
                if (!K9Proto.TryVersion(seg[0], out v) || v != K9Proto.Version) return;

                // A payload holding only the version gives an empty list that is still accepted.
                var list = new List<Entry>(seg.Length - 1);
                for (int i = 1; i < seg.Length; i++)
                {
                    string[] f = seg[i].Split('~');
                    // An empty trailing target still splits into four fields, so "3~g~2~" passes.
                    if (f.Length != 4) return;     // id,guid,state,tgt
                    int id; if (!int.TryParse(f[0], NumberStyles.Integer, K9Proto.Inv, out id)) return;
                    byte st; if (!byte.TryParse(f[2], NumberStyles.Integer, K9Proto.Inv, out st)) return;
                    list.Add(new Entry { OfficerId = id, OfficerGuid = f[1], State = st, TargetPlayerCode = f[3] });
                }
                Entries = list;
                Accepted = true;
            }
            catch { /* malformed -> Accepted stays false */ }
        }

        internal struct Entry
        {
            internal int    OfficerId;
            internal string OfficerGuid;
            internal byte   State;
            internal string TargetPlayerCode;
        }
    }
}
