// The example host: plays the game's and the BepInEx loader's part around the plug-in, then presses
// the keys given as arguments (dotnet run --project example -- f1 f5 f6).
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using VRShaderFix;
using VRShaderFix.utils;

// The game's assets, loaded from a bundle so they get positive instance IDs
AssetBundle game = AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "gameassets"));
// A material the game makes at run time, with a shader that has no asset
new Material(new Shader("HDRP/LitTessellation")) { name = "Rock Runtime" };

Terrain terrain = new GameObject("Terrain").AddComponent<Terrain>();
terrain.materialTemplate = game.LoadAsset<Material>("TerrainTemplate");
terrain.terrainData = new TerrainData();
Renderer renderer = new GameObject("Rocks").AddComponent<Renderer>();
renderer.sharedMaterials = new[] { game.LoadAsset<Material>("Rock"), game.LoadAsset<Material>("Sky") };

// The game's objects that the plug-in reads
new GameObject("RoundManager").AddComponent<RoundManager>();
StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.levels = Enumerable.Range(0, 16).Select(i => new SelectableLevel { PlanetName = $"Moon {i}" }).ToArray();
round.ChangeLevel(0);
round.occlusionCuller = new GameObject("Culler").AddComponent<AdjacentRoomCullingModified>();
new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
new GameObject("PreInit").AddComponent<PreInitSceneScript>();
new GameObject("MenuManager").AddComponent<MenuManager>();
new GameObject("Lever").AddComponent<StartMatchLever>();

// The loader adds the plug-in, then the game loads its scenes and runs a round
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
SceneManager.LoadScene("InitSceneLaunchOptions");
SceneManager.LoadScene("MainMenu");
SceneManager.LoadScene("SampleSceneRelay");
RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
StartOfRound.Instance.OnShipLandedMiscEvents();

foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
{
    Console.WriteLine($"Material {material.name}: {material.shader.name} (ID {material.shader.GetInstanceID()})");
}
Material template = terrain.materialTemplate;
Console.WriteLine($"Terrain template {template.name} (ID {template.GetInstanceID()}): {template.shader.name} (ID {template.shader.GetInstanceID()})");

// The plug-in's reports: the fixed rock against the bundle's VR material, and the missing shaders
MaterialDiffUtility.CompareMaterials(game.LoadAsset<Material>("Rock"), Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "VRHDRPLitTriplan"));
ShaderFix.LogMissingShaders();

foreach (string key in args)
{
    Console.WriteLine($"Pressing {key}");
    InputSystem.Press($"<Keyboard>/{key}");
}
