using Photon.Pun;
using UnityEngine;

namespace JJKCards.Util
{
    // Player lookups shared by the kits: network state, ids, body size and ownership.
    internal static class Players
    {
        /// <summary>True only in an online room: offline there is no other client for an RPC to reach.</summary>
        internal static bool Networked => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        /// <summary>The player with that id, or null when there is none.</summary>
        internal static Player ById(int playerID)
        {
            if (PlayerManager.instance == null) return null;
            foreach (Player p in PlayerManager.instance.players)
                if (p != null && p.playerID == playerID) return p;
            return null;
        }

        /// <summary>Body radius in world units: half the width of the body's collider, or half the
        /// player's scale while it has none.</summary>
        internal static float Radius(Player p)
        {
            // A null player gets the radius of a unit-scale body.
            if (p == null) return 0.5f;
            Collider2D body = p.data != null ? p.data.mainCol : null;
            // Bounds are axis-aligned, so a rotated collider reports a wider extent. A disabled
            // collider falls back to the scale below.
            if (body != null && body.enabled) return body.bounds.extents.x;
            // A scale of 1.4 gives 0.7.
            return 0.5f * Mathf.Abs(p.transform.lossyScale.x);
        }

        /// <summary>This client controls the player: its view is ours, or it has none.</summary>
        internal static bool IsLocal(CharacterData data) => data != null && (data.view == null || data.view.IsMine);
    }
}
