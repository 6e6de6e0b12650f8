/*
 * Adds proxy settings to the wrapper and builds a WebProxy from them. SetParameter records host,
 * port, auto mode and bypass settings, and logs out when a value changes. GetProxy builds the
 * proxy once and caches it. It uses the configured host when one is set, and otherwise a native
 * lookup in Proxy.dll, whose answer also overwrites the host, port and bypass settings. In auto
 * mode it builds nothing and returns null, and on either building path the bypass list passes
 * through GetProxyBypassArray.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DrareNo.Base
{
    public abstract class WebWrapper : Wrapper
    {
        protected string ProxyHost;
        protected int ProxyPort;
        protected bool ProxyAuto;
        /// <summary>
        /// Passed to WebProxy as its bypass-on-local flag. It stays true unless set otherwise or
        /// replaced by the native lookup result.
        /// </summary>
        protected bool ProxyBypass = true;
        protected string ProxyBypassList;
        protected WebProxy Proxy;

        protected WebWrapper(ConfigBase config) : base(config) { }

        /// <summary>
        /// Splits the list on spaces and semicolons and passes each entry to WebProxy as a bypass
        /// pattern, its '*' wildcards made regular expressions: "*.local" becomes ".*\.local".
        /// Empty entries from consecutive separators are dropped. A null or empty list gives an
        /// empty array.
        /// </summary>
        protected string[] GetProxyBypassArray(string proxyBypassList)
        {
            if (!string.IsNullOrEmpty(proxyBypassList))
            {
                var list = proxyBypassList.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < list.Length; i++)
                {
                    list[i] = Regex.Escape(list[i]).Replace(@"\*", ".*");
                }
                return list;
            }
            return new string[0];
        }

        /// <summary>
        /// Each changed proxy value calls DoLogout, which clears Logged so the next Connect logs in
        /// again. A WebProxy already cached by GetProxy stays as it is.
        /// </summary>
        public override bool SetParameter(string label, string value)
        {
            if (base.SetParameter(label, value))
            {
                return true;
            }

            if (label.Equals("proxyHost", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(ProxyHost, StringComparison.InvariantCultureIgnoreCase))
                {
                    DoLogout();
                }
                ProxyHost = value;
                return true;
            }

            if (label.Equals("proxyPort", StringComparison.InvariantCultureIgnoreCase))
            {
                // An empty value keeps the current port, and a value that does not parse becomes
                // 0, since TryParse sets its output to 0 on failure. Example: with port 8080, the
                // value "abc" gives 0, which is a change, so the session is logged out.
                var proxyPort = ProxyPort;
                if (!string.IsNullOrEmpty(value))
                {
                    int.TryParse(value, out proxyPort);
                }
                if (proxyPort != ProxyPort)
                {
                    DoLogout();
                }

                ProxyPort = proxyPort;
                return true;
            }

            if (label.Equals("proxyAuto", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only "1" or "true", in any case, turn the flag on; null and every other text
                // turn it off.
                var set = value != null && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) || value.Equals("true", StringComparison.InvariantCultureIgnoreCase));
                if (set != ProxyAuto)
                {
                    DoLogout();
                }
                ProxyAuto = set;
                return true;
            }

            if (label.Equals("proxyBypass", StringComparison.InvariantCultureIgnoreCase))
            {
                var set = value != null && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) || value.Equals("true", StringComparison.InvariantCultureIgnoreCase));
                if (set != ProxyBypass)
                {
                    DoLogout();
                }
                ProxyBypass = set;
                return true;
            }

            if (label.Equals("proxyBypassList", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value == null || !value.Equals(ProxyBypassList, StringComparison.InvariantCultureIgnoreCase))
                {
                    DoLogout();
                }
                ProxyBypassList = value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// URL handed to the native lookup to find the proxy that would serve it. Subclasses can
        /// override it.
        /// </summary>
        public virtual string GetProxyUrl()
        {
            return "http://www.google.com";
        }

        /// <summary>
        /// Native lookup. The code below treats its return value as the number of bytes written
        /// into the result buffer.
        /// </summary>
        [DllImport("Proxy.dll", CharSet = CharSet.Unicode)]
        public static extern int fnGetProxyEx(string parameters, IntPtr result);

        /// <summary>
        /// Two zero bytes, a UTF-16 string terminator.
        /// </summary>
        private readonly static Byte[] Eob = new Byte[2]
            {
                0, 0
            };
        /// <summary>
        /// Returns false when the native lookup gives no bytes. Otherwise the reply is read as
        /// UTF-16 text: the proxy, then optionally ';' and a bypass list separated by spaces or
        /// semicolons.
        /// </summary>
        private bool GetProxy(string url, out string host, out int port, out bool bypassOnLocal, out string bypassList)
        {
            host = null;
            port = 0;
            bypassOnLocal = false;
            bypassList = null;
            //Create our own PWSTRUCT
            var count = Encoding.Unicode.GetByteCount(url);
            var wstr = Marshal.AllocHGlobal(count + 4);
            Marshal.Copy(Encoding.Unicode.GetBytes(url), 0, wstr, count);
            Marshal.Copy(Eob, 0, wstr + count, 2);

            // Fixed 2576-byte buffer for the reply. The copy below assumes the returned count lies
            // between 0 and 2576.
            var result = Marshal.AllocHGlobal(2576);

            count = fnGetProxyEx(url, result);

            var bytes = new byte[2576];
            Marshal.Copy(result, bytes, 0, count);
            Marshal.FreeHGlobal(result);
            Marshal.FreeHGlobal(wstr);

            if (count > 0)
            {
                var values = Encoding.Unicode.GetString(bytes, 0, count);
                var proxy = values;
                var index = values.IndexOf(';');
                // The split needs a ';' after position 0, so a reply that starts with ';' is
                // treated as all proxy text.
                if (index > 0)
                {
                    proxy = values.Substring(0, index);
                    var bypass = values.Substring(index + 1);
                    if (!string.IsNullOrEmpty(bypass))
                    {
                        var list = bypass.Split(new[] { ' ', ';' });
                        foreach (var sub in list)
                        {
                            // The <LOCAL> token sets bypassOnLocal instead of entering the list.
                            // Other entries are joined with ';', including empty ones from doubled
                            // separators, and GetProxyBypassArray drops those empty ones later.
                            if ("<LOCAL>".Equals(sub, StringComparison.InvariantCultureIgnoreCase))
                            {
                                bypassOnLocal = true;
                            }
                            else
                            {
                                bypassList = bypassList + (string.IsNullOrEmpty(bypassList) ? sub : ";" + sub);
                            }
                        }
                    }
                }

                // Splits the host and port at the last ':'. If there is no ':', the whole entry
                // is used as the host.
                index = proxy.LastIndexOf(':');
                host = index >= 0 ? proxy.Substring(0, index) : proxy;
                int.TryParse(proxy.Substring(index + 1), out port);
                // Trace of "http=host1:8080;<LOCAL> *.lan": proxy is "http=host1:8080",
                // bypassOnLocal is true and bypassList is "*.lan". The last ':' gives host
                // "http=host1" and port 8080, and the text after '=' leaves host "host1". With no
                // ':' the whole entry is parsed as the port, so a plain host name gives port 0.
                index = host.IndexOf('=');
                if (index > 0)
                {
                    host = host.Substring(index + 1);
                }
                try
                {
                    var uri = new Uri(host);
                    host = uri.Host;
                }
                catch { }
                return true;
            }

            return false;
        }
       
        /// <summary>
        /// Returns the cached proxy when there is one. In auto mode nothing is built and null is
        /// returned. When neither path yields a host, Proxy stays null and the next call tries
        /// again.
        /// </summary>
        protected WebProxy GetProxy()
        {
            Logger.TraceVerbose("Base.WebWrapper.GetProxy::");
            if (Proxy != null)
            {
                return Proxy;
            }

            if (!ProxyAuto)
            {
                string bypassList;
                if (!string.IsNullOrEmpty(ProxyHost))
                {
                    Logger.TraceVerbose("Base.WebWrapper.GetProxy:: using " + ProxyHost);
                    bypassList = ProxyBypassList;
                    var bypassArray = GetProxyBypassArray(bypassList);
                    Proxy = bypassArray.Length > 0 ?
                        new WebProxy($"http://{ProxyHost}:{ProxyPort}", ProxyBypass, bypassArray) :
                        new WebProxy($"http://{ProxyHost}:{ProxyPort}", ProxyBypass);
                }
                else
                {
                    Logger.TraceVerbose("Base.WebWrapper.GetProxy:: Get Proxy from IE");
                    if (GetProxy(GetProxyUrl(), out string host, out int port, out bool bypassOnLocal, out bypassList))
                    {
                        Logger.TraceVerbose("Base.WebWrapper.GetProxy:: Got Proxy from IE");
                        if (!string.IsNullOrEmpty(host))
                        {
                            // The lookup's answer replaces the configured host, port and bypass
                            // flag, so later SetParameter comparisons are made against these
                            // values.
                            ProxyHost = host;
                            ProxyPort = port;
                            ProxyBypass = bypassOnLocal;
                            var bypassArray = GetProxyBypassArray(bypassList);

                            Proxy = bypassArray.Length > 0 ?
                                new WebProxy($"http://{host}:{port}", ProxyBypass, bypassArray) :
                                new WebProxy($"http://{host}:{port}", ProxyBypass);
                        }
                    }
                    else
                    {
                        Logger.TraceVerbose("Base.WebWrapper.GetProxy:: Get Proxy from IE failed");
                    }
                }

                if (Proxy != null)
                {
                    // Either built proxy authenticates with the process's default credentials.
                    Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                Logger.TraceVerbose("Base.WebWrapper.GetProxy:: ProxyHost: " + ProxyHost);
                Logger.TraceVerbose($"Base.WebWrapper.GetProxy:: ProxyPort: {ProxyPort}");
                Logger.TraceVerbose($"Base.WebWrapper.GetProxy:: ProxyBypass: {ProxyBypass}");
                Logger.TraceVerbose("Base.WebWrapper.GetProxy:: ProxyBypassList: " + bypassList);
                Logger.TraceVerbose($"Base.WebWrapper.GetProxy:: ProxyAuto: {ProxyAuto}");
            }
            else
            {
                Logger.TraceVerbose("Base.WebWrapper.GetProxy:: ProxyAuto");
                // use default proxy
            }
            return Proxy;
        }
    }
}
