/*
 * Adds OAuth settings and the OAuth flow on top of the proxy-aware web wrapper. Settings arrive
 * through SetParameter, and changing the app key, secret, callback, path or user tears down
 * authorization, so the next Connect starts over. The broker is built lazily from the proxy that
 * GetProxy returns and the delegate a subclass supplies. Authorization is requested through the
 * broker, whose completion event sets the flag and logs in on success. IsAuthorized then asks the
 * broker whether a token is valid for the configured path and user.
 */
using System;
using System.Runtime.Serialization.Json;
using static DrareNo.Base.OAuthBroker;

namespace DrareNo.Base
{
    public abstract class OAuthWebWrapper : WebWrapper
    {
        protected string OauthPath;
        protected string OauthUser;
        protected string OauthAppKey;
        protected string OauthAppSecret;
        protected string OauthCallback;
        protected string DiffPath;
        protected OAuthBroker _oauthBroker;
        /// <summary>
        /// Built on first use, after GetProxy has run, so the broker receives its WebProxy, or null
        /// in proxyAuto mode.
        /// </summary>
        protected OAuthBroker OAuthBroker
        {
            get
            {
                if (_oauthBroker != null)
                {
                    return _oauthBroker;
                }
                GetProxy();
                _oauthBroker = new OAuthBroker(OAuthBrokerDelegate, Config.IsInteractive) { Proxy = Proxy };
                return _oauthBroker;
            }
        }


        protected abstract OAuthBrokerDelegateBase OAuthBrokerDelegate { get; }

        protected OAuthWebWrapper(ConfigBase config) : base(config) {}

        /// <summary>
        /// Base handlers run first, so proxy and generic labels never reach the checks below.
        /// Comparisons ignore case: setting the key again with only a case change keeps the
        /// authorization, while a null value always unauthorizes.
        /// </summary>
        public override bool SetParameter(string label, string value)
        {
            if (base.SetParameter(label, value))
            {
                return true;
            }

            // A new app key, secret or callback clears OauthPath as well as the authorization, so
            // the path has to be set again after them.
            if (label.Equals("oauthAppKey", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(OauthAppKey, StringComparison.InvariantCultureIgnoreCase))
                {
                    Unauthorize();
                    OauthPath = null;
                }
                OauthAppKey = value;
                return true;
            }

            if (label.Equals("oauthAppSecret", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(OauthAppSecret, StringComparison.InvariantCultureIgnoreCase))
                {
                    Unauthorize();
                    OauthPath = null;
                }
                OauthAppSecret = value;
                return true;
            }

            if (label.Equals("oauthCallback", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(OauthCallback, StringComparison.InvariantCultureIgnoreCase))
                {
                    Unauthorize();
                    OauthPath = null;
                }
                OauthCallback = value;
                return true;
            }

            // A new path or user unauthorizes but leaves the other OAuth settings in place.
            if (label.Equals("oauthPath", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(OauthPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    Unauthorize();
                }
                OauthPath = value;
                return true;
            }

            if (label.Equals("oauthUser", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(OauthUser, StringComparison.InvariantCultureIgnoreCase))
                {
                    Unauthorize();
                }
                OauthUser = value;
                return true;
            }

            // diffPath only stores the value and never touches the authorization.
            if (label.Equals("diffPath", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(DiffPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    DiffPath = value;
                }
                return true;
            }

            if (label.Equals("oauthReset", StringComparison.InvariantCultureIgnoreCase))
            {
                return Disconnect();  // this will wipe out the authorization.
            }

            return false;
        }

        public override bool AbortAuthorization(string userId)
        {
            OAuthBroker.AbortAuthorization(userId);
            return true;
        }

        /// <summary>
        /// Validates first if needed, then replaces Authorized with the broker's token check for
        /// OauthPath and OauthUser. When validation fails, the flag keeps its last value.
        /// </summary>
        public sealed override bool IsAuthorized()
        {
            if (!IsValid())
            {
                Validate();
            }
            if (IsValid())
            {
                Authorized = OAuthBroker.CheckAccessToken(OauthPath, OauthUser);
            }
            return base.IsAuthorized(); 
        }

        /// <summary>
        /// Always returns false, so Wrapper.Authorize first records false. Connect then calls
        /// IsAuthorized, whose token check gives the real state. The completion handler is attached
        /// before Authorize so that an event raised during the call is handled.
        /// </summary>
        protected sealed override bool DoAuthorization()
        {
            try
            {
                try
                {
                    OAuthBroker.AuthorizationCompleted += OAuthBroker_AuthorizationCompleted;
                    Config.Debug(Config.ProductName + ".DoAuthorization():: Requesting authorization");
                    OAuthBroker.Authorize(OauthPath, OauthUser);
                }
                catch (ICException icex)
                {
                    // A canceled or denied authorization is only logged. Any other ICException,
                    // and every other exception, is reported as ICE_LOGINFAIL through Config.Err
                    // instead of being thrown.
                    if (icex.Title == "Authorization canceled" || icex.Title == "Authorization denied")
                    {
                        Config.Debug(Config.ProductName + ".DoAuthorization:: " + icex.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Config.Err(ErrorCode.ICE_LOGINFAIL, "Invalid connection", ex);
            }
            return false;
        }

        /// <summary>
        /// On success it logs in at once, which fills User and, if OauthUser was empty, OauthUser
        /// as well.
        /// </summary>
        void OAuthBroker_AuthorizationCompleted(object sender, AuthorizationArgs e)
        {
            Authorized = e.Authorized;
            if (Authorized)
            {
                Login();
            }
        }

        protected override bool DoLogin()
        {
            // If OauthUser is set, the broker's user must match it; otherwise OauthUser is taken
            // from that user. No user means no login.
            User = OAuthBroker.GetUser();
            if (User == null)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(OauthUser))
            {
                if (!User.Id.Equals(OauthUser))
                {
                    // A mismatched user is thrown, not returned as false. Neither Login nor
                    // Connect catches it.
                    throw new ICException(ErrorCode.ICE_ACCESSFAIL, "Invalid connection");
                }
            }
            else
            {
                OauthUser = User.Id;
            }
            // False only when the broker's user has an empty Id and no OauthUser was set.
            return User != null && !string.IsNullOrEmpty(OauthUser);
        }

        /// <summary>
        /// Clears the broker's stored tokens, then lets the base reset Authorized.
        /// </summary>
        protected override void DoUnauthorize()
        {
            OAuthBroker.ClearTokens();
            base.DoUnauthorize();
        }


        public override string GetAuthorizationUrl()
        {
            Logger.TraceVerbose("Base.OAuthWebWrapper.GetAuthorizationUrl::");
            return OAuthBroker.GetAuthorizationUrl();
        }

        /// <summary>
        /// Hands the request to the broker to exchange for a token. The request text is written to
        /// the verbose trace unchanged.
        /// </summary>
        public override string GetAccessToken(string request)
        {
            Logger.TraceVerbose("Base.OAuthWebWrapper.GetAccessToken:: \"" + request + "\"");
            return OAuthBroker.ExchangeAuthorizationCode(request);
        }
    }
}
