// Replaces Netcode for GameObjects' NetworkManager (with NetworkConfig, connection approval,
// CustomMessagingManager and NetworkDelivery). The dedicated server and each client run in separate
// processes; the NetworkManager's Update pumps the transport and, on the server, runs the network
// tick that sends changed NetworkVariables to the clients that see their objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Three of Netcode's delivery modes are declared here; its Unreliable and Reliable modes are
    /// not.
    /// </summary>
    public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkConfig
    {
        public ushort ProtocolVersion;
        public NetworkTransport NetworkTransport;
        /// <summary>
        /// Never read here, so no scenes are synchronized, unlike Netcode, which syncs loaded
        /// scenes to clients when this is on.
        /// </summary>
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        /// <summary>
        /// Never read here; Netcode uses it to refuse clients whose prefab lists differ.
        /// </summary>
        public bool ForceSamePrefabs = true;
        public uint TickRate = 30;
    }

    /// <summary>
    /// Empty here, and the server passes a fresh one, so the callback learns nothing of the client,
    /// unlike Netcode's request with ClientNetworkId and Payload.
    /// </summary>
    public class ConnectionApprovalRequest { }

    public class ConnectionApprovalResponse
    {
        /// <summary>
        /// CreatePlayerObject is never read, so approval spawns no player object, unlike Netcode,
        /// which spawns the player prefab when it is set.
        /// </summary>
        public bool Approved, CreatePlayerObject, Pending;
        public string Reason;
    }

    /// <summary>
    /// Empty here, unlike Netcode's NetworkClient with ClientId, PlayerObject and OwnedObjects.
    /// </summary>
    public class NetworkClient { }

    public class CustomMessagingManager
    {
        readonly NetworkManager manager;
        readonly Dictionary<string, Action<ulong, FastBufferReader>> handlers = new();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, Action<ulong, FastBufferReader> callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var w = manager.Message(NetworkManager.Named);
            w.WriteValueSafe(messageName);
            w.Write(messageStream.Span);
            manager.Send(clientId, w, networkDelivery != NetworkDelivery.UnreliableSequenced);
        }

        internal void Receive(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out string name);
            if (handlers.TryGetValue(name, out var handler)) handler(sender, r.Slice(r.Remaining));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal const byte Request = 1, Approved = 2, Refused = 3, SpawnMessage = 4, DespawnMessage = 5, Variables = 6, Named = 7;
        internal static NetworkManager Instance;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        readonly Dictionary<ulong, NetworkClient> clients = new();
        readonly List<ulong> clientIds = new();
        /// <summary>
        /// Readable on a client here, where both stay empty; Netcode throws NotServerException when
        /// they are read off the server.
        /// </summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;

        readonly List<GameObject> prefabs = new();
        internal readonly SortedDictionary<ulong, NetworkObject> Spawned = new();
        readonly List<(ulong client, ConnectionApprovalResponse response)> pending = new();
        Link link;
        ulong lastObjectId;
        double nextTick;

        public NetworkManager() { Instance = this; }

        /// Both processes register the same prefabs in the same order; the index names the prefab on the wire.
        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefabs.Contains(prefab)) return;
            prefabs.Add(prefab);
            var n = prefab.GetComponent<NetworkObject>();
            // Netcode matches prefabs across processes by GlobalObjectIdHash, not by registration
            // order.
            if (n != null) n.PrefabHash = prefabs.Count;
        }

        public bool StartServer() => Begin(true);
        public bool StartClient() => Begin(false);

        bool Begin(bool server)
        {
            if (IsListening) { Debug.LogWarning("NetworkManager: already listening"); return false; }
            Instance = this;
            try { link = NetworkConfig.NetworkTransport.Open(server); }
            catch (Exception e) { Debug.LogError("NetworkManager: could not start the " + (server ? "server" : "client") + ": " + e.Message); return false; }
            IsServer = server; IsClient = !server; IsListening = true; IsConnectedClient = false;
            LocalClientId = ServerClientId; DisconnectReason = ""; lastObjectId = 0; nextTick = 0;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>
        /// discardMessageQueue is ignored here.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (link == null) return;
            if (IsClient) { EndClient(); return; }
            foreach (var o in Spawned.Values.ToArray()) Despawn(o, true, false);
            Stop();
        }

        void Stop()
        {
            link.Stop(); link = null;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            clients.Clear(); clientIds.Clear(); pending.Clear();
        }

        void OnApplicationQuit() => Shutdown();

        // ---- sending ----
        internal FastBufferWriter Message(byte kind) { var w = new FastBufferWriter(); w.Write(kind); return w; }

        internal void Send(ulong to, FastBufferWriter w, bool reliable = true)
        {
            if (link == null || (IsServer && !clients.ContainsKey(to) && w.Buffer[0] != Refused)) return;
            link.Send(IsServer ? to : ServerClientId, w.Buffer, w.Position, reliable);
        }

        public void DisconnectClient(ulong clientId)
        {
            // Returns silently off the server, where Netcode's DisconnectClient throws
            // NotServerException.
            if (!IsServer || !clients.ContainsKey(clientId)) return;
            Send(clientId, Message(Refused).Also(w => w.WriteValueSafe("")));
            link.Disconnect(clientId);
            RemoveClient(clientId);
        }

        // ---- the frame: transport events, approvals, the network tick ----
        void Update()
        {
            while (link != null && link.Events.TryDequeue(out var e))
            {
                try { Handle(e.kind, e.peer, e.data); }
                catch (Exception x) { Debug.LogException(x); }
            }
            if (link == null || !IsServer) return;
            foreach (var p in pending.ToArray()) if (!p.response.Pending) { pending.Remove(p); Decide(p.client, p.response); }
            double now = link.Now;
            if (now >= nextTick)
            {
                nextTick = Math.Max(nextTick + 1.0 / Math.Max(1u, NetworkConfig.TickRate), now - 0.5);
                SendChanges();
            }
        }

        void Handle(LinkEvent kind, ulong peer, byte[] data)
        {
            if (IsServer)
            {
                if (kind == LinkEvent.Disconnected) RemoveClient(peer);
                if (kind != LinkEvent.Data || data.Length == 0) return;
                var r = new FastBufferReader(data, 1, data.Length);
                if (data[0] == Request && !clients.ContainsKey(peer) && !pending.Any(p => p.client == peer)) Approve(peer, r.Read<ushort>());
                else if (data[0] == Named && clients.ContainsKey(peer)) CustomMessagingManager.Receive(peer, r);
                return;
            }
            if (kind == LinkEvent.Connected) Send(ServerClientId, Message(Request).Also(w => w.Write(NetworkConfig.ProtocolVersion)));
            else if (kind == LinkEvent.Disconnected) EndClient();
            else if (data.Length > 0) ClientMessage(data[0], new FastBufferReader(data, 1, data.Length));
        }

        void Approve(ulong client, ushort version)
        {
            var response = new ConnectionApprovalResponse { Approved = true };
            if (version != NetworkConfig.ProtocolVersion) response.Approved = false;
            else if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                ConnectionApprovalCallback(new ConnectionApprovalRequest(), response);
                if (response.Pending) { pending.Add((client, response)); return; }
            }
            Decide(client, response);
        }

        void Decide(ulong client, ConnectionApprovalResponse response)
        {
            if (!response.Approved)
            {
                Send(client, Message(Refused).Also(w => w.WriteValueSafe(response.Reason ?? "")));
                link.Disconnect(client);
                return;
            }
            clients[client] = new NetworkClient();
            clientIds.Add(client);
            Send(client, Message(Approved).Also(w => w.Write(client)));
            foreach (var o in Spawned.Values)
                if (o.CheckObjectVisibility == null || o.CheckObjectVisibility(client)) { o.Observers.Add(client); SendSpawn(o, client); }
            OnClientConnectedCallback?.Invoke(client);
        }

        void RemoveClient(ulong client)
        {
            pending.RemoveAll(p => p.client == client);
            if (!clients.Remove(client)) return;
            clientIds.Remove(client);
            foreach (var o in Spawned.Values) o.Observers.Remove(client);
            OnClientDisconnectCallback?.Invoke(client);
            foreach (var o in Spawned.Values.Where(o => o.OwnerClientId == client).ToArray()) Despawn(o, true, true);
        }

        // ---- client side ----
        void ClientMessage(byte kind, FastBufferReader r)
        {
            switch (kind)
            {
                case Approved:
                    LocalClientId = r.Read<ulong>();
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Refused:
                    r.ReadValueSafe(out string reason);
                    DisconnectReason = reason;
                    EndClient();
                    break;
                case SpawnMessage:
                    ulong id = r.Read<ulong>(), owner = r.Read<ulong>();
                    int prefab = r.Read<int>();
                    if (prefab < 0 || prefab >= prefabs.Count) { Debug.LogError("NetworkManager: unknown network prefab " + prefab); return; }
                    // The spawn message carries no transform, so instances start at the origin
                    // unrotated, unlike Netcode, which sends position and rotation with a spawn.
                    var o = Instantiate(prefabs[prefab], Vector3.zero, Quaternion.identity).GetComponent<NetworkObject>();
                    o.NetworkObjectId = id; o.OwnerClientId = owner;
                    ReadVariables(o, r);
                    Spawned[id] = o;
                    o.IsSpawned = true;
                    o.Notify(true);
                    break;
                case DespawnMessage:
                    if (Spawned.TryGetValue(r.Read<ulong>(), out var gone)) Despawn(gone, true, false);
                    break;
                case Variables:
                    while (r.Remaining > 0)
                    {
                        ulong objectId = r.Read<ulong>();
                        int index = r.Read<ushort>();
                        var value = r.Slice(r.Read<int>());
                        if (Spawned.TryGetValue(objectId, out var target) && index < target.Variables.Count) target.Variables[index].Read(value);
                    }
                    break;
                case Named:
                    CustomMessagingManager.Receive(ServerClientId, r);
                    break;
            }
        }

        void EndClient()
        {
            ulong self = LocalClientId;
            foreach (var o in Spawned.Values.ToArray()) Despawn(o, true, false);
            Stop();
            OnClientDisconnectCallback?.Invoke(self);
        }

        // ---- objects ----
        internal void Spawn(NetworkObject o, ulong owner)
        {
            // Netcode throws NotServerException and SpawnStateException for these two cases, not
            // InvalidOperationException.
            if (!IsServer) throw new InvalidOperationException("Only the server can spawn network objects");
            if (o.IsSpawned) throw new InvalidOperationException("The object is already spawned");
            // The prefab number travels with the clone (a serialized field); failing that, the clone's name.
            o.PrefabIndex = o.PrefabHash - 1;
            if (o.PrefabIndex < 0 || o.PrefabIndex >= prefabs.Count) o.PrefabIndex = prefabs.FindIndex(p => o.name == p.name || o.name == p.name + "(Clone)");
            if (o.PrefabIndex < 0) throw new InvalidOperationException(o.name + " is not an instance of a registered network prefab");
            o.NetworkObjectId = ++lastObjectId;
            o.OwnerClientId = owner;
            o.IsSpawned = true;
            Spawned[o.NetworkObjectId] = o;
            o.Notify(true);
            foreach (var v in o.Variables) v.Dirty = false;
            foreach (ulong client in clientIds)
                if (o.CheckObjectVisibility == null || o.CheckObjectVisibility(client)) { o.Observers.Add(client); SendSpawn(o, client); }
        }

        internal void Show(NetworkObject o, ulong client)
        {
            // Returns silently where Netcode's NetworkShow throws: off the server, on an unspawned
            // object, or when the client already sees it.
            if (!IsServer || !o.IsSpawned || !clients.ContainsKey(client) || !o.Observers.Add(client)) return;
            SendSpawn(o, client);
        }

        internal void Despawn(NetworkObject o, bool destroy, bool tell)
        {
            // Unspawned objects are skipped and the caller's role is not checked, while Netcode's
            // despawn throws SpawnStateException or NotServerException in those cases.
            if (!o.IsSpawned) return;
            if (tell) foreach (ulong client in o.Observers) Send(client, Message(DespawnMessage).Also(w => w.Write(o.NetworkObjectId)));
            o.Observers.Clear();
            o.Notify(false);
            o.IsSpawned = false;
            Spawned.Remove(o.NetworkObjectId);
            if (destroy) Destroy(o.gameObject);
        }

        void SendSpawn(NetworkObject o, ulong client)
        {
            var w = Message(SpawnMessage);
            w.Write(o.NetworkObjectId); w.Write(o.OwnerClientId); w.Write(o.PrefabIndex);
            foreach (var v in o.Variables) WriteSized(w, v.Write);
            Send(client, w);
        }

        static void WriteSized(FastBufferWriter w, Action<FastBufferWriter> write)
        {
            w.Write(0);
            int start = w.Position;
            write(w);
            int length = w.Position - start;
            BitConverter.TryWriteBytes(w.Buffer.AsSpan(start - 4), length);
        }

        static void ReadVariables(NetworkObject o, FastBufferReader r)
        {
            foreach (var v in o.Variables) v.Read(r.Slice(r.Read<int>()));
        }

        void SendChanges()
        {
            var batches = new Dictionary<ulong, FastBufferWriter>();
            foreach (var o in Spawned.Values)
                for (int i = 0; i < o.Variables.Count; i++)
                {
                    var v = o.Variables[i];
                    if (!v.Dirty) continue;
                    v.Dirty = false;
                    if (o.Observers.Count == 0) continue;
                    var one = new FastBufferWriter();
                    one.Write(o.NetworkObjectId); one.Write((ushort)i);
                    WriteSized(one, v.Write);
                    foreach (ulong client in o.Observers)
                    {
                        if (!batches.TryGetValue(client, out var batch)) batches[client] = batch = Message(Variables);
                        batch.Write(one.Span);
                    }
                }
            foreach (var b in batches) Send(b.Key, b.Value);
        }
    }

    static class WriterExtensions
    {
        internal static FastBufferWriter Also(this FastBufferWriter w, Action<FastBufferWriter> write) { write(w); return w; }
    }
}
