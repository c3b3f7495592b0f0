// Base of the tests: each test starts a new match in the example host (plug-in loaded once per run).
using UnityEngine;

public abstract class MatchTest
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts in a fresh match with host
    /// echo turned off.
    /// </summary>
    protected MatchTest() { Host.Echo = false; Host.NewMatch(); }
    protected static Player P1 => Host.P(1);
    protected static Player P2 => Host.P(2);
    protected static void Do(params string[] lines) { foreach (var l in lines) Host.Run(l); }
    protected static float HP(Player p) => p.data.health;
    protected static Vector2 Pos(Player p) => p.transform.position;
}
