/*
 * Each frame after the game's own scripts, it checks whether the surveillance add-on's focus
 * session is running for the local player. While a session runs, it times a stalled exit, forces
 * that exit at most once per session, and keeps pushing back the start of corrections. When the
 * session ends, it opens a short correction window in which the camera container and camera are
 * snapped back to a body-local pose. That pose was learned per stance before any session was seen.
 * After the window, a snap happens only when the rig is far off sideways, and a leftover hold
 * component on the container is stopped once the session has been over long enough. All per-player
 * state is wiped whenever the local player object changes.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace CCTVBodyAnchorFix
{
    // Puts the local first-person camera back on the player body once LethalCCTV
    // has finished (or abandoned) a station or mainframe session.
    [DefaultExecutionOrder(32001)]
    internal sealed partial class CameraBodyAnchorGuard : MonoBehaviour
    {
        /// <summary>
        /// Restore rewrites the container's x/z only past 0.12 m of offset, and its height past
        /// 0.15 m. When the crouch pose has to be guessed from the standing one, the height limit
        /// widens to 0.8 m.
        /// </summary>
        private const float HorizontalToleranceMeters = 0.12f;
        private const float VerticalToleranceMeters = 0.15f;
        private const float UnlearnedCrouchToleranceMeters = 0.8f;
        /// <summary>
        /// Container and camera rotations are reset past 2 degrees. The camera's own position is
        /// reset past Maximum Camera Offset from its learned pivot (see Restore).
        /// </summary>
        private const float RotationToleranceDegrees = 2f;
        /// <summary>
        /// Once the correction window has closed, a restore only happens while the container sits
        /// more than 0.6 m off horizontally (see GrosslyOff).
        /// </summary>
        private const float GrossHorizontalMeters = 0.6f;
        /// <summary>
        /// Corrections run for 8 s, counted from the delayed start rather than from the session
        /// end.
        /// </summary>
        private const float CorrectionWindowSeconds = 8f;
        /// <summary>
        /// A not-focused, exit-in-progress state lasting longer than this counts as a stalled exit.
        /// </summary>
        private const float StuckExitSeconds = 4f;
        private const float HoldScanIntervalSeconds = 0.5f;
        private const float LogIntervalSeconds = 5f;

        /// <summary>
        /// Shared by every guard and kept until Unity reports the object destroyed. While it is
        /// missing, the lookup is retried at most once per second.
        /// </summary>
        private static GameNetworkManager _manager;
        private static float _nextManagerLookup;

        private PlayerControllerB _player;
        private MonoBehaviour _hold;
        /// <summary>
        /// Neutral container and camera poses, one per stance, learned only before the first
        /// session ends. A default RigPose has Valid false and means nothing has been learned yet.
        /// </summary>
        private RigPose _stand;
        private RigPose _crouch;
        /// <summary>
        /// Set when a session ends for this player. It stops further learning and is required
        /// before any restore.
        /// </summary>
        private bool _sessionSeen;
        private bool _inSession;
        private bool _warnedNoPose;
        /// <summary>
        /// Stays negative until a session ends; ReleaseStaleHold then treats the hold's age as
        /// zero.
        /// </summary>
        private float _sessionEndedAt = float.NegativeInfinity;
        /// <summary>
        /// Corrections are allowed from _restoreFrom onward; after _restoreUntil they happen only
        /// when the rig is grossly off.
        /// </summary>
        private float _restoreFrom;
        private float _restoreUntil;
        /// <summary>
        /// A value of -1 means no stalled exit is being timed.
        /// </summary>
        private float _exitFlagSince = -1f;
        /// <summary>
        /// Limits forced exits to one per session, because it is cleared only when a new session
        /// starts.
        /// </summary>
        private bool _forcedExit;
        private float _nextHoldScanAt;
        private float _nextLogAt;

        /// <summary>
        /// Stores the container's local pose and the camera's pose relative to the container, so a
        /// restore can rebuild both without world coordinates.
        /// </summary>
        private struct RigPose
        {
            internal bool Valid;
            /// <summary>
            /// Restore touches the camera only when this is true, meaning the camera was a direct
            /// child of the container at capture time.
            /// </summary>
            internal bool CameraIsChild;
            internal Vector3 ContainerLocalPosition;
            internal Quaternion ContainerLocalRotation;
            internal Vector3 CameraLocalPosition;
            internal Quaternion CameraLocalRotation;
        }

        /// <summary>
        /// Every early return leaves the state untouched. Disabling the mod or a dead player
        /// therefore pauses tracking, and only a change of player object resets it.
        /// </summary>
        private void LateUpdate()
        {
            if (!Plugin.Enabled.Value)
            {
                return;
            }

            // Throttled to one search per second until the add-on's type is found, so calling it
            // every frame is cheap.
            LethalCctvProbe.Resolve();
            if (!LethalCctvProbe.Found)
            {
                return;
            }

            PlayerControllerB player = ResolvePlayer();
            if (player == null || player.isPlayerDead)
            {
                return;
            }

            Transform container = player.cameraContainerTransform;
            Camera camera = player.gameplayCamera;
            if (container == null || camera == null)
            {
                return;
            }

            // Unscaled time keeps the delays and windows independent of Time.timeScale.
            float now = Time.unscaledTime;
            // Special interaction animations move the camera on purpose, so they block learning
            // and postpone restores.
            bool special = player.inSpecialInteractAnimation || player.enteringSpecialAnimation;

            if (LethalCctvProbe.IsSessionActive())
            {
                RunSession(container, camera, now, special);
            }
            else
            {
                FinishSession(player, container, camera, now, special);
            }
        }

        /// <summary>
        /// The first active frame resets exit tracking. Later frames time a stalled exit: if the
        /// exit flag is first seen at 10.0 s, the forced exit fires on the first frame after 14.0
        /// s.
        /// </summary>
        private void RunSession(Transform container, Camera camera, float now, bool special)
        {
            if (!_inSession)
            {
                _inSession = true;
                _exitFlagSince = -1f;
                _forcedExit = false;
            }
            else if (!LethalCctvProbe.IsFocused &&
                LethalCctvProbe.IsExitInProgress)
            {
                if (_exitFlagSince < 0f)
                {
                    _exitFlagSince = now;
                }
                else if (!_forcedExit &&
                    now - _exitFlagSince > StuckExitSeconds)
                {
                    _forcedExit = true;
                    Log("LethalCCTV's station exit has been running for " +
                        (now - _exitFlagSince).ToString("0.0") +
                        " s without returning the view; asking it to " +
                        "complete the handback.", force: true);
                    LethalCctvProbe.TryForceExit();
                    // The timer restarts, but _forcedExit stays set, so a still-stalled exit is
                    // not forced a second time this session.
                    _exitFlagSince = -1f;
                }
            }
            else
            {
                // An exit that cleared while the session went on is not timed on from its start.
                _exitFlagSince = -1f;
            }

            // Moved forward on every active frame, so no correction can start while a session is
            // running.
            _restoreFrom = now + Mathf.Clamp(
                Plugin.CorrectionDelaySeconds.Value, 0f, 5f);
        }

        /// <summary>
        /// The first inactive frame after a session records when it ended and opens the correction
        /// window. For example, with the session ending at 100 s and a 0.35 s delay, snaps are
        /// allowed from 100.35 s to 108.35 s, and after that only when the rig is more than 0.6 m
        /// off.
        /// </summary>
        private void FinishSession(PlayerControllerB player, Transform container,
            Camera camera, float now, bool special)
        {
            if (_inSession)
            {
                _inSession = false;
                _sessionSeen = true;
                _exitFlagSince = -1f;
                _sessionEndedAt = now;
                _hold = null;
                _nextHoldScanAt = 0f;
                _restoreFrom = now + Mathf.Clamp(
                    Plugin.CorrectionDelaySeconds.Value, 0f, 5f);
                _restoreUntil = _restoreFrom + CorrectionWindowSeconds;
            }

            // Learning runs before the guards below; Learn ignores every frame once a session has
            // been seen.
            if (!special)
            {
                Learn(player, container, camera);
            }

            // Without a finished session there is nothing to restore. Without a learned pose,
            // Restore warns once instead.
            if (!_sessionSeen)
            {
                return;
            }

            if (special)
            {
                // Each special-animation frame pushes the start to at least 0.25 s ahead.
                // _restoreUntil is not moved, so a long animation uses up part of the window.
                _restoreFrom = Mathf.Max(_restoreFrom, now + 0.25f);
                return;
            }

            if (now < _restoreFrom)
            {
                return;
            }

            // The hold scan only runs once corrections are due, and it keeps running after the
            // window has closed.
            ReleaseStaleHold(now, container);

            if (now > _restoreUntil && !GrosslyOff(player, container))
            {
                return;
            }

            Restore(player, container, camera);
        }

        // The neutral pose is recorded the way the game placed it. The rig is
        // written every frame while a session holds it still, so a transform
        // read mid-session would record the session pose and restore it later.
        private void Learn(PlayerControllerB player, Transform container, Camera camera)
        {
            if (_sessionSeen || _inSession)
            {
                return;
            }

            RigPose pose = Capture(player, container, camera);
            if (!pose.Valid)
            {
                return;
            }

            // Whichever stance the player is in overwrites that slot, so both slots track the
            // latest healthy pose until the first session ends.
            if (player.isCrouching)
            {
                _crouch = pose;
            }
            else
            {
                _stand = pose;
            }
        }

        /// <summary>
        /// Returns a pose with Valid false when the camera sits more than 0.35 m from the
        /// container's origin. A frame with the camera, say, 0.5 m away is simply not learned.
        /// </summary>
        private RigPose Capture(PlayerControllerB player, Transform container, Camera camera)
        {
            RigPose pose = new RigPose();
            pose.ContainerLocalPosition = container.localPosition;
            pose.ContainerLocalRotation = container.localRotation;

            Transform cameraTransform = camera.transform;
            // When the camera is the container itself, only the container pose matters, and the
            // camera is never touched on restore.
            if (cameraTransform == container)
            {
                pose.CameraIsChild = false;
                pose.Valid = true;
                return pose;
            }

            // Measured through world transforms, so the result is relative to the container even
            // when the camera is not its direct child.
            Vector3 cameraPosition = container.InverseTransformPoint(cameraTransform.position);
            Quaternion cameraRotation = Quaternion.Inverse(container.rotation) * cameraTransform.rotation;

            if (cameraPosition.magnitude > 0.35f)
            {
                return pose;
            }

            pose.CameraIsChild = cameraTransform.parent == container;
            pose.CameraLocalPosition = cameraPosition;
            pose.CameraLocalRotation = cameraRotation;
            pose.Valid = true;
            return pose;
        }

        /// <summary>
        /// Chooses the crouch pose when crouching and learned, otherwise the standing pose, and
        /// falls back to the crouch pose when no standing pose exists.
        /// </summary>
        private void Restore(PlayerControllerB player, Transform container, Camera camera)
        {
            bool crouching = player.isCrouching;
            RigPose pose = crouching && _crouch.Valid ? _crouch : _stand;
            if (!pose.Valid)
            {
                pose = _crouch;
            }

            if (!pose.Valid)
            {
                WarnNoPose();
                return;
            }

            // Crouching with only a standing pose learned means the height legitimately differs,
            // so the vertical check is widened and the live height is kept.
            bool crouchIsGuessed = crouching && !_crouch.Valid;

            string fixedSummary = string.Empty;
            Vector3 now = container.localPosition;
            Vector3 wanted = pose.ContainerLocalPosition;

            float horizontal = new Vector2(now.x - wanted.x, now.z - wanted.z).magnitude;
            float vertical = Mathf.Abs(now.y - wanted.y);

            bool horizontalGross = horizontal > HorizontalToleranceMeters;
            float verticalTolerance = crouchIsGuessed ? UnlearnedCrouchToleranceMeters : VerticalToleranceMeters;
            bool verticalGross = vertical > verticalTolerance;

            if (horizontalGross || verticalGross)
            {
                // Worked example, guessed crouch: standing pose y 0.60, live y 0.20, x/z 0.30 off.
                // The vertical offset of 0.40 is within 0.8, but the horizontal 0.30 exceeds 0.12,
                // so the container moves to the learned x/z and stays at y 0.20.
                float keepHeight = crouchIsGuessed && vertical < UnlearnedCrouchToleranceMeters
                    ? now.y
                    : wanted.y;
                container.localPosition = new Vector3(wanted.x, keepHeight, wanted.z);

                // The summary exists only for the log; an empty summary at the end means nothing
                // was changed.
                fixedSummary += "rig " + horizontal.ToString("0.00") + " m off the body";
                if (verticalGross)
                {
                    fixedSummary += " (" + vertical.ToString("0.00") + " m high)";
                }

                fixedSummary += "; ";
            }

            // The whole local rotation is snapped, including any yaw the container held.
            float turned = Quaternion.Angle(container.localRotation, pose.ContainerLocalRotation);
            if (turned > RotationToleranceDegrees)
            {
                container.localRotation = pose.ContainerLocalRotation;
                fixedSummary += "rig turned " + turned.ToString("0.0") + " deg; ";
            }

            if (pose.CameraIsChild)
            {
                Transform cameraTransform = camera.transform;

                if (cameraTransform.parent != container)
                {
                    // worldPositionStays is false, so the camera takes the container's space at
                    // once and the pivot check below measures it in that space.
                    cameraTransform.SetParent(container, false);
                    fixedSummary += "camera reattached; ";
                }

                Vector3 foundCamera = container.InverseTransformPoint(cameraTransform.position);
                Vector3 wantedCamera = pose.CameraLocalPosition;
                float cameraOffset = (foundCamera - wantedCamera).magnitude;
                if (cameraOffset > Mathf.Clamp(Plugin.SnapDistanceMeters.Value, 0.005f, 0.5f))
                {
                    cameraTransform.localPosition = pose.CameraLocalPosition;
                    fixedSummary += "camera " + cameraOffset.ToString("0.00") + " m off its pivot; ";
                }

                Quaternion cameraRotation = Quaternion.Inverse(container.rotation) * cameraTransform.rotation;
                float cameraDrift = Quaternion.Angle(cameraRotation, pose.CameraLocalRotation);
                if (cameraDrift > RotationToleranceDegrees)
                {
                    // Pitch is the look, so it is kept rather than overwritten.
                    Vector3 liveCameraEuler = cameraRotation.eulerAngles;
                    Vector3 targetCameraEuler = pose.CameraLocalRotation.eulerAngles;
                    // The live value is the container-relative rotation, which equals
                    // localRotation here because the camera was just made a direct child.
                    cameraTransform.localRotation = Quaternion.Euler(
                        liveCameraEuler.x, targetCameraEuler.y, targetCameraEuler.z);
                    fixedSummary += "camera turned " + cameraDrift.ToString("0.0") + " deg; ";
                }
            }

            if (fixedSummary.Length == 0)
            {
                return;
            }

            // Forced past the five-second throttle, but still silenced when LogCorrections is off.
            Log("Put the camera back on the body: " + fixedSummary.TrimEnd(' ', ';') + ".", force: true);
        }

        private void WarnNoPose()
        {
            // Warns once per player object, because ResolvePlayer clears this flag.
            if (_warnedNoPose)
            {
                return;
            }

            _warnedNoPose = true;
            Plugin.Log.LogWarning(
                "[CCTVBodyAnchorFix] No healthy camera pose was recorded before the CCTV session, " +
                "so the camera could not be re-anchored. This happens when the addon is installed " +
                "mid-run; restart the game once.");
        }

        private void ReleaseStaleHold(float now, Transform container)
        {
            // Clamped to 0–10 s; 0 turns the cleanup off entirely.
            float maximumAge = Mathf.Clamp(Plugin.StaleHoldSeconds.Value, 0f, 10f);
            if (maximumAge <= 0f || now < _nextHoldScanAt)
            {
                return;
            }

            // Scans at most twice a second.
            _nextHoldScanAt = now + HoldScanIntervalSeconds;

            _hold = LethalCctvProbe.FindActiveHold(container);
            if (_hold == null)
            {
                return;
            }

            // Age is counted from the session end. With a 2 s limit and a 100 s end, a hold found
            // at 101.5 s is left alone and is stopped at the first scan at or after 102 s.
            float heldSince = _sessionEndedAt > 0f ? _sessionEndedAt : now;
            if (now - heldSince < maximumAge)
            {
                return;
            }

            string stopped;
            if (LethalCctvProbe.TryStopHold(_hold, out stopped))
            {
                Log("Stopped a LethalCCTV camera hold that was still running after the station " +
                    "closed (" + stopped + ").", force: true);
                // If stopping fails, _hold is kept and the next scan looks again.
                _hold = null;
            }
        }

        /// <summary>
        /// Checks only the horizontal container offset. It returns false when the chosen pose isn't
        /// learned, and unlike Restore it has no fallback to the crouch pose.
        /// </summary>
        private bool GrosslyOff(PlayerControllerB player, Transform container)
        {
            RigPose pose = player.isCrouching && _crouch.Valid ? _crouch : _stand;
            if (!pose.Valid)
            {
                return false;
            }

            Vector3 now = container.localPosition;
            float horizontal = new Vector2(
                now.x - pose.ContainerLocalPosition.x,
                now.z - pose.ContainerLocalPosition.z).magnitude;
            return horizontal > GrossHorizontalMeters;
        }

        private PlayerControllerB ResolvePlayer()
        {
            GameNetworkManager manager = Manager();
            // Read by reflection every frame, so the field can be reached whatever its visibility.
            PlayerControllerB player = manager != null
                ? Member(manager, "localPlayerController") as PlayerControllerB
                : null;

            // Any change of reference, including to null, wipes every learned pose and timer, so a
            // previous body's pose is never applied to a new one.
            if (player != _player)
            {
                _player = player;
                _hold = null;
                _stand = new RigPose();
                _crouch = new RigPose();
                _sessionSeen = false;
                _inSession = false;
                _warnedNoPose = false;
                _exitFlagSince = -1f;
                _forcedExit = false;
                _sessionEndedAt = float.NegativeInfinity;
                _restoreFrom = 0f;
                _restoreUntil = 0f;
                _nextHoldScanAt = 0f;
            }

            return _player;
        }

        /// <summary>
        /// Tries the static lookup first, then a scene search. A failed search leaves null, and the
        /// next attempt waits a second.
        /// </summary>
        private static GameNetworkManager Manager()
        {
            if (_manager != null)
            {
                return _manager;
            }

            if (Time.unscaledTime < _nextManagerLookup)
            {
                return null;
            }

            _nextManagerLookup = Time.unscaledTime + 1f;

            _manager = StaticInstance<GameNetworkManager>("Instance");
            if (_manager == null)
            {
                try
                {
                    _manager = FindObjectOfType<GameNetworkManager>();
                }
                catch
                {
                    _manager = null;
                }
            }

            return _manager;
        }

        /// <summary>
        /// Walks the type and its base types, checking fields before properties at any visibility.
        /// A reflection exception returns null instead of trying the base types.
        /// </summary>
        private static object Member(object owner, string name)
        {
            if (owner == null)
            {
                return null;
            }

            Type type = owner.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            while (type != null)
            {
                try
                {
                    FieldInfo field = type.GetField(name, flags);
                    if (field != null)
                    {
                        return field.GetValue(owner);
                    }

                    PropertyInfo property = type.GetProperty(name, flags);
                    if (property != null)
                    {
                        return property.GetValue(owner, null);
                    }
                }
                catch
                {
                    return null;
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Reads a static field, then a static property, of that name at any visibility. A missing
        /// member, a value of another type or a reflection exception returns null.
        /// </summary>
        private static T StaticInstance<T>(string name) where T : class
        {
            BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

            try
            {
                FieldInfo field = typeof(T).GetField(name, flags);
                if (field != null)
                {
                    return field.GetValue(null) as T;
                }

                PropertyInfo property = typeof(T).GetProperty(name, flags);
                if (property != null)
                {
                    return property.GetValue(null, null) as T;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Unforced messages are limited to one per five seconds. Forced ones always pass, but they
        /// also restart that interval.
        /// </summary>
        private void Log(string message, bool force = false)
        {
            if (!Plugin.LogCorrections.Value)
            {
                return;
            }

            if (!force && Time.unscaledTime < _nextLogAt)
            {
                return;
            }

            _nextLogAt = Time.unscaledTime + LogIntervalSeconds;

            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo("[CCTVBodyAnchorFix] " + message);
            }
        }
    }
}
