/*
 * Keeps a shared configuration for API classes, reads and clears its last error, and leaves
 * parameter handling to subclasses. Constructing one also changes process-wide TLS settings.
 */
using DrareNo;
using System.Net;

namespace DrareNo.Base
{
    public abstract class BaseApi
    {
        protected internal ConfigBase Config { get; }
        protected string BaseDirectory;

        protected BaseApi(ConfigBase config)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Adds a handler on the static ServicePointManager that accepts a certificate only
            // when there are no SSL policy errors. Each new instance adds one more handler.
            ServicePointManager.ServerCertificateValidationCallback += (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) => { return errors == System.Net.Security.SslPolicyErrors.None; };
            Config = config;
        }

        public ErrorMessage GetLastError()
        {
            return Config.Error;
        }

        public void ClearLastError()
        {
            Config.Error = new ErrorMessage();
        }
        public abstract bool SetParameter(string label, string value);
    }
}
