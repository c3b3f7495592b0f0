/*
 * Two carve filter modes, All and ThinOnly, with fixed integer values.
 */
namespace JJKCards.Terrain
{
    public enum CarveFilter
    {
        All = 0,
        ThinOnly = 1,
    }
}
