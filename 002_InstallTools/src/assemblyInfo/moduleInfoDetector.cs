/*
 * Reads the identity of a module assembly by loading "<moduleDll>.dll" with Assembly.LoadFrom on
 * every call. The name and version come from AssemblyName properties. The culture and token are
 * cut out of the full display name.
 */
using System;
using System.Reflection;

namespace InstallTools.assemblyInfo {
    public class ModuleInfoDetector : IModuleInfoDetector {
        public String GetCulture(String moduleDll) {
            String cultureString = "Culture=";
            String moduleName = Assembly.LoadFrom(moduleDll + ".dll").GetName().ToString();
            int cultureIndex = moduleName.IndexOf(cultureString) + cultureString.Length;

            int delimiterIndex = moduleName.IndexOf(',', cultureIndex);

            return moduleName.Substring(cultureIndex, delimiterIndex - cultureIndex);
        }

        public String GetPublicKeyToken(String moduleDll) {
            String tokenString = "PublicKeyToken=";
            String moduleName = Assembly.LoadFrom(moduleDll + ".dll").GetName().ToString();
            int tokenIndex = moduleName.IndexOf(tokenString) + tokenString.Length;

            // The token is the last field of the display name, so everything after
            // "PublicKeyToken=" is taken, for example "null" for an unsigned assembly.
            return moduleName.Substring(tokenIndex, moduleName.Length - tokenIndex);
        }

        public String GetVersion(String moduleDll) {
            return Assembly.LoadFrom(moduleDll + ".dll").GetName().Version.ToString();
        }

        public String GetName(String moduleDll) {
            return Assembly.LoadFrom(moduleDll + ".dll").GetName().Name;
        }
    }
}
