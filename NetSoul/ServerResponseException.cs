using System;

namespace NetSoul
{
	/// <summary>
	/// Exception thrown when an error code is received from the NetSoul server.
	/// </summary>
	/// <remarks>
	/// Look out for the Code property to get the error code received.
	/// </remarks>
	public class ServerResponseException : Exception
	{
		private int code;
		
		/// <summary>
		/// Contains the NetSoul error received from the server.
		/// </summary>
		public int Code
		{
			get { return code; }
		}
		
		/// <summary>
		/// Keeps the numeric server error code alongside the message.
		/// </summary>
		public ServerResponseException(int code, string message) : base(message) {
			this.code = code;
		}
	}
}
