using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    // ---------- Frost ----------

    /// <summary>Per-player frost state: stacks, freeze and immunity timers, shared by every peer.</summary>
    internal static class Frost
    {
        private sealed class State
        {
            public int Stacks;
            public float Last;
            public float FrozenUntil;
            public float ImmuneUntil;
        }

        /// <summary>
        /// Reads use TryGetValue and never create entries; only the RPCs add state through Of.
        /// </summary>
        private static readonly Dictionary<int, State> ById = new Dictionary<int, State>();

        private static State Of(Player p)
        {
            if (p == null) return null;
            if (!ById.TryGetValue(p.playerID, out State state))
                ById[p.playerID] = state = new State();
            return state;
        }

        /// <summary>
        /// This drops state without lifting input locks; ReleaseAll lifts them first.
        /// </summary>
        internal static void ClearAll() { ById.Clear(); }

        /// <summary>Lifts the input lock from every player still frozen, then forgets all frost.</summary>
        internal static void ReleaseAll()
        {
            foreach (KeyValuePair<int, State> entry in ById)
            {
                // Only players still frozen hold a frost lock that needs lifting.
                if (Time.time >= entry.Value.FrozenUntil) continue;
                Player p = Players.ById(entry.Key);
                if (p != null) InputLock.Clear(p, "frost");
            }
            ById.Clear();
        }

        /// <summary>Current stacks; they lapse when no stack landed within the frost window.</summary>
        internal static int Stacks(Player p)
        {
            if (p == null || !ById.TryGetValue(p.playerID, out State state)) return 0;
            // Stacks older than the window (floored at 0.2 s) read as zero, though the stored
            // count stays until the next stack.
            if (Time.time - state.Last > Mathf.Max(0.2f, Plugin.FrostWindow.Value)) return 0;
            return state.Stacks;
        }

        internal static bool Frozen(Player p) =>
            p != null && ById.TryGetValue(p.playerID, out State state) && Time.time < state.FrozenUntil;

        internal static bool Immune(Player p) =>
            p != null && ById.TryGetValue(p.playerID, out State state) && Time.time < state.ImmuneUntil;

        /// <summary>Movement multiplier from the chill of the current stacks (never below a quarter).</summary>
        internal static float MoveFactor(Player p)
        {
            // This is a quick exit while nobody has any frost state.
            if (ById.Count == 0) return 1f;
            int stacks = Stacks(p);
            // For example, a chill of 0.15 with 3 stacks gives 0.55. With 6 stacks it gives 0.1,
            // which is raised to 0.25.
            return stacks > 0 ? Mathf.Clamp(1f - Mathf.Max(0f, Plugin.FrostChill.Value) * stacks, 0.25f, 1f) : 1f;
        }

        /// <summary>Everywhere: one more frost stack on the target.</summary>
        [UnboundRPC]
        public static void RPCA_FrostStack(int targetID, int stacks)
        {
            Player target = Players.ById(targetID);
            State state = Of(target);
            if (state == null || target.data == null || target.data.dead) return;
            // The count is set, not added, so every machine matches the shooter's number and a
            // repeated RPC changes nothing.
            state.Stacks = stacks;
            state.Last = Time.time;
            FrostFx.For(target);
            Sfx.Play("frost", 0.3f, 1.2f + 0.1f * stacks);
            if (!BodyVisibility.Visible(target)) return;
            Fx.Sparks(target.transform.position, Vector2.up, 360f, 6, 2f, 6f, IceFormationEffect.Ice, 0.35f, 0.12f);
        }

        /// <summary>Everywhere: the target freezes (input locked), then stays immune for a while.</summary>
        [UnboundRPC]
        public static void RPCA_Freeze(int targetID, float seconds, float immunity)
        {
            Player target = Players.ById(targetID);
            State state = Of(target);
            if (state == null || target.data == null || target.data.dead) return;
            state.Stacks = 0;
            state.FrozenUntil = Time.time + seconds;
            // Immunity begins when the freeze ends. For example, a 0.6 s freeze with 1 s of
            // immunity protects until 1.6 s from now.
            state.ImmuneUntil = state.FrozenUntil + Mathf.Max(0f, immunity);
            InputLock.Set(target, "frost", seconds);
            FrostFx.For(target);
            Sfx.Play("frost", 0.9f, 0.8f);
            if (!BodyVisibility.Visible(target)) return;
            Vector2 at = target.transform.position;
            Fx.Ring(at, 0.4f, Players.Radius(target) * 5f, IceFormationEffect.Ice, 0.3f);
            Fx.Flash(at, 3f, new Color(0.8f, 0.95f, 1f, 0.9f), 0.15f);
        }
    }

    // ---------- Ice Formation ----------

    /// <summary>Bullets carry a frost trail and stack frost, which slows the target; enough stacks freeze the target (brief input lockout) followed by a short immunity, then Icefall conjures an ice spike under the frozen target shortly after.</summary>
    public class IceFormationEffect : Technique, IBulletHit, IBulletSetup
    {
        /// <summary>Shared frost/ice blue.</summary>
        internal static readonly Color Ice = new Color(0.70f, 0.92f, 1f, 1f);

        /// <summary>
        /// The freeze is always between 0.1 and 1.2 s, however many copies are held.
        /// </summary>
        internal float FreezeSeconds => Mathf.Clamp(
            Plugin.FrostFreeze.Value + Mathf.Max(0f, Plugin.FrostFreezePerCopy.Value) * Copies.Extra(player, "Ice Formation"), 0.1f, 1.2f);

        /// <summary>
        /// This lifts the frost lock from every frozen player, including those frozen by other
        /// holders.
        /// </summary>
        private void OnDestroy() { Frost.ReleaseAll(); }

        public void OnBulletSetup(GameObject bullet, bool ownerCopy)
        {
            if (Nullified) return;
            if (bullet.GetComponent<FrostTrail>() == null) bullet.AddComponent<FrostTrail>();
        }

        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            // Frozen or immune targets gain no stacks.
            if (Nullified || Frost.Frozen(target) || Frost.Immune(target)) return;
            // Lapsed stacks start over at 1.
            int stacks = Frost.Stacks(target) + 1;
            // Hits-to-freeze is clamped to 2–6. With 3, the first two hits stack and the third
            // freezes without sending a stack RPC.
            if (stacks < Mathf.Clamp(Plugin.FrostHitsToFreeze.Value, 2, 6))
            {
                Frost.RPCA_FrostStack(target.playerID, stacks);
                if (Players.Networked) NetworkingManager.RPC_Others(typeof(Frost), nameof(Frost.RPCA_FrostStack), target.playerID, stacks);
                if (Once.First("froststack"))
                    Plugin.Log?.LogInfo($"Ice Formation: first frost stack (player {target.playerID}).");
                return;
            }

            float freeze = FreezeSeconds;
            float immunity = Mathf.Max(0f, Plugin.FrostImmunity.Value);
            Frost.RPCA_Freeze(target.playerID, freeze, immunity);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(Frost), nameof(Frost.RPCA_Freeze), target.playerID, freeze, immunity);
            if (Once.First("freeze"))
                Plugin.Log?.LogInfo($"Ice Formation: first freeze (player {target.playerID}, {freeze:0.##}s).");

            IcefallEffect icefall = GetComponent<IcefallEffect>();
            if (icefall != null) icefall.Queue(target);
        }
    }

    // ---------- Icefall ----------

    /// <summary>After Ice Formation freezes a target, an ice spike erupts under where they stood: damage, a small upward pop and a brief stun. Cooldown-free, with a short delay before the spike appears.</summary>
    public class IcefallEffect : Technique, IPointReset
    {
        /// <summary>
        /// A list rather than a dictionary, so the same target can have several strikes pending.
        /// </summary>
        private readonly List<KeyValuePair<int, float>> due = new List<KeyValuePair<int, float>>(); // target id → strike time

        private void OnDisable() { due.Clear(); }

        internal float Damage =>
            Mathf.Max(0f, Plugin.IcefallDamage.Value) + Mathf.Max(0f, Plugin.IcefallDamagePerCopy.Value) * Copies.Extra(player, "Icefall");

        protected override void Awake()
        {
            base.Awake();
            PointReset.Add(this);
        }

        private void OnDestroy() { PointReset.Remove(this); }
        public void ResetPoint() { due.Clear(); }

        internal void Queue(Player target)
        {
            if (target == null || Nullified) return;
            // The delay is clamped to 0–1 s.
            due.Add(new KeyValuePair<int, float>(target.playerID, Time.time + Mathf.Clamp(Plugin.IcefallDelay.Value, 0f, 1f)));
        }

        private void Update()
        {
            // Only the local holder resolves strikes and broadcasts them.
            if (due.Count == 0 || !IsLocal) return;
            // Going backwards keeps RemoveAt from skipping entries.
            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (Time.time < due[i].Value) continue;
                Player target = Players.ById(due[i].Key);
                // The entry is removed before the checks, so a strike on an invalid target is
                // dropped, not retried.
                due.RemoveAt(i);
                if (!Alive || Nullified || !IsEnemy(target) || !target.gameObject.activeInHierarchy) continue;

                Vector2 at = target.transform.position;
                float radius = Players.Radius(target);

                // Raycast the ice spike's column: the spire starts on the floor, never under it.
                float floor = CastTerrain(at, Vector2.down, 8f, out _);
                // If the floor is farther than 3 plus the radius below, the spike's base stops at
                // that depth.
                Vector2 bottom = at + Vector2.down * Mathf.Min(floor, 3f + radius);

                // Damage with a brief stun, plus a synced upward pop.
                HitPlayer(target, Vector2.up, Damage, 0f, 0.25f);
                Launch.Send(target, Vector2.up * Mathf.Max(0f, Plugin.IcefallLaunch.Value), 0.6f, false);

                // The spike's top sits 1.4 radii above the target's centre.
                RPCA_Icefall(bottom.x, bottom.y, at.y + radius * 1.4f);
                if (Players.Networked) NetworkingManager.RPC_Others(typeof(IcefallEffect), nameof(RPCA_Icefall), bottom.x, bottom.y, at.y + radius * 1.4f);
                if (Once.First("icefall"))
                    Plugin.Log?.LogInfo($"Icefall: first ice spike on player {target.playerID} ({Damage:0.#} damage).");
            }
        }

        /// <summary>Everywhere: the ice spike rises from the floor up to the foe, with its cracking-ice sound.</summary>
        [UnboundRPC]
        public static void RPCA_Icefall(float x, float bottomY, float topY)
        {
            Sfx.Play("icefall", 0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
            // The spike is always at least 1 unit tall.
            IceSpikeFx.Spawn(new Vector2(x, bottomY), Mathf.Max(1f, topY - bottomY));
        }
    }
}
