using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Falling Blossom Emotion: soft pink petals drifting off the owner while they are
    /// inside an enemy domain (the same check as Simple Domain's marker). Purely visual;
    /// the owner feels nothing otherwise.
    /// </summary>
    public class FallingBlossomEffect : Core.Technique
    {
        private float petalTimer;

        private void Update()
        {
            if (data == null || data.dead || !Core.BodyVisibility.Visible(player) || !SimpleDomainEffect.InsideEnemyDomain(player)) return;
            // The timer only runs while the checks above pass. On re-entry it may already be
            // spent, so a petal can appear at once.
            petalTimer -= Time.deltaTime;
            if (petalTimer > 0f) return;
            petalTimer = 0.12f;
            // Petals start 0.6 beyond the body radius and drift mostly downward, with vertical
            // speed from -1.5 to 0.5.
            Core.Fx.Spark((Vector2)transform.position + UnityEngine.Random.insideUnitCircle.normalized * (Players.Radius(player) + 0.6f),
                new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1.5f, 0.5f)), 0.16f,
                new Color(1f, 0.72f, 0.82f, 0.9f), 0.6f);
        }
    }
}
