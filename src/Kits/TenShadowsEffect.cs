using System.Linq;
using UnityEngine;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>
    /// Ten Shadows. Every time the owner blocks, Divine Dogs leap out toward the nearest enemy
    /// (or the whole pack with the Totality refinement). With Nue drafted, each block also sends
    /// a Nue at the nearest enemy in sight.
    /// </summary>
    public class TenShadowsEffect : Technique
    {
        internal static readonly Color ShadowColor = new Color(0.06f, 0.03f, 0.12f, 0.95f);
        internal static readonly Color NueBlue = new Color(0.45f, 0.75f, 1f, 1f);

        /// <summary>
        /// Looked up on every access, so adding or removing the marker takes effect at once.
        /// </summary>
        internal bool HasNue { get { return GetComponent<NueMarker>() != null; } }

        private static int nextSummonId;
        private Block block;

        protected override void Awake()
        {
            base.Awake();
            // Cached so OnDestroy unsubscribes from the same Block it subscribed to.
            block = data != null ? data.block : null;
        }

        private void Start()
        {
            if (block != null) block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (block != null) block.BlockAction -= OnBlock;
            // Removing the technique cancels this owner's dogs and Nue. The loop iterates a copy
            // of All.
            foreach (var o in TechniqueObject.All.ToArray())
                if (o != null && o.Owner == player && (o is DivineDog || o is NueBird)) o.Cancel();
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owner's client decides. Other clients learn the result from the RPCs.
            if (!IsLocal || !Alive || Nullified) return;
            var from = (Vector2)transform.position;
            // Can be null. The dogs are still sent, with no target.
            var target = NearestEnemy(player, from, float.MaxValue, false, false);

            if (GetComponent<TotalityEffect>() != null)     // the Totality refinement sends the whole pack instead of dogs
                TotalityEffect.Send(player, target, from, Mathf.Clamp(Plugin.TotalityBites.Value, 1, 4));
            else
            {
                // 2 dogs, plus DogsPerCopy for each extra copy of Ten Shadows.
                var count = 2 + Mathf.Max(0, Plugin.DogsPerCopy.Value) * Copies.Extra(player, "Ten Shadows");
                SendDogs(player, Mathf.Clamp(count, 1, 4), target, from, Plugin.DogDamage.Value);
            }

            if (!HasNue || GetComponent<TongueThunderEffect>() != null) return;   // with the Tongue of Thunder refinement no Nue is sent from here
            var nueTarget = NearestEnemy(player, from, 60f, true, false);
            if (nueTarget != null) SendNue(player, nueTarget, from + Vector2.up * (Players.Radius(player) + 1f));
        }

        // --- Target search ------------------------------------------------------------

        /// <summary>Nearest living enemy in range; mustSee requires an unblocked terrain line; requireHit skips Heavenly Restriction; ownField limits it to a domain's area.</summary>
        internal static Player NearestEnemy(Player owner, Vector2 from, float range, bool mustSee = false, bool requireHit = false, DomainField ownField = null)
        {
            Player best = null;
            // The range is squared to match sqrMagnitude. float.MaxValue is left unsquared because
            // squaring it would overflow to infinity.
            var bestDist = range < float.MaxValue ? range * range : float.MaxValue;
            if (owner == null || PlayerManager.instance == null) return null;
            foreach (var p in PlayerManager.instance.players)
            {
                if (p == null || p == owner || p.data == null || p.data.dead) continue;
                if (p.teamID == owner.teamID || !p.gameObject.activeInHierarchy) continue;
                if (requireHit && HeavenlyRestrictionEffect.Has(p)) continue;
                if (ownField != null && !ownField.Contains(p)) continue;
                var d = ((Vector2)p.transform.position - from).sqrMagnitude;
                // The cheap distance test runs before the line-of-sight cast. On equal distance
                // the later player in the list wins.
                if (d > bestDist) continue;
                if (mustSee && Blocked(from, p.transform.position, owner.transform.root, p.transform.root)) continue;
                bestDist = d;
                best = p;
            }
            return best;
        }

        // --- Summoning RPCs -----------------------------------------------------------

        /// <summary>Reserves a block of summon ids so a whole burst (and its strikes) can be sent together.</summary>
        internal static int NewSummonIds(int count)
        {
            // Example: counter 7, count 3 returns 8 and reserves ids 8–10. A count below 1 still
            // reserves one id.
            var first = nextSummonId + 1;
            nextSummonId += Mathf.Max(1, count);
            return first;
        }

        internal static void SendDogs(Player caster, int count, Player target, Vector2 at, float damage)
        {
            if (caster == null) return;
            var first = NewSummonIds(count);
            // -1 stands for no target.
            var targetID = target != null ? target.playerID : -1;
            RPCA_Dogs(caster.playerID, first, count, targetID, at.x, at.y, damage);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(TenShadowsEffect), nameof(RPCA_Dogs),
                caster.playerID, first, count, targetID, at.x, at.y, damage);
        }

        internal static void SendNue(Player caster, Player target, Vector2 at)
        {
            if (caster == null || target == null) return;
            var id = NewSummonIds(1);
            RPCA_Nue(caster.playerID, id, target.playerID, at.x, at.y);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(TenShadowsEffect), nameof(RPCA_Nue),
                caster.playerID, id, target.playerID, at.x, at.y);
        }

        internal static Technique TechOf(Player caster)
        {
            if (caster == null) return null;
            Technique t = caster.GetComponent<TenShadowsEffect>();
            if (t == null) t = caster.GetComponent<DomainEffect>();
            return t;
        }

        /// <summary>Spawns count dogs beside the caster, spread sideways but pulled in from walls so none starts inside terrain.</summary>
        [UnboundRPC]
        public static void RPCA_Dogs(int casterID, int firstId, int count, int targetID, float x, float y, float damage)
        {
            var caster = Players.ById(casterID);
            if (caster == null || caster.data == null || caster.data.dead || !caster.gameObject.activeInHierarchy) return;
            var target = targetID >= 0 ? Players.ById(targetID) : null;
            // Clamped again because the count arrives over the network.
            count = Mathf.Clamp(count, 1, 4);
            var ownerPos = new Vector2(x, y);
            // Dogs stand 0.9 of the caster's radius below the given point.
            var groundY = y - Players.Radius(caster) * 0.9f;
            for (var i = 0; i < count; i++)
            {
                // Raycast sideways along the slot so a dog never starts inside terrain.
                var off = (i - (count - 1) * 0.5f) * 1.2f;
                if (Mathf.Abs(off) > 0.01f)
                {
                    var dir = new Vector2(Mathf.Sign(off), 0f);
                    var want = Mathf.Abs(off) + 0.55f;
                    var wall = CastTerrain(ownerPos, dir, want, out _);
                    // Keeps 0.55 clearance from a wall. An offset never crosses to the other side;
                    // at worst it shrinks to 0.
                    off = Mathf.Sign(off) * Mathf.Max(0f, Mathf.Min(Mathf.Abs(off), wall - 0.55f));
                }
                // Dogs face the target, or outward from the centre when there is none.
                var facing = target != null ? (target.transform.position.x >= x + off ? 1 : -1) : (off < 0f ? -1 : 1);
                DivineDog.Spawn(caster, firstId + i, target, new Vector2(x + off, groundY), damage, facing);
            }
            Sfx.Play("dogs", 0.85f, UnityEngine.Random.Range(0.95f, 1.05f));
            if (Once.First("dogs"))
                Plugin.Log?.LogInfo("Ten Shadows: first Divine Dogs summoned (" + count + ", target player " + targetID + ").");
        }

        [UnboundRPC]
        public static void RPCA_DogBite(int casterID, int dogId, int victimID, float x, float y)
        {
            // The dog may already be gone on this client. The bite effects still play.
            var dog = DivineDog.Find(casterID, dogId);
            var victim = Players.ById(victimID);
            // Bite effects at the victim itself when known, otherwise at the sent position.
            var pos = victim != null ? (Vector2)victim.transform.position : new Vector2(x, y);
            if (dog != null) dog.Vanish(false);
            Sfx.Play("impact", 0.55f, 1.35f);
            if (victim != null && !BodyVisibility.Visible(victim)) return;      // hidden body: the dog's fade is the tell
            var r = victim != null ? Players.Radius(victim) : 0.6f;
            Fx.Slash(pos + new Vector2(-0.15f, 0.1f), -60f, r * 2.4f, new Color(0.85f, 0.8f, 1f, 0.95f), 0.18f, 28);
            Fx.Slash(pos + new Vector2(0.15f, -0.1f), -60f, r * 2.2f, new Color(0.35f, 0.2f, 0.55f, 0.95f), 0.2f, 28);
            Fx.Flash(pos, r * 2.4f, new Color(0.3f, 0.2f, 0.45f, 0.7f), 0.15f);
        }

        /// <summary>Spawns the Nue at the given spot, aimed at the target.</summary>
        [UnboundRPC]
        public static void RPCA_Nue(int casterID, int id, int targetID, float x, float y)
        {
            var caster = Players.ById(casterID);
            var target = Players.ById(targetID);
            if (caster == null || target == null || caster.data == null || caster.data.dead) return;
            NueBird.Spawn(caster, id, target, new Vector2(x, y), -1f, -1f);
        }

        /// <summary>The Nue strikes: lightning from the Nue to the victim, a short input lock and sparks. A hidden body gets no visual, but the lock still applies.</summary>
        [UnboundRPC]
        public static void RPCA_NueStrike(int casterID, int id, int targetID, float lockSeconds)
        {
            var nue = NueBird.Find(casterID, id);
            var victim = Players.ById(targetID);
            var toPos = victim != null ? (Vector2)victim.transform.position : Vector2.zero;
            // Without the Nue the bolt starts 3 above the victim.
            var fromPos = nue != null ? (Vector2)nue.transform.position : toPos + Vector2.up * 3f;
            if (nue != null) nue.Vanish(false);
            Sfx.Play("nue", 0.9f, UnityEngine.Random.Range(0.95f, 1.08f));
            if (victim == null) return;
            // The lock applies even to a hidden body, but never to a dead one.
            if (lockSeconds > 0f && victim.data != null && !victim.data.dead)
                InputLock.Set(victim, "nue", lockSeconds);
            if (!BodyVisibility.Visible(victim)) return;                        // hidden body: no bolt
            var core = new Color(NueBlue.r, NueBlue.g, NueBlue.b, 0.85f);
            Fx.Lightning(fromPos, toPos, 7, 0.5f, 0.1f, core, Color.white, 0.25f);
            for (var i = 0; i < 3; i++)
            {
                var ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Fx.Lightning(toPos, toPos + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * UnityEngine.Random.Range(1f, 2f),
                    3, 0.3f, 0.06f, core, Color.white, 0.2f);
            }
            Fx.Flash(toPos, 3f, new Color(0.7f, 0.85f, 1f, 0.85f), 0.18f);
            Fx.Sparks(toPos, Vector2.up, 360f, 8, 4f, 10f, core, 0.3f, 0.1f);
            GamefeelManager.GameFeel(Vector2.down * 0.8f);
        }
    }

    /// <summary>Marker component: present when Nue is drafted.</summary>
    public class NueMarker : MonoBehaviour { }
}
