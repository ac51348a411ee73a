/*
 * Decides when a disc has come to rest by keeping an anchor point and the time the anchor was set.
 * A feed farther than the still distance from the anchor moves the anchor and restarts the clock.
 * Once the still time has passed, every feed returns true and records the point. The last dry
 * position is kept apart from this, on every dry feed.
 */
namespace ShieldGolf.Core
{
    // Notices when a thrown disc has been still for long enough, and remembers the last place it was
    // off the water. "Still" allows drifting no more than a small distance, a tenth of a metre by
    // default. Feed it once per frame, with the time as the caller reads it.
    public sealed class SettleTracker
    {
        readonly double _stillSec;
        readonly float _stillMetres;
        bool _hasAnchor;
        V3 _anchor;
        double _anchorTime;

        // The settled point, whether it is on water, and the last place the disc was fed off the water.
        public V3 Point;
        public bool Water;
        public V3 LastDry;
        public bool HasDry;

        public SettleTracker(double stillSec = 1.0, float stillMetres = 0.1f)
        {
            _stillSec = stillSec;
            _stillMetres = stillMetres;
        }

        // Returns true once the disc has stayed within the still distance for the still time.
        public bool Feed(V3 pos, bool water, double now)
        {
            // Distance is measured from the anchor, not from the last frame, so slow creep adds
            // up. At 0.05 m per frame the anchor holds for two frames and moves on the third, at
            // 0.15 m.
            if (!_hasAnchor || (pos - _anchor).Length > _stillMetres)
            {
                _hasAnchor = true;
                _anchor = pos;
                _anchorTime = now;
            }
            if (!water)
            {
                LastDry = pos;
                HasDry = true;
            }
            // With the default 1 s, an anchor set at t = 3.0 first returns true at t = 4.0. It
            // keeps returning true on later feeds, updating Point each time.
            if (now - _anchorTime < _stillSec)
            {
                return false;
            }
            Point = pos;
            Water = water;
            return true;
        }
    }
}
