/*
 * Keeps, per player, the nail sprites each shooter has left in them, keyed by shooter ID, and
 * hides or shows them with the body's visibility. SetCount grows or shrinks one shooter's list to
 * a target count: the newest nail sits at the given hit offset and angle, and earlier filler nails
 * scatter inside the body. Static helpers walk a shared registry of live hosts, so one call can
 * detonate or clear a shooter's nails on every player or on one target. Detonation destroys the
 * nails with small bursts and plays one merged ring on the victim.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JJKCards.Kits
{
    // Per-shooter nail visuals stuck in a player, plus their detonation visual.
    public class NailHost : MonoBehaviour
    {
        /// <summary>
        /// World length of each nail; MakeNail scales any sprite to this length whatever the
        /// texture's size.
        /// </summary>
        private const float NailLength = 0.5f;
        /// <summary>
        /// Per-shooter cap; SetCount clamps requested counts into 0..12.
        /// </summary>
        private const int MaxNails = 12;

        private static readonly Color FallbackColor = new Color(0.78f, 0.78f, 0.82f, 1f);

        /// <summary>
        /// Shooter player ID to that shooter's nails in this player; SetCount, Detonate and the
        /// clear methods drop an entry once it has no nails.
        /// </summary>
        private readonly Dictionary<int, List<SpriteRenderer>> byShooter = new Dictionary<int, List<SpriteRenderer>>();
        private Player player;
        /// <summary>
        /// Last visibility applied to the sprites; LateUpdate only touches them when this changes.
        /// </summary>
        private bool shown = true;

        /// <summary>
        /// Registry of awake hosts, filled in Awake and emptied in OnDestroy, that the static
        /// broadcast helpers iterate.
        /// </summary>
        private static readonly List<NailHost> All = new List<NailHost>();

        private void Awake()
        {
            player = GetComponent<Player>();
            All.Add(this);
        }
        private void OnDestroy()
        {
            All.Remove(this);
            ClearAll();
        }
        /// <summary>
        /// Disabling destroys the nails rather than just hiding them, so a re-enabled host starts
        /// empty.
        /// </summary>
        private void OnDisable() { ClearAll(); }

        internal void SetCount(int shooterID, int count, Vector2 offset, float angle)
        {
            if (!byShooter.TryGetValue(shooterID, out List<SpriteRenderer> list))
            { list = new List<SpriteRenderer>(); byShooter[shooterID] = list; }

            // Out-of-range requests clamp, so asking for 15 keeps 12 nails and a negative count
            // removes them all.
            count = Mathf.Clamp(count, 0, MaxNails);
            // Surplus nails are removed from the end of the list, so the most recently added go
            // first.
            while (list.Count > count)
            {
                SpriteRenderer sr = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);
                if (sr != null) Destroy(sr.gameObject);
            }
            // Filler nails: clumped inside the body.
            while (list.Count < count)
            {
                // Only the final slot filled uses the caller's offset and angle; growing from 2 to
                // 5, slots 3 and 4 are random filler and slot 5 is the new hit.
                bool newest = list.Count == count - 1;
                // Filler offsets are random points within 70% of the player's radius.
                Vector2 o = newest ? offset : Random.insideUnitCircle * Util.Players.Radius(player) * 0.7f;
                list.Add(MakeNail(o, newest ? angle : Random.Range(0f, 360f)));
            }
            // An empty entry is removed so Count returns 0 and LateUpdate sees no nails for this
            // shooter.
            if (count == 0) byShooter.Remove(shooterID);
        }

        private SpriteRenderer MakeNail(Vector2 offset, float angle)
        {
            // Uses the nail sprite when it loads, otherwise the streak sprite tinted grey.
            Sprite nail = Core.Fx.Sprite("nail", 0.5f, 0.5f);
            Sprite sprite = nail ?? Core.Fx.StreakSprite;
            SpriteRenderer sr = Core.Fx.MakeSprite("JJK_Nail", sprite,
                nail != null ? Color.white : FallbackColor, 28, transform);
            Vector2 size = sprite.bounds.size;
            // Tall sprites get an extra 90 degrees so their long side lies along the angle;
            // longSide is floored at 0.01 so the scale division never divides by zero.
            bool vertical = size.y > size.x;
            float longSide = Mathf.Max(0.01f, Mathf.Max(size.x, size.y));

            // The sprite's long side is turned along the nail direction.
            Vector2 dir = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            // Pulls the nail back along its direction by a fifth of its length, 0.1 units, so it
            // sits partly inside the body.
            Vector2 pos = (Vector2)transform.position + offset - dir * (NailLength * 0.2f);
            sr.transform.position = new Vector3(pos.x, pos.y, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, angle + (vertical ? 90f : 0f));
            // Dividing by the parent's x scale keeps the nail NailLength long in the world; a
            // sprite 2 units long under a parent scaled 2 gets local scale 0.5 / 2 / 2 = 0.125.
            float parentX = Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.x));
            sr.transform.localScale = Vector3.one * NailLength / longSide / parentX;

            // New nails take the current visibility and also update shown, so LateUpdate's change
            // check starts from it.
            shown = Core.BodyVisibility.Visible(player);
            sr.enabled = shown;
            return sr;
        }

        private void LateUpdate()
        {
            if (byShooter.Count == 0) return;
            bool vis = Core.BodyVisibility.Visible(player);
            if (vis == shown) return;
            shown = vis;
            foreach (KeyValuePair<int, List<SpriteRenderer>> kv in byShooter)
                foreach (SpriteRenderer sr in kv.Value)
                    if (sr != null) sr.enabled = vis;
        }

        // ---- Detonation ----
        private void Detonate(int shooterID, bool resonance)
        {
            // The shooter's whole list is taken out first, so a repeated detonation for the same
            // shooter returns at once.
            if (!byShooter.TryGetValue(shooterID, out List<SpriteRenderer> list)) return;
            byShooter.Remove(shooterID);
            bool vis = Core.BodyVisibility.Visible(player);
            Color c = StrawDollEffect.NailPink;
            foreach (SpriteRenderer sr in list)
            {
                if (sr == null) continue;
                // Per-nail flashes and sparks play only while the body is visible, but the nails
                // are destroyed either way.
                if (vis)
                {
                    Vector2 p = sr.transform.position;
                    Core.Fx.Flash(p, resonance ? 1.8f : 1.3f, new Color(1f, 0.75f, 0.85f, 0.9f), 0.16f);
                    Core.Fx.Sparks(p, Vector2.up, 360f, 4, 3f, 8f, c, 0.25f, 0.1f);
                }
                Destroy(sr.gameObject);
            }
            // One merged explosion on the victim instead of N overlaps.
            if (vis && player != null && list.Count > 0)
            {
                Vector2 o = player.transform.position;
                float r = Util.Players.Radius(player);
                Core.Fx.Ring(o, r, r * (resonance ? 5f : 3.2f),
                    new Color(c.r, c.g, c.b, 0.85f), resonance ? 0.35f : 0.25f);
                // Resonance widens the main ring to 5 radii instead of 3.2 and adds a second ring
                // shrinking from 4 radii to half a radius.
                if (resonance)
                    Core.Fx.Ring(o, r * 4f, r * 0.5f, new Color(0.9f, 0.2f, 0.45f, 0.8f), 0.3f);
            }
            // Game feel runs even when the body is hidden, twice as strong for resonance.
            GamefeelManager.GameFeel(Vector2.up * (resonance ? 1.2f : 0.6f));
        }

        private void ClearShooterLocal(int shooterID)
        {
            if (!byShooter.TryGetValue(shooterID, out List<SpriteRenderer> list)) return;
            byShooter.Remove(shooterID);
            foreach (SpriteRenderer sr in list)
                if (sr != null) Destroy(sr.gameObject);
        }
        private void ClearAll()
        {
            foreach (KeyValuePair<int, List<SpriteRenderer>> kv in byShooter)
                foreach (SpriteRenderer sr in kv.Value)
                    if (sr != null) Destroy(sr.gameObject);
            byShooter.Clear();
        }

        // Broadcast statics — every machine detonates its local host for the victim.
        internal static void DetonateShooter(int shooterID, bool resonance)
        {
            // Each host looks up the shooter itself, so hosts without nails from that shooter
            // return early.
            foreach (NailHost h in All) if (h != null) h.Detonate(shooterID, resonance);
        }
        internal static void DetonateShooterOn(Player target, int shooterID, bool resonance)
        {
            NailHost h = target != null ? target.GetComponent<NailHost>() : null;
            if (h != null) h.Detonate(shooterID, resonance);
        }
        internal static void ClearShooter(int shooterID)
        {
            foreach (NailHost h in All) if (h != null) h.ClearShooterLocal(shooterID);
        }
        internal static void ClearAllHosts()
        {
            foreach (NailHost h in All) if (h != null) h.ClearAll();
        }

        /// <summary>
        /// Returns 0 for a null player, a player with no host, or a shooter with no entry.
        /// </summary>
        internal static int Count(Player p, int shooterID)
        {
            NailHost h = p != null ? p.GetComponent<NailHost>() : null;
            if (h == null) return 0;
            return h.byShooter.TryGetValue(shooterID, out List<SpriteRenderer> l) ? l.Count : 0;
        }
    }
}
