/*
 * Provides the identity parts of a module assembly; IISModuleManager accepts any implementation
 * through its settable property.
 */
using System;

namespace InstallTools {
    public interface IModuleInfoDetector {
        String GetVersion(String moduleDll);
        String GetCulture(String moduleDll);
        String GetPublicKeyToken(String moduleDll);
        String GetName(String moduleDll);
    }
}
