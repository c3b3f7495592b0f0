// Stand-in for ROUNDS (Assembly-CSharp): player physics — velocity, terrain collision, gravity, walking, jumping.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

// Integrates its velocity into the position each physics step (with its own fall), then lets
// PlayerCollision stop the move at the map's colliders.
public class PlayerVelocity : MonoBehaviour
{
    public const float OwnFall = 20f;
    internal Vector2 velocity;
    internal bool simulated = true;
    internal bool isKinematic;
    internal float mass = 100f;
    internal CharacterData data;

    internal static float Step => Time.fixedDeltaTime * TimeHandler.timeScale;

    internal void AddForce(Vector2 force, ForceMode2D mode, bool ignoreMass)
    {
        Vector2 dv = ignoreMass ? force : force / mass;
        velocity += mode == ForceMode2D.Impulse ? dv : dv * Step;
    }

    private void FixedUpdate()
    {
        PlayerCollision col = GetComponent<PlayerCollision>();
        if (!simulated || isKinematic || (data != null && data.dead))
        {
            if (col != null) col.lastPos = transform.position;
            return;
        }
        float dt = Step;
        velocity.y -= OwnFall * dt;
        transform.position += (Vector3)(velocity * dt);
        if (col != null) col.Resolve();
    }
}

// Sweeps the body from where it was (lastPos) to where it is against the colliders in mask,
// stops it at the first wall (sliding along it) and keeps the ground state.
public class PlayerCollision : MonoBehaviour
{
    public LayerMask mask = Physics2D.DefaultRaycastLayers;
    internal Vector2 lastPos;
    private CharacterData data;
    private float radius = 0.5f;
    private int ignoreWallFrames;
    private const float Skin = 0.01f;
    private static readonly RaycastHit2D[] Hits = new RaycastHit2D[32];

    internal void Init(CharacterData d, float r)
    {
        data = d;
        radius = r;
        lastPos = transform.position;
    }

    public void IgnoreWallForFrames(int frames) => ignoreWallFrames = Mathf.Max(ignoreWallFrames, frames);

    internal void Resolve()
    {
        Vector3 p3 = transform.position;
        Vector2 start = lastPos, end = p3;
        bool grounded = false, wall = false;
        PlayerVelocity pv = data != null ? data.playerVel : null;
        if (ignoreWallFrames > 0) { ignoreWallFrames--; start = end; }
        else { Vector2 fix = Depenetration(start); start += fix; end += fix; }
        for (int i = 0; i < 4; i++)
        {
            Vector2 delta = end - start;
            float dist = delta.magnitude;
            if (dist < 1e-5f) break;
            Vector2 dir = delta / dist;
            if (!Cast(start, dir, dist + Skin, out float at, out Vector2 n)) { start = end; break; }
            start += dir * Mathf.Max(0f, at - Skin);
            Vector2 rest = end - start;
            float into = Vector2.Dot(rest, n);
            if (into < 0f) rest -= n * into;
            if (pv != null && Vector2.Dot(pv.velocity, n) < 0f) pv.velocity -= n * Vector2.Dot(pv.velocity, n);
            if (n.y > 0.6f) grounded = true;
            else if (Mathf.Abs(n.x) > 0.7f) wall = true;
            end = start + rest;
        }
        transform.position = new Vector3(start.x, start.y, p3.z);
        lastPos = start;
        if (!grounded && (pv == null || pv.velocity.y <= 0.01f) && Cast(start, Vector2.down, 0.06f, out _, out Vector2 gn) && gn.y > 0.6f) grounded = true;
        if (data == null) return;
        data.isGrounded = grounded;
        if (grounded)
        {
            data.sinceGrounded = 0f;
            data.currentJumps = Mathf.Max(data.currentJumps, data.jumps);
        }
        data.isWallGrab = wall && !grounded;
        if (data.isWallGrab) data.sinceWallGrab = 0f;
    }

    // A body left inside a collider (moved there with walls ignored) is put back out the shortest of eight ways,
    // as the physics' depenetration would; a sweep from inside would otherwise stop every move.
    private Vector2 Depenetration(Vector2 p)
    {
        float r = radius - 2f * Skin, best = float.MaxValue;
        Vector2 fix = Vector2.zero;
        bool inside = false;
        foreach (Collider2D c in Physics2D.OverlapCircleAll(p, r, (int)mask))
            inside |= !c.isTrigger && c.GetComponentInParent<Player>() == null && c.GetComponentInParent<ProjectileHit>() == null;
        if (!inside) return fix;
        for (int k = 0; k < 8; k++)
        {
            Vector2 d = new Vector2(Mathf.Cos(k * Mathf.PI / 4f), Mathf.Sin(k * Mathf.PI / 4f));
            if (!Cast(p + d * 2f * radius, -d, 2f * radius, out float at, out _) || at <= 0f) continue;
            float depth = 2f * radius - at + Skin;
            if (depth < best) { best = depth; fix = d * depth; }
        }
        return fix;
    }

    // Nearest solid, non-player, non-bullet collider along the sweep. A sweep that starts inside
    // a collider (distance 0) only counts when it moves into it.
    private bool Cast(Vector2 from, Vector2 dir, float dist, out float at, out Vector2 normal)
    {
        at = dist; normal = Vector2.zero;
        int n = Physics2D.CircleCastNonAlloc(from, radius - 2f * Skin, dir, Hits, dist, (int)mask); // a body resting on a surface is not inside it
        bool found = false;
        for (int i = 0; i < n; i++)
        {
            RaycastHit2D h = Hits[i];
            Collider2D c = h.collider;
            if (c == null || c.isTrigger || c.GetComponentInParent<Player>() != null || c.GetComponentInParent<ProjectileHit>() != null) continue;
            if (h.distance <= 0f && Vector2.Dot(h.normal, dir) > -0.2f) continue;
            if (h.distance < at || !found) { at = h.distance; normal = h.normal; found = true; }
        }
        return found;
    }
}

public class Gravity : MonoBehaviour
{
    public float gravityForce = 30f;
    internal CharacterData data;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (data == null || data.dead || data.playerVel == null || data.isGrounded) return;
        data.playerVel.velocity.y -= gravityForce * PlayerVelocity.Step;
    }
}

// Walking: each physics step pushes the horizontal velocity toward the input direction and
// drags it (less in the air, little while flying from a hit).
public class PlayerMovement : MonoBehaviour
{
    public float movementSpeed = 9f;
    internal CharacterData data;

    private void FixedUpdate()
    {
        if (data == null || data.dead || !data.isPlaying || data.input == null) return;
        Move(data.input.direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vector2 direction)
    {
        if (data == null || data.playerVel == null) return;
        float flying = data.healthHandler != null ? data.healthHandler.flyingFor : 0f;
        float drag = flying > 0f ? 0.5f : data.isGrounded ? 12f : 3f;
        float speed = movementSpeed * (data.stats != null ? data.stats.movementSpeed : 1f);
        float dt = PlayerVelocity.Step;
        ref Vector2 v = ref data.playerVel.velocity;
        v.x += direction.x * speed * drag * dt;
        v.x *= Mathf.Max(0f, 1f - drag * dt);
    }
}

public class PlayerJump : MonoBehaviour
{
    public Action JumpAction;
    public float upForce = 20f;
    internal CharacterData data;

    private void Update()
    {
        if (data != null && data.input != null && data.input.jumpWasPressed) Jump();
    }

    public void Jump()
    {
        if (data == null || data.dead || !data.isPlaying || data.currentJumps <= 0 || data.playerVel == null) return;
        JumpAction?.Invoke();
        data.currentJumps--;
        data.sinceJump = 0f;
        data.isGrounded = false;
        data.isWallGrab = false;
        data.playerVel.velocity.y = upForce;
    }
}

namespace Photon.Pun
{
    // Movement sync of a remote player; offline there is none, it only keeps the pause.
    public class SyncPlayerMovement : MonoBehaviour
    {
        private float dontSyncUntil;
        public void SetDontSyncFor(float time) => dontSyncUntil = Mathf.Max(dontSyncUntil, Time.time + time);
    }
}
