/*
 * Exception for a damaged zip archive, with a fixed message or one built around a caller-supplied
 * detail.
 */
using System;

namespace WelraNo
{
	public class CorruptedZipFileException : Exception {
		public CorruptedZipFileException() {
		}

		public CorruptedZipFileException(string s) {
			message = string.Format("Zip file is corrupted - {0}", s);
		}

		/// <summary>
		/// Field initializers run before either constructor body, so the parameterless constructor
		/// keeps this text and the string constructor replaces it.
		/// </summary>
		string message = "Zip file is corrupted!";

		public override string Message {
			get {
				return message;
			}
		}
	}
}
