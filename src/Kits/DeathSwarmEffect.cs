using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Death Swarm: the owner's bullets curve toward enemies, turning at a limited rate
    /// within a search cone and range.
    /// </summary>
    public class DeathSwarmEffect : Core.Technique, IBulletSetup
    {
        public void OnBulletSetup(GameObject bullet, bool ownerCopy)
        {
            if (Nullified) return;
            // Reuses an existing CurveBullet, so a bullet set up more than once keeps one curving
            // component instead of stacking several.
            CurveBullet cb = bullet.GetComponent<CurveBullet>() ?? bullet.AddComponent<CurveBullet>();
            cb.Setup(player, Plugin.SwarmTurnRate.Value, Plugin.SwarmCone.Value, Plugin.SwarmRange.Value, true);
            if (ownerCopy && Util.Once.First("swarm"))
                Plugin.Log?.LogInfo("Death Swarm: first fish bullet.");
        }
    }
}
