namespace ShieldGolf
{
	using System;
	using ShieldGolf.Core;
	using UnityEngine;

	// The aim readout: tilt, how many degrees off the nose points, and which way the ball
	// curls, drawn under the hotbar while a tilt is held. The tournament's status line is
	// drawn centered at the top. Overlay only — the tilt's own state is untouched.
	public static class AimHud
	{
		private const int X = 24;
		private const int FontSize = 20;
		private const int LineGap = 26;
		private const int UnderHotbar = 8; // px below the hotbar's lowest pixel
		private const int FallbackY = 150; // if the hotbar cannot be measured
		private const float RemeasureSec = 0.5f;
		private const int TopMargin = 12;
		private static readonly string[] NoLines = new string[0];
		private static GUIStyle _text;
		private static GUIStyle _shadow;
		private static float _top = FallbackY;
		/// <summary>
		/// Starts more than RemeasureSec in the past so the first drawn frame measures at once.
		/// </summary>
		private static float _measured = -10f;

		// The hotbar's lower edge is re-measured every RemeasureSec so the readout follows
		// UI-scale changes without a per-frame cost.
		public static void Draw()
		{
			// IMGUI calls Draw for layout and input events too; drawing only on Repaint avoids
			// doubled work and keeps the timer check once per frame.
			if (Event.current.type != EventType.Repaint)
				return;
			var player = Player.m_localPlayer;
			if (player == null || player.IsDead())
				return;
			var aiming = Plugin.AimReadoutOn.Value && PlayerPatches.Input.Tilting;
			// The tournament status is shown while armed or while the tournament holds the lie.
			var verdict = PlayerPatches.Input.Armed || TournamentClient.HoldsLie ? TournamentClient.Status(player) : null;
			if (!aiming && verdict == null)
				return;
			// GUI.skin is only readable inside OnGUI, so the styles are built lazily here rather
			// than in a static initializer.
			if (_text == null)
			{
				_text = new GUIStyle(GUI.skin.label) { fontSize = FontSize };
				_text.normal.textColor = new Color(1f, 0.95f, 0.8f);
				_shadow = new GUIStyle(_text);
				_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
			}

			if (Time.unscaledTime - _measured > RemeasureSec)
			{
				_measured = Time.unscaledTime;
				_top = UnderTheHotbar();
			}
			var lines = aiming ? AimReadout.Lines(PlayerPatches.Input.TiltDeg, PlayerPatches.Input.NoseDeg, PlayerPatches.Input.Forehand) : NoLines;
			if (verdict != null)
			{
				// Centered at the top of the screen.
				var size = _text.CalcSize(new GUIContent(verdict)).x;
				// Clamped to zero so a status wider than the screen starts at the left edge
				// instead of off-screen.
				var rect = new Rect(Mathf.Max(0f, (Screen.width - size) / 2f), TopMargin, size + 8f, LineGap + 4);
				GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), verdict, _shadow);
				GUI.Label(rect, verdict, _text);
			}
			for (var i = 0; i < lines.Length; i++)
			{
				var rect = new Rect(X, _top + i * LineGap, 700, LineGap + 4);
				GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), lines[i], _shadow);
				GUI.Label(rect, lines[i], _text);
			}
		}

		private static float UnderTheHotbar()
		{
			// The lowest screen point of any of the hotbar's rect transforms, not Screen.height.
			try
			{
				var hud = Hud.instance;
				if (hud == null)
					return FallbackY;
				var bar = hud.GetComponentInChildren<HotkeyBar>(true);
				if (bar == null)
					return FallbackY;
				var canvas = bar.GetComponentInParent<Canvas>();
				// An overlay canvas maps world corners to screen points with no camera; other
				// render modes need the root canvas's camera.
				var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
				// Across every row, in screen space.
				var low = float.MaxValue;
				var corners = new Vector3[4];
				// Inactive children are skipped so hidden slots do not pull the edge down.
				foreach (var row in bar.GetComponentsInChildren<RectTransform>(false))
				{
					row.GetWorldCorners(corners);
					foreach (var corner in corners)
					{
						var p = RectTransformUtility.WorldToScreenPoint(cam, corner);
						if (p.y < low)
							low = p.y;
					}
				}
				// Still MaxValue means the bar had no rect transforms to measure.
				if (low == float.MaxValue)
					return FallbackY;
				// Screen points from WorldToScreenPoint grow upward from the bottom, while GUI
				// rects grow downward from the top, so the lowest point becomes Screen.height -
				// low. Example: height 1080, low 900 gives 188. The upper bound keeps about two
				// lines on screen.
				return Mathf.Clamp(Screen.height - low + UnderHotbar, 0f, Screen.height - 52);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[shieldgolf] aim readout: hotbar not measured: " + ex.Message);
				return FallbackY;
			}
		}
	}
}
