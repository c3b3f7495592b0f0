using System.Collections.Generic;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Domain Amplification: a bullet hit nullifies the victim's techniques for a short
    /// time, at most once per victim per cooldown.
    /// </summary>
    public class DomainAmplificationEffect : Core.Technique, IBulletHit, IBulletSetup
    {
        public void OnBulletSetup(GameObject bullet, bool ownerCopy)
        {
            // purely visual: a pale shell so the amplified bullet reads as special
            if (bullet.GetComponent<AmpBulletFx>() == null)
                bullet.AddComponent<AmpBulletFx>();
        }

        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            // The first hit on a victim always passes, because there is no entry for them yet. A
            // later hit is ignored until that victim's stored time has passed.
            if (nextAt.TryGetValue(target.playerID, out float at) && Time.time < at) return;
            // The cooldown is stamped before the nullify call. Its 0.2s floor limits a victim to
            // five nullifies a second even when the setting is 0.
            nextAt[target.playerID] = Time.time + Mathf.Max(0.2f, Plugin.AmpNullifyCooldown.Value);
            Core.Nullify.ApplyNetworked(target, Mathf.Max(0f, Plugin.AmpNullify.Value));
            if (Util.Once.First("amplify"))
                Plugin.Log?.LogInfo($"Domain Amplification: first nullifying hit (player {target.playerID}).");
        }

        private readonly Dictionary<int, float> nextAt = new Dictionary<int, float>();
    }

    /// <summary>The pale shell around a bullet fired with Domain Amplification (cosmetic).</summary>
    public class AmpBulletFx : MonoBehaviour
    {
        private SpriteRenderer shell;

        private void Start()
        {
            shell = Core.Fx.MakeSprite("JJK_AmpShell", Core.Fx.Sprite("ring") ?? Util.Visuals.GlowSprite, new Color(0.85f, 0.95f, 1f, 0.75f), 15);
        }

        private void Update()
        {
            if (shell == null) return;
            shell.transform.position = transform.position;
            // The scale swings between 0.68 and 0.92, about four times a second.
            float p = 0.8f + 0.12f * Mathf.Sin(Time.time * 25f);
            shell.transform.localScale = new Vector3(p, p, 1f);
        }

        /// <summary>
        /// The shell is its own scene object, not a child, so it has to be hidden and removed by
        /// hand.
        /// </summary>
        private void OnDisable() { if (shell != null) shell.enabled = false; }
        private void OnDestroy() { if (shell != null) Destroy(shell.gameObject); }
    }
}
