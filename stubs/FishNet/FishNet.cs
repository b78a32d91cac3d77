// Stand-in for FishNet (Il2CppFishNet): whether this game is the server and/or a client, set by the host
// (default: hosting, both true), and NetworkObject, the networked identity of an object.
using UnityEngine;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; } = true;
        public static bool IsClient { get; set; } = true;
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
    }
}
