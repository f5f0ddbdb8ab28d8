using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using NetSoul;
using NetSoulIntranet;
using Xunit;

// Utils reads locations.xml and writes pictures/ in the working directory, which the tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetSoul.Tests
{
	public class UtilsTests
	{
		[Fact]
		public void UrlEncodeEscapesSpacesAndReservedMarksAndUrlDecodeRoundTrips()
		{
			// Spaces become %20 and not +, and ! ( ' ) * are escaped too, with lowercase hex for
			// *.
			Assert.Equal("a%20b%21%28%27%29%2a", Utils.UrlEncode("a b!(')*"));
			Assert.Equal("café ok", Utils.UrlDecode(Utils.UrlEncode("café ok")));
		}

		private static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>Runs GetLocationName in a new AppDomain, whose cache is empty, from the given folder.</summary>
		private static string LocationFrom(params Location[] locations)
		{
			string folder = NewFolder(), cwd = Environment.CurrentDirectory;
			using (Stream stream = File.Create(Path.Combine(folder, "locations.xml")))
				new XmlSerializer(typeof(Location[])).Serialize(stream, locations);
			// The new domain copies this one's setup so that it can load the same assemblies. The
			// answer comes back through SetData and GetData because the callback runs in the other
			// domain.
			AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				// The working directory belongs to the process, so the new domain reads
				// locations.xml from folder.
				Environment.CurrentDirectory = folder;
				domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("location", Utils.GetLocationName()));
				return (string)domain.GetData("location");
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
				AppDomain.Unload(domain);
			}
		}

		[Fact]
		public void LocationIsTheFirstEntryWhoseNetworkHoldsThisMachine()
		{
			IPAddress own = Dns.GetHostEntry(Dns.GetHostName()).AddressList
				.First(a => a.AddressFamily == AddressFamily.InterNetwork);
			byte[] elsewhere = own.GetAddressBytes(), sameNetwork = own.GetAddressBytes();
			elsewhere[0] ^= 0x80;
			sameNetwork[3] ^= 0x01;
			Location outside = new Location { Address = new IPAddress(elsewhere).ToString(), Description = "Elsewhere", NetMask = 24 };
			Location inside = new Location { Address = new IPAddress(sameNetwork).ToString(), Description = "Lab 42", NetMask = 24 };
			Assert.Equal("Lab 42", LocationFrom(outside, inside));
			Assert.Equal("Not at school", LocationFrom(outside));
			// A /32 entry holds its own host alone.
			Location next = new Location { Address = inside.Address, Description = "Next host", NetMask = 32 };
			Location self = new Location { Address = own.ToString(), Description = "This host", NetMask = 32 };
			// next is a /32 of a neighbouring address, so it misses. self matches ahead of inside,
			// which also matches, so the first match wins.
			Assert.Equal("This host", LocationFrom(next, self, inside));
		}

		/// <summary>Runs the test in a new working folder, with the intranet stand-in serving the
		/// photos folder it is given as the HTTP proxy.</summary>
		private static void WithIntranet(Action<string> test)
		{
			string photos = Path.Combine(NewFolder(), "photos"), cwd = Environment.CurrentDirectory;
			Directory.CreateDirectory(photos);
			Intranet intranet = new Intranet(TextWriter.Null, 0, photos);
			intranet.Start();
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + intranet.Port);
			try
			{
				Environment.CurrentDirectory = NewFolder();
				test(photos);
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
				Environment.CurrentDirectory = cwd;
				intranet.Stop();
			}
		}

		private static void SaveJpeg(string file)
		{
			using (Bitmap bitmap = new Bitmap(3, 2))
				bitmap.Save(file, ImageFormat.Jpeg);
		}

		[Fact]
		public void GetPictureDownloadsIntoPicturesAndCaches()
		{
			WithIntranet(photos =>
			{
				SaveJpeg(Path.Combine(photos, "bob.jpg"));
				Image picture = Utils.GetPicture("bob");
				Assert.Equal(new Size(3, 2), picture.Size);
				Assert.True(File.Exists(Path.Combine("pictures", "bob.jpg")));
				// The second call must give the same Image object from the cache, not a new
				// download.
				Assert.Same(picture, Utils.GetPicture("bob"));
			});
		}

		[Fact]
		public void GetPictureGivesNullOutsideTheFolderOrWithoutAPicture()
		{
			WithIntranet(photos =>
			{
				// The photo exists just above photos, where ../x points. GetPicture must still
				// give null for that login.
				SaveJpeg(Path.Combine(photos, "..", "x.jpg"));
				Assert.Null(Utils.GetPicture("../x"));
				Assert.Null(Utils.GetPicture("nobody"));
			});
		}
	}
}
