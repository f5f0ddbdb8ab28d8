using System;

namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="Client.LoginFailure"/> event.
	/// </summary>
    public class LoginFailureEventArgs : EventArgs
    {
        private Exception exception;
		
		/// <summary>
		/// The login failure exception.
		/// </summary>
        public Exception Exception
        {
            get { return exception; }
        }
		
        /// <summary>
        /// Carries the exception that caused the login to fail, so handlers can inspect its type or
        /// code.
        /// </summary>
        public LoginFailureEventArgs(Exception exception) {
            this.exception = exception;
        }
    }
}
