// Replaces Netcode for GameObjects' NetworkObject, NetworkBehaviour and NetworkVariable<T>. The server
// spawns and despawns objects; each client that sees an object gets an instance of the registered
// prefab it came from, with the server's NetworkVariable values, and loses it on despawn or disconnect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [SerializeField] internal int PrefabHash; // 1 + the prefab's place in AddNetworkPrefab
        internal int PrefabIndex;
        internal readonly HashSet<ulong> Observers = new();
        List<INetworkVariable> variables;
        NetworkBehaviour[] behaviours;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        /// Decides, at spawn and when a client connects, whether that client gets the object.
        public Func<ulong, bool> CheckObjectVisibility;

        public void Spawn(bool destroyWithScene = false) => NetworkManager.Instance.Spawn(this, NetworkManager.ServerClientId);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => NetworkManager.Instance.Spawn(this, clientId);
        public void Despawn(bool destroy = true) => NetworkManager.Instance?.Despawn(this, destroy, true);
        public void NetworkShow(ulong clientId) => NetworkManager.Instance.Show(this, clientId);
        public bool IsNetworkVisibleTo(ulong clientId) => Observers.Contains(clientId);

        NetworkBehaviour[] Behaviours => behaviours ??= GetComponents<NetworkBehaviour>();
        internal List<INetworkVariable> Variables => variables ??= Behaviours.SelectMany(NetworkBehaviour.VariablesOf).ToList();

        internal void Notify(bool spawned)
        {
            foreach (var b in Behaviours)
            {
                try { if (spawned) b.OnNetworkSpawn(); else b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;
        public NetworkObject NetworkObject => networkObject != null ? networkObject : networkObject = GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager.Instance != null && NetworkManager.Instance.IsServer;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        static readonly Dictionary<Type, FieldInfo[]> fields = new();

        /// The behaviour's NetworkVariable fields, in declaration order (the same in every process).
        internal static IEnumerable<INetworkVariable> VariablesOf(NetworkBehaviour b)
        {
            Type type = b.GetType();
            if (!fields.TryGetValue(type, out var list))
            {
                var found = new List<FieldInfo>();
                for (Type t = type; t != typeof(NetworkBehaviour); t = t.BaseType)
                    found.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(INetworkVariable).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken));
                fields[type] = list = found.ToArray();
            }
            return list.Select(f => (INetworkVariable)f.GetValue(b)).Where(v => v != null);
        }
    }

    public enum NetworkVariableWritePermission { Server }

    interface INetworkVariable
    {
        bool Dirty { get; set; }
        void Write(FastBufferWriter w);
        void Read(FastBufferReader r);
    }

    /// A value the server sends to every client that sees its object. A change (a value not Equal to
    /// the old one) is sent on the next network tick.
    public class NetworkVariable<T> : INetworkVariable
    {
        T value;
        readonly NetworkVariableWritePermission writePermission;
        bool INetworkVariable.Dirty { get; set; }

        public NetworkVariable(T value = default, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value; writePermission = writePerm;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ((INetworkVariable)this).Dirty = true;
            }
        }

        void INetworkVariable.Write(FastBufferWriter w) => Codec<T>.Write(w, value);
        void INetworkVariable.Read(FastBufferReader r) => value = Codec<T>.Read(r);
    }
}
