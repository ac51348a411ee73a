using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf {
  /// <summary>
  /// The placement ring around a lie, drawn on the ground for everyone who
  /// holds one: green where a placed shield keeps it, amber where it does not.
  /// Inside or not is Tournament.InLieArea's answer for where the player stands.
  /// </summary>
  public static class LieRing {
    static readonly Color Inside = new Color(0.10f, 1f, 0.20f);
    static readonly Color Outside = new Color(1f, 0.50f, 0.10f);
    const float Width = 0.15f;
    const float MoveMetres = 0.2f;

    static LineRenderer _ring;
    /// <summary>
    /// A NaN centre makes the first distance test fail, but the disabled ring forces the first
    /// build anyway.
    /// </summary>
    static Vector3 _centre = new Vector3(float.NaN, 0f, 0f);
    static float _radius;
    static bool _inside;

    public static void Tick(Player p) {
      // Dead players and players without a lie: the ring is hidden.
      if (p == null || p.IsDead() || !TournamentClient.HoldsLie) { Hide(); return; }

      Round round = TournamentClient.State.Mine;
      Vector3 centre = UnityV3.ToUnity(round.Lie);
      // Radius and the inside test both depend on the round; on a basket lie, the second limit is
      // effectively unbounded, and otherwise it is 0.5.
      float radius = Tournament.LockRadius(round);
      bool inside = Tournament.InLieArea(round, UnityV3.ToV3(p.transform.position),
        radius, round.LieOnBasket ? float.MaxValue : 0.5f);

      if (_ring == null) Create();
      // The arc is rebuilt only when the ring was hidden, the lie moved more than 0.2 m, or the
      // radius changed, not every frame.
      if (!_ring.enabled || (centre - _centre).sqrMagnitude > MoveMetres * MoveMetres || radius != _radius)
        Build(centre, radius);
      // The colour is set only on a change of side or when the ring reappears; _inside is stale
      // while hidden.
      if (inside != _inside || !_ring.enabled) {
        _inside = inside;
        Color c = inside ? Inside : Outside;
        _ring.startColor = _ring.endColor = c;
        if (_ring.material != null) _ring.material.color = c;
      }
      _ring.enabled = true;
    }

    static void Build(Vector3 centre, float radius) {
      _centre = centre;
      _radius = radius;
      Round round = TournamentClient.State.Mine;
      // 24 points along the arc, draped on the ground at the lie's height.
      V3[] arc = Rings.LieArc(UnityV3.ToV3(centre), Tournament.Toward(round), radius,
        round.LieOnBasket ? float.MaxValue : 0.5f, 24);
      GroundLine.Drape(_ring, arc, centre.y, false);
    }

    static void Create() {
      _ring = GroundLine.New("shieldgolf_lie_ring", Inside, Width);
    }

    static void Hide() { if (_ring != null) _ring.enabled = false; }
  }
}
