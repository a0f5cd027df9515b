/*
 * Stores a signed XML licence and its check statistics in a per-user encrypted file, and adds a
 * revocation check to the Rhino licensing validator. Every read of the licence text goes through
 * LoadLicence, which decrypts the JSON record and refreshes the public properties. Every write
 * goes through SaveLicence, which snapshots those properties into the record, so they must be set
 * before the licence text is assigned. Initialize migrates an older plain-text file once, when the
 * encrypted file is missing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;
using Rhino.Licensing;

namespace Privenex.Licencing
{
    internal class PrivenexLicenceValidator : AbstractLicenseValidator
    {
        private readonly string _publicKey;
        private readonly string _legacyFileName;
        private readonly string _fileName;
        private readonly ILogger _logger;

        /// <summary>
        /// publicKey is an RSA key in XML form; it is passed to the base and also kept for
        /// verifying the signature when extracting the licence id.
        /// </summary>
        public PrivenexLicenceValidator(string publicKey, string legacyFileName, string fileName, ILogger logger) : base(
            publicKey)
        {
            _publicKey = publicKey;
            _legacyFileName = legacyFileName;
            _fileName = fileName;
            _logger = logger;
        }

        private static string GetFilePath(string fileName)
        {
            return PrivenexFolders.GetAppDataPath(fileName);
        }

        public Guid LicenceId { get; set; }

        public DateTimeOffset LastLicenceCheck { get; set; }

        public DateTimeOffset LastRenewDate { get; set; }

        /// <summary>
        /// Null means not revoked; a date only takes effect once it is earlier than the current UTC
        /// time.
        /// </summary>
        public DateTimeOffset? RevocationDate { get; set; }

        public Version LastLicenceCheckVersion { get; set; }

        /// <summary>
        /// Migrates once: the legacy text is imported with minimum dates, meaning no check or
        /// renewal recorded, which writes the encrypted file; the legacy file is deleted only after
        /// that write succeeds.
        /// </summary>
        public void Initialize()
        {
            var filePath = GetFilePath(_fileName);
            if (!File.Exists(filePath))
            {
                var legacyFile = GetFilePath(_legacyFileName);
                if (File.Exists(legacyFile))
                {
                    ImportLicence(File.ReadAllText(legacyFile), DateTimeOffset.MinValue, DateTimeOffset.MinValue);
                    File.Delete(legacyFile);
                }
            }
        }

        public void ImportLicence(string licence, DateTimeOffset lastLicenceCheck, DateTimeOffset lastRenewDate)
        {
            // Fields are set before License because its setter saves them into the file; an
            // unsigned or unreadable licence yields an empty id.
            LicenceId = GetLicenceId(licence);
            LastLicenceCheck = lastLicenceCheck;
            LastRenewDate = lastRenewDate;
            RevocationDate = null;
            License = licence;
        }

        /// <summary>
        /// Does nothing when no stored licence can be read; otherwise the revocation date is kept
        /// from the file and the new dates are written back.
        /// </summary>
        public void UpdateStats(DateTimeOffset lastLicenceCheck, DateTimeOffset lastRenewDate)
        {
            var data = LoadLicence();
            if (!string.IsNullOrWhiteSpace(data?.Licence))
            {
                LastLicenceCheck = lastLicenceCheck;
                LastRenewDate = lastRenewDate;
                RevocationDate = data.Revoked;
                SaveLicence(data.Licence);
            }
        }

        public override void AssertValidLicense()
        {
            base.AssertValidLicense();
            // Runs after the base validation, so a revoked licence fails even when the base checks
            // pass.
            if (RevocationDate.HasValue && RevocationDate < DateTimeOffset.UtcNow)
            {
                throw new LicenceRevokedException();
            }
        }

        /// <summary>
        /// Any failure (missing file, decryption error, bad JSON) is logged and returns null,
        /// leaving the properties unchanged; a success overwrites all five properties from the
        /// record.
        /// </summary>
        private LicenceData LoadLicence()
        {
            try
            {
                var filePath = GetFilePath(_fileName);
                if (!File.Exists(filePath))
                {
                    _logger.Warn($"Licence {filePath} not found");
                    return null;
                }

                var encrypted = File.ReadAllBytes(filePath);
                _logger.Info($"Loaded {encrypted.Length} bytes from licence file {filePath}");
                // CurrentUser scope means only the same Windows user account can decrypt the file.
                var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var licence = JsonConvert.DeserializeObject<LicenceData>(System.Text.Encoding.UTF8.GetString(decrypted));
                _logger.Info($"Loaded licence file {filePath}.");
                LicenceId = licence.LicenceId;
                LastLicenceCheck = licence.LastLicenceCheck;
                LastRenewDate = licence.LastRenewDate;
                LastLicenceCheckVersion = licence.LastLicenceCheckVersion;
                RevocationDate = licence.Revoked;
                return licence;
            }
            catch (Exception e)
            {
                _logger.Error("Error loading licence file", e);
                return null;
            }
        }

        private void SaveLicence(string licence)
        {
            var data = new LicenceData
            {
                LicenceId = LicenceId,
                LastLicenceCheck = LastLicenceCheck,
                LastLicenceCheckVersion = Assembly.GetEntryAssembly().GetName().Version,
                LastRenewDate = LastRenewDate,
                Revoked = RevocationDate,
                Licence = licence
            };
            var serialized = JsonConvert.SerializeObject(data);
            var encrypted = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(serialized), null,
                DataProtectionScope.CurrentUser);
            var filePath = GetFilePath(_fileName);
            var parentDir = new FileInfo(filePath).Directory;
            // Creates the application data folder on first save so the write does not fail.
            if (parentDir != null && !parentDir.Exists)
            {
                parentDir.Create();
            }

            File.WriteAllBytes(filePath, encrypted);
        }

        public void Revoke()
        {
            var data = LoadLicence();
            RevocationDate = DateTimeOffset.UtcNow;
            SaveLicence(data.Licence);
        }

        /// <summary>
        /// Deletes both the current and legacy files, ignoring errors, so a later Initialize has
        /// nothing to migrate.
        /// </summary>
        public override void RemoveExistingLicense()
        {
            TryDeleteFile(GetFilePath(_fileName));
            TryDeleteFile(GetFilePath(_legacyFileName));
        }

        private static void TryDeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        protected override string License
        {
            // Each read decrypts the file again and refreshes the properties as a side effect.
            get => LoadLicence()?.Licence;
            set => SaveLicence(value);
        }

        /// <summary>
        /// Returns Guid.Empty when the XML cannot be parsed, the signature is missing or invalid,
        /// the id attribute is absent, or its value is not a GUID; all exceptions are swallowed.
        /// </summary>
        private Guid GetLicenceId(string licence)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(licence);
                if (ValidateSignedDocument(_publicKey, doc))
                {
                    var node = doc.SelectSingleNode("/license/@id");
                    return node == null ? Guid.Empty : new Guid(node.Value);
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return Guid.Empty;
        }

        private static bool ValidateSignedDocument(string licensePublicKey, XmlDocument doc)
        {
            var dsaCryptoServiceProvider = new RSACryptoServiceProvider();
            dsaCryptoServiceProvider.FromXmlString(licensePublicKey);
            var namespaceManager = new XmlNamespaceManager(doc.NameTable);
            namespaceManager.AddNamespace("sig", "http://www.w3.org/2000/09/xmldsig#");
            var signedXml = new SignedXml(doc);
            // Takes the first XML-DSig Signature element anywhere in the document; finding none
            // counts as unsigned and returns false.
            var signatureElement = (XmlElement) doc.SelectSingleNode("//sig:Signature", namespaceManager);
            if (signatureElement == null)
            {
                return false;
            }

            signedXml.LoadXml(signatureElement);
            return signedXml.CheckSignature(dsaCryptoServiceProvider);
        }

        /// <summary>
        /// JSON shape stored inside the encrypted file; property names become the JSON keys.
        /// </summary>
        private class LicenceData
        {
            public Guid LicenceId { get; set; }

            public DateTimeOffset LastLicenceCheck { get; set; }

            public DateTimeOffset LastRenewDate { get; set; }

            public DateTimeOffset? Revoked { get; set; }

            public Version LastLicenceCheckVersion { get; set; }

            public string Licence { get; set; }
        }
    }
}
