/*
 * Checks that settings and stored credentials written through one instance are read back by a
 * fresh ConfigurationManager and CredentialManager. It also checks that a manual proxy with stored
 * credentials is used by a parser's request. The proxy test stands up a raw TCP listener on
 * loopback that acts as a proxy demanding Basic authentication. It points the configuration at
 * that listener and then parses an address that only the proxy can answer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AuthenticationManager;
using Configuration;
using Parser.Parsers;
using Xunit;

namespace Parser.Tests
{
    public class SettingsTests : TestBase
    {
        [Fact]
        public void SettingsAndCredentials_SurviveSaveAndFreshLoad()
        {
            ConfigurationManager settings = ConfigurationManager.Instance;
            settings.QueueSize = 3;
            settings.ProxyIP = "proxy.lan";
            settings.MinimizeToTray = true;
            settings.SpeedLimit = SpeedLimit.Medium;
            settings.Save();
            // The password contains angle brackets, so the round trip also checks that they
            // survive however the credential is stored.
            CredentialManager.Instance.AddCredentioal("ann", "pa<ss>", "Proxy");

            var reloaded = new ConfigurationManager();
            Assert.Equal(3, reloaded.QueueSize);
            Assert.Equal("proxy.lan", reloaded.ProxyIP);
            Assert.True(reloaded.MinimizeToTray);
            Assert.Equal(SpeedLimit.Medium, reloaded.SpeedLimit);
            // Values this test never sets come back at their defaults: an unlimited
            // ConvertQueueSize, stored as int.MaxValue, and English as the language.
            Assert.Equal(int.MaxValue, reloaded.ConvertQueueSize);
            Assert.Equal("English", reloaded.Language);
            Assert.Equal(new System.Collections.Generic.KeyValuePair<string, string>("ann", "pa<ss>"), new CredentialManager().GetCredentioal("Proxy"));
            // A credential name that was never stored gives a pair whose Key is empty, not null
            // and not an exception.
            Assert.Equal("", new CredentialManager().GetCredentioal("Other").Key);
        }

        [Fact]
        public void ManualProxy_ParserRequestCarriesProxyAuthorization()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // further down.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            string authorization = null;
            var proxyThread = new Thread(() =>
            {
                // The first request is asked for credentials; the one that brings them gets a page.
                for (int i = 0; i < 2 && authorization == null; i++)
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string line;
                        // Reads header lines up to the blank line that ends them, and keeps the
                        // Proxy-Authorization value if one is sent.
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        {
                            if (line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                                authorization = line.Substring(line.IndexOf(':') + 1).Trim();
                        }
                        string body = "<title>Proxied</title><iframe src=\"//www.youtube.com/embed/p1\"></iframe>";
                        // Each answer carries Content-Length and Connection: close, so the client
                        // can read the whole response, and its retry with credentials arrives on a
                        // new connection.
                        string answer = authorization == null
                            ? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                            : "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body;
                        byte[] bytes = Encoding.ASCII.GetBytes(answer);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            });
            proxyThread.IsBackground = true;
            proxyThread.Start();

            ConfigurationManager.Instance.UseProxy = true;
            ConfigurationManager.Instance.ProxyIP = "127.0.0.1";
            ConfigurationManager.Instance.ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
            CredentialManager.Instance.AddCredentioal("user", "secret", "Proxy");
            // UpdateProxy is called after the settings and the credential change, so requests made
            // afterwards use them.
            ProxyUtils.UpdateProxy();

            // The host does not exist: only the proxy can answer for it.
            string url = "http://video.invalid/post/1";
            var result = new ParserManager().GetParserForUrl(url, null, false).ParseUrl(new ParseConfig(url, null, 0));
            proxy.Stop();

            // Basic authentication sends base64 of "user:secret", so the header matches only if
            // the stored credential was used.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret")), authorization);
            Assert.Equal("Proxied", result.Title);
        }
    }
}
