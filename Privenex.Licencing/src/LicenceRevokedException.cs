/*
 * Defines the exception thrown when a stored licence has a revocation date that has passed. It
 * derives from the Rhino licensing exception, so handlers for that base type also catch it.
 */
using System;
using System.Runtime.Serialization;
using Rhino.Licensing;

namespace Privenex.Licencing
{
    [Serializable]
    public class LicenceRevokedException : RhinoLicensingException
    {
        public LicenceRevokedException()
        {
        }

        public LicenceRevokedException(string message) : base(message)
        {
        }

        public LicenceRevokedException(string message, Exception inner) : base(message, inner)
        {
        }
        
        protected LicenceRevokedException( SerializationInfo info, StreamingContext context ) : base( info, context )  
        { 
        }
    }
}
