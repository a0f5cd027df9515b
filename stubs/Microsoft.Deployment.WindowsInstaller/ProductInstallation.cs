// Stand-in for Microsoft.Deployment.WindowsInstaller's ProductInstallation: a product registered
// with Windows Installer. No Windows Installer is here, so no product is ever registered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class ProductInstallation
    {
        public string ProductCode { get; set; }

        public string ProductName { get; set; }

        public Version ProductVersion { get; set; }

        public DateTime InstallDate { get; set; }

        public string InstallLocation { get; set; }

        /// <summary>
        /// The products registered for the given product code (null for all), user and context:
        /// always none here.
        /// </summary>
        public static IEnumerable<ProductInstallation> GetProducts(string productCode, string userSid, UserContexts context)
        {
            return Enumerable.Empty<ProductInstallation>();
        }
    }
}
