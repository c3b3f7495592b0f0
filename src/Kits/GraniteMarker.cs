using UE = UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Marks a player who holds Granite Blast: the discharge beam reads
    /// <c>Copies.Of(player, "Granite Blast")</c> for a wider, stronger beam. Does nothing on its own.
    /// </summary>
    public class GraniteMarker : UE.MonoBehaviour
    {
    }
}
