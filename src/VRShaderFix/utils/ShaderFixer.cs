/*
 * Moves materials onto a replacement shader while carrying over their property values, render
 * queue and some surface settings, then asks HDRP to validate the material. The three variants,
 * ReplaceShader1, ReplaceShader and ReplaceShaderW, share one sequence. Each snapshots properties
 * with CachedMaterialProps under the old shader, assigns the new shader, writes back the values
 * whose names the new shader also declares, restores the render queue, validates, and sets a
 * marker float that each variant checks on entry. ReplaceShaderW also saves blend and surface
 * floats and the original keywords, and fills zero UV mapping masks with a default.
 * FindClosestShader picks a shader from a name map by prefix overlap.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using System.Collections.Generic;

namespace VRShaderFix.utils
{
    public static class ShaderFixer
    {
        /// <summary>
        /// A value above 0.5 in this float tells each replace method that the material has already
        /// been processed.
        /// </summary>
        private const string MarkerProp = "_VRShaderFix";

        /// <summary>
        /// Keeps a per-type, name-keyed snapshot of a material's property values. It must be built
        /// before the shader is swapped, because the property list is read from whichever shader
        /// the material currently uses.
        /// </summary>
        private class CachedMaterialProps
        {
            private readonly Dictionary<string, float> floats = new();
            private readonly Dictionary<string, int> Ints = new();
            private readonly Dictionary<string, Color> colors = new();
            private readonly Dictionary<string, Vector4> vectors = new();
            private readonly Dictionary<string, Texture> textures = new();
            private readonly Dictionary<string, Vector2> offsets = new();
            private readonly Dictionary<string, Vector2> scales = new();

            public CachedMaterialProps(Material mat)
            {
                Shader shader = mat.shader;
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string name = shader.GetPropertyName(i);
                    ShaderPropertyType type = shader.GetPropertyType(i);

                    switch (type)
                    {
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            floats[name] = mat.GetFloat(name);
                            break;
                        case ShaderPropertyType.Color:
                            colors[name] = mat.GetColor(name);
                            break;
                        case ShaderPropertyType.Vector:
                            vectors[name] = mat.GetVector(name);
                            break;
                        case ShaderPropertyType.Texture:
                            var t = mat.GetTexture(name);
                            textures[name] = t;
                            // Offset and scale are recorded only when a texture is present, and
                            // ApplyTo relies on this by reading them only for non-null textures.
                            if (t != null)
                            {
                                offsets[name] = mat.GetTextureOffset(name);
                                scales[name] = mat.GetTextureScale(name);
                            }
                            break;
                        case ShaderPropertyType.Int:
                            Ints[name] = mat.GetInt(name);
                            break;
                        // Any other property type is logged and left out of the snapshot, so its
                        // value is not carried over.
                        default:
                            Plugin.Logger.LogWarning($"Missing PropertyType Support: {type}");
                            break;
                    }
                }
            }

            /// <summary>
            /// The HasProperty checks drop any names the new shader lacks. For example, a float
            /// that only the old shader declared is silently not restored.
            /// </summary>
            public void ApplyTo(Material mat)
            {
                foreach (var kv in floats)
                    if (mat.HasProperty(kv.Key))
                        mat.SetFloat(kv.Key, kv.Value);

                foreach (var kv in colors)
                    if (mat.HasProperty(kv.Key))
                        mat.SetColor(kv.Key, kv.Value);

                foreach (var kv in vectors)
                    if (mat.HasProperty(kv.Key))
                        mat.SetVector(kv.Key, kv.Value);

                foreach (var kv in textures)
                    if (mat.HasProperty(kv.Key))
                    {
                        mat.SetTexture(kv.Key, kv.Value);
                        // This pairs with the non-null check in the constructor, which guarantees
                        // that offsets and scales hold this key.
                        if (kv.Value != null)
                        {
                            mat.SetTextureOffset(kv.Key, offsets[kv.Key]);
                            mat.SetTextureScale(kv.Key, scales[kv.Key]);
                        }
                    }
                foreach (var kv in Ints)
                    if (mat.HasProperty(kv.Key))
                        mat.SetInt(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Returns early for a material that is already marked. A material that already uses
        /// newShader only gets the marker set, and no properties are touched.
        /// </summary>
        public static void ReplaceShader1(Material mat, Shader newShader)
        {
            if (mat == null || newShader == null)
                return;

            if (mat.GetFloat(MarkerProp) > 0.5f)
                return;

            // The queue is captured before the swap so the exact value can be written back after
            // the new shader is assigned.
            int originalQueue = mat.renderQueue;

            var oldShader = mat.shader;

            if (oldShader == newShader)
            {
                mat.SetFloat(MarkerProp, 1);
                return;
            }

            // Cache all properties before shader change
            var cache = new CachedMaterialProps(mat);

            // Swap shader
            mat.shader = newShader;

            // Reapply cached properties
            cache.ApplyTo(mat);

            //apply protected properties
            foreach (string floatName in mat.GetPropertyNames(MaterialPropertyType.Float))
            {
                // This loop and each one below read a value under a name the material reports and
                // write the same value back under that name.
                if (floatName != null)
                    mat.SetFloat(floatName, mat.GetFloat(floatName));
            }
            foreach (string vectorName in mat.GetPropertyNames(MaterialPropertyType.Vector))
            {
                if (vectorName != null)
                    mat.SetVector(vectorName, mat.GetVector(vectorName));
            }
            foreach (string texName in mat.GetPropertyNames(MaterialPropertyType.Texture))
            {
                if (texName != null)
                {
                    mat.SetTexture(texName, mat.GetTexture(texName));
                    mat.SetTextureOffset(texName, mat.GetTextureOffset(texName));
                    mat.SetTextureScale(texName, mat.GetTextureScale(texName));
                }
            }
            foreach (string matrixName in mat.GetPropertyNames(MaterialPropertyType.Matrix))
            {
                if (matrixName != null)
                    mat.SetMatrix(matrixName, mat.GetMatrix(matrixName));
            }
            foreach (string intName in mat.GetPropertyNames(MaterialPropertyType.Int))
            {
                if (intName != null)
                    mat.SetInteger(intName, mat.GetInteger(intName));
            }

            foreach (string texName in mat.GetTexturePropertyNames())
            {
                if (texName != null)
                    mat.SetTexture(texName, mat.GetTexture(texName));
            }

            // This copies the material onto itself.
            mat.CopyPropertiesFromMaterial(mat);

            // Each surface float is read from the material and written back only if the current
            // shader declares that property.
            SetFloatIfExists(mat, "_Surface", mat.GetFloat("_Surface"));
            SetFloatIfExists(mat, "_SurfaceType", mat.GetFloat("_SurfaceType"));
            SetFloatIfExists(mat, "_BlendMode", mat.GetFloat("_BlendMode"));
            SetFloatIfExists(mat, "_AlphaCutoffEnable", mat.GetFloat("_AlphaCutoffEnable"));
            SetFloatIfExists(mat, "_AlphaCutoff", mat.GetFloat("_AlphaCutoff"));
            SetFloatIfExists(mat, "_ZWrite", mat.GetFloat("_ZWrite"));
            SetFloatIfExists(mat, "_EnableFogOnTransparent", mat.GetFloat("_EnableFogOnTransparent"));

            // Manually restore render queue
            mat.renderQueue = originalQueue;

            // Here the marker is set before validation, whereas ReplaceShader sets it afterwards.
            mat.SetFloat(MarkerProp, 1f);

            // ValidateMaterial has HDRP set up the keywords and passes from the material's current
            // property values, so it runs after all the values above are in place.
            HDMaterial.ValidateMaterial(mat);
        }

        /// <summary>
        /// The Unity bool checks treat destroyed objects like null. Unlike ReplaceShader1, this
        /// variant swaps the shader even when the material already uses newShader.
        /// </summary>
        public static void ReplaceShader(Material mat, Shader newShader)
        {
            if (!mat || !newShader) return;

            // 1. Capture original properties
            if (mat.HasFloat(MarkerProp) && mat.GetFloat(MarkerProp) > 0.5f)
                return; //only run once per mat
            // The queue and the snapshot are taken while the old shader is still assigned.
            int originalQueue = mat.renderQueue;
            var cache = new CachedMaterialProps(mat);

            // 2. Swap shader
            mat.shader = newShader;

            // 3. Reapply properties
            cache.ApplyTo(mat);

            // 4. Let Unity copy keywords and render state
            mat.CopyPropertiesFromMaterial(mat);

            // 5. Restore value
            mat.renderQueue = originalQueue;

            // 6. Force HDRP to rebuild internals
            HDMaterial.ValidateMaterial(mat);
            // The marker is written last, so a material that throws during validation is not
            // marked and will be processed again.
            mat.SetFloat(MarkerProp, 1);
        }

        public static void ReplaceShaderW(Material mat, Shader newShader)
        {
            if (mat == null || newShader == null) return;

            if (mat.GetFloat(MarkerProp) > 0.5f) return;

            // 1. Capture original properties
            int originalQueue = mat.renderQueue;
            // The original keywords are kept so they can be re-enabled after the new shader and
            // validation steps change the keyword set.
            string[] originalKeywords = mat.shaderKeywords;

            // GetFloatSafe returns 0 for a property the old shader lacks. For example, if the old
            // shader has no _AlphaCutoffEnable, a new shader that declares it gets 0 written back
            // later.
            float surf = GetFloatSafe(mat, "_Surface");
            float stype = GetFloatSafe(mat, "_SurfaceType");
            float blend = GetFloatSafe(mat, "_BlendMode");
            float alphaEnable = GetFloatSafe(mat, "_AlphaCutoffEnable");
            float alphaCutoff = GetFloatSafe(mat, "_AlphaCutoff");
            float zwrite = GetFloatSafe(mat, "_ZWrite");
            float fogOnAlpha = GetFloatSafe(mat, "_EnableFogOnTransparent");
            float src = GetFloatSafe(mat, "_SrcBlend");
            float dst = GetFloatSafe(mat, "_DstBlend");
            float alphaSrc = GetFloatSafe(mat, "AlphaSrc");
            // GetVector is called without a HasProperty check. The value is only written back when
            // the new shader has the property.
            Vector4 uvMapping = mat.GetVector("_BaseColorMap_ST");
            Vector4 uvMappingMask = mat.GetVector("_UVMappingMask");

            // Cache all previous properties
            var cache = new CachedMaterialProps(mat);

            // 2. Swap shader
            mat.shader = newShader;

            // 3. Reapply properties
            cache.ApplyTo(mat);

            // 4. Let Unity copy any intrinsic stuff
            mat.CopyPropertiesFromMaterial(mat);

            // 5 Reapply honest properties set
            SetFloatIfExists(mat, "_Surface", surf);
            // Like the line above, each saved float is written back only where the new shader
            // declares the name.
            SetFloatIfExists(mat, "_SurfaceType", stype);
            SetFloatIfExists(mat, "_BlendMode", blend);
            SetFloatIfExists(mat, "_AlphaCutoffEnable", alphaEnable);
            SetFloatIfExists(mat, "_AlphaCutoff", alphaCutoff);
            SetFloatIfExists(mat, "_ZWrite", zwrite);
            SetFloatIfExists(mat, "_EnableFogOnTransparent", fogOnAlpha);
            SetFloatIfExists(mat, "_SrcBlend", src);
            SetFloatIfExists(mat, "_DstBlend", dst);
            SetFloatIfExists(mat, "AlphaSrc", alphaSrc);

            if (mat.HasProperty("_BaseColorMap_ST"))
            {
                mat.SetVector("_BaseColorMap_ST", uvMapping);
            }

            // A zero mask is replaced with (1,0,0,0); any non-zero mask is written back unchanged.
            if (uvMappingMask == Vector4.zero)
            {
                mat.SetVector("_UVMappingMask", new Vector4(1, 0, 0, 0));
            }
            else
            {
                mat.SetVector("_UVMappingMask", uvMappingMask);
            }

            // The detail and emissive masks get the same zero-to-(1,0,0,0) default, but only when
            // the new shader declares them.
            if (mat.HasProperty("_UVDetailsMappingMask")) if (mat.GetVector("_UVDetailsMappingMask") == Vector4.zero)
                {
                    mat.SetVector("_UVDetailsMappingMask", new Vector4(1, 0, 0, 0));
                }
            if (mat.HasProperty("_UVMappingMaskEmissive")) if (mat.GetVector("_UVMappingMaskEmissive") == Vector4.zero)
                {
                    mat.SetVector("_UVMappingMaskEmissive", new Vector4(1, 0, 0, 0));
                }

            // Only an exact saved value of 1 enables these two keywords; 0, including the fallback
            // for a missing property, skips them.
            if (alphaEnable == 1) {
                mat.EnableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }

            // _NORMALMAP is enabled whenever the property exists, whether or not a texture is
            // assigned to it.
            if (mat.HasProperty("_NormalMap"))
            {
                mat.EnableKeyword("_NORMALMAP");
            }

            // 6. Restore tricky stuff
            foreach (var kw in originalKeywords)
            {
                // The original keywords are only added back, so keywords that the earlier steps
                // turned on stay enabled as well.
                mat.EnableKeyword(kw);
            }

            mat.renderQueue = originalQueue;

            // 7. Force HDRP to rebuild internals
            HDMaterial.ValidateMaterial(mat);
            // The marker is set after validation, as in ReplaceShader.
            mat.SetFloat(MarkerProp, 1);
        }


        // ---------------- Helpers ----------------

        private static float GetFloatSafe(Material m, string prop)
        {
            // A missing property yields 0, which later write-backs cannot tell apart from a real
            // value of 0.
            return m.HasProperty(prop) ? m.GetFloat(prop) : 0f;
        }

        private static void SetFloatIfExists(Material m, string prop, float value)
        {
            if (m.HasProperty(prop))
                m.SetFloat(prop, value);
        }

        /// <summary>
        /// A key matches when either string is a case-insensitive prefix of the other, and the
        /// longest matching key wins. For example, for the name "HDRP/Lit", the key
        /// "HDRP/LitTessellation" (20 chars) beats "HDRP" (4). The strict &gt; keeps the
        /// earlier-enumerated key on a tie, and the result is null when nothing matches.
        /// </summary>
        public static Shader FindClosestShader(string name, Dictionary<string, Shader> shaders)
        {
            Shader result = null;
            int maxMatch = -1;

            foreach (var kv in shaders)
            {
                string key = kv.Key;

                // Check prefix match (longest overlap)
                if (key.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Length > maxMatch)
                    {
                        maxMatch = key.Length;
                        result = kv.Value;
                    }
                }
            }

            return result;
        }

    }
}
