using UnityEngine;
using UnboundLib.Networking;

using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits;

/// <summary>
/// BOOGIE WOOGIE: a block swaps places with the player nearest your aim,
/// enemies preferred. No target nearby → a gold applause burst around you as
/// the consolation. 530,000 IQ widens the reach and leaves an enemy dazed;
/// midair clap also does the swap from an air jump (needs this card too).
/// </summary>
public class BoogieWoogieEffect : JJKCards.Core.Technique
{
    /// <summary>
    /// Both hooks stay null when data is missing, and every subscribe and unsubscribe below checks
    /// for that.
    /// </summary>
    private Block block;
    private PlayerJump jump;
    private float clapReadyAt;

    internal bool HasIQ => GetComponent<JJKCards.Kits.IQMarker>() != null;
    internal bool HasClap => GetComponent<JJKCards.Kits.MidairClapMarker>() != null;

    protected override void Awake()
    {
        base.Awake();
        block = data != null ? data.block : null;
        jump = data != null ? data.jump : null;
    }

    private void Start()
    {
        if (block != null)
        {
            // Subscribed in Start and removed in OnDestroy, so a destroyed effect never receives a
            // block.
            block.BlockAction += OnBlock;
        }
        if (jump != null)
        {
            jump.JumpAction += OnJump;
        }
    }

    private void OnDestroy()
    {
        if (block != null)
        {
            block.BlockAction -= OnBlock;
        }
        if (jump != null)
        {
            jump.JumpAction -= OnJump;
        }
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
        if (!IsLocal || !Alive || Nullified)
        {
            return;
        }
        TrySwap(AimOwner());
    }

    // only a jump well away from the ground and from a wall grab counts as an air jump
    private void OnJump()
    {
        if (!IsLocal || !Alive || Nullified || !HasClap)
        {
            return;
        }
        if (data.isGrounded || data.sinceGrounded < 0.12f || data.sinceWallGrab < 0.15f)
        {
            return;
        }
        if (Time.time < clapReadyAt)
        {
            return;
        }
        // The cooldown starts before the search, so an air jump that finds no target and only
        // claps still spends it.
        clapReadyAt = Time.time + Plugin.ClapCooldown.Value;
        TrySwap(AimOwner());
    }

    private void TrySwap(Vector2 aim)
    {
        // Negative per-copy settings count as zero. With range 10, per copy 0.25 and 2 extra
        // copies this gives 10 × 1.5 = 15. With IQ at ×1.5 and no extra IQ copies it becomes 22.5.
        float range = Plugin.SwapRange.Value
            * (1f + Mathf.Max(0f, Plugin.SwapRangePerCopy.Value) * Copies.Extra(player, "Boogie Woogie"))
            * (HasIQ ? Plugin.IQRangeMultiplier.Value + Mathf.Max(0f, Plugin.IQRangePerCopy.Value) * Copies.Extra(player, "530,000 IQ") : 1f);
        Player best = null;
        // lower score = better: closer to the aimed line and nearer, teammates penalised.
        float bestScore = float.MaxValue;
        Vector2 origin = (Vector2)transform.position;
        if (PlayerManager.instance != null)
        {
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null || p == player || p.data == null || p.data.dead)
                {
                    continue;
                }
                Vector2 delta = (Vector2)p.transform.position - origin;
                float d = delta.magnitude;
                // A player almost on top of you is skipped, because swapping with them would
                // barely move either of you.
                if (d > range || d < 0.1f)
                {
                    continue;
                }
                float ang = Vector2.Angle(aim, delta);
                // Players outside the 60° aim cone still count when they are within 5 units, so
                // someone right beside you can be picked whatever the aim.
                if (ang > 60f && d > 5f)
                {
                    continue;
                }
                // An enemy at 45° and 4 units scores 45 + 8 = 53. A teammate at 10° and 3 units
                // scores 10 + 6 + 30 = 46, so that teammate still wins. On a tie the player found
                // first is kept.
                float score = ang + d * 2f + (p.teamID == player.teamID ? 30f : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
        }
        if (best == null)
        {
            // Called here directly and sent with RPC_Others, so every client plays the clap once.
            RPCA_Clap(player.playerID, origin.x, origin.y);
            if (Players.Networked)
            {
                UnboundLib.NetworkingManager.RPC_Others(typeof(BoogieWoogieEffect), nameof(RPCA_Clap), player.playerID, origin.x, origin.y);
            }
            return;
        }
        // Read before the swap so both ends use the positions from this moment.
        Vector2 bPos = (Vector2)best.transform.position;
        // disorient only onto a proper enemy, and only if the card provides any
        float disorient = (HasIQ && best.teamID != player.teamID)
            ? Mathf.Min(1.5f, Plugin.IQDisorient.Value + Mathf.Max(0f, Plugin.IQDazePerCopy.Value) * Copies.Extra(player, "530,000 IQ"))
            : 0f;
        // Both positions travel in the call, so every client warps the pair to the same spots
        // whatever its own copies show.
        RPCA_Swap(player.playerID, best.playerID, origin.x, origin.y, bPos.x, bPos.y, disorient);
        if (Players.Networked)
        {
            UnboundLib.NetworkingManager.RPC_Others(typeof(BoogieWoogieEffect), nameof(RPCA_Swap), player.playerID, best.playerID, origin.x, origin.y, bPos.x, bPos.y, disorient);
        }
        // Only an enemy swap triggers these hooks, and only on the local client.
        if (best.teamID != player.teamID)
        {
            WhatsYourTypeEffect.OnSwap(player, best);
        }
        if (best.teamID != player.teamID)
        {
            UnisonEffect.OnSwap(player, best);
        }
    }

    [UnboundRPC]
    public static void RPCA_Clap(int playerID, float x, float y)
    {
        // playerID is unused; the burst depends only on the position.
        Sfx.Play("clap", 0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
        Fx.Ring(new Vector2(x, y), 0.4f, 2.4f, ClapColor, 0.3f);
    }

    [UnboundRPC]
    public static void RPCA_Swap(int aID, int bID, float ax, float ay, float bx, float by, float disorient)
    {
        Player a = Players.ById(aID);
        Player b = Players.ById(bID);
        if (a == null || b == null)
        {
            return;
        }
        Vector2 aPos = new Vector2(ax, ay);
        Vector2 bPos = new Vector2(bx, by);
        Warp.MoveTo(a, bPos);
        Warp.MoveTo(b, aPos);
        Sfx.Play("clap", 1f, UnityEngine.Random.Range(0.95f, 1.05f));
        Sfx.Play("swap", 0.6f, 1f);
        Fx.Ring(aPos, 0.3f, 2.6f, ClapColor, 0.35f);
        Fx.Ring(bPos, 0.3f, 2.6f, ClapColor, 0.35f);
        Fx.Flash(aPos, 1.6f, new Color(1f, 0.85f, 0.5f, 0.8f), 0.18f);
        Fx.Flash(bPos, 1.6f, new Color(1f, 0.85f, 0.5f, 0.8f), 0.18f);
        GamefeelManager.GameFeel((bPos - aPos).normalized * 0.4f);
        if (disorient > 0f)
        {
            // b has just been moved to aPos, so the star is drawn above the dazed player.
            InputLock.Set(b, "boogie", disorient);
            Fx.Star(aPos + Vector2.up * 1.1f, 0.9f, new Color(1f, 0.9f, 0.4f, 1f), disorient + 0.1f);
        }
    }

    private static readonly Color ClapColor = new Color(1f, 0.72f, 0.3f, 1f);
}

/// <summary>The 530,000 IQ marker: boogie woogie reaches farther and leaves the
/// enemy dazed.</summary>
public class IQMarker : MonoBehaviour
{
}

/// <summary>
/// The midair clap marker: an air jump also triggers a boogie woogie swap
/// (BoogieWoogieEffect's own jump hook does the swap, this is just the marker
/// it checks).
/// </summary>
public class MidairClapMarker : MonoBehaviour
{
}
