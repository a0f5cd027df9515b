/*
 * Declares device-based client authentication, which SessionController passes on to its base
 * class. Authorization requests and verifications identify a client by device id, host address,
 * host name and MAC address, with a user agent where one is taken. Administrative methods
 * authorize, block, update or delete a client by numeric id, and authorizing or updating attaches
 * a friendly name and claims.
 */
using System;
using System.Security.Cryptography;
using ObriNo.Core.Infrastructure;
using Jose;
using Newtonsoft.Json;
using ObriNo.Web.Private.Core.Data;
using System.Security.Authentication.ExtendedProtection;
using ObriNo.Web.Private.Core.Infrastructure;
using ObriNo.Web.Private.Core.Integration;
using ObriNo.Web.Private.Core.Model;
using ObriNo.Web.Private.Core.Model.Domain;

namespace ObriNo.Web.Private.Core.Services
{
    public interface IAuthenticationService
    {
        RequestAuthorizationResponse RequestAuthorization(string deviceId, string hostAddress, string hostName,
            string macAddress, string userAgent);

        /// <summary>
        /// Only this overload takes an auth code and user agent, and its tuple members are unnamed,
        /// so callers read them by position.
        /// </summary>
        Tuple<string, DateTime, string[]> VerifyClientDevice(string authCode, string deviceId, string hostAddress, string hostName, string macAddress, string userAgent);
        
        (bool ClientAuthorised, string[] AuthorisedClaims) VerifyClientDevice(string deviceId, string hostAddress, string hostName, string macAddress);

        IUserIdentity VerifyClient(string token, string deviceId);

        void AuthorizeClient(int clientId, string authCode, string friendlyName, string[] claims);

        void BlockClient(int clientId, string authCode);

        void UpdateClient(int clientId, string friendlyName, string[] claims);

        void DeleteClient(int clientId);
    }
}
