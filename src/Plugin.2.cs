/*
 * Keeps the local player's first-person camera container at its body-local position when a
 * soft-dependency CCTV mod leaves it displaced after a monitor session. The plugin binds five
 * settings, probes for that mod by reflection, and spawns a hidden, persistent object carrying a
 * guard that runs late each frame. While the mod reports a session, or a camera hold component on
 * the container is still running, the guard waits and can stop a hold that outlasts the cleanup
 * time. Otherwise it learns separate standing and crouching reference positions and writes the
 * reference back once the container stays too far off for long enough.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace CCTVBodyAnchorFix
{
    // LethalCCTV sometimes leaves its camera container pinned to a moved shared system mount after a
    // station or mainframe session. The first-person camera is a child of that container, so the
    // player appears to stand away from the body.
    //
    // The guard idles while LethalCCTV is absent and while no session is running, then keeps the
    // camera within a small stance tolerance around the player's own body-local position.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(LethalCctvGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.cctvbodyanchorfix.lethalcompany";
        public const string PluginName = "CCTV Camera Body Anchor Fix";
        public const string PluginVersion = "1.0.0";

        private const string LethalCctvGuid = "com.zenririx.company.lethalcctv";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> SnapDistanceMeters;
        internal static ConfigEntry<float> CorrectionDelaySeconds;
        internal static ConfigEntry<float> StaleHoldSeconds;
        internal static ConfigEntry<bool> LogCorrections;

        /// <summary>
        /// Config entries are bound before the guard is added because the guard's LateUpdate reads
        /// them through the static fields and would hit null otherwise. Resolve is called here only
        /// to report detection in the startup log; it is rate-limited, so the guard's own call in
        /// the same second returns at once.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Keep the local first-person camera attached to the player body. When LethalCCTV leaves the camera container parked away from the body after a station or mainframe session, it is moved back. On by default.");
            SnapDistanceMeters = Config.Bind(
                "General",
                "Maximum Camera Offset (m)",
                0.30f,
                "How far, in metres, the camera may sit from its normal body-local position before it counts as separated. Head bob and crouch sit well inside this. 0.05 to 5, default 0.3.");
            CorrectionDelaySeconds = Config.Bind(
                "General",
                "Correction Delay (s)",
                0.75f,
                "How long the camera must stay separated before it is moved back, so the CCTV exit animation is never cut short. 0 to 5, default 0.75.");
            StaleHoldSeconds = Config.Bind(
                "General",
                "Stale Hold Cleanup (s)",
                2f,
                "After the station or mainframe closes, wait this long before stopping a leftover LethalCCTV camera hold that is still running. 0 disables the cleanup, default 2.");
            LogCorrections = Config.Bind(
                "General",
                "Log Corrections",
                true,
                "Write one line to the BepInEx log when the camera is re-anchored or a stale hold is stopped. On by default.");

            LethalCctvProbe.Resolve();

            // The host is hidden, never saved and survives scene loads, so the guard and its
            // learned references persist independently of this plugin's own object.
            var host = new GameObject("CCTVBodyAnchorFix_Host");
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.AddComponent<CameraBodyAnchorGuard>();

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. LethalCCTV station state: " +
                           (LethalCctvProbe.Found ? "detected." : "not detected, idle until it is."));
        }
    }

    // Runs late in the frame (DefaultExecutionOrder 32001), so restoration is the last thing for the frame.
    [DefaultExecutionOrder(32001)]
    internal sealed class CameraBodyAnchorGuard : MonoBehaviour
    {
        // A small tolerance around the normal body-local camera pose. It must be larger than the
        // per-frame movement produced by head bob and crouch tweening, or the reference would chase
        // normal motion instead of holding still.
        private const float ReferenceFollowRadiusM = 0.05f;
        /// <summary>
        /// Each frame the container sits within the follow radius, the reference moves 35% of the
        /// way toward it: reference y 0.00 and actual y 0.04 gives a new reference y of 0.014.
        /// </summary>
        private const float ReferenceFollowRate = 0.35f;
        /// <summary>
        /// After a crouch toggle the container tweens between poses, so no comparison or learning
        /// happens for 0.6 s.
        /// </summary>
        private const float PostureSettleSeconds = 0.6f;
        /// <summary>
        /// For 10 s after a session ends no new reference is learned, since the container may still
        /// be displaced; this also caps the stale-hold cleanup delay.
        /// </summary>
        private const float RecentExitSeconds = 10f;
        /// <summary>
        /// Throttles both the component scan for a hold and the retries of stopping it.
        /// </summary>
        private const float HoldScanIntervalSeconds = 0.5f;
        /// <summary>
        /// Log lines arriving within 5 s of the previous one are dropped, not queued.
        /// </summary>
        private const float LogIntervalSeconds = 5f;

        private PlayerControllerB _player;
        /// <summary>
        /// Hold found by the most recent scan; it is cleared on session end and on player change,
        /// then refreshed on the next due scan.
        /// </summary>
        private MonoBehaviour _hold;

        private Vector3 _standingReference;
        private Vector3 _crouchingReference;
        private bool _hasStandingReference;
        private bool _hasCrouchingReference;

        /// <summary>
        /// Edge detector: true while a session was seen last frame, so the first quiet frame
        /// records the end time.
        /// </summary>
        private bool _sessionWasActive;
        /// <summary>
        /// Whether any session has been observed for the current player; before that, quiet time is
        /// measured from guard start.
        /// </summary>
        private bool _sessionSeen;
        private float _sessionEndedAt = float.NegativeInfinity;

        /// <summary>
        /// Last seen crouch flag, starting as standing, used to detect posture changes.
        /// </summary>
        private bool _posture;
        private float _postureChangedAt = float.NegativeInfinity;

        /// <summary>
        /// Negative means no separation is being timed; unscaled time is never negative, so -1 is a
        /// safe sentinel.
        /// </summary>
        private float _driftingSince = -1f;
        private float _startedAt;
        private float _nextHoldScanAt;
        private float _nextStopAttemptAt;
        private float _nextLogAt;

        private void Awake()
        {
            // Unscaled time keeps every timer running while the game's time scale is paused or
            // slowed.
            _startedAt = Time.unscaledTime;
        }

        private void LateUpdate()
        {
            if (!Plugin.Enabled.Value)
            {
                return;
            }

            // Until the mod's type is found, this retries at most once per second, so a mod loaded
            // after this plugin is still picked up.
            LethalCctvProbe.Resolve();
            if (!LethalCctvProbe.Found)
            {
                return;
            }

            PlayerControllerB player = ResolvePlayer();
            // Clearing the drift timer stops a correction pending before death from firing on the
            // next live frame.
            if (player == null || player.isPlayerDead)
            {
                ResetDrift();
                return;
            }

            Transform container = player.cameraContainerTransform;
            if (container == null)
            {
                return;
            }

            float now = Time.unscaledTime;

            // Any of the three session flags means the mod owns the camera; the drift timer is
            // cleared so session time never counts toward the correction delay.
            if (LethalCctvProbe.IsSessionActive())
            {
                _sessionWasActive = true;
                _sessionSeen = true;
                ResetDrift();
                return;
            }

            if (_sessionWasActive)
            {
                _sessionWasActive = false;
                _sessionEndedAt = now;
                _hold = null;
            }

            // The game's own special interactions move the camera legitimately, so drift is
            // neither timed nor corrected during them.
            if (player.inSpecialInteractAnimation || player.enteringSpecialAnimation)
            {
                ResetDrift();
                return;
            }

            // While the session is closed, LethalCCTV can still be playing its exit animation and still
            // own the container. Touching it then fights that animation.
            if (now >= _nextHoldScanAt)
            {
                _nextHoldScanAt = now + HoldScanIntervalSeconds;
                _hold = LethalCctvProbe.FindActiveHold(container);
            }

            if (_hold != null)
            {
                // Cleanup is clamped to 0..10 s. Example with cleanup 2: a session ended at t=100
                // gives the first stop attempt at t=102, then one try every 0.5 s while the hold
                // keeps running.
                float cleanup = Mathf.Clamp(Plugin.StaleHoldSeconds.Value, 0f, RecentExitSeconds);
                float quietSince = _sessionSeen ? _sessionEndedAt : _startedAt;
                if (cleanup > 0f && now - quietSince >= cleanup && now >= _nextStopAttemptAt)
                {
                    _nextStopAttemptAt = now + HoldScanIntervalSeconds;
                    if (LethalCctvProbe.TryStopHold(_hold, out string stoppedType))
                    {
                        _hold = null;
                        Log("Stopped a LethalCCTV camera hold that was still running after the station closed (" + stoppedType + ").");
                    }
                }

                // A hold that could not be stopped still owns the container, so no drift is
                // measured this frame.
                if (_hold != null)
                {
                    ResetDrift();
                    return;
                }
            }

            bool crouching = player.isCrouching;
            // Standing and crouching use separate references, so a posture change restarts the
            // settle timer and any drift timing.
            if (crouching != _posture)
            {
                _posture = crouching;
                _postureChangedAt = now;
                ResetDrift();
            }

            bool settled = now - _postureChangedAt >= PostureSettleSeconds;

            bool hasReference = crouching ? _hasCrouchingReference : _hasStandingReference;
            Vector3 reference = crouching ? _crouchingReference : _standingReference;
            Vector3 actual = container.localPosition;

            // A missing reference is learned from the current position only once posture has
            // settled and no session ended in the last 10 s; a session ending at t=100 lets
            // learning start at t=110 at the earliest.
            if (!hasReference)
            {
                if (!(_sessionSeen && now - _sessionEndedAt < RecentExitSeconds) && settled)
                {
                    SetReference(crouching, actual);
                }
                return;
            }

            if (!settled)
            {
                return;
            }

            float drift = (actual - reference).magnitude;
            // The trigger is clamped to 0.05..5 m; a configured 0.01 becomes 0.05, so the trigger
            // never falls below the follow radius.
            float trigger = Mathf.Clamp(Plugin.SnapDistanceMeters.Value, ReferenceFollowRadiusM, 5f);

            // Separation must persist for the delay. With trigger 0.3 and delay 0.75, a 0.5 m
            // offset first seen at t=20 is corrected at t=20.75 if it stays above 0.3 m; dipping
            // below resets the timer. Only local position is written, never rotation.
            if (drift > trigger)
            {
                if (_driftingSince < 0f)
                {
                    _driftingSince = now;
                }

                float delay = Mathf.Clamp(Plugin.CorrectionDelaySeconds.Value, 0f, 5f);
                if (now - _driftingSince >= delay)
                {
                    container.localPosition = reference;
                    ResetDrift();
                    Log("Re-anchored the camera to the body; it was " + drift.ToString("0.00") + " m off.");
                }
                return;
            }

            // Offsets between the follow radius and the trigger leave the reference unchanged, so
            // a slow drift cannot drag it away from the body.
            ResetDrift();
            if (drift <= ReferenceFollowRadiusM)
            {
                SetReference(crouching, Vector3.Lerp(reference, actual, ReferenceFollowRate));
            }
        }

        /// <summary>
        /// A different local player, including none, invalidates everything learned for the
        /// previous body, so all references and session state are cleared.
        /// </summary>
        private PlayerControllerB ResolvePlayer()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB current = manager != null ? manager.localPlayerController : null;

            if (current != _player)
            {
                _player = current;
                _hold = null;
                _hasStandingReference = false;
                _hasCrouchingReference = false;
                _sessionWasActive = false;
                _sessionSeen = false;
                _sessionEndedAt = float.NegativeInfinity;
                _posture = false;
                _postureChangedAt = float.NegativeInfinity;
                ResetDrift();
            }

            return _player;
        }

        private void SetReference(bool crouching, Vector3 value)
        {
            if (crouching)
            {
                _crouchingReference = value;
                _hasCrouchingReference = true;
            }
            else
            {
                _standingReference = value;
                _hasStandingReference = true;
            }
        }

        private void ResetDrift()
        {
            _driftingSince = -1f;
        }

        /// <summary>
        /// Honours the log setting and allows at most one line per five seconds.
        /// </summary>
        private void Log(string message)
        {
            if (!Plugin.LogCorrections.Value || Time.unscaledTime < _nextLogAt)
            {
                return;
            }

            _nextLogAt = Time.unscaledTime + LogIntervalSeconds;
            Plugin.Log?.LogInfo("[CCTVBodyAnchorFix] " + message);
        }
    }

    // Reads LethalCCTV's interaction-session state and its camera hold by reflection, so this mod
    // carries no compile-time dependency.
    internal static class LethalCctvProbe
    {
        private const string MonitorFocusTypeName = "ZENRIRIXCompany.ShipSystems.Surveillance.MonitorFocus";
        private const string StabilizerSimpleName = "CCTVLocalCameraPositionStabilizer";
        private const BindingFlags StaticFlags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags InstanceFlags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Found depends only on the focus type, which is set only when IsFocused exists; the other
        /// two properties may be null and then read as false.
        /// </summary>
        private static Type _focusType;
        private static PropertyInfo _isFocused;
        private static PropertyInfo _isExitInProgress;
        private static PropertyInfo _isEntrySettleActive;
        private static float _nextResolveAt;

        internal static bool Found => _focusType != null;

        /// <summary>
        /// Once the type is found this never searches again. Each loaded assembly is asked for the
        /// full type name, and failures from a single assembly are swallowed so the scan continues.
        /// </summary>
        internal static void Resolve()
        {
            if (_focusType != null || Time.unscaledTime < _nextResolveAt)
            {
                return;
            }

            _nextResolveAt = Time.unscaledTime + 1f;

            Assembly[] assemblies;
            try
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            catch
            {
                return;
            }

            for (int i = 0; i < assemblies.Length && _focusType == null; i++)
            {
                try
                {
                    Type type = assemblies[i].GetType(MonitorFocusTypeName, false);
                    if (type == null)
                    {
                        continue;
                    }

                    _isFocused = type.GetProperty("IsFocused", StaticFlags);
                    _isExitInProgress = type.GetProperty("IsFocusExitInProgress", StaticFlags);
                    _isEntrySettleActive = type.GetProperty("IsEntryPoseSettleActive", StaticFlags);

                    if (_isFocused != null)
                    {
                        _focusType = type;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Entry settle, focus and exit all count as a session; with the mod absent this is always
        /// false.
        /// </summary>
        internal static bool IsSessionActive()
        {
            if (_focusType == null)
            {
                return false;
            }

            return ReadBool(_isFocused) || ReadBool(_isExitInProgress) || ReadBool(_isEntrySettleActive);
        }

        /// <summary>
        /// Components match by simple type name alone, from any namespace. The first match whose
        /// IsStopped is not true is returned; a missing or unreadable IsStopped counts as not
        /// stopped, so such a component is treated as active.
        /// </summary>
        internal static MonoBehaviour FindActiveHold(Transform container)
        {
            if (container == null)
            {
                return null;
            }

            MonoBehaviour[] components;
            try
            {
                components = container.GetComponents<MonoBehaviour>();
            }
            catch
            {
                return null;
            }

            for (int i = 0; i < components.Length; i++)
            {
                MonoBehaviour component = components[i];
                if (component == null || component.GetType().Name != StabilizerSimpleName)
                {
                    continue;
                }

                if (!ReadInstanceBool(component.GetType(), component, "IsStopped"))
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports false when the type has no StopNow method or the call throws, including when
        /// StopNow expects arguments, since it is invoked with none. On success the full type name
        /// is returned for the log line.
        /// </summary>
        internal static bool TryStopHold(MonoBehaviour hold, out string stoppedType)
        {
            stoppedType = null;
            if (hold == null)
            {
                return false;
            }

            Type type = hold.GetType();

            // The hold is ended through its StopNow() method.
            MethodInfo stopNow = type.GetMethod("StopNow", InstanceFlags);
            if (stopNow == null)
            {
                return false;
            }

            try
            {
                stopNow.Invoke(hold, null);
                stoppedType = type.FullName;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a static property; a null property, a non-bool value or any exception yields
        /// false.
        /// </summary>
        private static bool ReadBool(PropertyInfo property)
        {
            if (property == null)
            {
                return false;
            }

            try
            {
                object value = property.GetValue(null, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks the property up on every call rather than caching it; a missing property or
        /// failure also yields false.
        /// </summary>
        private static bool ReadInstanceBool(Type type, object instance, string name)
        {
            try
            {
                PropertyInfo property = type.GetProperty(name, InstanceFlags);
                if (property == null)
                {
                    return false;
                }

                object value = property.GetValue(instance, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }
    }
}
