/*
 * Builds and runs a hand-made combat arena that takes the place of a generated level. A coroutine
 * steps the LevelGenerator through its states, empties the level parent, and builds the geometry,
 * lights, player spawn points and enemy anchors before activating the arena. Each Update first
 * resets all state if the active scene handle has changed, then deactivates if the current level
 * is not an arena level, and, once loading is done and players are ready, ticks enemies, weapons,
 * transform broadcasts and local gun grabbing. The host (master client or singleplayer) owns the
 * enemies: it spawns them, sends spawn, transform and death events tagged with a spawn token, and
 * resolves hit requests; other clients build remote copies and accept only events whose token
 * matches. When every enemy is dead, a configured delay runs and then the host changes level.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    /// <summary>
    /// One live instance is expected, hosted on the hidden root object from EnsureHost; Awake also
    /// writes Instance, so whichever component wakes last becomes the instance.
    /// </summary>
    internal sealed class ArenaRuntime : MonoBehaviour
    {
        public static ArenaRuntime Instance { get; private set; }

        /// <summary>
        /// Interior size in world units along X and Z. The shell is centred on the module origin,
        /// so the playable floor spans -18 to 18 on both axes.
        /// </summary>
        private const float ArenaWidth = 36f;
        private const float ArenaDepth = 36f;
        private const float ArenaHeight = 8f;
        /// <summary>
        /// Walls sit outside the 36 by 36 interior, centred half a thickness beyond its edge. North
        /// and South walls are widened by two thicknesses so they cover the corners.
        /// </summary>
        private const float WallThickness = 0.8f;
        private const float FloorThickness = 0.6f;
        /// <summary>
        /// Enemies in spawn order. Entries may refer to destroyed objects, so every reader checks
        /// them with a bool cast before use.
        /// </summary>
        private readonly List<ArenaEnemy> _enemies = new List<ArenaEnemy>();
        /// <summary>
        /// Keyed by enemy Id so that incoming network events can find their target. It is filled
        /// alongside _enemies and cleared with it in ClearEnemies.
        /// </summary>
        private readonly Dictionary<int, ArenaEnemy> _enemyById = new Dictionary<int, ArenaEnemy>();
        /// <summary>
        /// Filled by BuildEnemyAnchors. SpawnEnemies shuffles a copy, so this list stays in build
        /// order.
        /// </summary>
        private readonly List<Vector3> _enemySpawnAnchors = new List<Vector3>();
        private readonly List<Light> _arenaLights = new List<Light>();
        private readonly ArenaWeaponService _weaponService = new ArenaWeaponService();
        /// <summary>
        /// Identifies one spawn wave. Transform, death and hit events carrying any other token are
        /// ignored.
        /// </summary>
        private int _spawnToken;
        private float _transformBroadcastTimer;
        /// <summary>
        /// Starts at -1, which no real scene handle matches, so the first Update always runs the
        /// transition reset.
        /// </summary>
        private int _sceneHandle = -1;
        private AudioSource _musicSource;
        private Transform _arenaRoot;
        private Transform _enemyHolder;
        private Vector3 _playerSpawnAnchor;
        private bool _active;
        private bool _cleared;
        /// <summary>
        /// Counts down after the clear. It is set to 999 once the level change has been requested,
        /// and anything above 900 makes AdvanceAfterClear skip.
        /// </summary>
        private float _exitTimer;
        private LevelGenerator _generator;
        private int _arenaLevelNumber;
        /// <summary>
        /// Maps an avatar's PhotonView ID to the PhotonView ID of the gun assigned to it. A
        /// repeated assignment overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<int, int> _gunAssignments = new Dictionary<int, int>();
        /// <summary>
        /// Cached gun for this client. It is set directly by AssignLocalGun or resolved lazily
        /// through _gunAssignments.
        /// </summary>
        private PhysGrabObject _localGun;
        private float _grabRetryTimer;

        public bool Active
        {
            get { return _active; }
        }

        // Create the runtime controller host as a root object so it survives level transitions.
        public static ArenaRuntime EnsureHost()
        {
            // Repeated calls return the existing instance instead of creating a second host.
            if (Instance != null)
            {
                return Instance;
            }

            var go = new GameObject("Alranix SuperHot Arena Runtime");
            // DontDestroyOnLoad only works on root objects, so the parent is cleared first.
            // HideAndDontSave also keeps the object out of the hierarchy view and out of saved
            // scenes.
            go.transform.parent = null;
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            // AddComponent runs Awake immediately, and Awake also sets Instance and creates the
            // music source.
            Instance = go.AddComponent<ArenaRuntime>();
            return Instance;
        }

        /// <summary>
        /// Yields nothing and finishes on its first step, so it can be passed wherever an
        /// IEnumerator is required but no work is wanted.
        /// </summary>
        public static IEnumerator EmptyCoroutine()
        {
            yield break;
        }

        private void Awake()
        {
            Instance = this;
            EnsureMusicSource();
        }

        // ---- Level music: plays the "UwU" track ----
        private void EnsureMusicSource()
        {
            if (_musicSource != null)
            {
                return;
            }

            // Parenting the source to the runtime object lets it persist across level loads
            // together with the host.
            var go = new GameObject("Alranix Arena Music");
            go.transform.SetParent(transform, false);
            _musicSource = go.AddComponent<AudioSource>();
            _musicSource.playOnAwake = false;
            _musicSource.loop = true;
            _musicSource.spatialBlend = 0f; // 2D, audible regardless of listener position
            _musicSource.volume = 0.30f;
            // Zero is the highest AudioSource priority, so other sounds do not cull this voice.
            _musicSource.priority = 0;
        }

        private void StartMusic()
        {
            EnsureMusicSource();
            if (_musicSource == null)
            {
                return;
            }

            // Tries two spellings of the clip name. If neither resolves, the method returns and no
            // music plays.
            AudioClip clip = ArenaAssets.GetMusicClip("UwU") ?? ArenaAssets.GetMusicClip("uwu");
            if (clip == null)
            {
                return;
            }

            if (_musicSource.clip != clip)
            {
                _musicSource.clip = clip;
            }

            _musicSource.volume = 0.30f;
            // Play is only called when nothing is playing, so a repeat call (for example on a
            // second Activate) leaves a running track alone.
            if (!_musicSource.isPlaying)
            {
                _musicSource.Play();
            }
        }

        private void StopMusic()
        {
            if (_musicSource != null && _musicSource.isPlaying)
            {
                _musicSource.Stop();
            }
        }

        private void Update()
        {
            // Fires on every client at the instant the scene actually switches.
            HandleSceneTransition();

            // The scene-transition check above runs even while inactive; everything below needs an
            // active arena.
            if (!_active)
            {
                return;
            }

            // Backstop for anything that moves to a real level while the arena is still active.
            RunManager run = RunManager.instance;
            // A null RunManager passes null to IsArenaLevel.
            if (!MelnoTecPlugin.IsArenaLevel(run ? run.levelCurrent : null))
            {
                Deactivate();
                return;
            }

            // Combat ticking waits until generation is done, the game is in its Main state, the
            // loading screen is gone and all players are ready.
            if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main
                && IsLoadingFinished()
                && ArenaAccess.GetAllPlayersReady(LevelGenerator.Instance))
            {
                UpdateEnemies();
                _weaponService.Update();
                MaybeBroadcastTransforms();
                TryGrabLocalGun();
            }

            // The clear check and exit countdown run outside that gate and on every client; only
            // the host acts on the countdown reaching zero.
            CheckClear();
            AdvanceAfterClear();
        }

        private void LateUpdate()
        {
            // Runs after every Update, so any other change to the time scale during an active
            // arena is undone each frame.
            if (_active && Time.timeScale != 1f)
            {
                Time.timeScale = 1f;
            }
        }

        /// <summary>
        /// Returns true when there is no loading UI, false while its object is still active in the
        /// hierarchy, and otherwise the UI's level-animation-completed flag.
        /// </summary>
        private bool IsLoadingFinished()
        {
            LoadingUI loading = LoadingUI.instance;
            if ((bool)loading == false)
            {
                return true;
            }

            if (loading.gameObject.activeInHierarchy)
            {
                return false;
            }

            return ArenaAccess.GetLevelAnimationCompleted(loading);
        }

        /// <summary>
        /// Resolves a player's shot with two raycasts. One finds the distance to world geometry;
        /// the other looks for an enemy no farther than that. A live enemy that is hit takes lethal
        /// damage on the host, or a hit request is sent from a client. A tracer is drawn either
        /// way.
        /// </summary>
        public void HandlePlayerShot(ItemGun gun)
        {
            if (!_active || (bool)gun == false)
            {
                return;
            }

            // Guns without a muzzle transform shoot from their own transform.
            Transform muzzle = (bool)gun.gunMuzzle ? gun.gunMuzzle : gun.transform;
            Vector3 origin = muzzle.position;
            Vector3 direction = muzzle.forward;
            // Falls back to world forward if the direction is near zero, so the normalize below
            // and the raycasts have a usable direction.
            if (direction.sqrMagnitude <= 0.001f)
            {
                direction = Vector3.forward;
            }

            direction = direction.normalized;
            // Sets a floor on range: a gun range of 5 still casts 10 units.
            float range = Mathf.Max(10f, gun.gunRange);
            int worldMask = SemiFunc.LayerMaskGetVisionObstruct();
            float worldDistance = range;
            if (Physics.Raycast(origin, direction, out RaycastHit worldHit, range, worldMask, QueryTriggerInteraction.Ignore))
            {
                worldDistance = worldHit.distance;
            }

            // If the "Enemy" layer does not exist, the mask is 0 and the enemy raycast is skipped,
            // so the shot only draws a tracer.
            int enemyLayer = LayerMask.NameToLayer("Enemy");
            int enemyMask = enemyLayer >= 0 ? (1 << enemyLayer) : 0;
            ArenaEnemy hit = null;
            float hitDistance = worldDistance;
            // The enemy ray is capped at worldDistance. An enemy behind a wall is therefore never
            // hit.
            if (enemyMask != 0 && Physics.Raycast(origin, direction, out RaycastHit enemyHit, worldDistance, enemyMask, QueryTriggerInteraction.Ignore))
            {
                ArenaEnemy candidate = enemyHit.collider.GetComponentInParent<ArenaEnemy>();
                // A dead enemy that catches the ray leaves hit null, and the tracer then runs to
                // the world hit point.
                if ((bool)candidate && !candidate.Dead)
                {
                    hit = candidate;
                    hitDistance = enemyHit.distance;
                }
            }

            Vector3 endPoint = origin + direction * (hit ? hitDistance : worldDistance);

            if ((bool)hit)
            {
                // The host owns enemy state and applies 999 damage directly. A client sends a
                // request, and the host applies the same damage in ReceiveHitRequest.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    hit.Hurt(999, direction);
                }
                else
                {
                    RequestEnemyHit(hit.Id, direction);
                }
            }

            ArenaBullet.FireTracer(origin, (endPoint - origin).normalized, endPoint);
        }

        /// <summary>
        /// Runs in place of normal level generation. It waits for players to be ready, resets the
        /// generator's bookkeeping, builds the arena and sets up scene directors. The host then
        /// bakes the navmesh, spawns players and signals GenerateDone, while clients wait for
        /// Generated. Finally every client activates, and only the host spawns enemies.
        /// </summary>
        public IEnumerator GenerateArenaLevel(LevelGenerator generator)
        {
            _generator = generator;
            // Hooked before any arena network event can arrive.
            MelnoTecPlugin.EnsurePhotonEventHooked();
            yield return new WaitForSeconds(0.2f);
            // In singleplayer nobody else reports ready, so the flag is forced. In multiplayer the
            // loop below holds the generator in its Start state until all players are ready.
            if (!SemiFunc.IsMultiplayer())
            {
                ArenaAccess.SetAllPlayersReady(generator, true);
            }
            while (!ArenaAccess.GetAllPlayersReady(generator))
            {
                generator.State = LevelGenerator.LevelState.Start;
                yield return new WaitForSeconds(0.1f);
            }

            yield return new WaitForSeconds(0.2f);

            // Resets the generator's counters, path points and truck path so the later
            // player-spawn wait starts from zero.
            generator.Level = RunManager.instance.levelCurrent;
            ArenaAccess.SetLevelPrevious(RunManager.instance, generator.Level);
            generator.Generated = false;
            ArenaAccess.SetEnemyReady(generator, true);
            ArenaAccess.SetModulesSpawned(generator, 0);
            ArenaAccess.SetPlayerSpawnedCount(generator, 0);
            generator.LevelPathPoints = new List<LevelPoint>();
            generator.LevelPathTruck = null;

            // This level has no valuables. Left alone, ValuableDirector never finishes
            // its setup and RoundDirector never spawns its extraction point.
            if (ValuableDirector.instance)
            {
                ArenaAccess.SetValuableSetupComplete(ValuableDirector.instance, true);
                ArenaAccess.SetValuableValuablesSpawned(ValuableDirector.instance, true);
            }
            if (RoundDirector.instance)
            {
                ArenaAccess.ResetRoundExtraction(RoundDirector.instance);
            }

            // Marked Generated before building so that code checking the state sees generation as
            // past that stage.
            generator.State = LevelGenerator.LevelState.Generated;
            BuildArena(generator);
            // Records the new scene's handle. Without this, the next Update would see a changed
            // handle and HandleSceneTransition would wipe the arena just built.
            _sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            yield return new WaitForSeconds(0.2f);

            // Each director is set up only if its instance exists.
            if ((bool)EnvironmentDirector.Instance)
            {
                EnvironmentDirector.Instance.Setup();
            }
            if ((bool)PostProcessing.Instance)
            {
                PostProcessing.Instance.Setup();
            }
            if ((bool)LevelMusic.instance)
            {
                LevelMusic.instance.Setup();
            }
            if ((bool)ConstantMusic.instance)
            {
                ConstantMusic.instance.Setup();
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Bakes from physics colliders on every layer, so the primitive boxes built for
                // the arena become walkable navmesh.
                var navMeshSurface = generator.GetComponent<Unity.AI.Navigation.NavMeshSurface>();
                if (navMeshSurface != null)
                {
                    navMeshSurface.collectObjects = Unity.AI.Navigation.CollectObjects.All;
                    navMeshSurface.useGeometry = UnityEngine.AI.NavMeshCollectGeometry.PhysicsColliders;
                    navMeshSurface.layerMask = -1;
                    navMeshSurface.defaultArea = 0;
                }
                generator.NavMeshSetup();
                yield return null;
                // PlayerSpawn needs the player list, so the generator waits in its PlayerPosition
                // state until at least one player is listed.
                while (GameDirector.instance == null || GameDirector.instance.PlayerList.Count == 0)
                {
                    generator.State = LevelGenerator.LevelState.PlayerPosition;
                    yield return new WaitForSeconds(0.1f);
                }

                generator.PlayerSpawn();
                yield return null;
                // Waits until the generator counts one spawn for each listed player.
                while (ArenaAccess.GetPlayerSpawnedCount(generator) < GameDirector.instance.PlayerList.Count)
                {
                    generator.State = LevelGenerator.LevelState.PlayerPointSetup;
                    yield return new WaitForSeconds(0.1f);
                }

                if (SemiFunc.IsMultiplayer())
                {
                    // AllBuffered also delivers the RPC to players who join later. Clients leave
                    // their wait loop when it sets Generated.
                    generator.PhotonView.RPC("GenerateDone", RpcTarget.AllBuffered);
                }
                else
                {
                    ArenaAccess.GenerateDone(generator);
                }
            }
            else
            {
                while (!generator.Generated)
                {
                    yield return new WaitForSeconds(0.1f);
                }
            }

            yield return new WaitForSeconds(0.4f);
            // Every client activates. Clients get their enemies through ReceiveArenaSpawn, not
            // SpawnEnemies.
            Activate();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                SpawnEnemies();
            }
        }

        /// <summary>
        /// Starts a fresh round: clears the cleared flag and exit timer, activates weapons and
        /// starts music.
        /// </summary>
        private void Activate()
        {
            _active = true;
            _cleared = false;
            _exitTimer = 0f;
            _weaponService.Activate();
            StartMusic();
        }

        private void Deactivate()
        {
            // A repeat call does nothing, so the reset below runs once per activation.
            if (!_active)
            {
                return;
            }

            _active = false;
            _cleared = false;
            _exitTimer = 0f;
            _enemies.Clear();
            _weaponService.Reset();
            _gunAssignments.Clear();
            _localGun = null;
            StopMusic();
        }

        // SceneManager fires on every client at the instant the level load strips the
        // arena's objects, so the reference to them has to drop at that moment and not
        // on the next frame that happens to notice something is missing.
        private void HandleSceneTransition()
        {
            // Compared every frame. A different handle means a new scene has loaded since the last
            // check.
            int handle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (handle == _sceneHandle)
            {
                return;
            }

            // Unlike Deactivate, this reset always runs. It also drops the Id map, anchors, lights
            // and the root, holder and generator references, so nothing keeps pointing at objects
            // from the old scene.
            _sceneHandle = handle;
            _enemies.Clear();
            _enemyById.Clear();
            _enemySpawnAnchors.Clear();
            _arenaLights.Clear();
            _arenaRoot = null;
            _enemyHolder = null;
            _generator = null;
            _active = false;
            _cleared = false;
            _exitTimer = 0f;
            _weaponService.Reset();
            _gunAssignments.Clear();
            _localGun = null;
            StopMusic();
        }

        /// <summary>
        /// Host only, so AI runs in one place and clients only mirror it. It stops once the arena
        /// is cleared.
        /// </summary>
        private void UpdateEnemies()
        {
            if (_cleared)
            {
                return;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // Read every tick, so a changed EnemyRange setting takes effect at once.
            float range = MelnoTecPlugin.Settings.EnemyRange.Value;
            for (int i = 0; i < _enemies.Count; i++)
            {
                ArenaEnemy enemy = _enemies[i];
                if ((bool)enemy && !enemy.Dead)
                {
                    enemy.TickCombat(range);
                }
            }
        }

        /// <summary>
        /// Only a multiplayer host has anyone to send to.
        /// </summary>
        private void MaybeBroadcastTransforms()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.IsMultiplayer())
            {
                return;
            }

            // Unscaled time keeps the send rate independent of the time scale.
            _transformBroadcastTimer -= Time.unscaledDeltaTime;
            if (_transformBroadcastTimer > 0f)
            {
                return;
            }

            // One send every 0.07 s is about 14 per second.
            _transformBroadcastTimer = 0.07f;
            // Live enemies are counted first so the arrays can be sized exactly.
            int aliveCount = 0;
            for (int i = 0; i < _enemies.Count; i++)
            {
                ArenaEnemy enemy = _enemies[i];
                if ((bool)enemy && !enemy.Dead)
                {
                    aliveCount++;
                }
            }

            if (aliveCount == 0)
            {
                return;
            }

            // Layout per live enemy: four floats (x, y, z, yaw in degrees) and one flag byte, bit
            // 1 for aiming and bit 2 for moving. The second live enemy fills data[4] to data[7].
            // ReceiveArenaTransforms reads the same layout.
            var ids = new int[aliveCount];
            var data = new float[aliveCount * 4];
            var flags = new byte[aliveCount];
            int write = 0;
            for (int i = 0; i < _enemies.Count; i++)
            {
                ArenaEnemy enemy = _enemies[i];
                if ((bool)enemy == false || enemy.Dead)
                {
                    continue;
                }

                ids[write] = enemy.Id;
                Vector3 p = enemy.transform.position;
                data[write * 4] = p.x;
                data[write * 4 + 1] = p.y;
                data[write * 4 + 2] = p.z;
                data[write * 4 + 3] = enemy.transform.rotation.eulerAngles.y;
                byte f = 0;
                if (enemy.LastAiming) { f |= 1; }
                if (enemy.LastMoving) { f |= 2; }
                flags[write] = f;
                write++;
            }

            // Tagged with the current token so clients drop updates from an older wave.
            MelnoTecPlugin.RaiseArenaTransforms(_spawnToken, ids, data, flags);
        }

        /// <summary>
        /// Sends only the horizontal x and z of the death direction. Receivers rebuild it with y
        /// set to 0.
        /// </summary>
        public void BroadcastEnemyDeath(ArenaEnemy enemy, Vector3 direction)
        {
            if ((bool)enemy == false)
            {
                return;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.IsMultiplayer())
            {
                return;
            }

            MelnoTecPlugin.RaiseArenaDeath(_spawnToken, enemy.Id,
                direction.x, direction.z);
        }

        // A shooting client does not own the host's enemies. Ask the host to perform
        // the damage instead.
        public void RequestEnemyHit(int enemyId, Vector3 direction)
        {
            // Only a client in multiplayer sends a request. The host and singleplayer apply damage
            // directly.
            if (SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.IsMultiplayer())
            {
                return;
            }

            MelnoTecPlugin.RaiseHitRequest(_spawnToken, enemyId, direction.x, direction.z);
        }

        /// <summary>
        /// Client side of the spawn event. It adopts the wave's token, destroys any previous
        /// enemies and creates remote copies from parallel arrays (three position floats, one yaw
        /// and one kind byte per id).
        /// </summary>
        internal void ReceiveArenaSpawn(int spawnToken, int[] ids, float[] positions,
            float[] rotations, byte[] kinds)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (ids == null || positions == null || rotations == null || kinds == null)
            {
                return;
            }

            // The token is adopted first, so transform and death events for the old wave are
            // rejected from here on.
            _spawnToken = spawnToken;
            ClearEnemies();
            EnsureEnemyHolder();
            // The holder can only be made under an existing arena root. If this client has not
            // built the arena yet, the spawn is dropped.
            if ((bool)_enemyHolder == false)
            {
                return;
            }

            int count = ids.Length;
            for (int i = 0; i < count; i++)
            {
                // Stops at the first entry whose data is incomplete. With two ids but only five
                // position floats, index 1 needs element 5, so only one enemy is built.
                if (i * 3 + 2 >= positions.Length || i >= rotations.Length || i >= kinds.Length)
                {
                    break;
                }

                int id = ids[i];
                var pos = new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
                var rot = Quaternion.Euler(0f, rotations[i], 0f);
                EnemyKind kind = (EnemyKind)kinds[i];
                ArenaEnemy enemy = ArenaEnemy.CreateRemote(id, kind, pos, rot, _enemyHolder);
                if ((bool)enemy)
                {
                    _enemies.Add(enemy);
                    _enemyById[id] = enemy;
                }
            }

            // Sets the flag directly; Activate is the path that also resets the clear state and
            // starts the weapon service and music.
            _active = true;
        }

        /// <summary>
        /// Client side of the periodic transform broadcast. Each entry is applied only if its id
        /// maps to a live remote enemy of the current wave.
        /// </summary>
        internal void ReceiveArenaTransforms(int spawnToken, int[] ids, float[] data, byte[] flags)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (spawnToken != _spawnToken || ids == null || data == null || flags == null)
            {
                return;
            }

            int count = ids.Length;
            for (int i = 0; i < count; i++)
            {
                // Stops at the first entry without a full set of four floats and a flag byte.
                if (i >= flags.Length || i * 4 + 3 >= data.Length)
                {
                    break;
                }

                // Unknown ids, destroyed objects and enemies already dead are skipped, not treated
                // as errors.
                if (!_enemyById.TryGetValue(ids[i], out ArenaEnemy enemy) || !enemy || enemy.Dead)
                {
                    continue;
                }

                var pos = new Vector3(data[i * 4], data[i * 4 + 1], data[i * 4 + 2]);
                var rot = Quaternion.Euler(0f, data[i * 4 + 3], 0f);
                byte f = flags[i];
                // Bit 1 decodes to aiming and bit 2 to moving, matching MaybeBroadcastTransforms.
                enemy.ApplyRemoteTransform(pos, rot, (f & 1) != 0, (f & 2) != 0);
            }
        }

        internal void ReceiveArenaDeath(int spawnToken, int id, float dirX, float dirZ)
        {
            if (spawnToken != _spawnToken)
            {
                return;
            }

            if (!_enemyById.TryGetValue(id, out ArenaEnemy enemy) || !enemy || enemy.Dead)
            {
                return;
            }

            // Checked after the lookup. Either way the host does nothing here.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The host already handled this death locally.
                return;
            }

            // Rebuilds the flat death direction from the two horizontal components.
            enemy.ApplyRemoteDeath(new Vector3(dirX, 0f, dirZ));
        }

        /// <summary>
        /// Host side of a client's hit request. It applies only to a live enemy of the current
        /// wave.
        /// </summary>
        internal void ReceiveHitRequest(int spawnToken, int id, float dirX, float dirZ)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (spawnToken != _spawnToken)
            {
                return;
            }

            if (_enemyById.TryGetValue(id, out ArenaEnemy enemy) && (bool)enemy && !enemy.Dead)
            {
                var direction = new Vector3(dirX, 0f, dirZ);
                // A request whose horizontal direction is near zero uses the enemy's own forward.
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = enemy.transform.forward;
                }

                // Same lethal 999 damage as a hit resolved locally in HandlePlayerShot.
                enemy.Hurt(999, direction);
                MelnoTecPlugin.Log.LogInfo("Arena hit request resolved on enemy " + id + ".");
            }
        }

        /// <summary>
        /// Sets the cache and zeroes the retry timer, so the next gated Update tries to grab at
        /// once.
        /// </summary>
        public void AssignLocalGun(PhysGrabObject grab)
        {
            _localGun = grab;
            _grabRetryTimer = 0f;
        }

        internal void ReceiveGunAssigned(int avatarViewId, int gunViewId)
        {
            _gunAssignments[avatarViewId] = gunViewId;
        }

        // The assignment arrives over the network, so the local client may hear about its
        // gun before or after the gun is resolvable.
        private void TryGrabLocalGun()
        {
            // Retries every 0.3 s of unscaled time. A gun that resolves is grabbed again on each
            // retry, not just once.
            _grabRetryTimer -= Time.unscaledDeltaTime;
            if (_grabRetryTimer > 0f)
            {
                return;
            }

            _grabRetryTimer = 0.3f;

            PhysGrabObject gun = ResolveLocalGun();
            if ((bool)gun == false)
            {
                return;
            }

            PhysGrabber physGrabber = PhysGrabber.instance;
            if ((bool)physGrabber == false)
            {
                return;
            }

            physGrabber.OverrideGrab(gun, 0.45f, false);
        }

        /// <summary>
        /// Returns the cached gun if it still exists. In multiplayer it otherwise looks up this
        /// client's avatar ViewID in _gunAssignments, then the gun's PhotonView and its
        /// PhysGrabObject.
        /// </summary>
        private PhysGrabObject ResolveLocalGun()
        {
            if ((bool)_localGun)
            {
                return _localGun;
            }

            // PlayerController.instance is this client's own controller, so its avatar
            // is always the owned one.
            if (!SemiFunc.IsMultiplayer())
            {
                return null;
            }

            PlayerController playerController = PlayerController.instance;
            PlayerAvatar avatar = playerController ? playerController.playerAvatarScript : null;
            if ((bool)avatar == false || (bool)avatar.photonView == false)
            {
                return null;
            }

            int viewId = avatar.photonView.ViewID;
            if (!_gunAssignments.TryGetValue(viewId, out int gunViewId))
            {
                return null;
            }

            PhotonView gunView = PhotonView.Find(gunViewId);
            if ((bool)gunView == false)
            {
                return null;
            }

            // Looks on the view's own object first, then in its children, including inactive ones.
            PhysGrabObject gunObject = gunView.GetComponent<PhysGrabObject>()
                ?? gunView.GetComponentInChildren<PhysGrabObject>(true);
            if ((bool)gunObject)
            {
                // Only a found gun is cached. A failed lookup is retried on the next attempt.
                _localGun = gunObject;
            }

            return gunObject;
        }

        /// <summary>
        /// Creates the enemy parent under the arena root once. Without a root it leaves
        /// _enemyHolder unset.
        /// </summary>
        private void EnsureEnemyHolder()
        {
            if ((bool)_enemyHolder || !_arenaRoot)
            {
                return;
            }

            var holder = new GameObject("Alranix Arena Enemies");
            holder.transform.SetParent(_arenaRoot, false);
            _enemyHolder = holder.transform;
        }

        /// <summary>
        /// Destroys every enemy object still alive, then empties both the list and the Id map so
        /// neither keeps stale entries.
        /// </summary>
        private void ClearEnemies()
        {
            for (int i = 0; i < _enemies.Count; i++)
            {
                ArenaEnemy enemy = _enemies[i];
                if ((bool)enemy)
                {
                    Destroy(enemy.gameObject);
                }
            }

            _enemies.Clear();
            _enemyById.Clear();
        }

        /// <summary>
        /// An empty list never counts as cleared, so the arena cannot finish before any enemies
        /// exist.
        /// </summary>
        private void CheckClear()
        {
            if (_cleared || _enemies.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _enemies.Count; i++)
            {
                ArenaEnemy enemy = _enemies[i];
                // Destroyed entries count as dead; one live enemy is enough to keep the round
                // going.
                if ((bool)enemy && !enemy.Dead)
                {
                    return;
                }
            }

            _cleared = true;
            // The delay is at least 0.5 s, so a configured 0 still waits half a second.
            _exitTimer = Mathf.Max(0.5f, MelnoTecPlugin.Settings.ExitDelaySeconds.Value);
            MelnoTecPlugin.Log.LogInfo("Alranix SuperHot Arena cleared. Transitioning shortly.");
        }

        private void AdvanceAfterClear()
        {
            // The 900 threshold catches the 999 sentinel set below, so the level change is
            // requested only once.
            if (!_cleared || _exitTimer > 900f)
            {
                return;
            }

            _exitTimer -= Time.unscaledDeltaTime;
            if (_exitTimer > 0f)
            {
                return;
            }

            // Clients count down too but never change level; the host's ChangeLevel moves
            // everyone.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // The sentinel is set before ChangeLevel, so later frames stop at the check above even
            // if the scene has not switched yet.
            _exitTimer = 999f;
            Time.timeScale = 1f;
            if ((bool)RunManager.instance)
            {
                RunManager.instance.ChangeLevel(true, false);
            }
        }

        /// <summary>
        /// Host only. Builds the wave from the run's level number: level = levelsCompleted + 1, so
        /// 6 completed levels gives level 7. That gives 5 teleporters (clamped from 6) and 2 bosses
        /// ((7-1)/3). With EnemyBaseCount 4, standard is 4+6 = 10, minus 4 for the bosses, which
        /// leaves 6. With EnemyHealth 2, health per level adds 3, so standard and teleporter
        /// enemies get 5 health and bosses 50.
        /// </summary>
        private void SpawnEnemies()
        {
            ArenaSettings settings = MelnoTecPlugin.Settings;
            int level = Mathf.Max(1, RunManager.instance ? RunManager.instance.levelsCompleted + 1 : 1);
            _arenaLevelNumber = level;

            int teleporterCount = settings.EnableTeleporters.Value
                ? Mathf.Clamp(level - 1, 0, 5)
                : 0;
            // A boss every 3rd floor starting at floor 4 (1 boss, 2 bosses, 3 bosses).
            int bossCount = (settings.EnableBosses.Value && level >= 4)
                ? Mathf.Clamp((level - 1) / 3, 0, 3)
                : 0;
            // Fold bosses out of the standard pool so a boss replaces two standard fights.
            int standardCount = Mathf.Clamp(settings.EnemyBaseCount.Value + (level - 1), 1, 25);
            // Keeps at least one standard enemy even when bosses would fold away the whole pool.
            standardCount = Mathf.Max(1, standardCount - bossCount * 2);

            int healthPerLevel = Mathf.Max(0, (level - 1) / 2);
            int standardHealth = Mathf.Max(1, settings.EnemyHealth.Value) + healthPerLevel;
            int teleporterHealth = Mathf.Max(1, settings.EnemyHealth.Value) + healthPerLevel;
            int bossHealth = (Mathf.Max(1, settings.EnemyHealth.Value) + healthPerLevel) * 10;

            // Bosses come first, then teleporters, then standard enemies. If the spawn loop runs
            // out of attempts, standard enemies are the ones left out.
            var kinds = new List<EnemyKind>(standardCount + teleporterCount + bossCount);
            for (int i = 0; i < bossCount; i++)
            {
                kinds.Add(EnemyKind.Boss);
            }
            for (int i = 0; i < teleporterCount; i++)
            {
                kinds.Add(EnemyKind.Teleporter);
            }
            for (int i = 0; i < standardCount; i++)
            {
                kinds.Add(EnemyKind.Standard);
            }

            ClearEnemies();
            EnsureEnemyHolder();
            // A new token for each wave, mixing the clock's hash with a random value, so events
            // from earlier waves fail the token check.
            _spawnToken = System.DateTime.UtcNow.Ticks.GetHashCode() ^ Random.Range(1, int.MaxValue);

            var anchors = new List<Vector3>(_enemySpawnAnchors);
            // Fisher–Yates shuffle of the copy, so each wave places enemies in a different anchor
            // order.
            for (int i = anchors.Count - 1; i > 0; i--)
            {
                int swap = Random.Range(0, i + 1);
                Vector3 hold = anchors[i];
                anchors[i] = anchors[swap];
                anchors[swap] = hold;
            }

            var createdIds = new List<int>();
            var createdPositions = new List<Vector3>();
            var createdRotations = new List<float>();
            var createdKinds = new List<byte>();

            int created = 0;
            int attempts = 0;
            int total = kinds.Count;
            // Anchors are reused in rotation once each has been used. With 11 anchors and 14
            // enemies, enemies 12 to 14 share the first three shuffled anchors. The attempt cap of
            // three times the anchor count bounds the loop if Create keeps failing. With no
            // anchors the cap is 0, so the loop never runs and the modulo is never reached.
            while (created < total && attempts < anchors.Count * 3)
            {
                Vector3 anchor = anchors[attempts % anchors.Count];
                var rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                EnemyKind kind = kinds[created];
                int health = kind == EnemyKind.Boss
                    ? bossHealth
                    : (kind == EnemyKind.Teleporter ? teleporterHealth : standardHealth);
                // The running count of created enemies is passed as the id argument. The Id read
                // back from the enemy is what goes into the map and the spawn event.
                ArenaEnemy enemy = ArenaEnemy.Create(created, kind, anchor, rot, health, _enemyHolder);
                if ((bool)enemy)
                {
                    _enemies.Add(enemy);
                    _enemyById[enemy.Id] = enemy;
                    createdIds.Add(enemy.Id);
                    // Records the enemy's actual transform after Create, not the anchor, so
                    // clients place their copies where the host's enemy really is.
                    createdPositions.Add(enemy.transform.position);
                    createdRotations.Add(enemy.transform.rotation.eulerAngles.y);
                    createdKinds.Add((byte)kind);
                    created++;
                }

                attempts++;
            }

            MelnoTecPlugin.Log.LogInfo(
                "Alranix SuperHot Arena level " + level + " spawned " + created
                + " enemies (boss " + bossCount + " / teleporter " + teleporterCount
                + " / standard " + standardCount + ").");

            // No event in singleplayer or for an empty wave.
            if (!SemiFunc.IsMultiplayer() || created == 0)
            {
                return;
            }

            var ids = createdIds.ToArray();
            // Flattened to three floats per enemy, the layout ReceiveArenaSpawn reads.
            var positions = new float[created * 3];
            var rotations = createdRotations.ToArray();
            var kindsOut = createdKinds.ToArray();
            for (int i = 0; i < created; i++)
            {
                positions[i * 3] = createdPositions[i].x;
                positions[i * 3 + 1] = createdPositions[i].y;
                positions[i * 3 + 2] = createdPositions[i].z;
            }

            // The cache is cleared before the new spawn event is raised.
            MelnoTecPlugin.ClearArenaPhotonCache();
            MelnoTecPlugin.RaiseArenaSpawn(_spawnToken, ids, positions, rotations, kindsOut);
        }

        /// <summary>
        /// Replaces the level content. It destroys the level parent's existing children and builds
        /// a module with a start-room role and a trigger room volume under a fresh root. It then
        /// adds geometry, lights, spawn points and enemy anchors. Destroy is deferred to the end of
        /// the frame, so old children still exist while the new objects are created.
        /// </summary>
        private void BuildArena(LevelGenerator generator)
        {
            if ((bool)generator.LevelParent)
            {
                for (int i = generator.LevelParent.transform.childCount - 1; i >= 0; i--)
                {
                    Destroy(generator.LevelParent.transform.GetChild(i).gameObject);
                }
            }

            _enemies.Clear();
            _enemySpawnAnchors.Clear();
            _arenaLights.Clear();

            var root = new GameObject("Alranix Arena Root");
            root.transform.SetParent(generator.LevelParent.transform, false);
            _arenaRoot = root.transform;

            var moduleObject = new GameObject("Alranix Arena Module");
            moduleObject.transform.SetParent(root.transform, false);
            // The module gets a PhotonView that observes nothing.
            PhotonView moduleView = moduleObject.AddComponent<PhotonView>();
            moduleView.ObservedComponents = new List<Component>();
            Module module = moduleObject.AddComponent<Module>();
            ArenaAccess.ConfigureStartRoomModule(module, 0, 0);
            moduleObject.AddComponent<StartRoom>();

            var roomObject = new GameObject("Alranix Arena Room Volume");
            roomObject.transform.SetParent(moduleObject.transform, false);
            RoomVolume roomVolume = roomObject.AddComponent<RoomVolume>();
            BoxCollider collider = roomObject.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // A 40 by 12 by 40 trigger centred at y 4 spans y -2 to 10 and ±20 on X and Z, which
            // encloses the 36 unit interior, the walls out to ±18.8 and the ceiling.
            collider.size = new Vector3(40f, 12f, 40f);
            collider.center = new Vector3(0f, 4f, 0f);

            // Materials must exist before any box is built, since the builders read them from
            // ArenaMaterials.
            ArenaMaterials.EnsureCreated();

            BuildShell(moduleObject.transform);
            BuildGridFloor(moduleObject.transform);
            BuildCover(moduleObject.transform);
            BuildAlranixSignage(moduleObject.transform);
            BuildLights(moduleObject.transform);
            BuildSpawnPoints(moduleObject.transform, roomVolume, generator);
            BuildEnemyAnchors();
        }

        /// <summary>
        /// The floor slab is centred at y -0.3 and 0.6 thick, so its top is exactly at y 0; the
        /// ceiling's underside is at 8. The North wall is centred at z 18 + 0.4 = 18.4 and is 37.6
        /// wide. Trims are collider-free strips on the inner edge of the floor and just under the
        /// ceiling.
        /// </summary>
        private void BuildShell(Transform parent)
        {
            CreateBox(parent, "Floor", new Vector3(0f, -0.3f, 0f),
                new Vector3(ArenaWidth, FloorThickness, ArenaDepth), ArenaMaterials.FloorMaterial);
            CreateBox(parent, "Ceiling", new Vector3(0f, ArenaHeight + 0.3f, 0f),
                new Vector3(ArenaWidth, FloorThickness, ArenaDepth), ArenaMaterials.CeilingMaterial);

            float wallCenter = ArenaHeight * 0.5f;
            float wallHalfDepth = ArenaDepth * 0.5f;
            float wallHalfWidth = ArenaWidth * 0.5f;
            CreateBox(parent, "Wall North", new Vector3(0f, wallCenter, wallHalfDepth + WallThickness * 0.5f),
                new Vector3(ArenaWidth + WallThickness * 2f, ArenaHeight, WallThickness), ArenaMaterials.WallMaterial);
            CreateBox(parent, "Wall South", new Vector3(0f, wallCenter, -wallHalfDepth - WallThickness * 0.5f),
                new Vector3(ArenaWidth + WallThickness * 2f, ArenaHeight, WallThickness), ArenaMaterials.WallMaterial);
            CreateBox(parent, "Wall East", new Vector3(wallHalfWidth + WallThickness * 0.5f, wallCenter, 0f),
                new Vector3(WallThickness, ArenaHeight, ArenaDepth), ArenaMaterials.WallMaterial);
            CreateBox(parent, "Wall West", new Vector3(-wallHalfWidth - WallThickness * 0.5f, wallCenter, 0f),
                new Vector3(WallThickness, ArenaHeight, ArenaDepth), ArenaMaterials.WallMaterial);

            // Trims sit inside the interior edge, offset by half their thickness, so they do not
            // sink into the walls.
            float trimThickness = 0.18f;
            float trimLift = 0.04f;
            CreateDecoration(parent, "Trim North", new Vector3(0f, trimLift, wallHalfDepth - trimThickness * 0.5f),
                new Vector3(ArenaWidth, 0.02f, trimThickness), ArenaMaterials.TrimMaterial);
            CreateDecoration(parent, "Trim South", new Vector3(0f, trimLift, -wallHalfDepth + trimThickness * 0.5f),
                new Vector3(ArenaWidth, 0.02f, trimThickness), ArenaMaterials.TrimMaterial);
            CreateDecoration(parent, "Trim East", new Vector3(wallHalfWidth - trimThickness * 0.5f, trimLift, 0f),
                new Vector3(trimThickness, 0.02f, ArenaDepth), ArenaMaterials.TrimMaterial);
            CreateDecoration(parent, "Trim West", new Vector3(-wallHalfWidth + trimThickness * 0.5f, trimLift, 0f),
                new Vector3(trimThickness, 0.02f, ArenaDepth), ArenaMaterials.TrimMaterial);

            float topTrimY = ArenaHeight - 0.05f;
            CreateDecoration(parent, "Trim Top North", new Vector3(0f, topTrimY, wallHalfDepth - trimThickness * 0.5f),
                new Vector3(ArenaWidth, 0.05f, trimThickness), ArenaMaterials.TrimSecondaryMaterial);
            CreateDecoration(parent, "Trim Top South", new Vector3(0f, topTrimY, -wallHalfDepth + trimThickness * 0.5f),
                new Vector3(ArenaWidth, 0.05f, trimThickness), ArenaMaterials.TrimSecondaryMaterial);
            CreateDecoration(parent, "Trim Top East", new Vector3(wallHalfWidth - trimThickness * 0.5f, topTrimY, 0f),
                new Vector3(trimThickness, 0.05f, ArenaDepth), ArenaMaterials.TrimSecondaryMaterial);
            CreateDecoration(parent, "Trim Top West", new Vector3(-wallHalfWidth + trimThickness * 0.5f, topTrimY, 0f),
                new Vector3(trimThickness, 0.05f, ArenaDepth), ArenaMaterials.TrimSecondaryMaterial);
        }

        /// <summary>
        /// half = floor(18 / 6) * 6 = 18, so lines run at -18, -12, … 18: seven per axis. The 0.001
        /// tolerance keeps the last line even if the float steps add up to slightly more than 18.
        /// </summary>
        private void BuildGridFloor(Transform parent)
        {
            float step = 6f;
            float half = Mathf.Floor(ArenaWidth * 0.5f / step) * step;
            for (float x = -half; x <= half + 0.001f; x += step)
            {
                CreateDecoration(parent, "Grid X", new Vector3(x, 0.01f, 0f),
                    new Vector3(0.08f, 0.02f, ArenaDepth - 0.6f), ArenaMaterials.GridMaterial);
            }

            half = Mathf.Floor(ArenaDepth * 0.5f / step) * step;
            for (float z = -half; z <= half + 0.001f; z += step)
            {
                CreateDecoration(parent, "Grid Z", new Vector3(0f, 0.01f, z),
                    new Vector3(ArenaWidth - 0.6f, 0.02f, 0.08f), ArenaMaterials.GridMaterial);
            }
        }

        /// <summary>
        /// Five pillars are raised by half their 3.8 height so they stand on y 0, with a thin cap
        /// at 3.85. Four low walls, 1.35 high, form a ring 6 units from the centre. clusterSize[i]
        /// pairs with clusters[i]: the north and south pieces are long in X, the east and west
        /// pieces long in Z.
        /// </summary>
        private void BuildCover(Transform parent)
        {
            var pillarPositions = new[]
            {
                new Vector3(-8.5f, 0f, -8.5f),
                new Vector3(8.5f, 0f, -8.5f),
                new Vector3(-8.5f, 0f, 8.5f),
                new Vector3(8.5f, 0f, 8.5f),
                new Vector3(0f, 0f, 0f),
            };

            foreach (Vector3 basePosition in pillarPositions)
            {
                CreateBox(parent, "Pillar", basePosition + new Vector3(0f, 1.9f, 0f),
                    new Vector3(1.6f, 3.8f, 1.6f), ArenaMaterials.PillarMaterial);
                CreateDecoration(parent, "Pillar Cap", basePosition + new Vector3(0f, 3.85f, 0f),
                    new Vector3(1.68f, 0.06f, 1.68f), ArenaMaterials.TrimMaterial);
            }

            var clusters = new[]
            {
                new Vector3(0f, 0f, -6f),
                new Vector3(0f, 0f, 6f),
                new Vector3(-6f, 0f, 0f),
                new Vector3(6f, 0f, 0f),
            };
            var clusterSize = new[]
            {
                new Vector3(6.5f, 1.35f, 0.55f),
                new Vector3(6.5f, 1.35f, 0.55f),
                new Vector3(0.55f, 1.35f, 6.5f),
                new Vector3(0.55f, 1.35f, 6.5f),
            };

            for (int i = 0; i < clusters.Length; i++)
            {
                Vector3 size = clusterSize[i];
                Vector3 position = clusters[i] + new Vector3(0f, size.y * 0.5f, 0f);
                CreateBox(parent, "Cover Wall", position, size, ArenaMaterials.PillarMaterial);
                // Trim top sits 0.04 above the wall's top (0 + 1.35 + 0.04) and covers 92% of its
                // footprint.
                CreateDecoration(parent, "Cover Trim", new Vector3(position.x, clusters[i].y + size.y + 0.04f, position.z),
                    new Vector3(size.x * 0.92f, 0.04f, size.z * 0.92f), ArenaMaterials.TrimMaterial);
            }
        }

        private void BuildAlranixSignage(Transform parent)
        {
            // 18 - 0.8 - 0.05 = 17.15. The glow panel sits 0.04 closer to the centre, in front of
            // the sign.
            float z = ArenaDepth * 0.5f - WallThickness - 0.05f;
            float signHeight = 6.4f;
            CreateDecoration(parent, "Alranix Sign", new Vector3(0f, signHeight, z),
                new Vector3(7.2f, 1.4f, 0.05f), ArenaMaterials.SignageMaterial);
            CreateDecoration(parent, "Alranix Sign Glow", new Vector3(0f, signHeight, z - 0.04f),
                new Vector3(6.98f, 1.32f, 0.03f), ArenaMaterials.SignageGlowMaterial);
        }

        private void BuildLights(Transform parent)
        {
            // Corner lights sit 5.4 in from each side, at ±12.6 on X and Z, height 7.1, plus one
            // over the centre at 6.9.
            var lightPositions = new[]
            {
                new Vector3(-(ArenaWidth * 0.5f - 5.4f), 7.1f, -(ArenaDepth * 0.5f - 5.4f)),
                new Vector3(ArenaWidth * 0.5f - 5.4f, 7.1f, -(ArenaDepth * 0.5f - 5.4f)),
                new Vector3(-(ArenaWidth * 0.5f - 5.4f), 7.1f, ArenaDepth * 0.5f - 5.4f),
                new Vector3(ArenaWidth * 0.5f - 5.4f, 7.1f, ArenaDepth * 0.5f - 5.4f),
                new Vector3(0f, 6.9f, 0f),
            };

            foreach (Vector3 lightPos in lightPositions)
            {
                var lightObject = new GameObject("Alranix Arena Light");
                lightObject.transform.SetParent(parent, false);
                lightObject.transform.localPosition = lightPos;
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.32f, 0.78f, 1f);
                light.intensity = 1.6f;
                light.range = 22f;
                _arenaLights.Add(light);
            }

            var accent = new GameObject("Alranix Arena Accent Light");
            accent.transform.SetParent(parent, false);
            // The spot sits 1.4 from the north edge and points down and toward -Z, lighting the
            // sign area on the north side.
            accent.transform.localPosition = new Vector3(0f, 6.6f, (ArenaDepth * 0.5f) - 1.4f);
            accent.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -0.3f, -1f), Vector3.up);
            Light signage = accent.AddComponent<Light>();
            signage.type = LightType.Spot;
            signage.color = new Color(1f, 0.4f, 0.65f);
            signage.intensity = 2.6f;
            signage.range = 28f;
            signage.spotAngle = 80f;
            _arenaLights.Add(signage);
        }

        /// <summary>
        /// Places six player spawn points in two rows at z -14 and -11, all facing +Z toward the
        /// enemy side. It then adds three level points at z -12.5, 0 and 12.5, linked both ways as
        /// start–middle–end; only the start one is marked Truck.
        /// </summary>
        private void BuildSpawnPoints(Transform parent, RoomVolume roomVolume, LevelGenerator generator)
        {
            var players = new[]
            {
                new Vector3(-3f, 0.15f, -14f),
                new Vector3(0f, 0.15f, -14f),
                new Vector3(3f, 0.15f, -14f),
                new Vector3(-3f, 0.15f, -11f),
                new Vector3(0f, 0.15f, -11f),
                new Vector3(3f, 0.15f, -11f),
            };

            foreach (Vector3 p in players)
            {
                var spawnObject = new GameObject("Alranix Arena Spawn");
                spawnObject.transform.SetParent(parent, false);
                spawnObject.transform.localPosition = p;
                spawnObject.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
                spawnObject.AddComponent<SpawnPoint>();
            }

            _playerSpawnAnchor = players[1];

            LevelPoint startPoint = CreateLevelPoint(parent, roomVolume, generator,
                new Vector3(0f, 0.15f, -12.5f), true);
            LevelPoint middlePoint = CreateLevelPoint(parent, roomVolume, generator,
                new Vector3(0f, 0.15f, 0f), false);
            LevelPoint endPoint = CreateLevelPoint(parent, roomVolume, generator,
                new Vector3(0f, 0.15f, 12.5f), false);
            startPoint.ConnectedPoints = new List<LevelPoint> { middlePoint };
            middlePoint.ConnectedPoints = new List<LevelPoint> { startPoint, endPoint };
            endPoint.ConnectedPoints = new List<LevelPoint> { middlePoint };
        }

        /// <summary>
        /// Eleven anchors, all at z -2 or beyond, so enemies start away from the player rows at z
        /// -14 and -11.
        /// </summary>
        private void BuildEnemyAnchors()
        {
            _enemySpawnAnchors.AddRange(new[]
            {
                new Vector3(-12f, 0.1f, -2f),
                new Vector3(12f, 0.1f, -2f),
                new Vector3(-12f, 0.1f, 8f),
                new Vector3(12f, 0.1f, 8f),
                new Vector3(-4f, 0.1f, 11f),
                new Vector3(4f, 0.1f, 11f),
                new Vector3(-9f, 0.1f, 14f),
                new Vector3(9f, 0.1f, 14f),
                new Vector3(0f, 0.1f, 14f),
                new Vector3(-3f, 0.1f, 4f),
                new Vector3(3f, 0.1f, 4f),
            });
        }

        /// <summary>
        /// Builds a trigger sphere of radius 0.35 on the "Other" layer with a LevelPoint tied to
        /// the room and flagged as in the start room. It only makes sure the generator's path list
        /// exists; the caller wires the point's connections.
        /// </summary>
        private static LevelPoint CreateLevelPoint(Transform parent, RoomVolume roomVolume, LevelGenerator generator,
            Vector3 localPosition, bool truck)
        {
            var pointObject = new GameObject("Alranix Arena Level Point")
            {
                layer = LayerMask.NameToLayer("Other")
            };
            pointObject.transform.SetParent(parent, false);
            pointObject.transform.localPosition = localPosition;
            SphereCollider pointCollider = pointObject.AddComponent<SphereCollider>();
            pointCollider.isTrigger = true;
            pointCollider.radius = 0.35f;
            LevelPoint levelPoint = pointObject.AddComponent<LevelPoint>();
            levelPoint.ConnectedPoints = new List<LevelPoint>();
            levelPoint.Room = roomVolume;
            levelPoint.Truck = truck;
            levelPoint.ModuleConnect = false;
            ArenaAccess.MarkLevelPointInStartRoom(levelPoint, true);
            if (generator.LevelPathPoints == null)
            {
                generator.LevelPathPoints = new List<LevelPoint>();
            }
            return levelPoint;
        }

        /// <summary>
        /// Scales a unit cube, so size is the box's full extent and position is its centre relative
        /// to the parent. Without a material the primitive keeps its default one.
        /// </summary>
        private static GameObject CreateBox(Transform parent, string name, Vector3 position, Vector3 size, Material material, bool localOffset = false)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = size;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }

            return go;
        }

        /// <summary>
        /// Same box without a collider, so trims, grid lines and signs neither block movement nor
        /// stop raycasts. Destroy is deferred, so the collider lingers until the end of the frame.
        /// </summary>
        private static GameObject CreateDecoration(Transform parent, string name, Vector3 position, Vector3 size, Material material)
        {
            GameObject go = CreateBox(parent, name, position, size, material);
            Collider collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                Object.Destroy(collider);
            }

            return go;
        }
    }
}
