using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace NetSoul
{
	/// <summary>
	/// Just a bunch of static methods that are used to connect to a SOCKS5 server.
	/// </summary>
	public static class Socks5 {
		static string[] _errorMsgs = {
			"Operation completed successfully.",
			"General SOCKS server failure.",
			"Connection not allowed by ruleset.",
			"Network unreachable.",
			"Host unreachable.",
			"Connection refused.",
			"TTL expired.",
			"Command not supported.",
			"Address type not supported.",
			"Unknown error."
		};
		/// <summary>
		/// Opens a connection to the destination endpoint via the specified SOCKS5 server.
		/// </summary>
		public static TcpClient CreateConnection(IPEndPoint proxyEndPoint, IPEndPoint destEndPoint, string userName, string password) {
			// Builds the SOCKS5 handshake by hand on the proxy socket. The TcpClient is handed
			// back open for the caller to use as the tunnelled connection.
			TcpClient tcpClient = new TcpClient(proxyEndPoint.Address.ToString(), proxyEndPoint.Port);
			// The stream does not own the socket, so closing it in the finally block leaves
			// tcpClient connected.
			NetworkStream stream = new NetworkStream(tcpClient.Client, false);
			try {
				BinaryWriter w = new BinaryWriter(stream, Encoding.Default);
				BinaryReader r = new BinaryReader(stream, Encoding.Default);
				// Greeting: version 5 with two methods offered, "no authentication" (0) and
				// "username/password" (2).
				w.Write((byte)0x05);
				w.Write((byte)0x02);
				w.Write((byte)0x00);
				w.Write((byte)0x02);
				byte[] response = r.ReadBytes(2);
				if (response.Length != 2)
					throw new Exception("Socks: Bad response received from proxy server.");
				// 0xFF means the proxy accepted neither method.
				if (response[1] == 0xFF) {
					tcpClient.Close();
					throw new Exception("Socks: None of the authentication method was accepted by proxy server.");
				}
				// Credentials are sent when the proxy picked username/password: the sub-negotiation
				// version 1, then each string. BinaryWriter.Write(string)
				// prefixes each string with its length, which matches the one-byte length only for
				// strings shorter than 128 bytes.
				if (response[1] == 0x02) {
					w.Write((byte)0x01);
					w.Write(userName);
					w.Write(password);
					response = r.ReadBytes(2);
					if (response.Length != 2)
						throw new Exception("Socks: Bad response received from proxy server.");
					if (response[1] != 0x00) {
						tcpClient.Close();
						throw new Exception("Socks: Bad username/password.");
					}
				}
				// Connect request: version 5, CONNECT command, reserved byte, then the address
				// type (1 for IPv4, 4 for IPv6).
				w.Write((byte)0x05);
				w.Write((byte)0x01);
				w.Write((byte)0x00);
				switch (destEndPoint.AddressFamily) {
					case AddressFamily.InterNetwork :
						w.Write((byte)0x01);
						w.Write(destEndPoint.Address.GetAddressBytes());
						break;
					case AddressFamily.InterNetworkV6 :
						w.Write((byte)0x04);
						w.Write(destEndPoint.Address.GetAddressBytes());
						break;
				}
				// The port goes out big-endian. The cast to Int16 keeps the same bits for ports
				// above 32767.
				w.Write(IPAddress.HostToNetworkOrder((Int16)destEndPoint.Port));
				// Reads the reply's first four bytes; the bound address and port follow them.
				response = r.ReadBytes(4);
				if (response.Length != 4)
					throw new Exception("Socks: Bad response received from proxy server.");
				if (response[1] != 0x00) {
					tcpClient.Close();
					// Reply codes above 8 are clamped to the last entry, "Unknown error."
					throw new Exception("Socks: " + _errorMsgs[Math.Min(response[1], _errorMsgs.Length - 1)]);
				}
				// Skips the bound address (4 bytes for IPv4, 16 for IPv6, or a length byte and a
				// domain name) and the 2-byte port, so none of the reply stays in the tunnel.
				r.ReadBytes((response[3] == 0x04 ? 16 : response[3] == 0x03 ? r.ReadByte() : 4) + 2);
			}
			catch {
				tcpClient.Close();
				throw;
			}
			finally {
				if (stream != null)
					stream.Close();
			}
			return tcpClient;
		}
	}
}
