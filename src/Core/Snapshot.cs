/*
 * Plain save-file shapes that mirror Hole, Card, Course and Round, with no behaviour of their own.
 * Vectors are float arrays and the card status is a string. The names stand as written: a round's
 * cards sit in rounds and a card's scores sit in card, so mapping code must use those names.
 */
using System.Collections.Generic;

namespace ShieldGolf.Core
{
    /// <summary>
    /// The saved shapes of a round, its holes and its cards.
    /// </summary>
    public sealed class CatchState
    {
        public bool  round;
        public float radius, halfX, halfZ, low, high;
    }

    public sealed class TeeState
    {
        public float minX, maxX, minZ, maxZ, y;
    }

    public sealed class HoleState
    {
        public int          number;
        public int          par;
        public int          design;
        public long         basketId;
        public float[]      origin;   // x, y, z
        public float        yaw;
        /// <summary>
        /// The @ prefix lets the keyword catch serve as the field name.
        /// </summary>
        public CatchState   @catch;
        public TeeState     tee;
        public bool         hasTee;
        public bool         hasBasket;
    }

    /// <summary>
    /// Card's LastWatch, ShieldGoneSince and LastPlayerPos have no field here. Status is stored as
    /// text rather than as CardStatus.
    /// </summary>
    public sealed class CardState
    {
        public string        userId, name, status, why, shield;
        public long          playerId;
        public List<HoleState> holes;
        public int           holeIndex, strokes, faults;
        public List<int>     card;        // the score line of every finished hole
        public float[]       lie, rest;   // vectors as float[3]
        public bool          hasLie, holeOpen, throwOpen, inHand;
        public bool          noShield, lieOnBasket;
        public double        startedAt, finishedAt;
    }

    public sealed class CourseState
    {
        public string        name;
        public List<HoleState> holes;
    }

    public sealed class RoundState
    {
        public string        name;
        public string        creator;
        public string        creatorName;
        public string        layout;
        public double        createdAt;
        public bool          closed;
        public List<HoleState> holes;
        /// <summary>
        /// This holds the round's cards, one CardState each.
        /// </summary>
        public List<CardState> rounds;
    }
}
