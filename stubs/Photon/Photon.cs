// Stand-in for Photon PUN: always offline; every view is this client's and has a unique id from a counter.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool OfflineMode => true;
        public static bool InRoom => false;
        public static bool IsMasterClient => true;
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static int lastId;
        int viewId;

        public int ViewID
        {
            get => viewId;
            set
            {
                if (views.TryGetValue(viewId, out var v) && ReferenceEquals(v, this)) views.Remove(viewId);
                viewId = value;
                if (value != 0) views[value] = this;
            }
        }

        public bool IsMine => true;

        /// <summary>The live view with that id, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            if (!views.TryGetValue(viewID, out var v)) return null;
            if (v == null) { views.Remove(viewID); return null; }
            return v;
        }

        void Awake() => ViewID = ++lastId;
    }
}
