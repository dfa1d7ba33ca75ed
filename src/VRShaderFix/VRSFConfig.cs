/*
 * Binds the two boolean BepInEx settings that Plugin reads: EnableHarmonyPatches, on by default,
 * and EnableDevelopmentFeatures, off by default, which gates the debug hotkeys and extra logging.
 */
using BepInEx.Configuration;

namespace VRShaderFix;

internal class VRSFConfig
{
    public readonly ConfigEntry<bool> enableHarmonyPatches;
    public readonly ConfigEntry<bool> enableDebug;

    public VRSFConfig(ConfigFile cfg)
    {
        enableHarmonyPatches = cfg.Bind(
            "HarmonyPatches",
            "EnableHarmonyPatches",
            true,
            "Enable or disable the Harmony Patches"
        );
        enableDebug = cfg.Bind(
            "Development",
            "EnableDevelopmentFeatures",
            false,
            "Enable or disable Dvelopment features \n(Ignore this its for Development Purposes Only nothing useful for Gameplay)"
        );
    }
}
