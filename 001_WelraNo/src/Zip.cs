using System;
using System.IO;

namespace WelraNo
{
    /// <summary>
    /// Zip archive writer: local headers, entry data, central directory and end record.
    /// </summary>
    internal sealed class Zip
    {
        /// <summary>
        /// Entry passed to OnCompressing
        /// </summary>
        public ZipFile ZipFiles = null;

        /// <summary>
        /// Archive passed to OnCompressing as sender
        /// </summary>
        public ZipArchive Archive = null;

        /// <summary>
        /// Compressing progress handler
        /// </summary>
        public ZipArchive.OnCompressingEventHandler OnCompressing = null;

        /// <summary>
        /// Writes an empty archive (an end record and no entries) at the current position
        /// </summary>
        /// <param name="s">Target stream</param>
        public void ComZip(System.IO.Stream s)
        {
            byte[] record = new byte[22];
            Put(record, 0, 0x06054B50u, 4);
            s.Write(record, 0, record.Length);
        }

        /// <summary>
        /// Writes the central directory of files and the end record at the current position, and
        /// ends the stream after them
        /// </summary>
        /// <param name="files">All entries</param>
        /// <param name="s">Target stream</param>
        /// <param name="info">Archive meta info</param>
        public void ComZipEntries(ZipFile[] files, System.IO.Stream s, ref ArchiveInfo info)
        {
            long directoryStart = s.Position;

            foreach (ZipFile z in files)
            {
                byte[] comment = (z.CommentBytes == null ? new byte[0] : z.CommentBytes);
                byte[] record = new byte[46];

                Put(record, 0, 0x02014B50u, 4);
                Put(record, 4, z.VersionMadeBy, 2);
                PutShared(record, 6, z);
                Put(record, 32, (uint)comment.Length, 2);
                Put(record, 36, z.InternalAttributes, 2);
                Put(record, 38, z.Signature, 4);
                Put(record, 42, (uint)z.Offset, 4);

                s.Write(record, 0, record.Length);
                s.Write(z.FileNameBytes, 0, z.FileNameBytes.Length);
                s.Write(comment, 0, comment.Length);
            }

            info.CCDOffset = directoryStart - info.Start;
            info.Count = (uint)files.Length;

            byte[] end = new byte[22];
            Put(end, 0, 0x06054B50u, 4);
            Put(end, 8, info.Count, 2);
            Put(end, 10, info.Count, 2);
            Put(end, 12, (uint)(s.Position - directoryStart), 4);
            Put(end, 16, (uint)info.CCDOffset, 4);
            s.Write(end, 0, end.Length);

            // Removing entries shortens the archive, so nothing may stay after the end record.
            s.SetLength(s.Position);
        }

        /// <summary>
        /// Writes the local header and data of z at the output's position
        /// </summary>
        /// <param name="z">Zip file meta info</param>
        /// <param name="password">Password, null or empty for none</param>
        /// <param name="input">Data from its position to its end; null for none</param>
        /// <param name="output">Archive stream at Start + CCDOffset</param>
        /// <param name="info">Archive meta info</param>
        /// <param name="charset">Filename charset of z.FileNameBytes</param>
        public void AddFile(ref ZipFile z, string password, System.IO.Stream input, System.IO.Stream output, ref ArchiveInfo info, string charset)
        {
            long headerPosition = output.Position;
            bool hasData = (z.DirectoryFlag == false && input != null);
            bool encrypt = (password != null && password.Length > 0);

            z.Offset = headerPosition - info.Start;
            z.VersionMadeBy = 20;
            z.VersionNeeded = 20;
            z.DosDateTime = ToDosTime(z.ModifiedTime);
            z.CompressionMethod = (ushort)(hasData ? 8 : 0);
            // Bit 11 tells other tools that the name is UTF-8.
            z.Flags = (ushort)((encrypt ? 1 : 0) | (System.Text.Encoding.GetEncoding(charset).CodePage == 65001 ? 0x800 : 0));
            z.LCDSize = (uint)z.FileNameBytes.Length;
            z.LCDOffset = (uint)(z.Offset + 30 + z.LCDSize);

            // The header is written again below, once the CRC and sizes are known.
            byte[] header = LocalHeader(z);
            output.Write(header, 0, header.Length);

            long inputStart = (hasData ? input.Position : 0L);
            long total = (hasData ? input.Length - inputStart : 0L);
            byte[] buffer = new byte[16384];
            uint crc = 0xFFFFFFFFu;
            uint[] keys = null;
            int read;

            if (encrypt)
            {
                // The encryption header ends with the CRC's high byte, so the CRC is taken in a
                // first pass over the input.
                while (hasData && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    crc = ZipReader.UpdateCrc(crc, buffer, 0, read);
                }

                if (hasData)
                {
                    input.Seek(inputStart, System.IO.SeekOrigin.Begin);
                }

                keys = ZipReader.InitKeys(password);
                byte[] check = new byte[12];
                new Random().NextBytes(check);
                check[11] = (byte)(~crc >> 24);
                Encrypt(keys, check, check.Length);
                output.Write(check, 0, check.Length);
            }

            crc = 0xFFFFFFFFu;
            long done = 0L;

            if (hasData)
            {
                System.IO.MemoryStream packed = new System.IO.MemoryStream();
                System.IO.Compression.DeflateStream deflater = new System.IO.Compression.DeflateStream(packed, System.IO.Compression.CompressionMode.Compress, true);

                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    crc = ZipReader.UpdateCrc(crc, buffer, 0, read);
                    done += read;
                    deflater.Write(buffer, 0, read);
                    Drain(packed, output, keys);

                    if (OnCompressing != null)
                    {
                        bool cancel = false;
                        OnCompressing(Archive, ZipFiles, done, total, ref cancel);

                        if (cancel)
                        {
                            // The entry overwrote the old central directory, so it is written
                            // back in the entry's place and the archive keeps what it held.
                            output.Seek(headerPosition, System.IO.SeekOrigin.Begin);
                            ComZipEntries(Archive.Files, output, ref info);
                            output.Seek(headerPosition, System.IO.SeekOrigin.Begin);
                            throw new UserTerminatedException();
                        }
                    }
                }

                deflater.Close();
                Drain(packed, output, keys);
            }

            long end = output.Position;
            z.Crc32 = ~crc;
            z.ByteSize = done;
            z.CompressedSize = end - (headerPosition + header.Length);

            output.Seek(headerPosition, System.IO.SeekOrigin.Begin);
            header = LocalHeader(z);
            output.Write(header, 0, header.Length);
            output.Seek(end, System.IO.SeekOrigin.Begin);
        }

        /// <summary>
        /// Local header of z with its name
        /// </summary>
        private static byte[] LocalHeader(ZipFile z)
        {
            byte[] header = new byte[30 + z.FileNameBytes.Length];

            Put(header, 0, 0x04034B50u, 4);
            PutShared(header, 4, z);
            System.Buffer.BlockCopy(z.FileNameBytes, 0, header, 30, z.FileNameBytes.Length);

            return header;
        }

        /// <summary>
        /// The fields that local header and central record share, version needed to name length
        /// </summary>
        private static void PutShared(byte[] b, int at, ZipFile z)
        {
            Put(b, at, z.VersionNeeded, 2);
            Put(b, at + 2, z.Flags, 2);
            Put(b, at + 4, z.CompressionMethod, 2);
            Put(b, at + 6, z.DosDateTime, 4);
            Put(b, at + 10, z.Crc32, 4);
            Put(b, at + 14, (uint)z.CompressedSize, 4);
            Put(b, at + 18, (uint)z.ByteSize, 4);
            Put(b, at + 22, (uint)z.FileNameBytes.Length, 2);
        }

        /// <summary>
        /// Moves what the deflater has written so far to the output, encrypted when keys is set
        /// </summary>
        private static void Drain(System.IO.MemoryStream packed, System.IO.Stream output, uint[] keys)
        {
            byte[] data = packed.GetBuffer();
            int length = (int)packed.Length;

            Encrypt(keys, data, length);
            output.Write(data, 0, length);
            packed.SetLength(0L);
        }

        /// <summary>
        /// Encrypts count bytes of data in place with the traditional zip cipher; no keys, no change
        /// </summary>
        private static void Encrypt(uint[] keys, byte[] data, int count)
        {
            for (int i = 0; keys != null && i < count; i++)
            {
                byte plain = data[i];
                data[i] ^= ZipReader.KeyByte(keys);
                ZipReader.UpdateKeys(keys, plain);
            }
        }

        /// <summary>
        /// DateTime to DOS date (high word) and time (low word), in 2-second steps
        /// </summary>
        private static uint ToDosTime(DateTime t)
        {
            // DOS times begin in 1980.
            if (t.Year < 1980)
            {
                t = new DateTime(1980, 1, 1);
            }

            return (uint)(((t.Year - 1980) << 25) | (t.Month << 21) | (t.Day << 16) | (t.Hour << 11) | (t.Minute << 5) | (t.Second / 2));
        }

        /// <summary>
        /// Writes value little-endian into size bytes of b at at
        /// </summary>
        private static void Put(byte[] b, int at, uint value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                b[at + i] = (byte)(value >> (8 * i));
            }
        }
    }
}
