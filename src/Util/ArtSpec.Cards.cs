/*
 * Builds the table of every card's art layers, keyed by art key, once when the ArtSpec type first
 * initializes. FullSize turns a flat list of keys into entries that each hold a single layer named
 * "base", sized to the whole card art with its pivot at the centre and no motions. The Cards table
 * exists only as that layer list, so any other use of ArtSpec sees one static layer per card.
 */
using System.Collections.Generic;

namespace JJKCards.Util
{
    internal static partial class ArtSpec
    {
        // Every card's art key (its Art). No art ships: each card has one full-size layer, "base",
        // embedded as a placeholder JJKCards.Art.<key>.base.png, with no motions.
        internal static readonly Dictionary<string, Layer[]> Cards = FullSize(
            "awakened_restriction", "big_brother", "bird_strike", "black_bird", "black_flash",
            "blood_supernova", "blue", "boogie_woogie", "chain", "chimera_shadow_garden", "cleave",
            "copy_technique", "deadly_sentencing", "death_swarm", "disaster_flames", "disaster_tides",
            "discharge", "dismantle", "divergent_fist", "divine_dog_totality", "domain",
            "domain_amplification", "executioners_sword", "extermination_sword", "falling_blossom",
            "frame_shatter", "frames24", "fuga", "gaze", "granite_blast", "heavenly_restriction",
            "hollow_purple", "hollow_wicker_basket", "honored_one", "horizon_of_skandha", "ice_formation",
            "icefall", "idle_death_gamble", "idle_transfiguration", "infinity", "iq", "iron_mountain_coffin",
            "jacobs_ladder", "jujutsu_koshien", "kamutoke", "lucky_streak", "mahoraga", "malevolent_shrine",
            "max_elephant", "maximum_meteor", "maximum_uzumaki", "midair_clap", "miracle", "moon_palace",
            "mutual_love", "mythical_beast_amber", "nail_volley", "nue", "overtime", "piercing_blood",
            "playful_cloud", "point_two_domain", "projection", "pure_love", "purple_200", "ratio_technique",
            "red", "resonance", "resonant_flash", "rika", "self_embodiment", "simple_domain",
            "soul_piercing_fist", "spear", "spirit_manipulation", "straw_doll", "sukuna_finger",
            "ten_shadows", "toad", "tongue_and_thunder", "unblinking", "unison_black_flash",
            "unlimited_void", "whats_your_type", "womb_profusion", "world_cutting_slash");

        /// <summary>
        /// Makes one entry per key; each entry gets its own new layer array and layer objects, so
        /// no two cards share one.
        /// </summary>
        private static Dictionary<string, Layer[]> FullSize(params string[] keys)
        {
            var cards = new Dictionary<string, Layer[]>();
            // The indexer assignment means a key listed twice leaves one entry, the later one,
            // rather than throwing as Add would.
            foreach (string key in keys)
                cards[key] = new[]
                {
                    new Layer
                    {
                        // W and H are the full art size, and Px, Py are half of each, so the pivot
                        // sits at the art's centre.
                        Name = "base", X = 0f, Y = 0f, W = CardArtAnimator.ArtWidth, H = CardArtAnimator.ArtHeight,
                        Px = CardArtAnimator.ArtWidth / 2f, Py = CardArtAnimator.ArtHeight / 2f, Motions = new Motion[0],
                    },
                };
            // An empty key list yields an empty dictionary.
            return cards;
        }
    }
}
