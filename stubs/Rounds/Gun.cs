// Stand-in for ROUNDS (Assembly-CSharp): the gun, its ammo, the weapon handler and the bullets it fires.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Firing chain: WeaponHandler calls Gun.Attack while shoot is held. Unless forced, Attack goes on
/// only after attackSpeed / attackSpeedMultiplier seconds have passed and GunAmmo.Use takes a
/// round; emptying the ammo sets the gun reloading for reloadTime × gun.reloadTime. Each of the n
/// bullets gets MoveTransform, ProjectileHit and RayCastTrail, which ApplyProjectileStats sets from
/// the base constants times the gun's scales. With n &gt; 1, bullets spread evenly over ±(45·spread
/// + 2.5·(n−1)) degrees, so n 3 with spread 0 gives −5, 0 and 5. RayCastTrail sweeps each frame's
/// path and passes the nearest hit to ProjectileHit, whose RPCA_DoHit damages and pushes an
/// unblocked player and destroys the bullet.
/// </summary>
public class Weapon : MonoBehaviour { }

// On a player: the gun's stats (damage etc. are scales of the base bullet). On a card: the template
// a pick applies, so every multiplier starts at 1 and every addition at 0.
public class Gun : Weapon
{
    public const float BulletDamage = 55f, BulletSpeed = 50f, BulletGravity = 15f, BulletForce = 600f;

    public float damage = 1f;
    public float bulletDamageMultiplier = 1f;
    public float projectileSpeed = 1f;
    public float knockback = 1f;
    public float gravity = 1f;
    public float spread;
    public int numberOfProjectiles;
    public bool ignoreWalls;
    public float attackSpeed = 1f;
    public float attackSpeedMultiplier = 1f;
    public float reloadTime = 1f;
    public bool isReloading;
    public Player player;
    public Transform shootPosition;
    public Action<GameObject> ShootPojectileAction;
    internal GunAmmo gunAmmo;
    private float lastShot = float.MinValue;

    public bool IsReady() => !isReloading && Time.time >= lastShot + attackSpeed / Mathf.Max(0.01f, attackSpeedMultiplier);

    private void Update()
    {
        if (player != null) PlaceShootPosition(Aim());
    }

    private Vector2 Aim()
    {
        CharacterData d = player.data;
        Vector2 a = d != null && d.input != null ? (Vector2)d.input.aimDirection : Vector2.zero;
        if (a.sqrMagnitude < 0.01f && d != null) a = d.aimDirection;
        return a.sqrMagnitude < 0.01f ? Vector2.right : a.normalized;
    }

    private void PlaceShootPosition(Vector2 aim)
    {
        if (shootPosition != null) shootPosition.position = player.transform.position + (Vector3)(aim * (PlayerPrefab.Radius + 0.3f));
    }

    // Fires numberOfProjectiles bullets along the aim (fanned out by spread) when the gun is ready and has ammo.
    public bool Attack(bool forceAttack = false)
    {
        if (player == null || player.data == null || player.data.dead) return false;
        if (!forceAttack && !IsReady()) return false;
        if (!forceAttack && gunAmmo != null && !gunAmmo.Use()) return false;
        lastShot = Time.time;
        Vector2 aim = Aim();
        PlaceShootPosition(aim);
        Vector3 from = shootPosition != null ? shootPosition.position : player.transform.position;
        int n = Mathf.Max(1, numberOfProjectiles);
        float angle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
        float half = 45f * spread + 2.5f * (n - 1);
        for (int i = 0; i < n; i++)
        {
            float off = n > 1 ? Mathf.Lerp(-half, half, i / (n - 1f)) : UnityEngine.Random.Range(-half, half);
            var bullet = new GameObject("Bullet");
            bullet.transform.position = from;
            bullet.transform.rotation = Quaternion.Euler(0f, 0f, angle + off);
            bullet.AddComponent<MoveTransform>();
            bullet.AddComponent<ProjectileHit>();
            bullet.AddComponent<RayCastTrail>();
            ApplyProjectileStats(bullet, n);
            BulletInit(bullet, n, 1f, UnityEngine.Random.value);
            ShootPojectileAction?.Invoke(bullet);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyProjectileStats(GameObject obj, int numOfProj = 1, float damageM = 1f)
    {
        var move = obj.GetComponent<MoveTransform>();
        if (move != null)
        {
            move.localForce = new Vector3(BulletSpeed * projectileSpeed, 0f, 0f);
            move.worldForce = Vector3.zero;
            move.gravity = BulletGravity * gravity;
        }
        var hit = obj.GetComponent<ProjectileHit>();
        if (hit != null)
        {
            hit.damage = BulletDamage * damage * bulletDamageMultiplier * damageM;
            hit.force = BulletForce * knockback;
            hit.ownPlayer = player;
        }
        var trail = obj.GetComponent<RayCastTrail>();
        if (trail != null) trail.ignoreWalls = ignoreWalls;
    }

    // Hands the bullet to its owner's client: only the owner's copy deals the damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet, int nrOfProj, float damageM, float randomSeed)
    {
        var hit = bullet.GetComponent<ProjectileHit>();
        PhotonView view = player != null && player.data != null ? player.data.view : null;
        if (hit != null) hit.hasControl = view == null || view.IsMine;
    }
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    public float reloadTime = 2f;
    internal int currentAmmo = 3;
    internal Gun gun;
    private float reloadLeft;

    internal bool Use()
    {
        if (currentAmmo <= 0) return false;
        currentAmmo--;
        if (currentAmmo <= 0 && gun != null)
        {
            gun.isReloading = true;
            reloadLeft = reloadTime * gun.reloadTime;
        }
        ReDrawTotalBullets();
        return true;
    }

    private void Update()
    {
        if (gun == null || !gun.isReloading) return;
        reloadLeft -= TimeHandler.deltaTime;
        if (reloadLeft > 0f) return;
        Refill();
    }

    internal void Refill()
    {
        currentAmmo = maxAmmo;
        gun.isReloading = false;
        ReDrawTotalBullets();
    }

    // Redraws the ammo display; there is no display here.
    public void ReDrawTotalBullets() { }
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
    internal CharacterData data;

    private void Update()
    {
        if (data != null && data.input != null && !data.dead && data.isPlaying && data.input.shootIsPressed) Attack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack()
    {
        if (gun != null) gun.Attack();
    }
}

// Moves the bullet each frame: launched by localForce (along its rotation) and worldForce, pulled by gravity.
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public Vector3 localForce;
    public Vector3 worldForce;
    public float gravity;

    private void Start() => velocity += transform.rotation * localForce + worldForce;

    private void Update()
    {
        float dt = TimeHandler.deltaTime;
        velocity.y -= gravity * dt;
        transform.position += velocity * dt;
        if (((Vector2)velocity).sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg);
    }
}

public class RayHit : MonoBehaviour { }

public class ProjectileHit : RayHit
{
    public float damage;
    public float force;
    public Player ownPlayer;
    public bool bulletCanDealDeamage = true;
    public float dealDamageMultiplierr = 1f;
    internal bool hasControl = true;
    internal bool done;

    private static readonly Color HitBlink = new Color(1f, 0.3f, 0.3f, 1f);

    internal void Hit(Collider2D c, Player target, Vector2 point, Vector2 normal)
    {
        int viewID = -1, colliderID = -1;
        bool blocked = false;
        if (target != null)
        {
            viewID = target.data.view != null ? target.data.view.ViewID : -1;
            blocked = target.data.block != null && target.data.block.IsBlocking();
        }
        else
        {
            Map map = MapManager.instance != null && MapManager.instance.currentMap != null ? MapManager.instance.currentMap.Map : null;
            if (map != null) colliderID = Array.IndexOf(map.GetComponentsInChildren<Collider2D>(), c);
        }
        var move = GetComponent<MoveTransform>();
        RPCA_DoHit(point, normal, move != null ? (Vector2)move.velocity : Vector2.zero, viewID, colliderID, blocked);
    }

    // A hit on the player with that view (unless blocked) deals the bullet's damage from its owner and
    // pushes the player along the bullet; any hit ends the bullet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false)
    {
        done = true;
        PhotonView view = viewID != -1 ? PhotonView.Find(viewID) : null;
        Player target = view != null ? view.GetComponent<Player>() : null;
        HealthHandler health = target != null && target.data != null ? target.data.healthHandler : null;
        if (health != null && !wasBlocked)
        {
            Vector2 dir = vel.sqrMagnitude > 1e-6f ? vel.normalized : -hitNormal;
            if (hasControl && bulletCanDealDeamage)
                health.DoDamage(dir * (damage * dealDamageMultiplierr), hitPoint, HitBlink, gameObject, ownPlayer, false, true, false);
            if (force > 0f) health.TakeForce(dir * force, ForceMode2D.Impulse, false, false, 0.2f);
        }
        Destroy(gameObject);
    }
}

// Each frame checks the path the bullet moved along (a circle of size + extraSize) for players and
// terrain; terrain stops it unless it ignores walls. Bullets end after Life seconds.
public class RayCastTrail : MonoBehaviour
{
    public const float Life = 6f;
    public float size = 0.1f;
    public float extraSize;
    internal bool ignoreWalls;
    private Vector2 lastPos;
    private float age;
    private static readonly RaycastHit2D[] Hits = new RaycastHit2D[32];

    private void Awake() => lastPos = transform.position;

    private void Update()
    {
        var hit = GetComponent<ProjectileHit>();
        if (hit == null || hit.done) return;
        Vector2 pos = transform.position;
        Vector2 d = pos - lastPos;
        float dist = d.magnitude;
        if (dist > 1e-5f)
        {
            Vector2 dir = d / dist;
            int n = Physics2D.CircleCastNonAlloc(lastPos, size + extraSize, dir, Hits, dist, Physics2D.DefaultRaycastLayers);
            int best = -1;
            Player bestPlayer = null;
            for (int i = 0; i < n; i++)
            {
                Collider2D c = Hits[i].collider;
                if (c == null || c.isTrigger || c.GetComponentInParent<ProjectileHit>() != null) continue;
                Player p = c.GetComponentInParent<Player>();
                if (p != null ? p == hit.ownPlayer || p.data == null || p.data.dead : ignoreWalls) continue;
                if (best < 0 || Hits[i].distance < Hits[best].distance) { best = i; bestPlayer = p; }
            }
            if (best >= 0)
            {
                hit.Hit(Hits[best].collider, bestPlayer, Hits[best].point, Hits[best].normal);
                return;
            }
        }
        lastPos = pos;
        age += TimeHandler.deltaTime;
        if (age > Life) Destroy(gameObject);
    }
}
