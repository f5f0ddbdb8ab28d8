namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="Client.MessageReceived"/> event.
	/// </summary>
    public class MessageReceivedEventArgs : ContactEventArgs
    {
        private string message;
		
		/// <summary>
		/// The message that has been received.
		/// </summary>
        public string Message
        {
            get { return message; }
        }
		
        /// <summary>
        /// The message is stored exactly as passed in, with no decoding done here.
        /// </summary>
        public MessageReceivedEventArgs(string message, SenderInfo senderInfo) : base(senderInfo) {
            this.message = message;
        }
    }
}
