/*
 * Checks that an archive whose Format is UUEncode loads uuencoded text, lists its entries with
 * their lengths, extracts each entry to an array, a stream and a folder, refuses creating and
 * adding, and can remove entries until its file is empty. Each test writes one of the two
 * constants through Load, which rewrites the line ends first, so CRLF and LF input must decode to
 * the same bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WelraNo.Tests
{
    public class UUEncodeTests : TempFolder
    {
        // Debian's uuencode (sharutils) output for abcd.bin (the 4 bytes abcd) and an 86-byte text.
        const string Two = @"begin 644 abcd.bin
$86)C9```
`
end
begin 644 text86.txt
M(""<N-3Q#2E%87V9M=""$H+S8]1$M266!G;G4B*3`W/D5,4UIA:&]V(RHQ.#]&
I351;8FEP=R0K,CE`1TY57&-J<7@E+#,Z04A/5EUD:W)Y)BTT.T))4`H`
`
end
";

        // The same for 1 byte (a), 45 bytes (100 to 144) and 46 bytes (150 to 195).
        const string Three = @"begin 644 one.bin
!80``
`
end
begin 644 b45.bin
M9&5F9VAI:FML;6YO<'%R<W1U=G=X>7I[?'U^?X""!@H.$A8:'B(F*BXR-CH^0
`
end
begin 644 b46.bin
MEI>8F9J;G)V>GZ""AHJ.DI::GJ*FJJZRMKJ^PL;*SM+6VM[BYNKN\O;Z_P,'""
!PP``
`
end
";

        static readonly byte[] Abcd = Encoding.ASCII.GetBytes("abcd");
        /// <summary>
        /// There are 85 printable characters and a newline, 86 bytes in all. Since i * 7 % 90 binds
        /// before + 32, i = 13 gives 91 % 90 + 32 = 33, and every character lies in 32 to 121.
        /// </summary>
        static readonly byte[] Text86 = Encoding.ASCII.GetBytes(new string(Enumerable.Range(0, 85).Select(i => (char)(32 + i * 7 % 90)).ToArray()) + "\n");

        WelraNo.ZipArchive Load(string text, string lineEnd)
        {
            // Line ends become LF first, so a CRLF already in the constant is not turned into CR
            // CR LF when lineEnd is CRLF.
            File.WriteAllText(P("in.uu"), text.Replace("\r\n", "\n").Replace("\n", lineEnd));
            var a = new WelraNo.ZipArchive("key");
            a.Format = CompressionFormat.UUEncode;
            a.Load(P("in.uu"));
            return a;
        }

        [Fact]
        public void AUuencodedFileLoadsListsAndExtracts()
        {
            var a = Load(Two, "\r\n");
            Assert.Equal(new[] { "abcd.bin", "text86.txt" }, a.Files.Select(z => z.FullName));
            foreach (var pair in a.Files.Zip(new[] { Abcd, Text86 }, Tuple.Create))
            {
                ZipFile z = pair.Item1;
                Assert.Equal(pair.Item2.Length, z.Length);
                // Each entry is extracted three ways, to an array, to a stream, and to a folder
                // where the file takes z.Name. All three must match the source bytes.
                Assert.Equal(pair.Item2, a.ExtractTo(z, null));
                var ms = new MemoryStream();
                a.ExtractTo(z, null, ms);
                Assert.Equal(pair.Item2, ms.ToArray());
                a.ExtractTo(z, null, P("out"), true);
                Assert.Equal(pair.Item2, File.ReadAllBytes(P("out", z.Name)));
            }

            // An archive loaded from uuencoded text must refuse creating and adding.
            Assert.Throws<NotSupportedException>(() => a.Create(P("new.uu"), true));
            Assert.Throws<NotSupportedException>(() => a.AddFile("x", Abcd, null, FileAttributes.Normal, DateTime.Now));

            // The last entry is removed, then the new last one.
            a.Remove(a.Files[1]);
            a.Remove(a.Files[0]);
            Assert.Empty(a.Files);
            Assert.Equal(0, new FileInfo(P("in.uu")).Length);
        }

        [Fact]
        public void LfLineEndsLoadAndDecode()
        {
            var a = Load(Two, "\n");
            Assert.Equal(new[] { "abcd.bin", "text86.txt" }, a.Files.Select(z => z.FullName));
            Assert.Equal(Abcd, a.ExtractTo(a.Files[0], null));
            Assert.Equal(Text86, a.ExtractTo(a.Files[1], null));
        }

        [Fact]
        public void EachLineDecodesTheCountItsFirstCharacterGives()
        {
            // Forty-five bytes fill exactly one data line, while 46 take a second line holding one
            // byte, so the lengths cover a line boundary.
            var a = Load(Three, "\n");
            Assert.Equal(new long[] { 1, 45, 46 }, a.Files.Select(z => z.Length));
            Assert.Equal(Encoding.ASCII.GetBytes("a"), a.ExtractTo(a.Files[0], null));
            Assert.Equal(Enumerable.Range(100, 45).Select(i => (byte)i), a.ExtractTo(a.Files[1], null));
            Assert.Equal(Enumerable.Range(150, 46).Select(i => (byte)i), a.ExtractTo(a.Files[2], null));
        }
    }
}
