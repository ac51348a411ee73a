/*
 * Keeps the minimap's course pins in step with the most recently requested pin list. Show and
 * Clear only record what is wanted and reset the flags. Tick is called repeatedly and does the
 * real work once a minimap exists: it adds one pin per entry and remembers exactly which pin
 * objects it added, so Drop can later remove those and no others. _placed stops further work once
 * the pins match the request. _failed stops retries after an exception until the next Show or
 * Clear.
 */
using System;
using System.Collections.Generic;
using ShieldGolf.Core;
using Splatform;
using UnityEngine;

namespace ShieldGolf
{
    public static class CourseMap
    {
        /// <summary>
        /// _want is the requested list, _shown the list last placed, _added the pin objects AddPin
        /// returned, and _map the minimap they went on.
        /// </summary>
        private static List<MapPin> _want;
        private static List<MapPin> _shown;
        private static List<Minimap.PinData> _added;
        private static Minimap _map;
        private static bool _placed;
        private static bool _failed;

        public static void Show(List<MapPin> pins)
        {
            // Null is treated as an empty list, so the next Tick removes any current pins and adds
            // none.
            _want = pins ?? new List<MapPin>();
            _placed = false;
            _failed = false;
        }

        public static void Clear()
        {
            Drop();
            _want = null;
            // Drop has already removed the pins, and setting _placed keeps Tick idle until Show is
            // called again.
            _placed = true;
            _failed = false;
        }

        public static void Tick()
        {
            if (_placed || _failed)
                return;
            try
            {
                TryApply();
            }
            catch (Exception e)
            {
                // After a failure Tick does nothing more, so the warning is logged once rather
                // than every frame.
                _failed = true;
                Plugin.Log.LogWarning("[shieldgolf] map pins failed: " + e.Message);
            }
        }

        private static void TryApply()
        {
            if (_want == null)
            {
                _placed = true;
                return;
            }
            Minimap map = Minimap.instance;
            // With no minimap yet, _placed stays false and the next Tick tries again.
            if (map == null)
                return;
            // The same minimap and the same pins as last time mean nothing has changed, so
            // identical pins are not removed and re-added.
            if (_map == map && _added != null && MapPins.Same(_shown, _want))
            {
                _placed = true;
                return;
            }
            Drop();
            List<Minimap.PinData> added = new List<Minimap.PinData>(_want.Count);
            try
            {
                foreach (MapPin pin in _want)
                {
                    // Basket entries get the Icon0 pin type and every other kind gets Icon3.
                    Minimap.PinType type = pin.Kind == MapMark.Basket ? Minimap.PinType.Icon0 : Minimap.PinType.Icon3;
                    added.Add(map.AddPin(UnityV3.ToUnity(pin.Pos), type, pin.Name ?? "", false, false, 0L, default(PlatformUserID)));
                }
            }
            catch
            {
                // If AddPin throws partway through, the pins added so far are removed before
                // rethrowing, so no untracked pins stay on the map; Tick then sets _failed.
                foreach (Minimap.PinData data in added)
                    map.RemovePin(data);
                throw;
            }
            // State is recorded only after every pin was added.
            _map = map;
            _added = added;
            _shown = _want;
            _placed = true;
            Plugin.Log.LogInfo("[shieldgolf] map pins: " + _want.Count.ToString());
        }

        private static void Drop()
        {
            // Pins are removed only from a minimap that is still the current one; otherwise the
            // references are simply dropped.
            if (_added != null && _map != null && Minimap.instance == _map)
            {
                foreach (Minimap.PinData data in _added)
                    _map.RemovePin(data);
            }
            _added = null;
            _map = null;
            _shown = null;
            _placed = false;
        }
    }
}
