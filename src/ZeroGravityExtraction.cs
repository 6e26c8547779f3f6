/*
 * BepInEx plugin entry point: Awake publishes the static Instance, loads config and applies every
 * Harmony patch in the assembly, while the static log helpers filter messages by the configured
 * logging level.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ZeroGravityExtraction.Configuration;

namespace ZeroGravityExtraction;

[BepInPlugin("Calsatro.ZeroGravityExtraction", "ZeroGravityExtraction", "1.2.2")]
public class ZeroGravityExtraction : BaseUnityPlugin
{
    internal static ZeroGravityExtraction Instance { get; private set; } = null!;
    internal static ManualLogSource Logger => Instance._logger;
    private ManualLogSource _logger => base.Logger;
    internal Harmony? Harmony { get; set; }

    private void Awake()
    {
        Instance = this;
        gameObject.transform.parent = null;
        // Detached and flagged HideAndDontSave so the object is hidden from the hierarchy, not
        // saved to scenes, and not unloaded by UnloadUnusedAssets.
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        PluginConfig.Init(Config);

        Harmony ??= new Harmony(Info.Metadata.GUID);
        Harmony.PatchAll();

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} loaded.");
    }

    internal static void LogInfo(string msg)
    {
        if (PluginConfig.LoggingLevel.Value >= LoggingLevelEnum.Info)
        {
            Logger.LogInfo(msg);
        }
    }

    internal static void LogVerbose(string msg)
    {
        if (PluginConfig.LoggingLevel.Value >= LoggingLevelEnum.Verbose)
        {
            // Verbose messages go out at Debug level.
            Logger.LogDebug(msg);
        }
    }
}
