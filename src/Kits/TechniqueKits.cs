/*
 * Implements five card techniques as per-player components, plus a shared vulnerability mark and a
 * flying baseball effect. Each technique component registers with PointReset in Awake and
 * unregisters in OnDestroy, so its ResetPoint clears timers between points. Triggers are decided
 * only on the owning player's local instance. That instance calls the static RPCA_ method directly
 * and, when networked, sends the same arguments to other clients through RPC_Others, so every
 * client applies the same state and effects. Random rolls happen only on the deciding side, and
 * their outcome travels as an RPC argument. Big Brother is the exception: it has no RPC, and its
 * result is decided and shown only where Intercept is called.
 */
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits;

public class HonoredOneEffect : JJKCards.Core.Technique, JJKCards.Core.IPointReset {
    /// <summary>
    /// Reused elsewhere with lower alpha for the erase and outline rings.
    /// </summary>
    internal static readonly Color Six = new Color(0.55f, 0.85f, 1f, 1f);

    /// <summary>
    /// readyAt is the earliest time the awakening may trigger again, and awakeUntil is when the
    /// current awakening ends; both are absolute Time.time values.
    /// </summary>
    private float readyAt;
    private float awakeUntil;
    private float lastSound;
    private float nextRing;

    internal bool Awakened {
        get { return Time.time < awakeUntil && data != null && !data.dead && !Nullified; }
    }

    protected override void Awake() {
        base.Awake();
        JJKCards.Core.PointReset.Add(this);
    }

    private void OnDestroy() {
        JJKCards.Core.PointReset.Remove(this);
    }

    /// <summary>
    /// Zeroing both timers ends any running awakening and lets the technique trigger immediately in
    /// the next point.
    /// </summary>
    public void ResetPoint() {
        readyAt = 0f;
        awakeUntil = 0f;
    }

    private void Update() {
        if (data == null) return;
        // Fires when health is above zero and at or below the threshold fraction of max health.
        // For example, maxHealth 100 with threshold 0.3 triggers at health 30 or less. The
        // cooldown is never shorter than 1 second.
        if (IsLocal && Alive && Time.time >= readyAt && !Nullified && data.maxHealth > 0f && data.health > 0f && data.health <= data.maxHealth * Mathf.Clamp01(Plugin.HonoredThreshold.Value)) {
            readyAt = Time.time + Mathf.Max(1f, Plugin.HonoredCooldown.Value);
            // Heal fraction is the base plus the per-copy bonus times extra copies, clamped to
            // [0,1], then applied to max health. For example, 0.4 + 0.1 × 2 = 0.6, which heals 60
            // at max health 100.
            float heal = data.maxHealth * Mathf.Clamp01(Plugin.HonoredHeal.Value + Mathf.Max(0f, Plugin.HonoredHealPerCopy.Value) * JJKCards.Core.Copies.Extra(player, "The Honored One"));
            float seconds = Mathf.Clamp(Plugin.HonoredSeconds.Value, 0.5f, 20f);
            RPCA_Honored(player.playerID, heal, seconds);
            if (JJKCards.Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(HonoredOneEffect), "RPCA_Honored", new object[] { player.playerID, heal, seconds });
        }
        // This runs on every client, not only the local one, because awakeUntil is set by the RPC
        // everywhere.
        if (Awakened) Erase();
    }

    private void Erase() {
        Vector2 center = transform.position;
        // Infinity radius scaled by the Honored multiplier (at least 0.5), plus the player's body
        // radius, minus 0.5. For example, 3 × 1.5 + 1 − 0.5 = 5.
        float radius = Plugin.InfinityRadius.Value * Mathf.Max(0.5f, Plugin.HonoredRadius.Value) + JJKCards.Util.Players.Radius(player) - 0.5f;
        // Distances are compared squared to avoid a square root per bullet.
        float radiusSqr = radius * radius;
        bool visible = JJKCards.Core.BodyVisibility.Visible(player);
        // Only enemy bullets whose centre lies inside the radius are erased.
        foreach (JJKCards.Core.Bullets.Entry bullet in JJKCards.Core.Bullets.All()) {
            if (bullet.Go == null || !JJKCards.Core.Bullets.IsEnemyOf(bullet, player)) continue;
            if (((Vector2)bullet.Go.transform.position - center).sqrMagnitude > radiusSqr) continue;
            if (visible)
                JJKCards.Core.Fx.Ring(bullet.Go.transform.position, 0.2f, 1.2f, new Color(Six.r, Six.g, Six.b, 0.85f), 0.22f);
            JJKCards.Core.Bullets.Erase(bullet, visible);
            // The sound is throttled to once per 0.1 seconds, however many bullets vanish in a
            // frame.
            if (Time.time - lastSound > 0.1f) {
                lastSound = Time.time;
                JJKCards.Util.Sfx.Play("infinity", 0.55f, Random.Range(1.1f, 1.3f));
            }
        }
        // The outline ring repeats at most every 0.45 seconds while awakened.
        if (visible && Time.time >= nextRing) {
            nextRing = Time.time + 0.45f;
            JJKCards.Core.Fx.Ring(center, radius * 0.9f, radius * 1.05f, new Color(Six.r, Six.g, Six.b, 0.45f), 0.45f);
        }
    }

    [UnboundRPC]
    public static void RPCA_Honored(int playerID, float heal, float seconds) {
        Player target = JJKCards.Util.Players.ById(playerID);
        HonoredOneEffect effect = target != null ? target.GetComponent<HonoredOneEffect>() : null;
        if (effect == null || target.data == null || target.data.dead) return;
        // Max keeps any later cooldown already set locally, while giving remote clients the same
        // minimum cooldown.
        effect.readyAt = Mathf.Max(effect.readyAt, Time.time + Mathf.Max(1f, Plugin.HonoredCooldown.Value));
        effect.awakeUntil = Time.time + seconds;
        // Timers are already set before the heal, so a failing heal only logs a warning and the
        // awakening still happens.
        try {
            if (heal > 0f && target.data.healthHandler != null) target.data.healthHandler.Heal(heal);
        } catch (System.Exception e) {
            Plugin.Log?.LogWarning("Honored One heal failed: " + e.Message);
        }
        JJKCards.Util.Sfx.Play("honored", 1f, 1f);
        if (JJKCards.Util.Once.First("honored"))
            Plugin.Log?.LogInfo(string.Format("The Honored One: first awakening (player {0}, heal {1:0}, {2:0.#}s).", playerID, heal, seconds));
        // Sound has already played; only the visuals are skipped for a hidden body.
        if (!JJKCards.Core.BodyVisibility.Visible(target)) return;
        Vector2 pos = target.transform.position;
        JJKCards.Core.Fx.Flash(pos, 6f, new Color(0.85f, 0.95f, 1f, 0.9f), 0.35f);
        JJKCards.Core.Fx.Ring(pos, 0.5f, 7f, Six, 0.5f);
        JJKCards.Core.Fx.Ring(pos, 7f, 1f, new Color(1f, 1f, 1f, 0.7f), 0.4f);
        JJKCards.Core.Fx.Sparks(pos, Vector2.up, 360f, 16, 4f, 12f, Six, 0.5f, 0.12f);
        JJKCards.Core.FxPopup.Show(pos + Vector2.up * 2f, "txt_heaven", 5f, new Color(0.85f, 0.95f, 1f, 1f), 1.1f, 0.6f, 0f);
        JJKCards.Core.FxPopup.Show(pos + Vector2.up * 2f, "txt_honored", 4.6f, new Color(0.7f, 0.9f, 1f, 1f), 1.4f, 0.9f, 0.95f);
        GamefeelManager.GameFeel(Vector2.up * 2f);
    }
}

public class WhatsYourTypeEffect : JJKCards.Core.Technique, JJKCards.Core.IPointReset {
    /// <summary>
    /// Absolute time until which the owner counts as Brother; zero means inactive.
    /// </summary>
    private float brotherUntil;

    internal bool Brother {
        get { return Time.time < brotherUntil && data != null && !data.dead; }
    }

    protected override void Awake() {
        base.Awake();
        JJKCards.Core.PointReset.Add(this);
    }

    private void OnDestroy() {
        JJKCards.Core.PointReset.Remove(this);
    }

    public void ResetPoint() {
        brotherUntil = 0f;
    }

    /// <summary>
    /// Entry point for a swap between owner and target. It acts only on the owner's local instance,
    /// only while the owner is alive, and only against an enemy.
    /// </summary>
    internal static void OnSwap(Player owner, Player target) {
        WhatsYourTypeEffect effect = owner != null ? owner.GetComponent<WhatsYourTypeEffect>() : null;
        if (effect == null || target == null || !effect.IsLocal || !effect.Alive || !effect.IsEnemy(target)) return;
        // Chance is the base plus the per-copy bonus times extra copies, clamped to [0,1]. For
        // example, 0.5 + 0.1 × 2 gives a 70% right answer.
        bool right = Random.value < Mathf.Clamp01(Plugin.TypeRightChance.Value + Mathf.Max(0f, Plugin.TypeRightChancePerCopy.Value) * JJKCards.Core.Copies.Extra(owner, "What's Your Type?"));
        if (JJKCards.Util.Once.First("type"))
            Plugin.Log?.LogInfo(string.Format("What's Your Type?: first question (player {0}, right answer {1}).", target.playerID, right));
        RPCA_Type(owner.playerID, target.playerID, right);
        if (JJKCards.Util.Players.Networked)
            NetworkingManager.RPC_Others(typeof(WhatsYourTypeEffect), "RPCA_Type", new object[] { owner.playerID, target.playerID, right });
    }

    [UnboundRPC]
    public static void RPCA_Type(int ownerID, int targetID, bool right) {
        Player owner = JJKCards.Util.Players.ById(ownerID);
        Player target = JJKCards.Util.Players.ById(targetID);
        if (owner == null || target == null) return;
        if (right) {
            WhatsYourTypeEffect effect = owner.GetComponent<WhatsYourTypeEffect>();
            // The window is clamped to 0–20 seconds, and a value of 0 grants no Brother time.
            if (effect != null) effect.brotherUntil = Time.time + Mathf.Clamp(Plugin.TypeBrotherSeconds.Value, 0f, 20f);
            JJKCards.Util.Sfx.Play("brother", 1f, 1f);
            if (!JJKCards.Core.BodyVisibility.Visible(owner)) return;
            Vector2 ownerPos = owner.transform.position;
            JJKCards.Core.FxPopup.Show(ownerPos + Vector2.up * 1.4f, "txt_brother", 4f, new Color(1f, 0.85f, 0.35f, 1f), 1.4f, 1.2f, 0f);
            JJKCards.Core.Fx.Flash(ownerPos, 4f, new Color(1f, 0.9f, 0.5f, 0.8f), 0.3f);
            for (int i = 0; i < 6; i++)
                JJKCards.Core.Fx.Star(ownerPos + Random.insideUnitCircle * 1.6f, Random.Range(0.4f, 0.8f), new Color(1f, 0.9f, 0.5f, 1f), 0.5f);
            return;
        }
        // Wrong answer: the target is marked vulnerable and optionally input-locked for the
        // clamped daze time.
        float vulnSeconds = Mathf.Clamp(Plugin.TypeVulnSeconds.Value, 0f, 20f);
        TypeMark.Mark(target, vulnSeconds);
        float daze = Mathf.Clamp(Plugin.TypeDaze.Value, 0f, 5f);
        if (daze > 0f && target.data != null && !target.data.dead)
            JJKCards.Core.InputLock.Set(target, "type", daze);
        JJKCards.Util.Sfx.Play("buzzer", 0.8f, 1f);
        if (!JJKCards.Core.BodyVisibility.Visible(target)) return;
        Vector2 pos = target.transform.position;
        JJKCards.Core.FxPopup.Show(pos + Vector2.up * 1.3f, "txt_boring", 3.6f, new Color(0.8f, 0.85f, 0.95f, 1f), 1.2f, 0.9f, 0f);
        // The star lasts 0.2 seconds longer than the daze.
        JJKCards.Core.Fx.Star(pos + Vector2.up * 1.1f, 0.9f, new Color(0.75f, 0.8f, 0.95f, 1f), daze + 0.2f);
    }
}

internal static class TypeMark {
    /// <summary>
    /// Static expiry times keyed by playerID, shared by every instance. Expired entries stay until
    /// ClearAll, and IsMarked just fails its time check for them.
    /// </summary>
    private static readonly Dictionary<int, float> Until = new Dictionary<int, float>();

    internal static void Mark(Player p, float seconds) {
        if (p == null || seconds <= 0f) return;
        float until = Time.time + seconds;
        // A mark only ever extends. Marking for 5 seconds with 8 remaining keeps the 8.
        if (!Until.TryGetValue(p.playerID, out float current) || current < until) Until[p.playerID] = until;
    }

    internal static bool IsMarked(Player p) {
        return p != null && Until.TryGetValue(p.playerID, out float until) && Time.time < until;
    }

    /// <summary>
    /// For example, TypeVuln 0.25 gives 1.25 while marked. A negative setting is floored to 0, so
    /// the factor never drops below 1.
    /// </summary>
    internal static float DamageTakenFactor(Player p) {
        if (!IsMarked(p)) return 1f;
        return 1f + Mathf.Max(0f, Plugin.TypeVuln.Value);
    }

    internal static void ClearAll() {
        Until.Clear();
    }
}

public class OvertimeEffect : JJKCards.Core.Technique, JJKCards.Core.IPointReset {
    internal static readonly Color Amber = new Color(1f, 0.72f, 0.3f, 1f);

    /// <summary>
    /// pointStart is when timing for the current point began, and onOvertime latches once the delay
    /// passes.
    /// </summary>
    private float pointStart;
    private bool onOvertime;
    private float nextPulse;

    internal bool OnOvertime {
        get { return onOvertime && data != null && !data.dead; }
    }

    /// <summary>
    /// Multiplier is the base plus the per-copy bonus times extra copies, floored at 0; it is only
    /// read here, not applied.
    /// </summary>
    internal float DamageMult {
        get { return Mathf.Max(0f, Plugin.OvertimeDamage.Value + Mathf.Max(0f, Plugin.OvertimeDamagePerCopy.Value) * JJKCards.Core.Copies.Extra(player, "Overtime")); }
    }

    protected override void Awake() {
        base.Awake();
        // A component created mid-point starts counting from its own creation.
        pointStart = Time.time;
        JJKCards.Core.PointReset.Add(this);
    }

    private void OnDestroy() {
        JJKCards.Core.PointReset.Remove(this);
    }

    public void ResetPoint() {
        pointStart = Time.time;
        onOvertime = false;
    }

    private void Update() {
        if (data == null) return;
        // onOvertime is set before the RPC, so this fires once per point until ResetPoint clears
        // it. For example, a delay of 30 triggers 30 seconds after the point starts.
        if (IsLocal && Alive && !onOvertime && Time.time - pointStart >= Mathf.Max(0f, Plugin.OvertimeDelay.Value)) {
            onOvertime = true;
            RPCA_Overtime(player.playerID);
            if (JJKCards.Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(OvertimeEffect), "RPCA_Overtime", new object[] { player.playerID });
        }
        // Every client with the flag set pulses an amber ring every 1.6 seconds.
        if (OnOvertime && Time.time >= nextPulse) {
            nextPulse = Time.time + 1.6f;
            if (JJKCards.Core.BodyVisibility.Visible(player)) {
                float radius = JJKCards.Util.Players.Radius(player);
                JJKCards.Core.Fx.Ring(transform.position, radius * 1.2f, radius * 2.6f, new Color(Amber.r, Amber.g, Amber.b, 0.45f), 0.5f);
            }
        }
    }

    [UnboundRPC]
    public static void RPCA_Overtime(int playerID) {
        Player target = JJKCards.Util.Players.ById(playerID);
        OvertimeEffect effect = target != null ? target.GetComponent<OvertimeEffect>() : null;
        if (effect == null || target.data == null || target.data.dead) return;
        // Remote instances never run the timer because IsLocal is false; they get the flag only
        // here.
        effect.onOvertime = true;
        JJKCards.Util.Sfx.Play("overtime", 0.9f, 1f);
        if (JJKCards.Util.Once.First("overtime"))
            Plugin.Log?.LogInfo(string.Format("Overtime: first clock-in (player {0}).", playerID));
        if (!JJKCards.Core.BodyVisibility.Visible(target)) return;
        Vector2 pos = target.transform.position;
        JJKCards.Core.FxPopup.Show(pos + Vector2.up * 1.4f, "txt_overtime", 4.2f, new Color(1f, 0.85f, 0.5f, 1f), 1.4f, 1f, 0f);
        JJKCards.Core.Fx.Ring(pos, 0.4f, 4f, Amber, 0.4f);
        JJKCards.Core.Fx.Flash(pos, 3f, new Color(1f, 0.8f, 0.45f, 0.7f), 0.2f);
    }
}

public class BigBrotherEffect : JJKCards.Core.Technique, JJKCards.Core.IPointReset {
    /// <summary>
    /// Limits the rescue to once per point; ResetPoint clears it.
    /// </summary>
    internal bool UsedThisPoint;
    private float safeUntil;

    protected override void Awake() {
        base.Awake();
        JJKCards.Core.PointReset.Add(this);
    }

    private void OnDestroy() {
        JJKCards.Core.PointReset.Remove(this);
    }

    public void ResetPoint() {
        UsedThisPoint = false;
        safeUntil = 0f;
    }

    /// <summary>
    /// Checks run in order, and any failed condition returns true to let the hit through. It
    /// returns false during the safe window and when it rescues. A rescue needs an unused, lethal,
    /// unblocked hit from a player on another team. For example, health 20 against damage magnitude
    /// 25 leaves −5, so it triggers.
    /// </summary>
    internal bool Intercept(ref Vector2 damage, bool lethal, bool ignoreBlock, Player dealer) {
        // The safe window is tested first, so follow-up hits are refused even though UsedThisPoint
        // is already set.
        if (Time.time < safeUntil) return false;
        if (UsedThisPoint || !lethal || data == null || data.dead || !data.isPlaying) return true;
        // A block stops the rescue only when the hit does not ignore blocking.
        if (data.block != null && data.block.IsBlocking() && !ignoreBlock) return true;
        if (data.health - damage.magnitude > 0f) return true;
        if (dealer == null || dealer == player || dealer.teamID == player.teamID) return true;
        UsedThisPoint = true;
        // Safe window is clamped to 0–3 seconds, and the dealer's daze to 0–5 seconds.
        safeUntil = Time.time + Mathf.Clamp(Plugin.BrotherSafe.Value, 0f, 3f);
        float daze = Mathf.Clamp(Plugin.BrotherDaze.Value, 0f, 5f);
        if (daze > 0f && dealer.data != null && !dealer.data.dead)
            JJKCards.Core.InputLock.Set(dealer, "brother", daze);
        if (JJKCards.Util.Once.First("brother"))
            Plugin.Log?.LogInfo(string.Format("Big Brother: first killing blow denied (player {0} spared by player {1}).", player.playerID, dealer.playerID));
        // Effects play only on the client where Intercept ran, since nothing here is sent by RPC.
        Show(dealer, daze);
        return false;
    }

    private void Show(Player dealer, float daze) {
        JJKCards.Util.Sfx.Play("brother", 0.9f, 0.85f);
        if (JJKCards.Core.BodyVisibility.Visible(player)) {
            Vector2 pos = transform.position;
            JJKCards.Core.Fx.Flash(pos, 3f, new Color(0.8f, 0.1f, 0.15f, 0.7f), 0.25f);
            JJKCards.Core.Fx.Ring(pos, 0.4f, 3f, new Color(0.85f, 0.12f, 0.18f, 0.9f), 0.35f);
        }
        if (dealer == null || !JJKCards.Core.BodyVisibility.Visible(dealer)) return;
        Vector2 dealerPos = dealer.transform.position;
        // The popup lasts at least 1.2 seconds, or the daze plus 0.3 if that is longer.
        JJKCards.Core.FxPopup.Show(dealerPos + Vector2.up * 1.3f, "txt_onii", 4.2f, new Color(1f, 0.6f, 0.65f, 1f), Mathf.Max(1.2f, daze + 0.3f), 0.8f, 0f);
        for (int i = 0; i < 5; i++)
            JJKCards.Core.Fx.Slash(dealerPos + Vector2.up * 0.4f + Random.insideUnitCircle * 1.2f, Random.Range(-30f, 30f), Random.Range(1f, 2f), new Color(0.9f, 0.2f, 0.3f, 0.7f), 0.3f, 27);
    }
}

public class KoshienEffect : JJKCards.Core.Technique, JJKCards.Core.IPointReset {
    /// <summary>
    /// Per-target cooldown expiry keyed by playerID, cleared each point.
    /// </summary>
    private readonly Dictionary<int, float> nextAllowed = new Dictionary<int, float>();

    protected override void Awake() {
        base.Awake();
        JJKCards.Core.PointReset.Add(this);
    }

    private void OnDestroy() {
        JJKCards.Core.PointReset.Remove(this);
    }

    public void ResetPoint() {
        nextAllowed.Clear();
    }

    internal void OnBulletHit(Player target, Vector2 vel) {
        if (!IsLocal || !Alive || !IsEnemy(target)) return;
        // The cooldown is consumed before the chance roll, so a failed roll still blocks that
        // target until the cooldown ends.
        if (nextAllowed.TryGetValue(target.playerID, out float allowedAt) && Time.time < allowedAt) return;
        nextAllowed[target.playerID] = Time.time + Mathf.Max(0.1f, Plugin.KoshienCooldown.Value);
        int copies = JJKCards.Core.Copies.Extra(player, "Jujutsu Koshien");
        if (Random.value >= Mathf.Clamp01(Plugin.KoshienChance.Value + Mathf.Max(0f, Plugin.KoshienChancePerCopy.Value) * copies)) return;
        float dx = target.transform.position.x - transform.position.x;
        // Launch side is the sign of the target's x offset from the owner. When they are within
        // 0.1 horizontally, the bullet's x velocity decides, and zero counts as rightward.
        float side = Mathf.Abs(dx) > 0.1f ? Mathf.Sign(dx) : (vel.x >= 0f ? 1f : -1f);
        Vector2 launch = new Vector2(side * Mathf.Max(0f, Plugin.KoshienSide.Value), Mathf.Max(0f, Plugin.KoshienUp.Value));
        // Hit direction is the normalized launch, or straight up when the launch is near zero. It
        // is computed before the Heavenly Restriction reduction, so resistance changes only the
        // launch.
        HitPlayer(target, launch.sqrMagnitude > 0.01f ? launch.normalized : Vector2.up, Mathf.Max(0f, Plugin.KoshienDamage.Value + Mathf.Max(0f, Plugin.KoshienDamagePerCopy.Value) * copies), 0f, 0.8f);
        if (HeavenlyRestrictionEffect.Has(target))
            launch *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
        if (launch.sqrMagnitude > 0.01f)
            JJKCards.Core.Launch.Send(target, launch, 0.9f, false);
        if (JJKCards.Util.Once.First("homerun"))
            Plugin.Log?.LogInfo(string.Format("Jujutsu Koshien: first HOME RUN (player {0}).", target.playerID));
        // side is passed along so every client mirrors the slash and the baseball the same way.
        RPCA_HomeRun(target.playerID, side);
        if (JJKCards.Util.Players.Networked)
            NetworkingManager.RPC_Others(typeof(KoshienEffect), "RPCA_HomeRun", new object[] { target.playerID, side });
    }

    [UnboundRPC]
    public static void RPCA_HomeRun(int targetID, float side) {
        Player target = JJKCards.Util.Players.ById(targetID);
        // The sound plays even if the target is missing or hidden.
        JJKCards.Util.Sfx.Play("homerun", 1f, Random.Range(0.97f, 1.04f));
        if (target == null || !JJKCards.Core.BodyVisibility.Visible(target)) return;
        Vector2 pos = target.transform.position;
        float radius = JJKCards.Util.Players.Radius(target);
        // A 35° slash for the rightward side and 145° for the leftward side, mirrored about the
        // vertical.
        JJKCards.Core.Fx.Slash(pos + new Vector2(-side * radius * 0.4f, -radius * 0.2f), side > 0f ? 35f : 145f, radius * 6f, new Color(1f, 1f, 1f, 0.95f), 0.25f, 22);
        JJKCards.Core.Fx.Flash(pos, radius * 4.5f, new Color(1f, 1f, 0.9f, 0.9f), 0.14f);
        JJKCards.Core.Fx.Ring(pos, 0.3f, radius * 5f, new Color(1f, 0.95f, 0.6f, 0.9f), 0.3f);
        JJKCards.Core.Fx.Star(pos, 1.6f, new Color(1f, 0.95f, 0.5f, 1f), 0.35f);
        // The baseball is spawned only if the sprite loads.
        Sprite sprite = JJKCards.Core.Fx.Sprite("baseball", 0.5f, 0.5f);
        if (sprite != null) {
            Component ball = JJKCards.Core.Fx.MakeSprite("JJK_Baseball", sprite, Color.white, 23, null);
            ball.transform.position = new Vector3(pos.x, pos.y, 0f);
            ball.transform.localScale = new Vector3(0.45f, 0.45f, 1f);
            ball.gameObject.AddComponent<BaseballFx>().Init(new Vector2(side * 9f, 22f));
        }
        JJKCards.Core.FxPopup.Show(pos + Vector2.up * (radius + 1.2f), "txt_homerun", 4.4f, new Color(1f, 0.92f, 0.45f, 1f), 1.4f, 1.3f, 0f);
        GamefeelManager.GameFeel(Vector2.up * 1.5f);
    }
}

public class BaseballFx : MonoBehaviour {
    /// <summary>
    /// Runs a simple ballistic path: 18 units/s² gravity, a 720°/s clockwise spin, and
    /// self-destruction after 1.3 seconds.
    /// </summary>
    private Vector2 vel;
    private float age;
    private SpriteRenderer sr;

    internal void Init(Vector2 v) {
        vel = v;
        sr = GetComponent<SpriteRenderer>();
    }

    private void Update() {
        float dt = Time.deltaTime;
        age += dt;
        if (age > 1.3f) {
            Destroy(gameObject);
            return;
        }
        vel += Vector2.down * 18f * dt;
        transform.position += (Vector3)(vel * dt);
        transform.Rotate(0f, 0f, -720f * dt);
        // Alpha stays at 1 until the last 0.3 seconds, then fades. For example, at age 1.15 it is
        // 0.15 / 0.3 = 0.5.
        if (sr != null) sr.color = new Color(1f, 1f, 1f, Mathf.Clamp01((1.3f - age) / 0.3f));
    }
}
