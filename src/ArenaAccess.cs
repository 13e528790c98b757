/*
 * Gives the rest of the mod read and write access to non-public fields and two non-public methods
 * on the game's environment, level, round, player, item and module types. Each member is looked up
 * by name once, when the class is first used, and kept in a static readonly field. The two methods
 * are also wrapped in typed delegates so later calls skip reflection. Every public helper goes
 * through SetField, GetBool, GetInt, GetFloat or Get<T>, which do nothing or return a default
 * (false, 0, 0f, null) when a lookup found nothing or the instance is null. A renamed member
 * therefore turns the helper into a no-op rather than an exception.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    internal static class ArenaAccess
    {
        /// <summary>
        /// AccessTools.Field looks up each name, public or not, on the given type and yields null
        /// if no such field exists. A null entry here makes every helper that uses it silently skip
        /// its write or return its default.
        /// </summary>
        private static readonly FieldInfo EnvironmentSetupDoneField = AccessTools.Field(typeof(EnvironmentDirector), "SetupDone");
        private static readonly FieldInfo EnvironmentMainCameraField = AccessTools.Field(typeof(EnvironmentDirector), "MainCamera");
        private static readonly FieldInfo EnvironmentAmbientColorField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColor");
        private static readonly FieldInfo EnvironmentAmbientColorNewField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorNew");
        private static readonly FieldInfo EnvironmentAmbientColorPreviousField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorPrevious");
        private static readonly FieldInfo EnvironmentAmbientColorAdaptationField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorAdaptation");
        private static readonly FieldInfo EnvironmentAmbientColorAdaptationNewField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorAdaptationNew");
        private static readonly FieldInfo EnvironmentAmbientColorAdaptationPreviousField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorAdaptationPrevious");
        private static readonly FieldInfo EnvironmentDarkAdaptationLerpField = AccessTools.Field(typeof(EnvironmentDirector), "DarkAdaptationLerp");
        private static readonly FieldInfo EnvironmentFogColorField = AccessTools.Field(typeof(EnvironmentDirector), "FogColor");
        private static readonly FieldInfo EnvironmentFogColorNewField = AccessTools.Field(typeof(EnvironmentDirector), "FogColorNew");
        private static readonly FieldInfo EnvironmentFogColorPreviousField = AccessTools.Field(typeof(EnvironmentDirector), "FogColorPrevious");
        private static readonly FieldInfo EnvironmentFogStartDistanceField = AccessTools.Field(typeof(EnvironmentDirector), "FogStartDistance");
        private static readonly FieldInfo EnvironmentFogStartDistanceNewField = AccessTools.Field(typeof(EnvironmentDirector), "FogStartDistanceNew");
        private static readonly FieldInfo EnvironmentFogStartDistancePreviousField = AccessTools.Field(typeof(EnvironmentDirector), "FogStartDistancePrevious");
        private static readonly FieldInfo EnvironmentFogEndDistanceField = AccessTools.Field(typeof(EnvironmentDirector), "FogEndDistance");
        private static readonly FieldInfo EnvironmentFogEndDistanceNewField = AccessTools.Field(typeof(EnvironmentDirector), "FogEndDistanceNew");
        private static readonly FieldInfo EnvironmentFogEndDistancePreviousField = AccessTools.Field(typeof(EnvironmentDirector), "FogEndDistancePrevious");
        private static readonly FieldInfo LevelGeneratorAllPlayersReadyField = AccessTools.Field(typeof(LevelGenerator), "AllPlayersReady");
        private static readonly FieldInfo LevelGeneratorEnemyReadyField = AccessTools.Field(typeof(LevelGenerator), "EnemyReady");
        private static readonly FieldInfo LevelGeneratorModulesSpawnedField = AccessTools.Field(typeof(LevelGenerator), "ModulesSpawned");
        /// <summary>
        /// This lower-case field is read and written as an int counter through
        /// SetPlayerSpawnedCount and GetPlayerSpawnedCount. GetInt reports 0 if the stored value is
        /// not a boxed int.
        /// </summary>
        private static readonly FieldInfo LevelGeneratorPlayerSpawnedField = AccessTools.Field(typeof(LevelGenerator), "playerSpawned");
        private static readonly FieldInfo RunManagerLevelPreviousField = AccessTools.Field(typeof(RunManager), "levelPrevious");
        private static readonly FieldInfo PlayerControllerInputDisableTimerField = AccessTools.Field(typeof(PlayerController), "InputDisableTimer");
        private static readonly FieldInfo PlayerAvatarIsDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo PlayerAvatarDeadSetField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo ValuableDirectorSetupCompleteField = AccessTools.Field(typeof(ValuableDirector), "setupComplete");
        private static readonly FieldInfo ValuableDirectorValuablesSpawnedField = AccessTools.Field(typeof(ValuableDirector), "valuablesSpawned");
        /// <summary>
        /// ResetRoundExtraction writes a boxed int 0 into this field and the next, and reads the
        /// list field as List&lt;GameObject&gt;. These fields must hold those types, or the write
        /// or read will not take effect.
        /// </summary>
        private static readonly FieldInfo RoundDirectorExtractionPointsField = AccessTools.Field(typeof(RoundDirector), "extractionPoints");
        private static readonly FieldInfo RoundDirectorExtractionPointsCompletedField = AccessTools.Field(typeof(RoundDirector), "extractionPointsCompleted");
        private static readonly FieldInfo RoundDirectorExtractionPointListField = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo LoadingUiLevelAnimationCompletedField = AccessTools.Field(typeof(LoadingUI), "levelAnimationCompleted");
        private static readonly FieldInfo LevelPointInStartRoomField = AccessTools.Field(typeof(LevelPoint), "inStartRoom");
        private static readonly FieldInfo PlayerAvatarSteamIdField = AccessTools.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo PlayerAvatarIsLocalField = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        private static readonly FieldInfo ItemAttributesInstanceNameField = AccessTools.Field(typeof(ItemAttributes), "instanceName");
        private static readonly FieldInfo ItemAttributesHasIconField = AccessTools.Field(typeof(ItemAttributes), "hasIcon");
        /// <summary>
        /// SetItemBatteryLifeInt writes this field as an int. The gun field below is read as an
        /// ItemBattery reference, so callers can chain GetGunBattery and SetItemBatteryLifeInt.
        /// </summary>
        private static readonly FieldInfo ItemBatteryLifeIntField = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
        private static readonly FieldInfo ItemGunBatteryField = AccessTools.Field(typeof(ItemGun), "itemBattery");
        private static readonly FieldInfo ModuleSetupDoneField = AccessTools.Field(typeof(Module), "SetupDone");
        private static readonly FieldInfo ModuleStartRoomField = AccessTools.Field(typeof(Module), "StartRoom");
        private static readonly FieldInfo ModuleGridXField = AccessTools.Field(typeof(Module), "GridX");
        private static readonly FieldInfo ModuleGridYField = AccessTools.Field(typeof(Module), "GridY");
        /// <summary>
        /// Both method lookups yield null when the name is not found. CreateDelegate then returns
        /// null, and GenerateDone and ConfigureStartRoomModule check for that before calling.
        /// </summary>
        private static readonly MethodInfo ModuleSetAllChecklistMethod = AccessTools.Method(typeof(Module), "SetAllChecklist");
        /// <summary>
        /// The explicit parameter list selects the GenerateDone overload taking a
        /// PhotonMessageInfo, matching the delegate signature declared at the bottom of the class.
        /// </summary>
        private static readonly MethodInfo LevelGeneratorGenerateDoneMethod = AccessTools.Method(typeof(LevelGenerator), "GenerateDone", new[] { typeof(PhotonMessageInfo) });
        private static readonly ModuleSetAllChecklistDelegate ModuleSetAllChecklistCall = CreateDelegate<ModuleSetAllChecklistDelegate>(ModuleSetAllChecklistMethod);
        private static readonly LevelGeneratorGenerateDoneDelegate LevelGeneratorGenerateDoneCall = CreateDelegate<LevelGeneratorGenerateDoneDelegate>(LevelGeneratorGenerateDoneMethod);

        /// <summary>
        /// Writes each value into the current, New and Previous copies at once so all three agree.
        /// Setting only the current field would leave the other two copies holding the level's
        /// earlier fog values.
        /// </summary>
        public static void SetEnvironmentFog(EnvironmentDirector director, Color color, float startDistance, float endDistance)
        {
            SetField(EnvironmentFogColorField, director, color);
            SetField(EnvironmentFogColorNewField, director, color);
            SetField(EnvironmentFogColorPreviousField, director, color);
            SetField(EnvironmentFogStartDistanceField, director, startDistance);
            SetField(EnvironmentFogStartDistanceNewField, director, startDistance);
            SetField(EnvironmentFogStartDistancePreviousField, director, startDistance);
            SetField(EnvironmentFogEndDistanceField, director, endDistance);
            SetField(EnvironmentFogEndDistanceNewField, director, endDistance);
            SetField(EnvironmentFogEndDistancePreviousField, director, endDistance);
        }

        /// <summary>
        /// Same three-copy write as SetEnvironmentFog, applied separately to the ambient color and
        /// to the adaptation color.
        /// </summary>
        public static void SetEnvironmentAmbient(EnvironmentDirector director, Color ambient, Color adaptation)
        {
            SetField(EnvironmentAmbientColorField, director, ambient);
            SetField(EnvironmentAmbientColorNewField, director, ambient);
            SetField(EnvironmentAmbientColorPreviousField, director, ambient);
            SetField(EnvironmentAmbientColorAdaptationField, director, adaptation);
            SetField(EnvironmentAmbientColorAdaptationNewField, director, adaptation);
            SetField(EnvironmentAmbientColorAdaptationPreviousField, director, adaptation);
        }

        public static void SetEnvironmentDarkAdaptation(EnvironmentDirector director, float value)
        {
            SetField(EnvironmentDarkAdaptationLerpField, director, value);
        }

        /// <summary>
        /// Returns null when the field was not found, the director is null, or the stored object is
        /// not a Camera.
        /// </summary>
        public static Camera GetEnvironmentMainCamera(EnvironmentDirector director)
        {
            return Get<Camera>(EnvironmentMainCameraField, director);
        }

        public static void SetEnvironmentMainCamera(EnvironmentDirector director, Camera camera)
        {
            SetField(EnvironmentMainCameraField, director, camera);
        }

        public static void SetEnvironmentSetupDone(EnvironmentDirector director, bool value)
        {
            SetField(EnvironmentSetupDoneField, director, value);
        }

        public static void SetAllPlayersReady(LevelGenerator generator, bool value)
        {
            SetField(LevelGeneratorAllPlayersReadyField, generator, value);
        }

        public static bool GetAllPlayersReady(LevelGenerator generator)
        {
            return GetBool(LevelGeneratorAllPlayersReadyField, generator);
        }

        public static void SetEnemyReady(LevelGenerator generator, bool value)
        {
            SetField(LevelGeneratorEnemyReadyField, generator, value);
        }

        public static void SetModulesSpawned(LevelGenerator generator, int value)
        {
            SetField(LevelGeneratorModulesSpawnedField, generator, value);
        }

        public static void SetPlayerSpawnedCount(LevelGenerator generator, int value)
        {
            SetField(LevelGeneratorPlayerSpawnedField, generator, value);
        }

        public static int GetPlayerSpawnedCount(LevelGenerator generator)
        {
            return GetInt(LevelGeneratorPlayerSpawnedField, generator);
        }

        public static void SetLevelPrevious(RunManager manager, Level level)
        {
            SetField(RunManagerLevelPreviousField, manager, level);
        }

        public static float GetInputDisableTimer(PlayerController controller)
        {
            return GetFloat(PlayerControllerInputDisableTimerField, controller);
        }

        public static bool GetIsDisabled(PlayerAvatar avatar)
        {
            return GetBool(PlayerAvatarIsDisabledField, avatar);
        }

        public static bool GetDeadSet(PlayerAvatar avatar)
        {
            return GetBool(PlayerAvatarDeadSetField, avatar);
        }

        public static void SetValuableSetupComplete(ValuableDirector director, bool value)
        {
            SetField(ValuableDirectorSetupCompleteField, director, value);
        }

        public static void SetValuableValuablesSpawned(ValuableDirector director, bool value)
        {
            SetField(ValuableDirectorValuablesSpawnedField, director, value);
        }

        /// <summary>
        /// Zeroes both extraction counters and empties the existing list in place rather than
        /// replacing it. The null-conditional skips Clear when the list field is missing or
        /// currently holds null.
        /// </summary>
        public static void ResetRoundExtraction(RoundDirector director)
        {
            SetField(RoundDirectorExtractionPointsField, director, 0);
            SetField(RoundDirectorExtractionPointsCompletedField, director, 0);
            Get<List<GameObject>>(RoundDirectorExtractionPointListField, director)?.Clear();
        }

        public static bool GetLevelAnimationCompleted(LoadingUI ui)
        {
            return GetBool(LoadingUiLevelAnimationCompletedField, ui);
        }

        /// <summary>
        /// Runs the module's own SetAllChecklist first, skipped when that method was not found. It
        /// then marks the module as set up and as the start room, and stores its grid coordinates,
        /// so the module reads as a finished start room without the generator placing it.
        /// </summary>
        public static void ConfigureStartRoomModule(Module module, int gridX, int gridY)
        {
            ModuleSetAllChecklistCall?.Invoke(module);
            SetField(ModuleSetupDoneField, module, true);
            SetField(ModuleStartRoomField, module, true);
            SetField(ModuleGridXField, module, gridX);
            SetField(ModuleGridYField, module, gridY);
        }

        public static void MarkLevelPointInStartRoom(LevelPoint point, bool value)
        {
            SetField(LevelPointInStartRoomField, point, value);
        }

        public static bool GetIsLocal(PlayerAvatar avatar)
        {
            return GetBool(PlayerAvatarIsLocalField, avatar);
        }

        /// <summary>
        /// Unlike Get&lt;T&gt;, this returns string.Empty instead of null when the field is
        /// missing, the avatar is null, or the value is not a string, so callers can compare or
        /// concatenate the result directly.
        /// </summary>
        public static string GetSteamId(PlayerAvatar avatar)
        {
            if (PlayerAvatarSteamIdField == null || avatar == null)
            {
                return string.Empty;
            }

            return PlayerAvatarSteamIdField.GetValue(avatar) as string ?? string.Empty;
        }

        /// <summary>
        /// Same empty-string fallback as GetSteamId, applied to the item's instance name.
        /// </summary>
        public static string GetItemInstanceName(ItemAttributes attributes)
        {
            if (ItemAttributesInstanceNameField == null || attributes == null)
            {
                return string.Empty;
            }

            return ItemAttributesInstanceNameField.GetValue(attributes) as string ?? string.Empty;
        }

        public static bool GetItemHasIcon(ItemAttributes attributes)
        {
            return GetBool(ItemAttributesHasIconField, attributes);
        }

        public static void SetItemBatteryLifeInt(ItemBattery battery, int value)
        {
            SetField(ItemBatteryLifeIntField, battery, value);
        }

        public static ItemBattery GetGunBattery(ItemGun gun)
        {
            return Get<ItemBattery>(ItemGunBatteryField, gun);
        }

        /// <summary>
        /// Calls the game's GenerateDone on this generator directly through the cached delegate,
        /// not as a network message, passing the default PhotonMessageInfo struct as the info
        /// argument. It returns without doing anything when the method was not found.
        /// </summary>
        public static void GenerateDone(LevelGenerator generator)
        {
            if (LevelGeneratorGenerateDoneCall == null)
            {
                return;
            }

            LevelGeneratorGenerateDoneCall(generator, default(PhotonMessageInfo));
        }

        /// <summary>
        /// The `as T` cast gives null when the stored value has another type, so a type mismatch
        /// looks the same to callers as a missing field or a null instance.
        /// </summary>
        private static T Get<T>(FieldInfo field, object instance) where T : class
        {
            if (field == null || instance == null)
            {
                return null;
            }

            return field.GetValue(instance) as T;
        }

        /// <summary>
        /// Null or non-bool values fall through the type test and yield false, so false can mean
        /// either "really false" or "unreadable".
        /// </summary>
        private static bool GetBool(FieldInfo field, object instance)
        {
            if (field == null || instance == null)
            {
                return false;
            }

            object value = field.GetValue(instance);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Same pattern as GetBool: any value that is not a boxed int reads as 0.
        /// </summary>
        private static int GetInt(FieldInfo field, object instance)
        {
            if (field == null || instance == null)
            {
                return 0;
            }

            object value = field.GetValue(instance);
            return value is int ? (int)value : 0;
        }

        /// <summary>
        /// Any value that is not a boxed float reads as 0f, including a missing field or a null
        /// controller.
        /// </summary>
        private static float GetFloat(FieldInfo field, object instance)
        {
            if (field == null || instance == null)
            {
                return 0f;
            }

            object value = field.GetValue(instance);
            return value is float ? (float)value : 0f;
        }

        /// <summary>
        /// Skips the write when the field lookup failed or the instance is null. FieldInfo.SetValue
        /// still throws if the boxed value cannot be assigned to the field's type.
        /// </summary>
        private static void SetField(FieldInfo field, object instance, object value)
        {
            if (field == null || instance == null)
            {
                return;
            }

            field.SetValue(instance, value);
        }

        /// <summary>
        /// With a null instance and virtualCall true, AccessTools.MethodDelegate builds an
        /// open-instance delegate whose first argument is the target object. That is why both
        /// delegate types below take the instance as their first parameter.
        /// </summary>
        private static TDelegate CreateDelegate<TDelegate>(MethodInfo method) where TDelegate : System.Delegate
        {
            if (method == null)
            {
                return null;
            }

            return AccessTools.MethodDelegate<TDelegate>(method, null, true);
        }

        /// <summary>
        /// Each signature mirrors its target method with the instance prepended; a mismatch would
        /// make delegate creation fail when the class is first used.
        /// </summary>
        private delegate void LevelGeneratorGenerateDoneDelegate(LevelGenerator instance, PhotonMessageInfo info);
        private delegate void ModuleSetAllChecklistDelegate(Module module);

    }
}
