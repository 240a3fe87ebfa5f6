/*
 * Exception for a wrong password, whose Message is always the same fixed text.
 */
using System;

namespace WelraNo
{
	public class InvalidZipPasswordException : Exception {
		public InvalidZipPasswordException() : base() { }

		public override string Message {
			get {
				return "Password is incorrect!";
			}
		}
	}
}
