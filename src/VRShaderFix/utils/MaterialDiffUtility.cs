/*
 * Compares two Unity materials and logs each difference it finds as a warning through the plugin
 * logger; it returns nothing. CompareMaterials checks for null, then runs the shader, keyword,
 * render-setting, tag and property comparisons in turn. Each comparison is independent and logs
 * only mismatches, so one call can produce many warnings or none. Property comparison walks only
 * the properties declared by the first material's shader and reads the same names from both
 * materials. Textures are compared by reference, and their offset and scale are compared only when
 * both sides have a texture.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VRShaderFix.utils
{
    public static class MaterialDiffUtility
    {
        public static void CompareMaterials(Material a, Material b)
        {
            // Both materials are needed by every comparison below, so a single null stops the
            // whole diff after one warning.
            if (a == null || b == null)
            {
                Plugin.Logger.LogWarning("One or both materials are null.");
                return;
            }

            Plugin.Logger.LogWarning($"Comparing materials: {a.name} vs {b.name}");

            CompareShader(a, b);
            CompareKeywords(a, b);
            CompareRenderSettings(a, b);
            CompareTags(a, b);
            CompareShaderPropertiesRuntime(a, b);
        }

        private static void CompareShader(Material a, Material b)
        {
            // This compares shader object references, so two different shader objects that share a
            // name still count as different.
            if (a.shader != b.shader)
            {
                Plugin.Logger.LogWarning($"Shader differs: {a.shader.name} vs {b.shader.name}");
            }
            
        }

        private static void CompareKeywords(Material a, Material b)
        {
            var aKeywords = a.shaderKeywords;
            var bKeywords = b.shaderKeywords;

            // Each material's keyword list is checked against the other's enabled state, so a
            // keyword present on only one side is reported once. For example, if a has FOG and b
            // has none, only the first loop logs.
            foreach (var kw in aKeywords)
            {
                if (!b.IsKeywordEnabled(kw))
                    Plugin.Logger.LogWarning($"Keyword only in {a.name}: {kw}");
            }

            foreach (var kw in bKeywords)
            {
                if (!a.IsKeywordEnabled(kw))
                    Plugin.Logger.LogWarning($"Keyword only in {b.name}: {kw}");
            }
        }

        private static void CompareRenderSettings(Material a, Material b)
        {
            if (a.renderQueue != b.renderQueue)
                Plugin.Logger.LogWarning($"RenderQueue differs: {a.renderQueue} vs {b.renderQueue}");

            if (a.globalIlluminationFlags != b.globalIlluminationFlags)
                Plugin.Logger.LogWarning($"GI Flags differ: {a.globalIlluminationFlags} vs {b.globalIlluminationFlags}");

            if (a.enableInstancing != b.enableInstancing)
                Plugin.Logger.LogWarning($"Instancing differs: {a.enableInstancing} vs {b.enableInstancing}");
        }

        private static void CompareTags(Material a, Material b)
        {
            // Only these four tags are compared, and passing false means fallback shaders are not
            // searched for a tag value.
            string[] tags = new[] { "RenderType", "Queue", "IgnoreProjector", "ForceNoShadowCasting" };

            foreach (var tag in tags)
            {
                string aTag = a.GetTag(tag, false);
                string bTag = b.GetTag(tag, false);

                if (aTag != bTag)
                    Plugin.Logger.LogWarning($"Tag differs ({tag}): {aTag} vs {bTag}");
            }
        }

        private static void CompareShaderPropertiesRuntime(Material a, Material b)
        {
            // Property names and types come from a's shader alone, so properties that only b's
            // shader declares are never compared.
            Shader shader = a.shader;
            int count = shader.GetPropertyCount();

            for (int i = 0; i < count; i++)
            {
                string prop = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);

                // Types with no case here, such as Int, are skipped without a warning.
                switch (type)
                {
                    case ShaderPropertyType.Color:
                        CompareValue(a, b, prop, a.GetColor(prop), b.GetColor(prop));
                        break;
                    case ShaderPropertyType.Vector:
                        CompareValue(a, b, prop, a.GetVector(prop), b.GetVector(prop));
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        CompareValue(a, b, prop, a.GetFloat(prop), b.GetFloat(prop));
                        break;
                    case ShaderPropertyType.Texture:
                        CompareTexture(a, b, prop);
                        break;
                }
            }
        }

        /// <summary>
        /// Equals is an exact comparison for Color and Vector4, so even tiny float differences are
        /// logged.
        /// </summary>
        private static void CompareValue<T>(Material a, Material b, string prop, T va, T vb)
        {
            if (!va.Equals(vb))
                Plugin.Logger.LogWarning($"Property differs ({prop}): {va} vs {vb}");
        }

        private static void CompareTexture(Material a, Material b, string prop)
        {
            var ta = a.GetTexture(prop);
            var tb = b.GetTexture(prop);

            // This is a reference comparison of the two texture objects, not a comparison of their
            // contents.
            if (ta != tb)
                Plugin.Logger.LogWarning($"Texture differs ({prop}): {NameOrNull(ta)} vs {NameOrNull(tb)}");

            if (ta != null && tb != null)
            {
                var offA = a.GetTextureOffset(prop);
                var offB = b.GetTextureOffset(prop);
                var scaleA = a.GetTextureScale(prop);
                var scaleB = b.GetTextureScale(prop);

                // Vector2 == tolerates very small differences, unlike the exact Equals used in
                // CompareValue.
                if (offA != offB)
                    Plugin.Logger.LogWarning($"Texture offset differs ({prop}): {offA} vs {offB}");
                if (scaleA != scaleB)
                    Plugin.Logger.LogWarning($"Texture scale differs ({prop}): {scaleA} vs {scaleB}");
            }
        }

        /// <summary>
        /// A Unity object converts to false when it is null or destroyed, so a destroyed texture
        /// prints as "null".
        /// </summary>
        private static string NameOrNull(UnityEngine.Object o) => o ? o.name : "null";
    }

}
