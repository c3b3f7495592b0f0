/*
 * Spawns a temporary object that follows a player and spins a staff sprite around them for a set
 * time, while a blur ring grows and fades. Spawn builds both sprites and applies the first frame
 * at once. Update advances age, destroys the object when its life ends or the player is gone, and
 * otherwise reapplies position, rotation, scale and fade.
 */
using UnityEngine;

namespace JJKCards.Kits
{
    // A staff spinning around the player for the length of a dash, with a fading blur ring.
    public class StaffSwingFx : MonoBehaviour
    {
        private Player player;
        private SpriteRenderer staff;
        private SpriteRenderer blur;
        private float age;
        private float life;
        private float spin;

        internal static void Spawn(Player p, float seconds)
        {
            GameObject host = new GameObject("JJK_StaffSwing");
            StaffSwingFx fx = host.AddComponent<StaffSwingFx>();
            fx.player = p;
            // Life is at least 0.05 seconds; spin picks clockwise or counter-clockwise at random.
            fx.life = Mathf.Max(0.05f, seconds);
            fx.spin = Random.value < 0.5f ? -1f : 1f;
            Sprite staffSprite = Core.Fx.Sprite("staff", 0.5f, 0.5f);
            fx.staff = Core.Fx.MakeSprite("JJK_Staff", staffSprite ?? Core.Fx.BeamSprite,
                staffSprite != null ? Color.white : new Color(0.8f, 0.3f, 0.2f, 1f), 22, host.transform);
            fx.blur = Core.Fx.MakeSprite("JJK_StaffBlur", Core.Fx.Sprite("ring", 0.5f, 0.5f) ?? Util.Visuals.GlowSprite,
                new Color(1f, 0.85f, 0.75f, 0.35f), 21, host.transform);
            fx.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life || player == null)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            // While the body is hidden both sprites are disabled, but age keeps running.
            bool vis = Core.BodyVisibility.Visible(player);
            staff.enabled = blur.enabled = vis;
            if (!vis) return;

            Vector2 at = player.transform.position;
            transform.position = new Vector3(at.x, at.y, 0f);
            float t = age / life;
            // The staff turns 900 degrees, two and a half turns, over its life.
            float angle = spin * (t * 900f);
            float size = 2.8f;
            staff.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            if (staff.sprite == Core.Fx.BeamSprite)
            {
                // The fallback beam sprite is anchored at one end, so shift it to spin around its middle.
                staff.transform.localPosition = Quaternion.Euler(0f, 0f, angle) * new Vector3(-size * 0.5f, 0f, 0f);
                // The fallback beam is drawn 2.8 long and 0.14 thick.
                staff.transform.localScale = new Vector3(size, 0.14f, 1f);
            }
            else
            {
                staff.transform.localPosition = Vector3.zero;
                staff.transform.localScale = new Vector3(size, size, 1f);
            }
            Color c = staff.color;
            // Staff alpha falls with the square of progress, so at half life it is still 0.75; the
            // blur grows from 0.9 to 1.1 times the staff size and fades linearly.
            c.a = 1f - t * t;
            staff.color = c;
            float blurSize = size * (0.9f + 0.2f * t);
            blur.transform.localScale = new Vector3(blurSize, blurSize, 1f);
            blur.color = new Color(1f, 0.85f, 0.75f, 0.35f * (1f - t));
        }
    }
}
