using System;
using System.Reflection;

namespace Veldalix
{
    // RasterPropMonitor's RPM/FontShader is loaded through JSI.JUtil.LoadInternalShader, found
    // by reflection so JSI stays optional. The type is looked up on every use, never cached.
    public static class RpmShaderLoader
    {
        public static object Load()
        {
            // Returns the first assembly that defines JSI.JUtil; null when RPM is not loaded.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var library = assembly.GetType("JSI.JUtil");
                if (library != null) return Load(library);
            }
            return null;
        }

        // Null when LoadInternalShader is missing; otherwise whatever it returns.
        public static object Load(Type library)
        {
            // Looked up with both public and non-public static binding, with a single string
            // parameter.
            var method = library.GetMethod("LoadInternalShader",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(string) }, null);
            return method != null ? method.Invoke(null, new object[] { "RPM/FontShader" }) : null;
        }
    }
}
