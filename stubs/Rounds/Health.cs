// Stand-in for ROUNDS (Assembly-CSharp): damage, healing, knockback, death and respawn; silence.
using System.Runtime.CompilerServices;
using UnityEngine;

public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false);
}

public class HealthHandler : Damagable
{
    public const float RespawnDelay = 1f;
    public float flyingFor;
    public bool isRespawning;
    internal CharacterData data;
    internal int remainingRespawns;
    private float respawnAt;

    private static readonly Color HitBlink = new Color(1f, 0.3f, 0.3f, 1f);

    private void Start() => remainingRespawns = data != null && data.stats != null ? data.stats.respawns : 0;

    private void Update()
    {
        if (flyingFor > 0f) flyingFor = Mathf.Max(0f, flyingFor - TimeHandler.deltaTime);
        if (isRespawning && Time.time >= respawnAt) Revive(false);
    }

    // Offline the call is the take itself; blockable.
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
        => TakeDamage(damage, position, damagingWeapon, damagingPlayer, lethal, false);

    public override void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
        => DoDamage(damage, damagePosition, HitBlink, damagingWeapon, damagingPlayer, false, lethal, ignoreBlock);

    // Lowers health by the damage's length (not while blocking unless ignoreBlock); at zero the player dies,
    // or, with a respawn left, dies and comes back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null,
        bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        // The stub ignores blinkColor, damagingWeapon, damagingPlayer and healthRemoval, so a hit
        // only lowers health; in ROUNDS blinkColor tints the player's hit flash.
        if (data == null || data.dead || isRespawning) return;
        if (!ignoreBlock && data.block != null && data.block.IsBlocking()) return;
        float amount = damage.magnitude;
        if (amount <= 0f) return;
        float left = data.health - amount;
        if (!lethal) left = Mathf.Max(left, Mathf.Min(data.health, 1f));
        data.health = Mathf.Max(0f, left);
        if (data.health > 0f) return;
        Vector2 dir = damage / amount;
        if (remainingRespawns > 0) RPCA_Die_Phoenix(dir);
        else RPCA_Die(dir);
    }

    public void CallTakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
        => TakeForce(force, forceMode, forceIgnoreMass, ignoreBlock, setFlying);

    public void TakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        if (data == null || data.dead || data.playerVel == null) return;
        if (!ignoreBlock && data.block != null && data.block.IsBlocking()) return;
        data.playerVel.AddForce(force, forceMode, forceIgnoreMass);
        if (setFlying > flyingFor) flyingFor = setFlying;
    }

    public void Heal(float healAmount)
    {
        if (data == null || data.dead || healAmount <= 0f) return;
        data.health = Mathf.Min(data.maxHealth, data.health + healAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection)
    {
        // deathDirection is unused in this stub, which only marks the player dead, zeroes health
        // and stops the body; in ROUNDS the direction drives the death effect.
        if (data == null || data.dead) return;
        data.dead = true;
        data.health = 0f;
        StopBody();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix(Vector2 deathDirection)
    {
        if (data == null || data.dead) return;
        remainingRespawns--;
        data.dead = true;
        data.health = 0f;
        isRespawning = true;
        respawnAt = Time.time + RespawnDelay;
        StopBody();
    }

    // Back to life at full health; a full revive (a new point) also restores the respawns, refills the gun
    // (ending a reload) and readies the block.
    public void Revive(bool isFullRevive = true)
    {
        if (data == null) return;
        data.dead = false;
        isRespawning = false;
        flyingFor = 0f;
        data.health = data.maxHealth;
        if (isFullRevive)
        {
            remainingRespawns = data.stats != null ? data.stats.respawns : 0;
            data.weaponHandler?.gun?.gunAmmo?.Refill();
            data.block?.Ready();
        }
        StopBody();
    }

    private void StopBody()
    {
        if (data.playerVel != null) data.playerVel.velocity = Vector2.zero;
    }
}

public class SilenceHandler : MonoBehaviour
{
    internal CharacterData data;
    private float until;

    public void RPCA_AddSilence(float f)
    {
        if (data == null || f <= 0f) return;
        until = Mathf.Max(until, Time.time + f);
        data.isSilenced = true;
    }

    private void Update()
    {
        if (data != null && data.isSilenced && Time.time >= until) data.isSilenced = false;
    }
}
