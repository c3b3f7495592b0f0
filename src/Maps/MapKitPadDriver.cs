using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace JJKCards.Maps;

/// <summary>
/// Watches the current map and hands each newly loaded one to the jump pad handling once.
/// A failure is logged a single time.
/// </summary>
internal sealed class MapKitPadDriver : MonoBehaviour
{
    private Map lastMap;
    private bool warned;

    private void Update()
    {
        try
        {
            MapManager mm = MapManager.instance;
            Map m = mm != null && mm.currentMap != null ? mm.currentMap.Map : null;
            // A null gap lets the same map attach again when it returns.
            if (m == lastMap) return;
            // Set before attaching, so a map whose attach throws is not retried every frame.
            lastMap = m;
            if (m != null) MapKitPads.TryAttach(m);
        }
        catch (Exception e)
        {
            if (!warned) MapKit.Log?.LogWarning($"[MAPS] jump pad driver: {e}");
            warned = true;
        }
    }
}
