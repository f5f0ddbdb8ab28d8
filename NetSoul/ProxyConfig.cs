using System.Net;

namespace NetSoul
{
	/// <summary>
	/// Specifies the configuration used to connect to the NetSoul server
	/// via a SOCKS5 proxy.
	/// </summary>
    public class ProxyConfig
    {
        private string proxyServer;
        private int    proxyPort;
        private string username;
        private string password;
		
		/// <summary>
		/// Specifies the host of the SOCKS5 proxy server.
		/// </summary>
        public string ProxyServer {
            get { return proxyServer; }
            set { proxyServer = value; }
        }
		/// <summary>
		/// Specifies the port of the SOCKS5 proxy server.
		/// </summary>
        public int ProxyPort {
            get { return proxyPort; }
            set { proxyPort = value; }
        }
		/// <summary>
		/// Specifies the username of the SOCKS5 proxy server.
		/// </summary>
        public string Username {
            get { return username; }
            set { username = value; }
        }
		/// <summary>
		/// Specifies the password of the SOCKS5 proxy server.
		/// </summary>
        public string Password {
            get { return password; }
            set { password = value; }
        }
		/// <summary>
		/// Specify the endpoint of the SOCKS5 proxy server.
		/// </summary>
        public IPEndPoint IPEndPoint{
            // Each read does a fresh DNS lookup and takes the first address returned. It throws if
            // proxyServer cannot be resolved.
            get { return new IPEndPoint(Dns.GetHostAddresses(proxyServer)[0], proxyPort); }
        }
		
		/// <summary>
		/// Specify the proxy configuration of the SOCKS5 proxy server.
		/// </summary>
        public ProxyConfig(string proxyServer, int proxyPort, string username, string password) {
            this.proxyServer = proxyServer;
            this.proxyPort   = proxyPort;
            this.username    = username;
            this.password    = password;
        }
    }
}
