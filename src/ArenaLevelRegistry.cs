/*
 * Builds a custom arena level at runtime, registers it with REPOLib, and uses Harmony patches to
 * steer the game onto it and replace parts of level setup. RegisterArenaLevel fills a Level and an
 * empty LevelContent through reflection and field refs, and returns the Level for callers to keep.
 * When the ForceArenaLevel setting is on, the SetRunLevel postfix swaps in
 * MelnoTecPlugin.ArenaLevel. The other patches test IsArenaLevel and, for the arena only, hand
 * generation to ArenaRuntime, skip the nav-mesh check, apply fog and lighting directly, restyle
 * the loading text, forward successful gun shots and switch off item icon lights.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    internal static class ArenaLevelRegistry
    {
        /// <summary>
        /// Refs to private LevelContent fields, built once when the class is first used; assigning
        /// through a ref writes the backing field directly, which the public surface of
        /// LevelContent does not allow.
        /// </summary>
        private static readonly AccessTools.FieldRef<LevelContent, Level> LevelContentLevelRef = AccessTools.FieldRefAccess<LevelContent, Level>("_level");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentStartRoomsRef = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_startRooms");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesNormal1Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesNormal1");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesNormal2Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesNormal2");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesNormal3Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesNormal3");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesPassage1Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesPassage1");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesPassage2Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesPassage2");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesPassage3Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesPassage3");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesDeadEnd1Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesDeadEnd1");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesDeadEnd2Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesDeadEnd2");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesDeadEnd3Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesDeadEnd3");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesExtraction1Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesExtraction1");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesExtraction2Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesExtraction2");
        private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesExtraction3Ref = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesExtraction3");
        private static readonly AccessTools.FieldRef<LevelContent, GameObject> LevelContentConnectObjectRef = AccessTools.FieldRefAccess<LevelContent, GameObject>("_connectObject");
        private static readonly AccessTools.FieldRef<LevelContent, GameObject> LevelContentBlockObjectRef = AccessTools.FieldRefAccess<LevelContent, GameObject>("_blockObject");

        /// <summary>
        /// Creates the level, its valuables preset and its content, wires content back to the
        /// level, and registers the content; the same Level instance is returned so later code can
        /// recognise the arena by reference.
        /// </summary>
        public static Level RegisterArenaLevel()
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = "Level - Alranix SuperHot Arena";
            level.NarrativeName = "Alranix SuperHot Arena";

            var preset = ScriptableObject.CreateInstance<LevelValuables>();
            preset.name = "Valuables - Alranix SuperHot Arena";
            preset.tiny = new List<PrefabRef>();
            preset.small = new List<PrefabRef>();
            preset.medium = new List<PrefabRef>();
            preset.big = new List<PrefabRef>();
            preset.wide = new List<PrefabRef>();
            preset.tall = new List<PrefabRef>();
            preset.veryTall = new List<PrefabRef>();

            // Every value goes through SetLevelField, so a field name Level lacks, or a value of
            // the wrong type, is skipped without an error and that setting simply keeps its
            // default.
            SetLevelField(level, "ModuleAmount", 0);
            SetLevelField(level, "PassageMaxAmount", 0);
            SetLevelField(level, "HasEnemies", false);
            // The single preset has every size list empty, so the level lists no valuables to
            // spawn.
            SetLevelField(level, "ValuablePresets", new List<LevelValuables> { preset });
            SetLevelField(level, "AmbiencePresets", new List<LevelAmbience>());
            // Fog starts 5 units from the camera and is full at 70; the EnvironmentDirector patch
            // below reuses FogEndDistance to set the camera far clip to 74.
            SetLevelField(level, "FogColor", new Color(0.015f, 0.03f, 0.06f));
            SetLevelField(level, "FogStartDistance", 5f);
            SetLevelField(level, "FogEndDistance", 70f);
            SetLevelField(level, "AmbientColor", new Color(0.05f, 0.18f, 0.27f));
            SetLevelField(level, "AmbientColorAdaptation", new Color(0.02f, 0.06f, 0.11f));
            SetLevelField(level, "ColorTemperature", -8f);
            SetLevelField(level, "ColorFilter", new Color(0.78f, 0.95f, 1f, 1f));
            SetLevelField(level, "BloomIntensity", 6.5f);
            SetLevelField(level, "BloomThreshold", 0.78f);
            SetLevelField(level, "VignetteColor", new Color(0.01f, 0.03f, 0.06f, 1f));
            SetLevelField(level, "VignetteIntensity", 0.32f);
            SetLevelField(level, "VignetteSmoothness", 0.78f);
            SetLevelField(level, "DiscordIcon", "level");

            // Reference-type fields still null get a placeholder instance, so code that reads them
            // finds an object rather than null; string, value-type and already-set fields are left
            // as they are.
            EnsureLevelFieldInstance(level, "LoadingGraphic01");
            EnsureLevelFieldInstance(level, "LoadingGraphic02");
            EnsureLevelFieldInstance(level, "LoadingGraphic03");
            EnsureLevelFieldInstance(level, "ConnectObject");
            EnsureLevelFieldInstance(level, "BlockObject");

            // Every room and module list is empty and there is no connect or block object; for
            // this level the Generate prefix below replaces the game's generation, so these lists
            // are never drawn from there.
            var content = ScriptableObject.CreateInstance<LevelContent>();
            content.name = "Alranix SuperHot Arena Content";
            LevelContentLevelRef(content) = level;
            LevelContentStartRoomsRef(content) = new List<GameObject>();
            LevelContentModulesNormal1Ref(content) = new List<GameObject>();
            LevelContentModulesNormal2Ref(content) = new List<GameObject>();
            LevelContentModulesNormal3Ref(content) = new List<GameObject>();
            LevelContentModulesPassage1Ref(content) = new List<GameObject>();
            LevelContentModulesPassage2Ref(content) = new List<GameObject>();
            LevelContentModulesPassage3Ref(content) = new List<GameObject>();
            LevelContentModulesDeadEnd1Ref(content) = new List<GameObject>();
            LevelContentModulesDeadEnd2Ref(content) = new List<GameObject>();
            LevelContentModulesDeadEnd3Ref(content) = new List<GameObject>();
            LevelContentModulesExtraction1Ref(content) = new List<GameObject>();
            LevelContentModulesExtraction2Ref(content) = new List<GameObject>();
            LevelContentModulesExtraction3Ref(content) = new List<GameObject>();
            LevelContentConnectObjectRef(content) = null;
            LevelContentBlockObjectRef(content) = null;

            // Registration comes last, after level and content are fully filled in.
            Levels.RegisterLevel(content);
            return level;
        }

        /// <summary>
        /// AccessTools.Field finds the field by name regardless of access level. Nothing is written
        /// for an unknown name, a null value, or a value that is not an instance of the field type;
        /// for example, passing the int 0 to a float field is skipped, because a boxed int is not a
        /// float.
        /// </summary>
        private static void SetLevelField(Level level, string fieldName, object value)
        {
            var field = AccessTools.Field(typeof(Level), fieldName);
            if (field == null || value == null)
            {
                return;
            }

            if (!field.FieldType.IsInstanceOfType(value))
            {
                return;
            }

            field.SetValue(level, value);
        }

        /// <summary>
        /// Fills a null reference-type field of Level with a new, blank object of that field's
        /// declared type.
        /// </summary>
        private static void EnsureLevelFieldInstance(Level level, string fieldName)
        {
            var field = AccessTools.Field(typeof(Level), fieldName);
            if (field == null)
            {
                return;
            }

            if (!field.FieldType.IsClass || field.FieldType == typeof(string))
            {
                return;
            }

            if (field.GetValue(level) != null)
            {
                return;
            }

            // GetUninitializedObject runs no constructor, so every field of the placeholder holds
            // its default value.
            var placeholder = FormatterServices.GetUninitializedObject(field.FieldType);
            field.SetValue(level, placeholder);
        }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.SetRunLevel))]
    internal static class ArenaPatchRunManagerSetRunLevel
    {
        /// <summary>
        /// Running as a postfix means this assignment overrides whatever level SetRunLevel just
        /// chose. It needs the settings to be loaded, the option to be on, and the arena level to
        /// be registered; otherwise the game's choice stands.
        /// </summary>
        private static void Postfix(RunManager __instance)
        {
            if (MelnoTecPlugin.Settings == null || !MelnoTecPlugin.Settings.ForceArenaLevel.Value)
            {
                return;
            }

            if (MelnoTecPlugin.ArenaLevel == null)
            {
                return;
            }

            __instance.levelCurrent = MelnoTecPlugin.ArenaLevel;
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.Generate))]
    internal static class ArenaPatchLevelGeneratorGenerate
    {
        /// <summary>
        /// Returning false skips the original Generate, and the coroutine Unity runs instead comes
        /// from the ArenaRuntime host, which EnsureHost supplies. The ternary uses Unity's bool
        /// test, so a missing or destroyed RunManager counts as no level.
        /// </summary>
        private static bool Prefix(LevelGenerator __instance, ref System.Collections.IEnumerator __result)
        {
            var isArenaLevel = MelnoTecPlugin.IsArenaLevel(RunManager.instance ? RunManager.instance.levelCurrent : null);
            if (!isArenaLevel)
            {
                return true;
            }

            __result = ArenaRuntime.EnsureHost().GenerateArenaLevel(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(LevelPoint), nameof(LevelPoint.NavMeshCheck))]
    internal static class ArenaPatchLevelPointNavMeshCheck
    {
        /// <summary>
        /// For the arena an empty coroutine stands in for the nav-mesh check, so no nav-mesh test
        /// is run for level points there.
        /// </summary>
        private static bool Prefix(ref System.Collections.IEnumerator __result)
        {
            var isArenaLevel = MelnoTecPlugin.IsArenaLevel(RunManager.instance ? RunManager.instance.levelCurrent : null);
            if (!isArenaLevel)
            {
                return true;
            }

            __result = ArenaRuntime.EmptyCoroutine();
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvironmentDirector), nameof(EnvironmentDirector.Setup))]
    internal static class ArenaPatchEnvironmentDirectorSetup
    {
        /// <summary>
        /// For the arena, fog and ambient values go both into the director's own fields and into
        /// RenderSettings, and the director is then marked set up; returning false skips the
        /// original Setup.
        /// </summary>
        private static bool Prefix(EnvironmentDirector __instance)
        {
            // With no generator or a non-arena level, the original Setup runs unchanged.
            if (!LevelGenerator.Instance)
            {
                return true;
            }

            var level = LevelGenerator.Instance.Level;
            if (!level || !MelnoTecPlugin.IsArenaLevel(level))
            {
                return true;
            }

            ArenaAccess.SetEnvironmentFog(__instance, level.FogColor, level.FogStartDistance, level.FogEndDistance);
            ArenaAccess.SetEnvironmentAmbient(__instance, level.AmbientColor, level.AmbientColorAdaptation);
            RenderSettings.fogColor = level.FogColor;
            RenderSettings.fogStartDistance = level.FogStartDistance;
            RenderSettings.fogEndDistance = level.FogEndDistance;
            RenderSettings.ambientLight = level.AmbientColor;

            var mainCamera = ArenaAccess.GetEnvironmentMainCamera(__instance);
            // If the director has no camera, Camera.main is stored into it so later code sees the
            // same camera.
            if (!mainCamera)
            {
                mainCamera = Camera.main;
                ArenaAccess.SetEnvironmentMainCamera(__instance, mainCamera);
            }
            if (mainCamera)
            {
                mainCamera.backgroundColor = RenderSettings.fogColor;
                // The far clip sits 4 units past full fog, 74 with the registered values, and the
                // background matches the fog colour, so geometry fades out before it is clipped.
                mainCamera.farClipPlane = RenderSettings.fogEndDistance + 4f;
            }

            ArenaAccess.SetEnvironmentDarkAdaptation(__instance, 0.1f);
            ArenaAccess.SetEnvironmentSetupDone(__instance, true);
            return false;
        }
    }

    [HarmonyPatch(typeof(LoadingUI), "LevelAnimationStart")]
    internal static class ArenaPatchLoadingUiLevelAnimationStart
    {
        /// <summary>
        /// Runs after the game's own animation start and overwrites both texts for the arena.
        /// </summary>
        private static void Postfix(LoadingUI __instance)
        {
            var isArenaLevel = MelnoTecPlugin.IsArenaLevel(LevelGenerator.Instance ? LevelGenerator.Instance.Level : null);
            if (!isArenaLevel)
            {
                return;
            }

            if (__instance.levelNumberText != null)
            {
                // Shows the next level number: with 2 levels completed it reads "LEVEL 3", and
                // without a RunManager it reads "LEVEL 1".
                __instance.levelNumberText.text = "LEVEL " + (RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 1);
                __instance.levelNumberText.color = new Color(0.36f, 0.94f, 1f);
                __instance.levelNumberText.gameObject.SetActive(true);
                // Moving the text to last sibling makes it draw above the other children of its
                // parent.
                __instance.levelNumberText.transform.SetAsLastSibling();
            }

            if (__instance.levelNameText != null)
            {
                __instance.levelNameText.text = "Alranix SuperHot Arena";
                __instance.levelNameText.color = new Color(1f, 0.4f, 0.55f);
                __instance.levelNameText.gameObject.SetActive(true);
                __instance.levelNameText.transform.SetAsLastSibling();
            }
        }
    }

    [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.Shoot))]
    internal static class ArenaPatchItemGunShoot
    {
        /// <summary>
        /// A shot is forwarded only if Shoot returned true and an arena runtime exists and is
        /// active.
        /// </summary>
        private static void Postfix(ItemGun __instance, bool __result)
        {
            if (!__result)
            {
                return;
            }

            var runtime = ArenaRuntime.Instance;
            if (runtime != null && runtime.Active)
            {
                runtime.HandlePlayerShot(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.TurnOffIconLights))]
    internal static class ArenaPatchItemManagerTurnOffIconLights
    {
        /// <summary>
        /// For the arena only, the game's coroutine is swapped for SafeTurnOffIconLights; other
        /// levels keep the original.
        /// </summary>
        private static bool Prefix(ItemManager __instance, ref System.Collections.IEnumerator __result)
        {
            var isArenaLevel = MelnoTecPlugin.IsArenaLevel(RunManager.instance ? RunManager.instance.levelCurrent : null);
            if (!isArenaLevel)
            {
                return true;
            }

            __result = SafeTurnOffIconLights(__instance);
            return false;
        }

        /// <summary>
        /// Ends at once when there is no icon-light object, and switches the lights off at once in
        /// the shop or menu. Otherwise it polls every 0.2 s until the level is generated, then
        /// until every remaining spawned item reports an icon, and only then turns the lights off.
        /// A null spawnedItems skips the wait.
        /// </summary>
        private static System.Collections.IEnumerator SafeTurnOffIconLights(ItemManager itemManager)
        {
            if (itemManager.itemIconLights == null)
            {
                yield break;
            }

            if (SemiFunc.RunIsShop() || SemiFunc.MenuLevel())
            {
                itemManager.itemIconLights.SetActive(false);
                yield break;
            }

            while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                yield return new WaitForSeconds(0.2f);
            }

            while (itemManager.spawnedItems != null)
            {
                // Entries that compare equal to null are dropped on each pass, so a removed item
                // cannot keep the loop waiting forever.
                itemManager.spawnedItems.RemoveAll(item => item == null);
                var hasPendingIcon = false;
                for (var i = 0; i < itemManager.spawnedItems.Count; i++)
                {
                    var item = itemManager.spawnedItems[i];
                    if (item != null && !ArenaAccess.GetItemHasIcon(item))
                    {
                        hasPendingIcon = true;
                        break;
                    }
                }

                if (!hasPendingIcon)
                {
                    break;
                }

                yield return new WaitForSeconds(0.2f);
            }

            itemManager.itemIconLights.SetActive(false);
        }
    }
}
