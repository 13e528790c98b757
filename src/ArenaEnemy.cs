/*
 * Builds and runs the enemies of a wave arena as Unity components, in one of two modes. A local
 * enemy is created with `Create`: it gets a NavMeshAgent and is driven by an outside caller
 * through `TickCombat`, which patrols, chases and touches players, and its death is broadcast
 * through `ArenaRuntime`. A remote enemy is created with `CreateRemote`: it has no agent and only
 * eases toward the positions passed to `ApplyRemoteTransform`, and it dies only through
 * `ApplyRemoteDeath`. Both modes get their looks either from a game prefab, with that prefab's own
 * scripts and agents switched off, or from primitive shapes that use static materials shared by
 * all enemies. `Update` plays the shrink-and-fade death for both modes and does the remote
 * interpolation.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Alranix.REPO.SuperHotArena
{
    internal sealed class ArenaEnemy : MonoBehaviour
    {
        /// <summary>
        /// Shared by every procedural enemy and built on first need by EnsureMaterials;
        /// _bodyMaterial also serves as the marker that the whole set exists.
        /// </summary>
        private static Material _bodyMaterial;
        private static Material _accentMaterial;
        private static Material _faceMaterial;
        private static Material _deadMaterial;

        /// <summary>
        /// Only meaningful for local enemies; remote ones are set to 1 and ignore Hurt, so their
        /// health never changes.
        /// </summary>
        private int _health;
        /// <summary>
        /// Set together with Dead in Die; while true, Update runs only the death animation and
        /// every tick method returns early.
        /// </summary>
        private bool _dying;
        private float _deathTimer;
        private float _fireTimer;
        /// <summary>
        /// Counts down in MoveToward; at or below zero it forces a fresh path calculation, which
        /// then resets it to 0.18 s.
        /// </summary>
        private float _pathRefreshTimer;
        private float _strafeTimer;
        /// <summary>
        /// Either -1 or 1; picks which side of the target StrafeAround steps toward.
        /// </summary>
        private float _strafeSign;
        /// <summary>
        /// Time the agent has moved almost nothing while chasing; past 1.5 s MoveToward warps it
        /// back onto the NavMesh.
        /// </summary>
        private float _stuckTimer;
        /// <summary>
        /// Limits EnsureAgentOnNavMesh to one re-seat attempt per 0.5 s. It starts at zero, so the
        /// first attempt is immediate.
        /// </summary>
        private float _reseatCooldown;
        private Vector3 _deathStartScale;
        /// <summary>
        /// Centre of the random patrol box; it stays at the spawn position even after warps.
        /// </summary>
        private Vector3 _spawnPoint;
        private Vector3 _patrolTarget;
        private Vector3 _lastPosition;
        /// <summary>
        /// Latest networked pose for a remote enemy; Update eases toward it instead of jumping to
        /// it.
        /// </summary>
        private Vector3 _remoteTargetPosition;
        private Quaternion _remoteTargetRotation;
        private bool _hasRemoteTarget;
        private bool _remoteAiming;
        private bool _remoteMoving;
        private bool _hasPatrolTarget;
        private bool _visualFromPrefab;
        private bool _wasAiming;
        private bool _remote;
        private EnemyKind _kind;
        private float _teleportTimer;

        private NavMeshAgent _agent;
        private NavMeshPath _path;
        private Renderer[] _renderers;
        private CapsuleCollider _hitCollider;
        private Transform _muzzle;
        private Animator _animator;

        public int Id { get; private set; }
        public bool Dead { get; private set; }
        public bool Remote => _remote;
        public EnemyKind Kind => _kind;
        public bool LastAiming { get; private set; }
        public bool LastMoving { get; private set; }
        /// <summary>
        /// Body-height point for aiming. The boss value is the normal 1.45 times the boss scale of
        /// 3, which gives 4.35.
        /// </summary>
        public Vector3 AimPoint => transform.position + Vector3.up * (_kind == EnemyKind.Boss ? 4.35f : 1.45f);

        /// <summary>
        /// Returns null when no NavMesh lies within 64 units of position or when the agent cannot
        /// be placed on it. The enemy is placed on the sampled NavMesh point, not on the raw
        /// position.
        /// </summary>
        public static ArenaEnemy Create(int id, EnemyKind kind, Vector3 position, Quaternion rotation, int health, Transform holder)
        {
            // Checked before anything is created, so a failed spawn leaves no GameObject behind.
            if (!TryFindNearestNavMeshPoint(position, out var navMeshHit))
            {
                return null;
            }

            GameObject prefab = ArenaAssets.GetEnemyPrefab(id);
            var enemyObject = new GameObject("Alranix Arena Enemy " + id + " [" + kind + "]");
            enemyObject.transform.SetParent(holder, false);
            enemyObject.transform.position = navMeshHit.position;
            enemyObject.transform.rotation = rotation;
            // Only the root is scaled; ConfigureAgent multiplies the agent radius and height by
            // the same factor 3 so the agent matches the model.
            if (kind == EnemyKind.Boss)
            {
                enemyObject.transform.localScale = Vector3.one * 3f;
            }

            if (prefab != null)
            {
                AttachPrefabVisual(prefab, enemyObject.transform);
            }

            var enemy = enemyObject.AddComponent<ArenaEnemy>();
            enemy.Id = id;
            enemy._kind = kind;
            // Clamped so that a health of zero or below still needs one hit; with health 0 passed
            // in, one Hurt call drives it from 1 to 0 and kills.
            enemy._health = Mathf.Max(1, health);
            enemy._spawnPoint = navMeshHit.position;
            enemy._lastPosition = navMeshHit.position;
            enemy._visualFromPrefab = prefab != null;
            // Only teleporters use this timer; the first blink comes 3.5 to 6 s after spawn, and
            // later ones use a longer range.
            enemy._teleportTimer = kind == EnemyKind.Teleporter ? UnityEngine.Random.Range(3.5f, 6f) : 0f;
            if (prefab != null)
            {
                // Either branch fills _renderers, which ApplyKindVisual below needs, so the visual
                // must be built before the tint is applied.
                enemy.PreparePrefabVisual();
            }
            else
            {
                enemy.BuildProceduralVisual();
            }

            enemy.ApplyKindVisual();

            // Runs after Id and _kind are set because the agent size and avoidance priority depend
            // on both.
            if (!enemy.ConfigureAgent(navMeshHit.position))
            {
                // Destroys the half-built object so that a spawn which fails here leaves nothing
                // in the holder.
                Object.Destroy(enemyObject);
                return null;
            }

            enemy._fireTimer = UnityEngine.Random.Range(0.6f, 1.8f);

            ArenaAssets.Play("enemy_spawn", navMeshHit.position, 0.7f);
            return enemy;
        }

        /// <summary>
        /// Unlike Create, this does no NavMesh check and adds no agent, so it always returns an
        /// enemy at exactly the given position.
        /// </summary>
        public static ArenaEnemy CreateRemote(int id, EnemyKind kind, Vector3 position, Quaternion rotation, Transform holder)
        {
            GameObject prefab = ArenaAssets.GetEnemyPrefab(id);
            var enemyObject = new GameObject("Alranix Arena Enemy " + id + " [" + kind + "] (Remote)");
            enemyObject.transform.SetParent(holder, false);
            enemyObject.transform.position = position;
            enemyObject.transform.rotation = rotation;
            if (kind == EnemyKind.Boss)
            {
                enemyObject.transform.localScale = Vector3.one * 3f;
            }

            if (prefab != null)
            {
                AttachPrefabVisual(prefab, enemyObject.transform);
            }

            var enemy = enemyObject.AddComponent<ArenaEnemy>();
            enemy.Id = id;
            enemy._kind = kind;
            enemy._remote = true;
            // Remote health is never read for damage; Hurt returns early for remote enemies.
            enemy._health = 1;
            enemy._spawnPoint = position;
            enemy._lastPosition = position;
            enemy._remoteTargetPosition = position;
            enemy._remoteTargetRotation = rotation;
            // Lets Update begin easing at once; the target equals the spawn pose, so the enemy
            // stays still until the first network update.
            enemy._hasRemoteTarget = true;
            enemy._visualFromPrefab = prefab != null;
            if (prefab != null)
            {
                enemy.PreparePrefabVisual();
            }
            else
            {
                enemy.BuildProceduralVisual();
            }

            enemy.ApplyKindVisual();

            ArenaAssets.Play("enemy_spawn", position, 0.6f);
            return enemy;
        }

        /// <summary>
        /// Only the Teleporter kind gets a tint; every other kind keeps its prefab or procedural
        /// materials.
        /// </summary>
        private void ApplyKindVisual()
        {
            if (_kind == EnemyKind.Teleporter)
            {
                ApplyTint(new Color(0.25f, 0.55f, 1f));
            }
        }

        /// <summary>
        /// Reads renderer.materials, which in Unity gives this renderer its own material copies,
        /// and writes them back, so the tint does not leak onto the shared static materials or the
        /// prefab.
        /// </summary>
        private void ApplyTint(Color tint)
        {
            if (_renderers == null)
            {
                return;
            }
            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer renderer = _renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                Material[] materials = renderer.materials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    if (material == null)
                    {
                        continue;
                    }
                    material.color = tint;
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        // Emission is 2.5 times the tint, so the tinted parts glow brighter than
                        // their base colour.
                        material.SetColor("_EmissionColor", tint * 2.5f);
                    }
                }
                renderer.materials = materials;
            }
        }

        /// <summary>
        /// Called with networked state for remote enemies. Updates that arrive after death starts
        /// are dropped so they cannot move a dying mirror.
        /// </summary>
        public void ApplyRemoteTransform(Vector3 position, Quaternion rotation, bool aiming, bool moving)
        {
            if (Dead || _dying)
            {
                return;
            }
            // Big jumps snap
            if (Vector3.Distance(transform.position, position) > 4f)
            {
                // A move of more than 4 units is applied at once; smaller moves are left for
                // Update to ease over several frames.
                transform.position = position;
                transform.rotation = rotation;
            }
            _remoteTargetPosition = position;
            _remoteTargetRotation = rotation;
            _remoteAiming = aiming;
            _remoteMoving = moving;
            _hasRemoteTarget = true;
        }

        /// <summary>
        /// The Dead check stops a repeated death message from restarting the death animation.
        /// Unlike Hurt, this path does not broadcast again.
        /// </summary>
        public void ApplyRemoteDeath(Vector3 direction)
        {
            if (Dead)
            {
                return;
            }
            Die(direction);
        }

        /// <summary>
        /// The source prefab is made inactive before cloning so the copy starts inactive and none
        /// of its scripts run Awake or OnEnable before DisableImportedAgents turns them off. The
        /// prefab's own active state is then restored.
        /// </summary>
        private static void AttachPrefabVisual(GameObject prefab, Transform root)
        {
            bool previousState = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject instance = Object.Instantiate(prefab, root, false);
            prefab.SetActive(previousState);
            instance.name = prefab.name;
            // Resets the local pose so the model sits on the enemy root; the boss scale comes only
            // from the root.
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            DisableImportedAgents(instance);
            instance.SetActive(true);

            // Stand the model ON the ground (not buried at foot-origin level)
            LiftVisualToGround(instance);
        }

        /// <summary>
        /// Searches inactive children too. NavMeshAgent and NavMeshObstacle are not MonoBehaviours,
        /// so they need their own loops. The Animator is not a MonoBehaviour either, so it stays on
        /// for PreparePrefabVisual to configure.
        /// </summary>
        private static void DisableImportedAgents(GameObject root)
        {
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] != null)
                {
                    behaviours[i].enabled = false;
                }
            }
            NavMeshAgent[] agents = root.GetComponentsInChildren<NavMeshAgent>(true);
            for (int i = 0; i < agents.Length; i++)
            {
                if (agents[i] != null)
                {
                    agents[i].enabled = false;
                }
            }
            NavMeshObstacle[] obstacles = root.GetComponentsInChildren<NavMeshObstacle>(true);
            for (int i = 0; i < obstacles.Length; i++)
            {
                if (obstacles[i] != null)
                {
                    obstacles[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// Translates the visual so its lowest point sits just above the enemy parent origin.
        /// </summary>
        private static void LiftVisualToGround(GameObject visual)
        {
            // The bounds are world-space, so this runs after the instance is parented and posed,
            // while it is active.
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return;
            }
            // Starts from the first renderer and grows to enclose the rest, so the result is the
            // combined box of the whole model.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }
            // World position of this enemy's feet
            float groundY = (visual.transform.parent != null ? visual.transform.parent.position.y : 0f) + 0.02f;
            // For example, with the parent at y = 0 and the model's lowest point at y = -0.5,
            // deltaY is 0.52 and the model is raised so its feet rest 0.02 above the origin.
            float deltaY = groundY - bounds.min.y;
            // Skips tiny corrections so a model that already stands correctly is not moved.
            if (Mathf.Abs(deltaY) > 0.001f)
            {
                visual.transform.position += Vector3.up * deltaY;
            }
        }

        private void Update()
        {
            // A dying enemy of either mode only runs its death animation; local enemies get all
            // their other behaviour from TickCombat.
            if (_dying)
            {
                TickDeathAnimation();
                return;
            }
            if (_remote && _hasRemoteTarget)
            {
                // Eases a share of the remaining gap each frame: at 60 fps the factor is about
                // 0.2, so roughly a fifth of the distance is closed per frame. Rotation turns at
                // up to 540 degrees per second.
                transform.position = Vector3.Lerp(transform.position, _remoteTargetPosition, Time.deltaTime * 12f);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, _remoteTargetRotation, 540f * Time.deltaTime);
                Animate(_remoteAiming, _remoteMoving);
            }
        }

        /// <summary>
        /// Uses unscaled time so the 0.55 s death plays at full speed even when the game's time
        /// scale is slowed.
        /// </summary>
        private void TickDeathAnimation()
        {
            _deathTimer += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(_deathTimer / 0.55f);
            // Smoothstep easing. At 0.275 s t is 0.5 and eased is 0.5, so the scale is halved; the
            // ease is slow at both ends.
            float eased = t * t * (3f - 2f * t);
            transform.localScale = Vector3.Lerp(_deathStartScale, Vector3.zero, eased);
            if (_renderers != null)
            {
                for (int i = 0; i < _renderers.Length; i++)
                {
                    Renderer renderer = _renderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }
                    // renderer.material gives each renderer its own copy, so darkening here does
                    // not change the shared dead material.
                    Material material = renderer.material;
                    if (material != null && material.HasProperty("_Color"))
                    {
                        material.color = Color.Lerp(material.color, Color.black, eased);
                    }
                }
            }
            // The object is deactivated, not destroyed, when the animation ends; removal is left
            // to whoever owns the holder.
            if (t >= 1f)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Drives one frame of a local enemy and is meant to be called by the arena each frame.
        /// Remote, dead and dying enemies return at once. The aiming flag is always false on this
        /// path.
        /// </summary>
        public void TickCombat(float range)
        {
            if (Dead || _dying || _remote)
            {
                return;
            }

            // While the agent is off the NavMesh the enemy does nothing this frame, apart from a
            // re-seat attempt at most every 0.5 s.
            if (!EnsureAgentOnNavMesh())
            {
                return;
            }

            // Players are looked for at twice the given range; with range 10, a player 15 units
            // away still counts as a target.
            PlayerAvatar target = FindClosestTarget(range * 2f);
            if (target == null)
            {
                Patrol();
                Animate(false, _agent != null && _agent.velocity.sqrMagnitude > 0.05f);
                return;
            }

            Vector3 toTarget = (target.transform.position - transform.position).WithY(0f);
            float distance = toTarget.magnitude;
            // These touch ranges match the stopping distances in ConfigureAgent plus 0.6, so the
            // agent brakes a little before contact.
            float touchRange = _kind == EnemyKind.Boss ? 3.4f : 1.6f;

            if (distance < touchRange)
            {
                // Touching ends this enemy's tick: TouchPlayer damages the player and then kills
                // this enemy.
                TouchPlayer(target);
                return;
            }

            MoveToward(target.transform.position);
            // Runs after MoveToward so a blink can replace this frame's path position; the agent
            // keeps its path and repaths from the new spot.
            UpdateTeleport(target);
            FaceMovementDirection();
            bool moving = _agent != null && _agent.velocity.sqrMagnitude > 0.05f;
            Animate(false, moving);
        }

        /// <summary>Periodically blink to a point around the player.</summary>
        private void UpdateTeleport(PlayerAvatar target)
        {
            if (_kind != EnemyKind.Teleporter || target == null)
            {
                return;
            }
            // Warp needs an agent that is active and on the NavMesh, so the timer does not tick
            // without one.
            if (_agent == null || !_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return;
            }
            _teleportTimer -= Time.deltaTime;
            if (_teleportTimer > 0f)
            {
                return;
            }
            // The timer is reset before the NavMesh sample, so a failed sample still waits a full
            // 4.5 to 8 s before the next try.
            _teleportTimer = UnityEngine.Random.Range(4.5f, 8f);

            // Picks a random direction and a distance of 5.5 to 10 units, so the blink lands in a
            // ring around the player instead of on top of them.
            Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(5.5f, 10f);
            Vector3 candidate = target.transform.position + new Vector3(ring.x, 0f, ring.y);
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit blinkHit, 4f, NavMesh.AllAreas))
            {
                return;
            }
            _agent.Warp(blinkHit.position);
            ArenaAssets.Play("crystal_hit", blinkHit.position, 0.55f);
        }

        /// <summary>
        /// Only local enemies take damage; remote ones die through ApplyRemoteDeath. Each hit
        /// removes at least 1 health.
        /// </summary>
        public void Hurt(int damage, Vector3 direction)
        {
            if (Dead || _remote)
            {
                return;
            }

            _health -= Mathf.Max(1, damage);
            // A hit that leaves health above zero only plays a sound; the enemy has no hurt
            // reaction.
            if (_health > 0)
            {
                ArenaAssets.Play("crystal_hit", transform.position, 0.8f);
                return;
            }

            // Die runs before the broadcast, so Dead is already true if the broadcast leads back
            // into this enemy.
            Die(direction);
            ArenaRuntime runtime = ArenaRuntime.Instance;
            if (runtime != null)
            {
                runtime.BroadcastEnemyDeath(this, direction);
            }
        }

        /// <summary>
        /// Shared by local and remote deaths. Dead blocks further hits, and _dying hands the enemy
        /// over to the animation in Update.
        /// </summary>
        private void Die(Vector3 direction)
        {
            Dead = true;
            _dying = true;
            _deathTimer = 0f;
            // Captured before any shrinking starts, because TickDeathAnimation lerps from this
            // value to zero.
            _deathStartScale = transform.localScale;

            if (_agent != null)
            {
                // Stopping or resetting the path of an agent that is not on a NavMesh raises
                // errors in Unity, so those calls are guarded; disabling is done in every case.
                if (_agent.isActiveAndEnabled && _agent.isOnNavMesh)
                {
                    _agent.isStopped = true;
                    _agent.ResetPath();
                }
                _agent.enabled = false;
            }
            if (_hitCollider != null)
            {
                // With the collider off, the corpse no longer blocks movement or takes hits while
                // it shrinks.
                _hitCollider.enabled = false;
            }

            TriggerAnimator("death");

            ArenaAssets.Play("crystal_death", transform.position, 1f);
            ArenaAssets.Play("crystal_crush", transform.position, 0.7f);

            // Pushes the body 0.35 units along the flat hit direction; a vertical or zero
            // direction gives no push.
            Vector3 hitDirection = direction.WithY(0f);
            if (hitDirection.sqrMagnitude > 0.001f)
            {
                transform.position += hitDirection.normalized * 0.35f;
            }

            // A prefab enemy may die before any procedural one has built the dead material.
            EnsureMaterials();
            if (_renderers != null)
            {
                for (int i = 0; i < _renderers.Length; i++)
                {
                    if (_renderers[i] != null)
                    {
                        // Swaps all renderers to the one shared black material; the fade in
                        // TickDeathAnimation then works on per-renderer copies of it.
                        _renderers[i].sharedMaterial = _deadMaterial;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at once when the agent is usable. Otherwise it rebuilds the agent at the
        /// current position, at most once per 0.5 s.
        /// </summary>
        private bool EnsureAgentOnNavMesh()
        {
            if (_agent != null && _agent.isActiveAndEnabled && _agent.isOnNavMesh)
            {
                return true;
            }

            _reseatCooldown -= Time.deltaTime;
            if (_reseatCooldown > 0f)
            {
                return false;
            }
            _reseatCooldown = 0.5f;

            // Runs the full agent setup again, which also warps the enemy to the nearest NavMesh
            // point within 64 units.
            return ConfigureAgent(transform.position);
        }

        /// <summary>
        /// Chases a destination. It keeps a path to the nearest NavMesh point and warps the enemy
        /// free after 1.5 s without movement.
        /// </summary>
        private void MoveToward(Vector3 destination)
        {
            if (_agent == null || !_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return;
            }
            if (_path == null)
            {
                _path = new NavMeshPath();
            }

            // A player more than 2.5 units from any NavMesh gives no target, so the enemy keeps
            // its old path this frame.
            if (!NavMesh.SamplePosition(destination, out NavMeshHit nav, 2.5f, NavMesh.AllAreas))
            {
                return;
            }

            Vector3 target = nav.position;

            // These values replace the ones set in ConfigureAgent each chase frame, and Patrol and
            // StrafeAround set their own speeds.
            _agent.speed = 2.85f;
            _agent.acceleration = 24f;
            _agent.angularSpeed = 720f;
            _agent.isStopped = false;

            _pathRefreshTimer -= Time.deltaTime;
            // A new path is computed every 0.18 s, when there is no path, or when the target has
            // moved more than 1 unit from the current destination.
            if (_pathRefreshTimer <= 0f
                || !_agent.hasPath
                || Vector3.Distance(_agent.destination, target) > 1f)
            {
                // An invalid path is not applied, so the agent keeps following its previous one.
                if (_agent.CalculatePath(target, _path) && _path.status != NavMeshPathStatus.PathInvalid)
                {
                    _agent.SetPath(_path);
                }
                _pathRefreshTimer = 0.18f;
            }

            // The threshold is 1% of one frame's full-speed travel. At speed 2.85 and 60 fps that
            // is about 0.0005 units, so only a near-halt counts as stuck.
            if (Vector3.Distance(transform.position, _lastPosition) < 0.01f * _agent.speed * Time.deltaTime)
            {
                _stuckTimer += Time.deltaTime;
            }
            else
            {
                _stuckTimer = 0f;
            }

            // After 1.5 s stuck the agent is warped to the nearest NavMesh point within 4 units,
            // and the count starts again.
            if (_stuckTimer > 1.5f)
            {
                _stuckTimer = 0f;
                if (NavMesh.SamplePosition(transform.position, out NavMeshHit stuckNav, 4f, NavMesh.AllAreas))
                {
                    _agent.Warp(stuckNav.position);
                }
            }

            // Updated every call, so the stuck test always compares with the previous chase frame.
            _lastPosition = transform.position;
        }

        /// <summary>
        /// Sidesteps around the target. Every 1.4 to 2.6 s a new side is picked at random, and the
        /// agent walks to a NavMesh point 2.5 units to that side.
        /// </summary>
        private void StrafeAround(PlayerAvatar target)
        {
            if (target == null || _agent == null || !_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return;
            }

            _strafeTimer -= Time.deltaTime;
            if (_strafeTimer <= 0f)
            {
                _strafeTimer = UnityEngine.Random.Range(1.4f, 2.6f);
                _strafeSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            }

            Vector3 toTarget = (target.transform.position - transform.position).WithY(0f);
            if (toTarget.sqrMagnitude < 0.001f)
            {
                return;
            }
            // Crossing up with the flat direction to the target gives the horizontal vector
            // perpendicular to it; _strafeSign picks left or right.
            Vector3 tangent = Vector3.Cross(Vector3.up, toTarget.normalized);
            Vector3 candidate = transform.position + tangent * _strafeSign * 2.5f;

            if (!NavMesh.SamplePosition(candidate, out NavMeshHit nav, 1.5f, NavMesh.AllAreas))
            {
                return;
            }

            _agent.isStopped = false;
            _agent.speed = 1.85f;
            // Re-issues the destination only when the timer has run out or the point moved more
            // than 0.5 units, to avoid resetting the path every frame.
            if (_pathRefreshTimer <= 0f || Vector3.Distance(_agent.destination, nav.position) > 0.5f)
            {
                _agent.SetDestination(nav.position);
                _pathRefreshTimer = 0.2f;
            }
        }

        /// <summary>
        /// Wanders slowly inside a 9 by 9 box around the spawn point, picking a new point when it
        /// is within 1.2 units of the old one.
        /// </summary>
        private void Patrol()
        {
            if (_agent == null || !_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return;
            }

            _agent.speed = 1.4f;
            _agent.angularSpeed = 360f;
            _agent.isStopped = false;
            if (!_hasPatrolTarget || Vector3.Distance(transform.position, _patrolTarget) < 1.2f)
            {
                // If the sample within 2 units fails, no target is set, and the next tick tries
                // another random point.
                Vector3 candidate = _spawnPoint + new Vector3(UnityEngine.Random.Range(-4.5f, 4.5f), 0f, UnityEngine.Random.Range(-4.5f, 4.5f));
                if (NavMesh.SamplePosition(candidate, out NavMeshHit nav, 2f, NavMesh.AllAreas))
                {
                    _patrolTarget = nav.position;
                    _hasPatrolTarget = true;
                    _agent.SetDestination(_patrolTarget);
                }
            }

            FaceMovementDirection();
        }

        /// <summary>
        /// Disabled or dead players are skipped. Otherwise the player is hurt once and the enemy
        /// destroys itself with 999 damage, which also broadcasts its death.
        /// </summary>
        private void TouchPlayer(PlayerAvatar target)
        {
            if (target == null || target.playerHealth == null || ArenaAccess.GetIsDisabled(target) || ArenaAccess.GetDeadSet(target))
            {
                return;
            }

            // The configured damage is clamped to at least 1; without settings a default of 10 is
            // used.
            int damage = MelnoTecPlugin.Settings != null ? Mathf.Max(1, MelnoTecPlugin.Settings.EnemyTouchDamage.Value) : 10;
            target.playerHealth.HurtOther(damage, target.transform.position, false, -1, false);
            Hurt(999, transform.forward);
        }

        /// <summary>
        /// The agent's own rotation is turned off in ConfigureAgent, so this is what turns the
        /// enemy, at up to 360 degrees per second.
        /// </summary>
        private void FaceMovementDirection()
        {
            if (_agent == null || !_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return;
            }
            Vector3 desired = _agent.desiredVelocity.WithY(0f);
            // When the agent is braking or waiting, desiredVelocity falls near zero; the next path
            // corner is used instead so the enemy keeps facing its route.
            if (desired.sqrMagnitude < 0.01f && _agent.hasPath)
            {
                desired = (_agent.steeringTarget - transform.position).WithY(0f);
            }
            if (desired.sqrMagnitude < 0.01f)
            {
                return;
            }
            Quaternion target = Quaternion.LookRotation(desired.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, 360f * Time.deltaTime);
        }

        /// <summary>
        /// Returns the enemy's assigned player if that player is within range. Otherwise it returns
        /// the nearest player strictly inside range, or null when there is none.
        /// </summary>
        private PlayerAvatar FindClosestTarget(float range)
        {
            var targets = new List<PlayerAvatar>();
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player == null || ArenaAccess.GetIsDisabled(player) || ArenaAccess.GetDeadSet(player))
                {
                    continue;
                }
                // Only living, enabled players are kept; the list keeps the order given by
                // SemiFunc.PlayerGetList.
                targets.Add(player);
            }

            if (targets.Count == 0)
            {
                return null;
            }

            // Keep a stable preferred target per enemy (round-robin across players)
            PlayerAvatar preferred = targets[Mathf.Abs(Id) % targets.Count];
            // The pick is Id modulo the player count: with Id 7 and three players, index 1 is
            // chosen. This spreads enemies across players, but it changes if the list order or
            // size changes.
            float preferredDistance = Vector3.Distance(transform.position, preferred.transform.position);
            // The assigned player wins even if another player is closer, as long as it is within
            // range.
            if (preferredDistance <= range)
            {
                return preferred;
            }

            // Fall back to genuinely nearest
            PlayerAvatar best = null;
            // Starting at range means a player exactly at range is not chosen here, while the
            // preferred check above accepts it.
            float bestDistance = range;
            for (int i = 0; i < targets.Count; i++)
            {
                float distance = Vector3.Distance(transform.position, targets[i].transform.position);
                if (distance < bestDistance)
                {
                    best = targets[i];
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Places the enemy on the nearest NavMesh point to anchor and sets up the agent, reusing
        /// an existing agent. Returns false when there is no NavMesh within 64 units, when Warp
        /// fails, or when the agent still is not on a NavMesh.
        /// </summary>
        private bool ConfigureAgent(Vector3 anchor)
        {
            if (!TryFindNearestNavMeshPoint(anchor, out NavMeshHit navMeshHit))
            {
                return false;
            }

            _agent = GetComponent<NavMeshAgent>();
            if (_agent == null)
            {
                _agent = gameObject.AddComponent<NavMeshAgent>();
            }

            float scale = _kind == EnemyKind.Boss ? 3f : 1f;
            // Boss moves slower.
            float configuredSpeed = _kind == EnemyKind.Boss ? 1.6f : 2.4f;
            // Normal enemies get a stopping distance of 1.0 and bosses 2.8, each 0.6 short of
            // their touch range in TickCombat.
            float stopDistance = _kind == EnemyKind.Boss ? 3.4f : 1.6f;
            _agent.speed = configuredSpeed;
            _agent.acceleration = 24f;
            _agent.angularSpeed = 480f;
            _agent.stoppingDistance = Mathf.Max(0.4f, stopDistance - 0.6f);
            _agent.radius = 0.45f * scale;
            _agent.height = 2.05f * scale;
            _agent.baseOffset = 0f;
            _agent.updatePosition = true;
            // Rotation and up axis are left to FaceMovementDirection; the agent only moves the
            // position.
            _agent.updateRotation = false;
            _agent.updateUpAxis = false;
            _agent.autoBraking = true;
            _agent.autoRepath = true;
            _agent.autoTraverseOffMeshLink = true;
            _agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            // Gives priorities 50 to 59 by Id, so enemies yield to each other in a fixed order;
            // for example Id 23 gets 53.
            _agent.avoidancePriority = 50 + (Id % 10);

            // The transform is moved before the agent is enabled, so the agent attaches at the
            // sampled point.
            transform.position = navMeshHit.position;
            if (!_agent.enabled)
            {
                _agent.enabled = true;
            }
            if (!_agent.Warp(navMeshHit.position))
            {
                return false;
            }
            if (!_agent.isOnNavMesh)
            {
                return false;
            }

            // A fresh path, a zero refresh timer and a reset stuck position make the next
            // MoveToward repath at once instead of trusting old state.
            _path = new NavMeshPath();
            _pathRefreshTimer = 0f;
            _lastPosition = transform.position;
            return true;
        }

        // ------------------------------------------------------------------
        // Visual from game prefabs (Animator + skeleton, imported agents disabled)
        // ------------------------------------------------------------------
        private void PreparePrefabVisual()
        {
            // NameToLayer returns -1 when the layer does not exist, and SetLayerRecursive then
            // leaves all layers unchanged.
            int enemyLayer = LayerMask.NameToLayer("Enemy");
            SetLayerRecursive(gameObject, enemyLayer);

            Rigidbody body = GetComponent<Rigidbody>();
            if (body == null)
            {
                body = gameObject.AddComponent<Rigidbody>();
            }
            // Kinematic and without gravity, so physics never moves the enemy; the NavMeshAgent or
            // the remote interpolation does.
            body.isKinematic = true;
            body.useGravity = false;

            EnsureHitCollider();

            // Imported behaviours were switched off earlier; the Animator is turned back on here.
            _animator = GetComponentInChildren<Animator>(true);
            if (_animator != null)
            {
                _animator.enabled = true;
                _animator.speed = 1f;
                // Root motion is off so animation clips cannot move the root. AlwaysAnimate keeps
                // the model animating when it is off screen.
                _animator.applyRootMotion = false;
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _animator.updateMode = AnimatorUpdateMode.Normal;
                // Rebinding and a zero-time update put the model into its controller's first pose
                // before the first frame is shown.
                _animator.Rebind();
                _animator.Update(0f);
            }

            // Stays null if the prefab has no child named Muzzle.
            _muzzle = FindChildByName(transform, "Muzzle");

            _renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] != null)
                {
                    // Renderers may have been disabled on the imported prefab; all are switched
                    // on, inactive children included.
                    _renderers[i].enabled = true;
                }
            }
        }

        // ------------------------------------------------------------------
        // Procedural visual (fallback when no model / bundle)
        // ------------------------------------------------------------------
        private void BuildProceduralVisual()
        {
            // Must run before AddPart so the parts get built materials rather than null.
            EnsureMaterials();

            int enemyLayer = LayerMask.NameToLayer("Enemy");
            SetLayerRecursive(gameObject, enemyLayer);

            // Added without a lookup, unlike the prefab path, because a fresh procedural enemy has
            // no Rigidbody yet.
            Rigidbody body = gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;

            EnsureHitCollider();

            // Parts sit at unit scale on the root; a boss is three times larger only through the
            // root scale set in Create.
            AddPart("Body", PrimitiveType.Capsule, new Vector3(0f, 1f, 0f), new Vector3(0.6f, 0.95f, 0.6f), _bodyMaterial, enemyLayer);
            AddPart("Head", PrimitiveType.Sphere, new Vector3(0f, 1.7f, 0f), new Vector3(0.46f, 0.46f, 0.46f), _bodyMaterial, enemyLayer);
            AddPart("Visor", PrimitiveType.Cube, new Vector3(0f, 1.72f, 0.22f), new Vector3(0.34f, 0.1f, 0.05f), _faceMaterial, enemyLayer);
            AddPart("Chest Light", PrimitiveType.Cube, new Vector3(0f, 1.15f, 0.28f), new Vector3(0.22f, 0.22f, 0.04f), _accentMaterial, enemyLayer);

            GameObject left = AddPart("Left Arm", PrimitiveType.Capsule, new Vector3(-0.46f, 1.15f, 0.14f), new Vector3(0.2f, 0.6f, 0.2f), _bodyMaterial, enemyLayer);
            left.transform.localRotation = Quaternion.Euler(72f, 0f, 18f);
            GameObject right = AddPart("Right Arm", PrimitiveType.Capsule, new Vector3(0.46f, 1.15f, 0.14f), new Vector3(0.2f, 0.6f, 0.2f), _bodyMaterial, enemyLayer);
            right.transform.localRotation = Quaternion.Euler(72f, 0f, -18f);

            AddPart("Left Leg", PrimitiveType.Capsule, new Vector3(-0.2f, 0.32f, 0f), new Vector3(0.22f, 0.68f, 0.22f), _bodyMaterial, enemyLayer);
            AddPart("Right Leg", PrimitiveType.Capsule, new Vector3(0.2f, 0.32f, 0f), new Vector3(0.22f, 0.68f, 0.22f), _bodyMaterial, enemyLayer);

            // An empty marker in front of the right arm, so shots have the same origin as the
            // Muzzle child of a prefab.
            GameObject muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(transform, false);
            muzzle.transform.localPosition = new Vector3(0.36f, 1.18f, 0.42f);
            muzzle.transform.localRotation = Quaternion.identity;
            _muzzle = muzzle.transform;

            // Taken after all parts exist so the tint and death code reach every part.
            _renderers = GetComponentsInChildren<Renderer>(true);
        }

        /// <summary>
        /// Reuses an existing capsule and resets its shape. It is 1.95 tall around a centre of
        /// 0.95, so it spans the body from about the feet to the head top; the root scale makes it
        /// three times larger for a boss.
        /// </summary>
        private void EnsureHitCollider()
        {
            _hitCollider = GetComponent<CapsuleCollider>();
            if (_hitCollider == null)
            {
                _hitCollider = gameObject.AddComponent<CapsuleCollider>();
            }
            _hitCollider.center = new Vector3(0f, 0.95f, 0f);
            _hitCollider.height = 1.95f;
            _hitCollider.radius = 0.42f;
            _hitCollider.isTrigger = false;
            _hitCollider.enabled = true;
        }

        private GameObject AddPart(string name, PrimitiveType type, Vector3 localPosition, Vector3 localScale, Material material, int layer)
        {
            // Primitives come with their own colliders. Those are removed below so only the
            // capsule from EnsureHitCollider takes hits.
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            if (layer >= 0)
            {
                part.layer = layer;
            }
            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                // Unity destroys the collider at the end of the frame, not at once.
                Object.Destroy(collider);
            }
            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null && material != null)
            {
                // Uses sharedMaterial so all procedural enemies reference the same static
                // materials instead of per-part copies.
                renderer.sharedMaterial = material;
            }
            return part;
        }

        // ------------------------------------------------------------------
        // Animator helpers
        // ------------------------------------------------------------------
        private void Animate(bool aiming, bool moving)
        {
            // The flags are recorded before the animator check, so enemies without an Animator
            // still report their state.
            LastAiming = aiming;
            LastMoving = moving;

            if (_animator == null)
            {
                return;
            }

            // The attack trigger fires only when aiming turns on, not on every frame while aiming.
            if (aiming && !_wasAiming)
            {
                TriggerAnimator("EnterAttack");
            }
            _wasAiming = aiming;

            SetAnimatorBool("InstantSwitchToAim", aiming);
            SetAnimatorFloat("Velocity", moving ? 1f : 0f);
            SetAnimatorFloat("Speed", moving ? 1.6f : 0f);
            SetAnimatorFloat("Direction", 0f);
            SetAnimatorFloat("Rotation", 0f);
            SetAnimatorFloat("AimMoveAngle", 0f);
            // Scales with the clamped time scale: at a time scale of 0.5 the value is 1.2, and at
            // 1 or above it is 1.4.
            SetAnimatorFloat("ShootSpeedup", Mathf.Lerp(1f, 1.4f, Mathf.Clamp01(Time.timeScale)));
        }

        private void SetAnimatorFloat(string name, float value)
        {
            if (_animator != null && HasParameter(name, AnimatorControllerParameterType.Float))
            {
                _animator.SetFloat(name, value);
            }
        }

        private void SetAnimatorBool(string name, bool value)
        {
            if (_animator != null && HasParameter(name, AnimatorControllerParameterType.Bool))
            {
                _animator.SetBool(name, value);
            }
        }

        private void TriggerAnimator(string name)
        {
            if (_animator != null && HasParameter(name, AnimatorControllerParameterType.Trigger))
            {
                _animator.SetTrigger(name);
            }
        }

        /// <summary>
        /// Scans the controller's parameters on each call. Name and type must both match, so a
        /// float and a trigger with the same name are told apart.
        /// </summary>
        private bool HasParameter(string name, AnimatorControllerParameterType type)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                return false;
            }
            AnimatorControllerParameter[] parameters = _animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].name == name && parameters[i].type == type)
                {
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Statics / helpers
        // ------------------------------------------------------------------
        private static Transform FindChildByName(Transform root, string name)
        {
            // Searches the root and all descendants, inactive ones included, and returns the first
            // name match in hierarchy order.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name)
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// A negative layer means the name was not found, and nothing is changed.
        /// </summary>
        private static void SetLayerRecursive(GameObject root, int layer)
        {
            if (layer < 0)
            {
                return;
            }
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                all[i].gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Tries growing radii of 4, 8, 16, 32 and 64 units. It returns the hit from the smallest
        /// radius that finds any NavMesh, so a nearby point is preferred to a distant one.
        /// </summary>
        private static bool TryFindNearestNavMeshPoint(Vector3 position, out NavMeshHit hit)
        {
            float[] radii = new float[] { 4f, 8f, 16f, 32f, 64f };
            for (int i = 0; i < radii.Length; i++)
            {
                if (NavMesh.SamplePosition(position, out hit, radii[i], NavMesh.AllAreas))
                {
                    return true;
                }
            }
            // On failure hit is the default value and must not be used.
            hit = default;
            return false;
        }

        /// <summary>
        /// Creates the four shared materials with the Standard shader. Each optional property is
        /// set only if the shader has it.
        /// </summary>
        private static void EnsureMaterials()
        {
            // The materials are built once and shared by every procedural enemy, and the dead
            // material by every dying one. Only the body material is checked as the marker for
            // the whole set.
            if (_bodyMaterial != null)
            {
                return;
            }

            Shader standard = Shader.Find("Standard");
            _bodyMaterial = new Material(standard);
            _bodyMaterial.color = new Color(0.04f, 0.05f, 0.08f);
            if (_bodyMaterial.HasProperty("_Metallic"))
            {
                _bodyMaterial.SetFloat("_Metallic", 0.6f);
            }
            if (_bodyMaterial.HasProperty("_Glossiness"))
            {
                _bodyMaterial.SetFloat("_Glossiness", 0.65f);
            }
            if (_bodyMaterial.HasProperty("_EmissionColor"))
            {
                _bodyMaterial.EnableKeyword("_EMISSION");
                _bodyMaterial.SetColor("_EmissionColor", new Color(0.05f, 0.18f, 0.32f) * 0.8f);
            }

            _accentMaterial = new Material(standard);
            _accentMaterial.color = new Color(1f, 0.18f, 0.35f);
            if (_accentMaterial.HasProperty("_EmissionColor"))
            {
                _accentMaterial.EnableKeyword("_EMISSION");
                _accentMaterial.SetColor("_EmissionColor", new Color(1f, 0.3f, 0.5f) * 3.2f);
            }

            _faceMaterial = new Material(standard);
            _faceMaterial.color = new Color(0.12f, 0.85f, 1f);
            if (_faceMaterial.HasProperty("_EmissionColor"))
            {
                _faceMaterial.EnableKeyword("_EMISSION");
                _faceMaterial.SetColor("_EmissionColor", new Color(0.32f, 0.95f, 1f) * 3.6f);
            }

            // A plain black material with no emission; Die assigns it to every renderer of a dying
            // enemy, so prefab enemies use it too.
            _deadMaterial = new Material(standard);
            _deadMaterial.color = Color.black;
        }
    }
}
