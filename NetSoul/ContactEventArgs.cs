using System;

namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="Client.MessageReceived"/> and related contact events.
	/// </summary>
    public class ContactEventArgs : EventArgs
    {
        private SenderInfo senderInfo;
		
		/// <summary>
		/// Get the sender of the contact event.
		/// </summary>
        public SenderInfo SenderInfo
        {
            get { return senderInfo; }
        }
		
        /// <summary>
        /// Holds the sender of a contact event. The sender may be null, because it is stored as
        /// given.
        /// </summary>
        public ContactEventArgs(SenderInfo senderInfo) {
            this.senderInfo = senderInfo;
        }
    }
}
