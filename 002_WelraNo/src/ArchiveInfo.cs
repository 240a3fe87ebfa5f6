/*
 * Plain mutable holder for four long values and a uint count, all starting at zero.
 */
using System;

namespace WelraNo
{
	internal class ArchiveInfo
	{
		public long Start = 0L;

		public long HighBound = 0L;

		public long CCDOffset = 0L;

		public long Total = 0L;

		public uint Count = 0u;
	}
}
