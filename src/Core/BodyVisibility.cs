using UnityEngine;

namespace JJKCards.Core
{
    // Does this player's body currently render, i.e. would a cosmetic placed on it be seen?
    // One BodyVisibility component per asked-about player caches the deciding body renderer and,
    // while that renderer is hidden, searches again at most every 0.25 s.
    public class BodyVisibility : MonoBehaviour
    {
        // A missing, dead or inactive player is never visible.
        internal static bool Visible(Player p)
        {
            // A missing, dead or inactive player counts as not visible before any component is
            // added or searched.
            if (p == null || p.data == null || p.data.dead || !p.gameObject.activeInHierarchy) return false;
            // The component is added on first query and then reused, so the cached renderer and
            // throttle persist per player.
            var bv = p.GetComponent<BodyVisibility>() ?? p.gameObject.AddComponent<BodyVisibility>();
            return bv.Check();
        }

        private Transform art;            // the "Art" child holding the body renderers
        private Renderer body;            // cached renderer that currently decides visibility
        private float nextSearch;

        /// <summary>
        /// Starts true, so a throttled call before any finished search reports visible.
        /// </summary>
        private bool lastResult = true;

        private bool Check()
        {
            if (art == null) art = transform.Find("Art");
            if (art == null) return true;                          // no body model: assume seeable
            if (!art.gameObject.activeInHierarchy) return false;
            if (body != null && body.gameObject.activeInHierarchy)
            {
                // Fast path: an enabled cached renderer answers without searching.
                if (body.enabled) return lastResult = true;
                // A hidden cached renderer re-searches at most every 0.25 s; in between it reports
                // hidden.
                if (Time.unscaledTime < nextSearch) return lastResult = false;
                nextSearch = Time.unscaledTime + 0.25f;
                var found = Find(out bool any);
                // A failed search keeps the old renderer cached, and here an empty search reports
                // hidden even if Art has no renderers at all.
                if (found != null) body = found;
                return lastResult = found != null;
            }
            body = null;
            // Throttled with nothing cached: repeat the previous answer.
            if (Time.unscaledTime < nextSearch) return lastResult;
            nextSearch = Time.unscaledTime + 0.25f;
            body = Find(out bool anyRenderer);
            // Seeable when an enabled body renderer was found, or when Art has no counted
            // renderers.
            return lastResult = body != null || !anyRenderer;
        }
        /// <summary>
        /// Objects whose names start with these prefixes (e.g. the JJK_ charge dots and blades)
        /// never count as body.
        /// </summary>
        private static bool IsModVisual(Component c)
        {
            string name = c.gameObject.name;
            return name.StartsWith("JJK_") || name.StartsWith("RR_") || name.StartsWith("MV_") || name.StartsWith("OV_")
                || name.StartsWith("AV_") || name.StartsWith("XV_") || name.StartsWith("SV_") || name.StartsWith("GV_");
        }

        // The torso/head renderer: largest enabled sprite by world area (sprite.bounds has no
        // lossyScale, so multiply by scale axes for non-uniform scaling). anyRenderer distinguishes
        // "Art has no renderers" (assume seeable) from "has renderers, all hidden".
        private Renderer Find(out bool anyRenderer)
        {
            anyRenderer = false;
            Renderer best = null; float bestArea = 0f;
            // Sprite renderers first; Renderer.bounds is only the fallback when there are none.
            foreach (SpriteRenderer r in art.GetComponentsInChildren<SpriteRenderer>())
            {
                // Sprite-less renderers do not count toward anyRenderer either.
                if (r == null || IsModVisual(r) || r.sprite == null) continue;
                anyRenderer = true;
                if (!r.enabled) continue;
                Vector3 ss = r.sprite.bounds.size, sc = r.transform.lossyScale;
                // Abs because a negative scale flips the sign. Sprite 1×2 at scale (2, 0.5) gives
                // 1·2·2·0.5 = 2.
                float area = Mathf.Abs(ss.x * sc.x * ss.y * sc.y);
                if (best == null || area > bestArea) { best = r; bestArea = area; }
            }
            // Disabled sprites still set anyRenderer, so the generic pass runs only when Art has
            // no counted sprite renderers.
            if (best != null || anyRenderer) return best;

            foreach (Renderer r in art.GetComponentsInChildren<Renderer>())
            {
                if (r == null || IsModVisual(r)) continue;
                anyRenderer = true;
                if (!r.enabled) continue;
                Vector3 s = r.bounds.size;
                float area = s.x * s.y;
                if (best == null || area > bestArea) { best = r; bestArea = area; }
            }
            return best;
        }
    }
}
