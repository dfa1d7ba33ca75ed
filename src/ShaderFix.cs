using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VRShaderFix;

/// <summary>
/// Host component that maps game shader names to replacements. CustomShaders is tried first, then
/// AutoDetectedHDRPShaders, then the closest name in either. All lookups ignore case.
/// </summary>
public class ShaderFix : MonoBehaviour
{
    // List of Loaded Shaders
    public Dictionary<string, Shader> CustomShaders = new Dictionary<string, Shader>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so it outlives host instances, but CacheBaseGameShaders only adds or overwrites
    /// entries and never clears them.
    /// </summary>
    private static readonly Dictionary<string,Shader> AutoDetectedHDRPShaders = new Dictionary<string,Shader>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string,Shader> LoadedShaders = new Dictionary<string,Shader>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, and keyed by the requested name. ResolveShader stores Shader.Find's result, which
    /// can be null, so the report names the key.
    /// </summary>
    public static Dictionary<string, Shader> MissingShaders = new Dictionary<string, Shader>(StringComparer.OrdinalIgnoreCase);
    public Shader VRTriplaner;
    
    // Host control over VRShaderFix
    public void StartShaderFix()
    {
        // Both coroutines start in the same frame, and the fix waits two seconds. A long shader
        // list can still be caching one shader per frame when materials are resolved, so early
        // passes may fall back to auto-detected shaders.
        StartCoroutine(CacheBaseGameCustomShaders());
        StartCoroutine(DelayedShaderFix());
        // This runs before the coroutine has cached anything, so it only reports overlaps already
        // present from earlier runs or the bundle load.
        if(Plugin.VRConfig.enableDebug.Value){DebugFindDups();} // Log Duplicates of Similar Named Shaders
    }
    // Records a shader as missing unless it is already known
    public void AddMissingShader(string Name, Shader shader)
    {
        // A name counts as missing only when no custom shader exists for it, and it is recorded
        // once.
        if(!CustomShaders.ContainsKey(Name) && !MissingShaders.ContainsKey(Name)) {
            MissingShaders.Add(Name, shader);
        }
    }

    // Debug for finding duplicates in BaseGameShaders Dictionary
    private void DebugFindDups()
    {
        // An intersection of keys, so each shared name is logged once even across repeated runs.
        var duplicateKeys = CustomShaders.Keys.Intersect(AutoDetectedHDRPShaders.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in duplicateKeys)
        {
            Shader baseGameShader = AutoDetectedHDRPShaders[key];
            Shader customShader = CustomShaders[key];
            Plugin.Logger.LogWarning("--------------^^^^^^--------------");
            Plugin.Logger.LogError(
                $"Duplicate Shader Key: {key}\n" +
                $"  BaseGame InstanceID: {baseGameShader.GetInstanceID()}\n" +
                $"  Custom InstanceID:   {customShader.GetInstanceID()}\n"
            );
        }
    }

    // Timed Coroutines to replace shaders
    private System.Collections.IEnumerator CacheBaseGameCustomShaders()
    {
        // Snapshot taken now. Shaders loaded while this iterates are not seen until the next call.
        Shader[] allShaders = Resources.FindObjectsOfTypeAll<Shader>();

        foreach (Shader shader in allShaders)
        {
            // Yields one frame per shader to spread the scan out. With N shaders the cache fills
            // after about N frames.
            yield return new WaitForEndOfFrame();
            if (shader == null)
                continue;

            string name = shader.name;
            // Only cache if this instance matches the recorded base instance for this name
            if (BaseGameShaders.TryGetValue(shader.GetInstanceID(), out string val) && val == name)
            {
                CustomShaders[name] = shader;
            }
        }
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Delayed so that level objects and materials exist before they are scanned.
    /// </summary>
    private System.Collections.IEnumerator DelayedShaderFix()
    {
        // Wait 2 seconds after host kickoff
        yield return new WaitForSeconds(2f);

        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            // Every loaded material is passed, including shared and asset materials, so the change
            // persists for the whole session.
            VRShaderFix.utils.ShaderFixer.ReplaceShader(material, ResolveShader(material.shader.name));
        }
        // Terrain runs after materials, so terrain templates resolve against the same cache state.
        ReplaceTerrainShaders(Resources.FindObjectsOfTypeAll<Terrain>());
    }
    /// <summary>
    /// Each terrain is skipped and logged when the terrain, template, shader or resolved shader is
    /// null. One bad terrain never stops the loop.
    /// </summary>
    private void ReplaceTerrainShaders(IEnumerable<Terrain> terrains)
    {
        foreach (Terrain terrain in terrains)
        {
            if (terrain == null)
            {
                Plugin.Logger.LogError("Terrain is NULL");
                continue;
            }

            // Clone materialTemplate so the shared material is not modified
            if (terrain.materialTemplate != null)
                terrain.materialTemplate = new Material(terrain.materialTemplate);

            // Read back after cloning, so the edit applies to the per-terrain copy. Each run
            // clones again, even when the template was already cloned.
            Material template = terrain.materialTemplate;
            if (template == null)
            {
                Plugin.Logger.LogError($"Terrain {terrain.name} has NULL materialTemplate");
                continue;
            }

            Shader oldShader = template.shader;
            if (oldShader == null)
            {
                Plugin.Logger.LogError($"Terrain {terrain.name} materialTemplate has NULL shader");
                continue;
            }

            Shader newShader = ResolveShader(oldShader.name);
            if (newShader == null)
            {
                Plugin.Logger.LogError($"ResolveShader FAILED for terrain '{terrain.name}' shader '{oldShader.name}'");
                continue;
            }

            Plugin.Logger.LogInfo(
                $"REPLACE TERRAIN SHADER: {terrain.name} {oldShader.name} → {newShader.name}");

            // Use ShaderFixer to replace both shader and keywords
            VRShaderFix.utils.ShaderFixer.ReplaceShader(template, newShader);

            // Force terrain to update
            // Refreshes terrain data
            terrain.terrainData.RefreshPrototypes();
            // Forces Terrain Flush
            terrain.Flush();

            Plugin.Logger.LogInfo(
                $"DONE: Terrain {terrain.name} shader replaced and marked");
        }
    }
    /// <summary>
    /// Same resolution as ReplaceTerrainShaders but edits the template in place, without cloning.
    /// </summary>
    private void ReplaceTerrainShadersInPlace(IEnumerable<Terrain> terrains)
    { 
        foreach (Terrain terrain in terrains)
        {
            if (terrain == null)
            {
                Plugin.Logger.LogError("Terrain is NULL");
                continue;
            }
            Material template = terrain.materialTemplate;
            if(template == null){continue;}
            Shader shader = template.shader;
            if (shader == null)
                continue;

            Shader newShader = ResolveShader(shader.name);

            if (newShader == null)
            {
                Plugin.Logger.LogError($"ResolveShader FAILED for terrain '{terrain.name}' shader '{shader.name}'");
                continue;
            }
            Plugin.Logger.LogInfo(
                $"REPLACE TERRAIN SHADER: {terrain.name} {shader.name} → {newShader.name}");
            VRShaderFix.utils.ShaderFixer.ReplaceShader(template, newShader);
            terrain.terrainData = terrain.terrainData;
                // Force terrain to update
            // refreshes view option
            terrain.terrainData.RefreshPrototypes();
            // Terrian forced refresh
            terrain.Flush();
            Plugin.Logger.LogInfo(
                $"DONE: Terrain {terrain.name} shader replaced and marked");
        }
    }

    // Used evaluate shader replacement
    public Shader ResolveShader(string shaderName)
    {
        // Custom VR shader (should become our default)
        if (CustomShaders.TryGetValue(shaderName, out var customShader))
        {
            return customShader;
        }

        // Base-game HDRP shader (fallback)
        if (AutoDetectedHDRPShaders.TryGetValue(shaderName, out var BGShader))
        {
            if (Plugin.VRConfig.enableDebug.Value)
            {
                Plugin.Logger.LogWarning($"Game shader used: {BGShader.name} (Auto Detected Shader not guaranteed to work in VR)");
            }
            return BGShader;
        }
        // Recorded before the fuzzy fallback runs, so a name that later resolves by similarity is
        // still listed as missing.
        if(!MissingShaders.ContainsKey(shaderName)){
            MissingShaders.Add(shaderName, Shader.Find(shaderName));
        }
        return VRShaderFix.utils.ShaderFixer.FindClosestShader(shaderName, CustomShaders) ?? VRShaderFix.utils.ShaderFixer.FindClosestShader(shaderName, AutoDetectedHDRPShaders);
    }
    /// <summary>
    /// Requires both the same name and the same instance ID. A same-named shader from the bundle is
    /// therefore not counted as base game.
    /// </summary>
    public bool IsBaseGameShader(Shader shader)
    {
        // Only exact match to the BaseGameShaders dictionary counts
        if (AutoDetectedHDRPShaders.TryGetValue(shader.name, out var HDRPShader) &&
            HDRPShader.GetInstanceID() == shader.GetInstanceID())
        {
            return true;
        }      
        return false;
    }
    // Used to find missing shaders for VR Patching
    public static void LogMissingShaders()
    {
        if (!Plugin.VRConfig.enableDebug.Value)
            return;
        foreach (var Missing in MissingShaders)
        {
            Plugin.Logger.LogWarning("---------Missing---------");
            Plugin.Logger.LogError($"Missing VR Variant for Shader: {Missing.Key}");
        }
    }
    // Used to safely add our custom shaders to the CustomShaders Dictionary
    public void AddCustomShaderSafe(Shader shader)
    {
        if(!CustomShaders.ContainsKey(shader.name))
        {
            CustomShaders.Add(shader.name, shader);
        }else{
            Plugin.Logger.LogInfo($"{shader.name} wasn't added as already in custom list");
        }
    }

    // Maps instance IDs of base-game shaders to their names
    private Dictionary<int, string> BaseGameShaders = new Dictionary<int, string>();
    private string ShaderPath;
    public HashSet<string> CachedBlacklist { get; set; }
    /// <summary>
    /// Run once per host, before the bundle is loaded, so only game shaders can be cached here.
    /// </summary>
    public void CacheBaseGameShaders()  // aka IDs of Vanilla shaders
    {
        Plugin.Logger.LogInfo("Scanning for base‑game shaders...");
        ShaderPath = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), Application.productName + ".VRShaders");
        if(File.Exists(ShaderPath))
        {
            // Each line must contain a colon. A line without one throws on Splitter[1], and a
            // repeated ID throws on Add. A non-numeric ID parses to 0.
            string[] ShaderLines = File.ReadAllLines(ShaderPath);

            foreach(string ShaderLine in ShaderLines)
            {
                string[] Splitter = ShaderLine.Split(':');
                int.TryParse(Splitter[1], out int result);
                BaseGameShaders.Add(result, Splitter[0]);
            }
        }
        Shader[] shaders = Resources.FindObjectsOfTypeAll<Shader>();
        foreach (Shader shader in shaders)
        {
            if (shader == null)
                continue;

            string name = shader.name;

            // Known base-game shader (by name)
            if (BaseGameShaders.TryGetValue(shader.GetInstanceID(), out string val) && val == name)
            {
                CustomShaders[name] = shader;
            }

            // Auto-detect shaders, skipping hidden ones
            bool looksHidden =
                name.StartsWith("HIDDEN", StringComparison.OrdinalIgnoreCase);

            if (!looksHidden)
            {
                int id = shader.GetInstanceID();
                // Only positive instance IDs are auto-detected. Objects loaded from assets get
                // positive IDs in Unity, while runtime-created ones get negative IDs.
                if (id > 0)
                {
                    if (!AutoDetectedHDRPShaders.TryGetValue(name, out var existing))
                    {
                        // First time seeing this shader name
                        AutoDetectedHDRPShaders[name] = shader;
                        Plugin.Logger.LogInfo($"Cached Auto Detected shader: {name} (ID {id})");
                    }
                    else
                    {
                        // Differentiates between instances of duplicate shaders and keeps the earlier one as default
                        int existingID = existing.GetInstanceID();

                        // Prefer lower positive ID (or any valid ID over invalid/negative)
                        if (existingID <= 0 || id < existingID)
                        {
                            AutoDetectedHDRPShaders[name] = shader;
                            Plugin.Logger.LogInfo($"Updated Auto Detected shader: {name} → lower ID {id} (was {existingID})");
                        }
                    }
                }
            }
        }
        Plugin.Logger.LogInfo($"Captured {AutoDetectedHDRPShaders.Count} Auto Detected shaders.");
    }    

}
