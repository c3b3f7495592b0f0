/*
 * Blocking lashes a tongue at the nearest enemy in range, but only on the owner's client and only
 * when no TongueThunderEffect is present. If the enemy is not blocking, it is damaged and launched
 * toward where the caster stood at the block. The outcome is then broadcast by RPC. Each client
 * spawns a ToadTongueFx that animates the mouth and tongue for 0.55 s. It uses an animated figure
 * when one loads and falls back to a plain sprite otherwise. The tongue extends, holds, then
 * retracts, and a miss never extends fully.
 */
using UnityEngine;
using UnboundLib.Networking;

using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits;

/// <summary>
/// TOAD: a block lashes a sticky tongue at the nearest enemy in range — unless
/// they are blocking, it damages them and pulls them toward where you blocked.
/// A frog mouth opens where you blocked, the tongue lashes out and snaps back.
/// </summary>
public class ToadEffect : JJKCards.Core.Technique
{
    /// <summary>
    /// Cached in Awake, subscribed in Start and unsubscribed in OnDestroy, so the handler never
    /// outlives this component.
    /// </summary>
    private Block block;

    protected override void Awake()
    {
        base.Awake();
        block = data != null ? data.block : null;
    }

    private void Start()
    {
        if (block != null)
        {
            block.BlockAction += OnBlock;
        }
    }

    private void OnDestroy()
    {
        if (block != null)
        {
            block.BlockAction -= OnBlock;
        }
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
        if (!IsLocal || !Alive || Nullified)
        {
            return;
        }
        // When TongueThunderEffect is present it handles the block, and this one does nothing, not
        // even visuals.
        if (GetComponent<TongueThunderEffect>() != null)  // the thunder tongue takes over this block
        {
            return;
        }
        // The caster's position at block time; the pull aims at this fixed point even if the
        // caster moves afterwards.
        Vector2 anchor = transform.position;
        // base range plus a flat bonus per extra copy, so more copies mean more reach
        int copies = Copies.Extra(player, "Toad");
        // Range has a floor of 1. Example: base 8 with 2 per extra copy and 2 extra copies gives
        // 12.
        float range = Mathf.Max(1f, Plugin.ToadRange.Value + Mathf.Max(0f, Plugin.ToadRangePerCopy.Value) * copies);
        Player target = TenShadowsEffect.NearestEnemy(player, anchor, range, true, false, null);
        // No enemy in range means no damage, no visuals and no RPC.
        if (target == null)
        {
            return;
        }
        // A blocking target takes no damage or pull, but still sees the tongue, sent with hit set
        // to false.
        bool wasBlocking = target.data.block != null && target.data.block.IsBlocking();
        if (!wasBlocking)
        {
            Vector2 pull = anchor - (Vector2)target.transform.position;
            float dist = pull.magnitude;
            // If the target sits within 0.01 of the anchor, straight up is used instead of
            // dividing by a near-zero length.
            Vector2 pullDir = dist > 0.01f ? pull / dist : Vector2.up;
            HitPlayer(target, pullDir,
                Mathf.Max(0f, Plugin.ToadDamage.Value + Mathf.Max(0f, Plugin.ToadDamagePerCopy.Value) * copies),
                0f, 0.35f);
            // pull toward the block: at least 8, scaled by distance, capped (heavenly restriction still resists)
            float speed = Mathf.Clamp(Plugin.ToadPullPerUnit.Value * dist, 8f, Mathf.Max(8f, Plugin.ToadPullMax.Value));
            if (HeavenlyRestrictionEffect.Has(target))
            {
                // Example: a resistance of 0.4 keeps 60% of the speed, and a resistance of 1 or
                // more cancels the pull.
                speed *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
            }
            // The small upward bias makes the pull arc. A pull direction of (1, 0) becomes roughly
            // (0.963, 0.270).
            Launch.Send(target, (pullDir + Vector2.up * 0.28f).normalized * speed, 0.4f, false);
        }
        if (Once.First("toad")) { Plugin.Log?.LogInfo($"Toad: first tongue (player {target.playerID}, blocked {wasBlocking})."); }
        // hit is the inverse of blocking and only changes how far the tongue reaches.
        RPCA_Toad(player.playerID, target.playerID, !wasBlocking);
        if (Players.Networked)
        {
            UnboundLib.NetworkingManager.RPC_Others(typeof(ToadEffect), nameof(RPCA_Toad), player.playerID, target.playerID, !wasBlocking);
        }
    }

    [UnboundRPC]
    public static void RPCA_Toad(int casterID, int targetID, bool hit)
    {
        Player caster = Players.ById(casterID);
        Player target = Players.ById(targetID);
        // The caster must be alive because the effect is drawn from their body; the target only
        // has to exist.
        if (caster == null || caster.data == null || caster.data.dead || target == null)
        {
            return;
        }
        Sfx.Play("croak", 0.9f, UnityEngine.Random.Range(0.94f, 1.08f));
        ToadTongueFx.Spawn(caster, target, hit);
    }

    internal static readonly Color TongueColor = new Color(1f, 0.46f, 0.58f, 1f);
}

/// <summary>
/// The toad read: a frog mouth opens right where you blocked, and a sticky
/// pink tongue lashes out, latches, and snaps back (or just reaches, on a
/// whiff). Pure eye candy, lives and dies on its own.
/// </summary>
public class ToadTongueFx : MonoBehaviour
{
    /// <summary>
    /// Timeline: the tongue extends over 0–0.14 s, holds until 0.26 s and retracts over the next
    /// 0.24 s. It then stays hidden for 0.05 s before Life ends.
    /// </summary>
    private const float Life = 0.55f;
    private const float Reach = 0.14f;   // seconds to full extension
    private const float Hold = 0.26f;    // when it starts pulling back

    private Player caster;
    private Player target;
    private bool hit;
    private float age;
    /// <summary>
    /// +1 when the target is level with or right of the caster, otherwise -1. It mirrors the mouth
    /// offset and the sprite.
    /// </summary>
    private int side;
    /// <summary>
    /// Stays -1 without a figure or a "mouth" anchor, and Apply then uses a fixed offset.
    /// </summary>
    private int mouthAnchor = -1;
    private SpriteRenderer toad, tongue, core, tip;
    private JJKCards.Shiki.ShikiFigure fig;

    internal static void Spawn(Player caster, Player target, bool hit)
    {
        var go = new GameObject("JJK_ToadTongue");
        var fx = go.AddComponent<ToadTongueFx>();
        fx.caster = caster;
        fx.target = target;
        fx.hit = hit;
        // The facing is fixed at spawn, even if the players cross sides during the lash.
        fx.side = target.transform.position.x >= caster.transform.position.x ? 1 : -1;
        fx.fig = Shiki.ShikiFigure.Create("toad", null, 20, go.transform);
        if (fx.fig != null)
        {
            fx.fig.Play("lash", 0f, restart: true);
            fx.mouthAnchor = fx.fig.D.AnchorIndex("mouth");
        }
        else
        {
            Sprite art = Fx.Sprite("toad", 0.5f, 0.5f);
            // Without toad art, the glow sprite is tinted dark instead of left white.
            fx.toad = Fx.MakeSprite("JJK_Toad", art ?? Visuals.GlowSprite, (art != null) ? Color.white : new Color(0.12f, 0.08f, 0.2f, 0.95f), 20, go.transform);
        }
        fx.tongue = Fx.MakeSprite("JJK_ToadTongueBody", Fx.SolidBeamSprite, ToadEffect.TongueColor, 19, go.transform);
        fx.core = Fx.MakeSprite("JJK_ToadTongueCore", Fx.SolidBeamSprite, new Color(1f, 0.78f, 0.84f, 1f), 19, go.transform);
        fx.tip = Fx.MakeSprite("JJK_ToadTongueTip", Visuals.DotSprite, ToadEffect.TongueColor, 20, go.transform);
        if (BodyVisibility.Visible(caster))
        {
            Fx.Flash((Vector2)caster.transform.position + new Vector2(fx.side * 0.7f, -0.4f), 1.6f,
                new Color(0.1f, 0.05f, 0.18f, 0.8f), 0.22f);
        }
        // Positions everything at once, so the first rendered frame is not at the world origin.
        fx.Apply(0f);
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Losing the caster ends the effect, while losing the target only redirects the tongue.
        if (age >= Life || caster == null)
        {
            Destroy(gameObject);
            return;
        }
        Apply(Time.deltaTime);
    }

    private void Apply(float dt)
    {
        // While the caster is hidden everything is hidden, though the figure still advances, so
        // the animation stays in step.
        bool shown = caster != null && BodyVisibility.Visible(caster);
        if (fig != null)
        {
            fig.SetShown(shown);
            fig.Advance(dt);
        }
        else
        {
            toad.enabled = shown;
        }
        tongue.enabled = core.enabled = tip.enabled = shown;
        if (!shown)
        {
            return;
        }

        float r = Players.Radius(caster);
        // Example: with r = 1 and side -1, the mouth sits at offset (-1.45, -0.55) from the
        // caster.
        Vector2 mouth = (Vector2)caster.transform.position + new Vector2(side * (r + 0.45f), -r * 0.55f);
        // Grows over the first 0.08 s and fades over the last 0.15 s, with scale going from 0.5 to
        // 1.25.
        float grow = Mathf.Clamp01(age / 0.08f);
        float fade = Mathf.Clamp01((Life - age) / 0.15f);
        float scale = 1.25f * Mathf.Lerp(0.4f, 1f, grow);
        if (fig != null)
        {
            fig.Place(mouth, side, 1f, 0f);
            fig.Opacity = fade;
            fig.Render();
            // The tongue root moves to the figure's mouth anchor when it has one.
            mouth = mouthAnchor >= 0 ? fig.AnchorWorld(mouthAnchor)
                : mouth + new Vector2(side * 0.55f * scale / 1.25f, 0.05f);
        }
        else
        {
            toad.transform.position = new Vector3(mouth.x, mouth.y, 0f);
            toad.transform.localScale = new Vector3(scale * side, scale, 1f);
            Color c = toad.color;
            c.a = fade;
            toad.color = c;
            // Same fixed offset as the figure fallback. At full scale it is 0.55 toward the target
            // and 0.05 up.
            mouth += new Vector2(side * 0.55f * scale / 1.25f, 0.05f);
        }

        // the reach point: the struck player's body, or a straight shot if they're gone
        Vector2 hitPoint = (target != null && target.gameObject.activeInHierarchy)
            ? (Vector2)target.transform.position
            : mouth + new Vector2(side * 3f, 0f);
        float len;
        if (age < Reach)
        {
            len = age / Reach;
        }
        else if (age < Hold)
        {
            len = 1f;
        }
        else
        {
            // Example: at age 0.38 the length is 1 − 0.12 / 0.24 = 0.5.
            len = 1f - Mathf.Clamp01((age - Hold) / 0.24000002f);
        }
        if (!hit)
        {
            // After the reach phase a miss is scaled to 80%, so it snaps short and retracts from
            // there.
            len *= age < Reach ? 1f : 0.8f;  // a whiff never really sticks
        }
        len = Mathf.Clamp01(len);
        Vector2 end = Vector2.Lerp(mouth, hitPoint, len);
        // Tongue sprites stay off while the tongue is shorter than 0.1 units, which avoids
        // stretching a zero-length beam.
        bool draw = (end - mouth).sqrMagnitude > 0.01f;
        tongue.enabled = core.enabled = tip.enabled = draw;
        if (!draw)
        {
            return;
        }
        // The outer body is 0.2 wide and the inner core 0.07, both stretched along the same line.
        Fx.Stretch(tongue, mouth, end, 0.2f);
        Fx.Stretch(core, mouth, end, 0.07f);
        tip.transform.position = new Vector3(end.x, end.y, 0f);
        tip.transform.localScale = new Vector3(0.42f, 0.42f, 1f);
    }
}
