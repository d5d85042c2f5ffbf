// Stand-in for Netcode for GameObjects, in-process: no other machine is reachable, so RPCs are plain calls that run here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public GameObject PlayerPrefab;
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients => IsServer ? clients : throw new InvalidOperationException("ConnectedClients should only be accessed on server.");
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        internal readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        internal ulong nextObjectId;
        ulong nextClientId;

        void Awake() => Singleton = this;

        public bool StartHost()
        {
            (IsServer, IsClient, IsHost, LocalClientId, nextClientId) = (true, true, true, 0, 1);
            Connect(0);
            return true;
        }

        public bool StartClient()
        {
            (IsClient, LocalClientId) = (true, 1);
            Connect(1);
            return true;
        }

        public void Shutdown()
        {
            foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.ToArray())
                o.Despawn(true);
            clients.Clear();
            (IsServer, IsClient, IsHost, IsConnectedClient) = (false, false, false, false);
        }

        // The start plays the other machines: a remote player joins this host, or leaves it; on a client the host (0) goes away.
        public ulong RemoteJoin() => Connect(nextClientId++);

        public void RemoteLeave(ulong clientId)
        {
            if (!IsServer)
            {
                Shutdown();
                return;
            }
            clients[clientId].PlayerObject.Despawn(true);
            clients.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        ulong Connect(ulong clientId)
        {
            NetworkObject player = SpawnManager.InstantiateAndSpawn(PlayerPrefab.GetComponent<NetworkObject>(), clientId);
            clients[clientId] = new NetworkClient { ClientId = clientId, PlayerObject = player };
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(clientId);
            return clientId;
        }
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        public NetworkObject InstantiateAndSpawn(NetworkObject networkPrefab, ulong ownerClientId = 0)
        {
            NetworkObject o = UnityEngine.Object.Instantiate(networkPrefab.gameObject).GetComponent<NetworkObject>();
            o.Spawn(ownerClientId);
            return o;
        }

        public NetworkObject GetPlayerNetworkObject(ulong clientId) =>
            NetworkManager.Singleton.clients.TryGetValue(clientId, out NetworkClient client) ? client.PlayerObject : null;
    }

    public class NetworkObject : Component
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }

        /// <summary>
        /// The destroyWithScene argument is ignored. Netcode throws when a non-server spawns, but
        /// this stub spawns with no server check and gives ownership to client 0.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => Spawn(0);

        internal void Spawn(ulong ownerClientId)
        {
            (NetworkObjectId, OwnerClientId) = (++NetworkManager.Singleton.nextObjectId, ownerClientId);
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in gameObject.components.OfType<NetworkBehaviour>().ToArray())
                b.OnNetworkSpawn();
        }

        /// <summary>
        /// Netcode calls OnNetworkDespawn on the object's NetworkBehaviours, but this stub only
        /// drops the object from SpawnedObjects and destroys it if asked.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy)
                Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkObject && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsClient => NetworkManager && NetworkManager.IsClient;
        public virtual void OnNetworkSpawn() { }
    }

    public class ServerRpcAttribute : Attribute { }

    public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams
    {
        ulong? sender;
        public ulong SenderClientId { get => sender ?? NetworkManager.Singleton.LocalClientId; set => sender = value; }
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>
    /// Empty here, whereas Netcode's NetworkRigidbody makes the Rigidbody kinematic on instances
    /// that lack authority.
    /// </summary>
    public class NetworkRigidbody : NetworkBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : UnityEngine.Component
    {
        public string Address;
        public ushort Port;

        /// <summary>
        /// Only the address and port are kept. The allocation, key and connection bytes that Unity
        /// Transport passes to the relay are ignored.
        /// </summary>
        public void SetHostRelayData(string ipAddress, ushort port, byte[] allocationIdBytes, byte[] key, byte[] connectionData) =>
            (Address, Port) = (ipAddress, port);

        public void SetClientRelayData(string ipAddress, ushort port, byte[] allocationIdBytes, byte[] key, byte[] connectionData, byte[] hostConnectionData) =>
            (Address, Port) = (ipAddress, port);
    }
}
