using System.Net;

namespace NetSoul
{
	/// <summary>
	/// Specifies the configuration used to connect to the NetSoul server.
	/// </summary>
    public class ClientConfig
    {
		private string host;
		private int    port;
		private string location;
		private string data;
		private ProxyConfig proxyConfig;
		
		/// <summary>
		/// Specifies the host of the NetSoul server.
		/// </summary>
		public string Host {
			get { return host; }
			set { host = value; }
		}
		/// <summary>
		/// Specifies the port of the NetSoul server.
		/// </summary>
		public int Port {
			get { return port; }
			set { port = value; }
		}
		/// <summary>
		/// Specifies the location of the user.
		/// </summary>
		public string Location {
			get { return location; }
			set { location = value; }
		}
		/// <summary>
		/// Specifies the initial custom data of the user.
		/// </summary>
		public string Data {
			get { return data; }
			set { data = value; }
		}
		/// <summary>
		/// Specifies the proxy configuration when using a SOCKS5 proxy, use
		/// null if no proxy is to be used.
		/// </summary>
		public ProxyConfig ProxyConfig {
			// A null value means a direct connection with no proxy.
			get { return proxyConfig; }
			set { proxyConfig = value; }
		}
		/// <summary>
		/// Get the endpoint of the NetSoul server.
		/// </summary>
		public IPEndPoint IPEndPoint{
			// Resolves the host on every read and uses the first address. Resolution failure
			// throws, and with IPv6 first the endpoint is IPv6.
			get { return new IPEndPoint(Dns.GetHostAddresses(host)[0], port); }
		}
		
		/// <summary>
		/// Specify the configuration for a client to connect to the server (maybe) using a proxy.
		/// </summary>
		public ClientConfig(string host, int port, string location, string data, ProxyConfig proxyConfig) {
			this.host     = host;
			this.port     = port;
			this.location = location;
			this.data     = data;
			this.proxyConfig = proxyConfig;
		}
    }
}
