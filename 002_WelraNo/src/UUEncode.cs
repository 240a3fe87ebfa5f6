/*
 * Finds uuencoded files inside a stream and decodes their bodies. LoadEntries reads the whole
 * stream into memory and walks it line by line with ByteCursor. Each line starting with "begin"
 * opens an entry, named from the rest of that line, whose body runs up to the next line starting
 * with "end". For each entry it runs Decode with no target array, which only counts decoded bytes,
 * to fill ByteSize. Decode turns four printable characters into three bytes, reads each line's
 * first character as that line's byte count, and reports progress through a handler that can
 * cancel.
 */
namespace WelraNo
{
    using System;
    using System.IO;
    using System.Collections;
    internal sealed class UUEncode
    {
        /// <summary>
        /// Header's HighBound, CCDOffset and Total are reset to 0, and Count is set from the
        /// entries found. Entries found before an unterminated block are still returned.
        /// </summary>
        public static ArrayList LoadEntries(ref Stream BodyStream, ref ArchiveInfo Header, ZipArchive.OnLoadingEventHandler EventHandler, Object sender) {
            ArrayList sFiles=new ArrayList();
            // Seeks to the start and reads Length bytes into one buffer, so the whole archive sits
            // in memory and its length must fit in an Int32.
            BodyStream.Seek(0, System.IO.SeekOrigin.Begin);
            long Length=BodyStream.Length;
            byte[] sBuffer=new byte[Length];
            BodyStream.Read(sBuffer, 0, (Int32)Length);
            ByteCursor ptr=ByteCursor.FromBytes(sBuffer);
            Header.HighBound=0;
            Header.CCDOffset=0;
            Header.Total=0;
            while(true)
            {
                // This test only runs at line starts, since ptr is otherwise moved only by
                // SkipLine. The match is case-insensitive.
                if(ByteCursor.CompareFirstIgnoreCase(ptr, "begin", "begin".Length)==0)
                {
                    int	sOffset=ptr.Position;
                    ptr=ByteCursor.AdvanceBy(ptr, "begin".Length);
                    // Steps over "begin" and the one byte after it.
                    ptr=ByteCursor.Next(ptr);
                    if(ptr.IsNull()) {
                        break;
                    }
                    ByteCursor	sFilenameIndex=ptr.Clone();
                    while(sFilenameIndex.Current==' ') {
                        sFilenameIndex=ByteCursor.Next(sFilenameIndex);
                    }
                    // For "begin 644 file.txt\n" the cursor starts at '6', the first space is
                    // found after "644", and the name is read from there. If a newline comes
                    // before any space or tab, as in "begin file\n", the name starts at the first
                    // non-space after "begin".
                    ByteCursor index=sFilenameIndex.IndexOfAny(" \t\n");
                    if(index!=null && index.Current!='\n')
                    {
                        sFilenameIndex=index.Clone();
                    }
                    ByteCursor sFilenameIndexEnd=sFilenameIndex.SkipLine();
                    if(sFilenameIndexEnd==null)
                    {
                        break;
                    }
                    // The span up to the start of the next line is trimmed of spaces, tabs, CR and
                    // LF, leaving "file.txt" in the example above.
                    string sFilename=sFilenameIndex.ToString(ByteCursor.DistanceBetween(sFilenameIndexEnd, sFilenameIndex)).Trim(" \r\n\t".ToCharArray());
                    sFilenameIndex=sFilenameIndexEnd.Clone();
                    ptr=sFilenameIndex.Clone();
                    ByteCursor	sOldplace=ptr.Clone();
                    // The "end" test runs from the second line after the header onward, because
                    // the first SkipLine already moves past the first body line. If no such line
                    // exists, the whole scan stops.
                    while((sOldplace=sOldplace.SkipLine())!=null)
                    {
                        if(sOldplace.IsNull()) {
                            sOldplace=null;
                            break;
                        }
                        if(ByteCursor.CompareFirstIgnoreCase(sOldplace, "end", "end".Length)==0)
                        {
                            break;
                        }
                    }
                    if(sOldplace==null)
                    {
                        break;
                    }
                    ZipFile sKeys=new ZipFile();
                    sKeys.EntryName=sFilename;
                    sKeys.Format=CompressionFormat.UUEncode;
                    sKeys.EntryPath=sFilename;
                    sKeys.Index=(UInt32)sFiles.Count;
                    sKeys.Offset=sOffset;
                    // Offset is where "begin" sits and BodyOffset is the first encoded line.
                    // RawSize counts the encoded bytes up to the "end" line, and CompressedLength
                    // runs from "begin" through the three letters of "end".
                    sKeys.BodyOffset=sFilenameIndex.Position;
                    sKeys.RawSize=sOldplace.Position-sFilenameIndex.Position;
                    sKeys.CompressedLength=sOldplace.Position+"end".Length-sOffset;
                    byte[] sTmpBuffer=new byte[sKeys.RawSize];
                    System.Buffer.BlockCopy(sFilenameIndex.Buffer, sFilenameIndex.Position, sTmpBuffer, 0, sTmpBuffer.Length);
                    byte[] sSymlink = null;
                    // Target and handler are null here, so Decode sums the line byte counts
                    // without writing anything, which gives the decoded size.
                    sKeys.ByteSize=UUEncode.Decode(null, null, sTmpBuffer, 0, sTmpBuffer.Length, ref sSymlink, null);
                    if(EventHandler!=null)
                    {
                        bool cancel=false;
                        // The entry count so far plus one is passed as both progress arguments.
                        // Setting cancel throws UserTerminatedException.
                        EventHandler(sender, sKeys, sFiles.Count+1, sFiles.Count+1, ref cancel);
                        if(cancel) {
                            throw new UserTerminatedException();
                        }
                    }
                    sKeys.IsValid=true;
                    sFiles.Add(sKeys);
                    // Scanning resumes on the line after "end".
                    ptr=sOldplace.SkipLine();
                    if(ptr==null)
                    {
                        break;
                    }
                }
                else
                {
                    ptr=ptr.SkipLine();
                    if(ptr==null)
                    {
                        break;
                    }
                }
            }
            Header.Count=(UInt32)sFiles.Count;
            return sFiles;
        }
        public static Int32 Decode(object sender, ZipFile sKeys, byte[] Buffer, int Offset, Int32 Length, ref byte[] Target, ZipArchive.OnExtractingEventHandler EventHandler) {
            // The start notification reads sKeys.Length, so a handler needs a non-null sKeys.
            if(EventHandler!=null)
            {
                bool cancel=false;
                EventHandler(sender, sKeys, 0, sKeys.Length, ref cancel);
                if(cancel) {
                    throw new UserTerminatedException();
                }
            }
            Int32 nLength=0;
            // Empty input returns 0 before any cursor is built.
            if(Length==0) {
                return nLength;
            }
            // nLine becomes nonzero once the current line's count character has been read. nLeft
            // is how many decoded bytes that line still owes.
            int nLine=0;
            int nLeft=0;
            Int32 x=0;
            ByteCursor Source=ByteCursor.FromBytes(Buffer);
            Source=ByteCursor.AdvanceBy(Source, Offset);
            ByteCursor	End=Source.Clone();
            End=ByteCursor.AdvanceBy(End, Length);
            int sIndex;
            sIndex=0;
            while(Source.Position!=End.Position)
            {
                byte ptr;
                byte[] sBytes=new byte[4];
                x=0;
                // Collects up to four 6-bit values. sBytes is fresh and zeroed each round, so a
                // short final group decodes with zeros.
                do {
                    ptr=Source.Peek();
                    Source=ByteCursor.Next(Source);
                    // '`' stands for zero, like space: both become 0 after subtracting 32.
                    if(ptr=='`')
                    {
                        ptr=(byte)' ';
                    }
                    else if(ptr==13 || ptr==10)
                    {
                        // CRLF is consumed as one break, and nLine is reset so the next character
                        // is read as the new line's count. Decoding of the group stops if the byte
                        // after the break reads 0, as Peek also returns at the buffer's end.
                        if(ptr==13 && Source.Peek()==10) {
                            Source=ByteCursor.Next(Source);
                        }
                        if(Source.Peek()==0) {
                            break;
                        }
                        nLine=0;
                    }
                    else if(ptr==0)
                    {
                        break;
                    }
                    // While no count has been read, spaces and control bytes are skipped. Once
                    // inside a line, every byte except a line break is taken.
                    if(ptr>32 || nLine>0)
                    {
                        // Example: in the line "#0V%T", '#' 35 gives count 3, then '0' gives 16,
                        // 'V' 54, '%' 5 and 'T' 52.
                        ptr-=32;
                        if(nLine==0)
                        {
                            nLine=ptr;
                            nLeft=ptr;
                        }
                        else
                        {
                            sBytes[x]=ptr;
                            x++;
                        }
                    }
                } while(End.Position > Source.Position && x<4);
                // Each group yields at most three bytes. The last group of a line yields only what
                // nLeft still allows.
                int nCount=Math.Min(3, nLeft);
                // Bytes are written only if Target exists and has room. nLength advances either
                // way, so a null Target turns this into a size count.
                if(Target!=null && nLength+nCount<=Target.Length)
                {
                    // The byte casts keep only the low 8 bits. Values 16, 54, 5, 52 give 64+3=67
                    // 'C', then 865 truncated to 97 'a', then 372 truncated to 116 't', so "#0V%T"
                    // decodes to "Cat".
                    byte[] sDecoded={(byte)((sBytes[0] << 2) + (sBytes[1] >> 4)), (byte)((sBytes[1] << 4) + (sBytes[2] >> 2)), (byte)((sBytes[2] << 6) + sBytes[3])};
                    System.Buffer.BlockCopy(sDecoded, 0, Target, nLength, nCount);
                }
                nLength+=nCount;
                nLeft-=nCount;
                if(EventHandler!=null) 
                {
                    // Reports progress after about a thousand groups, or when nLength equals
                    // sKeys.Length exactly, and resets sIndex after each report.
                    if(sIndex++>1000 || nLength==sKeys.Length)
                    {
                    sIndex=0;
                        bool cancel=false;
                        EventHandler(sender, sKeys, nLength, sKeys.Length, ref cancel);
                        if(cancel) {
                            throw new UserTerminatedException();
                        }
                    }
                }
            }
            return nLength;
        }
    }
}
