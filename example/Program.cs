/*
 * The start. As BepInEx it loads the LethalCCTV stand-in by name (not at all with
 * --without-lethalcctv, three seconds in with --lethalcctv-late) and then the plugin; as the game
 * it makes the network manager and the local player's rig; as Unity it runs frames of 0.1 s: a
 * few seconds standing and crouching, one station visit whose exit stalls and leaves the rig
 * parked with the hold running, then ten seconds more. It prints where the rig ends up.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using ZENRIRIXCompany.ShipSystems.Surveillance;

namespace CCTVBodyAnchorFix.Example
{
    public static class Program
    {
        private const float FrameSeconds = 0.1f;

        public static void Main(string[] args)
        {
            bool withAddOn = Array.IndexOf(args, "--without-lethalcctv") < 0;
            bool late = Array.IndexOf(args, "--lethalcctv-late") >= 0;
            if (withAddOn && !late)
            {
                Assembly.Load("LethalCCTV");
            }

            LoadPlugin();
            Rig rig = Rig.Create(new GameObject("NetworkManager").AddComponent<GameNetworkManager>());
            Play(3f);
            if (withAddOn && late)
            {
                Assembly.Load("LethalCCTV");
            }

            rig.Crouch(true);
            Play(2f);
            rig.Crouch(false);
            Play(1f);
            if (withAddOn)
            {
                Visit(rig, stall: true);
            }
            else
            {
                rig.Park();
            }

            Play(10f);
            Console.WriteLine("Container local position " + rig.Container.localPosition +
                ", rotation " + rig.Container.localRotation.eulerAngles);
            Console.WriteLine("Camera local position " + rig.Camera.localPosition +
                ", rotation " + rig.Camera.localRotation.eulerAngles +
                ", child of the container: " + (rig.Camera.parent == rig.Container));
        }

        /// <summary>
        /// As BepInEx does: the plugin component on a kept object, then the game leaves its
        /// start scene, which only kept objects survive.
        /// </summary>
        public static void LoadPlugin()
        {
            GameObject loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            EngineLoop.LoadScene();
        }

        /// <summary>
        /// Four seconds at the station, then an exit that leaves the rig parked with the hold
        /// running; kept out of Main so that a start without the add-on never loads it.
        /// </summary>
        public static void Visit(Rig rig, bool stall)
        {
            MonitorFocus.Enter(rig.Container, rig.Camera, Rig.StationPosition, Rig.StationRotation);
            Play(4f);
            MonitorFocus.Exit(stall, leaveParked: true);
        }

        public static void Play(float seconds)
        {
            for (float played = 0f; played < seconds - FrameSeconds / 2f; played += FrameSeconds)
            {
                EngineLoop.RunFrame(FrameSeconds);
            }
        }
    }

    /// <summary>
    /// The local player's body, camera container at head height and gameplay camera, placed and
    /// turned in the level so that local and world poses differ.
    /// </summary>
    public sealed class Rig
    {
        public const float HeadHeight = 1.6f;
        public const float CrouchHeight = 1.0f;
        public static readonly Vector3 StationPosition = new Vector3(1.5f, 1.2f, 2f);
        public static readonly Quaternion StationRotation = Quaternion.Euler(0f, 90f, 0f);

        public PlayerControllerB Player;
        public Transform Container;
        public Transform Camera;

        public static Rig Create(GameNetworkManager manager)
        {
            Rig rig = new Rig();
            GameObject body = new GameObject("Player");
            body.transform.position = new Vector3(5f, 0f, 3f);
            body.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
            rig.Player = body.AddComponent<PlayerControllerB>();
            rig.Container = new GameObject("CameraContainer").transform;
            rig.Container.SetParent(body.transform, false);
            rig.Container.localPosition = new Vector3(0f, HeadHeight, 0f);
            Camera camera = new GameObject("MainCamera").AddComponent<Camera>();
            rig.Camera = camera.transform;
            rig.Camera.SetParent(rig.Container, false);
            rig.Camera.localPosition = new Vector3(0f, 0.05f, 0.1f);
            rig.Camera.localRotation = Quaternion.Euler(10f, 0f, 0f);
            rig.Player.cameraContainerTransform = rig.Container;
            rig.Player.gameplayCamera = camera;
            manager.localPlayerController = rig.Player;
            return rig;
        }

        /// <summary>
        /// The game lowers the container while crouching.
        /// </summary>
        public void Crouch(bool crouching)
        {
            Player.isCrouching = crouching;
            Container.localPosition = new Vector3(0f, crouching ? CrouchHeight : HeadHeight, 0f);
        }

        /// <summary>
        /// Without the add-on, what its faulty exit leaves behind, so the idle plugin can be seen
        /// leaving it alone.
        /// </summary>
        public void Park()
        {
            Container.localPosition = StationPosition;
            Container.localRotation = StationRotation;
            Camera.SetParent(null, true);
        }
    }
}
