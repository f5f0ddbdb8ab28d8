using NetSoul;
using Xunit;

namespace NetSoul.Tests
{
	public class UtilsTests
	{
		[Fact]
		public void UrlEncodeEscapesSpacesAndReservedMarksAndUrlDecodeRoundTrips()
		{
			Assert.Equal("a%20b%21%28%27%29%2a", Utils.UrlEncode("a b!(')*"));
			Assert.Equal("café ok", Utils.UrlDecode(Utils.UrlEncode("café ok")));
		}
	}
}
