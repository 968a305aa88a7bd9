/*
 * Stand-in for Unity's clock and frame loop. Time.unscaledTime is Unity's; EngineLoop is the
 * stand-in's own driver, which the start calls in place of the engine's player loop.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// Not a Unity type: the stand-in's own way to run frames and change scenes.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Advances the clock by one frame of the given length, then calls LateUpdate (private
        /// too) on every live component, lowest DefaultExecutionOrder first and 0 when absent.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            IEnumerable<Behaviour> scripts = Object.Live.OfType<Behaviour>()
                .OrderBy(script => script.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0)
                .ToList();
            foreach (Behaviour script in scripts)
            {
                MethodInfo lateUpdate = script.GetType().GetMethod(
                    "LateUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (script != null && lateUpdate != null)
                {
                    lateUpdate.Invoke(script, null);
                }
            }
        }

        /// <summary>
        /// Leaves the current scene: every game object not kept by DontDestroyOnLoad is destroyed.
        /// </summary>
        public static void LoadScene()
        {
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().ToList())
            {
                if (!gameObject.KeptOnLoad && gameObject.transform.parent == null)
                {
                    Object.Destroy(gameObject);
                }
            }
        }
    }
}
