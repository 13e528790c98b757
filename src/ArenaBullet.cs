/*
 * Spawns short-lived capsule projectiles with trails, of two kinds: visual tracers that glide to a
 * known end point, and damaging bullets that fly straight and sweep ahead each frame for hits.
 * Each is built in code with its primitive collider turned off, so hits come only from the
 * SphereCast in Update. Each kind's material is created on first use and shared by all later
 * bullets of that kind. A bullet destroys its GameObject when it reaches its target, hits
 * something, or runs out of life.
 */
using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    internal sealed class ArenaBullet : MonoBehaviour
    {
        private Vector3 _direction;
        private Vector3 _targetPosition;
        private float _life;
        private float _speed;
        private int _damage;
        private bool _visualOnly;
        private static Material _playerTracerMaterial;
        private static Material _enemyTracerMaterial;

        /// <summary>
        /// The tracer's damage stays 0 and it never casts. At 48 units per second for 1.4 s it
        /// covers about 67 units, so a longer path is cut short by its life ending.
        /// </summary>
        public static void FireTracer(Vector3 origin, Vector3 direction, Vector3 endPoint)
        {
            ArenaBullet bullet = CreateBullet(origin, direction, 0.1f, 0.28f, _playerTracerMaterial ?? (_playerTracerMaterial = CreateMaterial(Color.white)));
            bullet._direction = direction.normalized;
            bullet._targetPosition = endPoint;
            bullet._life = 1.4f;
            bullet._speed = 48f;
            bullet._visualOnly = true;
        }

        /// <summary>
        /// At 24 units per second for 4 s, a damaging bullet flies about 96 units before its life
        /// runs out and it is removed.
        /// </summary>
        public static void FireDamaging(Vector3 origin, Vector3 direction, int damage)
        {
            ArenaBullet bullet = CreateBullet(origin, direction, 0.14f, 0.22f, _enemyTracerMaterial ?? (_enemyTracerMaterial = CreateMaterial(new Color(1f, 0.3f, 0.5f))));
            bullet._direction = direction.normalized;
            bullet._life = 4f;
            bullet._speed = 24f;
            bullet._damage = damage;
            bullet._visualOnly = false;
        }

        private void Update()
        {
            if (_life <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            if (_visualOnly)
            {
                // The floor of 0.015 keeps the tracer moving on very short frames. It is removed
                // once within 0.05 of the end point.
                float step = Mathf.Max(0.015f, _speed * Time.deltaTime);
                transform.position = Vector3.MoveTowards(transform.position, _targetPosition, step);
                if (Vector3.Distance(transform.position, _targetPosition) <= 0.05f)
                {
                    Destroy(gameObject);
                    return;
                }

                _life -= Time.deltaTime;
                return;
            }

            // The cast length equals this frame's travel, so consecutive casts cover the whole
            // path without gaps. At 24 units per second and 60 fps, each cast is 0.4 units long.
            float distance = _speed * Time.deltaTime;
            int layerMask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Player");
            RaycastHit hit;
            if (Physics.SphereCast(transform.position, 0.08f, _direction, out hit, distance, layerMask, QueryTriggerInteraction.Ignore))
            {
                PlayerAvatar player = hit.collider.GetComponentInParent<PlayerAvatar>();
                // Any hit stops the bullet, but damage is applied only when the collider belongs
                // to a PlayerAvatar with health that is neither disabled nor dead.
                if (player != null && player.playerHealth != null && !ArenaAccess.GetIsDisabled(player) && !ArenaAccess.GetDeadSet(player))
                {
                    player.playerHealth.HurtOther(_damage, hit.point, false, -1, false);
                }

                transform.position = hit.point;
                Destroy(gameObject);
                return;
            }

            transform.position += _direction * distance;
            _life -= Time.deltaTime;
        }

        private static ArenaBullet CreateBullet(Vector3 origin, Vector3 direction, float radius, float trailTime, Material material)
        {
            GameObject bullet = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            bullet.name = "Alranix Arena Bullet";
            bullet.layer = LayerMask.NameToLayer("Ignore Raycast");
            bullet.transform.position = origin;
            // LookRotation points local Z along the flight direction. The extra 90° about X turns
            // the capsule's long Y axis onto that direction.
            bullet.transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            // The length is 3.5 times the radius; a damaging bullet with radius 0.14 gets a scale
            // of 0.14 × 0.49 × 0.14.
            bullet.transform.localScale = new Vector3(radius, radius * 3.5f, radius);
            Collider collider = bullet.GetComponent<Collider>();
            if (collider != null)
            {
                // With the collider off, the projectile cannot block, push or be hit by physics.
                collider.enabled = false;
            }

            Renderer renderer = bullet.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
            }

            TrailRenderer trail = bullet.AddComponent<TrailRenderer>();
            // The trail lasts trailTime seconds and tapers from 1.1 times the radius down to zero
            // width.
            trail.time = trailTime;
            trail.startWidth = radius * 1.1f;
            trail.endWidth = 0f;
            trail.sharedMaterial = material;
            return bullet.AddComponent<ArenaBullet>();
        }

        private static Material CreateMaterial(Color color)
        {
            // Uses the built-in Standard shader. When that shader exposes _EmissionColor, emission
            // is switched on at 3.5 times the base color so the bullet glows.
            Material material = new Material(Shader.Find("Standard"));
            material.color = color;
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 3.5f);
            }

            return material;
        }
    }
}
