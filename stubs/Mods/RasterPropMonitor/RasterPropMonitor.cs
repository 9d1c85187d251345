// Stand-in for RasterPropMonitor, the mod that draws the cockpit screens: its shader library call
// JSI.JUtil.LoadInternalShader, which hands out the shaders the mod ships by name.
using UnityEngine;

namespace JSI
{
    public static class JUtil
    {
        static readonly string[] shaders = { "RPM/FontShader" };

        public static Shader LoadInternalShader(string shaderName)
        {
            return System.Array.IndexOf(shaders, shaderName) >= 0 ? Shader.Find(shaderName) : null;
        }
    }
}
