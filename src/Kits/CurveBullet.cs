using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits;

/// <summary>
/// Gentle homing: re-aims a live bullet toward the nearest living enemy inside a cone ahead of it,
/// optionally drawn as a swimming fish.
/// </summary>
public class CurveBullet : MonoBehaviour
{
    private MoveTransform move;
    private Player owner;
    private float turn;          // deg/sec
    private float cone;          // max deviation from current heading to acquire, deg
    private float range;         // max acquisition distance
    private float age;

    private JJKCards.Shiki.ShikiFigure fishFig;
    private SpriteRenderer fish;   // sprite fallback when no figure is available
    private float phase;

    /// <summary>Merge rule: keep the strongest guidance the cards on this shot carry.</summary>
    internal void Setup(Player shooter, float turnRate, float coneDeg, float maxRange, bool asFish)
    {
        owner = shooter;
        // Setup can run once per card on the same shot, so each value only ever rises. Fields
        // start at 0, so the first call simply takes the given values.
        turn = Mathf.Max(turn, turnRate);
        cone = Mathf.Max(cone, coneDeg);
        range = Mathf.Max(range, maxRange);
        move = GetComponent<MoveTransform>();
        // A recycled fish shot shows the fish that OnDisable hid.
        if (asFish && fish != null) fish.enabled = true;
        if (asFish) fishFig?.SetShown(true);
        // Only the first fish call builds a visual. A recycled bullet that already has a fish or
        // figure reuses it instead of stacking a second one.
        if (!asFish || fish != null || fishFig != null) return;
        phase = Random.value * 6f;
        fishFig = JJKCards.Shiki.ShikiFigure.Create("dagon_fish", null, 14, null);
        // The figure is preferred and the sprite is built only when Create returns null. Phase is
        // in [0, 6), so the seek lands in [0, 0.45) and fish on one volley swim out of step.
        if (fishFig != null) { fishFig.Play("swim", 0f, true); fishFig.Seek(phase * 0.075f); return; }
        fish = JJKCards.Core.Fx.MakeSprite("JJK_SwarmFish",
            JJKCards.Core.Fx.Sprite("dm_fish", 0.5f, 0.5f) ?? Visuals.GlowSprite,
            new Color(0.65f, 0.9f, 1f), 14, null);
    }

    private void Update()
    {
        if (move == null || owner == null) return;
        float dt = TimeHandler.deltaTime;
        age += dt;

        Vector2 v = move.velocity;
        float speed = v.magnitude;
        // A shot flies straight for its first 0.06 s, and a near-stopped one is left alone.
        if (age < 0.06f || speed < 1f || Nullify.IsNullified(owner) || PlayerManager.instance == null) return;

        Vector2 pos = transform.position;
        Player best = null;
        float bestScore = float.MaxValue;
        foreach (var p in PlayerManager.instance.players)
        {
            if (p == null || p == owner || p.data == null || p.data.dead || p.teamID == owner.teamID) continue;
            Vector2 to = (Vector2)p.transform.position - pos;
            float d = to.magnitude;
            // A target almost on top of the bullet has no usable direction, so it is skipped.
            if (d > range || d < 0.05f) continue;
            float angle = Vector2.Angle(v, to);
            if (angle > cone) continue;
            // Degrees and distance units are added as-is: 10° at 5 units scores 15 and beats 0° at
            // 20 units.
            float score = angle + d;                       // favour near-ahead close targets
            if (score < bestScore) { bestScore = score; best = p; }
        }
        if (best == null) return;

        Vector2 want = ((Vector2)best.transform.position - pos).normalized * speed;
        // A magnitude delta of 0 keeps the speed unchanged, so only the heading turns, by at most
        // turn·dt degrees. At 180°/s and dt 0.02 that is 3.6° per frame.
        Vector3 adjusted = Vector3.RotateTowards(v, want, turn * Mathf.Deg2Rad * dt, 0f);
        move.velocity = new Vector3(adjusted.x, adjusted.y, move.velocity.z);
    }

    private void LateUpdate()
    {
        if (fish == null && fishFig == null) return;
        Vector2 dir = move != null ? (Vector2)move.velocity : Vector2.right;
        if (dir.sqrMagnitude < 0.01f) dir = Vector2.right;
        float flip = dir.x < 0f ? -1f : 1f;
        if (fishFig != null)
        {
            // A mirrored figure gets an extra 180° so its nose still points along the velocity.
            fishFig.Place(transform.position, flip, 0.9f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + (flip < 0f ? 180f : 0f));
            fishFig.Tick(Time.deltaTime);
            return;
        }
        fish.transform.position = transform.position;      // ride the bullet
        fish.transform.rotation = Quaternion.Euler(0f, 0f,
            Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + (flip < 0f ? 180f : 0f) + Mathf.Sin(Time.time * 18f + phase) * 12f);
        fish.transform.localScale = new Vector3(0.9f * flip, 0.9f, 1f);
    }

    private void OnDisable() { if (fish != null) fish.enabled = false; fishFig?.SetShown(false); }   // recycled bullets don't leave a fish

    private void OnDestroy()
    {
        if (fish != null) Destroy(fish.gameObject);
        fishFig?.Destroy();
    }
}
