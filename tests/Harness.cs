/*
 * Supplies the shared test harness. Game loads the plugin once into this process through the
 * BepInEx chainloader and captures all console output as one log string. It drives the engine in
 * fixed 1/60 s steps, so tests wait on conditions in simulated time. ArenaTest loads the plugin in
 * its constructor and, when disposed, resets every setting to its default. Proc builds throwaway
 * BepInEx layouts under one base directory per test run and runs the host as a separate dotnet
 * process, collecting its output for pattern matching. Parallel test runs are disabled because all
 * of this shares static state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alranix.REPO.SuperHotArena;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperHotArena.Tests
{
    internal static class Game
    {
        /// <summary>
        /// One simulated frame; Elapsed advances the engine and its clock by this much per step.
        /// </summary>
        public const float Dt = 1f / 60f;
        /// <summary>
        /// Log locks the same object that the synchronized wrapper locks for each write, so reading
        /// it never interleaves with a write.
        /// </summary>
        private static readonly StringBuilder _log = new StringBuilder();
        private static TextWriter _writer;

        /// <summary>
        /// Stays null until Load runs, so it also serves as the guard that makes Load run only
        /// once.
        /// </summary>
        public static string Root { get; private set; }
        public static ArenaRuntime Runtime => ArenaRuntime.Instance;
        /// <summary>
        /// Finds every ArenaEnemy in the scene, both local and remote.
        /// </summary>
        public static ArenaEnemy[] Enemies => UnityEngine.Object.FindObjectsOfType<ArenaEnemy>();
        public static PlayerAvatar Player => PlayerController.instance.playerAvatarScript;
        /// <summary>
        /// Null when there is no grabber, when nothing is grabbed, or when the grabbed object has
        /// no ItemGun.
        /// </summary>
        public static ItemGun Gun => PhysGrabber.instance && PhysGrabber.instance.grabbedObject ? PhysGrabber.instance.grabbedObject.GetComponent<ItemGun>() : null;
        public static AudioSource Music => Runtime.GetComponentInChildren<AudioSource>();

        public static string Log
        {
            get
            {
                lock (_writer)
                {
                    return _log.ToString();
                }
            }
        }

        // The plugin, loaded once per process as BepInEx loads it.
        public static void Load()
        {
            if (Root != null)
            {
                return;
            }

            // Routes all Console output, including the plugin's log lines, into _log.
            _writer = TextWriter.Synchronized(new StringWriter(_log));
            Console.SetOut(_writer);
            Root = Proc.TempDir();
            // Copies the plugin with both asset bundles into Root/plugins/SuperHotArena.
            Proc.CopyPlugin(Path.Combine(Root, "plugins", "SuperHotArena"), true);
            // The run manager is created before the chainloader starts the plugin, because the
            // load test expects the arena in RunManager.instance.levels right after loading.
            new GameObject("Run Manager").AddComponent<RunManager>();
            Chainloader.Start(Root);
        }

        public static void Start(int floor)
        {
            // Floor n is reached with n - 1 levels completed; for example, floor 4 sets 3 before
            // the level change.
            RunManager.instance.levelsCompleted = floor - 1;
            RunManager.instance.ChangeLevel(false, false);
            // Fails the test unless, within 5 simulated seconds, the runtime is active, enemies
            // exist and the loading screen is hidden.
            Assert.True(Until(() => Runtime && Runtime.Active && Enemies.Length > 0 && !LoadingUI.instance.gameObject.activeInHierarchy, 5f));
        }

        public static bool Until(Func<bool> done, float seconds, bool realTime = false)
        {
            // True only when done held within the limit, since Elapsed reports infinity on
            // timeout.
            return Elapsed(done, seconds, realTime) <= seconds;
        }

        /// <summary>
        /// Its condition never holds, so it always steps for the full time.
        /// </summary>
        public static void Wait(float seconds, bool realTime = false) => Elapsed(() => false, seconds, realTime);

        // Simulated seconds until done holds (asked once a frame), or infinity.
        public static float Elapsed(Func<bool> done, float seconds, bool realTime = false)
        {
            // done is checked before each step, so a condition that already holds returns 0
            // without stepping. Otherwise the engine advances one Dt at a time (about 60 steps for
            // a 1 s limit), and the condition gets one last check after the limit is reached.
            float t = 0f;
            bool ok;
            while (!(ok = done()) && t < seconds)
            {
                Engine.Step(Dt);
                t += Dt;
                if (realTime)
                {
                    // In real-time mode each step also sleeps about one frame of wall-clock time,
                    // so another process, such as a host, can advance meanwhile.
                    Thread.Sleep(16);
                }
            }

            return ok ? t : float.PositiveInfinity;
        }

        public static T Field<T>(object target, string name)
        {
            // Reads a non-public instance field declared on the object's runtime type, which lets
            // tests inspect the runtime's private state.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Drops the height so distances are measured in the horizontal plane.
        /// </summary>
        public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }

    public abstract class ArenaTest : IDisposable
    {
        protected ArenaTest()
        {
            // Only the first test in the process actually loads the plugin; later calls return at
            // once.
            Game.Load();
        }

        internal static ArenaSettings Settings => MelnoTecPlugin.Settings;

        /// <summary>
        /// Treats each public ArenaSettings property as a config entry and sets its Value back to
        /// DefaultValue through dynamic dispatch, so every property must expose both members.
        /// </summary>
        public void Dispose()
        {
            foreach (PropertyInfo property in typeof(ArenaSettings).GetProperties())
            {
                dynamic entry = property.GetValue(Settings);
                entry.Value = entry.DefaultValue;
            }
        }
    }

    // An example host (ArenaHost) run as a separate process in its own BepInEx layout.
    internal sealed class Proc : IDisposable
    {
        /// <summary>
        /// The files each host layout needs, copied from the test output directory.
        /// </summary>
        private static readonly string[] _hostFiles = { "ArenaHost.dll", "ArenaHost.deps.json", "ArenaHost.runtimeconfig.json", "UnityEngine.dll",
            "PhotonUnityNetworking.dll", "Assembly-CSharp.dll", "BepInEx.dll", "REPOLib.dll", "0Harmony.dll" };
        /// <summary>
        /// A per-run base directory that every TempDir lives under; it is deleted when the test
        /// process exits.
        /// </summary>
        private static readonly string _base = CreateBase();
        private readonly Process _process;
        private readonly StringBuilder _out = new StringBuilder();

        public Proc(string dir, string args)
        {
            // Runs ArenaHost.dll under dotnet in the layout directory, with both output streams
            // redirected.
            var info = new ProcessStartInfo("dotnet", "ArenaHost.dll " + args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            _process = Process.Start(info);
            // Both streams are appended line by line into the same buffer, under its lock.
            _process.OutputDataReceived += Append;
            _process.ErrorDataReceived += Append;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                lock (_out)
                {
                    return _out.ToString();
                }
            }
        }

        /// <summary>
        /// Each call creates a new, uniquely named folder under the per-run base.
        /// </summary>
        public static string TempDir() => Directory.CreateDirectory(Path.Combine(_base, Guid.NewGuid().ToString("N"))).FullName;

        private static string CreateBase()
        {
            // The process id in the name keeps the directories of separate test runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "arena-tests-" + Environment.ProcessId);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    // A failure to delete the directory at exit, because of an I/O error or denied
                    // access, is ignored.
                    Directory.Delete(dir, true);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            };
            return dir;
        }

        public static void CopyPlugin(string dir, bool bundles)
        {
            Directory.CreateDirectory(dir);
            // Leaving out the two bundle files, so only the dll is copied, lets a test run the
            // plugin with its assets missing.
            foreach (string file in bundles ? new[] { "Alranix.REPO.SuperHotArena.dll", "alranixsuperhotassets", "melnotecmusic" } : new[] { "Alranix.REPO.SuperHotArena.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            }
        }

        /// <summary>
        /// Builds a complete host directory. Optional config text is written under an [Arena]
        /// section before the host first starts, so the host reads it on its first run.
        /// </summary>
        public static string Layout(bool bundles, string config = null)
        {
            string dir = TempDir();
            Array.ForEach(_hostFiles, f => File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(dir, f)));
            CopyPlugin(Path.Combine(dir, "BepInEx", "plugins", "SuperHotArena"), bundles);
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "alranix.repo.superhotarena.cfg"), "[Arena]\n" + config);
            }

            return dir;
        }

        public static string Run(string dir, string args)
        {
            // Waits up to 30 s for the host to exit, failing otherwise; disposal kills the process
            // if it is still running.
            using var proc = new Proc(dir, args);
            Assert.True(proc.Exit(30000));
            return proc.Output;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port, which is read back and
            // released for the host to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public Match WaitFor(string pattern, int ms = 20000)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 20 ms until the pattern matches, the time limit passes or the process
            // exits. The final match is returned even when unsuccessful, so callers check Success.
            while (!Regex.IsMatch(Output, pattern) && clock.ElapsedMilliseconds < ms && !_process.HasExited)
            {
                Thread.Sleep(20);
            }

            return Regex.Match(Output, pattern);
        }

        public bool Exit(int ms)
        {
            // False on timeout.
            if (!_process.WaitForExit(ms))
            {
                return false;
            }

            // The untimed wait also waits for the output readers.
            _process.WaitForExit();
            return true;
        }

        private void Append(object sender, DataReceivedEventArgs e)
        {
            lock (_out)
            {
                // At the end of a stream Data is null, which appends an empty line.
                _out.AppendLine(e.Data);
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Kills the whole process tree so no host outlives its test.
                _process.Kill(true);
            }

            _process.Dispose();
        }
    }
}
