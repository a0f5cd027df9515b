// Stand-in for Microsoft.Deployment.WindowsInstaller's Installer: installs and removes products
// through Windows Installer, which is not here, so both calls fail.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    public static class Installer
    {
        public static void InstallProduct(string packagePath, string commandLine)
        {
            throw new PlatformNotSupportedException($"Windows Installer is not available to install {packagePath}");
        }

        public static void ConfigureProduct(string productCode, int installLevel, InstallState installState, string commandLine)
        {
            throw new PlatformNotSupportedException($"Windows Installer is not available to configure {productCode}");
        }
    }
}
