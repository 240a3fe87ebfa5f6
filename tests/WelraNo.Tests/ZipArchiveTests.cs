/*
 * Exercises the library's own ZipArchive class end to end against real files in a private
 * temporary folder, together with the framework's System.IO.Compression.ZipArchive. Each test
 * builds an archive with NewArchive or the framework, often reopens it through Reload to prove the
 * bytes on disk hold, and then checks names, flags, sizes, contents and events. TempFolder gives
 * every test its own folder under the system temp path and deletes it when xUnit disposes the test
 * class. Data makes distinct, easily compressed contents keyed by a name, so any mix-up between
 * entries shows as a content mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace WelraNo.Tests
{
    /// <summary>
    /// A folder of the test's own, given in full as a caller gives C:\out.
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format gives 32 hex digits, so the folder name is unique per instance;
        /// xUnit makes a new instance per test, so tests never share files.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "welrano-" + Guid.NewGuid().ToString("N"));

        protected TempFolder()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            // Deletes recursively, since tests leave extracted trees and archives inside.
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Every part is joined under Dir, so P("src", "docs") yields Dir\src\docs.
        /// </summary>
        protected string P(params string[] parts)
        {
            return Path.Combine(new[] { Dir }.Concat(parts).ToArray());
        }
    }

    public class ZipArchiveTests : TempFolder
    {
        /// <summary>
        /// The second is even because DOS time stamps in zip headers keep two-second steps; an odd
        /// second would not survive a round trip and the equality checks would fail.
        /// </summary>
        static readonly DateTime When = new DateTime(2021, 3, 4, 5, 6, 8);

        static byte[] Data(string name)
        {
            // Content length grows with the name: for "a.txt" it is 8 + 5 + 1500 = 1513 bytes,
            // mostly repeated 'x', which is why a compressed size below the length can be
            // asserted.
            return Encoding.ASCII.GetBytes("data of " + name + new string('x', name.Length * 300));
        }

        static string[] Names(WelraNo.ZipArchive a)
        {
            return a.Files.Select(z => z.FullName).ToArray();
        }

        /// <summary>
        /// Create is called with true here; the first test shows that false refuses a file that
        /// already exists.
        /// </summary>
        WelraNo.ZipArchive NewArchive(string name, params string[] entries)
        {
            var a = new WelraNo.ZipArchive("any key");
            a.Create(P(name), true);
            foreach (string e in entries)
            {
                a.AddFile(e, Data(e), null, FileAttributes.Archive, When);
            }
            return a;
        }

        WelraNo.ZipArchive Reload(string name)
        {
            var a = new WelraNo.ZipArchive("any key");
            a.Load(P(name));
            return a;
        }

        /// <summary>
        /// Each file's content is Data of its bare file name, so "sub/b.txt" holds Data("b.txt"),
        /// which the extraction checks rely on.
        /// </summary>
        void MakeTree(string root, params string[] files)
        {
            foreach (string f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(P("src", root, f)));
                File.WriteAllBytes(P("src", root, f), Data(Path.GetFileName(f)));
            }
        }

        [Fact]
        public void CreateWritesAnEmptyArchiveToAFileOrAStream()
        {
            var a = new WelraNo.ZipArchive("key");
            // An empty archive is only the 22-byte end of central directory record, as the zip
            // format fixes it with no comment.
            a.Create(P("new.zip"), false);
            Assert.Empty(a.Files);
            Assert.Equal(22, new FileInfo(P("new.zip")).Length);
            Assert.Throws<IOException>(() => new WelraNo.ZipArchive("key").Create(P("new.zip"), false));

            // Data in front of the archive stays and is skipped.
            var s = new MemoryStream();
            // After the write the position is 5, so Create begins the archive behind the five zero
            // bytes rather than over them.
            s.Write(new byte[5], 0, 5);
            var b = new WelraNo.ZipArchive("key");
            b.Create(s);
            b.AddFile("x.txt", Data("x"), null, FileAttributes.Normal, When);
            var c = new WelraNo.ZipArchive("key");
            c.Load(s);
            Assert.Equal(Data("x"), c.ExtractTo(c.Files[0], null));
        }

        [Fact]
        public void LoadListsEntriesFromAFileAndAStream()
        {
            var a = NewArchive("l.zip");
            a.AddFile("a.txt", Data("a"), null, FileAttributes.ReadOnly | FileAttributes.Archive, When);
            a.AddFile("folder", new byte[0], null, FileAttributes.Directory, When);
            a.AddFile("s.txt", Data("s"), "pw", FileAttributes.Archive, When);

            var fromFile = new WelraNo.ZipArchive("key");
            var seen = new List<string>();
            // The handler gets a one-based count and the total, so the expected list below also
            // pins the callback order to the archive order.
            fromFile.OnLoading += (object sender, ZipFile z, long loaded, long total, ref bool cancel) => seen.Add(z.Name + " " + loaded + "/" + total);
            fromFile.Load(P("l.zip"));
            Assert.Equal(new[] { "a.txt 1/3", "folder 2/3", "s.txt 3/3" }, seen);

            using (FileStream fs = File.OpenRead(P("l.zip")))
            {
                var fromStream = new WelraNo.ZipArchive("key");
                fromStream.Load(fs);
                // The same checks run on both lists, so loading from a path and from an open
                // stream must agree field by field.
                foreach (ZipFile[] list in new[] { fromFile.Files, fromStream.Files })
                {
                    Assert.Equal(new[] { "a.txt", "folder", "s.txt" }, list.Select(z => z.FullName));
                    Assert.Equal(new[] { false, true, false }, list.Select(z => z.IsDirectory));
                    Assert.Equal(new[] { false, false, true }, list.Select(z => z.Encrypted));
                    Assert.Equal(new long[] { Data("a").Length, 0, Data("s").Length }, list.Select(z => z.Length));
                    // Only the first entry is compared, since Data's repetitive content is sure to
                    // shrink under compression.
                    Assert.True(list[0].CompressedSize < list[0].Length);
                    Assert.All(list, z => Assert.Equal(When, z.LastWriteTime));
                    Assert.Equal(When, list[0].CreationTime);
                    Assert.Equal(FileAttributes.ReadOnly | FileAttributes.Archive, list[0].Attributes);
                }
            }
        }

        [Fact]
        public void CancelInOnLoadingLeavesNoArchive()
        {
            NewArchive("c.zip", "a.txt", "b.txt");
            var a = new WelraNo.ZipArchive("key");
            int calls = 0;
            // Cancel is set on the first callback, so Load must stop after one entry and raise
            // UserTerminatedException.
            a.OnLoading += (object s, ZipFile z, long l, long t, ref bool cancel) => { calls++; cancel = true; };
            Assert.Throws<UserTerminatedException>(() => a.Load(P("c.zip")));
            Assert.Equal(1, calls);
            // A cancelled Load leaves the object as if nothing were loaded, so later calls get the
            // same refusal as before Load or Create.
            Assert.Equal("Object does not contain a valid zip archive!", Assert.Throws<Exception>(() => a.ExtractAll(P("out"), null)).Message);
        }

        [Fact]
        public void AddFileFromBytesAStreamAndDisk()
        {
            File.WriteAllBytes(P("disk.txt"), Data("disk"));
            var a = NewArchive("add.zip", "bytes.txt");
            var s = new MemoryStream(Data("stream"));
            // AddFile reads from the stream's current position, so the stored entry lacks the
            // first three bytes, as the Skip(3) check confirms.
            s.Position = 3;
            a.AddFile("stream.txt", s, null, FileAttributes.Normal, When);
            // With no name given, the entry is stored under the file's bare name, "disk.txt".
            a.AddFile(P("disk.txt"), null, null);
            // The given name keeps its folder part; Name yields only the last segment, "name.txt".
            a.AddFile(P("disk.txt"), "other\\name.txt", null);

            var b = Reload("add.zip");
            Assert.Equal(new[] { "bytes.txt", "stream.txt", "disk.txt", "other\\name.txt" }, Names(b));
            Assert.Equal("name.txt", b.Files[3].Name);
            Assert.Equal(Data("bytes.txt"), b.ExtractTo(b.Files[0], null));
            Assert.Equal(Data("stream").Skip(3), b.ExtractTo(b.Files[1], null));
            Assert.Equal(Data("disk"), b.ExtractTo(b.Files[3], null));
        }

        [Fact]
        public void OnCompressingReportsProgressAndCancelKeepsTheArchive()
        {
            var a = NewArchive("p.zip", "kept.txt");
            var big = new byte[100000];
            // Seed 1 makes the random bytes the same on every run, and random data hardly
            // compresses, so the work spans many progress callbacks.
            new Random(1).NextBytes(big);
            var progress = new List<long[]>();
            a.OnCompressing += (object s, ZipFile z, long done, long total, ref bool cancel) => progress.Add(new[] { done, total });
            a.AddFile("big.bin", big, null, FileAttributes.Normal, When);
            Assert.True(progress.Count > 1);
            // The last report has done equal to total, both the full 100000 bytes.
            Assert.Equal(new long[] { big.Length, big.Length }, progress.Last());

            WelraNo.ZipArchive.OnCompressingEventHandler stop = (object s, ZipFile z, long done, long total, ref bool cancel) => cancel = true;
            a.OnCompressing += stop;
            // A cancel during compression raises UserTerminatedException and drops only that
            // entry; entries before and after stay, as the reloaded names show.
            Assert.Throws<UserTerminatedException>(() => a.AddFile("cancelled.bin", big, null, FileAttributes.Normal, When));
            a.OnCompressing -= stop;
            a.AddFile("after.txt", Data("after"), null, FileAttributes.Normal, When);

            var b = Reload("p.zip");
            Assert.Equal(new[] { "kept.txt", "big.bin", "after.txt" }, Names(b));
            Assert.Equal(big, b.ExtractTo(b.Files[1], null));
            Assert.Equal(Data("after"), b.ExtractTo(b.Files[2], null));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void AddDirectoryStoresTheTreeUnderTheFolderName(string password)
        {
            MakeTree("docs", "a.txt", "sub/b.txt");
            var a = NewArchive("dir.zip");
            a.AddDirectory(P("src", "docs"), password);
            // The order pinned here is the subfolder's contents, then the subfolder, then the
            // folder's own files, then the folder itself, with backslash separators.
            Assert.Equal(new[] { "docs\\sub\\b.txt", "docs\\sub", "docs\\a.txt", "docs" }, Names(a));
            Assert.Equal(new[] { false, true, false, true }, a.Files.Select(z => z.IsDirectory));

            var b = Reload("dir.zip");
            Assert.Equal(Names(a), Names(b));
            b.ExtractAll(P("all"), null);
            Assert.Equal(Data("a.txt"), File.ReadAllBytes(P("all", "docs", "a.txt")));
            Assert.Equal(Data("b.txt"), File.ReadAllBytes(P("all", "docs", "sub", "b.txt")));
            // The fifth argument true keeps the entry's folder path under the target, so the file
            // lands in one\docs\sub rather than directly in one.
            b.ExtractTo(b.Files[0], null, P("one"), true, true);
            Assert.Equal(Data("b.txt"), File.ReadAllBytes(P("one", "docs", "sub", "b.txt")));
        }

        [Fact]
        public void ExtractToAStreamBytesAndAFolder()
        {
            MakeTree("docs", "a.txt");
            var a = NewArchive("x.zip");
            a.AddDirectory(P("src", "docs"), null);
            ZipFile z = a.Files[0];
            var progress = new List<long>();
            a.OnExtracting += (object s, ZipFile f, long done, long total, ref bool cancel) => progress.Add(done);

            // A longer earlier content of the target is cut.
            var ms = new MemoryStream();
            // The stream is filled with 5000 zero bytes first, far more than the 1513-byte entry,
            // to show that extraction leaves no leftover tail.
            ms.Write(new byte[5000], 0, 5000);
            a.ExtractTo(z, null, ms);
            Assert.Equal(Data("a.txt"), ms.ToArray());
            // For this small entry OnExtracting fires twice, once at zero and once with the full
            // length.
            Assert.Equal(new long[] { 0, z.Length }, progress);
            Assert.Equal(Data("a.txt"), a.ExtractTo(z, null));

            // The fourth argument false refuses to replace an existing target, as the IOException
            // below shows; the fifth argument false drops the folder path, so the file lands flat.
            a.ExtractTo(z, null, P("flat"), false);
            a.ExtractTo(z, null, P("tree"), false, true);
            Assert.Equal(Data("a.txt"), File.ReadAllBytes(P("flat", "a.txt")));
            Assert.Equal(Data("a.txt"), File.ReadAllBytes(P("tree", "docs", "a.txt")));

            Assert.Throws<IOException>(() => a.ExtractTo(z, null, P("flat"), false));
            File.WriteAllText(P("flat", "a.txt"), "old");
            var asked = new List<string>();
            // Once a handler sets overwrite, the same call that threw before replaces the file and
            // asks exactly once, naming the entry.
            a.OnOverwrite += (object s, ZipFile f, string target, ref bool overwrite) => { asked.Add(f.Name); overwrite = true; };
            a.ExtractTo(z, null, P("flat"), false);
            Assert.Equal(new[] { "a.txt" }, asked);
            Assert.Equal(Data("a.txt"), File.ReadAllBytes(P("flat", "a.txt")));
        }

        [Fact]
        public void CancelInOnExtractingLeavesNoFile()
        {
            var a = NewArchive("c.zip", "a.txt");
            // The first callback reports zero and passes; the cancel comes only after data has
            // started, so the check proves a partly written file is removed.
            a.OnExtracting += (object s, ZipFile f, long done, long total, ref bool cancel) => cancel = done > 0;
            Assert.Throws<UserTerminatedException>(() => a.ExtractTo(a.Files[0], null, P("out"), true));
            Assert.False(File.Exists(P("out", "a.txt")));
        }

        [Fact]
        public void ExtractAllKeepsOrDropsTheRootFolder()
        {
            File.WriteAllBytes(P("b.txt"), Data("b.txt"));
            var a = NewArchive("r.zip");
            a.AddFile(P("b.txt"), "root\\sub\\b.txt", null);
            a.ExtractAll(P("with"), null);
            // With the third argument false, the root folder shared by every entry, here "root",
            // is dropped from each target path.
            a.ExtractAll(P("without"), null, false);
            Assert.Equal(Data("b.txt"), File.ReadAllBytes(P("with", "root", "sub", "b.txt")));
            Assert.Equal(Data("b.txt"), File.ReadAllBytes(P("without", "sub", "b.txt")));

            // An entry without a folder part leaves no common root to drop.
            a.AddFile("top.txt", Data("top.txt"), null, FileAttributes.Normal, When);
            // With "top.txt" beside "root", no shared root exists, so both keep their full paths
            // even though dropping was asked for.
            a.ExtractAll(P("mixed"), null, false);
            Assert.True(File.Exists(P("mixed", "root", "sub", "b.txt")));
            Assert.True(File.Exists(P("mixed", "top.txt")));
        }

        [Fact]
        public void APasswordProtectedEntryExtractsOnlyWithItsPassword()
        {
            var a = NewArchive("pw.zip");
            a.AddFile("s.txt", Data("s"), "right", FileAttributes.Normal, When);
            var b = Reload("pw.zip");
            ZipFile z = b.Files[0];
            Assert.True(z.Encrypted);
            Assert.Equal(Data("s"), b.ExtractTo(z, "right"));
            // A null password is refused the same way as a wrong one.
            Assert.Throws<InvalidZipPasswordException>(() => b.ExtractTo(z, "wrong"));
            Assert.Throws<InvalidZipPasswordException>(() => b.ExtractTo(z, null));

            int asked = 0;
            // The handler replaces the wrong password with the right one; extraction then
            // succeeds, and one call shows a single retry was enough.
            b.OnPasswordError += (object s, ZipFile f, ref string password) => { asked++; password = "right"; };
            b.ExtractTo(z, "wrong", P("out"), true);
            Assert.Equal(Data("s"), File.ReadAllBytes(P("out", "s.txt")));
            Assert.Equal(1, asked);
        }

        [Fact]
        public void RemoveOneAndSeveralEntries()
        {
            var a = NewArchive("rm.zip", "a.txt", "b.txt", "c.txt", "d.txt", "e.txt");
            var removed = new List<string>();
            a.OnRemoving += (s, z) => removed.Add(z.Name);
            ZipFile gone = a.Files[1];
            // Removing b leaves a, c, d, e, so the indexes in the next call point at d, a and d
            // again.
            a.Remove(gone);
            // An entry that is gone already is passed over, one given twice is removed once.
            a.Remove(new[] { a.Files[2], gone, a.Files[0], a.Files[2] });
            // After the batch only c and e are left, so index 1 is e.
            ZipFile e = a.Files[1];
            a.Remove(e);
            // The last entry, once removed, is no longer in the archive.
            a.Remove(e);
            Assert.Throws<Exception>(() => a.ExtractTo(e, null));
            Assert.Equal(new[] { "b.txt", "a.txt", "d.txt", "e.txt" }, removed);

            // Reloading from disk shows the removals were written to the file, leaving only c.
            var b = Reload("rm.zip");
            Assert.Equal(new[] { "c.txt" }, Names(b));
            Assert.Equal(Data("c.txt"), b.ExtractTo(b.Files[0], null));
        }

        [Fact]
        public void SaveAsWritesACopy()
        {
            var a = NewArchive("orig.zip", "a.txt");
            a.SaveAs(P("copy.zip"), false);
            // With false, SaveAs refuses a target that exists, just as Create does.
            Assert.Throws<IOException>(() => a.SaveAs(P("copy.zip"), false));
            var b = Reload("copy.zip");
            Assert.Equal(Data("a.txt"), b.ExtractTo(b.Files[0], null));
        }

        [Fact]
        public void FileNameCharsetDecidesHowNamesAreStoredAndRead()
        {
            var a = new WelraNo.ZipArchive("key");
            // Null and unknown names are refused with different exception types; the later
            // assignments show that charset names match regardless of case.
            Assert.Throws<ArgumentNullException>(() => a.FileNameCharset = null);
            Assert.Throws<ArgumentException>(() => a.FileNameCharset = "no-such-charset");
            a.FileNameCharset = "ISO-8859-1";
            a.Create(P("latin.zip"), true);
            a.AddFile("caf\u00e9.txt", Data("c"), null, FileAttributes.Normal, When);

            // A new object's charset must match the one used when writing for a name stored
            // without the UTF-8 mark to decode right.
            var latin = new WelraNo.ZipArchive("key") { FileNameCharset = "iso-8859-1" };
            latin.Load(P("latin.zip"));
            Assert.Equal("caf\u00e9.txt", latin.Files[0].Name);
            var utf8 = new WelraNo.ZipArchive("key") { FileNameCharset = "utf-8" };
            utf8.Load(P("latin.zip"));
            // Under Latin-1 the é is a single byte, which does not decode as UTF-8 on its own, so
            // the name read back differs.
            Assert.NotEqual("caf\u00e9.txt", utf8.Files[0].Name);

            // UTF-8 names are marked as such, so any charset reads them.
            utf8.Create(P("utf8.zip"), true);
            utf8.AddFile("caf\u00e9.txt", Data("c"), null, FileAttributes.Normal, When);
            // Load on an object already loaded replaces its entry list, so Files[0] is now the
            // entry from utf8.zip.
            latin.Load(P("utf8.zip"));
            Assert.Equal("caf\u00e9.txt", latin.Files[0].Name);
        }

        [Fact]
        public void CallsBeforeLoadOrCreateAreRefused()
        {
            var a = new WelraNo.ZipArchive("key");
            // Each call needs an archive; even Remove with an empty array is checked before doing
            // anything.
            var calls = new Action[]
            {
                () => a.AddFile("a.txt", Data("a"), null, FileAttributes.Normal, When),
                () => a.AddDirectory(Dir, null),
                () => a.ExtractAll(Dir, null),
                () => a.Remove(new ZipFile[0]),
                () => a.SaveAs(P("s.zip"), true),
            };
            foreach (Action call in calls)
            {
                Assert.Equal("Object does not contain a valid zip archive!", Assert.Throws<Exception>(call).Message);
            }
        }

        [Fact]
        public void CorruptArchivesAreReported()
        {
            File.WriteAllText(P("not.zip"), "this is no zip archive");
            Assert.Throws<CorruptedZipFileException>(() => Reload("not.zip"));

            NewArchive("good.zip", "a.txt");
            byte[] good = File.ReadAllBytes(P("good.zip"));
            // With no archive comment, the four bytes six from the end give the central
            // directory's start offset, so the next damage hits its first byte.
            int directory = BitConverter.ToInt32(good, good.Length - 6);
            Func<int, string> damage = at =>
            {
                byte[] bad = (byte[])good.Clone();
                bad[at] ^= 0x55;
                File.WriteAllBytes(P("bad.zip"), bad);
                return "bad.zip";
            };

            // A damaged central directory makes Load itself fail.
            Assert.Throws<CorruptedZipFileException>(() => Reload(damage(directory)));
            // Offset 0 hits the local header signature and 40 lies beyond the fixed 30-byte local
            // header; Load still lists the entry from the intact central directory, and only
            // extraction finds the fault.
            foreach (int at in new[] { 0, 40 })
            {
                var a = Reload(damage(at));
                Assert.Throws<CorruptedZipFileException>(() => a.ExtractTo(a.Files[0], null));
            }
        }

        [Fact]
        public void AnEntryLeadingOutsideTheTargetIsRefused()
        {
            // The framework writes the name as given, so the entry carries a parent folder step
            // with a forward slash.
            using (var za = new System.IO.Compression.ZipArchive(File.Create(P("evil.zip")), ZipArchiveMode.Create))
            using (Stream w = za.CreateEntry("../evil.txt").Open())
            {
                // Only the first ten bytes of the data are written; the content does not matter
                // here.
                w.Write(Data("e"), 0, 10);
            }
            var a = Reload("evil.zip");
            Assert.Equal("Archive entry path lies outside the target path!", Assert.Throws<Exception>(() => a.ExtractTo(a.Files[0], null, P("out"), true, true)).Message);
            // ExtractAll is refused too, and nothing may appear in the folder above the target.
            Assert.Throws<Exception>(() => a.ExtractAll(P("out"), null));
            Assert.False(File.Exists(P("evil.txt")));
        }

        [Fact]
        public void TheFrameworkReadsOurArchive()
        {
            MakeTree("docs", "a.txt");
            var a = NewArchive("ours.zip", "plain.txt");
            a.AddDirectory(P("src", "docs"), null);
            using (var za = new System.IO.Compression.ZipArchive(File.OpenRead(P("ours.zip")), ZipArchiveMode.Read))
            {
                // Our names keep backslashes as written, and the framework sees the folder entry
                // as "docs\", with a trailing separator added on write.
                Assert.Equal(new[] { "plain.txt", "docs\\a.txt", "docs\\" }, za.Entries.Select(e => e.FullName));
                var ms = new MemoryStream();
                // The framework extracts our Deflate data to the original bytes, showing both
                // sides agree on the format.
                za.Entries[1].Open().CopyTo(ms);
                Assert.Equal(Data("a.txt"), ms.ToArray());
            }
        }

        [Fact]
        public void WeReadWhatZipWritesFromAPipe()
        {
            // printf 'hello from a pipe\n' | zip -P secret p.zip -   (Info-ZIP 3.0): a Zip64 end record
            // stands before the end record, and a data descriptor makes the password check use the time.
            File.WriteAllBytes(P("p.zip"), Convert.FromBase64String(
                "UEsDBC0ACQAAAK9+jV3+rf3M//////////8BABQALQEAEAASAAAAAAAAAB4AAAAAAAAA/9OBvUuPE7thSe9Q4Ogc24sMzeKYE4aBc7sptiEGUEsHCP6t/cweAAAAAAAAABIAAAAAAAAAUEsBAh4DLQAJAAAAr36NXf6t/cweAAAAEgAAAAEAAAAAAAAAAQAAAIARAAAAAC1QSwYGLAAAAAAAAAAeAy0AAAAAAAAAAAABAAAAAAAAAAEAAAAAAAAALwAAAAAAAABpAAAAAAAAAFBLBgcAAAAAmAAAAAAAAAABAAAAUEsFBgAAAAABAAEALwAAAGkAAAAAAA=="));
            var a = Reload("p.zip");
            Assert.Equal("-", a.Files[0].FullName);
            Assert.Equal(Encoding.ASCII.GetBytes("hello from a pipe\n"), a.ExtractTo(a.Files[0], "secret"));
            // A wrong password must still be detected when the check uses the time stamp instead
            // of the CRC.
            Assert.Throws<InvalidZipPasswordException>(() => a.ExtractTo(a.Files[0], "wrong"));
        }

        [Fact]
        public void WeReadTheFrameworksArchive()
        {
            using (var za = new System.IO.Compression.ZipArchive(File.Create(P("theirs.zip")), ZipArchiveMode.Create))
            {
                foreach (var e in new[] { Tuple.Create("dir/deflated.txt", CompressionLevel.Optimal), Tuple.Create("stored.txt", CompressionLevel.NoCompression) })
                {
                    using (Stream w = za.CreateEntry(e.Item1, e.Item2).Open())
                    {
                        w.Write(Data(e.Item1), 0, Data(e.Item1).Length);
                    }
                }
                // A name ending in a slash is how the framework writes a folder entry.
                za.CreateEntry("empty/");
            }
            var a = Reload("theirs.zip");
            // Forward slashes are kept in full names, and the folder's trailing slash is dropped,
            // giving "empty".
            Assert.Equal(new[] { "dir/deflated.txt", "stored.txt", "empty" }, Names(a));
            Assert.Equal(new[] { false, false, true }, a.Files.Select(z => z.IsDirectory));
            Assert.Equal("deflated.txt", a.Files[0].Name);
            Assert.Equal(Data("dir/deflated.txt"), a.ExtractTo(a.Files[0], null));
            // The entry written with NoCompression is stored, so this checks reading an
            // uncompressed entry beside a deflated one.
            Assert.Equal(Data("stored.txt"), a.ExtractTo(a.Files[1], null));
        }
    }
}
