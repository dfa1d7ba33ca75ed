/*
 * Scans every Renderer that Unity has loaded and logs each shared material whose enabled keyword
 * set differs from its shader's default set. CheckAllRenderers first rebuilds the expected sets
 * from the supplied name-to-shader map by creating a throwaway material for each shader. It then
 * clears the duplicate filter and checks each non-null material. Expected sets are looked up by
 * the material's shader name, case-insensitively, so map keys must equal shader names to match. A
 * mismatch with the same shader and keyword combination is logged only once per scan.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace VRShaderFix.utils
{
    public static class MaterialKeywordCheckerUtil
    {
        /// <summary>
        /// Holds one set of expected keywords per map key, with case-insensitive keys, and is
        /// rebuilt from scratch on every scan.
        /// </summary>
        private static Dictionary<string, HashSet<string>> knownShaderKeywords = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores the shader-plus-sorted-keywords keys already reported, which suppresses repeat
        /// warnings within a single scan.
        /// </summary>
        private static HashSet<string> LoggedMismatches = new();

        public static void CheckAllRenderers(Dictionary<string, Shader> LoadedShaders)
        {
            if (LoadedShaders == null || LoadedShaders.Count == 0)
            {
                Plugin.Logger.LogWarning("LoadedShaders dictionary is empty.");
                return;
            }

            RebuildKnownKeywordSets(LoadedShaders);
            LoggedMismatches.Clear(); // reset per scan

            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
            // active scene objects.
            var renderers = Resources.FindObjectsOfTypeAll<Renderer>();

            foreach (var renderer in renderers)
            {
                foreach (var mat in renderer.sharedMaterials)
                {
                    if (mat == null)
                        continue;

                    CheckMaterial(renderer, mat);
                }
            }
        }

        private static void RebuildKnownKeywordSets(Dictionary<string, Shader> LoadedShaders)
        {
            knownShaderKeywords.Clear();

            foreach (var entry in LoadedShaders)
            {
                string name = entry.Key;
                Shader shader = entry.Value;

                if (shader == null)
                    continue;

                // Get canonical keyword set for this shader
                var tempMat = new Material(shader);
                // A new Material holds the shader's default keywords, which serve as the expected
                // set.
                var keywords = new HashSet<string>(tempMat.shaderKeywords);
                // The keywords are already copied into the set, so the deferred destruction of the
                // temporary material does not affect them.
                UnityEngine.Object.Destroy(tempMat);

                knownShaderKeywords[name] = keywords;
            }
        }

        private static void CheckMaterial(Renderer renderer, Material mat)
        {
            string shaderName = mat.shader.name;
            string[] materialKeywords = mat.shaderKeywords;
            var actual = new HashSet<string>(materialKeywords);

            // A shader missing from the map is reported as a mismatch rather than being skipped.
            if (!knownShaderKeywords.TryGetValue(shaderName, out var expected))
            {
                LogMismatch(renderer, mat, shaderName, materialKeywords, "Shader not found in LoadedShaders");
                return;
            }

            if (!SetsMatchExactly(actual, expected))
            {
                LogMismatch(renderer, mat, shaderName, materialKeywords, "Keyword set does not match exactly");
            }
        }

        private static bool SetsMatchExactly(HashSet<string> actual, HashSet<string> expected)
        {
            // Both arguments are sets, so equal counts plus containment prove equality. For
            // example, {A,B} against {A,C} has equal counts, but B is missing from the expected
            // set, so this returns false.
            if (actual.Count != expected.Count)
                return false;

            foreach (var kw in actual)
            {
                if (!expected.Contains(kw))
                    return false;
            }

            return true;
        }

        private static void LogMismatch(Renderer renderer, Material mat, string shaderName, string[] keywords, string reason)
        {
            // Sorting in place makes the key independent of keyword order, so {B,A} and {A,B} on
            // shader S both produce "S_A,B".
            Array.Sort(keywords);
            string key = shaderName + "_" + string.Join(",", keywords);

            // HashSet.Add returns false when the key is already present, and that ends the call
            // without logging.
            if (!LoggedMismatches.Add(key))
                return;

            Plugin.Logger.LogWarning(
                $"\n[Material Keyword Mismatch] {reason}\n" +
                $"Renderer: {renderer.gameObject.name}\n" +
                $"Material: {mat.name}\n" +
                $"Shader: {shaderName}\n" +
                $"Keywords: \n{string.Join("\n", keywords)}\n" +
                $"------------------------------------------------------------------\n"
            );
        }

    }
}
