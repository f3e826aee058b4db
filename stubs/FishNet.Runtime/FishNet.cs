// Stand-in for FishNet: a NetworkManager that says whether this process is the server, InstanceFinder,
// and NetworkObject/NetworkBehaviour with their ObjectId. No networking happens.
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public bool IsServer { get; set; } = true;
        public bool IsClient { get; set; } = true;
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => InstanceFinder.NetworkManager == null || InstanceFinder.NetworkManager.IsServer;
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager => UnityEngine.Object.FindObjectOfType<Managing.NetworkManager>();
    }
}
