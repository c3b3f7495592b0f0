using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits;

/// <summary>Mimicry: Projection Sorcery. On your block, you dash along your aim in film frames.
/// Every enemy the dash passes through, unless they are blocking, is frozen for a moment.
/// 24 Frames makes both the dash and the freeze longer.</summary>
public class ProjectionEffect : Technique {
    private Block? block;

    internal bool Has24 => GetComponent<Frames24Marker>() != null;

    protected override void Awake() {
        base.Awake();
        // The block is cached here. The handler is attached in Start and detached in OnDestroy, so
        // both work on the same Block.
        block = data != null ? data.block : null;
    }

    private void Start() {
        if (block != null) block.BlockAction += OnBlock;
    }

    private void OnDestroy() {
        if (block != null) block.BlockAction -= OnBlock;
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger) {
        // A block during an ongoing dash does nothing, so dashes never stack.
        if (!IsLocal || !Alive || Nullified || ProjectionDash.IsDashing(player)) return;
        Vector2 dir = AimOwner();
        Vector2 start = transform.position;
        int copies = Copies.Extra(player, "Projection Sorcery");
        int frameCopies = Copies.Extra(player, "24 Frames");
        // Example: distance 6, 0.25 per copy and 2 copies give 6 × 1.5 = 9. A 24 Frames multiplier
        // of 1.5 with no extra 24 Frames copies makes that 13.5.
        float reach = Plugin.ProjectionDistance.Value
            * (1f + Mathf.Max(0f, Plugin.ProjectionDistancePerCopy.Value) * copies)
            * (Has24 ? Plugin.Frames24Distance.Value + Mathf.Max(0f, Plugin.Frames24DistancePerCopy.Value) * frameCopies : 1f);
        float r = Players.Radius(player);
        // The cast uses 90% of the body radius and stops 0.1 short of the hit, so the dash ends
        // clear of terrain. It is never negative.
        float reachable = Mathf.Max(0f, Technique.CastTerrainCircle(start, r * 0.9f, dir, reach) - 0.1f);
        Vector2 end = start + dir * reachable;

        // Every enemy the dash passes through freezes for the extra frames. Player ids are
        // kept to 0..30 so they fit the bit mask.
        int mask = 0;
        if (PlayerManager.instance != null) {
            foreach (Player p in PlayerManager.instance.players) {
                // Ids are limited to 0..30: 1 << 31 sets the sign bit, and C# masks larger shifts
                // to 5 bits, so 1 << 32 would collide with id 0.
                if (!IsEnemy(p) || p.playerID < 0 || p.playerID > 30) continue;
                // Blocking is judged once, on the caster's client. Receivers only use the mask.
                if (p.data.block != null && p.data.block.IsBlocking()) continue;
                // An enemy counts as crossed when its body circle touches the dash line swept by
                // the caster's body.
                if (Bullets.DistanceToSegment(p.transform.position, start, end) > r + Players.Radius(p)) continue;
                mask |= 1 << p.playerID;
            }
        }
        // 24 Frames replaces the base freeze with its own value plus its per-copy bonus. The
        // Projection per-copy bonus is added in both cases.
        float extra = (Has24 ? Plugin.Frames24Freeze.Value + Mathf.Max(0f, Plugin.Frames24FreezePerCopy.Value) * frameCopies
             : Plugin.ProjectionFreeze.Value) + Mathf.Max(0f, Plugin.ProjectionFreezePerCopy.Value) * copies;
        extra = Mathf.Min(extra, 3f); // never more than three seconds
        // The caster decides the end point, the mask and the freeze, and sends them, so every
        // client dashes and freezes the same players.
        RPCA_Project(player.playerID, start.x, start.y, end.x, end.y, mask, extra);
        if (Players.Networked) NetworkingManager.RPC_Others(typeof(ProjectionEffect), nameof(RPCA_Project), player.playerID, start.x, start.y, end.x, end.y, mask, extra);
    }

    [UnboundRPC]
    public static void RPCA_Project(int playerID, float ox, float oy, float ex, float ey, int mask, float freeze) {
        Player? p = Players.ById(playerID);
        if (p == null || p.data == null || p.data.dead) return;
        ProjectionDash.Begin(p, new Vector2(ox, oy), new Vector2(ex, ey), mask, freeze);
    }
}

/// <summary>Marker from 24 Frames: a longer projection and a longer freeze.</summary>
public class Frames24Marker : MonoBehaviour { }

/// <summary>The caster's dash while projected. It moves in seven film-frame steps at 24 per second and
/// leaves an afterimage at each one, so observers see a snapshot reel rather than a gliding body.
/// Each enemy it crossed is frozen as soon as the dash reaches them.</summary>
public class ProjectionDash : MonoBehaviour {
    private const int Steps = 7;
    private const float StepTime = 1f / 24f; // one film frame at a time: 7 snapshots spanning the dash

    private Player? dasher;
    private int dasherID;
    private Vector2 from;
    private Vector2 to;
    private float freeze;
    private float timer;
    private int step;

    /// <summary>
    /// Unity's null check also treats a destroyed dash still left in the table as not dashing.
    /// </summary>
    internal static bool IsDashing(Player p) => p != null && Active.TryGetValue(p.playerID, out ProjectionDash d) && d != null;
    private static readonly Dictionary<int, ProjectionDash> Active = new Dictionary<int, ProjectionDash>();

    // The film blue used for the afterimages, the frame border and the unfreeze sparks.
    internal static readonly Color FilmColor = new Color(0.75f, 0.9f, 1f, 1f);

    internal static void Begin(Player p, Vector2 from, Vector2 to, int mask, float freezeSeconds) {
        // A new dash replaces the player's old one. Destroy is deferred, so by the time the old
        // dash's OnDestroy runs the table already points at the new one, and the check there
        // leaves it in place.
        if (Active.TryGetValue(p.playerID, out ProjectionDash old) && old != null) Destroy(old.gameObject);
        GameObject go = new GameObject("JJK_ProjectionDash");
        ProjectionDash d = go.AddComponent<ProjectionDash>();
        d.dasher = p;
        d.dasherID = p.playerID;
        d.from = from;
        d.to = to;
        // The caster already caps the freeze at 3 s. This clamp also rejects negative values
        // coming in over the network.
        d.freeze = Mathf.Clamp(freezeSeconds, 0f, 5f); // the 5s cap is a backstop, not the intent
        Active[p.playerID] = d;

        Vector2 dir = to - from;
        float span = dir.sqrMagnitude;
        if (PlayerManager.instance != null) {
            foreach (Player e in PlayerManager.instance.players) {
                if (e == null || e.playerID < 0 || e.playerID > 30 || (mask & (1 << e.playerID)) == 0) continue;
                // Fraction of the dash at which the target is reached, from its position projected
                // onto the line. Example: from (0,0) to (10,0) with the enemy at (4,3) gives 0.4,
                // so it is frozen at step 3 (3/7 ≈ 0.43). A zero-length dash gives 0, which
                // freezes everyone immediately.
                float at = span > 1e-4f ? Mathf.Clamp01(Vector2.Dot((Vector2)e.transform.position - from, dir) / span) : 0f;
                d.targets.Add(new Target { P = e, At = at });
            }
        }

        Sfx.Play("frame", 0.9f, 1f);
        d.Afterimage(from, last: true);
        // Targets at fraction 0, behind or at the start, are frozen right away rather than a frame
        // later.
        d.FrameTargets(0f);
    }

    private sealed class Target {
        public Player P = null!;
        public float At;
        public bool Done;
    }

    private readonly List<Target> targets = new List<Target>();

    private void Update() {
        timer += TimeHandler.deltaTime;
        // The while loop catches up several steps after a long frame. Seven steps at 1/24 s make a
        // dash of about 0.29 s.
        while (timer >= StepTime && step < Steps) {
            timer -= StepTime;
            step++;
            DoStep(step / (float)Steps);
        }
        // The last step runs at u = 1, so every target has been processed before the dash is
        // removed.
        if (step >= Steps) Destroy(gameObject);
    }

    private bool DasherOk => dasher != null && dasher.data != null && !dasher.data.dead && dasher.gameObject.activeInHierarchy;

    private void DoStep(float u) {
        Vector2 at = Vector2.Lerp(from, to, u);
        // If the dasher dies or vanishes, the movement stops but the remaining targets still
        // freeze on schedule.
        if (DasherOk) {
            Warp.MoveTo(dasher, at);
            Warp.SetVelocity(dasher, Vector2.zero);
            Afterimage(at, last: step >= Steps);
        }
        FrameTargets(u);
    }

    /// <summary>Freezes each target once the dash has reached their point along the line. They are held
    /// where this client sees them.</summary>
    private void FrameTargets(float u) {
        foreach (Target t in targets) {
            // The 0.001 tolerance stops float error in step / Steps from skipping a target sitting
            // exactly on a step.
            if (t.Done || t.At > u + 0.001f) continue;
            // Marked done before the validity check, so a dead or inactive target is dropped
            // rather than retried each step.
            t.Done = true;
            if (t.P == null || t.P.data == null || t.P.data.dead || !t.P.gameObject.activeInHierarchy || freeze <= 0f) continue;
            Pin.Hold(t.P, t.P.transform.position, freeze);
            InputLock.Set(t.P, "frame", freeze);
            FramedFx.Show(t.P, freeze);
            FrameShatterEffect.OnFramed(dasher, t.P, freeze);
        }
    }

    private void Afterimage(Vector2 at, bool last) {
        // Hidden players leave no afterimages.
        if (!BodyVisibility.Visible(dasher)) return;
        float r = Players.Radius(dasher);
        FxSprite? frame = Fx.Spawn(Fx.FrameSprite, at, 0f, r * 3.6f, r * 3.9f, new Color(FilmColor.r, FilmColor.g, FilmColor.b, last ? 0.9f : 0.6f), last ? 0.3f : 0.4f, 13);
        if (frame != null) frame.gameObject.name = "JJK_FilmFrame";
        Fx.Spawn(Visuals.DotSprite, at, 0f, r * 2f, r * 2f, new Color(0.85f, 0.95f, 1f, 0.22f), 0.35f, 12);
    }

    private void OnDestroy() {
        if (Active.TryGetValue(dasherID, out ProjectionDash cur) && cur == this) Active.Remove(dasherID);
    }
}

/// <summary>The film border on a frozen player. A flickering frame and a pale tint stay for the whole
/// freeze, and a flash with sparks marks its end.</summary>
public class FramedFx : MonoBehaviour {
    internal static void Show(Player p, float seconds) {
        FramedFx f = new GameObject("JJK_Framed").AddComponent<FramedFx>();
        f.target = p;
        f.life = seconds;
        f.frame = Fx.MakeSprite("JJK_FramedFrame", Fx.FrameSprite, ProjectionDash.FilmColor, 27);
        f.tint = Fx.MakeSprite("JJK_FramedTint", Visuals.GlowSprite, new Color(0.7f, 0.85f, 1f, 0.25f), 26);
        Fx.Flash(p.transform.position, 2.4f, new Color(0.9f, 0.97f, 1f, 0.9f), 0.15f);
        f.Apply();
    }

    private Player? target;
    private SpriteRenderer? frame;
    private SpriteRenderer? tint;
    private float age;
    private float life;

    private void Update() {
        age += TimeHandler.deltaTime;
        bool gone = target == null || target.data == null || target.data.dead || !target.gameObject.activeInHierarchy;
        // If the target is gone, the frame just disappears without the unfreeze sound and sparks.
        if (gone || age >= life) {
            if (!gone) {
                Sfx.Play("unfreeze", 0.6f, 1f);
                Fx.Flash(target!.transform.position, 1.8f, new Color(0.85f, 0.95f, 1f, 0.7f), 0.15f);
                Fx.Sparks(target.transform.position, Vector2.up, 360f, 8, 3f, 7f, ProjectionDash.FilmColor, 0.3f, 0.1f);
            }
            Destroy(gameObject);
            return;
        }
        Apply();
    }

    private void Apply() {
        if (target == null || frame == null) return;
        bool visible = BodyVisibility.Visible(target);
        // Show always creates the tint together with the frame, so it is non-null here.
        frame.enabled = tint!.enabled = visible;
        if (!visible) return;
        Vector2 at = target.transform.position;
        float r = Players.Radius(target);
        float settle = Mathf.Clamp01(age / 0.08f); // the freeze takes, visibly
        // Over the first 0.08 s the frame shrinks from 1.25× to its resting size of 3.6 body
        // radii.
        float s = r * 3.6f * Mathf.Lerp(1.25f, 1f, settle);
        frame.transform.position = new Vector3(at.x, at.y, 0f);
        frame.transform.localScale = new Vector3(s, s, 1f);
        // The border flickers at 24 frames per second.
        bool flick = Mathf.Repeat(age * 24f, 1f) < 0.12f;
        frame.color = new Color(0.85f, 0.95f, 1f, flick ? 0.6f : 0.95f);
        tint!.transform.position = frame.transform.position;
        tint.transform.localScale = new Vector3(r * 3.4f, r * 3.4f, 1f);
    }

    private void OnDestroy() {
        if (frame != null) Destroy(frame.gameObject);
        if (tint != null) Destroy(tint.gameObject);
    }
}
