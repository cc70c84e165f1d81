// Stand-in for FishNet networking: the instance finder, the network manager with its spawnable
// prefab collections, network objects and the owner flag of network behaviours.
using System.Collections.Generic;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>Set by the host.</summary>
        public static Managing.NetworkManager NetworkManager { get; set; }
        /// <summary>True when this process hosts the server; set by the host.</summary>
        public static bool IsServerStarted { get; set; }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        private readonly Dictionary<ushort, Object.PrefabObjects> collections = new();

        /// <summary>The prefab collection with this id, created when asked for and missing.</summary>
        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : Object.PrefabObjects
        {
            if (!collections.TryGetValue(spawnableCollectionId, out var found) && createIfMissing)
            {
                found = (T)System.Activator.CreateInstance(typeof(T));
                found.CollectionId = spawnableCollectionId;
                collections.Add(spawnableCollectionId, found);
            }
            return found as T;
        }
    }
}

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects : ScriptableObject
    {
        internal ushort CollectionId;
    }

    public class SinglePrefabObjects : PrefabObjects
    {
        private readonly List<FishNet.Object.NetworkObject> prefabs = new();

        public int GetObjectCount() => prefabs.Count;
        public FishNet.Object.NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < prefabs.Count ? prefabs[id] : null;

        /// <summary>Files the object under this collection; its prefab id is its index here.</summary>
        public void AddObject(FishNet.Object.NetworkObject networkObject, bool checkForDuplicates, bool initializeAdded)
        {
            if (checkForDuplicates && prefabs.Contains(networkObject)) return;
            networkObject.SpawnableCollectionId = CollectionId;
            networkObject.PrefabId = (ushort)prefabs.Count;
            prefabs.Add(networkObject);
        }
    }
}

namespace FishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Whether this client owns the object; set by the host when it spawns one.</summary>
        public bool IsOwner { get; set; }
        public virtual void OnStartClient() { }
        public virtual void OnStopServer() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ushort PrefabId { get; internal set; }
        public ushort SpawnableCollectionId { get; internal set; }
        public ulong SceneId { get; private set; }
        public void SetSceneId(ulong id) => SceneId = id;
    }
}
