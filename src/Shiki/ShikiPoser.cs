using UnityEngine;

namespace JJKCards.Shiki
{
    /// <summary>
    /// Poses a figure's parts from its design's clips, in the figure root's space.
    /// <para>A clip's Tracks are triples (part, channel, first): part is a part index, or -1 for the
    /// figure root; channel is X, Y, A, SX, SY or Alpha (0..5); first is where the track's Keys
    /// samples start in <see cref="ShikiDesign.Keys"/>. The samples are spread evenly over the
    /// clip's Length, first to last, and read with linear blending; a looping clip wraps.</para>
    /// <para>Pivots and anchors are rest positions in figure space. X/Y move a part's pivot from
    /// its rest place in its parent's frame, A turns it (degrees), SX/SY scale it and Alpha fades
    /// it; every part carries its parent's pose (the root's for Parent -1). While Prev plays out,
    /// the channels blend from the previous clip's pose to the current one by Blend.</para>
    /// </summary>
    internal sealed class ShikiPoser
    {
        /// <summary>
        /// Each part's block in cur and prev holds six channels in this order, so channel c of part
        /// i sits at index i * Channels + c.
        /// </summary>
        private const int Channels = 6;   // X, Y, A, SX, SY, Alpha

        internal int Clip = -1, Prev = -1;
        internal float Time, PrevTime, Blend = 1f, RootAlpha = 1f;
        internal readonly float[] X, Y, A, SX, SY, Alpha;

        private readonly ShikiDesign d;
        private readonly float[] cur, prev;   // each part's local channels, the root's last
        private readonly int[] posed;
        private int pass;

        internal ShikiPoser(ShikiDesign design)
        {
            d = design;
            d.Prepare();
            int n = d.Count;
            X = new float[n]; Y = new float[n]; A = new float[n];
            SX = new float[n]; SY = new float[n]; Alpha = new float[n];
            cur = new float[(n + 1) * Channels];
            prev = new float[(n + 1) * Channels];
            posed = new int[n];
            // Clip is -1 here, so every part starts at its rest pose.
            Solve();
        }

        internal void Solve()
        {
            Sample(Clip, Time, cur);
            if (Prev >= 0 && Blend < 1f)
            {
                Sample(Prev, PrevTime, prev);
                float b = Mathf.Clamp01(Blend);
                // Example: previous 10, current 20, Blend 0.25 gives 12.5; scales and alpha blend
                // the same linear way.
                for (int i = 0; i < cur.Length; i++) cur[i] = prev[i] + (cur[i] - prev[i]) * b;
            }
            RootAlpha = Mathf.Clamp01(cur[d.Count * Channels + 5]);
            // A new pass number resets every part's posed mark without clearing the array.
            pass++;
            for (int i = 0; i < d.Count; i++) Pose(i);
        }

        /// <summary>An anchor's position in the figure root's space, carried by its part's pose.</summary>
        internal Vector3 AnchorPos(int index)
        {
            if (index < 0 || index >= d.Anchors.Length) return Vector3.zero;
            ShikiAnchorDef an = d.Anchors[index];
            if (an.Part < 0 || an.Part >= d.Count) return new Vector3(an.X, an.Y, 0f);
            int p = an.Part;
            return Place(X[p], Y[p], A[p], (an.X - d.Parts[p].PivotX) * SX[p], (an.Y - d.Parts[p].PivotY) * SY[p]);
        }

        // Rest channels, then every track of the clip at time t.
        private void Sample(int clip, float t, float[] into)
        {
            for (int i = 0; i < into.Length; i += Channels)
            {
                into[i] = into[i + 1] = into[i + 2] = 0f;
                into[i + 3] = into[i + 4] = into[i + 5] = 1f;
            }
            ShikiClipDef c = clip >= 0 && clip < d.Clips.Length ? d.Clips[clip] : null;
            if (c == null || c.Keys < 2 || c.Length <= 0f) return;
            float u = c.Loop ? Mathf.Repeat(t, c.Length) : Mathf.Clamp(t, 0f, c.Length);
            // Example: Length 2, Keys 5, u 1.25 gives f 2.5, so k is 2 and w is 0.5. At u equal to
            // Length, k is held at Keys - 2 and w is 1, giving the last sample.
            float f = u / c.Length * (c.Keys - 1);
            int k = Mathf.Min(Mathf.FloorToInt(f), c.Keys - 2);
            float w = f - k;
            for (int j = 0; j + 2 < c.Tracks.Length; j += 3)
            {
                int part = c.Tracks[j], ch = c.Tracks[j + 1], at = c.Tracks[j + 2] + k;
                // Malformed tracks are skipped; the sample after the one read must exist too.
                if (part < -1 || part >= d.Count || ch < 0 || ch >= Channels || at < 0 || at + 1 >= d.Keys.Length) continue;
                // Part -1 writes the root's slot, which sits after all parts.
                into[(part < 0 ? d.Count : part) * Channels + ch] = d.Keys[at] + (d.Keys[at + 1] - d.Keys[at]) * w;
            }
        }

        // Parent first; a part met again in the same pass (a parent loop) keeps what it has.
        private void Pose(int i)
        {
            // Marked before the parent is posed, so a parent cycle ends here and the part met
            // again keeps its values from the last pass.
            if (posed[i] == pass) return;
            posed[i] = pass;
            ShikiPartDef part = d.Parts[i];
            int par = part.Parent >= 0 && part.Parent < d.Count ? part.Parent : -1;
            float px, py, pa, psx, psy, pal, rx = 0f, ry = 0f;
            if (par >= 0)
            {
                Pose(par);
                px = X[par]; py = Y[par]; pa = A[par]; psx = SX[par]; psy = SY[par]; pal = Alpha[par];
                rx = d.Parts[par].PivotX; ry = d.Parts[par].PivotY;
            }
            else
            {
                int r = d.Count * Channels;
                // The root has no pivot, so rx and ry stay 0 and a part's rest pivot counts from
                // the root's origin.
                px = cur[r]; py = cur[r + 1]; pa = cur[r + 2]; psx = cur[r + 3]; psy = cur[r + 4]; pal = RootAlpha;
            }
            int o = i * Channels;
            // Child offset is its rest pivot minus the parent's pivot plus its X/Y channels,
            // scaled by the parent's SX/SY, then turned by the parent's angle. Example: parent at
            // (1, 0), A 90, SX 2; offset (1, 0) becomes (2, 0), turned to (0, 2), so the child
            // lands at (1, 2).
            Vector3 at = Place(px, py, pa, (part.PivotX - rx + cur[o]) * psx, (part.PivotY - ry + cur[o + 1]) * psy);
            X[i] = at.x;
            Y[i] = at.y;
            A[i] = pa + cur[o + 2];
            SX[i] = psx * cur[o + 3];
            SY[i] = psy * cur[o + 4];
            Alpha[i] = Mathf.Clamp01(pal * cur[o + 5]);
        }

        // (x, y) + the offset (lx, ly) turned by deg degrees.
        private static Vector3 Place(float x, float y, float deg, float lx, float ly)
        {
            float rad = deg * Mathf.Deg2Rad, cs = Mathf.Cos(rad), sn = Mathf.Sin(rad);
            return new Vector3(x + lx * cs - ly * sn, y + lx * sn + ly * cs, 0f);
        }
    }
}
