/*
 * Blocking by the owner's own live client starts a basket lasting BasketSeconds and arms a
 * cooldown. RPCA_Basket applies it locally and, when networked, on the other clients, recording it
 * in DomainCounters and setting shownUntil on that player's own component. Update reads shownUntil
 * each frame to create the weave sprite on first need, then place, spin, pulse and blink it.
 * Core.PointReset clears the cooldown each point: Awake registers it, and OnDestroy removes it
 * along with the block handler and the sprite.
 */
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Hollow Wicker Basket: blocking weaves a basket around the owner for a few seconds,
    /// on a cooldown. Every client records it in DomainCounters and shows the spinning
    /// weave, which blinks as it runs out.
    /// </summary>
    public class HollowWickerBasketEffect : Core.Technique, Core.IPointReset
    {
        private Block block;
        private float readyAt;
        private SpriteRenderer weave;
        private float shownUntil;

        protected override void Awake()
        {
            base.Awake();
            block = data != null ? data.block : null;
            Core.PointReset.Add(this);
        }

        private void Start()
        {
            if (block != null) block.BlockAction += OnBlock;
        }

        public void ResetPoint() { readyAt = 0f; }

        private void OnDestroy()
        {
            Core.PointReset.Remove(this);
            if (block != null) block.BlockAction -= OnBlock;
            if (weave != null) Destroy(weave.gameObject);
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            if (!IsLocal || !Alive || Time.time < readyAt) return;
            float seconds = Mathf.Max(0.1f, Plugin.BasketSeconds.Value);
            // The cooldown is never shorter than the basket: with BasketSeconds 3 and
            // BasketCooldown 2, readyAt becomes now plus 3, so a new weave can't start while one
            // is running.
            readyAt = Time.time + Mathf.Max(seconds, Plugin.BasketCooldown.Value);
            RPCA_Basket(player.playerID, seconds);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(HollowWickerBasketEffect), nameof(RPCA_Basket),
                    player.playerID, seconds);
        }

        [UnboundRPC]
        public static void RPCA_Basket(int playerID, float seconds)
        {
            Player p = Players.ById(playerID);
            if (p == null) return;
            DomainCounters.SetBasket(p, seconds);
            var fx = p.GetComponent<HollowWickerBasketEffect>();
            // A player without this component still gets the DomainCounters entry but shows no
            // weave.
            if (fx != null) fx.shownUntil = Time.time + seconds;
            Sfx.Play("basket", volume: 0.8f, pitch: 1f);
            if (Util.Once.First("basket"))
                Plugin.Log?.LogInfo($"Hollow Wicker Basket: first weave (player {playerID}, {seconds:0.##}s).");
        }

        private void Update()
        {
            bool show = Time.time < shownUntil && data != null && !data.dead && Core.BodyVisibility.Visible(player);
            if (weave == null)
            {
                if (!show) return;
                weave = Core.Fx.MakeSprite("JJK_Basket",
                    Core.Fx.Sprite("dm_basket") ?? Core.Fx.Sprite("ring") ?? Util.Visuals.GlowSprite,
                    new Color(0.95f, 0.85f, 0.6f, 0.9f), 26);
            }
            weave.enabled = show;
            if (!show) return;
            weave.transform.position = transform.position;
            weave.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 40f);
            float s = Players.Radius(player) * 4f * (1f + 0.04f * Mathf.Sin(Time.time * 8f));
            weave.transform.localScale = new Vector3(s, s, 1f);
            float left = shownUntil - Time.time;
            // In the last 0.4 seconds, alpha drops to 0.35 for the first half of each 0.1-second
            // cycle of Mathf.Repeat(Time.time * 10, 1), a blink ten times a second.
            weave.color = new Color(0.95f, 0.85f, 0.6f, left < 0.4f && Mathf.Repeat(Time.time * 10f, 1f) < 0.5f ? 0.35f : 0.9f);
        }
    }
}
