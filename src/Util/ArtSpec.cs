using System.Collections.Generic;

namespace JJKCards.Util
{
    internal static partial class ArtSpec
    {
        internal static readonly Dictionary<string, Layer[]> Cards = new Dictionary<string, Layer[]>();
    }
}
