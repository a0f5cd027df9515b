// Stand-in for Rhino.Licensing's AbstractLicenseValidator: checks a signed XML licence against the
// issuer's RSA public key. Only the members the project calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Rhino.Licensing
{
    /// <summary>
    /// A licence is an XML document whose root is &lt;license id="..." expiration="..."&gt; with a
    /// &lt;name&gt; element, enveloped-signed as a whole with the issuer's private key. Subclasses
    /// say where the licence text is kept.
    /// </summary>
    public abstract class AbstractLicenseValidator
    {
        private readonly string _publicKey;

        protected AbstractLicenseValidator(string publicKey)
        {
            _publicKey = publicKey;
        }

        /// <summary>
        /// The stored licence text, or null when none is stored.
        /// </summary>
        protected abstract string License { get; set; }

        public string Name { get; private set; }

        public DateTime ExpirationDate { get; private set; }

        public IDictionary<string, string> LicenseAttributes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Throws unless the stored licence is signed by the public key's holder and not expired;
        /// on success Name, ExpirationDate and LicenseAttributes describe it.
        /// </summary>
        public virtual void AssertValidLicense()
        {
            var licence = License;
            if (string.IsNullOrWhiteSpace(licence))
            {
                throw new RhinoLicensingException("No licence found");
            }

            XmlDocument doc;
            try
            {
                doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(licence);
            }
            catch (XmlException e)
            {
                throw new RhinoLicensingException("Licence is not valid XML", e);
            }

            if (!IsSignedByIssuer(doc))
            {
                throw new RhinoLicensingException("Licence signature is not valid");
            }

            var root = doc.DocumentElement;
            if (root == null || root.Name != "license"
                || !DateTime.TryParse(root.GetAttribute("expiration"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiration))
            {
                throw new RhinoLicensingException("Licence has no expiration date");
            }

            if (expiration < DateTime.UtcNow)
            {
                throw new RhinoLicensingException($"Licence expired on {expiration:yyyy-MM-dd}");
            }

            Name = root.SelectSingleNode("name")?.InnerText;
            ExpirationDate = expiration;
            LicenseAttributes.Clear();
            foreach (XmlAttribute attribute in root.Attributes)
            {
                LicenseAttributes[attribute.Name] = attribute.Value;
            }
        }

        public virtual void RemoveExistingLicense()
        {
        }

        /// <summary>
        /// The one signature must verify with the public key and cover the whole document (a
        /// reference to ""), so no unsigned part can be slipped in beside a signed one.
        /// </summary>
        private bool IsSignedByIssuer(XmlDocument doc)
        {
            var signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1 || string.IsNullOrWhiteSpace(_publicKey))
            {
                return false;
            }

            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(_publicKey);
                    var signedXml = new SignedXml(doc);
                    signedXml.LoadXml((XmlElement) signatures[0]);
                    return signedXml.SignedInfo.References.Count == 1
                           && ((Reference) signedXml.SignedInfo.References[0]).Uri == ""
                           && signedXml.CheckSignature(rsa);
                }
            }
            catch (Exception)
            {
                // an unreadable key or signature element
                return false;
            }
        }
    }
}
