using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using ZeroGravityExtraction.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZeroGravityExtraction.Tests;

// Loads the plugin once per run as the host does, and starts each test on a new sample level.
internal static class Host
{
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "Calsatro.ZeroGravityExtraction.cfg");
    public static readonly string LoadLog, FirstConfig;
    private static readonly StringWriter Output = new();

    static Host()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Console.SetOut(Output);
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<ZeroGravityExtraction>();
        LoadLog = Output.ToString();
        FirstConfig = File.ReadAllText(ConfigPath);
    }

    public static string Log => Output.ToString();

    public static void ClearLog() => Output.GetStringBuilder().Clear();

    // Default settings changed by the given action, then a new level run for one second.
    public static SampleLevel Level(Action? settings = null, int players = 0, bool master = true)
    {
        Engine.LoadLevel();
        foreach (var field in typeof(PluginConfig).GetFields())
            if (field.GetValue(null) is ConfigEntry<bool> entry) entry.Value = field.Name != nameof(PluginConfig.VanillaPlus);
        PluginConfig.LoggingLevel.Value = LoggingLevelEnum.Info;
        settings?.Invoke();
        PhotonNetwork.CurrentRoom = players > 0 ? new Room { PlayerCount = players } : null;
        PhotonNetwork.IsMasterClient = master;
        ClearLog();
        var level = SampleLevel.Build();
        Engine.Run(1f);
        return level;
    }

    public static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();

    // The view ids of each CreateAffectsRPC logged since the log was cleared.
    public static List<HashSet<int>> Pulses() =>
        Regex.Matches(Log, @"RPC CreateAffectsRPC to All via view \d+: \[([\d, ]*)\]")
            .Select(m => m.Groups[1].Value.Split(", ").Select(int.Parse).ToHashSet()).ToList();
}
