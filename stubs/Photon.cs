// Plain stand-in for the game's networking library, written for this project. One process is the
// host of the room: room objects come from a prefab pool that falls back to Resources.Load, RPCs to
// everyone run locally and RPCs to others go nowhere, and serialized state is a list of values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>The library's key-value table for custom properties.</summary>
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Pun
{
    public enum RpcTarget { Others, OthersBuffered }
    public enum ViewSynchronization { UnreliableOnChange }
    public enum OwnershipOption { Fixed }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    /// <summary>A member of the room.</summary>
    public sealed class Player
    {
        public bool IsMasterClient;
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    /// <summary>Values one side writes in order and the other side reads back in the same order.</summary>
    public sealed class PhotonStream
    {
        private readonly List<object> data;
        private int readIndex;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            data = incomingData == null ? new List<object>() : incomingData.ToList();
        }

        public bool IsWriting { get; }
        public void SendNext(object value) => data.Add(value);
        public object ReceiveNext() => data[readIndex++];
        public object[] ToArray() => data.ToArray();
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    /// <summary>Makes prefabs into room objects by id.</summary>
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>Finds prefabs in its cache, or else with Resources.Load, and caches what it loaded.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out var prefab) || !prefab)
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (!prefab)
                {
                    Debug.LogError($"DefaultPool failed to load \"{prefabId}\".");
                    return null;
                }
                ResourceCache[prefabId] = prefab;
            }
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>Identifies an object across the room and carries its RPCs and observed state.</summary>
    public class PhotonView : MonoBehaviour
    {
        public enum ObservableSearch { Manual }

        public int ViewID;
        public ViewSynchronization Synchronization;
        public OwnershipOption OwnershipTransfer;
        public ObservableSearch observableSearch;
        public List<Component> ObservedComponents;

        /// <summary>Calls the [PunRPC] method on this object's components when the target includes this process.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || !m.IsDefined(typeof(PunRPC))) continue;
                var args = parameters.ToList();
                if (m.GetParameters().Length > args.Count) args.Add(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer });
                m.Invoke(c, args.ToArray());
            }
        }
    }

    /// <summary>Base of a networked object's scripts.</summary>
    public class MonoBehaviourPun : MonoBehaviour { }

    /// <summary>The room. This process is always its master client.</summary>
    public static class PhotonNetwork
    {
        private static int lastViewId = 1000;

        public static bool IsMasterClient => true;
        public static Player LocalPlayer { get; } = new Player { IsMasterClient = true };
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>Makes a room object from the prefab pool and gives each of its views a new id.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go)
                foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) view.ViewID = ++lastViewId;
            return go;
        }

        public static void Destroy(GameObject gameObject) => PrefabPool.Destroy(gameObject);

        /// <summary>Gives a scene object's view its id, as joining a room does.</summary>
        public static int AllocateViewID(PhotonView view) => view.ViewID = ++lastViewId;
    }
}
