/*
 * Builds every card with the framework, then the card groups defined in other classes, and then
 * registers pick rules through PathGate. Cards are built before any rule names them. Rules refer
 * to cards by their title strings, so each one must match what that card's GetTitle returns
 * exactly.
 */
using UnboundLib.Cards;
using JJKCards.Core;

namespace JJKCards.Cards {
    internal static class JJKCardRegistry {
        /// <summary>
        /// Call once. Each BuildCard call registers one card type.
        /// </summary>
        internal static void BuildAll() {
            CustomCard.BuildCard<BoogieWoogieCard>();
            CustomCard.BuildCard<BlackBirdCard>();
            CustomCard.BuildCard<MiracleCard>();
            CustomCard.BuildCard<GazeCard>();
            CustomCard.BuildCard<DischargeCard>();
            CustomCard.BuildCard<InfinityCard>();
            CustomCard.BuildCard<ProjectionCard>();
            CustomCard.BuildCard<DivergentFistCard>();
            CustomCard.BuildCard<StrawDollCard>();
            CustomCard.BuildCard<TenShadowsCard>();
            CustomCard.BuildCard<IQCard>();
            CustomCard.BuildCard<ClapCard>();
            CustomCard.BuildCard<BirdStrikeCard>();
            CustomCard.BuildCard<LuckyStreakCard>();
            CustomCard.BuildCard<UnblinkingCard>();
            CustomCard.BuildCard<GraniteCard>();
            CustomCard.BuildCard<DomainCard>();
            CustomCard.BuildCard<BlueCard>();
            CustomCard.BuildCard<RedCard>();
            CustomCard.BuildCard<PurpleCard>();
            CustomCard.BuildCard<VoidCard>();
            CustomCard.BuildCard<Frames24Card>();
            CustomCard.BuildCard<BlackFlashCard>();
            CustomCard.BuildCard<ResonanceCard>();
            CustomCard.BuildCard<NueCard>();
            CustomCard.BuildCard<GardenCard>();
            CustomCard.BuildCard<MoonPalaceCard>();
            CustomCard.BuildCard<HeavenlyRestrictionCard>();
            CustomCard.BuildCard<SpearCard>();
            CustomCard.BuildCard<ChainCard>();
            CustomCard.BuildCard<MahoragaCard>();
            CustomCard.BuildCard<ShrineCard>();

            UnlockCards.BuildAll();
            MoreUnlockCards.BuildAll();
            ComboCards.BuildAll();
            CounterAndCharacterCards.BuildAll();
            MangaCards.BuildAll();

            // RequireAll takes a card title and the titles it depends on. Renaming a card's title
            // means changing the same text here, "530,000 IQ" with its comma included.
            PathGate.RequireAll("530,000 IQ", new[] { "Boogie Woogie" });
            PathGate.RequireAll("Midair Clap", new[] { "Boogie Woogie" });
            PathGate.RequireAll("Bird Strike", new[] { "Black Bird" });
            PathGate.RequireAll("Lucky Streak", new[] { "Miracle" });
            PathGate.RequireAll("Unblinking", new[] { "Ranta's Gaze" });
            PathGate.RequireAll("Granite Blast", new[] { "Energy Discharge" });
            PathGate.RequireAll("100,000 Kiloton Nuke", new[] { "Energy Discharge" });
            PathGate.RequireAll("Blue", new[] { "Infinity" });
            PathGate.RequireAll("Red", new[] { "Infinity" });
            PathGate.RequireAll("Hollow Purple", new[] { "Blue", "Red" });
            // Unlike RequireAll, this takes two lists: "Infinity" and the pair "Blue" and "Red".
            PathGate.Require("Unlimited Void", new[] { "Infinity" }, new[] { "Blue", "Red" });
            PathGate.RequireAll("24 Frames", new[] { "Projection Sorcery" });
            PathGate.RequireAll("Black Flash", new[] { "Divergent Fist" });
            PathGate.RequireAll("Resonance", new[] { "Straw Doll" });
            PathGate.RequireAll("Nue", new[] { "Ten Shadows" });
            PathGate.RequireAll("Chimera Garden", new[] { "Ten Shadows" });
            PathGate.RequireAll("Moon Palace", new[] { "Projection Sorcery" });
            PathGate.RequireAll("Thousand-Mile Chain", new[] { "Inverted Spear" });

            // Group limits take a maximum count and a title group from Names: two techniques, one
            // domain and one gun replacer.
            PathGate.LimitGroup(2, Names.Techniques);
            PathGate.LimitGroup(1, Names.Domains);
            PathGate.LimitGroup(1, Names.GunReplacers);
            // Keeps "Heavenly Restriction" apart from the technique group.
            PathGate.Exclude("Heavenly Restriction", Names.Techniques);
        }
    }
}
