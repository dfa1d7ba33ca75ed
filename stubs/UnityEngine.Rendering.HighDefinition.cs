// Stand-in for Unity's HDRP renderer: nothing is drawn here, so material validation changes nothing.
namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => true;
    }
}
