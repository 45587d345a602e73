using System;

namespace IPISKrypt
{
    /// <summary>
    /// Exception class for IPIS Krypt
    /// </summary>
    public class IPISKryptException : Exception
    {
        /// <summary>
        /// Defaults to false, so only the constructors taking reqExit can set it.
        /// </summary>
        private bool exit;

        /// <summary>
        /// Read by callers to decide whether the application should close after this error.
        /// </summary>
        public bool ExitApplication
        {
            get { return exit; }
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public IPISKryptException()
            : base()
         { }

        /// <summary>
        /// Construsctor with message parameter
        /// </summary>
        /// <param name="msg">Message for the exception</param>
        public IPISKryptException(string msg)
            : base(msg)
         { }

        /// <summary>
        /// Constructor with message and inner exception
        /// </summary>
        /// <param name="msg">Message</param>
        /// <param name="innerException">Inner exception</param>
        public IPISKryptException(string msg, Exception innerException)
            : base(msg, innerException)
         { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="reqExit">Should application exit</param>
        public IPISKryptException(bool reqExit)
        {
            // No message is passed to base, so Message falls back to the default exception text.
            this.exit = reqExit;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg">Message</param>
        /// <param name="reqExit">Should application exit</param>
        public IPISKryptException(string msg, bool reqExit) : base(msg)
        {
            this.exit = reqExit;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg">Message</param>
        /// <param name="innerException">Inner exception</param>
        /// <param name="reqExit">Should application exit</param>
        public IPISKryptException(string msg, Exception innerException, bool reqExit)
            : base(msg, innerException)
         {
            this.exit = reqExit;
         }
    }
}
