using System;

using System.IO;
using System.IO.Compression;


namespace WelraNo
{
    /// <summary>
    /// the compression format.
    /// </summary>
    public enum CompressionFormat
    {
        /// <summary>
        /// Zip algorithm.
        /// </summary>
        Zip,
        /// <summary>
        /// UUEncode algorithm.
        /// </summary>
        UUEncode
    }

    /// <summary>
    /// the information of the zip file.
    /// </summary>
    public class ZipFile
    { 
        /// <summary>
        /// Defaults to Zip; only code inside the assembly can change it.
        /// </summary>
        internal CompressionFormat Format = CompressionFormat.Zip;

        /// <summary>
        /// Zero means no attribute bits set until the entry is filled in from the archive or the
        /// caller.
        /// </summary>
        internal FileAttributes Attribs = 0;
        /// <summary>
        /// The three stamps default to the time the object was built, so an entry never read from
        /// an archive reports that moment rather than DateTime.MinValue.
        /// </summary>
        internal DateTime CreatedTime = DateTime.Now;
        internal DateTime AccessTime = DateTime.Now;
        internal DateTime ModifiedTime = DateTime.Now;

        internal bool IsValid = false;

        /// <summary>
        /// Empty strings, not null, so FullName and Name never return null on a fresh entry.
        /// </summary>
        internal string EntryPath = "";
        internal string EntryName = "";
        /// <summary>
        /// The long lengths are what the public properties Length and CompressedSize report.
        /// </summary>
        internal long ByteSize = 0;
        internal long CompressedLength = 0;

        internal bool DirectoryFlag = false;
        internal bool IsEncrypted = false;

        internal long ArchiveStart = 0;
        internal long Offset = 0;
        internal long BodyOffset = 0;
        internal long RawSize = 0;

        internal UInt32 Crc32 = 0;
        internal UInt16 VersionMadeBy = 0;
        internal UInt16 VersionNeeded = 0;
        internal UInt32 DosDateTime = 0;
        internal UInt16 CompressionMethod = 0;
        /// <summary>
        /// General purpose bit flags, kept so that a rewritten central directory repeats them.
        /// </summary>
        internal UInt16 Flags = 0;

        internal UInt16 DiskNumber = 0;
        internal UInt32 LCDSize = 0;
        internal UInt32 LCDOffset = 0;
        internal UInt32 Signature = 0;
        /// <summary>
        /// The byte arrays stay null until set, so code reading them must check for null.
        /// </summary>
        internal byte[] FileNameBytes = null;

        internal byte[] CommentBytes = null;
        internal byte[] NameBytes = null;
        internal UInt16 FileNameLen = 0;
        internal UInt16 ExtraLength = 0;
        internal UInt16 CommentLength = 0;

        internal UInt16 StartDisk = 0;
        internal UInt16 InternalAttributes = 0;
        internal byte[] Header = null;
        internal UInt16 EntryIndex = 0;
        internal UInt32 Index = 0;

        /// <summary>
        /// Internal so entries are only created inside the library, not by callers.
        /// </summary>
        internal ZipFile()
        { }

        /// <summary>
        /// Never read or written by the library itself; it only holds whatever the caller stores.
        /// </summary>
        object tag = null;

        /// <summary>
        /// the user tag.
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// file attributes.
        /// </summary>
        public System.IO.FileAttributes Attributes
        {
            get { return Attribs; }
            set { Attribs = value; }
        }

        /// <summary>
        /// the creating time.
        /// </summary>
        public System.DateTime CreationTime
        {
            // The times, names, sizes and flags are read-only to callers; only Attributes and Tag
            // can be set from outside.
            get { return CreatedTime; }
        }

        /// <summary>
        /// the last access time.
        /// </summary>
        public System.DateTime LastAccessTime
        {
            get { return AccessTime; }
        }

        /// <summary>
        /// the last modification time.
        /// </summary>
        public System.DateTime LastWriteTime
        {
            get { return ModifiedTime; }
        }

        /// <summary>
        /// the full path of the file.
        /// </summary>
        public string FullName
        {
            get { return EntryPath; }
        }

        /// <summary>
        /// the file name.
        /// </summary>
        public string Name
        {
            get { return EntryName; }
        }

        /// <summary>
        /// the original file length.
        /// </summary>
        public long Length
        {
            get { return ByteSize; }
        }

        /// <summary>
        /// the length of the file in the zip file.
        /// </summary>
        public long CompressedSize
        {
            get { return CompressedLength; }
            internal set { CompressedLength = value; }
        }

        /// <summary>
        /// true: it is a directory.
        /// </summary>
        public bool IsDirectory
        {
            get { return DirectoryFlag; }
        }

        /// <summary>
        /// true: the file is encrypted.
        /// </summary>
        public bool Encrypted
        {
            get { return IsEncrypted; }
            internal set { IsEncrypted = value; }
        }
    }
}
