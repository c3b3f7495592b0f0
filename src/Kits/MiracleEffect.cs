/*
 * Lethal hits are softened by spending charges, and near misses by enemy bullets earn charges
 * back. Intercept runs before a hit lands: if the hit would kill and a charge is available, it
 * spends one, starts an invulnerability window and trims the damage so health ends at 1. On the
 * owning client, Update tracks which enemy bullets enter and then leave a bubble around the
 * player; each such pass counts once toward the next charge, and an earned charge is mirrored to
 * the other clients by RPC. Charges are drawn as pairs of streak sprites by the eyes.
 * NailVolleyEffect turns a held attack into a fan of nails whose ids are reserved locally and sent
 * by RPC, so every client spawns the same nails and a hit report can find and remove them.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Miraculous Victory — charges that save from a lethal hit, earned by near misses.</summary>
    public class MiracleEffect : JJKCards.Core.Technique
    {
        /// <summary>
        /// Base world size of one streak sprite, before it is multiplied by the player's scale and
        /// the glow boost.
        /// </summary>
        private const float StreakLength = 0.075f;
        internal int      Charges;        // 0..Max; each charge blocks one lethal hit
        internal int      Progress;       // near misses accrued toward the next charge
        /// <summary>
        /// Time.time deadline set when a charge is spent; until then Intercept absorbs every hit.
        /// </summary>
        private float     invulnerableUntil;
        private UnityEngine.Transform eyes;
        /// <summary>
        /// Throttles FindEyes to once per second while no eye transform has been found.
        /// </summary>
        private float     nextEyeSearch;
        /// <summary>
        /// Flash level from 0 to 1. It is set to 1 by a save and to 0.6 by an earned charge, and
        /// Update decays it at 2 per second; it brightens and lengthens the streaks.
        /// </summary>
        private float     glow;

        /// <summary>
        /// Ids of enemy bullets currently inside the bubble; a bullet earns credit only once it
        /// leaves this set by moving outside the radius.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> inBubble = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Ids already credited, so one bullet cannot count twice.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> counted = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Sprite pool holding two streaks per charge; it only grows, and unused entries are
        /// disabled.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.SpriteRenderer> streaks = new System.Collections.Generic.List<UnityEngine.SpriteRenderer>();

        /// <summary>
        /// Configured cap plus one when a LuckyStreakMarker sits on the same object, e.g.
        /// MiracleMax 2 with the marker gives 3.
        /// </summary>
        internal int Max => Plugin.MiracleMax.Value + (GetComponent<LuckyStreakMarker>() != null ? 1 : 0);

        internal float BubbleRadius => Plugin.NearMissRadius.Value;

        /// <summary>
        /// Never below 1, whatever the setting.
        /// </summary>
        internal int NearMissesNeeded => UnityEngine.Mathf.Max(1, Plugin.NearMissesPerCharge.Value);

        internal bool Invulnerable => UnityEngine.Time.time < invulnerableUntil;

        /// <summary>
        /// Starting charges are clamped into 0..Max.
        /// </summary>
        internal void Init() { Charges = UnityEngine.Mathf.Clamp(Plugin.MiracleStart.Value, 0, Max); }

        // ------------------------------------------------- the survival hook
        /// <summary>
        /// Called before a hit lands. Returns true if the hit may proceed (possibly with
        /// reduced damage); false if it is absorbed. A lethal hit is cut down so health
        /// lands on 1 HP, at the cost of a charge.
        /// </summary>
        internal bool Intercept(ref UnityEngine.Vector2 damage, bool lethal, bool ignoreBlock)
        {
            // Inside the window every hit is absorbed, lethal or not.
            if (Invulnerable) return false;
            if (!lethal || data.dead || !data.isPlaying) return true;
            // Blocked hits do no damage anyway and cost nothing to take.
            if (data.block != null && data.block.IsBlocking() && !ignoreBlock) return true;
            // Rechecked against the real damage size: with health 30 and damage 25 the hit passes
            // untouched.
            if (data.health - damage.magnitude > 0f) return true;     // not lethal after all

            // Without a charge, or while nullified, the lethal hit goes through.
            if (Charges <= 0 || Nullified) return true;

            // The charge and the window are committed before the damage is trimmed, so both apply
            // even when the hit is fully absorbed below.
            Charges--;
            invulnerableUntil = UnityEngine.Time.time + Plugin.MiracleInvulnerable.Value;
            OnMiracle();

            // Reduce the hit so health lands on exactly 1.
            float excess = UnityEngine.Mathf.Max(0f, data.health - 1f);
            if (excess <= 0.01f) return false;                        // health<=1 already: absorb the hit
            damage = damage.normalized * excess;
            return true;
        }

        /// <summary>
        /// Sound and glow play on every save; the flash, ring and stars appear only while the body
        /// is visible.
        /// </summary>
        private void OnMiracle()
        {
            glow = 1f;
            Sfx.Play("miracle", 1f, 1f);
            if (BodyVisibility.Visible(player))
            {
                UnityEngine.Vector2 c = transform.position;
                Fx.Flash(c, 3f, new UnityEngine.Color(1f, 0.9f, 0.55f, 0.9f), 0.25f);
                Fx.Ring(c, 0.5f, 3.2f, new UnityEngine.Color(1f, 0.85f, 0.4f, 1f), 0.4f);
                for (int i = 0; i < 6; i++) Fx.Star(c + UnityEngine.Random.insideUnitCircle * 1.2f,
                                                   UnityEngine.Random.Range(0.4f, 0.8f),
                                                   new UnityEngine.Color(1f, 0.95f, 0.6f, 1f), 0.45f);
            }
        }

        /// <summary>Bank a charge back, up to the cap.</summary>
        internal void OnDied() { Charges = UnityEngine.Mathf.Min(Max, Charges + 1); }

        // ------------------------------------------------- near-miss ward
        void Update()
        {
            if (data == null) return;
            glow = UnityEngine.Mathf.MoveTowards(glow, 0f, UnityEngine.Time.deltaTime * 2f);
            // Only the owning client scans bullets; other clients learn of earned charges through
            // RPCA_Earned. Streaks are drawn everywhere.
            if (IsLocal && Alive && !Nullified) CheckNearMisses();
            DrawStreaks();
        }

        void CheckNearMisses()
        {
            // The entry radius adds the player's body radius to the bubble and is compared squared
            // to avoid a square root.
            float enter = BubbleRadius + JJKCards.Util.Players.Radius(player);
            float enterSq = enter * enter;
            UnityEngine.Vector2 me = transform.position;

            foreach (Bullets.Entry e in Bullets.All())
            {
                if (!Bullets.IsEnemyOf(e, player)) continue;
                if (counted.Contains(e.Id)) continue;            // already sidestepped
                float d = (((UnityEngine.Vector2)e.Go.transform.position) - me).sqrMagnitude;
                // A near miss registers on the first frame a tracked bullet is seen outside the
                // radius. A bullet that stops appearing in Bullets.All while inside never gets
                // credit.
                if (d <= enterSq)
                    inBubble.Add(e.Id);
                else if (inBubble.Remove(e.Id))
                {
                    counted.Add(e.Id);
                    NearMiss(e.Go.transform.position);
                }
            }
            // Both sets are emptied wholesale past these sizes to keep them bounded.
            if (counted.Count > 512) counted.Clear();
            if (inBubble.Count > 256) inBubble.Clear();
        }

        void NearMiss(UnityEngine.Vector2 where)
        {
            // Feedback plays for every near miss, even at full charges, but progress only accrues
            // below Max.
            Fx.Star(where, 0.5f, new UnityEngine.Color(1f, 0.9f, 0.5f, 0.9f), 0.3f);
            Sfx.Play("unfreeze", 0.25f, 1.5f);
            if (Charges >= Max) return;
            Progress++;
            // With NearMissesNeeded 3, the third counted near miss resets Progress and adds a
            // charge.
            if (Progress < NearMissesNeeded) return;

            Progress = 0;
            Charges = UnityEngine.Mathf.Min(Max, Charges + 1);
            glow = 0.6f;
            Sfx.Play("miracle", 0.45f, 1.3f);
            // The local charge is already added, so only the other clients are told.
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(MiracleEffect), nameof(RPCA_Earned), player.playerID);
        }

        /// <summary>
        /// Runs on the other clients. It adds one charge capped by that client's Max and leaves
        /// Progress alone.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_Earned(int playerID)
        {
            Player p = Players.ById(playerID);
            MiracleEffect m = p != null ? p.GetComponent<MiracleEffect>() : null;
            if (m == null) return;
            m.Charges = UnityEngine.Mathf.Min(m.Max, m.Charges + 1);
            m.glow = 0.6f;
        }

        // ------------------------------------------------------- streaks
        void DrawStreaks()
        {
            // The search runs only while no eyes are cached, at most once a second.
            if (UnityEngine.Time.time >= nextEyeSearch && eyes == null)
            {
                nextEyeSearch = UnityEngine.Time.time + 1f;
                eyes = FindEyes();
            }
            // Two streaks per charge, none while the body is hidden.
            int shown = BodyVisibility.Visible(player) ? Charges * 2 : 0;
            while (streaks.Count < shown)
            {
                UnityEngine.SpriteRenderer sr = Fx.MakeSprite("JJK_Streak",
                    Fx.Sprite("streak") ?? Visuals.DotSprite,
                    UnityEngine.Color.white, 30);
                streaks.Add(sr);
            }
            for (int i = 0; i < streaks.Count; i++)
            {
                UnityEngine.SpriteRenderer sr = streaks[i];
                if (sr == null) continue;
                bool on = i < shown;
                sr.enabled = on;
                if (!on) continue;
                // Even indices go left and odd ones go right, and each further pair sits farther
                // out and lower. For i=3 the offset is x=0.17+0.055-0.02=0.205 and y=-0.115.
                int side = i % 2;                  // 0 left, 1 right
                int pair = i / 2;
                float sx = side == 0 ? -1f : 1f;
                UnityEngine.Vector3 local = new UnityEngine.Vector3(
                    sx * (0.17f + pair * 0.055f) - sx * 0.02f,
                    -0.1f - pair * 0.015f, 0f);
                // Without eyes, the streaks anchor a little above the player's pivot.
                UnityEngine.Vector3 origin = eyes != null ? eyes.position : transform.position + transform.up * 0.12f * transform.lossyScale.y;
                // The absolute x scale keeps a negative scale from mirroring the layout.
                float parentScale = UnityEngine.Mathf.Abs(transform.lossyScale.x);
                sr.transform.position = origin + local * parentScale;
                sr.transform.rotation = UnityEngine.Quaternion.Euler(0f, 0f, sx * -12f);
                // Glow stretches a streak up to 1.5 times its length and lerps its color toward
                // white.
                float len = StreakLength * parentScale * (1f + glow * 0.5f);
                sr.transform.localScale = new UnityEngine.Vector3(len, len, 1f);
                sr.color = UnityEngine.Color.Lerp(
                    new UnityEngine.Color(1f, 0.82f, 0.35f, 0.95f), UnityEngine.Color.white, glow);
            }
        }

        /// <summary>
        /// Returns the first active descendant of Art/Face whose name starts with P_E_, or null.
        /// </summary>
        UnityEngine.Transform FindEyes()
        {
            UnityEngine.Transform face = transform.Find("Art/Face");
            if (face == null) return null;
            foreach (UnityEngine.Transform child in face.GetComponentsInChildren<UnityEngine.Transform>(true))
                if (child != face && child.name.StartsWith("P_E_") && child.gameObject.activeInHierarchy) return child;
            return null;
        }

        void OnDisable() { foreach (UnityEngine.SpriteRenderer sr in streaks)
                if (sr != null) sr.enabled = false; }

        /// <summary>
        /// The streak objects are destroyed with the component.
        /// </summary>
        void OnDestroy() { foreach (UnityEngine.SpriteRenderer sr in streaks)
                if (sr != null) UnityEngine.Object.Destroy(sr.gameObject); }
    }

    /// <summary>Lucky Streak — raises Miraculous Victory's cap by one.</summary>
    public class LuckyStreakMarker : UnityEngine.MonoBehaviour { }

    // ==================================================================
    //  NAIL VOLLEY
    // ==================================================================
    // Hold attack: releases a fanned volley of nails.
    public class NailVolleyEffect : JJKCards.Core.Technique, JJKCards.Core.IChargeAbility
    {
        /// <summary>
        /// Static counter shared by every volley on this client; each volley reserves a consecutive
        /// block of ids from it.
        /// </summary>
        private static int nextId;

        private JJKCards.Core.FireCharge charge;
        private float readyAt;

        /// <summary>
        /// The hold time is clamped to 0.2–3 s. With a DischargeEffect it is at least
        /// DischargeFullCharge + 0.3, e.g. a hold of 0.5 and a full charge of 1 give 1.3.
        /// </summary>
        public float MinHold
        {
            get
            {
                float h = UnityEngine.Mathf.Clamp(Plugin.VolleyHold.Value, 0.2f, 3f);
                return GetComponent<DischargeEffect>() != null
                    ? UnityEngine.Mathf.Max(h, Plugin.DischargeFullCharge.Value + 0.3f) : h;
            }
        }
        public bool ChargeReady => UnityEngine.Time.time >= readyAt;
        public UnityEngine.Color ChargeColor => StrawDollEffect.NailPink;

        /// <summary>
        /// Start registers with the player's FireCharge; OnDestroy unregisters.
        /// </summary>
        void Start() { charge = JJKCards.Core.FireCharge.For(player); charge.Register(this); }
        void OnDestroy()
        {
            if (charge != null) charge.Unregister(this);
            // Sent nails must not survive the card.
            foreach (TechniqueObject o in TechniqueObject.All.ToArray())
                if (o is VolleyNail n && n.Owner == player) n.Vanish();
        }

        public void ReleaseCharge(float held, UnityEngine.Vector2 aim)
        {
            // A dead or nullified release does nothing and starts no cooldown.
            if (!Alive || Nullified) return;
            // The cooldown is at least 0.1 s, scaled by the gun's attack-speed factor.
            readyAt = UnityEngine.Time.time + UnityEngine.Mathf.Max(0.1f, Plugin.VolleyCooldown.Value) * AttackSpeedFactor(Gun);
            UnityEngine.Vector2 dir = aim.sqrMagnitude > 0.01f ? aim.normalized : UnityEngine.Vector2.right;

            // The volley spawns just ahead of the caster, pulled short of any wall in the way.
            UnityEngine.Vector2 origin = transform.position;
            // The spawn sits up to body radius + 0.3 ahead and 0.1 short of a wall, never behind
            // the caster. With radius 0.5 the range is 0.8; a wall at 0.4 puts the spawn 0.3
            // ahead.
            float range = JJKCards.Util.Players.Radius(player) + 0.3f;
            float wall = Technique.CastTerrain(origin, dir, range, out UnityEngine.Vector2 n);
            UnityEngine.Vector2 spawn = origin + dir * UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Min(range, wall - 0.1f));

            // Extra copies add nails, capped at seven.
            int count = UnityEngine.Mathf.Clamp(Plugin.VolleyCount.Value
                            + UnityEngine.Mathf.Max(0, Plugin.VolleyNailsPerCopy.Value) * JJKCards.Core.Copies.Extra(player, "Nail Volley"), 1, 7);
            // Degrees between neighbouring nails, clamped to 0–45.
            float spread = UnityEngine.Mathf.Clamp(Plugin.VolleySpread.Value, 0f, 45f);

            // Ids first..first+count-1 travel in the RPC so every client names the nails alike,
            // and RPCA_VolleyHit finds a nail by caster and id.
            int first = nextId + 1;
            nextId += count;
            float angle = UnityEngine.Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            if (Once.First("volley")) Plugin.Log?.LogInfo("Nail Volley: first volley (" + count + " nails).");
            // The caster runs the RPC body directly, then sends it to the others.
            RPCA_Volley(player.playerID, first, count, spawn.x, spawn.y, angle, spread);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(NailVolleyEffect), nameof(RPCA_Volley),
                    player.playerID, first, count, spawn.x, spawn.y,
                    angle, spread);
        }

        [UnboundRPC]
        public static void RPCA_Volley(int casterID, int firstId, int count, float x, float y,
                                       float angle, float spread)
        {
            Player caster = Players.ById(casterID);
            if (caster == null || caster.data == null || caster.data.dead) return;
            // The receiver clamps count again to 1–7.
            count = UnityEngine.Mathf.Clamp(count, 1, 7);

            UnityEngine.Vector2 origin = new UnityEngine.Vector2(x, y);
            float baseAng = angle * Mathf.Deg2Rad;

            for (int i = 0; i < count; i++)
            {
                // Nails fan symmetrically around the aim: count 3 and spread 10 give offsets of
                // -10, 0 and 10 degrees.
                float a = baseAng + (i - (count - 1) * 0.5f) * spread * Mathf.Deg2Rad;
                VolleyNail.Spawn(caster, firstId + i, origin,
                                 new UnityEngine.Vector2(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a)));
            }

            // One burst of fanfare for the whole volley rather than one per nail.
            Sfx.Play("hammer", 0.85f, UnityEngine.Random.Range(0.95f, 1.08f));
            // The sound always plays; the flash and sparks only show while the caster is visible.
            if (!BodyVisibility.Visible(caster)) return;
            UnityEngine.Vector2 d = new UnityEngine.Vector2(UnityEngine.Mathf.Cos(baseAng), UnityEngine.Mathf.Sin(baseAng));
            Fx.Flash(origin, 1.2f, new UnityEngine.Color(1f, 0.85f, 0.9f, 0.85f), 0.12f);
            Fx.Sparks(origin, d, 70f, 6, 5f, 11f, new UnityEngine.Color(1f, 0.95f, 0.8f, 1f), 0.2f, 0.09f);
        }

        [UnboundRPC]
        public static void RPCA_VolleyHit(int casterID, int id, int targetID, bool blocked)
        {
            // The nail is removed by id before any effects, and the sound differs for blocked
            // hits.
            VolleyNail n = VolleyNail.Find(casterID, id);
            if (n != null) n.Vanish();

            Player target = Players.ById(targetID);
            Sfx.Play(blocked ? "stab" : "nail", 0.6f, UnityEngine.Random.Range(0.95f, 1.15f));
            if (target == null || !BodyVisibility.Visible(target)) return;
            UnityEngine.Vector2 p = target.transform.position;
            Fx.Flash(p, 1.3f,
                     blocked ? new UnityEngine.Color(0.85f, 0.85f, 0.9f, 0.7f)
                             : new UnityEngine.Color(1f, 0.6f, 0.78f, 0.8f), 0.12f);
            Fx.Sparks(p, UnityEngine.Vector2.up, 360f, 4, 3f, 7f,
                      StrawDollEffect.NailPink, 0.22f, 0.09f);
        }
    }
}
