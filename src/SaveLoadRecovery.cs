/*
 * Before a single-player or hosted game is started from the main menu with a save file, clears
 * four RunManager transition flags through reflection and logs a warning if any of them had been
 * set. A nested patch on StatsManager.LoadGame only logs: the file name before loading, the
 * saveFileReady flag afterwards, and any exception, which it passes back unchanged.
 */
using System.Reflection;
using HarmonyLib;

namespace EvnoFen
{
    // Clears RunManager transition flags that can remain set before a save is loaded from the main menu.
    [HarmonyPatch]
    internal static class SaveLoadRecovery
    {
        /// <summary>
        /// AccessTools.Field returns null when a field is not found, so every read and write below
        /// goes through ?. and treats a missing field as false or skips it.
        /// </summary>
        private static readonly FieldInfo RestartingField =
            AccessTools.Field(typeof(RunManager), "restarting");
        private static readonly FieldInfo RestartingDoneField =
            AccessTools.Field(typeof(RunManager), "restartingDone");
        private static readonly FieldInfo WaitToChangeSceneField =
            AccessTools.Field(typeof(RunManager), "waitToChangeScene");
        private static readonly FieldInfo LobbyJoinField =
            AccessTools.Field(typeof(RunManager), "lobbyJoin");
        private static readonly FieldInfo SaveFileReadyField =
            AccessTools.Field(typeof(StatsManager), "saveFileReady");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SemiFunc), "MenuActionSingleplayerGame")]
        private static void BeforeSingleplayerLoad(string saveFileName)
        {
            PrepareMainMenuForLoad(saveFileName);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SemiFunc), "MenuActionHostGame")]
        private static void BeforePrivateGameLoad(string saveFileName)
        {
            PrepareMainMenuForLoad(saveFileName);
        }

        private static void PrepareMainMenuForLoad(string saveFileName)
        {
            var runManager = RunManager.instance;
            // Nothing is touched when there is no save name, when RunManager does not exist yet,
            // or outside the main menu.
            if (string.IsNullOrEmpty(saveFileName) ||
                runManager == null ||
                !SemiFunc.IsMainMenu())
            {
                return;
            }

            // Read before the flags are cleared, so the warning reports the state that was
            // actually present.
            var wasBlocked =
                GetBoolean(RestartingField, runManager) ||
                GetBoolean(RestartingDoneField, runManager) ||
                GetBoolean(WaitToChangeSceneField, runManager) ||
                GetBoolean(LobbyJoinField, runManager);

            RestartingField?.SetValue(runManager, false);
            RestartingDoneField?.SetValue(runManager, false);
            WaitToChangeSceneField?.SetValue(runManager, false);
            LobbyJoinField?.SetValue(runManager, false);

            if (wasBlocked)
            {
                Plugin.Log.LogWarning(
                    $"Cleared stale main-menu transition state before loading save '{saveFileName}'.");
            }
        }

        private static bool GetBoolean(FieldInfo field, object instance)
        {
            // False unless the field exists and holds a boolean true.
            return field?.GetValue(instance) is bool value && value;
        }

        // Diagnostic-only methods. They do not alter save contents.
        [HarmonyPatch(typeof(StatsManager), "LoadGame")]
        private static class LoadGameDiagnostics
        {
            [HarmonyPrefix]
            private static void Prefix(string fileName)
            {
                Plugin.Log.LogInfo($"Loading save data '{fileName}'...");
            }

            [HarmonyPostfix]
            private static void Postfix(StatsManager __instance, string fileName)
            {
                var ready = GetBoolean(SaveFileReadyField, __instance);
                Plugin.Log.LogInfo($"Loaded save data '{fileName}'. Ready={ready}.");
            }

            [HarmonyFinalizer]
            private static System.Exception Finalizer(System.Exception __exception, string fileName)
            {
                if (__exception != null)
                {
                    Plugin.Log.LogError($"Save data load '{fileName}' failed: {__exception}");
                }
                return __exception;
            }
        }
    }
}
