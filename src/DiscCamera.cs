/*
 * Takes over the camera after each game camera update to chase a thrown shield from behind and
 * above, easing toward that spot. Follow starts a chase with the shield, its throw direction and
 * the current camera position, and Landed tells the shared FollowState that the shield has come
 * down. Apply asks that state every frame whether to keep following. When a chase ends with the
 * shield at rest, the player's view turns toward where the shield was last seen.
 */
using System;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf;

public static class DiscCamera
{
    private const float Back = 6f;                 // metres behind the shield
    private const float Up = 2.5f;                 // metres above it
    private const float AboveGround = 1f;          // the camera never dips below this above the ground under it
    private const float Smooth = 6f;               // per second

    private static readonly FollowState State = new(1.5f);
    private static Rigidbody _target;              // the shield being followed, once one is found
    private static Vector3 _line;                  // its throw direction: the camera stays behind it, not between it and the thrower
    private static Vector3 _pos;                   // where the camera is now: approached, not jumped to
    private static Vector3 _lastTarget;            // where the shield was last seen, for turning the player to it

    private static readonly AccessTools.FieldRef<Character, Quaternion> LookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
    private static readonly AccessTools.FieldRef<Player, float> LookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");

    // After the game's own camera update, the view follows a thrown shield while a throw is being followed.

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    private static class UpdateCameraPatch
    {
        private static void Postfix(GameCamera __instance, float dt) => Apply(__instance.transform, dt);
    }

    public static void Follow(Rigidbody target, Vector3 line, Vector3 cameraNow)
    {
        if (!Plugin.FollowCamera.Value || target == null) return;
        _target = target;
        _line = line;
        // Starting from the camera's current position makes the first frames glide from there
        // instead of jumping behind the shield.
        _pos = cameraNow;
        State.Start();
    }

    public static void Landed(Rigidbody target)
    {
        // Landings of any other body are ignored.
        if (target == _target) State.Landed();
    }

    private static void Apply(Transform cam, float dt)
    {
        var p = Player.m_localPlayer;
        // A destroyed shield compares equal to null in Unity, so a despawned target also cancels
        // the chase.
        if (_target == null || p == null || p.IsDead() || GameCamera.InFreeFly()) State.Cancel();
        bool playerMoved = p != null && p.GetMoveDir().sqrMagnitude > 0.01f;
        // When State.Tick reports no chase and the state says it ended at rest, the player is
        // turned toward the last seen spot.
        if (!State.Tick(dt, PlayerPatches.Input.Armed, playerMoved)) { if (State.TakeEndedAtRest() && p != null && !p.IsDead()) Face(p, _lastTarget); return; }
        Vector3 aim = _target.position;
        _lastTarget = aim;
        Vector3 place = UnityV3.ToUnity(ChaseCam.Position(UnityV3.ToV3(aim), UnityV3.ToV3(_target.linearVelocity), UnityV3.ToV3(_line), Back, Up));
        // never through the ground
        if (ZoneSystem.instance != null) place.y = Mathf.Max(place.y, ZoneSystem.instance.GetGroundHeight(place) + AboveGround);
        // 1 - exp(-Smooth * dt) keeps the easing the same at any frame rate: at 60 fps it closes
        // about 9.5% of the gap each frame, and about 99.75% within a second.
        _pos = Vector3.Lerp(_pos, place, 1f - Mathf.Exp(-Smooth * dt));
        cam.position = _pos;
        cam.rotation = Quaternion.LookRotation(aim - _pos, Vector3.up);
    }

    // When a followed throw ends at rest, the player turns to look at where the shield was last seen.
    // A failure to turn the view is only logged.
    private static void Face(Player p, Vector3 at)
    {
        try
        {
            ChaseCam.LookAt(UnityV3.ToV3(p.GetEyePoint()), UnityV3.ToV3(at), out float yaw, out float pitch);
            LookYaw(p) = Quaternion.Euler(0f, yaw, 0f);
            LookPitch(p) = pitch;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[shieldgolf] could not turn the view to the shield: " + e.Message); }
    }
}
