// Stand-in for Photon PUN networking (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), which
// comes with the game: one in-process room in which this process is the master client or a guest.
// RPCs are logged, and delivered to [PunRPC] methods when this process is among the receivers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Room
    {
        public int PlayerCount { get; set; }
        public Hashtable CustomProperties { get; } = new();

        // A key set to null is removed.
        public void SetCustomProperties(Hashtable properties)
        {
            // In this stub, changes apply at once and only locally. PUN sends them to the server
            // and updates CurrentRoom when the server reports the change.
            foreach (var (key, value) in properties)
            {
                if (value == null) CustomProperties.Remove(key);
                else CustomProperties[key] = value;
            }
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;
    using Object = UnityEngine.Object;

    public enum RpcTarget { All, Others, MasterClient }

    public struct PhotonMessageInfo { }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new();
        private int _viewId;

        public object[] InstantiationData { get; set; }

        public int ViewID
        {
            get => _viewId;
            set
            {
                _viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine($"[Photon] RPC {methodName} to {target} via view {ViewID}: {string.Join(" ", parameters.Select(Describe))}");
            if (target == RpcTarget.Others || (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient)) return;
            foreach (var receiver in GetComponents<MonoBehaviour>())
            {
                var method = receiver.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method?.GetCustomAttribute<PunRPC>() == null) continue;
                var args = method.GetParameters().Select((p, i) => i < parameters.Length ? parameters[i] : Type.Missing).ToArray();
                method.Invoke(receiver, args);
            }
        }

        private static string Describe(object value) =>
            value is Array array ? $"[{string.Join(", ", array.Cast<object>())}]" : $"{value}";
    }

    public static class PhotonNetwork
    {
        private static int _lastViewId;

        // Null in singleplayer.
        public static Room CurrentRoom { get; set; }
        public static bool IsMasterClient { get; set; } = true;

        // Prefabs that mods register by name beside Resources; Instantiate looks here first.
        public static readonly Dictionary<string, GameObject> PrefabPool = new();

        public static int AllocateViewID() => ++_lastViewId;

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            var prefab = PrefabPool.GetValueOrDefault(prefabName) ?? Resources.Load<GameObject>(prefabName);
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, position, rotation);
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = AllocateViewID();
                view.InstantiationData = data;
            }
            Console.WriteLine($"[Photon] Instantiate {prefabName} at {position}");
            return go;
        }

        /// <summary>
        /// There is no master-client check here. PUN refuses a room object that a client other than
        /// the master tries to instantiate.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Instantiate(prefabName, position, rotation, group, data);

        public static void Destroy(GameObject target)
        {
            // This only destroys the local object. PUN also removes it on the other clients.
            Console.WriteLine($"[Photon] Destroy {target.name}");
            Object.Destroy(target);
        }
    }
}
