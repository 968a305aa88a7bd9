/*
 * Stand-in for the LethalCCTV add-on's focus session, written from the plugin's calls: the three
 * state flags and ForceExit that the plugin reads by reflection, plus plain Enter and Exit calls
 * with which the start plays a station visit, including the faults the plugin exists for.
 */
using System;
using UnityEngine;

namespace ZENRIRIXCompany.ShipSystems.Surveillance
{
    public static class MonitorFocus
    {
        private const float EntrySettleSeconds = 0.5f;
        private const float ExitGlideSeconds = 0.5f;

        private static bool _active;
        private static bool _exiting;
        private static bool _stall;
        private static bool _leaveParked;
        private static float _enteredAt;
        private static float _exitStartedAt;
        private static Transform _container;
        private static Transform _camera;
        private static Vector3 _homePosition;
        private static Quaternion _homeRotation;
        private static CCTVLocalCameraPositionStabilizer _hold;

        /// <summary>
        /// Set by the start or a test to make ForceExit throw, as an add-on refusing it would.
        /// </summary>
        public static bool RefuseForcedExit { get; set; }

        public static bool IsEntryPoseSettleActive
        {
            get { return _active && !_exiting && Time.unscaledTime < _enteredAt + EntrySettleSeconds; }
        }

        public static bool IsFocused
        {
            get { return _active && !_exiting && !IsEntryPoseSettleActive; }
        }

        public static bool IsFocusExitInProgress
        {
            get { return _exiting; }
        }

        /// <summary>
        /// Moves the container to the station pose (the camera follows as its child) and starts
        /// the hold that keeps it there; the entry settle comes first, then focus. Called during an
        /// exit, it cancels the exit and the session goes back to focus.
        /// </summary>
        public static void Enter(Transform container, Transform camera, Vector3 stationPosition, Quaternion stationRotation)
        {
            if (_exiting)
            {
                _exiting = false;
                return;
            }

            _container = container;
            _camera = camera;
            _homePosition = container.localPosition;
            _homeRotation = container.localRotation;
            _active = true;
            _enteredAt = Time.unscaledTime;
            container.localPosition = stationPosition;
            container.localRotation = stationRotation;
            _hold = container.gameObject.AddComponent<CCTVLocalCameraPositionStabilizer>();
            _hold.StationPosition = stationPosition;
            _hold.StationRotation = stationRotation;
        }

        /// <summary>
        /// Starts the exit glide. With stall it never finishes until forced; with leaveParked it
        /// finishes without handing the view back: the camera is cut loose from the container
        /// where it stands and the hold keeps running.
        /// </summary>
        public static void Exit(bool stall, bool leaveParked)
        {
            _exiting = true;
            _exitStartedAt = Time.unscaledTime;
            _stall = stall;
            _leaveParked = leaveParked;
        }

        public static void ForceExit(string reason)
        {
            if (RefuseForcedExit)
            {
                throw new InvalidOperationException("the focus exit cannot be forced now");
            }

            Console.WriteLine("[Info   :LethalCCTV] Focus exit forced (" + reason + ").");
            if (_exiting)
            {
                FinishExit();
            }
        }

        /// <summary>
        /// Called by the hold each frame, so a glide that does not stall ends on time.
        /// </summary>
        internal static void Advance()
        {
            if (_exiting && !_stall && Time.unscaledTime >= _exitStartedAt + ExitGlideSeconds)
            {
                FinishExit();
            }
        }

        private static void FinishExit()
        {
            _exiting = false;
            _active = false;
            if (_leaveParked)
            {
                _camera.SetParent(null, true);
                return;
            }

            _hold.StopNow();
            _container.localPosition = _homePosition;
            _container.localRotation = _homeRotation;
        }
    }
}
