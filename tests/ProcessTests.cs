/*
 * Runs the plugin inside separate ArenaHost processes, each in its own directory from Proc.Layout,
 * and judges results from their console output. Some tests also make this test process a Photon
 * client that joins a host by its port. Covered here are config defaults and edits between runs,
 * missing asset bundles, a host and client clearing a level together, and a late joiner mirroring
 * the host's wave. The client tests call the runtime's receive methods directly with chosen tokens
 * and arrays, and always disconnect in a finally block so the next test starts offline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Alranix.REPO.SuperHotArena;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SuperHotArena.Tests
{
    public sealed class ProcessTests : ArenaTest
    {
        [Fact]
        public void Config_IsWrittenWithDefaultsAndAnEditTakesEffectOnTheNextStart()
        {
            // The first run in a new layout writes the config file with its default values.
            string dir = Proc.Layout(true);
            string path = Path.Combine(dir, "BepInEx", "config", "alranix.repo.superhotarena.cfg");
            // With the default base count of 6, floor 1 spawns 6 enemies.
            Assert.Contains("level 1 spawned 6 enemies", Proc.Run(dir, "--floor 1 --seconds 2 --fire-interval 0"));
            string text = File.ReadAllText(path);
            Assert.All(new[] { "ForceArenaLevel = True", "EnemyBaseCount = 6", "EnemyHealth = 3", "EnemyTouchDamage = 10", "EnemyRange = 18",
                "EnableTeleporters = True", "EnableBosses = True", "ExitDelaySeconds = 3" }, line => Assert.Contains(line, text));
            // The edit is picked up on the next start: a base count of 2 spawns 2 enemies on floor
            // 1.
            File.WriteAllText(path, text.Replace("EnemyBaseCount = 6", "EnemyBaseCount = 2"));
            Assert.Contains("level 1 spawned 2 enemies", Proc.Run(dir, "--floor 1 --seconds 2 --fire-interval 0"));
        }

        [Fact]
        public void MissingBundles_AreNamedInWarningsAndTheArenaRunsWithProceduralEnemiesInSilence()
        {
            // A layout without bundles must still clear floor 2 within 30 s, logging a warning for
            // each missing asset.
            string output = Proc.Run(Proc.Layout(false), "--floor 2 --seconds 30");
            Assert.Matches(@"Warning.*melnotecmusic", output);
            Assert.Matches(@"Warning.*asset bundle not found", output);
            Assert.Contains("level 2 spawned 8 enemies", output);
            Assert.Contains("Arena cleared", output);

            // Repeats the check in this process: the private static prefab fields and music
            // dictionary of ArenaAssets are saved, emptied, then restored in finally so later
            // tests keep the bundle content.
            FieldInfo[] prefabs = { Static("_pistolEnemy"), Static("_shotgunEnemy") };
            object[] saved = prefabs.Select(f => f.GetValue(null)).ToArray();
            var music = (Dictionary<string, AudioClip>)Static("MusicClips").GetValue(null);
            var savedMusic = new Dictionary<string, AudioClip>(music);
            try
            {
                Array.ForEach(prefabs, f => f.SetValue(null, null));
                music.Clear();
                Game.Start(2);
                // Without prefabs every enemy is built procedurally, with a child named Body.
                Assert.All(Game.Enemies, e => Assert.Contains(e.GetComponentsInChildren<Transform>(), t => t.name == "Body"));
                Renderer body = Game.Enemies.Single(e => e.Kind == EnemyKind.Teleporter).GetComponentsInChildren<Renderer>().First(r => r.name == "Body");
                // A procedural teleporter's body is expected to be this blue.
                Assert.Equal(new Color(0.25f, 0.55f, 1f), body.sharedMaterial.color);
                // With no clips loaded, the arena runs in silence.
                Assert.False(Game.Music.isPlaying);
            }
            finally
            {
                for (int i = 0; i < prefabs.Length; i++)
                {
                    prefabs[i].SetValue(null, saved[i]);
                }

                foreach (KeyValuePair<string, AudioClip> pair in savedMusic)
                {
                    music[pair.Key] = pair.Value;
                }
            }
        }

        [Fact]
        public void TwoProcesses_OnlyTheHostResolvesTheClientsHitsAndBothChangeLevel()
        {
            int port = Proc.FreePort();
            // Both processes read the same config: a 1 s exit delay and a 0.5 m range.
            const string config = "ExitDelaySeconds = 1\nEnemyRange = 0.5\n";
            using var host = new Proc(Proc.Layout(true, config), $"--host {port} --floor 1 --fire-interval 0 --seconds 60");
            // The client is started only after the host's chainloader is up.
            Assert.True(host.WaitFor("Chainloader startup complete").Success);
            using var client = new Proc(Proc.Layout(true, config), $"--join {port} --seconds 60");
            // Both processes must exit within their limits; their combined output serves as the
            // failure message.
            Assert.True(client.Exit(60000) && host.Exit(10000), host.Output + client.Output);
            // The host resolves one hit request for each of the six floor 1 enemies, while the
            // client resolves none itself.
            Assert.Equal(6, Regex.Matches(host.Output, "Arena hit request resolved on enemy").Count);
            Assert.DoesNotContain("hit request resolved", client.Output);
            Assert.Contains("Arena cleared", client.Output);
            // The host moves on to level 2, and the client logs two level loads: the arena and the
            // next level.
            Assert.Contains("Level change: Alranix SuperHot Arena (level 2)", host.Output);
            Assert.Equal(2, Regex.Matches(client.Output, @"\[Game\] Loaded level").Count);
        }

        [Fact]
        public void LateJoiner_BuildsTheHostsWaveAndFollowsItsTransformsAndDeaths()
        {
            int port = Proc.FreePort();
            using var host = new Proc(Proc.Layout(true), $"--host {port} --floor 4 --fire-interval 0 --seconds 40");
            // Captures the host's total and its boss, teleporter and standard counts from its log
            // line.
            Match wave = host.WaitFor(@"spawned (\d+) enemies \(boss (\d+) / teleporter (\d+) / standard (\d+)\)");
            Assert.True(wave.Success, host.Output);
            try
            {
                Assert.True(PhotonNetwork.JoinRoom(port));
                int[] expected = Enumerable.Range(1, 4).Select(i => int.Parse(wave.Groups[i].Value)).ToArray();
                // Real-time waiting gives the host wall-clock time to send its wave until this
                // client mirrors all of it.
                Assert.True(Game.Until(() => Remote().Length == expected[0], 15f, true));
                ArenaEnemy[] enemies = Remote();
                Assert.Equal(expected.Skip(1), new[] { EnemyKind.Boss, EnemyKind.Teleporter, EnemyKind.Standard }.Select(k => enemies.Count(e => e.Kind == k)));
                // Remote ids must be exactly 0 to total - 1, with none missing or repeated.
                Assert.Equal(Enumerable.Range(0, expected[0]), enemies.Select(e => e.Id).OrderBy(id => id));
                Dictionary<ArenaEnemy, Vector3> start = enemies.ToDictionary(e => e, e => e.transform.position);
                // The mirrored enemies must first move more than 1 m and later die, following the
                // host.
                Assert.True(Game.Until(() => enemies.Any(e => Vector3.Distance(e.transform.position, start[e]) > 1f), 10f, true));
                Assert.True(Game.Until(() => enemies.Any(e => e.Dead), 20f, true));
            }
            finally
            {
                Leave();
            }
        }

        [Fact]
        public void Client_IgnoresOldSpawnTokensShortArraysAndHitRequests()
        {
            int port = Proc.FreePort();
            using var host = new Proc(Proc.Layout(true, "EnemyRange = 0.5\n"), $"--host {port} --floor 1 --fire-interval 0 --seconds 40");
            Assert.True(host.WaitFor("spawned 6 enemies").Success, host.Output);
            try
            {
                Assert.True(PhotonNetwork.JoinRoom(port));
                Assert.True(Game.Until(() => Remote().Length == 6, 15f, true));
                ArenaRuntime runtime = Game.Runtime;
                // The current spawn token is read from the runtime's private field so messages can
                // be sent with older or newer tokens.
                int token = Game.Field<int>(runtime, "_spawnToken");
                ArenaEnemy[] enemies = Remote().OrderBy(e => e.Id).ToArray();
                int[] ids = enemies.Select(e => e.Id).ToArray();
                // Four floats per enemy, each group beginning with 100, which the checks below
                // read as an x position beyond 50.
                float[] far = ids.SelectMany(_ => new[] { 100f, 0f, 100f, 0f }).ToArray();
                // Transforms and a death carrying a token that is not the current one must change
                // nothing.
                runtime.ReceiveArenaTransforms(token + 1, ids, far, new byte[6]);
                runtime.ReceiveArenaDeath(token + 1, ids[0], 0f, 1f);
                int mark = Game.Log.Length;
                // A hit request reaching this client must not be resolved here, so nothing is
                // logged.
                runtime.ReceiveHitRequest(token, ids[0], 0f, 1f);
                Assert.All(enemies, e => Assert.False(e.Dead || e.transform.position.x > 50f));
                Assert.DoesNotContain("hit request resolved", Game.Log.Substring(mark));
                // With the current token but only six floats, the first enemy gets a full group of
                // four and moves, while the second's short group leaves it in place.
                runtime.ReceiveArenaTransforms(token, ids, far.Take(6).ToArray(), new byte[6]);
                // A death with the current token applies at once.
                runtime.ReceiveArenaDeath(token, ids[1], 0f, 1f);
                Assert.Equal(new[] { true, false }, enemies.Take(2).Select(e => e.transform.position.x > 50f));
                Assert.True(enemies[1].Dead);

                // A spawn carrying a newer token and a seven-float array for six ids must leave
                // exactly two remote enemies, all within 1 cm of the origin.
                runtime.ReceiveArenaSpawn(token + 2, ids, new float[7], new float[6], new byte[6]);
                Game.Wait(0.5f, true);
                Assert.Equal(2, Remote().Length);
                Assert.All(Remote(), e => Assert.True(e.transform.position.magnitude < 0.01f));
            }
            finally
            {
                Leave();
            }
        }

        /// <summary>
        /// Reads a private static field of ArenaAssets by name.
        /// </summary>
        private static FieldInfo Static(string name) => typeof(ArenaAssets).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Keeps only the enemies this client mirrors from the host.
        /// </summary>
        private static ArenaEnemy[] Remote() => Game.Enemies.Where(e => e.Remote).ToArray();

        private static void Leave()
        {
            PhotonNetwork.Disconnect();
            // Disconnects from the host and turns the Photon message queue back on, so later tests
            // run with it enabled.
            PhotonNetwork.IsMessageQueueRunning = true;
        }
    }
}
