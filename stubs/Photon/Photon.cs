// Stand-in for Photon PUN (Photon.Pun), written for this project: offline play as the master
// client, PUN-style view ids (1000 per owner), item prefabs instantiated by name, local RPCs.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered
    }

    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPCAttribute : Attribute
    {
    }

    public static class PhotonNetwork
    {
        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<int, int> _lastSubId = new Dictionary<int, int>();
        private static int _maxViewIds = 1000;

        /// <summary>Offline play: this process is the whole room.</summary>
        public static bool OfflineMode { get; set; } = true;

        public static bool IsMasterClient { get; set; } = true;

        /// <summary>Actor number of the local player; offline it is always 1.</summary>
        public static int LocalActorNumber => 1;

        /// <summary>
        /// View ids per owner, as in PUN: the room (owner 0) gets ids 1..MaxViewIds-1, actor n gets
        /// n*MaxViewIds+1 .. n*MaxViewIds+MaxViewIds-1. Tests may shrink it to reach the limit fast.
        /// </summary>
        public static int MaxViewIds
        {
            get { return _maxViewIds; }
            set { _maxViewIds = Math.Max(2, value); }
        }

        /// <summary>Makes a prefab instantiable by its name, like PUN's prefab pool.</summary>
        public static void RegisterPrefab(GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(prefab.name))
            {
                throw new ArgumentException("A prefab with a name is required.", nameof(prefab));
            }

            _prefabs[prefab.name] = prefab;
        }

        /// <summary>
        /// Instantiates the registered item prefab of that name for everyone in the room and gives
        /// its PhotonView a fresh view id. Throws when the owner has no view ids left.
        /// </summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool asRoomObject)
        {
            if (asRoomObject && !OfflineMode && !IsMasterClient)
            {
                Debug.LogError("Failed to InstantiateItemRoom(" + prefabName + "): only the master client can create room objects.");
                return null;
            }

            GameObject prefab;
            if (string.IsNullOrEmpty(prefabName) || !_prefabs.TryGetValue(prefabName, out prefab) || prefab == null)
            {
                Debug.LogError("Failed to InstantiateItemRoom: no prefab named '" + prefabName + "' is registered.");
                return null;
            }

            if (prefab.GetComponent<PhotonView>() == null)
            {
                Debug.LogError("Failed to InstantiateItemRoom: prefab '" + prefabName + "' has no PhotonView.");
                return null;
            }

            int viewId = AllocateViewId(asRoomObject ? 0 : LocalActorNumber);
            GameObject instance = Object.Instantiate(prefab, position, rotation);
            PhotonView view = instance.GetComponent<PhotonView>();
            view.ViewID = viewId;
            _views[viewId] = view;
            return instance;
        }

        /// <summary>Destroys the networked object of this view and frees its view id.</summary>
        public static void Destroy(PhotonView targetView)
        {
            if (targetView == null)
            {
                return;
            }

            ReleaseViewId(targetView);
            Object.Destroy(targetView.gameObject);
        }

        internal static void ReleaseViewId(PhotonView view)
        {
            // Called from OnDestroy too, where the view already compares equal to null.
            PhotonView held;
            if (ReferenceEquals(view, null) || view.ViewID == 0)
            {
                return;
            }

            if (_views.TryGetValue(view.ViewID, out held) && ReferenceEquals(held, view))
            {
                _views.Remove(view.ViewID);
            }
        }

        private static int AllocateViewId(int owner)
        {
            int perOwner = _maxViewIds - 1;
            int last;
            _lastSubId.TryGetValue(owner, out last);
            // Like PUN, the search starts after the last id handed out and wraps around once.
            for (int step = 1; step <= perOwner; step++)
            {
                int subId = ((last + step - 1) % perOwner) + 1;
                int viewId = owner * _maxViewIds + subId;
                PhotonView holder;
                // A view destroyed without PhotonNetwork.Destroy (a scene unload) no longer holds its id.
                if (!_views.TryGetValue(viewId, out holder) || holder == null)
                {
                    _lastSubId[owner] = subId;
                    return viewId;
                }
            }

            throw new Exception("AllocateViewID() failed: owner " + owner + " has no more viewIDs available ("
                                + perOwner + " in use).");
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        /// <summary>
        /// Calls every [PunRPC] method of that name on this object's components. Offline there
        /// are no other players, so Others targets run nowhere and buffering has no one to reach.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentException("An RPC needs a method name.", nameof(methodName));
            }

            bool masterElsewhere = !PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode;
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered
                || (target == RpcTarget.MasterClient && masterElsewhere))
            {
                return;
            }

            object[] args = parameters ?? new object[0];
            int calls = 0;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (behaviour == null)
                {
                    continue;
                }

                for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public
                                                           | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < methods.Length; i++)
                    {
                        MethodInfo method = methods[i];
                        if (method.Name != methodName || !method.IsDefined(typeof(PunRPCAttribute), true)
                            || !ArgumentsFit(method, args))
                        {
                            continue;
                        }

                        method.Invoke(behaviour, args);
                        calls++;
                    }
                }
            }

            if (calls == 0)
            {
                Debug.LogError("PhotonView with ID " + ViewID + " has no [PunRPC] method \"" + methodName
                               + "\" taking " + args.Length + " argument(s).");
            }
        }

        private void OnDestroy()
        {
            PhotonNetwork.ReleaseViewId(this);
        }

        private static bool ArgumentsFit(MethodInfo method, object[] args)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != args.Length)
            {
                return false;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                Type wanted = parameters[i].ParameterType;
                if (args[i] == null ? wanted.IsValueType : !wanted.IsInstanceOfType(args[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
