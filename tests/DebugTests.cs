/*
 * Drives the plug-in's development hotkeys by pressing keyboard controls and reads the results
 * back from the captured log, the active scenes, the menu and culler state and the shaders of
 * materials. Each test first calls Host.Start, which unpatches, writes a fresh config and swaps in
 * a new log. Count therefore sees only what was written since the latest start. Tests that read
 * Plugin.ShaderFixHost's shader tables load "MainMenu" before pressing keys, so the tables are
 * already filled when the keys fire. F2 and F3 run against the game objects that SetUpGame
 * creates.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using VRShaderFix.utils;
using Xunit;

namespace VRShaderFix.Tests
{
    public class DebugTests
    {
        /// <summary>
        /// InputSystem.Press matches this path against each enabled action's binding, ignoring
        /// case, so a key fires only the actions the plug-in has enabled.
        /// </summary>
        private static void Press(string key) => InputSystem.Press($"<Keyboard>/{key}");

        /// <summary>
        /// Regex.Escape makes the parentheses and newlines in the expected texts match literally,
        /// and the count covers every non-overlapping occurrence.
        /// </summary>
        private static int Count(string text) => Regex.Matches(Host.Log.ToString(), Regex.Escape(text)).Count;

        [Fact]
        public void Hotkeys_F1FixesAndF5ReloadsTheBundle_NoKeyWithoutDebug()
        {
            // With development features off, none of the six keys may do anything.
            AssetBundle game = Host.Start(debug: false);
            SceneManager.LoadScene("MainMenu");
            Material late = new Material(game.LoadAsset<Shader>("HDRP/Lit"));
            // The log length is recorded before the presses; the assertion that it is unchanged
            // shows that no key wrote even one character.
            int logged = Host.Log.ToString().Length;
            foreach (string key in new[] { "f1", "f2", "f3", "f4", "f5", "f6" })
                Press(key);
            Assert.Equal(logged, Host.Log.ToString().Length);
            // Because F1 did nothing, the material made after start-up keeps the game's own
            // HDRP/Lit.
            Assert.Same(game.LoadAsset<Shader>("HDRP/Lit"), late.shader);

            // A second start with development features on replaces the log, the config and the
            // plug-in.
            game = Host.Start(debug: true);
            SceneManager.LoadScene("MainMenu");
            ShaderFix host = Plugin.ShaderFixHost;
            late = new Material(game.LoadAsset<Shader>("HDRP/Lit"));
            Press("f1");
            Assert.Same(host.CustomShaders["HDRP/Lit"], late.shader);

            Shader triplanar = host.VRTriplaner;
            // F5 reloads the VR bundle. The triplanar shader must then be a new object, registered
            // both under its asset name and under its shader name.
            Press("f5");
            Assert.NotSame(triplanar, host.VRTriplaner);
            Assert.Same(host.VRTriplaner, host.LoadedShaders["VRHDRPLitTriplan"]);
            Assert.Same(host.VRTriplaner, host.CustomShaders["VR/HDRP Lit Triplanar"]);
            // The test expects the most recently found bundle to yield no assets after the reload.
            Assert.Empty(Resources.FindObjectsOfTypeAll<AssetBundle>().Last().LoadAllAssets<Object>());
        }

        [Fact]
        public void KeywordChecker_F6_LogsEachMismatchOncePerScan()
        {
            AssetBundle game = Host.Start(debug: true);
            Material rock = game.LoadAsset<Material>("Rock");
            // The null slot checks that a scan gets past an empty material entry. The second
            // renderer reuses Rock under a different renderer name.
            new GameObject("Rocks").AddComponent<Renderer>().sharedMaterials = new[] { rock, game.LoadAsset<Material>("Sky"), null };
            new GameObject("More Rocks").AddComponent<Renderer>().sharedMaterials = new[] { rock };
            SceneManager.LoadScene("MainMenu");
            Material clean = new Material(Plugin.ShaderFixHost.LoadedShaders["HDRP/Lit"]) { name = "Clean" };
            new GameObject("Clean Rocks").AddComponent<Renderer>().sharedMaterials = new[] { clean };

            Press("f6");
            Press("f6");
            // A direct call with an empty table must log only the empty-table line. The counts of
            // 2 below therefore come from the two F6 scans alone.
            MaterialKeywordCheckerUtil.CheckAllRenderers(new System.Collections.Generic.Dictionary<string, Shader>());

            // One line per scan: two presses give two reports. "More Rocks" lines do not match,
            // because the text begins "Renderer: Rocks".
            Assert.Equal(2, Count("Keyword set does not match exactly\nRenderer: Rocks\nMaterial: Rock"));
            Assert.Equal(2, Count("Shader not found in LoadedShaders\nRenderer: Rocks\nMaterial: Sky"));
            // A material built on the loaded HDRP/Lit shader must pass the check silently.
            Assert.Equal(0, Count("Material: Clean"));
            Assert.Equal(1, Count("LoadedShaders dictionary is empty."));
        }

        private static (StartOfRound Round, QuickMenuManager Menu) SetUpGame()
        {
            StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.levels = Enumerable.Range(0, 20).Select(i => new SelectableLevel { PlanetName = $"Moon {i}" }).ToArray();
            round.ChangeLevel(0);
            round.occlusionCuller = new GameObject("Culler").AddComponent<AdjacentRoomCullingModified>();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            new GameObject("PreInit").AddComponent<PreInitSceneScript>();
            new GameObject("MenuManager").AddComponent<MenuManager>();
            new GameObject("Lever").AddComponent<StartMatchLever>();
            QuickMenuManager menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            // The menu starts open so that the first step's closing of it can be seen.
            menu.isMenuOpen = true;
            SceneManager.LoadScene("InitSceneLaunchOptions");
            return (round, menu);
        }

        [Fact]
        public void F2_StepsThroughMenuLaunchHostLevelStartAndLeave()
        {
            Host.Start(debug: true);
            (StartOfRound round, QuickMenuManager menu) = SetUpGame();

            Press("f2");
            Assert.False(menu.isMenuOpen);
            Assert.False(round.occlusionCuller.enabled);
            // The first step changes no scene; only the later steps move through launch, menu and
            // hosting.
            Assert.Equal("InitSceneLaunchOptions", SceneManager.GetActiveScene().name);
            Press("f2");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Press("f2");
            Assert.Equal("SampleSceneRelay", SceneManager.GetActiveScene().name);
            Press("f2");
            int moon = round.currentLevelID;
            // The fourth step picks a level other than 0, the level SetUpGame started on.
            Assert.NotEqual(0, moon);
            Press("f2");
            // Starting the game loads the planet scene additively, so it sits at index 1 beside
            // the relay scene.
            Assert.Equal($"Moon {moon}", SceneManager.GetSceneAt(1).name);
            Press("f2");
            // Leaving writes a report row: a '║' border, seven spaces, then "Moon {id}: {id}". The
            // row appears once, and the game returns to MainMenu.
            Assert.Equal(1, Count($"║{new string(' ', 7)}Moon {moon}: {moon}"));
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Press("f2");
            Press("f2");
            // Two more steps from the menu end on the level that follows the one used before.
            Assert.Equal(moon + 1, round.currentLevelID);
        }

        [Fact]
        public void F3AndF4_CloseTheMenuStartAClientAndFinishTheLevel()
        {
            AssetBundle game = Host.Start(debug: true);
            (StartOfRound round, QuickMenuManager menu) = SetUpGame();

            Press("f3");
            Assert.False(menu.isMenuOpen);
            Assert.True(round.occlusionCuller.enabled);
            Press("f3");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Press("f3");
            // The third F3 press starts a client, which only logs its call.
            Assert.Equal(1, Count("MenuManager.StartAClient"));

            Material late = new Material(game.LoadAsset<Shader>("HDRP/Lit"));
            Press("f4");
            // Host.Start leaves patches on by default. F4, finishing the level, must re-run the
            // fix so the late material moves to the VR HDRP/Lit.
            Assert.Same(Plugin.ShaderFixHost.CustomShaders["HDRP/Lit"], late.shader);
        }

        [Fact]
        public void LogMissingShaders_ListsEveryRecordedNameInDebugOnly()
        {
            foreach (bool debug in new[] { true, false })
            {
                // Each start clears MissingShaders, so the false run sees only the names it
                // records itself.
                Host.Start(debug: debug);
                SceneManager.LoadScene("MainMenu");
                Plugin.ShaderFixHost.ResolveShader("Custom/NoSuchShader");
                // This name resolves to HDRP/Lit by closest name (see PluginTests), yet it is
                // still recorded as missing.
                Plugin.ShaderFixHost.ResolveShader("HDRP/LitTessellation");

                // The log shows the names only when development features are on.
                ShaderFix.LogMissingShaders();

                Assert.Equal(debug ? 1 : 0, Count("Missing VR Variant for Shader: Custom/NoSuchShader"));
                Assert.Equal(debug ? 1 : 0, Count("Missing VR Variant for Shader: HDRP/LitTessellation"));
            }
        }

        [Fact]
        public void CompareMaterials_LogsEveryDifferenceAndANullMaterial()
        {
            Host.Start();
            Shader lit = new Shader("Lit")
            {
                Properties = { ("_Smoothness", ShaderPropertyType.Float), ("_BaseColor", ShaderPropertyType.Color), ("_Mask", ShaderPropertyType.Vector), ("_Map", ShaderPropertyType.Texture), ("_Detail", ShaderPropertyType.Texture) },
                Tags = { ["RenderType"] = "Opaque" }
            };
            Texture stone = new Texture { name = "Stone" };
            Material a = new Material(lit) { name = "A", enableInstancing = true };
            a.EnableKeyword("_NORMALMAP");
            a.SetFloat("_Smoothness", 0.5f);
            a.SetColor("_BaseColor", new Color(1, 0, 0, 1));
            a.SetVector("_Mask", new Vector4(1, 0, 0, 0));
            a.SetTexture("_Map", stone);
            a.SetTextureScale("_Map", new Vector2(2, 2));
            a.SetTexture("_Detail", stone);
            Material b = new Material(a) { name = "B", shader = new Shader("Lit Transparent") { Tags = { ["RenderType"] = "Transparent" } } };
            b.EnableKeyword("_ALPHATEST_ON");
            // The expected text shows A on queue 2000, against B's 3000.
            b.renderQueue = 3000;
            b.globalIlluminationFlags = MaterialGlobalIlluminationFlags.BakedEmissive;
            b.enableInstancing = false;
            b.SetFloat("_Smoothness", 0.2f);
            b.SetColor("_BaseColor", new Color(0, 1, 0, 1));
            b.SetVector("_Mask", new Vector4(0, 1, 0, 0));
            b.SetTextureScale("_Map", new Vector2(1, 1));
            b.SetTextureOffset("_Map", new Vector2(0.5f, 0));
            // A null texture is printed as "null" in the difference line.
            b.SetTexture("_Detail", null);

            MaterialDiffUtility.CompareMaterials(a, b);
            // A null argument logs one line instead of comparing.
            MaterialDiffUtility.CompareMaterials(a, null);

            foreach (string difference in new[]
            {
                "Shader differs: Lit vs Lit Transparent", "Keyword only in B: _ALPHATEST_ON", "RenderQueue differs: 2000 vs 3000",
                "GI Flags differ: None vs BakedEmissive", "Instancing differs: True vs False", "Tag differs (RenderType): Opaque vs Transparent",
                "Property differs (_Smoothness): 0.5 vs 0.2", "Property differs (_BaseColor)", "Property differs (_Mask)",
                "Texture offset differs (_Map)", "Texture scale differs (_Map)", "Texture differs (_Detail): Stone vs null",
                "One or both materials are null."
            })
            {
                // Every difference appears exactly once, so the null call adds nothing but its own
                // line.
                Assert.Equal(1, Count(difference));
            }
            Assert.Equal(0, Count("Keyword only in A"));
        }
    }
}
