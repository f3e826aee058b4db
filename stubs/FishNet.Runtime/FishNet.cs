// Stand-in for FishNet: a NetworkManager that says whether this process is the server, InstanceFinder,
// and NetworkObject/NetworkBehaviour with their ObjectId. No networking happens.
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public bool IsServer { get; set; } = true;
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
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager => UnityEngine.Object.FindObjectOfType<Managing.NetworkManager>();
    }
}
