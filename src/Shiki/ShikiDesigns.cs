using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JJKCards.Shiki
{
    internal static class ShikiDesigns
    {
        internal static int Count { get { Ensure(); return byKey.Count; } }

        private static Dictionary<string, ShikiDesign> byKey;

        // Instances are discovered as the [ShikiDesign] types in this assembly. A design that
        // fails to construct logs a warning and is skipped.
        private static void Ensure()
        {
            // The table is built once, on first use from Count, Get or anything that calls them,
            // and is reused even if no design loaded.
            if (byKey != null) return;
            byKey = new Dictionary<string, ShikiDesign>();
            Type[] types;
            try { types = typeof(ShikiDesign).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type t in types)
            {
                if (t == null || t.IsAbstract || !typeof(ShikiDesign).IsAssignableFrom(t)
                    || t.GetCustomAttributes(typeof(ShikiDesignAttribute), inherit: false).Length == 0)
                    continue;
                try
                {
                    // Passing true allows designs with non-public parameterless constructors.
                    var d = (ShikiDesign)Activator.CreateInstance(t, true);
                    // The first design seen for a key wins and later duplicates are dropped
                    // without a log, so which one wins depends on the order GetTypes returns.
                    if (!byKey.ContainsKey(d.Key)) byKey[d.Key] = d;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning($"[SHIKI] design {t.Name} failed to load: {e.Message}");
                }
            }
            Plugin.Log?.LogInfo($"[SHIKI] Shikigami figures: {byKey.Count} designs.");
        }

        internal static ShikiDesign Get(string key)
        {
            Ensure();
            // A null key returns null here, because Dictionary.TryGetValue throws on a null key.
            return key != null && byKey.TryGetValue(key, out ShikiDesign d) ? d : null;
        }

        /// <summary>An embedded PNG atlas as a trilinear, mipmapped texture. Null on any
        /// failure, which the caller treats as "keep the card's old sprite".</summary>
        internal static Texture2D LoadAtlas(string name)
        {
            // For example, name "x" looks for the embedded resource "JJKCards.Fx.x.png".
            string resource = "JJKCards.Fx." + name + ".png";
            try
            {
                using (System.IO.Stream s = typeof(ShikiDesigns).Assembly.GetManifestResourceStream(resource))
                {
                    if (s == null)
                    {
                        Plugin.Log?.LogWarning($"[SHIKI] Missing shikigami figure art '{resource}': that summon keeps its old sprite.");
                        return null;
                    }
                    byte[] bytes;
                    using (var ms = new System.IO.MemoryStream())
                    {
                        s.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                    // This is only a decode target. LoadImage resizes it to the image, and it has
                    // no mip chain, so the pixels are copied into a mipmapped texture below.
                    var tmp = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
                    if (!ImageConversion.LoadImage(tmp, bytes))
                    {
                        UnityEngine.Object.Destroy(tmp);
                        Plugin.Log?.LogWarning($"[SHIKI] Shikigami figure art '{resource}' could not be decoded.");
                        return null;
                    }
                    var tex = new Texture2D(tmp.width, tmp.height, TextureFormat.RGBA32, mipChain: true)
                    {
                        name = "JJK_" + name,
                    };
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Trilinear;
                    // Slightly sharper mip selection for downscaled figures.
                    tex.mipMapBias = -0.3f;
                    tex.SetPixels32(tmp.GetPixels32());
                    // Mips are generated from the copied pixels. After this the CPU copy is
                    // released, so GetPixels on the result no longer works.
                    tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                    UnityEngine.Object.Destroy(tmp);
                    return tex;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[SHIKI] Shikigami figure art '{resource}' failed: {e.Message}");
                return null;
            }
        }
    }

    // ================================================================== runtime

    internal sealed class ShikiFigure
    {
        /// <summary>Null when the design is unknown or its art is missing: callers keep
        /// the previous plain-sprite behaviour.</summary>
        internal static ShikiFigure Create(string key, string variant = null, int sortingOrder = 10,
                                           Transform parent = null)
        {
            ShikiDesign d = ShikiDesigns.Get(key);
            if (d == null)
            {
                if (Util.Once.First("shiki_nodesign_" + key))
                    Plugin.Log?.LogWarning($"[SHIKI] No shikigami design '{key}': the summon keeps its old sprite.");
                return null;
            }
            Sprite[] parts, glows;
            // This returns null without a log, unlike the unknown-design case.
            if (!d.TryGetSprites(variant, out parts, out glows)) return null;
            var f = new ShikiFigure(d, variant, parts, glows, sortingOrder);
            // Passing false keeps local values, so the figure starts at the parent's origin.
            if (parent != null) f.root.SetParent(parent, false);
            if (Util.Once.First("shiki_shown_" + key))
                Plugin.Log?.LogInfo($"[SHIKI] Shikigami figure '{key}' shown for the first time.");
            return f;
        }

        internal readonly ShikiDesign D;
        internal readonly ShikiPoser P;
        internal readonly GameObject Root;

        private readonly Transform root;
        private readonly SpriteRenderer[] parts, glows;
        private readonly UnityEngine.Rendering.SortingGroup group;    // null: individually sorted
        private Color glowColor;
        private float glowAlpha;
        private readonly float[] partAlpha;   // per-part opacity multiplier
        private int baseOrder;       // the sorting order the parts were built at
        private float alpha = 1f;   // figure-wide opacity multiplier
        private float fadeLen = 0.1f;
        private bool shown = true;

        private ShikiFigure(ShikiDesign design, string variant, Sprite[] partSprites,
                            Sprite[] glowSprites, int sortingOrder)
        {
            D = design;
            P = new ShikiPoser(design);
            int count = D.Count;
            Root = new GameObject("JJK_Shiki_" + D.Key);
            root = Root.transform;
            baseOrder = sortingOrder;
            // One SortingGroup on the Front layer so the figure sorts as a unit.
            // Guarded: if the component is unavailable, the explicit per-part
            // ordering below interleaves glows and parts instead.
            try
            {
                group = Root.AddComponent<UnityEngine.Rendering.SortingGroup>();
                if (group != null)
                {
                    group.sortingLayerName = "Front";
                    group.sortingOrder = sortingOrder;
                }
            }
            catch (Exception e)
            {
                group = null;
                if (Util.Once.First("shiki_sortinggroup"))
                    Plugin.Log?.LogWarning($"[SHIKI] SortingGroup unavailable, parts sort one by one: {e.Message}");
            }
            glowColor = D.GlowFor(variant);
            glowAlpha = D.GlowAlpha;
            parts = new SpriteRenderer[count];
            glows = new SpriteRenderer[count];
            partAlpha = new float[count];
            // Parts are built back to front in paint order.
            for (int k = 0; k < count; k++)
            {
                // D.Order[k] is the part drawn k-th, while the arrays are indexed by part. For
                // Order = {2,0,1}, part 2 gets order 1, part 0 gets 2 and part 1 gets 3. All glows
                // sit at 0, beneath every part.
                int i = D.Order[k];
                partAlpha[i] = 1f;
                if (glowSprites[i] != null)
                    glows[i] = Util.Visuals.MakeWorldSprite("JJK_ShikiGlow", root,
                                glowSprites[i], Color.clear, 0, 0);
                parts[i] = Util.Visuals.MakeWorldSprite("JJK_ShikiPart", root,
                              partSprites[i], Color.clear, 0, 1 + k);
            }
            // With a group, these inner orders are relative to the group. Without one, they must
            // be offset by the figure's own order.
            if (group == null) SetOrder(sortingOrder);          // wire the ordering once
        }

        /// <summary>
        /// Once Root is destroyed, Unity's overloaded comparison makes this false.
        /// </summary>
        internal bool Alive => Root != null;
        internal string Playing => P.Clip >= 0 ? D.Clips[P.Clip].Name : null;
        internal float ClipTime => P.Time;

        /// <summary>True when no clip plays or a one-shot clip has reached its end.</summary>
        internal bool Done
        {
            get
            {
                if (P.Clip < 0) return true;
                ShikiClipDef c = D.Clips[P.Clip];
                // The time of a one-shot clip is never wrapped, so it keeps growing past Length
                // and Done stays true.
                return !c.Loop && P.Time >= c.Length;
            }
        }

        internal void Play(string clip, float fade = 0.08f, bool restart = false)
        {
            Play(D.ClipIndex(clip), fade, restart);
        }
        internal void Play(int clip, float fade, bool restart)
        {
            // Asking for the clip already playing, without restart, keeps its current time.
            if (clip < 0 || (clip == P.Clip && !restart)) return;
            // Crossfade only from a clip that is already playing.
            if (fade > 0.001f && P.Clip >= 0)
            {
                P.Prev = P.Clip;            // hold the old clip through the crossfade
                P.PrevTime = P.Time;
                P.Blend = 0f;
                fadeLen = fade;
            }
            else
            {
                P.Prev = -1;
                P.Blend = 1f;
            }
            P.Clip = clip;
            P.Time = 0f;
        }

        internal void Advance(float dt)
        {
            if (dt <= 0f) return;
            P.Time += dt;
            if (P.Clip >= 0)
            {
                ShikiClipDef c = D.Clips[P.Clip];
                // A looping clip wraps by whole lengths. With Length 1.0 and Time 2.3, Time
                // becomes 0.3 even after a long frame.
                if (c.Loop && P.Time >= c.Length) P.Time -= c.Length * Mathf.Floor(P.Time / c.Length);
            }
            if (P.Prev < 0) return;
            P.PrevTime += dt;
            // With fadeLen 0.08 and dt 0.016, Blend rises 0.2 per frame, so the crossfade ends
            // after 5 frames and Prev is released.
            P.Blend += dt / Mathf.Max(0.001f, fadeLen);
            if (P.Blend >= 1f) { P.Blend = 1f; P.Prev = -1; }
        }

        /// <summary>Places the figure: metres, facing +1/-1, scale; angle in degrees.</summary>
        internal void Place(Vector2 pos, float facing, float scale, float angle = 0f)
        {
            if (root == null) return;
            root.position = new Vector3(pos.x, pos.y, 0f);
            root.rotation = Quaternion.Euler(0f, 0f, angle);
            // Facing mirrors through a negative x scale. Any negative value counts as -1, and zero
            // counts as +1.
            root.localScale = new Vector3(scale * (facing < 0 ? -1f : 1f), scale, 1f);
        }

        /// <summary>Like Place, but in the parent's local space.</summary>
        internal void PlaceLocal(Vector2 localPos, float facing, float scale, float angle = 0f)
        {
            if (root == null) return;
            root.localPosition = new Vector3(localPos.x, localPos.y, 0f);
            root.localRotation = Quaternion.Euler(0f, 0f, angle);
            root.localScale = new Vector3(scale * (facing < 0 ? -1f : 1f), scale, 1f);
        }

        /// <summary>Sets the clip time to `t` (clamped at 0) without advancing, and drops any
        /// crossfade.</summary>
        internal void Seek(float t)
        {
            P.Time = Mathf.Max(0f, t);
            P.Prev = -1;   // no crossfade: callers own the exact pose for the frame they ask for
            P.Blend = 1f;
        }

        /// <summary>Reparents the figure to the world without moving it visually.</summary>
        internal void Detach()
        {
            if (root != null && root.parent != null) root.SetParent(null, true);
        }

        // Figure-wide opacity multiplier: Render turns it into every renderer's colour alpha.
        internal float Opacity { get => alpha; set => alpha = Mathf.Clamp01(value); }

        /// <summary>Overrides the glow tint/strength.</summary>
        internal void SetGlow(Color color, float a)
        {
            glowColor = color;
            glowAlpha = a;
        }

        /// <summary>Restores the design's own glow (or a variant's, by suffix).</summary>
        internal void ResetGlow(string variant = null)
        {
            glowColor = D.GlowFor(variant);
            glowAlpha = D.GlowAlpha;
        }

        /// <summary>Sets one part's opacity multiplier by part name.</summary>
        internal void SetPartAlpha(string name, float a)
        {
            int i = D.IndexOf(name);
            if (i >= 0) partAlpha[i] = Mathf.Clamp01(a);
        }

        /// <summary>Sets the figure's drawing order and records it: with a SortingGroup the group
        /// is reordered, otherwise glows go to `order` and parts to order+1+k.</summary>
        internal void SetOrder(int order)
        {
            baseOrder = order;
            // With a group, only the group moves, and the parts keep their relative orders.
            if (group != null) { group.sortingOrder = order; return; }
            for (int k = 0; k < D.Count; k++)
            {
                int i = D.Order[k];
                if (glows[i] != null) glows[i].sortingOrder = order;
                if (parts[i] != null) parts[i].sortingOrder = order + 1 + k;
            }
        }
        internal int Order => baseOrder;

        /// <summary>Hides or shows the whole figure while keeping its state and pose.</summary>
        internal void SetShown(bool on)
        {
            // Deactivating Root also stops the Update of a ShikiRunner or ShikiDash on it, so
            // their timers pause while the figure is hidden.
            if (on == shown || Root == null) return;
            shown = on;
            Root.SetActive(on);
        }
        internal bool Shown => shown;

        /// <summary>Advances and renders one frame: the common per-frame driver.</summary>
        internal void Tick(float dt) { Advance(dt); Render(); }

        /// <summary>Applies the current pose to the renderers.</summary>
        internal void Render()
        {
            // A hidden figure skips Solve, so its renderers keep the last values written.
            if (Root == null || !shown) return;
            P.Solve();
            for (int i = 0; i < D.Count; i++)
            {
                var pos = new Vector3(P.X[i], P.Y[i], 0f);
                var rot = Quaternion.Euler(0f, 0f, P.A[i]);
                var scl = new Vector3(P.SX[i], P.SY[i], 1f);
                // For example, Opacity 0.5, pose alpha 0.8 and part alpha 1 give 0.4. The glow
                // then gets glowAlpha × 0.4.
                float a = Mathf.Clamp01(alpha * P.Alpha[i] * partAlpha[i]);
                SpriteRenderer pr = parts[i];
                Transform pt = pr.transform;
                pt.localPosition = pos;
                pt.localRotation = rot;
                pt.localScale = scl;
                pr.color = new Color(1f, 1f, 1f, a);
                SpriteRenderer gr = glows[i];
                if (gr == null) continue;
                Transform gt = gr.transform;
                gt.localPosition = pos;
                gt.localRotation = rot;
                gt.localScale = scl;
                gr.color = new Color(glowColor.r, glowColor.g, glowColor.b,
                                     Mathf.Clamp01(glowAlpha * a));
            }
        }

        // ---------------------------------------------------------------- anchoring

        /// <summary>World position of a design anchor this frame.</summary>
        internal Vector2 AnchorWorld(int index)
        {
            if (root == null) return Vector2.zero;
            // The anchor is transformed through root, so it follows the facing flip, the scale and
            // the angle.
            return (Vector2)root.TransformPoint(P.AnchorPos(index));
        }

        /// <summary>Destroys the figure now (no fade).</summary>
        internal void Destroy()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root);
        }

        /// <summary>
        /// Detaches the figure, restarts `clip` and frees the figure after `seconds`.
        /// A hidden figure or a non-positive duration destroys it at once.
        /// </summary>
        internal void PlayOut(string clip, float seconds, bool gameTime = true)
        {
            if (Root == null) return;
            if (!shown || seconds <= 0f) { Destroy(); return; }
            Detach();
            Play(clip, 0.05f, true);
            // An existing runner is reused, so a second PlayOut resets the timer instead of adding
            // another one.
            ShikiRunner r = Root.GetComponent<ShikiRunner>() ?? Root.AddComponent<ShikiRunner>();
            r.Fig = this;
            // The time is at least 0.02, so at least one Tick runs before the figure is freed.
            r.Left = Mathf.Max(0.02f, seconds);
            r.GameTime = gameTime;
        }
    }

    public class ShikiRunner : MonoBehaviour
    {
        internal ShikiFigure Fig;
        internal float Left;
        internal bool GameTime = true;
        private void Update()
        {
            if (Fig == null) { Destroy(gameObject); return; }
            // GameTime picks TimeHandler.deltaTime. Otherwise Unity's Time.deltaTime drives the
            // clip and the countdown.
            float dt = GameTime ? TimeHandler.deltaTime : Time.deltaTime;
            Fig.Tick(dt);
            Left -= dt;
            // The runner sits on Root, so destroying its GameObject frees the whole figure.
            if (Left <= 0f) Destroy(gameObject);
        }
    }

    /// <summary>
    /// One-shot presentation utilities built on ShikiFigure.
    /// </summary>
    internal static class ShikiFx
    {
        /// <summary>
        /// Spawns a shikigami that travels from `from` to `to` playing `moveClip`, then
        /// `endClip`, and frees itself. Returns false when the design is unavailable.
        /// </summary>
        internal static bool Dash(string key, string variant, string moveClip, string endClip,
                                  Vector2 from, Vector2 to, float seconds, float endSeconds,
                                  float scale, int order)
        {
            ShikiFigure fig = ShikiFigure.Create(key, variant, order);
            if (fig == null)
            {
                return false;
            }
            // ShikiDash lives on Root, so when it destroys its GameObject the figure goes with it.
            fig.Root.AddComponent<ShikiDash>().Init(fig, moveClip, endClip, from, to,
                                                    seconds, endSeconds, scale);
            return true;
        }

        /// <summary>
        /// Spawns a shikigami at a point, facing a direction, plays a clip once and frees it
        /// after `seconds`. Returns false when the design is unavailable so callers can keep
        /// their fallback.
        /// </summary>
        internal static bool Manifest(string key, string clip, float seconds,
                                      Vector2 at, float facing, float scale, int order)
        {
            ShikiFigure fig = ShikiFigure.Create(key, null, order);
            if (fig == null)
            {
                return false;
            }
            fig.Place(at, facing, scale);
            // PlayOut starts here from no clip, so its fade value does not crossfade.
            fig.PlayOut(clip, seconds, gameTime: false);
            // This renders now so the first frame shows the clip's pose rather than the clear
            // renderers from construction.
            fig.Render();
            return true;
        }
    }

    /// <summary>
    /// Bounded one-shot motion over a shikigami: travels an eased path while playing one clip,
    /// optionally ends in a second clip, then frees itself.
    /// </summary>
    public class ShikiDash : MonoBehaviour
    {
        private ShikiFigure fig;
        private string endClip;
        private Vector2 from, to;
        private float seconds, endSeconds, scale, age;
        private float facing, angle;
        private bool ended;

        internal void Init(ShikiFigure f, string moveClip, string end,
                           Vector2 a, Vector2 b, float dur, float endDur, float size)
        {
            fig = f;
            endClip = end;
            from = a;
            to = b;
            // The floor keeps age / seconds below finite even for a zero duration.
            seconds = Mathf.Max(0.02f, dur);
            endSeconds = Mathf.Max(0f, endDur);
            scale = size;
            Vector2 dir = b - a;
            facing = dir.x < 0f ? -1f : 1f;
            // The angle is measured against |x| and then signed by facing, because the negative x
            // scale reverses the sense of rotation. Direction (-1, 1) gives facing -1 and angle
            // -45, which points the mirrored figure up-left.
            angle = dir.sqrMagnitude > 0.0001f
                    ? Mathf.Atan2(dir.y, Mathf.Abs(dir.x)) * Mathf.Rad2Deg * facing
                    : 0f;
            // The clamp keeps steep or vertical paths from tipping the figure past 60 degrees.
            angle = Mathf.Clamp(angle, -60f, 60f);
            // With a fade of 0 the move clip starts at once, with no crossfade.
            fig.Play(moveClip, 0f, true);
            // This places the figure immediately. Opacity is 0 at age 0, so this first frame is
            // invisible.
            Step(0f);
        }

        /// <summary>
        /// A dash always runs on Time.deltaTime, unlike PlayOut's optional game time.
        /// </summary>
        private void Update() { Step(Time.deltaTime); }

        private void Step(float dt)
        {
            if (fig == null || !fig.Alive) { Destroy(gameObject); return; }
            age += dt;
            float u = Mathf.Clamp01(age / seconds);
            // The easing is 35% smoothstep and 65% linear. At u = 0.25 the path is at 0.217 of the
            // way; at u = 0.5 it is at 0.5.
            Vector2 pos = Vector2.Lerp(from, to, u * u * (3f - 2f * u) * 0.35f + u * 0.65f);
            if (!ended && age >= seconds)            // swap to the end clip when the motion ends
            {
                ended = true;
                if (!string.IsNullOrEmpty(endClip)) fig.Play(endClip, 0.03f, true);
            }
            fig.Place(pos, facing, scale, angle);
            // At age 0.03 opacity is 0.5; from age 0.06 it is fully opaque.
            fig.Opacity = Mathf.Clamp01(age / 0.06f);   // short fade in
            fig.Tick(dt);
            // During the end clip, u stays clamped at 1, so the figure holds at `to`.
            if (age >= seconds + endSeconds) Destroy(gameObject);   // free the shikigami
        }
    }
}
