/*
 * Marks a player simply by this component being present and turns config values into Hollow Purple
 * multipliers. Each scale getter returns the neutral 1 for unmarked players and a clamped config
 * value otherwise. Flourish logs once, plays the sound, and, if the body is visible, draws three
 * rings and a text popup.
 */
using UnityEngine;

namespace JJKCards.Kits
{
    // Marks a player whose Hollow Purple runs at 200%: scales its size, damage,
    // charge time and casts per point, and plays the flourish.
    public class Purple200Marker : MonoBehaviour
    {
        internal static readonly Color Overdrive = new Color(0.85f, 0.55f, 1f, 1f);

        internal static bool Has(Player p)
        {
            return p != null && p.GetComponent<Purple200Marker>() != null;
        }

        /// <summary>
        /// Clamped ranges are radius 1..3, damage 0.5..4, charge 0.4..1 and casts 1..4, so a radius
        /// setting of 5 gives 3.
        /// </summary>
        internal static float RadiusScale(Player p)
        {
            if (!Has(p)) return 1f;
            return Mathf.Clamp(Plugin.Purple200Radius.Value, 1f, 3f);
        }

        internal static float DamageScale(Player p)
        {
            if (!Has(p)) return 1f;
            return Mathf.Clamp(Plugin.Purple200Damage.Value, 0.5f, 4f);
        }

        internal static float ChargeScale(Player p)
        {
            if (!Has(p)) return 1f;
            return Mathf.Clamp(Plugin.Purple200Charge.Value, 0.4f, 1f);
        }

        internal static int CastsPerPoint(Player p)
        {
            if (!Has(p)) return 1;
            return Mathf.Clamp(Plugin.Purple200Casts.Value, 1, 4);
        }

        internal static void Flourish(Player p, Vector2 at)
        {
            if (Util.Once.First("purple200"))
                Plugin.Log?.LogInfo($"200% Hollow Purple: first 200% sphere (player {p.playerID}, x{RadiusScale(p):0.##} size).");
            Util.Sfx.Play("purple", 0.8f, 0.75f);
            // The sound plays even for a hidden body; only the rings and popup are skipped.
            if (!Core.BodyVisibility.Visible(p)) return;
            Core.Fx.Ring(at, 0.5f, 7f, Overdrive, 0.35f);
            Core.Fx.Ring(at, 0.3f, 4.5f, new Color(1f, 0.4f, 0.45f, 0.8f), 0.3f);
            Core.Fx.Ring(at, 0.3f, 4.5f, new Color(0.4f, 0.65f, 1f, 0.8f), 0.4f);
            Core.FxPopup.Show((Vector2)p.transform.position + Vector2.up * 2f, "txt_200", 3.2f, Overdrive, 1f, 0.9f, 0f);
        }
    }
}
