/*
 * Turns each framed basket into a flat list of placed pieces: a prefab name, a pivot, a yaw and,
 * for tilted pieces, a pitch. Every size comes from the pieces' own boxes, in basket space, with
 * the entry point at the origin and +y up. Each Build method first places the pole or posts, then
 * the trays or roofs, then the rims, crowns and hangers, working heights from the piece sizes. It
 * throws ArgumentException when the pieces cannot fit together. Place and PlaceTilted turn a
 * wanted box centre into a pivot by taking off the rotated box centre. RotateY and Rotate do the
 * turning, and Count tallies the prefabs.
 */
using System;
using System.Collections.Generic;

namespace ShieldGolf.Core
{
    /// <summary>An axis-aligned box, in the basket's own space: 0 at the entry point, +y up.</summary>
    public struct Box
    {
        /// <summary>
        /// Opposite corners in the piece's own space; Center and Size are derived from them.
        /// </summary>
        public V3 Min, Max;
        public Box(V3 min, V3 max) { Min = min; Max = max; }
        public V3 Center { get { return (Min + Max) * 0.5f; } }
        public V3 Size   { get { return Max - Min; } }
    }

    /// <summary>One placed piece: its prefab, its pivot in basket space, its yaw and its pitch, in degrees.</summary>
    public struct BasketPart
    {
        public string Prefab;
        public V3 Pivot;
        public float Yaw, Pitch;
    }

    /// <summary>
    /// A sloped piece's two edges, the centres of its lowest and highest snap points, and how far
    /// its snap points reach from the low edge along X or Z.
    /// </summary>
    public struct Roof
    {
        public V3 LowEdge, HighEdge;
        public float Reach;
    }

    // Each basket's pieces: the prefab for every role and the box it measures.
    public struct TrayBasketPieces
    {
        public string Pole, Tray, Rim, Crown;
        public Box PoleBox, TrayBox, RimBox, CrownBox;
    }

    public struct FunnelBasketPieces
    {
        /// <summary>Rim may be empty; RimBox is then left at its default.</summary>
        public string Pole, Roof, Crown, Hanger, Rim;
        public Box PoleBox, CrownBox, HangerBox, RimBox;
        public Roof RoofEdges;
    }

    public struct GallowsPieces
    {
        public string Post, Beam, Hanger, Tray, Rim;
        public Box PostBox, BeamBox, HangerBox, TrayBox, RimBox;
    }

    public struct BackboardPieces
    {
        public string Pole, Post, Roof, Wall, Beam;
        public Box PoleBox, PostBox, WallBox, BeamBox;
        public Roof RoofEdges;
    }

    public struct RingBasketPieces
    {
        public string Pole, Crown, Hanger, Beam, Tile, LongHanger;
        public Box PoleBox, CrownBox, HangerBox, BeamBox, TileBox, LongHangerBox;
        /// <summary>
        /// For slanted pieces, the long hanger's collider axis (Y at or above 0) and length, and
        /// how far the tray sinks below a third of the slant. SlantAxis.Y 0 means upright pieces.
        /// </summary>
        public V3 SlantAxis;
        public float SlantLength, SlantSink;
    }

    /// <summary>
    /// The framed baskets (tray, funnel, gallows, target wall, ring) worked out as numbers, no Unity in
    /// them: every piece's position, yaw and pitch, from the sizes of the pieces it is built of.
    /// </summary>
    public static class BasketLayout
    {
        /// <summary>How far a pole or post stands sunk into the ground.</summary>
        public const float Sink = 0.1f;
        /// <summary>The side of a ring's eight edges, and of a small ring's.</summary>
        public const float RingSide      = 2.0f;
        public const float SmallRingSide = 1.5f;
        public const float RingCap = 0.3f;
        public const float LightRingSink   = 0.3f;
        public const float LoweredLightRingSink = 1f;

        /// <summary>How far adjacent members reach into one another, so they look joined, not cut.</summary>
        public const float Overlap = 0.05f;
        /// <summary>How far the upper rim square is lifted above the crowns, at most.</summary>
        public const float UpperRingRaise = 0.25f;
        /// <summary>How far the upper rim square stays sunk into the crowns it rests on.</summary>
        public const float UpperRingContact = 0.15f;

        // --------------------------------------------------------------------- tray

        public static List<BasketPart> BuildTray(TrayBasketPieces p, float trayTop, int tiles)
        {
            // Throws before returning when the tray top is at or above the pole's top or tiles is
            // below one, so a partial list is never returned.
            var parts = new List<BasketPart>();
            float poleH = p.PoleBox.Size.Y;
            // A pole stands Sink into the ground, so its top sits at its height minus Sink.
            float poleTop = poleH - Sink;
            if (trayTop >= poleTop)
                throw new ArgumentException(string.Format(
                    "tray top {0} m is above the pole ({1} m)", trayTop, poleTop));

            // Centred half its height under its top, so its foot is at minus Sink.
            parts.Add(Place(p.Pole, p.PoleBox, new V3(0, poleTop - poleH / 2, 0), 0));

            if (tiles < 1)
                throw new ArgumentException(string.Format(
                    "a tray needs at least one tile per side, not {0}", tiles));

            var tile = p.TrayBox.Size;
            // A tiles by tiles grid centred on the pole; each tile's top face is at trayTop. With
            // tiles 3 and a 2 m tile, the centres are at -2, 0 and 2; with tiles 2, at -1 and 1.
            for (int i = 0; i < tiles; i++)
                for (int j = 0; j < tiles; j++)
                    parts.Add(Place(p.Tray, p.TrayBox,
                        new V3((i - (tiles - 1) / 2f) * tile.X, trayTop - tile.Y / 2,
                               (j - (tiles - 1) / 2f) * tile.Z), 0));

            // ---- the wall: sections along each side, inside the tiles' outer edges
            float along   = AlongX(p.RimBox);
            // The wall sections stand on the tray top, and yc is their centre height.
            float height  = p.RimBox.Size.Y;
            float thick   = Thickness(p.RimBox);
            // A section's length is its longer horizontal side, whichever axis that is.
            float sect    = Math.Max(p.RimBox.Size.X, p.RimBox.Size.Z);
            var yc        = trayTop + height / 2f;
            var halfX     = tiles * tile.X / 2f;
            var halfZ     = tiles * tile.Z / 2f;
            // The small epsilon keeps an exact fit from rounding up: a 4 m side with 2 m sections
            // gives ceil(1.999) = 2. A 5 m side gives ceil(2.499) = 3 sections, which overlap.
            var nAlongX   = (int) Math.Ceiling(2 * halfX / sect - 1e-3);
            var nAlongZ   = (int) Math.Ceiling(2 * halfZ / sect - 1e-3);

            for (int i = 0; i < nAlongX; i++)
            {
                // Sections are centred on the side. Each is inset by half its thickness, so its
                // outer face is flush with the tiles' outer edge.
                float c = (i - (nAlongX - 1) / 2f) * sect;
                parts.Add(Place(p.Rim, p.RimBox, new V3(c, yc, halfZ - thick / 2), along));
                parts.Add(Place(p.Rim, p.RimBox, new V3(c, yc, -halfZ + thick / 2), along));
            }
            for (int i = 0; i < nAlongZ; i++)
            {
                float c = (i - (nAlongZ - 1) / 2f) * sect;
                // The X sides use the same rule as the Z sides, turned 90 degrees so the long side
                // runs along Z.
                parts.Add(Place(p.Rim, p.RimBox, new V3(halfX - thick / 2, yc, c), along + 90));
                parts.Add(Place(p.Rim, p.RimBox, new V3(-halfX + thick / 2, yc, c), along + 90));
            }

            // ---- the crown: two of the piece's own boxes crossed at the pole's top
            float crownYaw = AlongX(p.CrownBox);
            // The crown's top meets the pole's top.
            float crownY = poleTop - p.CrownBox.Size.Y / 2;
            parts.Add(Place(p.Crown, p.CrownBox, new V3(0, crownY, 0), crownYaw));
            // The second crown is the same piece turned 90 degrees, making a cross over the pole.
            parts.Add(Place(p.Crown, p.CrownBox, new V3(0, crownY, 0), crownYaw + 90));

            return parts;
        }

        // ---------------------------------------------------------------- funnel

        public static List<BasketPart> BuildFunnel(FunnelBasketPieces p, float funnelLow)
        {
            // The funnel's roofs hang below crowns on the pole; the check below keeps the hangers
            // clear of the funnel rim.
            var parts = new List<BasketPart>();
            float poleH = p.PoleBox.Size.Y;
            float poleTop = poleH - Sink;
            float hang = p.HangerBox.Size.Y;
            float crownY = poleTop - p.CrownBox.Size.Y / 2;
            // The same value as FunnelRimTop: the funnel's low height plus the roof's rise from
            // low edge to high edge.
            float rimTop = funnelLow + (p.RoofEdges.HighEdge.Y - p.RoofEdges.LowEdge.Y);
            // Hangers hang from crownY down a full hanger length, so their lower ends must stay
            // above the rim top.
            if (crownY - hang <= rimTop)
                throw new ArgumentException(string.Format(
                    "hangers reach {0} m, down into the funnel rim at {1} m: use a taller pole or a lower funnel",
                    crownY - hang, rimTop));

            parts.Add(Place(p.Pole, p.PoleBox, new V3(0, poleTop - poleH / 2, 0), 0));
            // AddFunnel places the roofs only; it adds no pole.
            AddFunnel(parts, p.Roof, p.RoofEdges, funnelLow);

            // ---- top: two crossed crowns in the middle, plus four round the square's edges
            float crownYaw = AlongX(p.CrownBox);
            // Half the crown's long side, less half its thickness, so the side crowns' outer faces
            // line up with the cross's ends. A 3 m by 0.2 m crown gives 1.5 - 0.1 = 1.4.
            float halfDiag = p.CrownBox.Size.X >= p.CrownBox.Size.Z
                ? p.CrownBox.Size.X / 2 : p.CrownBox.Size.Z / 2;
            halfDiag -= Thickness(p.CrownBox) / 2;
            parts.Add(Place(p.Crown, p.CrownBox, new V3(0, crownY, 0), crownYaw));
            parts.Add(Place(p.Crown, p.CrownBox, new V3(0, crownY, 0), crownYaw + 90));
            // The four side crowns lie parallel to the cross's arms, and together they frame a
            // square of side 2 * halfDiag.
            parts.Add(Place(p.Crown, p.CrownBox, new V3(0, crownY, halfDiag), crownYaw));
            parts.Add(Place(p.Crown, p.CrownBox, new V3(0, crownY, -halfDiag), crownYaw));
            parts.Add(Place(p.Crown, p.CrownBox, new V3(halfDiag, crownY, 0), crownYaw + 90));
            parts.Add(Place(p.Crown, p.CrownBox, new V3(-halfDiag, crownY, 0), crownYaw + 90));

            // ---- the rim square at the funnel's outer edge
            if (!string.IsNullOrEmpty(p.Rim))
            {
                float rimAlong  = AlongX(p.RimBox);
                float rimThick  = Thickness(p.RimBox);
                float rimHeight = p.RimBox.Size.Y;
                // Inset by half the rim's thickness, so its outer face is at the roof's reach.
                float halfRim = p.RoofEdges.Reach - rimThick / 2;
                // slid down the slope by the rim's own thickness, so it rests on the roofs
                float slide = rimThick * (rimTop - funnelLow) / p.RoofEdges.Reach;
                AddSquare(parts, p.Rim, p.RimBox, halfRim, rimTop - slide + rimHeight / 2, rimAlong);

                // the upper rim square over the crowns' outer ends
                float seatRaise = Math.Min(UpperRingRaise, p.CrownBox.Size.Y / 2 + rimHeight / 2 - UpperRingContact);
                // Never below the crowns' centre height, even when the contact would need a
                // negative raise.
                float seatY     = crownY + Math.Max(0, seatRaise);
                // The side crowns' outer face, plus half the rim's thickness so the rim sits
                // outside it, less Overlap so the two reach into one another.
                float seatHalf  = halfDiag + Thickness(p.CrownBox) / 2 + rimThick / 2 - Overlap;
                AddSquare(parts, p.Rim, p.RimBox, seatHalf, seatY, rimAlong);
            }

            // Each hanger is centred half its length under crownY, so its top meets the crowns'
            // centre height.
            float backY = crownY - hang / 2;
            // Both signs together give twelve hangers, each placed once: four corners, four edge
            // middles and four inner points at half the distance.
            foreach (var sc in new[] { 1f, -1f })
            {
                parts.Add(Place(p.Hanger, p.HangerBox, new V3(halfDiag * sc, backY, halfDiag), 0));
                parts.Add(Place(p.Hanger, p.HangerBox, new V3(halfDiag * sc, backY, -halfDiag), 0));
                parts.Add(Place(p.Hanger, p.HangerBox, new V3(halfDiag * sc, backY, 0), 0));
                parts.Add(Place(p.Hanger, p.HangerBox, new V3(0, backY, halfDiag * sc), 0));
                // the inner pair halfway between the middle and the edge
                parts.Add(Place(p.Hanger, p.HangerBox, new V3(halfDiag * sc / 2, backY, 0), 0));
                parts.Add(Place(p.Hanger, p.HangerBox, new V3(0, backY, halfDiag * sc / 2), 0));
            }
            return parts;
        }

        // ------------------------------------------------------------------ gallows

        /// <summary>
        /// A beam on two posts at the far end of the tray, hangers spread evenly along it, the tray
        /// hanging from them and a rim round the tray.
        /// </summary>
        public static List<BasketPart> BuildGallows(GallowsPieces p, int hangers)
        {
            // Fewer than two hangers would also divide by zero in the spacing below.
            if (hangers < 2)
                throw new ArgumentException(string.Format("the curtain needs at least two poles to hold the tray, not {0}", hangers));
            var parts = new List<BasketPart>();
            V3 tile    = p.TrayBox.Size;
            float rimH = p.RimBox.Size.Y;
            float rimT = Thickness(p.RimBox);
            float along = AlongX(p.RimBox);
            // The posts, the beam and the hangers all stand on this line, so they sit over the far
            // rim board.
            float zRod = tile.Z / 2 - rimT / 2;              // the far wall's own line

            float postH = p.PostBox.Size.Y;
            float postT = Thickness(p.PostBox);
            float beamLength = Math.Max(p.BeamBox.Size.X, p.BeamBox.Size.Z);
            float poleTop = postH - Sink;
            // The beam's top is level with the posts' tops.
            float beamY = poleTop - p.BeamBox.Size.Y / 2;

            // the posts at the beam's ends, which must stand clear of the tray
            float postOff = beamLength / 2 - postT / 2;
            // The post's inner face must lie outside the tray's half width. A 4 m beam with 0.2 m
            // posts gives 1.9 - 0.1 = 1.8, which clears a 3 m tray (1.5).
            if (postOff - postT / 2 <= tile.X / 2)
                throw new ArgumentException(string.Format(
                    "the beam ({0} m) is too short to keep the posts clear of the tray", beamLength));
            parts.Add(Place(p.Post, p.PostBox, new V3( postOff, poleTop - postH / 2, zRod), 0));
            parts.Add(Place(p.Post, p.PostBox, new V3(-postOff, poleTop - postH / 2, zRod), 0));
            parts.Add(Place(p.Beam, p.BeamBox, new V3(0, beamY, zRod), AlongX(p.BeamBox)));

            float hang = p.HangerBox.Size.Y;
            float hangT = Thickness(p.HangerBox);
            // The same formula BasketCatch.Gallows uses, so the catch follows the tray's height.
            float trayTop = GallowsTrayTop(p);
            if (trayTop < 0.5f)
                throw new ArgumentException(string.Format(
                    "the tray would hang at {0} m: use taller posts or shorter hangers", trayTop));

            // Hangers are centred half their length under the beam's centre.
            float hangYn  = beamY - hang / 2;
            // The outer hangers' outer faces are flush with the tray's ends.
            float fromX   = tile.X / 2 - hangT / 2;
            for (int i = 0; i < hangers; i++)
            {
                // Evenly spread from -fromX to fromX: 3 hangers with fromX 1 stand at -1, 0 and 1.
                float x = -fromX + (2 * fromX) * i / (hangers - 1);
                parts.Add(Place(p.Hanger, p.HangerBox, new V3(x, hangYn, zRod), 0));
            }

            // the tray directly below the hangers
            parts.Add(Place(p.Tray, p.TrayBox, new V3(0, trayTop - tile.Y / 2, 0), 0));

            // ---- rim: two boards across, two down the sides
            float rimY = trayTop + rimH / 2;
            // The cross boards stand at ±zRod, so the far one shares the posts' line; the side
            // boards are inset from the tray's X ends.
            parts.Add(Place(p.Rim, p.RimBox, new V3(0, rimY, zRod), along));
            parts.Add(Place(p.Rim, p.RimBox, new V3(0, rimY, -zRod), along));
            parts.Add(Place(p.Rim, p.RimBox, new V3( tile.X / 2 - rimT / 2, rimY, 0), along + 90));
            parts.Add(Place(p.Rim, p.RimBox, new V3(-tile.X / 2 + rimT / 2, rimY, 0), along + 90));
            return parts;
        }

        // ------------------------------------------------------------------ backboard

        /// <summary>
        /// The wall. The funnel's roofs on a pole, a standing wall of <paramref name="rows"/> rows along
        /// one edge, two posts behind it, a beam over the wall and one out along each side over the roofs.
        /// </summary>
        public static List<BasketPart> BuildBackboard(BackboardPieces p, float funnelLow, int rows)
        {
            if (rows < 1)
                throw new ArgumentException(string.Format(
                    "the wall needs at least one row, not {0}", rows));
            var parts = new List<BasketPart>();
            // The roofs' horizontal reach from the pole; the wall runs along the +Z edge at this
            // distance.
            float roofHalf = p.RoofEdges.Reach;
            // The same as FunnelRimTop: the roofs' high edge, where the wall's first row stands.
            float flatTop  = funnelLow + (p.RoofEdges.HighEdge.Y - p.RoofEdges.LowEdge.Y);
            float wallSpan = Math.Max(p.WallBox.Size.X, p.WallBox.Size.Z);
            float wallH    = p.WallBox.Size.Y;
            float wallThick= Thickness(p.WallBox);
            // Sections across the full roof width, with the same epsilon rounding as the tray's
            // wall.
            int nAlong     = (int) Math.Ceiling(2 * roofHalf / wallSpan - 1e-3);
            float wallPlane= roofHalf - wallThick / 2;   // standing inside the edge by its half
            // The top of the last row, which the posts must reach and the beam rests on.
            float topWallY = flatTop + rows * wallH;

            // the pole first, then the roofs under it, like the funnel's order
            float poleH = p.PoleBox.Size.Y;
            float poleTop = poleH - Sink;
            // The pole must stand higher than the funnel's low point that the roofs meet at.
            if (poleTop <= funnelLow)
                throw new ArgumentException(string.Format(
                    "the pole ({0} m) does not reach the funnel at {1} m", poleTop, funnelLow));
            parts.Add(Place(p.Pole, p.PoleBox, new V3(0, poleTop - poleH / 2, 0), 0));
            // The four roofs, placed as for the funnel.
            AddFunnel(parts, p.Roof, p.RoofEdges, funnelLow);

            // the standing wall, row over row from the roofs' top
            for (int r = 0; r < rows; r++)
                for (int i = 0; i < nAlong; i++)
                    parts.Add(Place(p.Wall, p.WallBox,
                        new V3((i - (nAlong - 1) / 2f) * wallSpan, flatTop + (r + 0.5f) * wallH, wallPlane),
                        AlongX(p.WallBox)));

            // the posts, at the outer corners of the roofs on the wall's side
            float postH = p.PostBox.Size.Y;
            // Both posts stand on the wall's +Z side, at the roofs' outer corners, inset by half
            // their thickness.
            float postTop = postH - Sink;
            float postT = Thickness(p.PostBox);
            // The check only needs posts as tall as the wall, not the beam on top of it.
            if (postTop < topWallY)
                throw new ArgumentException(string.Format(
                    "the posts ({0} m) are lower than the wall ({1} m): use fewer rows", postTop, topWallY));
            float postOff = roofHalf - postT / 2;
            parts.Add(Place(p.Post, p.PostBox, new V3( postOff, postTop - postH / 2, postOff), 0));
            parts.Add(Place(p.Post, p.PostBox, new V3(-postOff, postTop - postH / 2, postOff), 0));

            // the beam on top of the wall
            float beamT = Thickness(p.BeamBox);
            float beamH = p.BeamBox.Size.Y;
            float beamYaw = AlongX(p.BeamBox);
            // The top beam's outer face is flush with the roof edge, and its bottom rests on the
            // top row.
            parts.Add(Place(p.Beam, p.BeamBox, new V3(0, topWallY + beamH / 2, roofHalf - beamT / 2), beamYaw));
            // two along the sides, lowered by the roofs' slope over the beam's thickness
            float sideRaise = beamT * (flatTop - funnelLow) / roofHalf;
            // The side beams run along Z at the roof edges, turned 90 degrees from the top beam.
            parts.Add(Place(p.Beam, p.BeamBox, new V3( roofHalf - beamT / 2, flatTop - sideRaise + beamH / 2, 0), beamYaw + 90));
            parts.Add(Place(p.Beam, p.BeamBox, new V3(-roofHalf + beamT / 2, flatTop - sideRaise + beamH / 2, 0), beamYaw + 90));
            return parts;
        }

        /// <summary>The funnel's top: its low height plus the rise from the roofs' low edge to their high one.</summary>
        public static float FunnelRimTop(Roof edges, float funnelLow)
        {
            // Used by both the layouts and BasketCatch, so a catch's top follows the rim that was
            // built.
            return funnelLow + (edges.HighEdge.Y - edges.LowEdge.Y);
        }

        /// <summary>The gallows's tray top: the hangers' lower end under the beam.</summary>
        public static float GallowsTrayTop(GallowsPieces p)
        {
            // The hangers' top is at the beam's centre, so their lower end is a hanger's length
            // below it; the tray reaches Overlap up into them. Posts 3 m, beam 0.2 m and hangers
            // 1.5 m give 3 - 0.1 - 0.1 - 1.5 + 0.05 = 1.35.
            return p.PostBox.Size.Y - Sink - p.BeamBox.Size.Y / 2 - p.HangerBox.Size.Y + Overlap;
        }

        /// <summary>The height a ring's tray sits at: given for the upright pieces, worked out from the
        /// slant for slanted ones. Public, so every caller reads the one formula.</summary>
        public static float RingTrayLowFor(RingBasketPieces p, float trayLow)
        {
            // For slanted pieces the given trayLow is ignored: the height a third of the way up
            // the slant, less SlantSink. A 3 m slant along an axis straight up with a 0.1 m sink
            // gives 1 - 0.1 = 0.9.
            return p.SlantAxis.Y > 0
                 ? p.SlantLength / 3 * p.SlantAxis.Y / p.SlantAxis.Length - p.SlantSink
                 : trayLow;
        }

        /// <summary>Radius from the centre to the middle of an edge of the eight-sided ring.</summary>
        public static float RingApothem(float side = RingSide)
        {
            // Side over twice tan 22.5 degrees: a 2 m side gives about 2.414 m.
            return (float)(side / (2 * Tan22));
        }

        /// <summary>The rim's top: the slope's rise out to the edge, plus two layers of beams.</summary>
        public static float RingRimTop(RingBasketPieces p, float trayLow, float slopeDeg,
                                       float side = RingSide)
        {
            // The slope rises by tan(slope) over the apothem, then two beam layers stack on it.
            // Tray 0.5 m, 2 m side, 20 degrees and 0.2 m beams give about 0.5 + 0.879 + 0.4 =
            // 1.78.
            return trayLow + RingApothem(side) * (float)Math.Tan(slopeDeg * Math.PI / 180)
                   + 2 * p.BeamBox.Size.Y;
        }

        /// <summary>The ring basket: a slope of tiles in eight bands, two layers of beams along the rim,
        /// two rings of crowns round the pole and the chains hanging from them. Slanted pieces
        /// (<c>SlantAxis.Y</c> above 0) lay their chains along the slant; upright ones lean them by
        /// <paramref name="leanDeg"/>, and must not reach down into the tray.</summary>
        public static List<BasketPart> BuildRing(RingBasketPieces p, float trayLow, float slopeDeg,
                                                 float leanDeg = 45, float sideLen = RingSide,
                                                 float? bandOverRim = null,
                                                 int chains = 16)
        {
            var parts = new List<BasketPart>();
            trayLow = RingTrayLowFor(p, trayLow);            // already raised: every position below reads it
            float capH    = p.CrownBox.Size.Y;
            float poleH   = p.PoleBox.Size.Y;
            float poleOff = Thickness(p.PoleBox) / 2;
            // A positive SlantAxis.Y picks the slanted layout for the pole height, the crowns and
            // the chains.
            bool slanted  = p.SlantAxis.Y > 0;

            float chainTopR = 0;
            float hangY;
            float poleTop;
            if (slanted)
            {
                // The cosine and sine of the slant's angle from vertical.
                float cos = p.SlantAxis.Y / p.SlantAxis.Length;
                float sin = (float) Math.Sqrt(Math.Max(0, 1 - cos * cos));
                // The chains' upper ends are set out by the pole's half thickness plus half a
                // chain's thickness, and leaned sideways by two thirds of the slant times its
                // sine. chainTopR is their horizontal distance from the pole's axis.
                float hx  = poleOff + Thickness(p.LongHangerBox) / 2;
                float len = 2 * p.SlantLength / 3;
                chainTopR = (float) Math.Sqrt(hx * hx + (len * sin) * (len * sin));
                // Two thirds of the slant above the tray, matching the third below that
                // RingTrayLowFor puts under it.
                hangY     = trayLow + len * cos;
                // The pole stops 0.3 m above the crowns' top, or at its full height if that is
                // lower.
                poleTop   = Math.Min(poleH - Sink, hangY + capH + RingCap);
            }
            else if (bandOverRim.HasValue)
            {
                // the crowns at a set height over the rim; the pole no taller than it needs to be
                hangY    = RingRimTop(p, trayLow, slopeDeg, sideLen) + bandOverRim.Value - capH;
                poleTop  = Math.Min(poleH - Sink, hangY + capH + RingCap);
            }
            else
            {
                // With neither a slant nor a set band height, the crowns' top is the pole's top.
                hangY = poleTop = poleH - Sink;              // the crowns at the pole's top
            }
            parts.Add(Place(p.Pole, p.PoleBox, new V3(0, poleTop - poleH / 2, 0), 0));

            float apothem = RingApothem(sideLen);              // to the middle of an edge
            double slopeRad = slopeDeg * Math.PI / 180;
            // The slope's height where it meets the beams at the apothem.
            float rim = trayLow + apothem * (float) Math.Tan(slopeRad); // the rim's top here
            float tw  = p.TileBox.Size.X;
            float td  = p.TileBox.Size.Z;
            float th  = p.TileBox.Size.Y;

            // the slope: overlapping bands around the ring, a row of tiles across each
            float band = td * (float) Math.Cos(slopeRad);
            for (int oct = 0; oct < 8; oct++)
            {
                float yaw = 45 * oct;
                V3 outDir  = RotateY(new V3(0, 0, 1), yaw);
                V3 around  = RotateY(new V3(1, 0, 0), yaw);
                // Band centres step out from half a band while a band's inner edge is still inside
                // the apothem.
                for (float r = band / 2; r - band / 2 < apothem; r += band)
                {
                    // The last band is pulled in so its outer edge reaches no further than the
                    // beams' outer face.
                    float reach = Math.Min(r, apothem + Thickness(p.BeamBox) - band / 2);
                    // Half the width of this eighth of the octagon at the band's outer edge,
                    // capped at the apothem.
                    float half  = (float) (Math.Min(reach + band / 2, apothem) * Tan22);
                    // Enough tiles to span that width, at least one, with the same epsilon
                    // rounding as the walls.
                    int n       = Math.Max(1, (int) Math.Ceiling(2 * half / tw - 1e-3));
                    // Each band sits on the slope at its own distance out; its tiles hang half
                    // their height below it.
                    float y0    = trayLow + reach * (float) Math.Tan(slopeRad);
                    for (int t = 0; t < n; t++)
                    {
                        float across = (t - (n - 1) / 2f) * tw;
                        V3 pos = outDir * reach + around * across + new V3(0, y0 - th / 2, 0);
                        // Each tile turns to face its eighth and tilts by the slope angle.
                        parts.Add(PlaceTilted(p.Tile, p.TileBox, pos, yaw, -slopeDeg));
                    }
                }
            }

            // the rim: two layers of beams along every edge, on the slope's top
            float beamSpan = Math.Max(p.BeamBox.Size.X, p.BeamBox.Size.Z);
            float beamT    = Thickness(p.BeamBox);
            float beamH    = p.BeamBox.Size.Y;
            float beamYaw  = AlongX(p.BeamBox);
            // Beams per edge, at least one. The end beams' ends meet the edge's ends. A 2 m side
            // with 1.5 m beams gives 2 beams, a 0.5 m step and centres at ±0.25.
            int perSide    = Math.Max(1, (int) Math.Ceiling(sideLen / beamSpan - 1e-3));
            float step     = perSide > 1 ? (sideLen - beamSpan) / (perSide - 1) : 0;
            for (int layer = 0; layer < 2; layer++)
                for (int octb = 0; octb < 8; octb++)
                {
                    float yaw = 45 * octb;
                    V3 outDir = RotateY(new V3(0, 0, 1), yaw);
                    V3 around = RotateY(new V3(1, 0, 0), yaw);
                    for (int t = 0; t < perSide; t++)
                    {
                        float along = (t - (perSide - 1) / 2f) * step;
                        // overlapping beams stepped out a little, so their faces do not fight
                        float dense = step < beamSpan - 1e-3f ? t * 0.02f : 0;
                        // Beams stand just outside the apothem, their inner face on it, in two
                        // layers over the rim height.
                        V3 pos = outDir * (apothem + beamT / 2 + dense) + around * along
                               + new V3(0, rim + (layer + 0.5f) * beamH, 0);
                        parts.Add(Place(p.Beam, p.BeamBox, pos, beamYaw + yaw));
                    }
                }

            // the crowns: an inner ring at the hanging height, a wider one on top of it, turned half a step
            float crownLen = Math.Max(p.CrownBox.Size.X, p.CrownBox.Size.Z);
            float crownT  = Thickness(p.CrownBox);
            float crownYaw = AlongX(p.CrownBox);
            // Crowns are centred half their height under hangY, so their top is at the hanging
            // height.
            float crownY  = hangY - capH / 2;
            // The inner ring's crowns reach in past the pole by a little.
            float innerR  = crownLen / 2 + poleOff / 2;
            float outerR  = innerR + crownLen / 2;
            if (slanted)
            {
                // For slanted pieces the outer radius is chosen so that topR below comes to
                // exactly chainTopR. That puts the top ring over the chains' upper ends.
                outerR = chainTopR / (float) Math.Cos(22.5 * Math.PI / 180);
                innerR = outerR - crownLen / 2;
            }
            float topY    = crownY + capH;
            // The top ring's apothem: its crowns lie along the edges of an octagon at this
            // distance.
            float topR    = outerR * (float) Math.Cos(22.5 * Math.PI / 180);
            for (int oct = 0; oct < 8; oct++)
            {
                float yaw = 45 * oct + 22.5f;
                V3 outDir = RotateY(new V3(0, 0, 1), yaw);
                // The inner crowns are offset half a step and turned a further 90 degrees, so they
                // point outward rather than along the ring.
                parts.Add(Place(p.Crown, p.CrownBox, outDir * innerR + new V3(0, crownY, 0), crownYaw + yaw + 90));
            }
            for (int oct = 0; oct < 8; oct++)
            {
                float yaw = 45 * oct;
                V3 outDir = RotateY(new V3(0, 0, 1), yaw);
                parts.Add(Place(p.Crown, p.CrownBox, outDir * topR + new V3(0, topY, 0), crownYaw + yaw));
            }

            // the chains: sixteen ways round, or eight
            float lhT      = Thickness(p.LongHangerBox);
            // The chains' tops sit just under the top ring's centre.
            float chainTop = topY - capH / 2 + lhT / 2;      // a chain's top, under the top ring
            // Half a chain's thickness past the pole's surface: the distance from the pole's axis
            // that each chain passes at.
            float chainIn  = poleOff + lhT / 2;
            float chainLen = slanted ? p.SlantLength : p.LongHangerBox.Size.Y;
            // For slanted pieces the pitch is the slant's angle from vertical; for upright ones it
            // is leanDeg.
            double pitch   = slanted ? Math.Acos(Math.Min(1, p.SlantAxis.Y / p.SlantAxis.Length)) : leanDeg * Math.PI / 180;
            float sinP     = (float) Math.Sin(pitch), cosP = (float) Math.Cos(pitch);
            // The slant's heading from above, taken off each chain's yaw below.
            float slantYaw = slanted ? (float) (Math.Atan2(p.SlantAxis.X, p.SlantAxis.Z) * 180 / Math.PI) : 0;
            float lowest   = float.MaxValue;                 // to prove a chain reaches no lower than the tray
            for (int octc = 0; octc < 16; octc++)
            {
                float yaw = 22.5f * octc;
                // Only 8 skips the odd steps; any other count gives sixteen chains.
                if (chains == 8 && octc % 2 == 1) continue;
                V3 outDir = RotateY(new V3(0, 0, 1), yaw);
                V3 around = RotateY(new V3(1, 0, 0), yaw);
                V3 a, b, dir;
                if (slanted)
                {
                    // along the slant, a third of it below the tray's height
                    V3 run  = around * sinP + new V3(0, cosP, 0);
                    // The chain passes the tray height at chainIn from the pole's axis.
                    V3 root = outDir * chainIn + new V3(0, trayLow, 0);
                    // A third of the chain reaches below the tray and two thirds above it,
                    // matching RingTrayLowFor.
                    b = root + run * -(chainLen / 3);
                    a = root + run * (2 * chainLen / 3);
                    dir = around * -1;
                }
                else
                {
                    // from the crown ring, leaning in past the pole
                    float chainR = (octc % 2 == 0 ? topR : outerR) - crownT / 2;
                    a = outDir * chainR + new V3(0, chainTop, 0);
                    // The horizontal direction from a that passes the pole's axis at exactly
                    // chainIn, so the chain leans in past the pole without crossing it.
                    dir = (outDir * -(float) Math.Sqrt(Math.Max(0, chainR * chainR - chainIn * chainIn))
                         + around * chainIn).Normalized;
                    // The lower end: the chain's length tilted by the pitch, along dir and
                    // downward.
                    b = a + dir * (chainLen * sinP) + new V3(0, -chainLen * cosP, 0);
                }
                V3 mid = (a + b) * 0.5f;
                // The chain's yaw faces back along dir; it is centred at the midpoint of its two
                // ends.
                float yawOut = (float) (Math.Atan2(-dir.X, -dir.Z) * 180 / Math.PI);
                if (slanted)
                    parts.Add(Place(p.LongHanger, p.LongHangerBox, mid, yawOut - slantYaw));
                else
                    parts.Add(PlaceTilted(p.LongHanger, p.LongHangerBox, mid, yawOut, leanDeg));
                // Tracks the lowest chain end for the check below; slanted chains reach under the
                // tray on purpose and are not checked.
                lowest = Math.Min(lowest, b.Y);
            }

            if (!slanted && lowest <= trayLow)
                throw new ArgumentException(string.Format(
                    "chains reach {0} m, down into the tray at {1} m", lowest, trayLow));
            return parts;
        }

        /// <summary>A piece placed tilted: yaw about Y, pitch about X.</summary>
        public static BasketPart PlaceTilted(string prefab, Box box, V3 target, float yaw, float pitch)
        {
            // Rotate uses pitch then yaw, so the box centre lands at target after the same turn is
            // applied to the piece.
            return new BasketPart { Prefab = prefab,
                Pivot = target - Rotate(box.Center, yaw, pitch), Yaw = yaw, Pitch = pitch };
        }

        /// <summary>
        /// Pitch about X first, then yaw about Y, in degrees, around the origin.
        /// </summary>
        public static V3 Rotate(V3 v, float yawDeg, float pitchDeg)
        {
            // Pitch about X first, then the result is turned about Y.
            double p = pitchDeg * Math.PI / 180;
            float cp = (float) Math.Cos(p), sp = (float) Math.Sin(p);
            return RotateY(new V3(v.X, v.Y * cp - v.Z * sp, v.Y * sp + v.Z * cp), yawDeg);
        }

        static void AddFunnel(List<BasketPart> parts, string roof, Roof edges, float funnelLow)
        {
            // Four roofs at 90-degree steps. Each pivot is set so the roof's rotated LowEdge point
            // lands on the axis at funnelLow, so the low edges meet in the middle.
            for (int j = 0; j < 4; j++)
            {
                float y = 90f * j;
                parts.Add(new BasketPart { Prefab = roof,
                    Pivot = new V3(0, funnelLow, 0) - RotateY(edges.LowEdge, y), Yaw = y });
            }
        }

        static void AddSquare(List<BasketPart> parts, string prefab, Box box, float half, float y, float yawX)
        {
            // Two pieces along X at ±half on Z, and two turned 90 degrees at ±half on X: the four
            // sides of a square.
            parts.Add(Place(prefab, box, new V3(0, y, half), yawX));
            parts.Add(Place(prefab, box, new V3(0, y, -half), yawX));
            parts.Add(Place(prefab, box, new V3(half, y, 0), yawX + 90));
            parts.Add(Place(prefab, box, new V3(-half, y, 0), yawX + 90));
        }

        public static BasketPart Place(string prefab, Box box, V3 target, float yaw)
        {
            // target is where the box centre ends up. A box centred at (0, 1, 0), placed at (0, 2,
            // 0) with yaw 0, gets pivot (0, 1, 0).
            return new BasketPart { Prefab = prefab,
                Pivot = target - RotateY(box.Center, yaw), Yaw = yaw };
        }

        /// <summary>About Y, clockwise seen from above, degrees.</summary>
        public static V3 RotateY(V3 v, float yawDeg)
        {
            double a = yawDeg * Math.PI / 180;
            float c = (float) Math.Cos(a), s = (float) Math.Sin(a);
            // At 90 degrees, (1, 0, 0) becomes (0, 0, -1) and (0, 0, 1) becomes (1, 0, 0).
            return new V3(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
        }

        /// <summary>
        /// The yaw that lays the box's longer horizontal side along X; on a tie X is kept.
        /// </summary>
        static float AlongX(Box b) { return b.Size.X >= b.Size.Z ? 0 : 90; }
        static float Thickness(Box b) { return Math.Min(b.Size.X, b.Size.Z); }

        public static Dictionary<string, int> Count(List<BasketPart> parts)
        {
            var counts = new Dictionary<string, int>();
            foreach (var p in parts)
            {
                // TryGetValue leaves c at 0 for a prefab not yet seen, so it starts counting at 1.
                int c; counts.TryGetValue(p.Prefab, out c);
                counts[p.Prefab] = c + 1;
            }
            return counts;
        }

        /// <summary>
        /// Used for the octagon's apothem and the width of each band.
        /// </summary>
        static readonly double Tan22 = Math.Tan(22.5 * Math.PI / 180);
    }
}
