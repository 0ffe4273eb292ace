// Stand-in for Photon PUN (Photon.Pun): no network. The peers of a game are copies in this one process: an object
// belongs to the peer whose code made it (UnityEngine.GameObject.CurrentPeer), and an RPC runs the [PunRPC] method
// on each copy that has the same ViewID, as the peer that owns it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class Player
    {
        public bool IsMasterClient;
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public static class PhotonNetwork
    {
        /// <summary>1 alone; the example host's 'client' command makes it 2.</summary>
        public static int PlayerCount = 1;
        public static bool IsMasterClient => GameObject.CurrentPeer == 0;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public static IEnumerable<PhotonView> Copies(int viewID) =>
            GameObject.all.SelectMany(g => g.GetComponents<PhotonView>()).Where(v => v.ViewID == viewID).ToList();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var info = new PhotonMessageInfo { Sender = new Player { IsMasterClient = PhotonNetwork.IsMasterClient } };
            var args = parameters.Append(info).ToArray();
            foreach (var view in Copies(ViewID).Where(v => target == RpcTarget.All || v != this))
                foreach (var c in view.GetComponents<MonoBehaviour>())
                    if (c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is { } m &&
                        m.GetCustomAttribute<PunRPC>() != null)
                        GameObject.As(view.gameObject.peer, () => m.Invoke(c, args));
        }
    }
}
