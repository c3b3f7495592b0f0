/*
 * Runs a trial domain. When the field goes live, the caster's client picks the accused: affectable
 * players inside the cast mask and not protected by DomainCounters.Basket. It sends them as a
 * bitmask through RPCA_Trial, which stores the mask and silences each accused on every client.
 * Once the field's age reaches TrialEnd, Live rolls one verdict per accused on the caster's client
 * and broadcasts RPCA_Verdict. If no verdict is guilty, RPCA_Acquitted refunds the caster.
 * DrawWorld animates the judge figure, or the scales if that figure could not be made, along with
 * the gavel.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Guilt scales that judge nearby enemies when the law is
    ///      declared: each accused is silenced for the trial, then pronounced
    ///      guilty (chance = base + evidence of damage they dealt the caster)
    ///      or acquitted (caster refunded). A guilty verdict confiscates
    ///      their prepared effects and silences them; the sword variant also
    ///      sentences them to death.</summary>
    public class SentencingField : DomainField
    {
        /// <summary>
        /// Bit 0 of the variant selects the sword form, whose guilty verdicts are death penalties.
        /// </summary>
        private bool sword;
        /// <summary>
        /// Ensures the verdict is pronounced only once per field.
        /// </summary>
        private bool decided;
        /// <summary>
        /// Starts far in the past, so the gavel does not swing when the field opens.
        /// </summary>
        private float gavelHit = -10f;
        /// <summary>
        /// Bit n is set for player ID n.
        /// </summary>
        private int accused;             // bitmask of accused player IDs
        private SpriteRenderer scales;
        private SpriteRenderer gavel;
        private Shiki.ShikiFigure judge;

        protected override Color Tint { get { return DomainEffect.CourtAmber; } }

        protected override string NameSprite { get { return "dn_sentencing"; } }

        protected override string OpenSound { get { return "gavel"; } }

        protected override void Configure(float size, float duration, int variant)
        {
            sword = (variant & 1) != 0;
        }

        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.08f, 0.05f, 0.02f, 0.62f), 2, 1f, 0f, 0f);
            AddDisc(Fx.Sprite("dw_sentencing", 0.5f, 0.5f), new Color(1f, 0.95f, 0.85f, 0.7f), 3, 1f, 0f, 0f);
            // If the figure cannot be created, the scales sprite stands in for it.
            judge = Shiki.ShikiFigure.Create("judgeman", null, 5, transform);
            if (judge != null)
            {
                judge.Play("idle", 0f, true);
            }
            else
            {
                scales = Own("JJK_TrialScales",
                    Fx.Sprite("dm_scales", 0.5f, 0.5f) ?? Visuals.GlowSprite, DomainEffect.CourtAmber, 5);
            }
            gavel = Own("JJK_TrialGavel",
                Fx.Sprite("dm_gavel", 0.5f, 0.5f) ?? Visuals.GlowSprite,
                new Color(0.95f, 0.85f, 0.65f, 1f), 9);
        }

        private float TrialEnd
        {
            // Measured in field age. For example, a sure-hit delay of 0.5 and a trial length of 3
            // give 0.35 + 3 = 3.35 s.
            get { return Mathf.Min(0.35f, Plugin.DomainSureHitDelay.Value) + Mathf.Max(0.2f, Plugin.TrialLength.Value); }
        }

        protected override void DrawWorld(float k, float dt)
        {
            float alpha = Fade;
            if (judge != null)
            {
                // Returns the judge to idle once the verdict animation finishes.
                if (judge.Playing == "verdict" && judge.Done)
                {
                    judge.Play("idle", 0.4f, false);
                }
                judge.Place(new Vector2(center.x - radius * 0.1f * k, center.y + radius * 0.36f * k),
                    1f, Mathf.Max(0.001f, radius * 0.115f * k), 0f);
                judge.Opacity = 0.75f * alpha;
                judge.Tick(dt);
            }
            else if (scales != null)
            {
                scales.transform.position = new Vector3(center.x, center.y + radius * 0.5f * k, 0f);
                float s = radius * 0.32f * k;
                scales.transform.localScale = new Vector3(s, s, 1f);
                // The scales sway up to 9 degrees during the trial and 2 degrees after the
                // verdict.
                scales.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(age * 2.5f) * (decided ? 2f : 9f));
                scales.color = new Color(1f, 0.85f, 0.5f, 0.75f * alpha);
            }
            if (gavel != null)
            {
                float since = age - gavelHit;
                // The gavel swings down along a sine curve over 0.25 s, reaching 40 degrees at
                // 0.125 s.
                float drop = since < 0.25f ? Mathf.Sin(since / 0.25f * Mathf.PI) * 40f : 0f;
                gavel.transform.position = new Vector3(center.x + radius * 0.3f * k, center.y + radius * 0.3f * k, 0f);
                float s = radius * 0.16f * k;
                gavel.transform.localScale = new Vector3(s, s, 1f);
                gavel.transform.rotation = Quaternion.Euler(0f, 0f, 20f - drop);
                gavel.color = new Color(0.95f, 0.85f, 0.65f, alpha);
            }
        }

        protected override void OnLive()
        {
            // Sound and animation run on every client, but only the caster's client chooses the
            // accused.
            gavelHit = age;
            if (judge != null)
            {
                judge.Play("trial", 0.3f, false);
            }
            Sfx.Play("gavel", 1f, 1f);
            if (!CasterClient)
            {
                return;
            }
            int mask = 0;
            if (PlayerManager.instance != null)
            {
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (InMask(p, castMask) && SureHit.Affectable(caster, p) && !DomainCounters.Basket(p))
                    {
                        // RPCA_Trial and InMask read this mask, and RPCA_Trial ignores IDs outside
                        // 0 to 30.
                        mask |= 1 << p.playerID;
                    }
                }
            }
            float seconds = Mathf.Max(0.2f, Plugin.TrialLength.Value);
            RPCA_Trial(casterID, mask, seconds);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(SentencingField), nameof(RPCA_Trial),
                    casterID, mask, seconds);
            }
        }

        [UnboundRPC]
        public static void RPCA_Trial(int casterID, int mask, float seconds)
        {
            // The mask is stored only if this client has the field, but the silences below are
            // applied regardless.
            SentencingField f = Find<SentencingField>(casterID);
            if (f != null)
            {
                f.accused = mask;
            }
            if (PlayerManager.instance == null)
            {
                return;
            }
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null || p.data == null || p.data.dead || p.playerID < 0 || p.playerID > 30
                    || (mask & (1 << p.playerID)) == 0)
                {
                    continue;
                }
                // Trial silence is scaled by the holder's factor. For example, 3 s at a factor of
                // 0.5 gives 1.5 s, and 0.05 s or less is skipped.
                float held = seconds * DomainCounters.HoldFactor(p);
                if (held > 0.05f)
                {
                    Silence(p, held);
                }
                if (BodyVisibility.Visible(p))
                {
                    FxPopup.Show(p.transform.position + Vector3.up * 1.8f, "txt_trial", 3.2f,
                        DomainEffect.CourtAmber, Mathf.Max(0.6f, seconds), 0.4f);
                }
            }
            if (Once.First("trial"))
            {
                Plugin.Log?.LogInfo("Deadly Sentencing: first trial (caster " + casterID
                                    + ", accused mask " + mask + ").");
            }
        }

        internal static void Silence(Player p, float seconds)
        {
            // Any exception from the silence handler is caught and logged once, so a trial or
            // verdict never aborts here.
            try
            {
                if (p.data.silenceHandler != null)
                {
                    p.data.silenceHandler.RPCA_AddSilence(seconds);
                }
            }
            catch (System.Exception ex)
            {
                if (Once.First("silencewarn"))
                {
                    Plugin.Log?.LogWarning("Silence failed: " + ex.Message);
                }
            }
        }

        protected override void Live(float dt)
        {
            // Runs once, at the first Live call after the age reaches TrialEnd.
            if (decided || age < TrialEnd)
            {
                return;
            }
            decided = true;
            gavelHit = age;
            if (judge != null)
            {
                judge.Play("verdict", 0.05f, true);
            }
            if (!CasterClient)
            {
                return;
            }
            bool any = false;
            foreach (Player p in PlayerManager.instance.players)
            {
                // Accused players who are no longer affectable get no verdict at all.
                if (!InMask(p, accused) || !SureHit.Affectable(caster, p))
                {
                    continue;
                }
                // Evidence.Against(caster, p) is the damage p has dealt the caster. For example, a
                // base of 0.3 plus 0.01 times 40 damage gives 0.7, and the chance is held between
                // 0 and 0.95.
                float chance = Mathf.Clamp(Plugin.TrialGuiltyBase.Value
                                           + Mathf.Max(0f, Plugin.TrialEvidence.Value)
                                           * Evidence.Against(caster, p), 0f, 0.95f);
                // Verdict codes: 0 is not guilty, 1 is confiscation, and 2 is the death penalty of
                // the sword form.
                int verdict = UnityEngine.Random.value < chance ? (sword ? 2 : 1) : 0;
                any |= verdict > 0;
                RPCA_Verdict(casterID, p.playerID, verdict);
                if (Players.Networked)
                {
                    NetworkingManager.RPC_Others(typeof(SentencingField), nameof(RPCA_Verdict),
                        casterID, p.playerID, verdict);
                }
            }
            // The caster is refunded only when someone was accused and nobody received a guilty
            // verdict.
            if (!any && accused != 0)
            {
                RPCA_Acquitted(casterID);
                if (Players.Networked)
                {
                    NetworkingManager.RPC_Others(typeof(SentencingField), nameof(RPCA_Acquitted), casterID);
                }
            }
        }

        [UnboundRPC]
        public static void RPCA_Verdict(int casterID, int targetID, int verdict)
        {
            Player c = Players.ById(casterID);
            Player p = Players.ById(targetID);
            // Skips the verdict if the caster is unknown or the target is missing or dead.
            if (c == null || p == null || p.data == null || p.data.dead)
            {
                return;
            }
            Sfx.Play("gavel", 0.9f, verdict > 0 ? 0.85f : 1.2f);
            Vector3 head = p.transform.position + Vector3.up * 2f;
            if (verdict == 0)
            {
                FxPopup.Show(head, "txt_notguilty", 4f, new Color(0.85f, 0.95f, 1f, 1f), 1.4f, 0.8f);
                return;
            }
            // Confiscation lasts the configured time times the hold factor, but never less than
            // half of that time. Silence applies only when the factor is above 0.
            float held = DomainCounters.HoldFactor(p);
            Nullify.RPCA_Nullify(p.playerID, Mathf.Max(0f, Plugin.TrialConfiscate.Value) * Mathf.Max(0.5f, held));
            if (held > 0f)
            {
                Silence(p, Mathf.Max(0f, Plugin.TrialSilence.Value) * held);
            }
            FxPopup.Show(head, verdict == 2 ? "txt_deathpenalty" : "txt_confiscation", 5f,
                verdict == 2 ? new Color(1f, 0.35f, 0.3f, 1f) : DomainEffect.CourtAmber, 1.6f, 0.8f);
            if (BodyVisibility.Visible(p))
            {
                Fx.Flash(p.transform.position, 4f, new Color(1f, 0.85f, 0.5f, 0.9f), 0.25f);
                Fx.Ring(p.transform.position, 0.4f, 5f, DomainEffect.CourtAmber, 0.35f);
            }
            // Sentences the target with the caster as judge. This is what ExecutionerSwordEffect
            // checks for its double cut and bullet bonus.
            if (verdict == 2)
            {
                DeathPenalty.Sentence(c, p, Plugin.TrialDeathSeconds.Value);
                SwordOverFx.Show(p, Plugin.TrialDeathSeconds.Value);
            }
            if (Once.First("verdict"))
            {
                Plugin.Log?.LogInfo("Deadly Sentencing: first guilty verdict ("
                                    + (verdict == 2 ? "death penalty" : "confiscation") + " on player " + targetID + ").");
            }
        }

        [UnboundRPC]
        public static void RPCA_Acquitted(int casterID)
        {
            DomainEffect.Refund(Players.ById(casterID), Plugin.TrialAcquitRefund.Value);
        }

        /// <summary>
        /// Nothing happens per tick: this field acts only through OnLive and Live.
        /// </summary>
        internal override void OnTick(Player p, int variant, bool countered)
        {
        }
    }
}
