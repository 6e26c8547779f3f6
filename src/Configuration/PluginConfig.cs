/*
 * Declares the plugin's settings as static config entries and binds each one, in the General,
 * Float and Debug sections, to the given config file. The file supplies a saved value, or else the
 * default given here. Init has to run once before any entry is read, because until then every
 * field is null and reading its Value throws.
 */
using BepInEx.Configuration;

namespace ZeroGravityExtraction.Configuration;

public enum LoggingLevelEnum
{
    Off,
    Info,
    Verbose,
}

internal static class PluginConfig
{
    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<bool> VanillaPlus = null!;
    public static ConfigEntry<bool> NonHostButton = null!;
    public static ConfigEntry<bool> FloatPlayers = null!;
    public static ConfigEntry<bool> FloatEnemies = null!;
    public static ConfigEntry<bool> FloatValuables = null!;
    public static ConfigEntry<bool> FloatCosmeticBoxes = null!;
    public static ConfigEntry<bool> FloatWeapons = null!;
    public static ConfigEntry<bool> FloatItems = null!;
    public static ConfigEntry<LoggingLevelEnum> LoggingLevel = null!;

    public static void Init(ConfigFile config)
    {
        // Section and key together name each setting in the file, so renaming either one leaves
        // the saved value unread and the default takes over.
        Enabled = config.Bind("General", "Enabled", true, "Turns the extraction pads' zero gravity on or off.");
        VanillaPlus = config.Bind("General", "VanillaPlus", false, "Pads float only while a zero-gravity drone holds their anchor, instead of by a button on the pad.");
        NonHostButton = config.Bind("General", "NonHostButton", true, "A dead player's head poking a pad's button toggles it too.");
        FloatPlayers = config.Bind("Float", "FloatPlayers", true, "Players float on a zero-gravity pad.");
        FloatEnemies = config.Bind("Float", "FloatEnemies", true, "Enemies float on a zero-gravity pad.");
        FloatValuables = config.Bind("Float", "FloatValuables", true, "Valuables float on a zero-gravity pad.");
        FloatCosmeticBoxes = config.Bind("Float", "FloatCosmeticBoxes", true, "Cosmetic boxes that the round counts float on a zero-gravity pad.");
        FloatWeapons = config.Bind("Float", "FloatWeapons", true, "Weapons float on a zero-gravity pad.");
        FloatItems = config.Bind("Float", "FloatItems", true, "Other items float on a zero-gravity pad.");
        // An enum setting is saved by its name, so the file holds Off, Info or Verbose rather than
        // a number.
        LoggingLevel = config.Bind("Debug", "LoggingLevel", LoggingLevelEnum.Info, "How much the plugin writes to the log: Off, Info or Verbose.");
    }
}
