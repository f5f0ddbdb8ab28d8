using System;

namespace NetSoul
{
	/// <summary>
	/// Exception thrown when a method is called but the client is not connected.
	/// </summary>
	public class NotConnectedException : InvalidOperationException
	{
		/// <summary>
		/// Uses a fixed message, since there are no details to add.
		/// </summary>
		public NotConnectedException() : base("The NetSoul client is not connected.") {
		}
	}
}
