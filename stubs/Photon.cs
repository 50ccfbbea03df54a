// Stand-in for Photon PUN (Photon.Pun): a working room with one client, this one, which is its master. An RPC to All
// runs the [PunRPC] method of that name on the components of the view's object; Others reaches nobody, as the room has
// no other client. Room objects are instantiated from the prefabs registered in PrefabPool.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        All,
        Others
    }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others)
                return;
            var calls = gameObject.components.OfType<MonoBehaviour>()
                .SelectMany(c => c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)) && m.GetParameters().Length == parameters.Length)
                    .Select(m => (c, m))).ToList();
            if (calls.Count == 0)
                Debug.LogError($"RPC method '{methodName}' not found on {gameObject.name}");
            foreach (var (component, method) in calls)
                method.Invoke(component, parameters);
        }
    }

    public static class PhotonNetwork
    {
        /// <summary>The prefabs a room object can be made from, by name.</summary>
        public static readonly Dictionary<string, GameObject> PrefabPool = new();

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation) =>
            Object.Instantiate(PrefabPool[prefabName], position, rotation);
    }
}
