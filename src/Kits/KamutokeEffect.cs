/*
 * When the holder takes positive damage, OnDamaged passes the dealer to Answer. Answer runs on the
 * local owner only. If the dealer is an enemy within range, it places a mark, starts the cooldown,
 * and queues a bolt by storing the dealer's ID and a strike time. The mark RPC then shows
 * KamutokeMarkFx on every client. Once that time passes, Update clears the queue and checks the
 * caster and target again. If the target is not blocking, it deals damage and a stun, then
 * broadcasts the bolt visuals. OnDisable and ResetPoint drop any queued strike.
 */
using UnityEngine;
using UnboundLib.Networking;

using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits;

/// <summary>
/// KAMUTOKE: while held, taking damage from an enemy within range marks that
/// enemy with a dark cloud and a glowing ring; after a short delay, lightning
/// strikes them unless they are blocking. Only one mark at a time, with a
/// cooldown between answers.
/// </summary>
public class KamutokeEffect : JJKCards.Core.Technique, JJKCards.Core.IPointReset
{
    /// <summary>
    /// Holds the ID of the marked player, with -1 meaning nothing is queued. While it is set,
    /// Answer refuses new marks, so at most one bolt waits at a time.
    /// </summary>
    private int pending = -1;
    /// <summary>
    /// The next mark is allowed at this Time.time. It is set when a mark is placed, so the cooldown
    /// runs during the strike delay as well.
    /// </summary>
    private float readyAt;
    /// <summary>
    /// The time the queued bolt lands. It is only read while pending is 0 or more.
    /// </summary>
    private float strikeAt;

    // count-dependent: base damage plus a flat bonus per extra copy
    internal float Damage =>
        Mathf.Max(0f, Plugin.KamutokeDamage.Value)
        + Mathf.Max(0f, Plugin.KamutokeDamagePerCopy.Value) * Copies.Extra(player, "Kamutoke");

    protected override void Awake()
    {
        base.Awake();
        // Registering lets point resets clear a queued strike and the cooldown; OnDestroy removes
        // the entry again.
        PointReset.Add(this);
    }

    private void OnDestroy()
    {
        PointReset.Remove(this);
    }

    // disabling drops the queued strike
    private void OnDisable()
    {
        pending = -1;
    }

    public void ResetPoint()
    {
        pending = -1;
        // Zero puts the cooldown in the past, so the first hit of the next point can answer at
        // once.
        readyAt = 0f;
    }

    // called when the holder takes damage: whoever dealt something gets the cloud
    internal static void OnDamaged(Player victim, Player dealer, float dealt)
    {
        KamutokeEffect k = victim != null ? victim.GetComponent<KamutokeEffect>() : null;
        if (k != null && dealt > 0f)
        {
            k.Answer(dealer);
        }
    }

    private void Answer(Player dealer)
    {
        // The pending check keeps to one mark at a time, and readyAt enforces the cooldown. Only
        // enemy dealers are answered.
        if (!IsLocal || !Alive || Nullified || pending >= 0 || Time.time < readyAt || !IsEnemy(dealer))
        {
            return;
        }
        // Range has a floor of 1, and squared distances are compared to avoid a square root.
        // Example: range 6 gives 36, and a dealer offset by (3, 5) gives 34, so it is in range.
        float range = Mathf.Max(1f, Plugin.KamutokeRange.Value);
        if (((Vector2)dealer.transform.position - (Vector2)transform.position).sqrMagnitude > range * range)
        {
            return;
        }
        // The cooldown is clamped to 0.5–10 s, so a configured 20 becomes 10.
        readyAt = Time.time + Mathf.Clamp(Plugin.KamutokeCooldown.Value, 0.5f, 10f);
        // the mark is its own effect: targets show it even without this card.
        float delay = Mathf.Clamp(Plugin.KamutokeDelay.Value, 0.05f, 1.5f);
        // State is set before the RPC, so a second hit in the same frame is already rejected by
        // the pending check.
        pending = dealer.playerID;
        strikeAt = Time.time + delay;
        // Called directly for this client, while RPC_Others covers the remote ones.
        RPCA_KamutokeMark(dealer.playerID, delay);
        if (Players.Networked)
        {
            UnboundLib.NetworkingManager.RPC_Others(typeof(KamutokeEffect), nameof(RPCA_KamutokeMark), dealer.playerID, delay);
        }
    }

    private void Update()
    {
        // Does nothing until a bolt is queued and its delay has passed.
        if (pending < 0 || Time.time < strikeAt)
        {
            return;
        }
        Player target = Players.ById(pending);
        // Cleared before the checks below, so a failed check drops the strike for good instead of
        // retrying every frame.
        pending = -1;
        // Caster and target are checked again at strike time, because either may have died, been
        // nullified or been deactivated during the delay.
        if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || !target.gameObject.activeInHierarchy)
        {
            return;
        }
        // Blocking is sampled when the bolt lands, not when the mark appears, so the target can
        // block during the delay to avoid both damage and stun.
        bool wasBlocking = target.data.block != null && target.data.block.IsBlocking();
        if (!wasBlocking)
        {
            HitPlayer(target, Vector2.down, Damage, 300f, 0.2f);
            // A negative stun setting is raised to zero.
            MangaHit.Lock(target, "kamutoke", Mathf.Max(0f, Plugin.KamutokeStun.Value));
        }
        // Visuals play whether or not the bolt was blocked; the flag only makes them smaller.
        RPCA_Kamutoke(target.playerID, wasBlocking);
        if (Players.Networked)
        {
            UnboundLib.NetworkingManager.RPC_Others(typeof(KamutokeEffect), nameof(RPCA_Kamutoke), target.playerID, wasBlocking);
        }
        if (Once.First("kamutoke"))
        { Plugin.Log?.LogInfo($"Kamutoke: first bolt on player {target.playerID} ({(wasBlocking ? "blocked" : $"{Damage:0.#} damage")})."); }
    }

    [UnboundRPC]
    public static void RPCA_KamutokeMark(int targetID, float seconds)
    {
        Player t = Players.ById(targetID);
        // A missing or dead target gets no mark or sound.
        if (t == null || t.data == null || t.data.dead)
        {
            return;
        }
        Sfx.Play("charge", 0.35f, 1.5f);
        KamutokeMarkFx.Show(t, seconds);
    }

    [UnboundRPC]
    public static void RPCA_Kamutoke(int targetID, bool blocked)
    {
        Player target = Players.ById(targetID);
        if (target == null)
        {
            return;
        }
        Sfx.Play("kamutoke", 1f, UnityEngine.Random.Range(0.95f, 1.05f));
        Vector2 tPos = target.transform.position;
        // The bolt starts 16 units above the target, shifted sideways at random by up to 2 units.
        Vector2 from = tPos + new Vector2(UnityEngine.Random.Range(-2f, 2f), 16f);
        Fx.Lightning(from, tPos, 12, 1.6f, 0.22f, new Color(1f, 0.85f, 0.35f, 0.75f), Color.white, 0.3f);
        Fx.Lightning(from + Vector2.right * 0.6f, tPos, 9, 1.1f, 0.08f, new Color(1f, 0.95f, 0.6f, 0.6f), Color.white, 0.22f);
        // A blocked bolt halves the flash size, cuts sparks from 14 to 6 and shakes the screen a
        // third as hard.
        Fx.Flash(tPos, blocked ? 2.5f : 5f, new Color(1f, 0.95f, 0.7f, 0.95f), 0.2f);
        Fx.Sparks(tPos, Vector2.up, 200f, blocked ? 6 : 14, 4f, 14f, Bolt, 0.4f, 0.14f);
        GamefeelManager.GameFeel(Vector2.down * (blocked ? 1f : 3f));
    }

    internal static readonly Color Bolt = new Color(1f, 0.92f, 0.45f, 1f);
}

/// <summary>
/// The mark above a kamutoke target: a dark cloud and a glowing ring,
/// lingering from the mark RPC until the bolt lands. Independent of whether the
/// target holds the card.
/// </summary>
public class KamutokeMarkFx : MonoBehaviour
{
    private Player target;
    private SpriteRenderer cloud;
    private SpriteRenderer ring;
    private float age;
    private float life;

    internal static void Show(Player t, float seconds)
    {
        var go = new GameObject("JJK_KamutokeMark");
        var fx = go.AddComponent<KamutokeMarkFx>();
        fx.target = t;
        // A floor of 0.05 s keeps age / life in Update away from division by zero.
        fx.life = Mathf.Max(0.05f, seconds);
        fx.cloud = Fx.MakeSprite("JJK_KamutokeCloud", Visuals.GlowSprite, new Color(0.25f, 0.22f, 0.35f, 0.8f), 25, go.transform);
        fx.ring = Fx.MakeSprite("JJK_KamutokeRing", Fx.Sprite("ring", 0.5f, 0.5f) ?? Visuals.GlowSprite, KamutokeEffect.Bolt, 26, go.transform);
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Removes itself after the delay ends or once the target is gone or dead, without waiting
        // for the bolt RPC.
        if (age >= life || target == null || target.data == null || target.data.dead)
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // Hidden while the target's body is not visible, though age keeps counting.
        bool shown = BodyVisibility.Visible(target);
        cloud.enabled = ring.enabled = shown;
        if (!shown)
        {
            return;
        }
        // t runs from 0 to 1 over the delay. At t = 0.5 the cloud is 0.8 × (2.8, 1.2) = (2.24,
        // 0.96), and the ring has shrunk from 2.4 to 1.5.
        float t = age / life;
        Vector2 pos = (Vector2)target.transform.position + Vector2.up * (Players.Radius(target) + 2.2f);
        transform.position = pos;
        cloud.transform.localScale = new Vector3(2.8f, 1.2f, 1f) * (0.6f + 0.4f * t);
        float r = Mathf.Lerp(2.4f, 0.6f, t);
        ring.transform.localScale = new Vector3(r, r, 1f);
        // Spins one full turn per second.
        ring.transform.rotation = Quaternion.Euler(0f, 0f, age * 360f);
        // About 35% of frames add a short crackle inside the cloud.
        if (UnityEngine.Random.value < 0.35f)
        {
            Fx.Lightning(pos + UnityEngine.Random.insideUnitCircle * 0.8f, pos + UnityEngine.Random.insideUnitCircle * 0.8f, 3, 0.3f, 0.05f, KamutokeEffect.Bolt, Color.white, 0.08f);
        }
    }
}
