/*
 * Tests ShaderFixer's two replace methods and its closest-name lookup on hand-made shaders and
 * materials, with no host or plug-in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VRShaderFix.utils;
using Xunit;

namespace VRShaderFix.Tests
{
    public class ShaderFixerTests
    {
        // ReplaceShader1 also copies the plain float and vector values stored on the material
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReplaceShader_MovesMaterialKeepingSharedValuesAndQueue_Once(bool version1)
        {
            // Both replace methods must meet the same expectations.
            Action<Material, Shader> replace = version1 ? ShaderFixer.ReplaceShader1 : ShaderFixer.ReplaceShader;
            Shader game = new Shader("HDRP/Lit") { Properties = { ("_Smoothness", ShaderPropertyType.Float), ("_BaseColor", ShaderPropertyType.Color) } };
            Shader vr = new Shader("HDRP/Lit") { Properties = { ("_Smoothness", ShaderPropertyType.Float), ("_BaseColor", ShaderPropertyType.Color) } };
            Material material = new Material(game) { renderQueue = 2450 };
            material.SetFloat("_Smoothness", 0.3f);
            material.SetColor("_BaseColor", new Color(1, 0, 0, 1));

            replace(material, vr);
            // The second call, to a shader of another name, must leave the material on vr.
            replace(material, new Shader("Other"));

            Assert.Same(vr, material.shader);
            Assert.Equal(0.3f, material.GetFloat("_Smoothness"));
            Assert.Equal(new Color(1, 0, 0, 1), material.GetColor("_BaseColor"));
            // The render queue of 2450 survives the swap.
            Assert.Equal(2450, material.renderQueue);
        }

        [Fact]
        public void FindClosestShader_TakesLongestPrefixEitherWayIgnoringCase()
        {
            Shader lit = new Shader("HDRP/Lit");
            Shader tessellation = new Shader("HDRP/LitTessellation");
            var shaders = new Dictionary<string, Shader>(StringComparer.OrdinalIgnoreCase)
            {
                [lit.name] = lit,
                [tessellation.name] = tessellation,
                ["HDRP/Unlit"] = new Shader("HDRP/Unlit")
            };

            // "hdrp/lit" is a case-insensitive prefix of both HDRP/Lit and HDRP/LitTessellation;
            // the longer key wins, even over the exact match.
            Assert.Same(tessellation, ShaderFixer.FindClosestShader("hdrp/lit", shaders));
            // Here the key HDRP/Lit is a prefix of the query, and no other key relates to it.
            Assert.Same(lit, ShaderFixer.FindClosestShader("HDRP/Lit Variant", shaders));
            // No key is a prefix of "Standard" or begins with it, so the lookup gives null.
            Assert.Null(ShaderFixer.FindClosestShader("Standard", shaders));
        }
    }
}
