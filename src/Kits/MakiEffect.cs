/*
 * Lets bullets fired within a configured window after a Heavenly Restriction dash ends carry a
 * MakiTrail. That component spawns slash sprites along the bullet's path at a throttled rate.
 * PostDash is a static check that needs both components on the player.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Awakened Restriction: shots fired shortly after a Heavenly Restriction dash leave
    /// a slash trail.</summary>
    public class MakiEffect : Technique, IBulletSetup
    {
        internal static readonly Color Edge = new Color(0.92f, 0.95f, 1f, 1f);

        internal static bool Has(Player p) => p != null && p.GetComponent<MakiEffect>() != null;

        internal static bool PostDash(Player p)
        {
            if (!Has(p)) return false;
            HeavenlyRestrictionEffect hr = p.GetComponent<HeavenlyRestrictionEffect>();
            // A DashEnd of 0 or less means no dash has ended yet. For example, DashEnd 10 with a
            // 0.5 window is true until time 10.5; a negative window counts as 0.
            return hr != null && hr.DashEnd > 0f && Time.time <= hr.DashEnd + Mathf.Max(0f, Plugin.MakiPostDashWindow.Value);
        }

        public void OnBulletSetup(GameObject bullet, bool ownerCopy)
        {
            if (!PostDash(player)) return;
            // Only one trail is ever added per bullet.
            if (bullet.GetComponent<MakiTrail>() == null) bullet.AddComponent<MakiTrail>();
            if (ownerCopy && Once.First("makishot")) Plugin.Log?.LogInfo($"Awakened Restriction: first post-dash shot (x{Plugin.MakiPostDashDamage.Value:0.##}).");
        }
    }

    /// <summary>Leaves a slash trail behind the bullet it rides.</summary>
    public class MakiTrail : MonoBehaviour
    {
        private float timer;
        private Vector3 last;
        private void Start() { last = transform.position; }
        private void Update()
        {
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // The timer starts at 0, so the first slash comes on the first Update, then one every
            // 0.03 s.
            timer = 0.03f;
            Vector2 step = transform.position - last;
            last = transform.position;
            // A stationary bullet has no heading to angle the slash by, so none is drawn.
            if (step.sqrMagnitude < 0.0001f) return;
            Fx.Slash(transform.position, Mathf.Atan2(step.y, step.x) * Mathf.Rad2Deg, 1.4f,
                     new Color(MakiEffect.Edge.r, MakiEffect.Edge.g, MakiEffect.Edge.b, 0.75f), 0.12f, 14);
        }
    }
}
