using Photon.Pun;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Tongue and Thunder, the Toad + Nue combo. When the owner blocks, the nearest enemy
    /// within tongue range is struck by a toad tongue (damage plus a yank) and Nue's
    /// lightning is called down on them to lock them in place; a target that is blocking
    /// escapes both. Extra Toad copies add range and tongue damage, extra Nue copies add
    /// lightning damage and lock time. A Toad is sent out at the target either way.
    /// </summary>
    public class TongueThunderEffect : Core.Technique
    {
        private Block block;

        protected override void Awake()
        {
            base.Awake();
            block = data != null ? data.block : null;
        }

        private void Start()
        {
            if (block != null) block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (block != null) block.BlockAction -= OnBlock;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            if (!IsLocal || !Alive || Nullified) return;

            Vector2 myPos = transform.position;
            int toads = Core.Copies.Extra(player, "Toad");
            int nues = Core.Copies.Extra(player, "Nue");
            // At least 1. E.g. range 8 plus 1.5 per copy with 2 extra Toads gives 11.
            float range = Mathf.Max(1f, Plugin.TTRange.Value + Mathf.Max(0f, Plugin.ToadRangePerCopy.Value) * toads);
            Player target = TenShadowsEffect.NearestEnemy(player, myPos, range, true, false, null);
            // With no target in range, no Toad is sent either.
            if (target == null) return;                       // nothing worth lashing out at

            // A blocking target escapes the tongue, the yank and Nue, but still gets the Toad
            // below.
            bool shielded = target.data.block != null && target.data.block.IsBlocking();
            if (!shielded)
            {
                Vector2 tPos = target.transform.position;
                // This points from the target toward the caster, so the hit and the yank pull them
                // in.
                Vector2 d = myPos - tPos;
                float dist = d.magnitude;
                // Overlapping positions fall back to straight up.
                Vector2 dir = dist > 0.01f ? d / dist : Vector2.up;

                // the tongue hits the target, yanks them in, and Nue's bolt comes down
                HitPlayer(target, dir,
                    Mathf.Max(0f, Plugin.TTTongueDamage.Value + Mathf.Max(0f, Plugin.ToadDamagePerCopy.Value) * toads),
                    0f, 0.45f);
                float yank = Mathf.Max(0f, Plugin.TTYank.Value);
                if (HeavenlyRestrictionEffect.Has(target))
                    yank *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
                // Yanks of 0.1 or less, for example after Heavenly Restriction's resist, are
                // skipped.
                if (yank > 0.1f)
                    Core.Launch.Send(target, (dir * 0.7f + Vector2.up * 0.9f).normalized * yank, 0.6f, false);

                // The id is picked once here and sent, so every client refers to the same bird.
                int id = TenShadowsEffect.NewSummonIds(1);
                Vector2 anchor = tPos + Vector2.up * 3.4f;
                float nueDamage = Mathf.Max(0f, Plugin.TTNueDamage.Value + Mathf.Max(0f, Plugin.NueDamagePerCopy.Value) * nues);
                // Lock time stays between 0 and 3 seconds however many Nue copies are held.
                float lockSeconds = Mathf.Clamp(Plugin.TTLock.Value + Mathf.Max(0f, Plugin.NueLockPerCopy.Value) * nues, 0f, 3f);
                RPCA_TTNue(player.playerID, id, target.playerID, anchor.x, anchor.y, nueDamage, lockSeconds);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(TongueThunderEffect), nameof(RPCA_TTNue),
                        player.playerID, id, target.playerID, anchor.x, anchor.y, nueDamage, lockSeconds);
            }

            // The Toad goes out either way; it only spawns a body when the target was not blocking.
            if (Util.Once.First("tonguethunder"))
                Plugin.Log?.LogInfo($"Tongue and Thunder: first combo (player {target.playerID}, blocked {shielded}).");
            // The last argument is false when the target blocked.
            ToadEffect.RPCA_Toad(player.playerID, target.playerID, !shielded);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ToadEffect), nameof(ToadEffect.RPCA_Toad),
                    player.playerID, target.playerID, !shielded);
        }

        // ---------- lightning from above (every client) ----------

        [UnboundRPC]
        public static void RPCA_TTNue(int casterID, int id, int targetID,
            float x, float y, float damage, float lockSeconds)
        {
            Player caster = Players.ById(casterID);
            Player target = Players.ById(targetID);
            if (caster == null || target == null || caster.data == null || caster.data.dead) return;

            Vector2 anchor = new Vector2(x, y);
            NueBird.Spawn(caster, id, target, anchor, damage, lockSeconds);
            Sfx.Play("nue", volume: 0.7f, pitch: 1.2f);

            // The bird and its sound appear regardless. The flash and bolts are drawn only if the
            // caster or the target is visible.
            if (!Core.BodyVisibility.Visible(caster) && !Core.BodyVisibility.Visible(target)) return;

            Color blue = new Color(TenShadowsEffect.NueBlue.r, TenShadowsEffect.NueBlue.g, TenShadowsEffect.NueBlue.b, 0.85f);
            Core.Fx.Flash(anchor, 2.2f, new Color(0.7f, 0.85f, 1f, 0.75f), 0.18f);
            Core.Fx.Ring(anchor, 0.3f, 2.4f, blue, 0.25f);
            for (int i = 0; i < 3; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Core.Fx.Lightning(anchor, anchor + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(0.8f, 1.6f),
                    3, 0.3f, 0.06f, blue, Color.white, 0.2f);
            }
        }
    }
}
