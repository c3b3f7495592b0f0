/*
 * Keeps every card title as one constant and groups some of them into arrays, so gating, routing
 * and slot code all compare against the same spelling. Titles are matched elsewhere by exact,
 * case-sensitive equality with CardInfo.cardName, so each must equal the card's cardName character
 * for character. Techniques lists the base cards, Domains the domain tier, and GunReplacers mixes
 * constants with one literal title. Several titles are also written as literal strings in
 * Slots.Table, so changing a constant here does not change those rows.
 */
namespace JJKCards.Core
{
    // Card titles in one place, so every reference to a card uses the same
    // string.
    internal static class Names
    {
        // Techniques
        internal const string Todo = "Boogie Woogie";
        /// <summary>
        /// Black Bird is a base technique and one of the GunReplacers, and Guarantee routes it to
        /// Bird Strike.
        /// </summary>
        internal const string MeiMei = "Black Bird";
        /// <summary>
        /// Miracle shares one row of the fifth Slots group with Lucky Streak, so owning one never
        /// bars the other, while Big Brother in another row of that group is barred.
        /// </summary>
        internal const string Haruta = "Miracle";
        internal const string Ranta = "Ranta's Gaze";
        /// <summary>
        /// Energy Discharge is both a base technique and a GunReplacer; its follow-ups are Granite
        /// Blast and the 100,000 Kiloton Nuke domain.
        /// </summary>
        internal const string Ryu = "Energy Discharge";
        internal const string Gojo = "Infinity";
        internal const string Naobito = "Projection Sorcery";
        internal const string Yuji = "Divergent Fist";
        internal const string Nobara = "Straw Doll";
        internal const string Megumi = "Ten Shadows";
        /// <summary>
        /// The comma belongs to the title; a card spelled with any other separator would never
        /// match.
        /// </summary>
        internal const string IQ = "530,000 IQ";
        /// <summary>
        /// Midair Clap is also written literally in the third Slots group, alone in its row.
        /// </summary>
        internal const string Clap = "Midair Clap";
        internal const string BirdStrike = "Bird Strike";
        internal const string LuckyStreak = "Lucky Streak";
        internal const string Unblinking = "Unblinking";
        internal const string Granite = "Granite Blast";
        internal const string Domain = "100,000 Kiloton Nuke";
        internal const string Blue = "Blue";
        internal const string Red = "Red";
        internal const string Purple = "Hollow Purple";
        internal const string Frames24 = "24 Frames";
        internal const string BlackFlash = "Black Flash";
        internal const string Resonance = "Resonance";
        internal const string Nue = "Nue";
        internal const string Void = "Unlimited Void";
        internal const string Garden = "Chimera Garden";
        internal const string MoonPalace = "Moon Palace";
        /// <summary>
        /// Inverted Spear is a Routes key leading to Thousand-Mile Chain, a follow-up of Heavenly
        /// Restriction, and a literal entry of the first Slots group.
        /// </summary>
        internal const string Spear = "Inverted Spear";
        internal const string Chain = "Thousand-Mile Chain";
        internal const string Heavenly = "Heavenly Restriction";
        internal const string Mahoraga = "Mahoraga";
        /// <summary>
        /// Malevolent Shrine is in both Techniques and Domains, and keys both Routes and
        /// DomainRoutes with the same five follow-ups.
        /// </summary>
        internal const string Shrine = "Malevolent Shrine";
        internal const string Toad = "Toad";
        internal const string NailVolley = "Nail Volley";
        internal const string PlayfulCloud = "Playful Cloud";
        internal const string Sword = "Extermination Sword";
        internal const string Fuga = "Fuga";
        internal const string Cleave = "Cleave";
        internal const string Finger = "Sukuna's Finger";
        internal const string Shatter = "Frame Shatter";
        internal const string Honored = "The Honored One";
        internal const string Type = "What's Your Type?";
        internal const string Overtime = "Overtime";
        /// <summary>
        /// Big Brother keys a Routes entry although it is not in Techniques, and sits alone in a
        /// row of the fifth Slots group.
        /// </summary>
        internal const string Brother = "Big Brother";
        internal const string Unison = "Unison Black Flash";
        internal const string Elephant = "Max Elephant";
        internal const string PiercingBlood = "Piercing Blood";
        internal const string Ratio = "Ratio Technique";
        internal const string Koshien = "Jujutsu Koshien";
        internal const string PureLove = "Pure Love";
        internal const string TongueThunder = "Tongue and Thunder";
        internal const string ResonantFlash = "Resonant Flash";
        internal const string Totality = "Divine Dog: Totality";
        internal const string PointTwo = "0.2-Second Domain";
        internal const string SimpleDomain = "Simple Domain";
        internal const string Basket = "Hollow Wicker Basket";
        internal const string Amplification = "Domain Amplification";
        internal const string Blossom = "Falling Blossom";
        internal const string Mahito = "Idle Transfiguration";
        internal const string MahitoDomain = "Self-Embodiment";
        internal const string Jogo = "Disaster Flames";
        internal const string Meteor = "Maximum: Meteor";
        internal const string JogoDomain = "Iron Mountain Coffin";
        internal const string Dagon = "Disaster Tides";
        internal const string DeathSwarm = "Death Swarm";
        internal const string DagonDomain = "Horizon of Skandha";
        /// <summary>
        /// Idle Death Gamble is in both Techniques and Domains; its DomainRoutes list is empty.
        /// </summary>
        internal const string Hakari = "Idle Death Gamble";
        internal const string Higuruma = "Deadly Sentencing";
        internal const string Executioner = "Executioner's Sword";
        internal const string Yuta = "Copy Technique";
        internal const string Rika = "Rika";
        internal const string YutaDomain = "Mutual Love";
        internal const string Kenjaku = "Spirit Manipulation";
        internal const string Uzumaki = "Maximum: Uzumaki";
        internal const string KenjakuDomain = "Womb Profusion";
        internal const string Dismantle = "Dismantle";
        internal const string WorldSlash = "World-Cutting Slash";
        /// <summary>
        /// Kamutoke is a follow-up of both Divergent Fist and Malevolent Shrine, so gaining it
        /// makes both lists guarantee candidates.
        /// </summary>
        internal const string Kamutoke = "Kamutoke";
        internal const string Purple200 = "200% Hollow Purple";
        internal const string SoulFist = "Soul-Piercing Fist";
        internal const string Kashimo = "Mythical Beast Amber";
        internal const string Maki = "Awakened Restriction";
        internal const string Uraume = "Ice Formation";
        internal const string Icefall = "Icefall";
        internal const string Supernova = "Blood Supernova";
        internal const string Hana = "Jacob's Ladder";
        /// <summary>
        /// Razor is a GunReplacer and also sits alone in the first row of the first Slots group.
        /// </summary>
        internal const string Razor = "Razor";
        internal const string PulseFist = "Pulse Fist";

        // Base techniques
        internal static readonly string[] Techniques = { Todo, MeiMei, Haruta,
            Ranta, Ryu, Gojo, Naobito, Yuji, Nobara, Megumi, Shrine, Mahito,
            Jogo, Dagon, Hakari, Higuruma, Yuta, Kenjaku, Kashimo, Uraume, Hana };
        // Domain-tier cards
        internal static readonly string[] Domains = { Domain, Shrine, Void,
            Garden, MoonPalace, MahitoDomain, JogoDomain, DagonDomain,
            Hakari, Higuruma, YutaDomain, KenjakuDomain };

        // The cards that replace the blaster
        internal static readonly string[] GunReplacers =
            { Razor, PulseFist, MeiMei, Ryu, "Azazel's Soul" };
    }
}
