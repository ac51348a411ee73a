/*
 * Gives each basket type a catch volume in basket space, a box or a cylinder, using the same size
 * formulas as BasketLayout so it follows the built pieces. The volume runs from a little under the
 * tray or funnel's low point to OverRim above its rim. Holds turns a ball's position into the
 * basket's frame by taking off the origin and undoing the yaw, then tests the height range and the
 * box or radius. Holed adds the ring rule on top: a ball beside the rim counts only near its top,
 * where the radius grows by RingRim.
 */
using System;

namespace ShieldGolf.Core
{
    /// <summary>
    /// A basket's catch volume in basket space: a cylinder of Radius when Round, else a box of
    /// half sizes HalfX and HalfZ, either one running from Low to High.
    /// </summary>
    public struct Catch
    {
        public bool  Round;
        public float Radius, HalfX, HalfZ, Low, High;
    }

    /// <summary>
    /// Where a ball drops in, <b>from the pieces' own boxes</b> (<see cref="BasketLayout"/>), not from
    /// scaled estimates.
    /// </summary>
    public static class BasketCatch
    {
        /// <summary>How far under the funnel's low edge a ball still counts.</summary>
        public const float UnderFunnel = 0.3f;
        /// <summary>How far under the tray's top face a ball still counts.</summary>
        public const float UnderTray = 0.2f;
        /// <summary>How far above the rim a ball still counts.</summary>
        public const float OverRim = 0.5f;
        /// <summary>How far past the funnel's edges, each way, a ball still counts.</summary>
        public const float RimEnds = 0.35f;
        /// <summary>How much wider a ring's catch is for a ball high up at its rim.</summary>
        public const float RingRim = 0.3f;
        /// <summary>The band under a ring's rim top where that wider catch applies.</summary>
        public const float RingRimBand = 0.5f;

        public static Catch Funnel(FunnelBasketPieces p, float funnelLow)
        {
            // Funnel and backboard share one catch because both are built from the same roofs.
            return FunnelBox(p.RoofEdges, funnelLow);
        }

        /// <summary>
        /// The same roof table as the funnel, so the same catch.
        /// </summary>
        public static Catch Backboard(BackboardPieces p, float funnelLow)
        {
            return FunnelBox(p.RoofEdges, funnelLow);
        }

        static Catch FunnelBox(Roof edges, float funnelLow)
        {
            // A square reaching RimEnds past the roofs on every side: a 2 m reach gives half
            // widths of 2.35 m.
            return new Catch
            {
                Round  = false,
                HalfX  = edges.Reach + RimEnds,
                HalfZ  = edges.Reach + RimEnds,
                Low    = funnelLow - UnderFunnel,
                High   = BasketLayout.FunnelRimTop(edges, funnelLow) + OverRim,
            };
        }

        /// <summary>
        /// The tray basket's catch: the whole tray, from under its top face to over its rim.
        /// </summary>
        public static Catch Tray(TrayBasketPieces p, float trayTop, int tiles)
        {
            // Covers the whole tiles by tiles grid; High allows for the rim height plus OverRim.
            return new Catch
            {
                Round  = false,
                HalfX  = tiles * p.TrayBox.Size.X / 2,
                HalfZ  = tiles * p.TrayBox.Size.Z / 2,
                Low    = trayTop - UnderTray,
                High   = trayTop + p.RimBox.Size.Y + OverRim,
            };
        }

        /// <summary>
        /// The gallows's catch, off the tray itself, at the height it hangs.
        /// </summary>
        public static Catch Gallows(GallowsPieces p)
        {
            float top = BasketLayout.GallowsTrayTop(p);
            // The gallows hangs a single tray, so the catch is that one tray's size at the height
            // GallowsTrayTop works out.
            return new Catch
            {
                Round  = false,
                HalfX  = p.TrayBox.Size.X / 2,
                HalfZ  = p.TrayBox.Size.Z / 2,
                Low    = top - UnderTray,
                High   = top + p.RimBox.Size.Y + OverRim,
            };
        }

        public static Catch Ring(RingBasketPieces p, float trayLow, float slopeDeg, float side = BasketLayout.RingSide)
        {
            // The tray height is adjusted with the same formula BuildRing uses, so the catch
            // height follows a slanted ring.
            return RingAt(p, BasketLayout.RingTrayLowFor(p, trayLow), slopeDeg, side);
        }

        static Catch RingAt(RingBasketPieces p, float trayLow, float slopeDeg, float side)
        {
            // Out to the middle of the beam layer on the rim; its low end is 0.3 m under the tray.
            return new Catch
            {
                Round  = true,
                Radius = BasketLayout.RingApothem(side) + Math.Min(p.BeamBox.Size.X, p.BeamBox.Size.Z) / 2,
                Low    = trayLow - 0.3f,
                High   = BasketLayout.RingRimTop(p, trayLow, slopeDeg, side) + OverRim,
            };
        }

        static bool IsRing(int design)
        {
            // Only designs 6 through 9 get the rim rule in Holed.
            return design >= 6 && design <= 9;
        }

        /// <summary>Whether the ball at <paramref name="point"/> is in the hole's basket. A ring's catch
        /// is a little wider near its rim top; lower down, a ball outside the rim is not in.</summary>
        public static bool Holed(Hole h, V3 point)
        {
            var c = h.Catch;
            if (IsRing(h.Design) && c.Round)
            {
                // Rotated into the basket's frame, the same way Holds does it.
                V3 r = BasketLayout.RotateY(point - h.Origin, -h.YawDeg);
                // A ball outside the radius is turned away unless it is within RingRimBand of the
                // rim top. With the rim top at 2 m, that band starts at 1.5 m.
                if (r.X * r.X + r.Z * r.Z > c.Radius * c.Radius
                    && r.Y < c.High - OverRim - RingRimBand)
                    return false;                              // outside the rim, and below its top
                // Above that band, or inside the radius, the test radius widens by RingRim before
                // Holds checks it.
                c.Radius += RingRim;
            }
            return Holds(c, h.Origin, h.YawDeg, point);
        }

        public static bool Holds(Catch c, V3 origin, float yawDeg, V3 point)
        {
            // Undoing the hole's yaw puts the point in the basket's own frame, where HalfX and
            // HalfZ apply.
            V3 r = BasketLayout.RotateY(point - origin, -yawDeg);
            // Both height bounds are inclusive; a round catch compares squared distances, which
            // needs no square root.
            if (r.Y < c.Low || r.Y > c.High)
                return false;
            if (c.Round)
                return r.X * r.X + r.Z * r.Z <= c.Radius * c.Radius;
            return Math.Abs(r.X) <= c.HalfX && Math.Abs(r.Z) <= c.HalfZ;
        }
    }
}
