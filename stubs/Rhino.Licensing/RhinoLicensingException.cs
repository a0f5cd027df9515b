// Stand-in for Rhino.Licensing's RhinoLicensingException: the error a licence check raises.
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Raised when a licence is missing, not signed by the issuer's key, or expired.
    /// </summary>
    [Serializable]
    public class RhinoLicensingException : Exception
    {
        public RhinoLicensingException()
        {
        }

        public RhinoLicensingException(string message) : base(message)
        {
        }

        public RhinoLicensingException(string message, Exception inner) : base(message, inner)
        {
        }

        protected RhinoLicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
