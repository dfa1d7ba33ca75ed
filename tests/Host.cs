using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in keeps static state (hooks, hosts, scene listeners), so no two tests run at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRShaderFix.Tests
{
    /// <summary>
    /// Plays the loader's and the game's part for a test, as the example does.
    /// </summary>
    internal static class Host
    {
        public const string GUID = "DravoVio.VRShaderFix";
        public static readonly string PluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        public static StringWriter Log;

        // A fresh engine with the game's assets loaded and the plug-in added under the config given
        public static AssetBundle Start(bool debug = false, bool patches = true)
        {
            Application.Quit();
            new Harmony(GUID).UnpatchAll(GUID);
            // A new game process starts with the plug-in's static caches empty
            ((IDictionary)typeof(ShaderFix).GetField("AutoDetectedHDRPShaders", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            ShaderFix.MissingShaders.Clear();
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, GUID + ".cfg"),
                $"[HarmonyPatches]\nEnableHarmonyPatches = {patches}\n\n[Development]\nEnableDevelopmentFeatures = {debug}\n");
            Log = new StringWriter();
            Console.SetOut(Log);
            AssetBundle game = AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "gameassets"));
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return game;
        }
    }
}
