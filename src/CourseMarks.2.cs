/*
 * Draws two kinds of ground markings for the local player. One is a green outline of the next tee,
 * which Tick keeps in step with the player's round from TournamentClient.State. The other is three
 * rings that Find lights around the last thrown shield or the round's lie. Tick must run
 * regularly, because it is what shows or hides the tee outline and turns the find rings off once
 * their time is up.
 */
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf;

public static class CourseMarks
{
    private static readonly Color TeeGreen = new(0.1f, 1f, 0.2f);
    private static readonly Color[] FindColours = { new(0.95f, 0.85f, 0.25f), new(0.95f, 0.6f, 0.2f), new(0.9f, 0.3f, 0.25f) };

    private const float Width = 0.2f;
    private const float FindSec = 30f;
    private const float TeeInset = 0.15f;

    private static LineRenderer _tee;                  // the next tee's boundary, kept up by Tick
    private static LineRenderer[] _find;               // the throw finder's rings, lit now and then
    /// <summary>
    /// Each Find sets this FindSec seconds ahead, so a second Find restarts the full time.
    /// </summary>
    private static float _findUntil = -1f;
    private static string _teeKey;                     // the box the shown ring was draped to, so draping runs only when it changes
    public static ZDOID LastThrown = ZDOID.None;       // the shield last thrown, for the finder

    public static void Tick(Player p)
    {
        TickTee(p);
        if (_find != null && Time.time > _findUntil) foreach (var l in _find) l.enabled = false;
    }

    // The ring around the tee of the hole ahead: shown while the round waits to start, or between holes.
    private static void TickTee(Player p)
    {
        Round my = TournamentClient.State?.Mine;
        // && binds tighter than ||, so the ring shows while Waiting, or while Playing with the
        // hole not yet open.
        bool show = p != null && !p.IsDead() && TournamentClient.On && my != null
            && (my.Status == RoundStatus.Waiting || my.Status == RoundStatus.Playing && !my.HoleOpen)
            && my.HoleIndex < my.Holes.Count
            && my.Holes[my.HoleIndex].HasTee;
        // Clearing the key when the ring is hidden makes the next show drape it again.
        if (!show) { if (_tee != null) _tee.enabled = false; _teeKey = null; return; }
        TeeBox tee = my.Holes[my.HoleIndex].Tee;
        // Values are rounded to one decimal, so a MinX of 12.31 and one of 12.34 both give 12.3
        // and reuse the existing drape.
        string key = $"{tee.MinX:0.0},{tee.MinZ:0.0},{tee.MaxX:0.0},{tee.MaxZ:0.0}";
        if (_tee == null) _tee = GroundLine.New("shieldgolf_next_tee", TeeGreen, Width);
        if (key != _teeKey) { _teeKey = key; GroundLine.Drape(_tee, Rings.TeeOutline(tee, 0.5f, TeeInset), tee.Y, false); }
        _tee.enabled = true;
    }

    // The throw finder: three rings around the last thrown shield (or the lie when none can be seen), for
    // FindSec seconds. The message also gives the distance, so a far throw is still found.
    public static string Find(Player p)
    {
        Vector3? at = null;
        if (!LastThrown.IsNone())
        {
            var z = ZDOMan.instance?.GetZDO(LastThrown);
            if (z != null) at = z.GetPosition();
        }
        var round = TournamentClient.State?.Mine;
        // Falls back to the round's lie when LastThrown is None or its ZDO is not known here.
        if (!at.HasValue && round is { HasLie: true }) at = UnityV3.ToUnity(round.Lie);
        if (!at.HasValue) return "no thrown shield to find (or it is too far for this game to know)";
        if (_find == null)
        {
            _find = new LineRenderer[FindColours.Length];
            for (int i = 0; i < _find.Length; i++) _find[i] = GroundLine.New("shieldgolf_find_" + i, FindColours[i], Width);
        }
        for (int i = 0; i < _find.Length; i++)
        {
            GroundLine.Drape(_find[i], Rings.Circle(UnityV3.ToV3(at.Value), Rings.FindRadii[i], 24), at.Value.y, true);
            _find[i].enabled = true;
        }
        _findUntil = Time.time + FindSec;
        // The distance ignores height: a player at (0, 30, 0) and a shield at (30, 0, 40) are 50 m
        // apart.
        float flat = p != null ? Vector3.Distance(new Vector3(p.transform.position.x, 0f, p.transform.position.z), new Vector3(at.Value.x, 0f, at.Value.z)) : 0f;
        return string.Format("your shield is {0:0} m away: rings at 10, 20 and 50 m around it for {1:0} s", flat, FindSec);
    }
}
