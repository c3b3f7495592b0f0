using UE = UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Marks a bullet as Empowered, with the effect that fired it and whether it has been spent.</summary>
    public class EmpowerTag : UE.MonoBehaviour
    {
        internal EmpoweredShot Effect;
        /// <summary>
        /// Defaults to false, so a freshly added tag starts unspent.
        /// </summary>
        internal bool Spent;
    }
}
