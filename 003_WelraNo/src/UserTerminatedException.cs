/*
 * Exception for a cancelled operation, whose Message is always the same fixed text.
 */
using System;

namespace WelraNo
{
	public class UserTerminatedException: Exception {
		public UserTerminatedException() : base() { }

		public override string Message {
			get {
				return "Operation was cancelled!";
			}
		}
	}
}
