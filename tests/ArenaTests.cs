/*
 * Exercises the arena plugin inside this test process. Each test derives from ArenaTest, so the
 * plugin is loaded once by Game.Load and every setting returns to its default after the test. A
 * typical test changes Settings, calls Game.Start to build a chosen floor, then advances the
 * engine with Game.Until, Game.Wait or Engine.Step. It then inspects scene objects found by type,
 * the runtime's private fields read through Game.Field, and the log text written since a saved
 * mark. The private helpers count enemy kinds, probe an enemy's exact health with two hits,
 * measure flat distance to the player and stage one aimed shot.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Alranix.REPO.SuperHotArena;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace SuperHotArena.Tests
{
    /// <summary>
    /// Only settings are reset between tests (by ArenaTest.Dispose), so every test builds its own
    /// level with Game.Start instead of relying on the scene a previous test left.
    /// </summary>
    public sealed class ArenaTests : ArenaTest
    {
        [Fact]
        public void Load_RegistersLevelLoadsBundlesAndAppliesEveryPatch()
        {
            // Root is the temporary layout made by Game.Load, so the config file there shows the
            // plugin wrote its config while loading.
            Assert.True(File.Exists(Path.Combine(Game.Root, "config", "alranix.repo.superhotarena.cfg")));
            Assert.Contains(MelnoTecPlugin.ArenaLevel, RunManager.instance.levels);
            Assert.True(ArenaAssets.HasPrefabs && ArenaAssets.HasMusic);
            // Gathers Harmony patch attribute data from every type in the plugin assembly; types
            // without a declaring type carry no patch and are dropped, leaving one entry per patch
            // class.
            var patches = typeof(MelnoTecPlugin).Assembly.GetTypes().Select(HarmonyMethodExtensions.GetMergedFromType)
                .Where(m => m.declaringType != null).ToList();
            // Seven patch classes are expected, and the method each one targets must list the
            // plugin GUID among its Harmony owners, proving every patch was applied.
            Assert.Equal(7, patches.Count);
            Assert.All(patches, m => Assert.Contains(MelnoTecPlugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(m.declaringType, m.methodName)).Owners));
        }

        [Fact]
        public void LevelChoice_ForceArenaLevelOverridesTheGamesPickOnlyWhenOn()
        {
            // Starting with the arena already current, SetRunLevel must keep it while
            // ForceArenaLevel is on, which is its default.
            RunManager.instance.levelCurrent = MelnoTecPlugin.ArenaLevel;
            RunManager.instance.SetRunLevel();
            Assert.Same(MelnoTecPlugin.ArenaLevel, RunManager.instance.levelCurrent);
            // With the override off, the game's own pick runs and must choose a real level other
            // than the arena.
            Settings.ForceArenaLevel.Value = false;
            RunManager.instance.SetRunLevel();
            Assert.NotNull(RunManager.instance.levelCurrent);
            Assert.NotSame(MelnoTecPlugin.ArenaLevel, RunManager.instance.levelCurrent);
        }

        [Fact]
        public void Generate_BuildsArenaPlacesPlayersAndRunsTheLevelPatches()
        {
            // Later log checks use only the text written after this mark, so output from earlier
            // tests cannot satisfy them.
            int mark = Game.Log.Length;
            Game.Start(3);
            string[] names = Object.FindObjectsOfType<Transform>().Select(t => t.name).ToArray();
            // Counts objects by name: one floor, one ceiling, four walls, five pillars and four
            // cover walls.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 5, 4 }, new[] { "Floor", "Ceiling", "Wall North", "Wall South", "Wall East", "Wall West", "Pillar", "Cover Wall" }
                .Select(n => names.Count(x => x == n)));
            Assert.Equal(6, Object.FindObjectsOfType<Light>().Length);
            Assert.Equal(3, Object.FindObjectsOfType<LevelPoint>().Length);
            // The runtime's private anchor list is read by reflection and must hold 11 enemy spawn
            // points.
            Assert.Equal(11, Game.Field<List<Vector3>>(Game.Runtime, "_enemySpawnAnchors").Count);
            SpawnPoint[] spawns = Object.FindObjectsOfType<SpawnPoint>();
            Assert.Equal(6, spawns.Length);
            // One spawn point must sit within 1 cm of the player, showing the player was placed on
            // a spawn.
            Assert.Contains(spawns, s => Vector3.Distance(s.transform.position, Game.Player.transform.position) < 0.01f);
            // Sampling within 0.5 m of a point near a corner of the floor proves the arena has a
            // navmesh there.
            Assert.True(NavMesh.SamplePosition(new Vector3(12f, 0f, -12f), out _, 0.5f, NavMesh.AllAreas));
            Assert.True(LevelGenerator.Instance.Generated);
            Assert.Equal(GameDirector.gameState.Main, GameDirector.instance.currentState);
            Assert.Equal(MelnoTecPlugin.ArenaLevel.FogColor, RenderSettings.fogColor);
            // The far clip plane is expected to sit 4 units beyond the arena level's fog end
            // distance.
            Assert.Equal(MelnoTecPlugin.ArenaLevel.FogEndDistance + 4f, Camera.main.farClipPlane);
            TextMeshProUGUI number = LoadingUI.instance.levelNumberText, title = LoadingUI.instance.levelNameText;
            // The level number shows the floor passed to Game.Start, here 3.
            Assert.Equal(("LEVEL 3", "Alranix SuperHot Arena"), (number.text, title.text));
            Assert.Equal(new Color(1f, 0.4f, 0.55f), title.color);
            Assert.False(ItemManager.instance.itemIconLights.activeSelf);
            // A warning about spawning off the navmesh must not appear in this level's log.
            Assert.DoesNotContain("off the navmesh", Game.Log.Substring(mark));
        }

        [Fact]
        public void Wave_Floor4BringsBossAndTeleportersOnTheNavmeshWearingThePrefab()
        {
            // The placeholder prefabs hold no renderer, unlike the real art, so the test gives them one.
            MeshRenderer[] added = new[] { 0, 3 }.Select(id => ArenaAssets.GetEnemyPrefab(id).AddComponent<MeshRenderer>()).ToArray();
            int mark = Game.Log.Length;
            Game.Start(4);
            // The added renderers are removed right after the level spawns, so later tests see the
            // prefabs without them while the spawned enemies keep their own instantiated copies.
            System.Array.ForEach(added, Object.DestroyImmediate);
            ArenaEnemy[] enemies = Game.Enemies;
            // With default settings, floor 4 expects one boss, three teleporters and seven
            // standard enemies, 11 in all, and the log summary must agree.
            Assert.Equal((1, 3, 7), Count(enemies));
            Assert.Contains("level 4 spawned 11 enemies (boss 1 / teleporter 3 / standard 7)", Game.Log.Substring(mark));
            Assert.All(enemies, e => Assert.True(NavMesh.SamplePosition(e.transform.position, out _, 0.3f, NavMesh.AllAreas)));
            Assert.All(enemies, e => Assert.Contains(e.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("AlranixSuperHot")));
            // Bosses are scaled three times in every axis; every other kind keeps unit scale.
            Assert.All(enemies, e => Assert.Equal(Vector3.one * (e.Kind == EnemyKind.Boss ? 3f : 1f), e.transform.localScale));
            // Under the default EnemyHealth of 3, a boss takes 40 damage to die and a teleporter
            // 4. AssertHealth kills each enemy it probes, so the check below always has dead
            // enemies to inspect.
            AssertHealth(enemies.First(e => e.Kind == EnemyKind.Boss), 40);
            AssertHealth(enemies.First(e => e.Kind == EnemyKind.Teleporter), 4);
            // A prefab enemy that dies before any procedural one was built still darkens.
            Assert.All(enemies.Where(e => e.Dead), e => Assert.NotNull(Assert.Single(e.GetComponentsInChildren<Renderer>(true)).sharedMaterial));
        }

        /// <summary>
        /// Each row gives floor, EnemyBaseCount, EnemyHealth and one flag for both special kinds,
        /// then the expected boss, teleporter and standard counts and a standard enemy's health.
        /// For example, floor 3 with base 6 and health 3 expects 0, 2 and 8 at health 4, and floor
        /// 7 with specials off and health 1 expects 0, 0 and 12 at health 4.
        /// </summary>
        [Theory]
        [InlineData(3, 6, 3, true, 0, 2, 8, 4)]
        [InlineData(7, 6, 3, true, 2, 5, 8, 6)]
        [InlineData(25, 6, 3, true, 3, 5, 19, 15)]
        [InlineData(7, 6, 1, false, 0, 0, 12, 4)]
        public void Wave_MakeUpFollowsFloorAndSettings(int floor, int baseCount, int health, bool enabled, int bosses, int teleporters, int standard, int standardHealth)
        {
            Settings.EnemyBaseCount.Value = baseCount;
            Settings.EnemyHealth.Value = health;
            Settings.EnableBosses.Value = Settings.EnableTeleporters.Value = enabled;
            int mark = Game.Log.Length;
            Game.Start(floor);
            ArenaEnemy[] enemies = Game.Enemies;
            Assert.Equal((bosses, teleporters, standard), Count(enemies));
            // The logged total is the number of enemies actually found in the scene, not a sum of
            // the expected counts.
            Assert.Contains($"level {floor} spawned {enemies.Length} enemies (boss {bosses} / teleporter {teleporters} / standard {standard})", Game.Log.Substring(mark));
            AssertHealth(enemies.First(e => e.Kind == EnemyKind.Standard), standardHealth);
        }

        [Fact]
        public void Enemies_ChaseThePlayerAndDieTouchingItForTouchDamage()
        {
            // A 60 second exit delay keeps a cleared arena from changing level while the test
            // runs.
            Settings.EnemyTouchDamage.Value = 7;
            Settings.ExitDelaySeconds.Value = 60f;
            Game.Start(1);
            ArenaEnemy[] enemies = Game.Enemies;
            Dictionary<ArenaEnemy, float> start = enemies.ToDictionary(e => e, Distance);
            Assert.True(Game.Until(() => enemies.Any(e => e.Dead), 20f));
            // The player starts at 100 health and each enemy that died took 7 from it, so the
            // check fails if any enemy died without dealing touch damage.
            Assert.Equal(100 - 7 * enemies.Count(e => e.Dead), Game.Player.playerHealth.health);
            // Every surviving enemy must have closed at least 2 m of flat distance since the
            // start.
            Assert.All(enemies.Where(e => !e.Dead), e => Assert.True(Distance(e) < start[e] - 2f));
        }

        [Fact]
        public void Enemies_TeleporterBlinksToAPointNearTheFleeingPlayer()
        {
            Game.Start(2);
            // Floor 2 has exactly one teleporter; Single fails otherwise.
            ArenaEnemy teleporter = Game.Enemies.Single(e => e.Kind == EnemyKind.Teleporter);
            Vector3 last = teleporter.transform.position, player = Vector3.zero;
            Assert.True(Game.Until(() =>
            {
                // A move of more than 1 m in one frame counts as a blink and ends the wait. The
                // left argument reads the old position before the assignment stores the new one in
                // last.
                if (Vector3.Distance(last, last = teleporter.transform.position) > 1f)
                {
                    return true;
                }

                // Otherwise the player is moved to whichever of the four corners at ±10 is
                // farthest from the teleporter, so it keeps fleeing. OrderBy sorts ascending, so
                // Last picks the largest distance.
                player = new[] { -10f, 10f }.SelectMany(x => new[] { new Vector3(x, 0.15f, -10f), new Vector3(x, 0.15f, 10f) }).OrderBy(p => Vector3.Distance(p, last)).Last();
                Game.Player.transform.position = player;
                return false;
            }, 8f));
            // After the blink, the teleporter's flat distance to the corner where the player stood
            // must be between 1.6 and 14 m.
            Assert.InRange(Vector3.Distance(Game.Flat(last), Game.Flat(player)), 1.6f, 14f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Enemies_PatrolNearTheirSpawnWithoutALivingPlayerInRange(bool playerDead)
        {
            // In the living case a 0.5 m range puts the player out of reach. In the dead case the
            // range stays at its default of 18, so only the player's death keeps the enemies from
            // chasing.
            Settings.EnemyRange.Value = playerDead ? 18f : 0.5f;
            Game.Start(1);
            if (playerDead)
            {
                Game.Player.playerHealth.HurtOther(1000, Vector3.zero, false, -1, false);
            }

            ArenaEnemy[] enemies = Game.Enemies;
            Dictionary<ArenaEnemy, Vector3> spawn = enemies.ToDictionary(e => e, e => e.transform.position);
            float farthest = 0f;
            // Records the farthest flat distance any enemy strays from its spawn during up to 8
            // seconds; the wait ends early once that passes 7 m.
            Game.Until(() => (farthest = Mathf.Max(farthest, enemies.Max(e => Vector3.Distance(Game.Flat(e.transform.position), Game.Flat(spawn[e]))))) > 7f, 8f);
            // Enemies must wander at least 0.3 m, showing they patrol, yet never more than 7 m
            // from their spawn.
            Assert.InRange(farthest, 0.3f, 7f);
            Assert.All(enemies, e => Assert.False(e.Dead));
        }

        [Fact]
        public void Weapon_PlayerHoldsAGunWhoseBatteryNeverRunsOut()
        {
            Game.Start(1);
            // Unity objects convert to bool by whether they are alive, so this waits until the
            // player holds a gun.
            Assert.True(Game.Until(() => Game.Gun, 3f));
            ItemGun gun = Game.Gun;
            // Ten shots one frame apart must all succeed, and the same gun must still be held
            // afterwards.
            for (int i = 0; i < 10; i++)
            {
                Assert.True(gun.Shoot());
                Engine.Step(Game.Dt);
            }

            Assert.Same(gun, Game.Gun);
        }

        [Fact]
        public void Shot_KillsTheEnemyInLineAndFliesATracer()
        {
            (ArenaEnemy target, int tracers) = Shoot(new Vector3(14f, 1f, -16f), new Vector3(8f, 0f, -16f));
            // The muzzle and the enemy lie on the same line along z = -16, with nothing between
            // them in the arena.
            Assert.True(target.Dead);
            // Each shot makes exactly one ArenaBullet tracer.
            Assert.Equal(1, tracers);
            Assert.Single(Game.Enemies, e => e.Dead);
        }

        /// <summary>
        /// Each row places the muzzle so the line to the enemy crosses a pillar or a cover wall.
        /// The enemy must survive, yet a tracer is still fired.
        /// </summary>
        [Theory]
        [InlineData(0f, 1.4f, -4f, 0f, 3f)]
        [InlineData(-2f, 1f, -9f, -2f, -3.5f)]
        public void Shot_AtAnEnemyBehindPillarOrCoverMissesButFliesATracer(float x, float y, float z, float enemyX, float enemyZ)
        {
            (ArenaEnemy target, int tracers) = Shoot(new Vector3(x, y, z), new Vector3(enemyX, 0f, enemyZ));
            Assert.False(target.Dead);
            Assert.Equal(1, tracers);
        }

        /// <summary>
        /// Each row gives the ExitDelaySeconds setting and the delay expected: a setting of 1 waits
        /// 1 s, and a setting of 0 still waits 0.5 s.
        /// </summary>
        [Theory]
        [InlineData(1f, 1f)]
        [InlineData(0f, 0.5f)]
        public void Clear_ChangesTheLevelOnceAfterTheExitDelay(float setting, float delay)
        {
            Settings.ExitDelaySeconds.Value = setting;
            Game.Start(2);
            int completed = RunManager.instance.levelsCompleted, mark = Game.Log.Length;
            foreach (ArenaEnemy enemy in Game.Enemies)
            {
                enemy.Hurt(999, Vector3.forward);
            }

            // Elapsed returns simulated seconds until levelsCompleted changes. That time must
            // match the expected delay within 0.05 s, which is three frames of Dt.
            Assert.InRange(Game.Elapsed(() => RunManager.instance.levelsCompleted != completed, 3f), delay - 0.05f, delay + 0.05f);
            // Two more seconds pass so that a second, unwanted level change would show up in the
            // log.
            Game.Wait(2f);
            Assert.Equal(completed + 1, RunManager.instance.levelsCompleted);
            string log = Game.Log.Substring(mark);
            Assert.Single(Regex.Matches(log, "Arena cleared"));
            Assert.Single(Regex.Matches(log, @"\[Game\] Level change"));
        }

        [Fact]
        public void Music_LoopsUwUWhileActiveAndStopsWhenTheLevelIsNoLongerTheArena()
        {
            Game.Start(1);
            AudioSource music = Game.Music;
            Assert.True(music.isPlaying && music.loop);
            Assert.Equal("UwU", music.clip.name);
            // Switching the current level to the run's first level, without a level change, must
            // deactivate the runtime and stop the music within one frame.
            RunManager.instance.levelCurrent = RunManager.instance.levels[0];
            Engine.Step(Game.Dt);
            Assert.False(Game.Runtime.Active);
            Assert.False(music.isPlaying);
        }

        [Fact]
        public void Leaving_SceneChangeToAnotherLevelClearsTheArenaState()
        {
            Game.Start(1);
            // With the override off, this level change leads away from the arena.
            Settings.ForceArenaLevel.Value = false;
            RunManager.instance.ChangeLevel(true, false);
            Engine.Step(Game.Dt);
            ArenaRuntime runtime = Game.Runtime;
            // One frame after the change, the runtime must be inactive and its music stopped.
            Assert.False(runtime.Active || Game.Music.isPlaying);
            // Every private collection is emptied and the arena root is cleared, read here by
            // reflection.
            Assert.Empty(Game.Field<List<ArenaEnemy>>(runtime, "_enemies"));
            Assert.Empty(Game.Field<Dictionary<int, ArenaEnemy>>(runtime, "_enemyById"));
            Assert.Empty(Game.Field<List<Vector3>>(runtime, "_enemySpawnAnchors"));
            Assert.Empty(Game.Field<List<Light>>(runtime, "_arenaLights"));
            Assert.Null(Game.Field<Transform>(runtime, "_arenaRoot"));
            // Once the next level finishes generating, no arena enemy may remain in the scene.
            Assert.True(Game.Until(() => LevelGenerator.Instance.Generated, 3f));
            Assert.Empty(Game.Enemies);
        }

        /// <summary>
        /// Returns the counts in the order boss, teleporter, standard, matching the tuples the
        /// tests expect.
        /// </summary>
        private static (int, int, int) Count(ArenaEnemy[] enemies)
        {
            return (enemies.Count(e => e.Kind == EnemyKind.Boss), enemies.Count(e => e.Kind == EnemyKind.Teleporter), enemies.Count(e => e.Kind == EnemyKind.Standard));
        }

        /// <summary>
        /// Proves the enemy has exactly this much health: health - 1 damage leaves it alive and one
        /// more point kills it. The probed enemy always ends up dead.
        /// </summary>
        private static void AssertHealth(ArenaEnemy enemy, int health)
        {
            enemy.Hurt(health - 1, Vector3.forward);
            Assert.False(enemy.Dead);
            enemy.Hurt(1, Vector3.forward);
            Assert.True(enemy.Dead);
        }

        /// <summary>
        /// Distance in the horizontal plane, with height ignored.
        /// </summary>
        private static float Distance(ArenaEnemy enemy)
        {
            return Vector3.Distance(Game.Flat(enemy.transform.position), Game.Flat(Game.Player.transform.position));
        }

        // Puts an enemy at the target and fires the held gun at it level from the muzzle.
        private static (ArenaEnemy, int) Shoot(Vector3 from, Vector3 target)
        {
            // A 0.5 m range makes the enemies patrol instead of chasing, so the moved enemy stays
            // near the target.
            Settings.EnemyRange.Value = 0.5f;
            Game.Start(1);
            Assert.True(Game.Until(() => Game.Gun, 3f));
            ArenaEnemy enemy = Game.Enemies[0];
            enemy.transform.position = target;
            ItemGun gun = Game.Gun;
            // Aims along the flat direction, so the shot is level, then backs the gun 0.3 m along
            // that aim from the given point.
            gun.transform.rotation = Quaternion.LookRotation(Game.Flat(target - from), Vector3.up);
            gun.transform.position = from - gun.transform.forward * 0.3f;
            // The change in ArenaBullet count is the number of tracers this one shot produced.
            int before = Object.FindObjectsOfType<ArenaBullet>().Length;
            Assert.True(gun.Shoot());
            return (enemy, Object.FindObjectsOfType<ArenaBullet>().Length - before);
        }
    }
}
