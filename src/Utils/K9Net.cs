using FishNet.Managing;
using UnityEngine;

namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// Resolves the FishNet NetworkManager (at most once per interval while it is missing)
    /// and answers whether this session is the server.
    /// </summary>
    internal static class K9Net
    {
        private static NetworkManager _nm;
        private static float _nextResolveAt;
        private const float RESOLVE_INTERVAL = 1f;

        internal static NetworkManager Manager
        {
            get
            {
                // Unity's null check also treats a destroyed manager as missing, which triggers a
                // new lookup.
                if (_nm != null) return _nm;
                // Unscaled so the cooldown still applies while the host pauses (Time.timeScale = 0).
                if (Time.unscaledTime < _nextResolveAt) return null;
                // The next allowed attempt is set before the lookup, so failed lookups run at most
                // once per second.
                _nextResolveAt = Time.unscaledTime + RESOLVE_INTERVAL;

                // InstanceFinder is tried first. The scene search is the slower fallback, used
                // only when it yields nothing.
                try { _nm = FishNet.InstanceFinder.NetworkManager; } catch { /* not ready yet */ }
                if (_nm == null)
                {
                    try { _nm = UnityEngine.Object.FindObjectOfType<NetworkManager>(); }
                    catch { /* not ready yet */ }
                }
                return _nm;
            }
        }

        /// <summary>
        /// True when this session should run the dogs' detection and pursuit — i.e. it's the host,
        /// or no NetworkManager could be found. Also true if the check throws.
        /// </summary>
        internal static bool IsServer()
        {
            try
            {
                NetworkManager m = Manager;
                // A missing manager counts as host, so the sim still runs when no network session
                // can be found.
                return m == null || m.IsServer;
            }
            catch { return true; }
        }
    }
}
