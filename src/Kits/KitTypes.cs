using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>The domains a domain card can expand.</summary>
    public enum DomainKind
    {
        /// <summary>
        /// Values are fixed explicitly, so add new kinds after Womb and leave existing numbers
        /// alone, keeping any stored or cast int meaning the same.
        /// </summary>
        Kiloton = 0,
        Shrine = 1,
        Void = 2,
        Garden = 3,
        MoonPalace = 4,
        Perfection = 5,
        Coffin = 6,
        Skandha = 7,
        Gamble = 8,
        Sentencing = 9,
        MutualLove = 10,
        Womb = 11,
    }

    /// <summary>Receives a bullet hit on a player.</summary>
    public interface IBulletHit
    {
        void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point);
    }

    /// <summary>Prepares a freshly fired bullet.</summary>
    public interface IBulletSetup
    {
        void OnBulletSetup(GameObject bullet, bool ownerCopy);
    }
}
