using UnityEngine;

namespace JJKCards.Core
{
    /// <summary>An ability released by holding and letting go.</summary>
    public interface IChargeAbility
    {
        /// <summary>
        /// Nothing here ties MinHold to ChargeReady; each implementer sets both on its own.
        /// </summary>
        float MinHold { get; }
        bool ChargeReady { get; }
        Color ChargeColor { get; }
        void ReleaseCharge(float held, Vector2 aim);
    }

    /// <summary>An ability that takes the place of the gun.</summary>
    public interface IGunReplacer
    {
        bool ReplacesGun { get; }
    }

    internal interface IPointReset
    {
        void ResetPoint();
    }
}
