// Stand-in for the Kerberos sign-in library: the real Auth asks the school's Kerberos sign-in
// service for a ticket, which is not rebuilt here. This one hands out the base64 (ASCII) of the
// signed-in user's name, which the stand-in server in stubs/Server reads the login back from.
using System;
using System.Text;

namespace Kerberos
{
	public static class Auth
	{
		public static string GetToken()
		{
			return Convert.ToBase64String(Encoding.ASCII.GetBytes(Environment.UserName));
		}
	}
}
