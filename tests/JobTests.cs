/*
 * One test for each job of the plugin, driven as the start drives it: the plugin loaded on a game
 * object, the game's rig, the LethalCCTV stand-in and frames of 0.1 s. They share the engine's
 * clock and the plugin's statics, so they run one at a time and destroy every object they made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CCTVBodyAnchorFix.Example;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.ShipSystems.Surveillance;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CCTVBodyAnchorFix.Tests
{
    /// <summary>
    /// Each test moves into its own temporary folder, where the plugin's relative settings path
    /// lands, and sends the console into a buffer that Count searches, so lines from the plugin's
    /// log source and from MonitorFocus can be asserted. Load optionally writes one settings line
    /// before loading the plugin, then builds the rig; tests then step frames through Program.Play
    /// and Visit and read the rig's transforms, with Parked telling whether the camera was cut
    /// loose from its container. RunStart instead runs the example start as a child process and
    /// returns its output.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        private const string Reanchored = "Put the camera back on the body";

        /// <summary>
        /// A fresh random folder per test, so no test sees a settings file another one wrote.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _startFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private GameNetworkManager _manager;

        public JobTests()
        {
            Directory.CreateDirectory(_folder);
            // BaseUnityPlugin builds its settings path relative to the current directory, so this
            // puts the plugin's .cfg file inside the test folder.
            Directory.SetCurrentDirectory(_folder);
            // From here on every Console line, from ManualLogSource and MonitorFocus.ForceExit
            // alike, goes into _log for Count.
            Console.SetOut(_log);
            // The flag is static; resetting it keeps a test that failed with it set from making
            // ForceExit throw in the next one.
            MonitorFocus.RefuseForcedExit = false;
        }

        public void Dispose()
        {
            GameObject left;
            // Destroying a root takes its children and components with it, and Destroy ignores
            // DontDestroyOnLoad, so this loop ends only once every game object, the plugin loader
            // included, is gone; otherwise its components would still get LateUpdate in the next
            // test's frames.
            while ((left = UnityEngine.Object.FindObjectOfType<GameObject>()) != null)
            {
                UnityEngine.Object.Destroy(left);
            }

            // The console and working directory are restored first, so the folder is no longer the
            // current directory when it is deleted.
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_startFolder);
            Directory.Delete(_folder, true);
        }

        private static string ConfigPath
        {
            // The same relative path BaseUnityPlugin builds from the plugin's GUID.
            get { return Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg"); }
        }

        /// <summary>
        /// Loads the plugin with the given line in its settings file (defaults when empty), then
        /// makes the network manager and the local player's rig.
        /// </summary>
        private Rig Load(string setting = "")
        {
            if (setting.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                // Written before the plugin loads, since ConfigFile reads the file only in its
                // constructor; because the file then exists, no defaults are added to it, and the
                // key is looked up as General/ plus the key.
                File.WriteAllText(ConfigPath, "[General]\n" + setting + "\n");
            }

            Program.LoadPlugin();
            // Made after LoadPlugin because its scene change destroys every root object not kept,
            // which would take the manager and the rig with it.
            _manager = new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
            return Rig.Create(_manager);
        }

        private int Count(string text)
        {
            // Counts matching lines, so a message logged twice counts two.
            return _log.ToString().Split('\n').Count(line => line.Contains(text));
        }

        private string RunStart(string option)
        {
            // Runs the built example assembly through dotnet, its path quoted for spaces; the
            // working directory makes the child's settings file land in the test folder too.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(Program).Assembly.Location + "\" " + option);
            start.WorkingDirectory = _folder;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // The output is read to the end before waiting, so a full pipe cannot block the
                // child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        private static bool Parked(Rig rig)
        {
            // The camera leaves the container only when an exit with leaveParked cuts it loose or
            // Rig.Park does, so this tells parked from reattached.
            return rig.Camera.parent != rig.Container;
        }

        [Fact]
        public void LoadBindsSettingsFromTheFileAndKeepsOneHiddenGuard()
        {
            Load();

            Assert.Equal(1, Count("CCTV Camera Body Anchor Fix 1.4.0 loaded. LethalCCTV station state: detected."));
            Assert.Equal(HideFlags.HideAndDontSave, UnityEngine.Object.FindObjectOfType<CameraBodyAnchorGuard>().gameObject.hideFlags);
            string written = File.ReadAllText(ConfigPath);
            // With no settings file, ConfigFile wrote every bound default; 0.35 s is the default
            // correction delay the other tests' timings start from.
            Assert.Contains("Correction Delay (s) = 0.35", written);
            File.WriteAllText(ConfigPath, written.Replace("Correction Delay (s) = 0.35", "Correction Delay (s) = 1.5"));
            // The file now exists, so the second load reads the edited value through
            // Convert.ChangeType with the invariant culture instead of writing defaults.
            Program.LoadPlugin();
            Assert.Equal(1.5f, Plugin.CorrectionDelaySeconds.Value);
        }

        [Fact]
        public void WithoutTheAddOnTheRigIsLeftAloneUntilItAppears()
        {
            // Each run is a separate process, so its lines come back as output and never reach
            // _log.
            string without = RunStart("--without-lethalcctv");
            string late = RunStart("--lethalcctv-late");

            Assert.Contains("LethalCCTV station state: not detected, idle until it is.", without);
            Assert.DoesNotContain(Reanchored, without);
            // EndsWith checks the last line Main prints: Rig.Park left the camera off the
            // container and nothing put it back.
            Assert.EndsWith("child of the container: False", without);
            Assert.Contains("LethalCCTV station state: not detected, idle until it is.", late);
            // With the add-on loaded three seconds in, after the plugin reported it missing, the
            // rig is still put back.
            Assert.Contains(Reanchored, late);
            Assert.EndsWith("child of the container: True", late);
        }

        [Fact]
        public void ADeadPlayerIsLeftAloneUntilAliveAgain()
        {
            Rig rig = Load();
            Program.Play(1f);
            Program.Visit(rig, stall: false);
            rig.Player.isPlayerDead = true;
            // The exit finishes about 0.5 s into this, leaving about a second, well past the 0.35
            // s default delay, in which only the dead flag keeps the rig parked.
            Program.Play(1.5f);
            Assert.True(Parked(rig));

            rig.Player.isPlayerDead = false;
            Program.Play(0.5f);
            Assert.False(Parked(rig));
        }

        [Fact]
        public void ACrouchedVisitReturnsToTheLearnedCrouchPoseAndSkipsUnfitFrames()
        {
            Rig rig = Load();
            Program.Play(1f);
            rig.Crouch(true);
            Program.Play(1f);
            // Raised to 1.3 m while crouched but during a special animation; then, with the
            // animation over, the camera goes to 0.5 m deep; the final asserts expect the crouch
            // pose to stay the 1.0 m and 0.1 m from the clean second.
            rig.Container.localPosition = new Vector3(0f, 1.3f, 0f);
            rig.Player.inSpecialInteractAnimation = true;
            Program.Play(1f);
            rig.Player.inSpecialInteractAnimation = false;
            rig.Camera.localPosition = new Vector3(0f, 0f, 0.5f);
            Program.Play(1f);

            Program.Visit(rig, stall: false);
            Program.Play(4f);

            Assert.Equal(Rig.CrouchHeight, rig.Container.localPosition.y, 3);
            Assert.Equal(0.1f, rig.Camera.localPosition.z, 3);
        }

        [Fact]
        public void NothingIsCorrectedDuringTheSessionNorBeforeTheCorrectionDelay()
        {
            Rig rig = Load("Correction Delay (s) = 1.5");
            Program.Play(1f);
            Program.Visit(rig, stall: false);
            // The exit closes about 0.5 s in, so with a 1.5 s delay no correction comes before
            // about 2 s: still parked here, put back by 2.5 s.
            Program.Play(1.5f);
            Assert.True(Parked(rig));
            // Zero also covers the four seconds at the station, when the container sat away from
            // the body.
            Assert.Equal(0, Count(Reanchored));

            Program.Play(1f);
            Assert.False(Parked(rig));
        }

        [Fact]
        public void AStalledExitIsForcedOnceAfterFourSecondsAndARefusalIsWarned()
        {
            Rig rig = Load();
            Program.Play(1f);
            Program.Visit(rig, stall: true);
            // An exit cancelled back to focus does not count towards a later one.
            Program.Play(1f);
            MonitorFocus.Enter(rig.Container, rig.Camera, Rig.StationPosition, Rig.StationRotation);
            Program.Play(5f);
            MonitorFocus.Exit(stall: true, leaveParked: true);
            // The cancelled exit ran 1 s; had it counted, 1 + 3.8 = 4.8 s would pass four seconds
            // and force the exit before this assertion.
            Program.Play(3.8f);
            Assert.Equal(0, Count("Focus exit forced"));

            // One more second takes this exit to 4.8 s, past four; the warning and MonitorFocus's
            // forced line each appear once, not once per later frame.
            Program.Play(1f);
            Assert.Equal(1, Count("station exit has been running for"));
            Assert.Equal(1, Count("Focus exit forced (cctv-body-anchor-fix-stuck-exit)."));

            MonitorFocus.RefuseForcedExit = true;
            Program.Visit(rig, stall: true);
            // The refused exit stays stalled about six seconds past the four, yet only one warning
            // is expected.
            Program.Play(10f);
            MonitorFocus.RefuseForcedExit = false;
            // MonitorFocus keeps its state in statics, so the stalled exit is finished here rather
            // than left running into the next test.
            MonitorFocus.ForceExit("test over");
            Assert.Equal(1, Count("[Warning:CCTV Camera Body Anchor Fix] [CCTVBodyAnchorFix] LethalCCTV refused the forced exit"));
        }

        [Fact]
        public void TheWindowPutsTheRigBackKeepingThePitchAndSaysSoInOneLine()
        {
            // A delay past the hold cleanup stops the hold before the first correction.
            Rig rig = Load("Correction Delay (s) = 2.5");
            Program.Play(1f);
            Program.Visit(rig, stall: false);
            Program.Play(1f);
            // Set after the exit cut the camera loose, so this world rotation is also its local
            // one: 25° pitch, 200° yaw, 5° roll.
            rig.Camera.rotation = Quaternion.Euler(25f, 200f, 5f);
            Program.Play(3f);

            // 2.50 m is the horizontal distance from the standing (0, 1.6, 0) to the station (1.5,
            // 1.2, 2), √(1.5² + 2²), and 0.40 m is 1.6 − 1.2; 90.0° is the station's turn; 8.41 m
            // is from the camera's (0, 0.05, 0.1) to the world position it kept when cut loose,
            // about (7.39, 1.25, 3.93), through the body at (5, 0, 3) turned 30°.
            Assert.Equal(1, Count(Reanchored + ": rig 2.50 m off the body (0.40 m high); rig turned 90.0 deg; " +
                "camera reattached; camera 8.41 m off its pivot; camera turned"));
            Assert.Equal(new Vector3(0f, Rig.HeadHeight, 0f).ToString(), rig.Container.localPosition.ToString());
            Assert.Equal(0f, Quaternion.Angle(rig.Container.localRotation, Quaternion.identity), 2);
            Assert.False(Parked(rig));
            Assert.Equal("(0.00, 0.05, 0.10)", rig.Camera.localPosition.ToString());
            // Only the 25° pitch survives; the yaw and roll set above are dropped.
            Assert.Equal(0f, Quaternion.Angle(rig.Camera.localRotation, Quaternion.Euler(25f, 0f, 0f)), 2);
        }

        [Fact]
        public void CrouchingWithOnlyAStandingPoseKeepsTheLiveHeight()
        {
            Rig rig = Load();
            Program.Play(1f);
            rig.Crouch(true);
            Program.Visit(rig, stall: false);
            Program.Play(4f);

            // Only a standing pose was learned, so the container is put back under the body
            // horizontally but keeps the station's live 1.2 m height instead of 1.6 m.
            Assert.Equal(new Vector3(0f, Rig.StationPosition.y, 0f).ToString(), rig.Container.localPosition.ToString());
        }

        [Fact]
        public void ASpecialAnimationPostponesAndAfterTheWindowOnlyAGrossOffsetIsPutBack()
        {
            Rig rig = Load();
            Program.Play(1f);
            Program.Visit(rig, stall: false);
            rig.Player.inSpecialInteractAnimation = true;
            Program.Play(3f);
            // The exit finished long ago, but the special animation postpones the correction.
            Assert.True(Parked(rig));

            rig.Player.inSpecialInteractAnimation = false;
            // 0.2 s after the animation ended, under the default 0.35 s delay, the rig is still
            // expected parked.
            Program.Play(0.2f);
            Assert.True(Parked(rig));
            Program.Play(10f);
            Assert.False(Parked(rig));
            // After the window a 0.5 m sideways offset is kept for a second while 0.7 m is put
            // back within two frames, so the gross-offset limit lies between them.
            rig.Container.localPosition = new Vector3(0.5f, Rig.HeadHeight, 0f);
            Program.Play(1f);
            Assert.Equal(0.5f, rig.Container.localPosition.x, 3);

            rig.Container.localPosition = new Vector3(0.7f, Rig.HeadHeight, 0f);
            Program.Play(0.2f);
            Assert.Equal(0f, rig.Container.localPosition.x, 3);
        }

        [Theory]
        [InlineData("2", true)]
        [InlineData("0", false)]
        public void AStaleHoldIsStoppedAfterTheSetSecondsUnlessZero(string seconds, bool stopped)
        {
            Rig rig = Load("Stale Hold Cleanup (s) = " + seconds);
            Program.Play(1f);
            Program.Visit(rig, stall: false);
            // Single also checks that this visit added exactly one hold to the container.
            CCTVLocalCameraPositionStabilizer hold = rig.Container.GetComponents<CCTVLocalCameraPositionStabilizer>().Single();
            // The exit closes about 0.5 s in, so about 1 s has passed since; after 2 s more, about
            // 3 s, the 2 s setting has stopped the hold while 0 never does.
            Program.Play(1.5f);
            Assert.False(hold.IsStopped);

            Program.Play(2f);
            Assert.Equal(stopped, hold.IsStopped);
            Assert.Equal(stopped ? 1 : 0, Count("Stopped a LethalCCTV camera hold that was still running after the station closed"));
        }

        [Fact]
        public void ANewPlayerObjectLearnsItsOwnPose()
        {
            Rig first = Load();
            Program.Play(1f);
            Program.Visit(first, stall: false);
            Program.Play(4f);

            // Same manager, so this rig's player becomes the local player while the first rig
            // stays in the scene.
            Rig second = Rig.Create(_manager);
            // Ending at 1.3 m rather than the first body's 1.6 m shows the pose was learned for
            // this body alone.
            second.Container.localPosition = new Vector3(0f, 1.3f, 0f);
            Program.Play(1f);
            Program.Visit(second, stall: false);
            Program.Play(4f);

            Assert.Equal(1.3f, second.Container.localPosition.y, 3);
        }

        [Fact]
        public void WithNoLearnedPoseEachPlayerObjectIsWarnedOnce()
        {
            Rig rig = Load();
            for (int player = 1; player <= 2; player++)
            {
                // Set before the first frame and through the visit, so no frame gives this body a
                // healthy pose.
                rig.Player.enteringSpecialAnimation = true;
                Program.Play(1f);
                Program.Visit(rig, stall: false);
                rig.Player.enteringSpecialAnimation = false;
                Program.Play(4f);

                // One new warning per body despite four seconds of frames, and the rig stays
                // parked with nothing to return to.
                Assert.Equal(player, Count("No healthy camera pose was recorded before the CCTV session"));
                Assert.True(Parked(rig));
                rig = Rig.Create(_manager);
            }
        }

        [Theory]
        [InlineData("Enabled = false", false, false)]
        [InlineData("Log Corrections = false", true, false)]
        public void EnabledAndLogCorrectionsSwitchTheGuardAndItsLines(string setting, bool reanchored, bool logged)
        {
            Rig rig = Load(setting);
            Program.Play(1f);
            Program.Visit(rig, stall: false);
            Program.Play(4f);

            Assert.Equal(reanchored, !Parked(rig));
            // The load line's source tag is the plugin name, not [CCTVBodyAnchorFix], so only the
            // plugin's own tagged lines count here.
            Assert.Equal(logged, Count("[CCTVBodyAnchorFix]") > 0);
        }

        [Theory]
        [InlineData("0.03", 0.1f)]
        [InlineData("0.2", 0.2f)]
        public void MaximumCameraOffsetDecidesWhetherASmallOffsetIsPutBack(string meters, float finalDepth)
        {
            Rig rig = Load("Maximum Camera Offset (m) = " + meters);
            Program.Play(1f);
            Program.Visit(rig, stall: false);
            Program.Play(3.5f);
            // 0.1 m from the learned 0.1 m depth: over a 0.03 m limit, so it is put back, but
            // within 0.2 m, so it is kept.
            rig.Camera.localPosition = new Vector3(0f, 0.05f, 0.2f);
            Program.Play(0.5f);

            Assert.Equal(finalDepth, rig.Camera.localPosition.z, 3);
        }
    }
}
