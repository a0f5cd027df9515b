/*
 * Lets the user view the current licence, pick an XML licence file and import it. LicenseName,
 * Expiry and IsValid read straight from the licence service client and have no stored values, so
 * ImportLicense raises change notifications for all three after importing and validating. Messsage
 * holds the result text; it is cleared on Show and when an import starts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privenex.Licencing;
using ObriNo.UI.Infrastructure;
using Microsoft.Win32;

namespace ObriNo.UI.Shell.Flyouts
{
    public class LicenseFlyoutViewModel : FlyoutBaseViewModel, ILicenseFlyoutViewModel
    {
        private readonly ILicenceServiceClient _licenseServiceClient;
        private string _licenseFile;
        private string _messsage;
        public LicenseFlyoutViewModel(ILicenceServiceClient licenseServiceClient) : base("License", "License Info")
        {
            _licenseServiceClient = licenseServiceClient;
        }
        public void Show()
        {
            // Clears the result of an earlier import so that reopening the flyout shows no stale
            // message.
            Messsage = null;
            IsOpen = true;
        }
        public string LicenseName => _licenseServiceClient.LicenceName;
        public DateTime Expiry => _licenseServiceClient.LicenceExpiration;
        public bool IsValid => _licenseServiceClient.IsLicenceValid;
        public string LicenseFile
        {
            get { return _licenseFile; }
            set { Set(ref _licenseFile, value); }
        }

        public void BrowseForLicense()
        {
            // Only one existing .xml file can be picked.
            var ofd = new OpenFileDialog {CheckFileExists = true, Filter = "License|*.xml", Multiselect = false};

            var dlgResult = ofd.ShowDialog();

            // ShowDialog returns a nullable bool, and GetValueOrDefault treats null like a cancel,
            // so LicenseFile changes only when the user confirms a file.
            if (dlgResult.GetValueOrDefault())
            {
                var file = new FileInfo(ofd.FileName);
                LicenseFile = file.FullName;
            }
        }
        public async Task ImportLicense()
        {
            Messsage = null;
            // The client receives the file's text, not its path.
            var licenceContents = File.ReadAllText(LicenseFile);
            _licenseServiceClient.ImportFromFile(licenceContents);
            // Only the first two tuple items are used, a success flag and a message; the third is
            // ignored.
            var (item1, item2, item3) = await _licenseServiceClient.ValidateLocalLicence();
            var success = item1;
            var message = item2;
            Messsage = success ? "License succesfuly updated" : "Update failed " + message;
            NotifyOfPropertyChange(nameof(LicenseName));
            NotifyOfPropertyChange(nameof(Expiry));
            NotifyOfPropertyChange(nameof(IsValid));
        }
        public string Messsage
        {
            get { return _messsage; }
            set { Set(ref _messsage, value); }
        }
    }
}
