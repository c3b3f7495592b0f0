using HarmonyLib;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnityEngine;

namespace JJKCards.Kits;

/// <summary>A single nail of a volley. It flies straight until it hits a player, a wall, or the end
/// of its reach. Each nail in the volley is its own object, and its owner decides what it hits.</summary>
public class VolleyNail : TechniqueObject {
    private const float NailLength = 0.62f;

    internal int CasterId;
    internal int Id;
    // These are filled in by the shooter's spawn and read by their Update.
    internal override float Radius => 0.25f;
    private Vector2 dir;
    private float travelled;
    private float range;
    private float speed;
    private float sparkTimer;
    private bool done;
    private SpriteRenderer? sr;

    internal static VolleyNail? Find(int casterID, int id) {
        // A linear search over every live technique object.
        foreach (TechniqueObject t in TechniqueObject.All) {
            if (t is VolleyNail n && n.CasterId == casterID && n.Id == id) return n;
        }
        return null;
    }

    internal static void Spawn(Player caster, int id, Vector2 at, Vector2 dir) {
        GameObject go = new GameObject("JJK_VolleyNail");
        go.transform.position = new Vector3(at.x, at.y, 0f);
        VolleyNail n = go.AddComponent<VolleyNail>();
        n.Owner = caster;
        n.CasterId = caster.playerID;
        n.Id = id;
        // A zero direction falls back to flying right.
        n.dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.right;
        // Reach is 2 to 60 and speed is 5 to 120, whatever the settings say.
        n.range = Mathf.Clamp(Plugin.VolleyRange.Value, 2f, 60f);
        n.speed = Mathf.Clamp(Plugin.VolleySpeed.Value, 5f, 120f);

        Sprite? loaded = Fx.Sprite("nail", 0.5f, 0.5f);
        Sprite sprite = loaded ?? Fx.StreakSprite;
        n.sr = Fx.MakeSprite("JJK_VolleyNailSprite", sprite,
            loaded != null ? Color.white : new Color(0.8f, 0.8f, 0.85f, 1f), 21, go.transform);
        // A sprite taller than it is wide gets an extra quarter turn.
        Vector2 size = sprite.bounds.size;
        bool noseUp = size.y > size.x;
        float angle = Mathf.Atan2(n.dir.y, n.dir.x) * Mathf.Rad2Deg;
        n.sr.transform.localRotation = Quaternion.Euler(0f, 0f, angle + (noseUp ? 90f : 0f));
        // Scales the longest side to NailLength. E.g. a sprite 1.24 long gets a scale of 0.5.
        n.sr.transform.localScale = Vector3.one * (NailLength / Mathf.Max(0.01f, Mathf.Max(size.x, size.y)));
        // Visibility is taken once, at spawn.
        n.sr.enabled = BodyVisibility.Visible(caster);
    }

    internal override void Cancel() {
        // The flash shows only if the nail had not already hit something.
        if (!done) Fx.Flash(transform.position, 0.8f, new Color(1f, 1f, 1f, 0.6f), 0.1f);
        Vanish();
    }

    internal void Vanish() {
        done = true;
        Destroy(gameObject);
    }

    private void Update() {
        if (done) return;
        float dt = TimeHandler.deltaTime;
        // While time is stopped the nail does not move.
        if (dt <= 0f) return;
        if (Owner == null || Owner.data == null || Owner.data.dead || !Owner.gameObject.activeInHierarchy) {
            Vanish();
            return;
        }
        Vector2 from = transform.position;
        float step = speed * dt;
        Vector2 ignore;
        // Casting 0.1 past the step catches a wall just ahead.
        float wall = Technique.CastTerrain(from, dir, step + 0.1f, out ignore);
        bool hitWall = wall < step + 0.1f;
        // Stops 0.05 short of the wall, and never moves backward.
        Vector2 to = from + dir * Mathf.Min(step, Mathf.Max(0f, wall - 0.05f));
        transform.position = new Vector3(to.x, to.y, 0f);
        travelled += step;
        // A little trail of sparks as it goes.
        sparkTimer -= dt;
        if (sparkTimer <= 0f && sr != null && sr.enabled) {
            sparkTimer = 0.035f;
            Fx.Spark(from, -dir * 3f, 0.07f, new Color(1f, 0.75f, 0.85f, 0.8f), 0.15f);
        }
        // Only the owner's client tests for hits. Other clients move the nail until a wall or the
        // end of its reach.
        if (Players.IsLocal(Owner.data) && TryHit(from, to)) return;
        if (hitWall || travelled >= range) {
            if (hitWall && sr != null && sr.enabled) Fx.Sparks(to, -dir, 90f, 3, 2f, 5f, new Color(0.9f, 0.9f, 0.95f, 0.9f), 0.15f, 0.07f);
            Vanish();
        }
    }

    /// <summary>Closest enemy this segment crosses, skipping the caster and teammates. A blocking
    /// enemy still stops the nail but takes no damage.</summary>
    private bool TryHit(Vector2 a, Vector2 b) {
        if (PlayerManager.instance == null) return false;
        Player? hit = null;
        float bestDist = float.MaxValue;
        foreach (Player p in PlayerManager.instance.players) {
            // Skips the caster, teammates and dead players.
            if (p == null || p == Owner || p.data == null || p.data.dead || p.teamID == Owner!.teamID) continue;
            if (!p.gameObject.activeInHierarchy) continue;
            float d = Bullets.DistanceToSegment(p.transform.position, a, b);
            if (d > Radius + Players.Radius(p)) continue;
            // Picks the enemy closest to the segment, not the first one along it.
            if (d < bestDist) { bestDist = d; hit = p; }
        }
        if (hit == null) return false;

        // Set first so later Update calls and Cancel do nothing more.
        done = true;
        // A blocking enemy still uses up the nail but takes no damage or nails.
        bool blocked = hit.data!.block != null && hit.data.block.IsBlocking();
        NailVolleyEffect? volley = Owner!.GetComponent<NailVolleyEffect>();
        if (!blocked && volley != null) {
            float damage = Mathf.Max(0f, Plugin.VolleyDamage.Value) * volley.DamageScale(volley.Gun);
            volley.HitPlayer(hit, dir, damage, 150f, 0.2f);
            // Each hit also plants Straw Doll nails when the caster has that technique.
            int n = Mathf.Clamp(Plugin.VolleyNailsPerHit.Value, 0, 4);
            StrawDollEffect? doll = Owner.GetComponent<StrawDollEffect>();
            if (doll != null) for (int i = 0; i < n; i++) doll.OnBulletHit(hit, b, dir * speed);
            if (Once.First("volleyhit")) Plugin.Log?.LogInfo($"Nail Volley: first nail hit (player {hit.playerID}).");
        }
        NailVolleyEffect.RPCA_VolleyHit(CasterId, Id, hit.playerID, blocked);
        if (Players.Networked) NetworkingManager.RPC_Others(typeof(NailVolleyEffect), nameof(NailVolleyEffect.RPCA_VolleyHit), CasterId, Id, hit.playerID, blocked);
        return true;
    }
}
