/*
 * Describes one archive entry: internal fields hold raw header values and offsets, and public
 * read-only properties expose a subset of them as file-like metadata such as names, timestamps,
 * sizes and flags. The constructor is internal, so only code in this assembly can create entries
 * and fill the fields. Callers can change only Attributes and Tag. All three timestamps default to
 * the moment the object is created until other code overwrites them.
 */
using System;
using System.IO;

namespace WelraNo
{
	public class ZipFile
	{
		internal CompressionFormat Format = CompressionFormat.Zip;
		internal FileAttributes RawAttributes = 0;
		internal bool IsFlagSet = false;
		internal long UncompressedSize = 0;
		internal long PackedSize = 0;
		internal bool DirectoryFlag = false;
		internal bool EncryptionFlag = false;
		internal long LocalHeaderOffset = 0;
		internal long DataStartOffset = 0;
		internal long CentralDirectoryOffset = 0;
		internal long CentralDirectorySize = 0;
		internal uint Crc32 = 0;
		internal ushort VersionMadeBy = 0;
		internal ushort VersionNeeded = 0;
		internal uint ExternalCrc = 0;
		internal ushort CompressionMethod = 0;
		internal ushort ModifiedTime = 0;
		internal uint ModifiedDate = 0;
		internal uint CompressedLength32 = 0;
		internal uint UncompressedLength32 = 0;
		internal byte[] ExtraField = null;
		internal byte[] FileNameBytes = null;
		internal byte[] CommentBytes = null;
		internal ushort FileNameLength = 0;
		internal ushort ExtraFieldLength = 0;
		internal ushort CommentLength = 0;
		internal ushort DiskNumberStart = 0;
		internal ushort InternalAttributes = 0;
		internal byte[] EncryptionHeader = null;
		internal ushort EntryIndex = 0;
		internal uint ExternalAttributes = 0;
		internal DateTime CreatedAt = DateTime.Now;
		internal DateTime AccessedAt = DateTime.Now;
		internal DateTime ModifiedAt = DateTime.Now;
		internal string FullPath = "";
		internal string BaseName = "";

		/// <summary>
		/// Caller-owned value that the class only stores and returns.
		/// </summary>
		object tag;

		internal ZipFile() {
		}

		public object Tag {
			get { return tag; }
			set { tag = value; }
		}

		/// <summary>
		/// The setter writes straight into RawAttributes, so internal code reading that field sees
		/// the caller's change.
		/// </summary>
		public FileAttributes Attributes {
			get { return RawAttributes; }
			set { RawAttributes = value; }
		}

		public DateTime CreationTime {
			get { return CreatedAt; }
		}

		public DateTime LastAccessTime {
			get { return AccessedAt; }
		}

		public DateTime LastWriteTime {
			get { return ModifiedAt; }
		}

		public string FullName {
			get { return FullPath; }
		}

		public string Name {
			get { return BaseName; }
		}

		/// <summary>
		/// Length reports the uncompressed size, and CompressedSize reports PackedSize.
		/// </summary>
		public long Length {
			get { return UncompressedSize; }
		}

		public long CompressedSize {
			get { return PackedSize; }
		}

		public bool IsDirectory {
			get { return DirectoryFlag; }
		}

		public bool Encrypted {
			get { return EncryptionFlag; }
		}
	}
}
