/*
 * Holds and validates the server address, username and password for a decoder connection. IsValid
 * checks all three fields at once, while the IDataErrorInfo indexer returns one message per
 * property for data binding. Both apply the same rules, so IsValid is true exactly when the
 * indexer reports no error for any of the three properties.
 */
using System.ComponentModel;
using System.Net;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    public class MyLapsX2ConnectionDetailsViewModel : NotifyObject, IDecoderSpecificDetailsViewModel, IDataErrorInfo
    {
        private string _password;
        private string _username;
        private string _serverAddress;

        public string ServerAddress
        {
            get { return _serverAddress; }
            set { Set(ref _serverAddress, value, nameof(ServerAddress)); }
        }

        public string Username
        {
            get { return _username; }
            set { Set(ref _username, value, nameof(Username)); }
        }

        public string Password
        {
            get { return _password; }
            set { Set(ref _password, value, nameof(Password)); }
        }

        /// <summary>
        /// Only a literal IPv4 or IPv6 address passes, because IPAddress.TryParse does not resolve
        /// host names. A null address also fails.
        /// </summary>
        public bool IsValid()
        {
            IPAddress connectionAddress;
            return IPAddress.TryParse(ServerAddress, out connectionAddress) && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
        }

        public string this[string columnName]
        {
            get
            {
                // Property names that are not listed fall through to the final null, which means
                // no error.
                switch (columnName)
                {
                    case nameof(ServerAddress):
                        {
                            IPAddress connectionAddress;
                            if (!IPAddress.TryParse(ServerAddress, out connectionAddress))
                            {
                                return "Server address must be a valid IP address";
                            }
                            break;
                        }
                    case nameof(Username):
                        {
                            if (string.IsNullOrWhiteSpace(Username))
                            {
                                return "Please enter username";
                            }
                            break;
                        }
                    case nameof(Password):
                        {
                            if (string.IsNullOrWhiteSpace(Password))
                            {
                                return "Please enter password";
                            }
                            break;
                        }
                }
                return null;
            }
        }

        /// <summary>
        /// This is the object-level IDataErrorInfo error; nothing in this class sets it.
        /// </summary>
        public string Error { get; set; }
    }
}
