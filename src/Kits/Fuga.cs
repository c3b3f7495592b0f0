using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits;

/// <summary>
/// Fuga. Hold FIRE to charge, release to loose a flame arrow from the caster. Where it bursts it
/// flashes, shoves loose bodies back, leaves burning ground, and damages and launches nearby enemies,
/// a direct hit taking the full damage.
/// </summary>
public class FugaEffect : Technique, IChargeAbility
{
    internal static readonly Color Flame = new Color(1f, 0.55f, 0.15f);

    private FireCharge charge;
    private float readyAt;

    /// <summary>A quick tap must not throw a spent charge.</summary>
    public float MinHold => Mathf.Clamp(Plugin.FugaHold.Value, 0.2f, 4f);

    /// <inheritdoc />
    public bool ChargeReady => Time.time >= readyAt;

    /// <inheritdoc />
    public Color ChargeColor => Flame;

    private void Start()
    {
        charge = FireCharge.For(player);
        charge.Register(this);
    }

    private void OnDestroy()
    {
        if (charge != null) charge.Unregister(this);
    }

    /// <inheritdoc />
    public void ReleaseCharge(float held, Vector2 aim)
    {
        if (!Alive || Nullified) return;                                 // nullified relic casts nothing

        // Each extra copy cuts the cooldown, down to a floor of min(2.5, cooldown). For a 6 s
        // cooldown at 1 s per copy: 2 extra copies give 4 s, 5 give 2.5 s. A negative per-copy
        // value is treated as zero.
        readyAt = Time.time + Mathf.Max(Mathf.Min(2.5f, Plugin.FugaCooldown.Value),
                                        Plugin.FugaCooldown.Value -
                                        Mathf.Max(0f, Plugin.FugaCooldownPerCopy.Value) * Copies.Extra(player, "Fuga"));

        // Clip the muzzle against terrain so an arrow loosed hard against a wall does not start inside it.
        Vector2 dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
        Vector2 pos = transform.position;
        float muzzle = Players.Radius(player) + 0.4f;
        float blocked = CastTerrain(pos, dir, muzzle, out _);
        // With radius 0.5 the muzzle is at 0.9. A wall at 0.6 puts the origin at 0.55, and it is
        // never behind the caster.
        Vector2 origin = pos + dir * Mathf.Max(0f, Mathf.Min(muzzle, blocked - 0.05f));

        if (Once.First("fuga"))
            Plugin.Log?.LogInfo("Fuga: first flame arrow.");

        RPCA_Fuga(player.playerID, origin.x, origin.y, dir.x, dir.y);
        if (Players.Networked) NetworkingManager.RPC_Others(typeof(FugaEffect), nameof(RPCA_Fuga), player.playerID, origin.x, origin.y, dir.x, dir.y);
    }

    /// <summary>Spawn the arrow at the caster, travelling the agreed way.</summary>
    [UnboundRPC]
    public static void RPCA_Fuga(int casterID, float ox, float oy, float dx, float dy)
    {
        Player caster = Players.ById(casterID);
        // Dead or unknown casters spawn no arrow.
        if (caster == null || caster.data == null || caster.data.dead) return;

        var fx = new GameObject("JJK_Fuga");
        fx.transform.position = new Vector3(ox, oy, 0f);
        FugaArrow arrow = fx.AddComponent<FugaArrow>();
        arrow.Owner = caster;
        // Normalised again because the direction arrives as raw floats.
        arrow.Dir = new Vector2(dx, dy).normalized;
        Sfx.Play("charge", 0.45f, 0.7f);
        Sfx.Play("swing", 0.6f, 0.7f);
    }

    /// <summary>The detonation: flash, rings and sparks on every client; the caster's client deals the hits.</summary>
    [UnboundRPC]
    public static void RPCA_FugaBurst(int casterID, float x, float y, int directTargetID)
    {
        // The caster may be null here. The visuals still play, but there is no fire and no damage.
        Player caster = Players.ById(casterID);

        // Remove the caster's arrows still in flight.
        foreach (TechniqueObject to in TechniqueObject.All.ToArray())
        {
            if (to is FugaArrow a && a.Owner == caster) a.Remove();
        }

        var origin = new Vector2(x, y);
        // Radius is at least 0.5.
        float radius = Mathf.Max(0.5f, Plugin.FugaRadius.Value);

        Sfx.Play("fuga", 1f, 1f);
        Fx.Flash(origin, radius * 2.6f, new Color(1f, 0.6f, 0.2f, 0.9f), 0.28f);
        Fx.Flash(origin, radius * 1.2f, new Color(1f, 0.95f, 0.8f, 0.95f), 0.16f);
        Fx.Ring(origin, 0.5f, radius * 2.2f, Flame, 0.4f);
        Fx.Ring(origin, radius * 0.4f, radius * 1.6f, new Color(1f, 0.9f, 0.5f, 0.9f), 0.25f);
        Fx.Sparks(origin, Vector2.up, 360f, 24, 6f, 18f, new Color(1f, 0.6f, 0.15f, 1f), 0.5f, 0.16f);
        Fx.Sparks(origin, Vector2.up, 120f, 10, 4f, 10f, new Color(1f, 0.92f, 0.6f, 1f), 0.6f, 0.12f);
        GamefeelManager.GameFeel(Vector2.up * 2.2f);
        Limitless.PushRigidbodies(origin, radius, 20f, false, 0f);

        // Burning ground, only while the caster is still alive.
        if (caster != null && caster.data != null && !caster.data.dead && Plugin.FugaBurnSeconds.Value > 0f)
        {
            FugaFire.Spawn(caster, origin, radius * 0.8f);
        }

        // Only the caster's client deals damage and launches; the others only show the visuals.
        if (caster == null || !Players.IsLocal(caster.data)) return;

        FugaEffect self = caster.GetComponent<FugaEffect>();
        if (self == null || PlayerManager.instance == null) return;

        foreach (Player other in PlayerManager.instance.players)
        {
            if (!self.IsEnemy(other) || !other.gameObject.activeInHierarchy) continue;

            Vector2 delta = (Vector2)other.transform.position - origin;
            float r = delta.magnitude;
            // A direct target takes the hit at any distance.
            bool direct = other.playerID == directTargetID;
            // Measured to the body's edge, not its centre.
            if (!direct && r > radius + Players.Radius(other)) continue;

            // Falls from 1 at the centre to 0.5 at the radius, and stays 0.5 out to the body's
            // edge. At half the radius it is 0.75.
            float f = direct ? 1f : Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(r / radius));             // core fraction
            // Per-copy damage is floored at zero, so copies never lower the direct hit.
            float dmg = direct ? Plugin.FugaDamage.Value + Mathf.Max(0f, Plugin.FugaDamagePerCopy.Value) * Copies.Extra(caster, "Fuga")
                               : Plugin.FugaSplash.Value * f;
            // Away from the burst, tilted upward.
            Vector2 through = (r > 0.01f ? delta / r : Vector2.up) + Vector2.up * 0.45f;
            // A target straight to the right is pushed along (0.91, 0.41).
            self.HitPlayer(other, through.normalized, Mathf.Max(0f, dmg), 0f, 0.5f);

            // Launch scaled by the same core fraction.
            float thrown = Mathf.Max(0f, Plugin.FugaLaunch.Value) * f;
            // Heavenly Restriction resists the knockback.
            if (HeavenlyRestrictionEffect.Has(other))
                thrown *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
            // Launches under 0.1 are dropped.
            if (thrown > 0.1f) Launch.Send(other, through.normalized * thrown, 0.5f, false);
        }
    }
}
