/*
 * Loads two optional AssetBundles placed near the plugin DLL: one with the two enemy prefabs and
 * sound effects, one with music. Each Initialize method runs at most once, and logs a warning and
 * returns when its bundle is missing or fails to load. It then indexes every AudioClip in the
 * bundle under several normalized forms of its name. Lookups pass through the same Key
 * normalization, so names differing only in case, slashes, spaces or hyphens still match.
 * HasPrefabs and HasMusic report whether anything usable was loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    internal static class ArenaAssets
    {
        private const string BundleName = "alranixsuperhotassets";
        private const string MusicBundleName = "melnotecmusic";
        private static AssetBundle _bundle;
        private static AssetBundle _musicBundle;
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, AudioClip> MusicClips = new Dictionary<string, AudioClip>();
        private static GameObject _pistolEnemy;
        private static GameObject _shotgunEnemy;
        private static bool _initialized;
        private static bool _musicInitialized;

        public static bool HasPrefabs => _pistolEnemy != null || _shotgunEnemy != null;
        public static bool HasMusic => MusicClips.Count > 0;

        public static void Initialize(string pluginDirectory, ManualLogSource log)
        {
            if (_initialized)
            {
                return;
            }

            // The flag is set before the file checks, so a missing or unloadable bundle is not
            // tried again on later calls.
            _initialized = true;
            string bundlePath = ResolveBundlePath(pluginDirectory);
            if (bundlePath == null || !File.Exists(bundlePath))
            {
                log.LogWarning("Alranix SuperHot Arena asset bundle not found beside DLL. Falling back to procedural enemies.");
                return;
            }

            _bundle = AssetBundle.LoadFromFile(bundlePath);
            if (_bundle == null)
            {
                log.LogWarning("Alranix SuperHot Arena could not load asset bundle at " + bundlePath);
                return;
            }

            _pistolEnemy = _bundle.LoadAsset<GameObject>("AlranixSuperHotPistolEnemy");
            _shotgunEnemy = _bundle.LoadAsset<GameObject>("AlranixSuperHotShotgunEnemy");

            // Every asset name is tried as an AudioClip. Assets of other types, such as the enemy
            // prefabs, come back null and are skipped.
            string[] names = _bundle.GetAllAssetNames();
            for (int i = 0; i < names.Length; i++)
            {
                AudioClip clip = _bundle.LoadAsset<AudioClip>(names[i]);
                if (clip == null)
                {
                    continue;
                }

                // Registers three keys per clip: the full bundle path, the file name without
                // extension, and the clip's own name. For a path "sfx/shot-1.wav" the first two
                // keys become "sfx/shot_1.wav" and "shot_1". Because the first registration of a
                // key wins, two clips with the same short name resolve to the one listed first.
                RegisterClip(names[i], clip);
                RegisterClip(Path.GetFileNameWithoutExtension(names[i]), clip);
                RegisterClip(clip.name, clip);
            }

            // Counts the prefabs that loaded, from 0 to 2. The audio count includes every alias
            // key, so it can exceed the number of clips.
            int prefabCount = (_pistolEnemy != null ? 1 : 0) + (_shotgunEnemy != null ? 1 : 0);
            log.LogInfo("Alranix SuperHot Arena loaded " + prefabCount + " enemy prefab(s) and " + Clips.Count + " audio entries.");
        }

        public static void InitializeMusic(string pluginDirectory, ManualLogSource log)
        {
            if (_musicInitialized)
            {
                return;
            }

            _musicInitialized = true;
            string bundlePath = ResolveMusicBundlePath(pluginDirectory);
            if (bundlePath == null || !File.Exists(bundlePath))
            {
                log.LogWarning("Alranix SuperHot Arena music bundle (melnotecmusic) not found beside DLL. Level will be silent.");
                return;
            }

            _musicBundle = AssetBundle.LoadFromFile(bundlePath);
            if (_musicBundle == null)
            {
                log.LogWarning("Alranix SuperHot Arena could not load music bundle at " + bundlePath);
                return;
            }

            string[] names = _musicBundle.GetAllAssetNames();
            for (int i = 0; i < names.Length; i++)
            {
                AudioClip clip = _musicBundle.LoadAsset<AudioClip>(names[i]);
                if (clip == null)
                {
                    continue;
                }

                RegisterMusic(names[i], clip);
                RegisterMusic(Path.GetFileNameWithoutExtension(names[i]), clip);
                RegisterMusic(clip.name, clip);
            }

            log.LogInfo("Alranix SuperHot Arena loaded " + MusicClips.Count + " music entries.");
        }

        /// <summary>
        /// When both prefabs are loaded, ids with id % 4 == 3 (3, 7, 11, …) get the shotgun enemy
        /// and all others get the pistol enemy. In C# a negative id gives a remainder of 0 or
        /// below, so negative ids always get the pistol. If only one prefab loaded it is returned
        /// for every id, and null is returned if neither did.
        /// </summary>
        public static GameObject GetEnemyPrefab(int id)
        {
            if (_shotgunEnemy != null && id % 4 == 3)
            {
                return _shotgunEnemy;
            }

            return _pistolEnemy != null ? _pistolEnemy : _shotgunEnemy;
        }

        /// <summary>
        /// Key maps null or empty names to an empty string, which is never registered, so those
        /// names and any unknown name return null.
        /// </summary>
        public static AudioClip GetClip(string name)
        {
            AudioClip clip;
            return Clips.TryGetValue(Key(name), out clip) ? clip : null;
        }

        public static AudioClip GetMusicClip(string name)
        {
            AudioClip clip;
            return MusicClips.TryGetValue(Key(name), out clip) ? clip : null;
        }

        /// <summary>
        /// Unknown names play nothing. The volume is clamped into 0–1 before PlayClipAtPoint plays
        /// the clip once at the given world position.
        /// </summary>
        public static void Play(string name, Vector3 position, float volume = 1f)
        {
            AudioClip clip = GetClip(name);
            if (clip == null)
            {
                return;
            }

            AudioSource.PlayClipAtPoint(clip, position, Mathf.Clamp01(volume));
        }

        /// <summary>
        /// Checks three places in order: beside the DLL, in a "SuperHot" subfolder, then in the
        /// parent folder. It returns the first that exists. If none exists it returns the first
        /// candidate, so Initialize's File.Exists check fails and logs the missing-bundle warning.
        /// </summary>
        private static string ResolveBundlePath(string pluginDirectory)
        {
            string[] candidates = new string[]
            {
                Path.Combine(pluginDirectory, BundleName),
                Path.Combine(pluginDirectory ?? string.Empty, "SuperHot", BundleName),
                Path.Combine(Path.GetDirectoryName(pluginDirectory) ?? pluginDirectory ?? string.Empty, BundleName)
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                {
                    return candidates[i];
                }
            }

            return candidates[0];
        }

        /// <summary>
        /// Same three-place search as ResolveBundlePath, using a "Music" subfolder and the music
        /// bundle name.
        /// </summary>
        private static string ResolveMusicBundlePath(string pluginDirectory)
        {
            string[] candidates = new string[]
            {
                Path.Combine(pluginDirectory, MusicBundleName),
                Path.Combine(pluginDirectory ?? string.Empty, "Music", MusicBundleName),
                Path.Combine(Path.GetDirectoryName(pluginDirectory) ?? pluginDirectory ?? string.Empty, MusicBundleName)
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                {
                    return candidates[i];
                }
            }

            return candidates[0];
        }

        /// <summary>
        /// Drops empty keys and keeps the first clip registered under a key, so later duplicates
        /// never replace it.
        /// </summary>
        private static void RegisterClip(string name, AudioClip clip)
        {
            string key = Key(name);
            if (string.IsNullOrEmpty(key) || Clips.ContainsKey(key))
            {
                return;
            }

            Clips.Add(key, clip);
        }

        private static void RegisterMusic(string name, AudioClip clip)
        {
            string key = Key(name);
            if (string.IsNullOrEmpty(key) || MusicClips.ContainsKey(key))
            {
                return;
            }

            MusicClips.Add(key, clip);
        }

        /// <summary>
        /// Lower-cases the name and turns backslashes into slashes, spaces and hyphens into
        /// underscores. For example, "SFX\Enemy Hit-2" becomes "sfx/enemy_hit_2".
        /// </summary>
        private static string Key(string name)
        {
            return string.IsNullOrEmpty(name) ? string.Empty : name.ToLowerInvariant().Replace("\\", "/").Replace(" ", "_").Replace("-", "_");
        }
    }
}
