/*
 * Looks up the surveillance add-on's focus type by full name across loaded assemblies, at most
 * once per second until found, and caches its static state properties and its forced-exit method.
 * A session counts as active while the add-on is focused, exiting, or settling into its entry
 * pose. It also finds the add-on's hold components on the camera container by simple type name and
 * stops them through a StopNow method. Each reflective call turns a missing member or an exception
 * into false or null, so without the add-on the guard simply idles.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCTVBodyAnchorFix
{
    // Reads LethalCCTV's focus session state by reflection, so this mod needs
    // no compile-time reference to it.
    internal static class LethalCctvProbe
    {
        /// <summary>
        /// Matched by full name in each loaded assembly.
        /// </summary>
        private const string MonitorFocusTypeName =
            "ZENRIRIXCompany.ShipSystems.Surveillance.MonitorFocus";
        /// <summary>
        /// Matched by simple name only, so the namespace does not matter.
        /// </summary>
        private const string StabilizerSimpleName =
            "CCTVLocalCameraPositionStabilizer";
        private const BindingFlags StaticFlags =
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        private const BindingFlags InstanceFlags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Set only once the IsFocused property is found; Found depends solely on it.
        /// </summary>
        private static Type _focusType;
        private static PropertyInfo _isFocused;
        private static PropertyInfo _isExitInProgress;
        private static PropertyInfo _isEntrySettleActive;
        private static MethodInfo _forceExit;
        private static float _nextResolveAt;

        internal static bool Found
        {
            get { return _focusType != null; }
        }

        internal static void Resolve()
        {
            if (_focusType != null || Time.unscaledTime < _nextResolveAt)
            {
                return;
            }

            // Throttling is applied before the search, so a failed search waits a full second
            // before retrying.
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

                    // The other members are optional. A missing one reads as false, or makes
                    // TryForceExit return false.
                    _isFocused = type.GetProperty("IsFocused", StaticFlags);
                    _isExitInProgress = type.GetProperty("IsFocusExitInProgress", StaticFlags);
                    _isEntrySettleActive = type.GetProperty("IsEntryPoseSettleActive", StaticFlags);
                    _forceExit = type.GetMethod("ForceExit", StaticFlags);

                    // A same-named type without IsFocused is not accepted, so the loop goes on to
                    // later assemblies.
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
        /// Counts the entry settle as part of the session, so the guard stays in RunSession during
        /// it as well.
        /// </summary>
        internal static bool IsSessionActive()
        {
            return IsFocused || IsExitInProgress || ReadBool(_isEntrySettleActive);
        }

        internal static bool IsFocused
        {
            get { return ReadBool(_isFocused); }
        }

        internal static bool IsExitInProgress
        {
            get { return ReadBool(_isExitInProgress); }
        }

        internal static bool TryForceExit()
        {
            if (_forceExit == null)
            {
                return false;
            }

            try
            {
                // Passes a reason string when the method takes exactly one parameter, and no
                // arguments otherwise. Any other signature makes Invoke throw, which is logged as
                // a refusal.
                object[] arguments = _forceExit.GetParameters().Length == 1
                    ? new object[] { "cctv-body-anchor-fix-stuck-exit" }
                    : null;
                _forceExit.Invoke(null, arguments);
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("[CCTVBodyAnchorFix] LethalCCTV refused the forced exit (" + error.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Looks only at components on the container itself. The first one with the hold's simple
        /// name that is not stopped wins, and one whose IsStopped can't be read counts as still
        /// running.
        /// </summary>
        internal static MonoBehaviour FindActiveHold(Transform container)
        {
            if (container == null)
            {
                return null;
            }

            MonoBehaviour[] scripts;
            try
            {
                scripts = container.GetComponents<MonoBehaviour>();
            }
            catch
            {
                return null;
            }

            for (int i = 0; i < scripts.Length; i++)
            {
                MonoBehaviour script = scripts[i];
                if (script == null || script.GetType().Name != StabilizerSimpleName)
                {
                    continue;
                }

                if (!ReadInstanceBool(script.GetType(), script, "IsStopped"))
                {
                    return script;
                }
            }

            return null;
        }

        /// <summary>
        /// On success it reports the stopped type's full name for the log line. A missing StopNow
        /// or a throwing call returns false.
        /// </summary>
        internal static bool TryStopHold(MonoBehaviour hold, out string stoppedType)
        {
            stoppedType = null;
            if (hold == null)
            {
                return false;
            }

            Type type = hold.GetType();
            MethodInfo stop = type.GetMethod("StopNow", InstanceFlags);
            if (stop == null)
            {
                return false;
            }

            try
            {
                stop.Invoke(hold, null);
                stoppedType = type.FullName;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a static property; a null or non-bool value counts as false.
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
        /// Looks the property up on each call instead of caching it, because holds can be of
        /// different types.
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
