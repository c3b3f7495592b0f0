using System;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits;

/// <summary>Mimicry: Straw Doll. Bullet hits plant pink nails in enemies, up to a limit. When the doll
/// blocks, every nailed enemy takes damage and knockback for each nail they carry.</summary>
public class StrawDollEffect : Technique {

    internal static readonly Color NailPink = new Color(1f, 0.45f, 0.68f, 1f);

    private Block? block;

    internal bool HasResonance => GetComponent<ResonanceMarker>() != null;
    /// <summary>
    /// Always 1 to 12, and a negative per-copy setting adds nothing. E.g. NailMax 3, 1 per copy, 2
    /// extra copies: 5 nails.
    /// </summary>
    internal int MaxNails => Mathf.Clamp(Plugin.NailMax.Value + Mathf.Max(0, Plugin.NailMaxPerCopy.Value) * Copies.Extra(player, "Straw Doll"), 1, 12);

    /// <summary>Damage per nail. It grows with extra copies of the doll and is multiplied by
    /// Resonance.</summary>
    internal float NailDamage(bool resonance) =>
        Mathf.Max(0f, Plugin.HairpinDamage.Value + Mathf.Max(0f, Plugin.HairpinDamagePerCopy.Value) * Copies.Extra(player, "Straw Doll"))
        * (resonance ? Mathf.Max(0f, Plugin.ResonanceMultiplier.Value + Mathf.Max(0f, Plugin.ResonancePerCopy.Value) * Copies.Extra(player, "Resonance")) : 1f);

    protected override void Awake() {
        base.Awake();
        block = data != null ? data.block : null;
    }

    private void Start() {
        if (block != null) block.BlockAction += OnBlock;
    }

    private void OnDestroy() {
        if (block != null) block.BlockAction -= OnBlock;
        // Drops the nails this shooter planted, so none are left behind once the doll is gone.
        if (player != null) NailHost.ClearShooter(player.playerID);
    }

    /// <summary>A hit on an enemy plants the next nail, up to the limit. The new count is sent to
    /// every client.</summary>
    internal void OnBulletHit(Player? target, Vector2 hitPoint, Vector2 vel) {
        if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || !target!.gameObject.activeInHierarchy) return;
        int limit = MaxNails;
        int have = NailHost.Count(target, player.playerID);
        // At the limit nothing is sent, so further hits cost no network traffic.
        if (have >= limit) return;
        Vector2 tp = target!.transform.position;
        float bodyR = Players.Radius(target);
        Vector2 spot = hitPoint - tp;
        // A hit at the exact center gives no direction, so a random spot within half the body
        // radius is used instead.
        if (spot.sqrMagnitude < 1e-4f) spot = UnityEngine.Random.insideUnitCircle * bodyR * 0.5f;
        // Keeps the nail within 80% of the body radius so it sits on the body.
        spot = Vector2.ClampMagnitude(spot, bodyR * 0.8f);
        // With little or no bullet velocity the nail points inward, from the spot toward the
        // center.
        Vector2 flyDir = vel.sqrMagnitude > 0.01f ? vel : -spot;
        float angle = flyDir.sqrMagnitude > 1e-4f ? Mathf.Atan2(flyDir.y, flyDir.x) * Mathf.Rad2Deg : 0f;
        // The new total is sent rather than an increment, so every client sets the same count. The
        // local call runs first, then the others.
        RPCA_Nail(player.playerID, target.playerID, have + 1, spot.x, spot.y, angle);
        if (Players.Networked) NetworkingManager.RPC_Others(typeof(StrawDollEffect), nameof(RPCA_Nail), player.playerID, target.playerID, have + 1, spot.x, spot.y, angle);
    }

    [UnboundRPC]
    public static void RPCA_Nail(int shooterID, int targetID, int count, float ox, float oy, float angle) {
        Player? t = Players.ById(targetID);
        if (t == null || t.data == null || t.data.dead || !t.gameObject.activeInHierarchy) return;
        // The host is added on the first nail a player receives.
        NailHost host = t.GetComponent<NailHost>() ?? t.gameObject.AddComponent<NailHost>();
        host.SetCount(shooterID, count, new Vector2(ox, oy), angle);
        Sfx.Play("nail", 0.5f, UnityEngine.Random.Range(0.95f, 1.15f));
        if (Once.First("nail")) Plugin.Log?.LogInfo($"Straw Doll: first nail planted (player {shooterID} -> player {targetID}).");
    }

    /// <summary>Hairpin: when the doll blocks, each nailed enemy takes the damage of all their nails and
    /// is knocked away from the caster. With Resonance, the damage is multiplied and the hit is sent
    /// directly to every client. Heavenly Restriction resists part of that hit.</summary>
    private void OnBlock(BlockTrigger.BlockTriggerType trigger) {
        if (!IsLocal || !Alive || Nullified || PlayerManager.instance == null) return;
        bool resonance = HasResonance;
        float dmg = NailDamage(resonance);
        float push = Mathf.Max(0f, Plugin.HairpinKnockback.Value);
        int detonated = 0;
        Vector2 origin = transform.position;
        foreach (Player e in PlayerManager.instance.players) {
            if (!IsEnemy(e)) continue;
            int n = NailHost.Count(e, player.playerID);
            if (n <= 0) continue;
            // This counts nails, not enemies. It only gates the sound and log below.
            detonated += n;
            // Away from the caster and a little upward. Damage and force scale with the nail count.
            Vector2 away = (Vector2)e.transform.position - origin;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector2.up;
            // E.g. away (1,0) plus (0,0.4) normalizes to about (0.93,0.37).
            Vector2 launch = (away + Vector2.up * 0.4f).normalized;
            // E.g. 10 damage per nail and 3 nails gives 30 total.
            float total = dmg * n;
            float force = push * n;
            if (resonance) {
                // Heavenly Restriction resists both the damage and the knockback.
                if (HeavenlyRestrictionEffect.Has(e)) {
                    total *= HeavenlyRestrictionEffect.TechniqueResistFactor(e);
                    // E.g. a resist of 0.4 leaves 60% of the force. The clamp keeps the factor
                    // between 0 and 1.
                    force *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
                }
                // The length of this vector is the damage, and its direction is where it hits
                // from.
                Vector2 hit = launch * total;
                Vector2 shove = launch * force;
                RPCA_NailBlast(e.playerID, player.playerID, hit.x, hit.y, shove.x, shove.y);
                if (Players.Networked) NetworkingManager.RPC_Others(typeof(StrawDollEffect), nameof(RPCA_NailBlast), e.playerID, player.playerID, hit.x, hit.y, shove.x, shove.y);
            } else {
                HitPlayer(e, launch, total, force, 0.3f);
            }
        }
        // With no nails anywhere, no sound plays and no detonation is sent.
        if (detonated == 0) return;
        if (Once.First("hairpin")) Plugin.Log?.LogInfo($"Straw Doll: first Hairpin ({detonated} nail(s), {dmg:0.#} damage each, resonance {resonance}).");
        RPCA_Hairpin(player.playerID, resonance);
        if (Players.Networked) NetworkingManager.RPC_Others(typeof(StrawDollEffect), nameof(RPCA_Hairpin), player.playerID, resonance);
    }

    /// <summary>Resonance's hit, run on every client. The target takes the damage first, then an
    /// impulse if they are still alive.</summary>
    [UnboundRPC]
    public static void RPCA_NailBlast(int targetID, int dealerID, float dx, float dy, float fx, float fy) {
        Player? p = Players.ById(targetID);
        if (p == null || p.data == null || p.data.dead) return;
        HealthHandler? h = p.data.healthHandler;
        if (h == null) return;
        Player? dealer = Players.ById(dealerID);
        try {
            Vector2 dmg = new Vector2(dx, dy);
            if (dmg.sqrMagnitude > 0f) h.TakeDamage(dmg, p.transform.position, null, dealer, true, true);
            Vector2 f = new Vector2(fx, fy);
            // Force applies only if the damage left them alive.
            if (f.sqrMagnitude > 0f && !p.data.dead) h.TakeForce(f, ForceMode2D.Impulse, false, true, 0.3f);
        } catch (Exception e) {
            Plugin.Log?.LogWarning("Resonance hit failed: " + e.Message);
        }
    }

    [UnboundRPC]
    public static void RPCA_Hairpin(int shooterID, bool resonance) {
        Sfx.Play("hairpin", 0.9f, resonance ? 0.85f : 1f);
        NailHost.DetonateShooter(shooterID, resonance);
    }
}

/// <summary>Marker from Resonance, which makes Hairpin hit harder.</summary>
public class ResonanceMarker : MonoBehaviour { }
