using System;

namespace WelraNo
{
	/// <summary>
	/// Mutable fields shared by reference; every value starts at zero.
	/// </summary>
	internal class CodecState
	{
		public long LowBound = 0L;

		public long HighBound = 0L;

		public long Position = 0L;

		public long Total = 0L;

		public uint Flags = 0u;
	}
}
