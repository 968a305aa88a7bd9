/*
 * BepInEx entry point that binds the settings, makes a first attempt to find the surveillance
 * add-on, and creates one hidden, persistent object carrying the guard. The soft dependency lets
 * BepInEx load that add-on first when it is installed, without requiring it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace CCTVBodyAnchorFix
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(LethalCctvGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.cctvbodyanchorfix.lethalcompany";
        public const string PluginName = "CCTV Camera Body Anchor Fix";
        public const string PluginVersion = "1.4.0";

        private const string LethalCctvGuid = "com.zenririx.company.lethalcctv";

        /// <summary>
        /// Static so the guard and the probe can reach the logger and settings without a reference
        /// to the plugin.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// The guard reads these entries each time it needs them rather than copying them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> SnapDistanceMeters;
        internal static ConfigEntry<float> CorrectionDelaySeconds;
        internal static ConfigEntry<float> StaleHoldSeconds;
        internal static ConfigEntry<bool> LogCorrections;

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
                0.03f,
                "How far, in metres, the first-person camera may sit from its normal body-local position before it counts as separated. Head bob and crouch move the camera container, not the camera itself, so this can stay small. 0.005 to 0.5, default 0.03.");

            // Clamped to 0–5 s where it is used, and applied both while a session runs and when it
            // ends.
            CorrectionDelaySeconds = Config.Bind(
                "General",
                "Correction Delay (s)",
                0.35f,
                "How long to leave the camera alone after a station or mainframe session starts or ends, so the CCTV exit glide is never cut short. 0 to 5, default 0.35.");

            // Clamped to 0–10 s where it is used.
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

            // Done here only for the load message; if the add-on isn't loaded yet, the guard keeps
            // retrying each second.
            LethalCctvProbe.Resolve();

            GameObject host = new GameObject("CCTVBodyAnchorFix_Host");
            // Hidden and kept across scene loads, so a single guard lives for the whole game.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.AddComponent<CameraBodyAnchorGuard>();

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. LethalCCTV station state: " +
                (LethalCctvProbe.Found ? "detected." : "not detected, idle until it is."));
        }
    }
}
