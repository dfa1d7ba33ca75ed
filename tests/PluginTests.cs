/*
 * Checks the plug-in's start-up and fix passes, each test on a fresh host. The tests cover
 * patching as set by the config, loading the VR bundle when the main menu loads, and moving
 * materials and terrain templates onto VR shaders. They also cover the order in which shader names
 * are resolved, the optional list of base-game shaders, and which events run the fix again.
 * Results are read from Plugin.ShaderFixHost, from material and terrain state, and from the log.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace VRShaderFix.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Load_AppliesThePatchesOnlyWhenTheConfigSays()
        {
            // With patches off the plug-in still loads and logs. Host.Start unpatches the GUID
            // first, so the second check sees only the patches of that start.
            Host.Start(patches: false);
            Assert.Contains("[Info:VRShaderFix] Plugin loaded!", Host.Log.ToString());
            Assert.False(Harmony.HasAnyPatches(Host.GUID));

            Host.Start(patches: true);
            Assert.True(Harmony.HasAnyPatches(Host.GUID));
        }

        [Fact]
        public void StartUp_OnMainMenu_RegistersTheBundleAndRunsTheFirstPass()
        {
            AssetBundle game = Host.Start();
            Material rock = game.LoadAsset<Material>("Rock");

            SceneManager.LoadScene("InitSceneLaunchOptions");
            // The launch-options scene does not start the fix, so Rock still uses the game's
            // shader.
            Assert.Same(game.LoadAsset<Shader>("HDRP/Lit"), rock.shader);
            SceneManager.LoadScene("MainMenu");

            ShaderFix host = Plugin.ShaderFixHost;
            // The triplanar shader is named "VR/HDRP Lit Triplanar" but is registered under its
            // asset name "VRHDRPLitTriplan".
            Assert.Equal("VR/HDRP Lit Triplanar", host.VRTriplaner.name);
            Assert.Same(host.VRTriplaner, host.LoadedShaders["VRHDRPLitTriplan"]);
            Assert.Same(host.LoadedShaders["HDRP/Lit"], host.CustomShaders["HDRP/Lit"]);
            Assert.True(Resources.FindObjectsOfTypeAll<ShaderVariantCollection>()[0].isWarmedUp);
            Assert.Same(host.CustomShaders["HDRP/Lit"], rock.shader);
        }

        [Fact]
        public void StartUp_WithoutTheBundle_LogsTheErrorAndStops()
        {
            AssetBundle game = Host.Start();
            string bundle = Path.Combine(Host.PluginFolder, "vrshaders");
            // The bundle is moved aside only while the main menu loads, and restored in finally so
            // that later tests still find it.
            File.Move(bundle, bundle + ".away");
            try
            {
                SceneManager.LoadScene("MainMenu");
            }
            finally
            {
                File.Move(bundle + ".away", bundle);
            }
            // A later scene load must not fix anything either: the custom table stays empty and
            // Rock keeps the game's shader.
            SceneManager.LoadScene("SampleSceneRelay");

            Assert.Contains("[Error:VRShaderFix] vrshaders bundle failed to load", Host.Log.ToString());
            Assert.Empty(Plugin.ShaderFixHost.CustomShaders);
            Assert.Same(game.LoadAsset<Shader>("HDRP/Lit"), game.LoadAsset<Material>("Rock").shader);
        }

        [Fact]
        public void FixPass_KeepsValuesAndFixesTerrainClones_SkippingABadTerrain()
        {
            AssetBundle game = Host.Start(debug: true);
            // A terrain with no template must be logged and skipped without stopping the pass.
            new GameObject("Bare").AddComponent<Terrain>();
            Terrain terrain = new GameObject("Ground").AddComponent<Terrain>();
            terrain.terrainData = new TerrainData();
            Material template = game.LoadAsset<Material>("TerrainTemplate");
            terrain.materialTemplate = template;

            SceneManager.LoadScene("MainMenu");

            ShaderFix host = Plugin.ShaderFixHost;
            Material rock = game.LoadAsset<Material>("Rock");
            Assert.Same(host.CustomShaders["HDRP/Lit"], rock.shader);
            // The shader swap keeps the values Rock had in the game's assets.
            Assert.Equal(0.3f, rock.GetFloat("_Smoothness"));
            Assert.Equal(new Color(0.5f, 0.45f, 0.4f, 1), rock.GetColor("_BaseColor"));
            // Sky has no VR counterpart and keeps the game's HDRP/Unlit.
            Assert.Same(game.LoadAsset<Shader>("HDRP/Unlit"), game.LoadAsset<Material>("Sky").shader);
            // The terrain gets a new template object on the VR TerrainLit, and the game's template
            // object is not the one assigned.
            Assert.NotSame(template, terrain.materialTemplate);
            Assert.Same(host.CustomShaders["HDRP/TerrainLit"], terrain.materialTemplate.shader);
            string log = Host.Log.ToString();
            Assert.Contains("Terrain Bare has NULL materialTemplate", log);
            // With development features on, the log reports HDRP/Lit as a duplicate key.
            Assert.Contains("Duplicate Shader Key: HDRP/Lit", log);
        }

        [Fact]
        public void ResolveShader_TriesCustomThenAutoDetectedThenTheClosestName()
        {
            AssetBundle game = Host.Start();
            new Shader("Runtime/Only");
            SceneManager.LoadScene("MainMenu");
            ShaderFix host = Plugin.ShaderFixHost;

            // Lookup ignores case. HDRP/Unlit, which is not in CustomShaders, comes from the
            // game's loaded shaders. HDRP/LitTessellation falls back to the closest name,
            // HDRP/Lit.
            Assert.Same(host.CustomShaders["HDRP/Lit"], host.ResolveShader("hdrp/lit"));
            Assert.Same(game.LoadAsset<Shader>("HDRP/Unlit"), host.ResolveShader("HDRP/Unlit"));
            Assert.Same(host.CustomShaders["HDRP/Lit"], host.ResolveShader("HDRP/LitTessellation"));
            // Hidden shaders and shaders made at run time are never auto-detected
            Assert.Null(host.ResolveShader("Hidden/Blit"));
            Assert.Null(host.ResolveShader("Runtime/Only"));
            // Recorded in call order: every name without a custom match, including the one solved
            // by closest name.
            Assert.Equal(new[] { "HDRP/LitTessellation", "Hidden/Blit", "Runtime/Only" }, ShaderFix.MissingShaders.Keys);
        }

        [Fact]
        public void BaseGameShaderList_PutsAListedShaderOfTheSameIDIntoCustomShaders()
        {
            AssetBundle game = Host.Start();
            Shader unlit = game.LoadAsset<Shader>("HDRP/Unlit");
            string list = Path.Combine(Host.PluginFolder, Application.productName + ".VRShaders");
            // Each line is "name:instance ID". Only HDRP/Unlit carries the ID of the game's real
            // shader.
            File.WriteAllText(list, $"HDRP/Unlit:{unlit.GetInstanceID()}\nHDRP/TerrainLit:999999\n");
            try
            {
                SceneManager.LoadScene("MainMenu");
            }
            finally
            {
                File.Delete(list);
            }

            ShaderFix host = Plugin.ShaderFixHost;
            // The matching entry puts the game's own shader into CustomShaders. The entry with the
            // wrong ID leaves the bundle's TerrainLit in place.
            Assert.Same(unlit, host.CustomShaders["HDRP/Unlit"]);
            Assert.Same(host.LoadedShaders["HDRP/TerrainLit"], host.CustomShaders["HDRP/TerrainLit"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReRuns_GameEventsFixOnlyWithPatches_SceneLoadsAlways(bool patches)
        {
            AssetBundle game = Host.Start(patches: patches);
            SceneManager.LoadScene("MainMenu");
            Shader gameLit = game.LoadAsset<Shader>("HDRP/Lit");
            Shader vrLit = Plugin.ShaderFixHost.CustomShaders["HDRP/Lit"];

            // First is made before both events and second between them. With patches, each event's
            // fix catches the material made before it.
            Material first = new Material(gameLit);
            new GameObject("RoundManager").AddComponent<RoundManager>().FinishGeneratingNewLevelClientRpc();
            Material second = new Material(gameLit);
            new GameObject("StartOfRound").AddComponent<StartOfRound>().OnShipLandedMiscEvents();
            Assert.Same(patches ? vrLit : gameLit, first.shader);
            Assert.Same(patches ? vrLit : gameLit, second.shader);

            SceneManager.LoadScene("SampleSceneRelay");
            // A scene load runs the fix whether or not patches are on.
            Assert.Same(vrLit, second.shader);
        }
    }
}
