/*
 * Tests that licence checks refuse licences whose signature cannot be verified and report a
 * missing licence as invalid. StoredLicenceValidator subclasses PrivenexLicenceValidator and
 * overrides License so the licence XML comes from a string rather than a file. It is built with a
 * public key that no licence is signed for. The theory runs an unsigned licence and a licence
 * whose signature does not verify, and both must fail with the same message. A separate fact
 * builds RhinoLicense with no stored licence and checks its status.
 */
using System;
using System.ComponentModel;
using ObriNo.Core.Infrastructure.Logging;
using Rhino.Licensing;
using Xunit;

namespace Privenex.Licencing.Tests
{
    public class LicenceValidationTests
    {
        /// <summary>
        /// The public key of the ISRG Root X1 certificate authority: nobody here holds its private
        /// half, so no licence can be signed for it.
        /// </summary>
        private const string ForeignPublicKey =
            "<RSAKeyValue><Modulus>regkc/QUN/ObnitXKByHvty33ziQjG485legePd1wqL+9Wpu9gBPKNveaIZsRJO2sWP9FBJrvx/S6jGbIX7RMzy6SPXded+zuP8S8SGaS8GKhnFpSmZmbI9+PHC/rSkiBvPkwOaAruJLj7eZfpQDn9NHl3yZSCNT6DiuTwpvgy7RSVeMgHS22i/QOI17A3AhG3XyMDz6j67d2mOr6xZPwo4RS37PC+j/tXcu9LJ7SuBMEiUMcI0DKaDhUyTsE9nuGb8Qs0qMP4mjYVHerIcHlPRjcewu4m9bmIHhiVw0eWx27zuQYnnm26SaLybF0BDhDt7ZEI4W+7f3qPfH5QIHmI82CJXn4jeWDTZ1nvsOcrEdm7wD+UkF2IHdBbQq1kHprAF2lQoP2N/VvRIfNS8oF2zSmMGoCWR3bkc3us6sWV5onX9y1onFBkEpPlk+3Sb1JMkRp1qjTEAfRqGZtac6UW6GO559cqcSBXhZ7T5ReBULA4+N0C8Fsj57ShxLcwUS/Mbq4FATfEOTdLPKdOeOHwEI0DDUW3E2tAe6wTAwXEi3gjuYpn1giqKjKYLMur2DBBuigwNBodYF8RvCtvCofIY7RqhIKojcdpp2vx9qpT0Zj+s482TeyCsNCij/99viFULUItAnXeF5/hjncIitTubZizrG3SdRbv+8ZPUzQ08=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The license element is left open so each case can add an optional Signature before the
        /// closing tag.
        /// </summary>
        private const string Body =
            "<license id=\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\" expiration=\"2099-01-01T00:00:00\" type=\"Standard\"><name>Club</name>";

        /// <summary>
        /// A well-formed enveloped signature whose digest and value belong to no signer: what a
        /// signed licence looks like once its content has been changed.
        /// </summary>
        private static readonly string Signature =
            "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo>" +
            "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
            "<SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\" />" +
            "<Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" /></Transforms>" +
            "<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\" />" +
            $"<DigestValue>{Convert.ToBase64String(new byte[32])}</DigestValue></Reference></SignedInfo>" +
            $"<SignatureValue>{Convert.ToBase64String(new byte[512])}</SignatureValue></Signature>";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void An_unsigned_or_tampered_licence_is_refused(bool tampered)
        {
            // With tampered false the XML has no Signature element at all; with true it carries
            // one that does not verify. Both cases must reach the same error.
            var validator = new StoredLicenceValidator(Body + (tampered ? Signature : "") + "</license>");

            // ThrowsAny also passes if the exception is a type derived from
            // RhinoLicensingException.
            var error = Assert.ThrowsAny<RhinoLicensingException>(() => validator.AssertValidLicense());
            Assert.Equal("Licence signature is not valid", error.Message);
        }

        [Fact]
        public void Without_a_stored_licence_the_licence_is_invalid()
        {
            // The test relies on neither named file existing where RhinoLicense looks for them.
            var licence = new RhinoLicense("no-legacy-licence.xml", "no-licence.dat", LicenceType.Timing, NullLogger.Instance);

            // Validate throws, and afterwards IsValid and Status must show why.
            Assert.Throws<LicenseException>(() => licence.Validate());
            Assert.False(licence.IsValid);
            Assert.Equal("No licence found", licence.Status);
        }

        /// <summary>
        /// Keeps the licence text in memory instead of the user's encrypted file.
        /// </summary>
        private class StoredLicenceValidator : PrivenexLicenceValidator
        {
            /// <summary>
            /// Not readonly because the License setter writes it.
            /// </summary>
            private string _licence;

            /// <summary>
            /// The file names go to the base constructor; the licence text itself is supplied by
            /// the License override below.
            /// </summary>
            public StoredLicenceValidator(string licence) : base(ForeignPublicKey, "legacy.xml", "licence.dat", NullLogger.Instance)
            {
                _licence = licence;
            }

            protected override string License
            {
                get => _licence;
                set => _licence = value;
            }
        }
    }
}
