/*
 * Builds the point lists for the ground markings, all flat at one height around a centre or a box.
 * Circle is the base that LieArc clips at a chord, and TeeOutline walks a rectangle. Radii and
 * FindRadii give the ring sizes.
 */
using System;
using System.Collections.Generic;

namespace ShieldGolf.Core
{
    /// The aim lines the player looks along: the tee/basket outline, the tap-in circle,
    /// the find rings, the arc over the ground. Geometry about a centre; planting on
    /// terrain is Unity's job.
    public static class Rings
    {
        /// Tap-in halo: radius, then halo-to-halo, then the outer find ring.
        public static float[] Radii(float tapInRange)
        {
            return new[] { tapInRange, 10.0f, 20.0f };
        }

        /// The tee/basket rectangle's edges, point by point, counter-clockwise when
        /// viewed from above, every segment at most `step` long. `inset` pulls the
        /// outline that many metres inside the rectangle on every edge.
        public static V3[] TeeOutline(TeeBox b, float step = 0.5f, float inset = 0f)
        {
            // The inset is capped at half the width and depth, so opposite sides meet instead of
            // crossing.
            float ix = Math.Min(inset, (b.MaxX - b.MinX) / 2f);
            float iz = Math.Min(inset, (b.MaxZ - b.MinZ) / 2f);
            float minX = b.MinX + ix, maxX = b.MaxX - ix;
            float minZ = b.MinZ + iz, maxZ = b.MaxZ - iz;
            var c = new[]
            {
                new V3(minX, b.Y, minZ),
                new V3(maxX, b.Y, minZ),
                new V3(maxX, b.Y, maxZ),
                new V3(minX, b.Y, maxZ),
            };
            var o = new List<V3>();
            for (int i = 0; i < 4; i++)
            {
                // Each edge contributes its start and its interior points but not its end, which
                // is the next edge's start. No corner repeats and the outline is not closed. A 2 m
                // edge at step 0.5 gives points at 0, 0.5, 1 and 1.5 m.
                V3 a = c[i], n = c[(i + 1) % 4], e = n - a;
                int parts = Math.Max(1, (int)Math.Ceiling(e.Length / step));
                for (int j = 0; j < parts; j++) o.Add(a + e * ((float)j / parts));
            }
            return o.ToArray();
        }

        /// A ground circle about a centre: a point every half metre along the arc, and
        /// at least `minSegments` of them.
        public static V3[] Circle(V3 centre, float radius, int minSegments = 24)
        {
            // Radius 10 gives ceil(125.66) = 126 points, while radius 1 would give 13, so the
            // minimum of 24 applies. Point 0 sits at +Z from the centre and the points run toward
            // +X.
            int n = Math.Max(minSegments, (int)Math.Ceiling(2 * Math.PI * radius / 0.5));
            var o = new V3[n];
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                o[i] = new V3(centre.X + radius * (float)Math.Sin(a),
                              centre.Y,
                              centre.Z + radius * (float)Math.Cos(a));
            }
            return o;
        }

        /// The radii of the find rings.
        public static readonly float[] FindRadii = { 10.0f, 20.0f, 50.0f };

        /// <summary>The lie's line: the Circle with every point past `forward` metres along
        /// `toward` (taken as a flat vector) dropped, and the chord put between the points
        /// either side.  `toward` zero, or `forward` at or past the radius, keeps the whole
        /// Circle.</summary>
        public static V3[] LieArc(V3 centre, V3 toward, float radius, float forward,
            int minSegments = 24)
        {
            var all = Circle(centre, radius, minSegments);
            if (forward >= radius) return all;
            V3 dir = new V3(toward.X, 0f, toward.Z).Normalized;
            if (dir.Length < 0.5f) return all;
            var o = new System.Collections.Generic.List<V3>();
            foreach (V3 p in all)
                if (V3.Dot(p - centre, dir) <= forward) o.Add(p);
            // The part of the chord x = forward the arc can reach; the longest single segment
            // of what survived is the bridge, and the chord is inserted there so the piece
            // reads as the clipped section of one circle.
            V3 side = new V3(dir.Z, 0f, -dir.X);
            // This is half the chord's length across the circle. Radius 10 at forward 6 gives 8,
            // so the chord ends 8 m either side of the point 6 m out.
            float half = (float)Math.Sqrt(Math.Max(0f, radius * radius - forward * forward));
            V3 onChord = centre + dir * forward;
            int cut = 0;
            float longest = -1f;
            // The gap check wraps from the last point to the first, so the clipped stretch is
            // found wherever it falls in the list.
            for (int i = 0; i < o.Count; i++)
            {
                float gap = (o[(i + 1) % o.Count] - o[i]).Length;
                if (gap > longest) { longest = gap; cut = i; }
            }
            V3 p1 = onChord + side * half, p2 = onChord - side * half;
            // The chord end nearer the point before the gap goes in first, so the path runs on
            // without crossing itself.
            bool first = (p1 - o[cut]).Length <= (p2 - o[cut]).Length;
            o.Insert(cut + 1, first ? p1 : p2);
            o.Insert(cut + 2, first ? p2 : p1);
            return o.ToArray();
        }
    }
}
