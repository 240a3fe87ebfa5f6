using System;

namespace WelraNo
{
    /// <summary>
    /// the exception of thrown user choose cancel to termial operation.
    /// </summary>
    public class UserTerminatedException : Exception
    {
        /// <summary>
        /// the constructor of UserTerminatedException.
        /// </summary>
        public UserTerminatedException():base()
        {
        }

        #region Public Properties
        /// <summary>
        /// the exception message.
        /// </summary>
        public override string Message
        {
            // The text is fixed and does not come from base; the parameterless base constructor is
            // called, so Message is always this literal.
            get { return "Operation was cancelled!"; }
        }
        #endregion
    }
}
