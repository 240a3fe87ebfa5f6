using System;

namespace WelraNo
{
    /// <summary>
    /// the exception of the compressed file is corrupted.
    /// </summary>
    public class CorruptedZipFileException : Exception
    {
        /// <summary>
        /// Kept in a field because Message is overridden; base() receives no text, so this field
        /// alone decides what callers see.
        /// </summary>
        private string msg = "Zip file is corrupted!";

        /// <summary>
        /// the constructor of CorruptedZipFileException.
        /// </summary>
        public CorruptedZipFileException()
            : base()
        { }

        /// <summary>
        /// the constructor of CorruptedZipFileException.
        /// </summary>
        public CorruptedZipFileException(string s)
            : base()
        {
            // The detail is appended after a fixed prefix, so the message always starts with the
            // same words whether or not detail is given.
            this.msg = string.Format("Zip file is corrupted - {0}", s);
        }

        /// <summary>
        /// the exception message.
        /// </summary>
        public override string Message
        {
            get { return msg; }
        }
    }
}
