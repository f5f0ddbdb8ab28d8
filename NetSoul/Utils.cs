/*
 * Provides URL escaping, finds the user's location by matching this machine's addresses against
 * subnets read from locations.xml, and fetches user photos into a local pictures folder. The
 * location string and each loaded image are kept in static fields, so each is worked out once per
 * process.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Drawing;

namespace NetSoul
{
	public static class Utils
	{
		/// <summary>
		/// HttpUtility.UrlEncode writes spaces as "+" and leaves ! ( ) ' * unescaped; the
		/// replacements percent-escape them, so "a b!" becomes "a%20b%21".
		/// </summary>
		public static string UrlEncode(string s)
		{
			return HttpUtility.UrlEncode(s).Replace("+", "%20").Replace("!", "%21")
				.Replace("(", "%28").Replace("'", "%27").Replace(")", "%29")
				.Replace("*", "%2a");
		}
		
		public static string UrlDecode(string s)
		{
			return HttpUtility.UrlDecode(s);
		}

		private static Location[] locations = null;
		private static string location = null;
		
		/// <summary>
		/// The first result, including the fallback, is stored in location and returned on every
		/// later call, so a missing or unreadable locations.xml is not retried.
		/// </summary>
		public static string GetLocationName()
		{
			if (location != null)
				return location;
			if (locations == null)
			{
				try
				{
					XmlSerializer xml = new XmlSerializer(typeof(Location[]));
					using (Stream stream = File.OpenRead("locations.xml"))
						locations = (Location[])xml.Deserialize(stream);
				}
				catch
				{
					locations = null;
				}
			}
			if (locations != null)
			{
				var hosts = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

				foreach (Location loc in locations)
				{
					IPAddress ip = IPAddress.Parse(loc.Address);
					// Keeps the low NetMask bits. With little-endian byte order these are the
					// first octets, so NetMask 24 gives 0x00FFFFFF and compares the first three
					// octets. The shift is done in 64 bits so that NetMask 32 keeps all four.
					int maskNet = (int)((1L << loc.NetMask) - 1);
					int ipAddress = BitConverter.ToInt32(ip.GetAddressBytes(), 0);

					foreach (IPAddress host in hosts)
					{
						int hostAddress = BitConverter.ToInt32(host.GetAddressBytes(), 0);
						if ((ipAddress & maskNet) == (hostAddress & maskNet))
						{
							return location = loc.Description;
						}
					}
				}
			}
			return location = "Not at school";
		}
		
		private static Dictionary<string, Image> imageDic = new Dictionary<string, Image>();
		
		public static Image GetPicture(string login)
		{
			if (imageDic.ContainsKey(login))
				return imageDic[login];
			string file = string.Format("pictures{0}{1}.jpg", Path.DirectorySeparatorChar, login);
			// Rejects logins such as "../x" that would resolve outside the pictures folder.
			if (!IsInsideFolder(file, "pictures"))
				return null;
			if (!File.Exists(file))
			{
				if (!Directory.Exists("pictures"))
					Directory.CreateDirectory("pictures");
				WebClient webClient = new WebClient();
				try
				{
					webClient.DownloadFile("http://www.school.example/intra/photo.php?login=" + login, file);
				}
				catch
				{
					// Failed downloads are not cached, so the next call tries again.
					return null;
				}
				finally
				{
					webClient.Dispose();
				}
			}
			return imageDic[login] = Image.FromFile(file);
		}

		private static bool IsInsideFolder(string path, string folder)
		{
			try
			{
				// The trailing separator stops a sibling such as "pictures2" from passing as
				// inside "pictures".
				string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string full = Path.GetFullPath(path);
				return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}
	}

	public class Location
	{
		public string Address;
		public string Description;
		public int NetMask;
	}
}
