using System;

namespace WelraNo
{
    /// <summary>
    /// the exception of the password is incorrect.
    /// </summary>
    public class InvalidZipPasswordException : Exception
    {
        /// <summary>
        /// the constructor of InvalidZipPasswordException.
        /// </summary>
        public InvalidZipPasswordException():base()
        {
        }

        #region Public Properties
        /// <summary>
        /// the exception message.
        /// </summary>
        public override string Message
        {
            // Always this literal; the exception carries no detail about which entry or password
            // failed.
            get { return "Password is incorrect!"; }
        }
        #endregion
    }
}
