using System.Collections.Generic;
using System.Net;
using AuthenticationManager;
using Configuration;

namespace Parser
{
    public static class ProxyUtils
    {
        /// <summary>
        /// Points every later web request at the proxy the settings name: the system's, a manual
        /// one (with the credentials saved under "Proxy"), or none.
        /// </summary>
        public static void UpdateProxy()
        {
            ConfigurationManager settings = ConfigurationManager.Instance;
            if (settings.UseDefaultProxy)
            {
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
            }
            else if (settings.UseProxy && !string.IsNullOrEmpty(settings.ProxyIP))
            {
                var proxy = new WebProxy(settings.ProxyIP, settings.ProxyPort);
                KeyValuePair<string, string> credential = CredentialManager.Instance.GetCredentioal("Proxy");
                if (credential.Key != "")
                    proxy.Credentials = new NetworkCredential(credential.Key, credential.Value);
                WebRequest.DefaultWebProxy = proxy;
            }
            else
            {
                WebRequest.DefaultWebProxy = null;
            }
        }
    }
}
