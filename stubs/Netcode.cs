// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): one host that is server, owner and
// local client at once, so [ClientRpc] and [ServerRpc] methods simply run where they are called.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    /// <summary>The default names client 0, the host's own.</summary>
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }

    public sealed class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        public void Spawn(bool destroyWithScene = false)
        {
            IsSpawned = true;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }
        /// <summary>Calls OnNetworkDespawn, then destroys the object.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => true;
        public bool IsOwner => true;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
