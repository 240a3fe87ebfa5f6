using System;
using System.Collections;
using System.IO;

namespace WelraNo
{
    /// <summary>
    /// Zip archive reader: end record, central directory, local headers and entry data.
    /// </summary>
    internal sealed class ZipReader
    {
        /// <summary>
        /// CRC-32 table (polynomial 0xEDB88320)
        /// </summary>
        private static readonly uint[] m_crcTable = MakeCrcTable();

        /// <summary>
        /// Decoded data of the opened entry
        /// </summary>
        private System.IO.Stream m_data = null;

        /// <summary>
        /// Compressed bytes of the opened entry, decrypted
        /// </summary>
        private EntryStream m_entry = null;

        /// <summary>
        /// Running CRC-32 of the decoded data
        /// </summary>
        private uint m_crc = 0xFFFFFFFFu;

        /// <summary>
        /// Checks a key for the product. No key scheme is known, so every key is refused.
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="productId">Product id</param>
        /// <param name="complete">All initialisation steps have run</param>
        /// <returns>Always false</returns>
        public static bool Verify(string key, string productId, bool complete)
        {
            return false;
        }

        /// <summary>
        /// Checks a key for the type. No key scheme is known, so every key is refused.
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="type">Licensed type</param>
        /// <returns>Always false</returns>
        public static bool Verify(string key, System.Type type)
        {
            return false;
        }

        /// <summary>
        /// Finds the end record and reads Start, Count and CCDOffset from it
        /// </summary>
        /// <param name="s">Archive stream</param>
        /// <param name="info">Archive meta info</param>
        public static void GetLCD(ref System.IO.Stream s, ref ArchiveInfo info)
        {
            // The end record is 22 bytes plus a comment of at most 65535 bytes, so only that tail
            // has to be searched.
            long tail = Math.Min(s.Length, 22L + 65535L);
            s.Seek(s.Length - tail, System.IO.SeekOrigin.Begin);
            byte[] buffer = ReadBytes(s, (int)tail);

            int pos = buffer.Length - 22;
            while (pos >= 0 && ToUInt32(buffer, pos) != 0x06054B50u)
            {
                pos--;
            }

            if (pos < 0)
            {
                throw new CorruptedZipFileException("end of central directory not found");
            }

            long recordPosition = s.Length - tail + pos;

            // zip puts a Zip64 end record (56 bytes) and its locator (20 bytes) between the
            // directory and the end record when its input comes from a pipe.
            if (pos >= 76 && ToUInt32(buffer, pos - 20) == 0x07064B50u && ToUInt32(buffer, pos - 76) == 0x06064B50u)
            {
                recordPosition -= 76;
            }

            uint directorySize = ToUInt32(buffer, pos + 12);
            uint directoryOffset = ToUInt32(buffer, pos + 16);

            // Data in front of the archive moves the whole archive, while the offsets inside it
            // stay relative to its first byte.
            info.Start = recordPosition - directorySize - directoryOffset;
            info.CCDOffset = directoryOffset;
            info.Count = ToUInt16(buffer, pos + 10);

            if (info.Start < 0L)
            {
                throw new CorruptedZipFileException("central directory out of range");
            }
        }

        /// <summary>
        /// Reads every central directory record into ZipFile objects
        /// </summary>
        /// <param name="s">Archive stream</param>
        /// <param name="info">Archive meta info from GetLCD</param>
        /// <param name="h">Loading event handler</param>
        /// <param name="sender">Sender passed to h</param>
        /// <param name="charset">Filename charset</param>
        /// <returns>List of ZipFile</returns>
        public static ArrayList LoadProcess(ref System.IO.Stream s, ref ArchiveInfo info, ZipArchive.OnLoadingEventHandler h, object sender, ref string charset)
        {
            ArrayList files = new ArrayList();
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(charset);

            s.Seek(info.Start + info.CCDOffset, System.IO.SeekOrigin.Begin);

            for (uint i = 0; i < info.Count; i++)
            {
                byte[] record = ReadBytes(s, 46);

                if (ToUInt32(record, 0) != 0x02014B50u)
                {
                    throw new CorruptedZipFileException("bad central directory record");
                }

                ZipFile z = new ZipFile();
                z.VersionMadeBy = ToUInt16(record, 4);
                z.VersionNeeded = ToUInt16(record, 6);
                z.Flags = ToUInt16(record, 8);
                z.CompressionMethod = ToUInt16(record, 10);
                z.DosDateTime = ToUInt32(record, 12);
                z.Crc32 = ToUInt32(record, 16);
                z.CompressedSize = ToUInt32(record, 20);
                z.ByteSize = ToUInt32(record, 24);
                z.FileNameLen = ToUInt16(record, 28);
                z.ExtraLength = ToUInt16(record, 30);
                z.CommentLength = ToUInt16(record, 32);
                z.StartDisk = ToUInt16(record, 34);
                z.InternalAttributes = ToUInt16(record, 36);
                z.Signature = ToUInt32(record, 38);
                z.Offset = ToUInt32(record, 42);

                z.FileNameBytes = ReadBytes(s, z.FileNameLen);
                ReadBytes(s, z.ExtraLength);
                z.CommentBytes = ReadBytes(s, z.CommentLength);

                z.Encrypted = (z.Flags & 1) != 0;
                z.Attribs = (System.IO.FileAttributes)(z.Signature & 0xFFFFu);
                z.CreatedTime = z.AccessTime = z.ModifiedTime = ToDateTime(z.DosDateTime);

                // Bit 11 marks names stored in UTF-8, whatever the charset says.
                string name = ((z.Flags & 0x800) != 0 ? System.Text.Encoding.UTF8 : encoding).GetString(z.FileNameBytes);

                // A folder ends with a separator, or carries the DOS folder bit or the Unix
                // folder mode in the high word.
                z.DirectoryFlag = name.EndsWith("\\") || name.EndsWith("/") ||
                    (z.Signature & 0x10u) != 0 || ((z.Signature >> 16) & 0xF000u) == 0x4000u;

                z.EntryPath = name.TrimEnd("\\/".ToCharArray());
                z.EntryName = z.EntryPath.Substring(z.EntryPath.LastIndexOfAny("\\/".ToCharArray()) + 1);
                z.Index = i;
                z.IsValid = true;

                if (h != null)
                {
                    bool cancel = false;
                    h(sender, z, i + 1, info.Count, ref cancel);

                    if (cancel)
                    {
                        throw new UserTerminatedException();
                    }
                }

                files.Add(z);
            }

            return files;
        }

        /// <summary>
        /// Opens the entry's data for Read
        /// </summary>
        /// <param name="z">Zip file meta info, ArchiveStart set</param>
        /// <param name="password">Password</param>
        /// <param name="s">Archive stream</param>
        public void Open(ZipFile z, string password, ref System.IO.Stream s)
        {
            s.Seek(z.ArchiveStart + z.Offset, System.IO.SeekOrigin.Begin);
            byte[] header = ReadBytes(s, 30);

            if (ToUInt32(header, 0) != 0x04034B50u)
            {
                throw new CorruptedZipFileException("bad local header");
            }

            z.LCDSize = (uint)(ToUInt16(header, 26) + ToUInt16(header, 28));
            z.LCDOffset = (uint)(z.Offset + 30 + z.LCDSize);

            if (z.CompressionMethod != 0 && z.CompressionMethod != 8)
            {
                throw new CorruptedZipFileException("unsupported compression method " + z.CompressionMethod);
            }

            m_entry = new EntryStream();
            m_entry.Source = s;
            m_entry.Next = z.ArchiveStart + z.LCDOffset;
            m_entry.Left = z.CompressedSize;

            if (z.Encrypted)
            {
                if (password == null || password.Length == 0)
                {
                    throw new InvalidZipPasswordException();
                }

                m_entry.Keys = InitKeys(password);
                byte[] check = new byte[12];

                if (m_entry.Read(check, 0, 12) != 12)
                {
                    throw new CorruptedZipFileException("encryption header missing");
                }

                // With a data descriptor (local flag bit 3) the CRC was not known when the header
                // was made, so the DOS time's high byte stands in for it.
                uint expected = ((ToUInt16(header, 6) & 8) != 0 ? z.DosDateTime >> 8 : z.Crc32 >> 24) & 0xFFu;

                if (check[11] != expected)
                {
                    throw new InvalidZipPasswordException();
                }
            }

            m_data = (z.CompressionMethod == 8 ? (System.IO.Stream)new System.IO.Compression.DeflateStream(m_entry, System.IO.Compression.CompressionMode.Decompress, true) : m_entry);
            m_crc = 0xFFFFFFFFu;
        }

        /// <summary>
        /// Reads the next decoded bytes of the opened entry
        /// </summary>
        /// <param name="z">Zip file meta info</param>
        /// <param name="s">Archive stream</param>
        /// <param name="buffer">Target buffer</param>
        /// <param name="offset">Offset in buffer</param>
        /// <param name="count">Maximum count</param>
        /// <returns>Count of bytes read, 0 at the end</returns>
        public uint Read(ZipFile z, System.IO.Stream s, byte[] buffer, int offset, uint count)
        {
            m_entry.Source = s;
            int read;

            try
            {
                read = m_data.Read(buffer, offset, (int)count);
            }
            catch (Exception ex)
            {
                // The framework reports bad deflate data as InvalidDataException, Mono as
                // IOException.
                if (!(ex is System.IO.InvalidDataException || ex is System.IO.IOException))
                {
                    throw;
                }

                throw BadData(z, "bad compressed data");
            }

            m_crc = UpdateCrc(m_crc, buffer, offset, read);

            if (read == 0 && ~m_crc != z.Crc32)
            {
                throw BadData(z, "CRC mismatch");
            }

            return (uint)read;
        }

        /// <summary>
        /// Bad data of an encrypted entry means a wrong password that passed the one-byte check,
        /// so ZipArchive asks for another; otherwise the archive is corrupted
        /// </summary>
        private static Exception BadData(ZipFile z, string detail)
        {
            if (z.Encrypted)
            {
                return new InvalidZipPasswordException();
            }

            return new CorruptedZipFileException(detail);
        }

        /// <summary>
        /// Continues a CRC-32 over count bytes of buffer; start from 0xFFFFFFFF, invert at the end
        /// </summary>
        internal static uint UpdateCrc(uint crc, byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                crc = m_crcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }

            return crc;
        }

        /// <summary>
        /// The three keys of the traditional zip cipher, set up from the password
        /// </summary>
        internal static uint[] InitKeys(string password)
        {
            uint[] keys = new uint[3] { 0x12345678u, 0x23456789u, 0x34567890u };

            foreach (byte b in System.Text.Encoding.Default.GetBytes(password))
            {
                UpdateKeys(keys, b);
            }

            return keys;
        }

        /// <summary>
        /// Moves the cipher keys on by one plain byte
        /// </summary>
        internal static void UpdateKeys(uint[] keys, byte plain)
        {
            keys[0] = m_crcTable[(keys[0] ^ plain) & 0xFF] ^ (keys[0] >> 8);
            keys[1] = (keys[1] + (keys[0] & 0xFF)) * 134775813u + 1u;
            keys[2] = m_crcTable[(keys[2] ^ (keys[1] >> 24)) & 0xFF] ^ (keys[2] >> 8);
        }

        /// <summary>
        /// The next byte of the cipher's key stream
        /// </summary>
        internal static byte KeyByte(uint[] keys)
        {
            uint temp = (keys[2] | 2u) & 0xFFFFu;
            return (byte)((temp * (temp ^ 1u)) >> 8);
        }

        /// <summary>
        /// Little-endian 16-bit value
        /// </summary>
        private static ushort ToUInt16(byte[] b, int at)
        {
            return (ushort)(b[at] | (b[at + 1] << 8));
        }

        /// <summary>
        /// Little-endian 32-bit value
        /// </summary>
        private static uint ToUInt32(byte[] b, int at)
        {
            return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24));
        }

        /// <summary>
        /// Reads exactly count bytes; a short archive is corrupted
        /// </summary>
        private static byte[] ReadBytes(System.IO.Stream s, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            int read;

            while (done < count && (read = s.Read(buffer, done, count - done)) > 0)
            {
                done += read;
            }

            if (done < count)
            {
                throw new CorruptedZipFileException("unexpected end of archive");
            }

            return buffer;
        }

        /// <summary>
        /// DOS date (high word) and time (low word) to DateTime, in 2-second steps
        /// </summary>
        private static DateTime ToDateTime(uint dos)
        {
            // A zero date has month and day 0, which DateTime refuses; 1980-01-01 stands for it.
            return new DateTime(
                (int)(1980 + (dos >> 25)),
                (int)Math.Max(1u, (dos >> 21) & 15u),
                (int)Math.Max(1u, (dos >> 16) & 31u),
                (int)((dos >> 11) & 31u),
                (int)((dos >> 5) & 63u),
                (int)((dos & 31u) * 2u)
            );
        }

        private static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];

            for (uint n = 0; n < 256; n++)
            {
                uint c = n;

                for (int k = 0; k < 8; k++)
                {
                    c = ((c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1);
                }

                table[n] = c;
            }

            return table;
        }

        /// <summary>
        /// The compressed bytes of one entry, read from the archive and decrypted when Keys is set
        /// </summary>
        private sealed class EntryStream : System.IO.Stream
        {
            public System.IO.Stream Source;
            public long Next;
            public long Left;
            public uint[] Keys;

            public override int Read(byte[] buffer, int offset, int count)
            {
                // The position is kept here, since the archive stream is shared with the caller.
                Source.Seek(Next, System.IO.SeekOrigin.Begin);
                int read = Source.Read(buffer, offset, (int)Math.Min(count, Left));
                Next += read;
                Left -= read;

                for (int i = offset; Keys != null && i < offset + read; i++)
                {
                    buffer[i] ^= KeyByte(Keys);
                    UpdateKeys(Keys, buffer[i]);
                }

                return read;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, System.IO.SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
