using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits;

/// <summary>
/// Each bullet hit leaves a soul crack on the target for a short window. Every crack already on the
/// target adds extra damage to the next hit, and reaching the maximum splits the soul: an
/// unblockable strike with heavy knockback and a daze.
/// </summary>
public class SoulFistEffect : Technique, IBulletHit, IPointReset
{
    internal static readonly Color Soul = new(0.55f, 0.85f, 1f);             // cracks, soul sparks
    internal static readonly Color ShrineRed = new(1f, 0.25f, 0.3f);          // the split's red slashes

    /// <summary>Cracks needed for a split, clamped to 3..10.</summary>
    internal int MaxCracks => Mathf.Clamp(Plugin.SoulMaxCracks.Value, 3, 10);

    /// <summary>The tuned extra per accumulated crack, grown by copies.</summary>
    internal float PerCrack => Mathf.Max(0f, Plugin.SoulPerCrack.Value)
                             + Mathf.Max(0f, Plugin.SoulPerCrackPerCopy.Value) * Copies.Extra(player, "Soul-Piercing Fist");

    /// <summary>
    /// Keyed by playerID, one entry per target for this owner only. Cleared on point reset.
    /// </summary>
    private readonly Dictionary<int, Cracks> byTarget = new();

    private sealed class Cracks { public int Count; public float Last; }

    protected override void Awake()
    {
        base.Awake();
        // Registered so cracks clear between points; OnDestroy unregisters.
        JJKCards.Core.PointReset.Add(this);
    }

    private void OnDestroy() { JJKCards.Core.PointReset.Remove(this); }

    public void ResetPoint() => byTarget.Clear();

    /// <inheritdoc />
    public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
    {
        if (Nullified) return;
        // The window never drops below 0.5s.
        float window = Mathf.Max(0.5f, Plugin.SoulWindow.Value);
        if (!byTarget.TryGetValue(target.playerID, out Cracks c)) byTarget[target.playerID] = c = new Cracks();
        // The window runs from the last hit, not the first, so steady hits keep the chain alive.
        if (Time.time - c.Last > window) c.Count = 0;

        // Every crack so far adds its own increment to this hit.
        float extra = PerCrack * c.Count;
        // PerCrack 2 with 3 prior cracks adds 6. The first hit of a chain adds nothing.
        if (extra > 0f) HitPlayer(target, vel, extra, 0f, 0f);

        // Incremented after the extra, so the extra uses the count before this hit.
        c.Count++;
        c.Last = Time.time;

        // With MaxCracks 4, the fourth hit in the window splits instead of cracking.
        if (c.Count < MaxCracks)
        {
            RPCA_SoulCrack(target.playerID, c.Count, window);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(SoulFistEffect), "RPCA_SoulCrack", target.playerID, c.Count, window);
            if (Once.First("soulcrack"))
                Plugin.Log?.LogInfo($"Soul-Piercing Fist: first soul crack (player {target.playerID}).");
            return;
        }

        // Reset before the split so the next hit starts a fresh chain.
        c.Count = 0;
        // A near-still bullet strikes straight up.
        Vector2 d = vel.sqrMagnitude > 0.01f ? vel.normalized : Vector2.up;
        MangaHit.Unblockable(this, target, d, Mathf.Max(0f, Plugin.SoulSplitDamage.Value), 700f);
        MangaHit.Lock(target, "soulsplit", Mathf.Max(0f, Plugin.SoulSplitDaze.Value));
        RPCA_SoulSplit(target.playerID, d.x, d.y);
        if (Players.Networked) NetworkingManager.RPC_Others(typeof(SoulFistEffect), "RPCA_SoulSplit", target.playerID, d.x, d.y);
        if (Once.First("soulsplit"))
            Plugin.Log?.LogInfo($"Soul-Piercing Fist: first soul split (player {target.playerID}, {Plugin.SoulSplitDamage.Value:0.#} damage).");
    }

    // ---- networked presentation ----

    [UnboundRPC]
    public static void RPCA_SoulCrack(int targetID, int count, float seconds)
    {
        Player t = Players.ById(targetID);
        // A dead target gets no marks and no sound.
        if (t == null || t.data == null || t.data.dead) return;
        SoulCrackFx.Set(t, count, seconds);
        // Pitched up per crack.
        Sfx.Play("soul", 0.25f, 1.3f + count * 0.08f);
    }

    [UnboundRPC]
    public static void RPCA_SoulSplit(int targetID, float dx, float dy)
    {
        Player t = Players.ById(targetID);
        if (t == null) return;
        // A count of 0 hides the marks, and Update then destroys the component.
        SoulCrackFx.Set(t, 0, 0f);

        // Audible to everyone; the picture only where the target is visible.
        Sfx.Play("soul", 0.8f, 0.8f);
        Sfx.Play("slash", 0.7f, 0.9f);
        if (!BodyVisibility.Visible(t)) return;
        Vector2 pos = t.transform.position;
        float r = Players.Radius(t);
        float deg = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
        // A red X across the body, with a smaller white X over it.
        JJKCards.Core.Fx.Slash(pos, deg + 45f, r * 6f, ShrineRed, 0.25f, 28);
        JJKCards.Core.Fx.Slash(pos, deg - 45f, r * 6f, ShrineRed, 0.25f, 28);
        JJKCards.Core.Fx.Slash(pos, deg + 45f, r * 4f, Color.white, 0.18f, 29);
        JJKCards.Core.Fx.Slash(pos, deg - 45f, r * 4f, Color.white, 0.18f, 29);
        // A soul-colored flash plus a spray of sparks along the hit.
        JJKCards.Core.Fx.Spawn(Visuals.GlowSprite, pos, 0f, r * 2f, r * 7f, new Color(Soul.r, Soul.g, Soul.b, 0.85f), 0.35f, 27);
        JJKCards.Core.Fx.Sparks(pos, new Vector2(dx, dy), 140f, 14, 4f, 12f, Soul, 0.4f, 0.13f);
        GamefeelManager.GameFeel(new Vector2(dx, dy) * 1.5f);
    }
}

/// <summary>
/// Crack marks scattered around a cracked player, one per crack, fading out as the window closes.
/// </summary>
public class SoulCrackFx : MonoBehaviour
{
    internal static void Set(Player t, int count, float seconds)
    {
        // Reuses the component on repeat cracks and re-enables it if disabled.
        var fx = t.GetComponent<SoulCrackFx>() ?? t.gameObject.AddComponent<SoulCrackFx>();
        fx.target = t;
        fx.count = count;
        fx.until = Time.time + seconds;
        fx.enabled = true;
    }

    private Player target;
    private int count;
    private float until;
    private readonly List<SpriteRenderer> marks = new();
    private readonly List<float> angles = new();

    private void Update()
    {
        // want drops to 0 when expired, hidden or cleared; marks are then hidden, not destroyed.
        int want = target != null && count > 0 && Time.time < until && JJKCards.Core.BodyVisibility.Visible(target) ? count : 0;
        while (marks.Count < want)
        {
            var m = JJKCards.Core.Fx.MakeSprite("JJK_SoulCrack",
                JJKCards.Core.Fx.Sprite("mg_crack", 0.5f, 0.5f) ?? JJKCards.Core.Fx.SlashSprite,
                SoulFistEffect.Soul, 27, null);
            marks.Add(m);
            // Each mark's angle is fixed once, so marks keep their place as cracks add up.
            angles.Add(UnityEngine.Random.Range(0f, 360f));
        }

        float r = target != null ? JJKCards.Util.Players.Radius(target) : 0.5f;
        for (int i = 0; i < marks.Count; i++)
        {
            var m = marks[i];
            if (m == null) continue;
            m.enabled = i < want;
            if (!m.enabled) continue;
            float a = angles[i] * Mathf.Deg2Rad;
            // target is non-null here, because want is nonzero only with a live target.
            m.transform.position = (Vector2)target.transform.position + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r * 0.45f;
            m.transform.rotation = Quaternion.Euler(0f, 0f, angles[i] + 90f);
            float pulse = r * 0.8f * (1f + 0.08f * Mathf.Sin(Time.time * 14f + i));
            m.transform.localScale = new Vector3(pulse, pulse, 1f);
            float left = until - Time.time;
            // Fades over the last 0.5s: 0.25s left gives alpha 0.475.
            m.color = new Color(SoulFistEffect.Soul.r, SoulFistEffect.Soul.g, SoulFistEffect.Soul.b, Mathf.Clamp01(left / 0.5f) * 0.95f);
        }

        // Lingers 0.1s past expiry, or ends at once once cleared with nothing drawn.
        if (target == null || (count <= 0 && marks.Count == 0) || Time.time >= until + 0.1f) Destroy(this);
    }

    private void OnDestroy()
    {
        // Marks are created unparented, so they must be destroyed explicitly.
        foreach (var m in marks) if (m != null) Destroy(m.gameObject);
    }

    private void OnDisable() { foreach (var m in marks) if (m != null) m.enabled = false; }
}
