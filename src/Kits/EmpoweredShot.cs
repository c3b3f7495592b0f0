using System;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits;

/// <summary>
/// Base for techniques that empower a single shot on a recharge: while ready, the next bullet the
/// owner fires is tagged, tinted and announced to every client, and the recharge starts.
/// </summary>
public abstract class EmpoweredShot : Technique, IPointReset
{
    private Gun boundGun;
    private Action<GameObject> handler;
    private float readyAt;
    private GameObject lastBullet;
    /// <summary>
    /// Starts far in the past so the 0.4 s window in RPCA_EmpowerShot cannot match before any
    /// bullet has been fired.
    /// </summary>
    private float lastBulletTime = -10f;
    private SpriteRenderer readyGlow;

    /// <summary>Seconds before the next shot can be empowered.</summary>
    protected abstract float Recharge { get; }
    /// <summary>The trail/core/ready-glow color.</summary>
    protected abstract Color GlowColor { get; }
    /// <summary>Network identity for the recharge sync.</summary>
    protected abstract int ShotKind { get; }
    internal enum Kind { Meteor = 1, Sword = 2, WorldSlash = 4, Uzumaki = 8 }

    internal abstract void OnEmpoweredHit(Player target, Vector2 point, Vector2 vel);

    internal bool IsReady => Time.time >= readyAt && !Nullified && CanFire;

    /// <summary>Extra "can this shot be empowered now" conditions.</summary>
    protected virtual bool CanFire => true;

    /// <summary>Tint the shot so everyone reads it as empowered.</summary>
    protected virtual void DecorateBullet(GameObject bullet)
    {
        var trail = bullet.GetComponent<EmpowerTrail>() ?? bullet.AddComponent<EmpowerTrail>();
        trail.Color = GlowColor;
    }

    /// <summary>Effects for the local caster when an empowered shot leaves the gun.</summary>
    protected virtual void OnFired(GameObject bullet) { }

    protected override void Awake()
    {
        base.Awake();
        // Cached once so Bind and Unbind add and remove the same delegate instance.
        handler = OnShot;
        PointReset.Add(this);
    }

    /// <summary>
    /// A new point makes the shot ready after half a second, whatever recharge was left.
    /// </summary>
    public void ResetPoint() =>
        // A new point starts almost ready.
        readyAt = Time.time + 0.5f;

    protected virtual void Start() => Bind();

    protected virtual void OnDestroy()
    {
        PointReset.Remove(this);
        Unbind();
        if (readyGlow != null) Destroy(readyGlow.gameObject);
    }

    private void Bind()
    {
        Gun current = Gun;
        // On the same gun, keep the existing subscription. Otherwise detach from the old gun
        // first, so the handler is never attached to two guns.
        if (current == boundGun) return;
        Unbind();
        boundGun = current;
        if (boundGun != null) boundGun.ShootPojectileAction += handler;
    }

    private void Unbind()
    {
        if (boundGun != null) boundGun.ShootPojectileAction -= handler;
        boundGun = null;
    }

    protected virtual void Update()
    {
        // A gun swap is picked up within 30 frames. Shots fired before that still go to the old
        // gun's handler.
        if (Time.frameCount % 30 == 0) Bind();   // pick up a changed gun
        DrawReady();
    }

    /// <summary>A pulsing glow at the muzzle while the next shot will be empowered.</summary>
    private void DrawReady()
    {
        bool show = data != null && !data.dead && IsReady && BodyVisibility.Visible(player) && boundGun != null;

        if (readyGlow == null)
        {
            // The glow sprite is created only the first time it has to show.
            if (!show) return;
            readyGlow = Fx.MakeSprite("JJK_EmpowerReady", Visuals.GlowSprite, GlowColor, 15, null);
        }

        readyGlow.enabled = show;
        if (!show) return;

        Vector3 muzzle = boundGun.shootPosition != null ? boundGun.shootPosition.position : boundGun.transform.position;
        readyGlow.transform.position = muzzle;
        // Scale swings between 0.6 and 0.9. Adding ShotKind to the phase puts techniques on one
        // player out of step.
        float size = 0.75f * (1f + 0.2f * Mathf.Sin(Time.time * 10f + ShotKind));
        readyGlow.transform.localScale = new Vector3(size, size, 1f);
    }

    private void OnShot(GameObject bullet)
    {
        try
        {
            // Every bullet is recorded, even on clients that won't empower it, so a remote client
            // can tint its own copy when the RPC arrives.
            lastBullet = bullet;
            lastBulletTime = Time.time;
            // Only the owner's client decides which shot is empowered; other clients learn it from
            // the RPC.
            if (!IsLocal || !Alive || !IsReady || bullet == null) return;

            var tag = bullet.GetComponent<EmpowerTag>() ?? bullet.AddComponent<EmpowerTag>();
            tag.Effect = this;
            // The recharge is never shorter than 0.5 s, even if Recharge is zero or negative.
            readyAt = Time.time + Mathf.Max(0.5f, Recharge);
            DecorateBullet(bullet);
            OnFired(bullet);

            Vector2 pos = bullet.transform.position;
            // Sends the remaining seconds rather than an absolute time, so each client sets
            // readyAt against its own clock.
            RPCA_EmpowerShot(player.playerID, ShotKind, pos.x, pos.y, readyAt - Time.time);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(EmpoweredShot), nameof(RPCA_EmpowerShot),
                    player.playerID, ShotKind, pos.x, pos.y, readyAt - Time.time);
        }
        catch (Exception e)
        {
            // The exception is swallowed so a failing technique does not break the gun's shoot
            // callback. It is logged only once to avoid a warning on every shot.
            if (Once.First("empowerwarn"))
                Plugin.Log?.LogWarning("Empowered shot failed: " + e);
        }
    }

    [UnboundRPC]
    public static void RPCA_EmpowerShot(int playerID, int kind, float x, float y, float recharge)
    {
        Player caster = Players.ById(playerID);
        if (caster == null) return;
        // One player can hold several empowered techniques; ShotKind picks out the one that fired.
        foreach (var emp in caster.GetComponents<EmpoweredShot>())
        {
            if (emp == null || emp.ShotKind != kind) continue;
            emp.readyAt = Time.time + recharge;
            // The owner already decorated the bullet in OnShot. Other clients tint their last
            // bullet only if it was fired less than 0.4 s ago.
            if (!Players.IsLocal(caster.data) && emp.lastBullet != null &&
                Time.time - emp.lastBulletTime < 0.4f)
                emp.DecorateBullet(emp.lastBullet);
            // A hidden caster still gets the recharge and tint synced, but shows no flash or ring.
            if (!BodyVisibility.Visible(caster)) continue;
            JJKCards.Core.Fx.Flash(new Vector2(x, y), 2.4f, emp.GlowColor, 0.2f);
            JJKCards.Core.Fx.Ring(new Vector2(x, y), 0.3f, 2.2f, emp.GlowColor, 0.25f);
        }
    }
}

/// <summary>Colored streamer plus a travelling core that actually reads as an energy ball.</summary>
public class EmpowerTrail : MonoBehaviour
{
    internal Color Color = Color.white;
    private float timer;
    private SpriteRenderer core;

    private void Start() =>
        core = JJKCards.Core.Fx.MakeSprite("JJK_EmpowerCore", Visuals.GlowSprite, Color, 15, null);

    private void Update()
    {
        if (core != null)
        {
            core.transform.position = transform.position;
            // The core pulses between 0.9 and 1.3 in scale.
            float pulse = 1.1f + 0.2f * Mathf.Sin(Time.time * 30f);
            core.transform.localScale = new Vector3(pulse, pulse, 1f);
            // Reapplied every frame so a later change to Color reaches the core.
            core.color = Color;
        }

        // Timer starts at zero, so the first frame emits a puff. After that a puff comes every
        // 0.025 s, about 40 per second.
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer = 0.025f;
        JJKCards.Core.Fx.Spawn(Visuals.GlowSprite, transform.position, 0f, 0.7f, 0.15f,
            new Color(Color.r, Color.g, Color.b, 0.6f), 0.3f, 14);
    }

    private void OnEnable() { if (core != null) core.enabled = true; }     // a recycled empowered shot shows its core again

    private void OnDisable() { if (core != null) core.enabled = false; }   // recycled cores don't linger

    /// <summary>
    /// The core only follows by position, so it has to be destroyed along with the trail.
    /// </summary>
    private void OnDestroy() { if (core != null) Destroy(core.gameObject); }
}
