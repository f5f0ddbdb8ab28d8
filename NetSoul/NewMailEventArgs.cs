using System;

namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="Client.NewMail"/> event.
	/// </summary>
    public class NewMailEventArgs : EventArgs
    {
        private string sender;
        private string subject;
		
		/// <summary>
		/// The sender of the mail.
		/// </summary>
		/// <remarks>
		/// For a user, it will be like 'user@location'. It can be '0'
		/// when unavailable.
		/// </remarks>
        public string Sender
        {
            get { return sender; }
        }
		
		/// <summary>
		/// The subject of the mail.
		/// </summary>
		/// <remarks>
		/// It can be '0' when unavailable or the field is empty.
		/// </remarks>
        public string Subject
        {
            get { return subject; }
        }
		
        /// <summary>
        /// Both values are kept verbatim. The text '0' is a real value meaning unavailable, not
        /// null.
        /// </summary>
        public NewMailEventArgs(string sender, string subject) {
            this.sender  = sender;
            this.subject = subject;
        }
    }
}
