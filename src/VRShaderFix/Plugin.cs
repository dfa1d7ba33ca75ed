/*
 * Sets up the shader replacement host. Awake sets up logging, config, F1–F6 hotkeys that are
 * enabled only in debug, optional Harmony patches and a scene-load listener. When the MainMenu
 * scene loads, a persistent object with a ShaderFix component is created, base-game shaders are
 * scanned, and the vrshaders bundle's shaders are registered before the first StartShaderFix run.
 * The listener is then swapped, so every later scene load, plus the two patched game events, runs
 * StartShaderFix again. ShaderFixHost is assigned only on that MainMenu load, so the patch and
 * hotkey callbacks depend on it having happened.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
namespace VRShaderFix;

[HarmonyPatch]
class Patches
{
    /// <summary>
    /// Runs after the game's FinishGeneratingNewLevelClientRpc returns. Each StartShaderFix call
    /// starts a new pair of ShaderFix coroutines, so this and the other triggers can overlap.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    public static void StartVRShaderFixViaPatch()
    {
        Plugin.Logger.LogDebug("VR Shader Fix Applying");
        Plugin.ShaderFixHost.StartShaderFix(); // Main VRShader Kickoff
        Plugin.Logger.LogDebug("VR Shader Fix Applied");
    }
    /// <summary>
    /// Second trigger, after the ship-landed events. Nothing checks whether the first patch already
    /// ran, so both can fire for the same round.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
    public static void StartVRShaderFixViaPatchBackup()
    {
        
        Plugin.Logger.LogDebug("VR Shader Fix Backup Call");
        Plugin.ShaderFixHost.StartShaderFix(); // OnShipLandedMiscEvents will kick off VRShaderFix if no landing occurs
        Plugin.Logger.LogDebug("VR Shader Fix Backup Call End");
    }
}

[BepInPlugin(GUID, NAME, VERSION)]
public class Plugin : BaseUnityPlugin
{
    private const string GUID = "DravoVio.VRShaderFix";
    private const string NAME = "VRShaderFix";
    private const string VERSION = "0.1.0.0";

    /// <summary>
    /// Hides BaseUnityPlugin.Logger with a static property so the static members and the ShaderFix
    /// class can log through Plugin.Logger.
    /// </summary>
    internal static new ManualLogSource Logger { get; private set; } = null!;
    public static Plugin Instance { get; private set; }
    public static ShaderFix ShaderFixHost { get; private set; } = null!;
    internal static VRSFConfig VRConfig { get; private set; } = null!;
    // Hotkey Instantiations
    static InputAction hotkey = null!;
    static InputAction hotkey2 = null!;
    static InputAction hotkey3 = null!;
    static InputAction hotkey4 = null!;
    static InputAction hotkey5 = null!;
    static InputAction hotkey6 = null!;
    /// <summary>
    /// The level index Hotkey2 changes to next. It goes up by one after each leave and is redrawn
    /// at random once it reaches the level count.
    /// </summary>
    static int moonID = 13;

    // Used to kick off the plugin, their are multiple triggers so be aware of that
    private void Awake()
    {
        Logger = base.Logger;
        Instance = this;

        Logger.LogInfo($"Plugin loading");
        VRConfig = new VRSFConfig(base.Config);

        hotkey = new InputAction("RunVRShaderFix", InputActionType.Button, binding: "<Keyboard>/f1");
        hotkey2 = new InputAction("RunVRShaderFix2", InputActionType.Button, binding: "<Keyboard>/f2");
        hotkey3 = new InputAction("RunVRShaderFix3", InputActionType.Button, binding: "<Keyboard>/f3");
        hotkey4 = new InputAction("RunVRShaderFix4", InputActionType.Button, binding: "<Keyboard>/f4");
        hotkey5 = new InputAction("RunVRShaderFix5", InputActionType.Button, binding: "<Keyboard>/f5");
        hotkey6 = new InputAction("RunVRShaderFix6", InputActionType.Button, binding: "<Keyboard>/f6");

        // The lambdas dereference ShaderFixHost when the key is pressed, not when they are
        // subscribed.
        hotkey.performed += ctx => ShaderFixHost.StartShaderFix(); // new shader fix refresh
        hotkey2.performed += ctx => Hotkey2(); // new scene for testing stuff
        hotkey3.performed += ctx => Hotkey3(); // closes menu starts client on main menu
        hotkey4.performed += ctx => Hotkey4(); // Completes Round generation
        hotkey5.performed += ctx => ReloadLoadedShaders(); // Reloads shaders into ShaderFix.LoadedShaders & into ShaderFix.CustomShaders as a fallback
        hotkey6.performed += ctx => VRShaderFix.utils.MaterialKeywordCheckerUtil.CheckAllRenderers(ShaderFixHost.LoadedShaders); // Keyword Checker
        
        // All six stay off unless the development setting is on, as read here in Awake.
        DisableHotkeys(); // Disables the Hotkeys so that they don't activate unless in Debug

        if (VRConfig.enableDebug.Value)
        {
            hotkey.Enable();   // new shader fix refresh            
            hotkey2.Enable(); // Main menu Instant Join | Moon cycler
            hotkey3.Enable(); // Kickoff Init Launch Menu Option
            hotkey4.Enable(); // Completes Round Generation
            hotkey5.Enable(); // Reloads Loaded Shaders
            hotkey6.Enable(); // Runs Keyword checker    
        }

        // Early Initalizer
        SceneManager.sceneLoaded += InitalizeVRShaderFix; // Kicks off the Initalizer when the Main Menu scene loads


        // Read once here. With patches off, only the scene-load listeners and the F1 debug key
        // trigger StartShaderFix.
        if (VRConfig.enableHarmonyPatches.Value)
        {
            var harmony = new HarmonyLib.Harmony(GUID);
            harmony.PatchAll(typeof(VRShaderFix.Patches));
            Logger.LogInfo("Plugin Harmony Patches Applied!");
        }
        Logger.LogInfo("Plugin loaded!");
    }

    // Event subscriber for the Main Menu scene load
    private void InitalizeVRShaderFix(Scene scene, LoadSceneMode mode)
    {
        // Case-insensitive match. Other scenes are ignored until MainMenu loads, and then this
        // handler is removed.
        if(scene.name.Equals("MainMenu", StringComparison.OrdinalIgnoreCase))
        {
            // Host kickoff
            GameObject go = new GameObject("VRShaderFixHost");
            DontDestroyOnLoad(go);
            ShaderFixHost = go.AddComponent<ShaderFix>();
            // Runs before the bundle is loaded, so its FindObjectsOfTypeAll scan sees only shaders
            // already in memory. Base-game entries it puts into CustomShaders keep their names,
            // because AddCustomShaderSafe below skips names already present.
            ShaderFixHost.CacheBaseGameShaders();
            // Asset Bundle Loader
            AssetBundle? Shaders = LoadAssetBundle("vrshaders");
            if (Shaders == null)
            {
                Logger.LogError("vrshaders bundle failed to load");
                return;
            }
            Material[] materials = Shaders.LoadAllAssets<Material>();
            Shader[] shaders = Shaders.LoadAllAssets<Shader>();
            // Looked up by the asset name HDRPShaders. A missing entry is only logged, and loading
            // carries on.
            ShaderVariantCollection svc = Shaders.LoadAsset<ShaderVariantCollection>("HDRPShaders");
            
            // WarmUp compiles the collection's shader variants before their first use.
            if(svc != null){ Logger.LogWarning("Loading SVC"); svc.WarmUp(); Logger.LogWarning("Loaded SVC"); } else{ Logger.LogError("Failed to load SVC for VRShaderFix"); }

            foreach (Material material in materials)
            {
                if (material == null)
                {
                    continue; 
                }
                
                // Exact, case-sensitive name match, unlike the case-insensitive dictionaries.
                if (material.name.Equals("VRHDRPLitTriplan"))
                {
                    ShaderFixHost.VRTriplaner = material.shader;
                }

                Logger.LogInfo("Loaded Material: " + material.name);
                // LoadedShaders is keyed by material name and overwritten on repeats.
                // CustomShaders is keyed by shader name and keeps its first entry.
                ShaderFixHost.LoadedShaders[material.name] = material.shader;
                ShaderFixHost.AddCustomShaderSafe(material.shader);
            }

            if (shaders != null)
            {
                foreach (Shader shader in shaders)
                {
                    if(shader == null) { Logger.LogWarning("A loaded shader was null skipping"); continue; }
                    Logger.LogInfo(shader.name + " has been loaded");
                    // Stand-alone shaders are keyed by their own shader name in LoadedShaders.
                    ShaderFixHost.LoadedShaders.Add(shader.name, shader);
                    ShaderFixHost.AddCustomShaderSafe(shader);
                }
            }
            
            // Unload(false) frees the bundle, so the reload hotkey can load it again, and keeps
            // the loaded shaders alive.
            Shaders.Unload(false);
            // Releases the local references
            materials = null;
            Shaders = null;

            // Kills this hook for being out of use then readd it and listen for when on other scenes
            SceneManager.sceneLoaded -= InitalizeVRShaderFix;
            // From here on, ApplyVRFixOnSceneLoad runs StartShaderFix for every scene load,
            // whatever its name or load mode.
            SceneManager.sceneLoaded += ApplyVRFixOnSceneLoad;

            // Main VRShader Kickoff
            ShaderFixHost.StartShaderFix();
        }
    }
    // The later listener for when other scenes are loaded
    private void ApplyVRFixOnSceneLoad(Scene scene, LoadSceneMode mode)
    {    
            ShaderFixHost.StartShaderFix();
    }


    // Test Commands
    private static string Center(string text, int totalWidth)
    {
        // Splits the spare width with any odd space on the right. Width 26 and a 20-character
        // title give padding 6, so 3 and 3; width 10 and text 5 give 2 left and 3 right.
        int padding = totalWidth - text.Length;
        int padLeft = padding / 2;
        int padRight = padding - padLeft;
        return new string(' ', padLeft) + text + new string(' ', padRight);
    }
    private AssetBundle? LoadAssetBundle(string bundleName)
    {
        // Bundles are read from the plugin DLL's folder. LoadFromFile returns null when the file
        // can't be loaded, which both callers check.
        return AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),bundleName));
    }
    private static void DisableHotkeys()
    {
        hotkey.Disable();
        hotkey2.Disable();
        hotkey3.Disable();
        hotkey4.Disable();
        hotkey5.Disable();
        hotkey6.Disable();
    }
    /// <summary>
    /// Each press does one step, chosen by state: close an open pause menu and flip occlusion
    /// culling, pick the launch option, host from the main menu, change the ship to moonID, start
    /// the round, or leave a moon and log which one it was.
    /// </summary>
    private static void Hotkey2()
    {        
        Logger.LogWarning($"Currently Loaded Scenes Count: {SceneManager.sceneCount}");
        for(int i = 0; i < SceneManager.sceneCount; i++)
        {
            Logger.LogError($"{i}: {SceneManager.GetSceneAt(i).name}");
        }


        QuickMenuManager quickMenu = FindObjectOfType<QuickMenuManager>();

        if (quickMenu && quickMenu.isMenuOpen)
        {
            Logger.LogInfo("Pause Menu Closing");
            quickMenu.CloseQuickMenu();
            Logger.LogInfo("Pause Menu Closed");
            FlipOcclusionCulling();
            return;
        }
        if (SceneManager.GetActiveScene().name.Equals("InitSceneLaunchOptions") || SceneManager.GetActiveScene().name.Equals("LCVR Init Scene"))
        {
            FindObjectOfType<PreInitSceneScript>().ChooseLaunchOption(false); 
            return;
        }
        if (SceneManager.GetActiveScene().name.Equals("MainMenu"))
        {
            FindObjectOfType<MenuManager>().StartHosting();
            return;
        }
        // Trace from the start value 13: if the level count is above 13, the ship changes to level
        // 13; otherwise a random index below the count becomes moonID. Once currentLevelID equals
        // moonID, this branch is skipped and the checks below run.
        if (SceneManager.GetActiveScene().name.Equals("SampleSceneRelay") && StartOfRound.Instance.currentLevelID != moonID)
        {
            System.Random RandomID = new System.Random();
            // Past the last level a random one is picked and becomes moonID, so the next press
            // starts the game.
            int MaxLoop = StartOfRound.Instance.levels.Count();
            if (moonID < MaxLoop)
            {
                StartOfRound.Instance.ChangeLevel(moonID);
                return;
            }
            moonID = RandomID.Next(MaxLoop);
            StartOfRound.Instance.ChangeLevel(moonID);
            return;

        }
        // A scene count of one starts the round through the lever. A higher count leaves the game
        // and advances moonID for the next press.
        if(SceneManager.GetActiveScene().name.Equals("SampleSceneRelay") && SceneManager.sceneCount == 1)
        {
            FindObjectOfType<StartMatchLever>().StartGame();
        }
        else if(SceneManager.GetActiveScene().name.Equals("SampleSceneRelay") && SceneManager.sceneCount > 1)
        {
            FindObjectOfType<QuickMenuManager>().LeaveGameConfirm(); // leaves game
            string title = "Left Planet Name: ID";
            string line = $"{StartOfRound.Instance.currentLevel.PlanetName}: {StartOfRound.Instance.currentLevelID}";
            // Box width is the longer text plus 6, so Center pads at least 3 spaces on each side.
            // A 14-character line with the 20-character title gives width 26.
            int width = Mathf.Max(title.Length, line.Length) + 6;

            string top    = "╔" + new string('═', width) + "╗";
            string row1   = "║" + Center(title, width) + "║";
            string row2   = "║" + Center(line,  width) + "║";
            string bottom = "╚" + new string('═', width) + "╝";

            Logger.LogInfo(top);
            Logger.LogInfo(row1);
            Logger.LogInfo(row2);
            Logger.LogInfo(bottom);
            moonID++;
        }
    }
    /// <summary>
    /// Same first steps as Hotkey2, but from the main menu it joins as a client instead of hosting,
    /// and it leaves occlusion culling alone.
    /// </summary>
    private static void Hotkey3()
    {
        QuickMenuManager quickMenu = FindObjectOfType<QuickMenuManager>();
        if (quickMenu && quickMenu.isMenuOpen)
        {
            Logger.LogInfo("Pause Menu Closing");
            quickMenu.CloseQuickMenu();
            Logger.LogInfo("Pause Menu Closed");
            return;
        }
        if (SceneManager.GetActiveScene().name.Equals("InitSceneLaunchOptions"))
        {
            FindObjectOfType<PreInitSceneScript>().ChooseLaunchOption(false);
            return;
        }
        if (SceneManager.GetActiveScene().name.Equals("MainMenu"))
        {
            FindObjectOfType<MenuManager>().StartAClient();
            return;
        }
    }
    private static void Hotkey4()
    {
        RoundManager.Instance.FinishGeneratingLevel();
    }
    // Pause Menu Helper for Occlusion Culling
    public static void FlipOcclusionCulling()
    {
        // Find the culling component in the scene
        AdjacentRoomCullingModified culler = StartOfRound.Instance.occlusionCuller;
        // Returns early if StartOfRound has no culler assigned. Otherwise it toggles the culler,
        // so two calls restore the original state.
        if (culler == null)
        {
            Logger.LogDebug("Occlusion culler not found.");
            return;
        }

        // Flip its enabled state
        bool oldState = culler.enabled;
        bool newState = !oldState;
        culler.enabled = newState;

        Logger.LogDebug($"Occlusion culling flipped: {oldState} → {newState}");
    }
    // Shader testing / Debugger ugly as fuck however it works
    public static void ReloadLoadedShaders()
    {
        // Opens the same file again, which works because the first load unloaded the bundle.
        AssetBundle? Shaders = Instance.LoadAssetBundle("vrshaders");
            if (Shaders == null)
            {
                Logger.LogError("vrshaders bundle failed to load");
                return;
            }
            Material[] materials = Shaders.LoadAllAssets<Material>();
            Shader[] shaders = Shaders.LoadAllAssets<Shader>();
            foreach (Material material in materials)
            {
                if (material == null)
                {
                    continue; 
                }
                
                if (material.name.Equals("VRHDRPLitTriplan"))
                {
                    ShaderFixHost.VRTriplaner = material.shader;
                }

                Logger.LogInfo("Loaded Material: " + material.name);
                ShaderFixHost.LoadedShaders[material.name] = material.shader;
                // Unlike the first load, material shaders overwrite CustomShaders entries by
                // shader name here, replacing base-game or earlier entries. Stand-alone shaders
                // below still go through AddCustomShaderSafe and are not added to LoadedShaders.
                ShaderFixHost.CustomShaders[material.shader.name] = material.shader;
            }

            if (shaders != null)
            {
                foreach (Shader shader in shaders)
                {
                    if(shader == null) { Logger.LogWarning("A loaded shader was null skipping"); continue; }
                    Logger.LogInfo(shader.name + " has been loaded");
                    ShaderFixHost.AddCustomShaderSafe(shader);
                }
            }
            Shaders.Unload(false);
            Logger.LogInfo($"Loaded Shaders Reloaded!!!!");
            
            // Releases the local references
            materials = null;
            Shaders = null;
    }
}
