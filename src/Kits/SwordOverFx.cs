/*
 * Hangs a bobbing, tip-down sword sprite above a sentenced player for the length of the sentence.
 * Show adds this component to the player, or reuses the one already there, sets the end time and
 * creates the blade sprite once. Update hides the blade while the body is hidden and removes the
 * component once the target is gone, dead or past the end time. OnDestroy then destroys the
 * blade's object.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Cosmetic hanging sword above a player awaiting the death
    ///      penalty, shown for the duration of the sentence.</summary>
    public class SwordOverFx : MonoBehaviour
    {
        private Player target;
        private SpriteRenderer blade;
        private float until;

        internal static void Show(Player p, float seconds)
        {
            // A later Show replaces the end time, so it can extend the sentence or shorten it.
            SwordOverFx fx = p.GetComponent<SwordOverFx>() ?? p.gameObject.AddComponent<SwordOverFx>();
            fx.target = p;
            fx.until = Time.time + seconds;
            if (fx.blade == null)
            {
                fx.blade = Fx.MakeSprite("JJK_ExecutionerOver",
                    Fx.Sprite("dm_sword", 0.5f, 0.1f) ?? Visuals.GlowSprite,
                    new Color(0.95f, 0.95f, 1f, 0.9f), 28);
            }
        }

        private void Update()
        {
            // Once the sentence ends or the target dies, the component removes itself, and
            // OnDestroy cleans up the blade.
            if (target == null || target.data == null || target.data.dead || Time.time >= until)
            {
                Destroy(this);
                return;
            }
            bool visible = BodyVisibility.Visible(target);
            blade.enabled = visible;
            if (!visible)
            {
                return;
            }
            // Sits 2.6 units above the body radius and bobs by up to 0.15 units.
            blade.transform.position = target.transform.position
                                       + Vector3.up * (Players.Radius(target) + 2.6f + Mathf.Sin(Time.time * 4f) * 0.15f);
            blade.transform.rotation = Quaternion.Euler(0f, 0f, 180f); // tip down
            blade.transform.localScale = new Vector3(2.2f, 2.2f, 1f);
        }

        private void OnDestroy()
        {
            if (blade != null)
            {
                Destroy(blade.gameObject);
            }
        }
    }
}
