/*
 * Connects to a Windows network share when constructed and cancels that connection on Dispose or
 * finalization. Every credentialed constructor first chains to the single-name constructor to
 * store the share name, then calls Init. Init calls WNetAddConnection2 and turns a nonzero result
 * into an exception. The _connected flag records success, so the cancel call runs only after a
 * successful connect and only once.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace DrareNo
{
    public class NetworkConnection : IDisposable
    {
        private readonly string _networkName;
        /// <summary>
        /// Set only after WNetAddConnection2 returns zero, so a failed connect never triggers
        /// WNetCancelConnection2.
        /// </summary>
        private bool _connected;

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Stores the name without connecting; chained first so _networkName is set before Init
        /// reads it.
        /// </summary>
        public NetworkConnection(string networkName)
        {
            _networkName = networkName;
        }

        /// <summary>
        /// networkName must parse as a Uri, and the credential is requested for the "Windows"
        /// authentication type.
        /// </summary>
        public NetworkConnection(string networkName, ICredentials credentials)
            : this(networkName, credentials.GetCredential(new Uri(networkName), "Windows"))
        { }

        public NetworkConnection(string networkName, NetworkCredential credentials)
            : this(networkName)
        {
            // Example: domain "CORP" and user "bob" give "CORP\bob"; a null or empty domain passes
            // the user name alone.
            var userName = string.IsNullOrEmpty(credentials.Domain)
                ? credentials.UserName
                : string.Format(@"{0}\{1}", credentials.Domain, credentials.UserName);

            Init(userName, credentials.Password);
        }

        public NetworkConnection(string networkName, string username, string password)
            : this(networkName)
        {
            Init(username, password);
        }

        private void Init(string username, string password)
        {
            var netResource = new NetResource
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = _networkName
            };

            int result;
            try
            {
                // Exceptions thrown by the call itself are wrapped here, separately from nonzero
                // return codes.
                result = WNetAddConnection2(netResource, password, username, 0);
            }
            catch (Exception ex)
            {
                throw new Exception("Error connecting to remote share", ex);
            }

            // Zero means success; listed codes become ICException with a category, any other
            // nonzero code a plain Exception.
            if (result != 0)
            {
                switch (result)
                {
                    case 5:
                        throw new ICException(ErrorCode.AccessDenied,"Access denied");
                    case 86:
                        throw new ICException(ErrorCode.InvalidCredentials, "Invalid credentials", "The specified network password is not correct");
                    case 1326:
                        throw new ICException(ErrorCode.InvalidCredentials, "Invalid credentials", "The user name or password is incorrect");
                    case 2202:
                        throw new ICException(ErrorCode.InvalidCredentials, "Invalid credentials", "The specified username is invalid");
                    case 1219:
                        throw new Exception("This ressource is already opened");
                    default:
                        throw new Exception("Error connecting to remote share");
                }
            }
            _connected = true;

        }

        ~NetworkConnection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_connected)
            {
                // force true cancels the connection even if files on it are still open.
                WNetCancelConnection2(_networkName, 0, true);
                _connected = false;
            }
        }
    }
}
