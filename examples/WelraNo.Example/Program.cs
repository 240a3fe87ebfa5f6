using System;
using System.IO;

namespace WelraNo.Example
{
    /// <summary>
    /// Zips files and folders, lists the archive, then loads it again and extracts it all.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: WelraNo.Example <archive.zip> <output folder> <file or folder>...");
                return 1;
            }

            ZipArchive archive = new ZipArchive("");
            archive.Create(args[0], true);

            for (int i = 2; i < args.Length; i++)
            {
                if (Directory.Exists(args[i]))
                {
                    // AddDirectory names the entries after the folder's last segment.
                    archive.AddDirectory(args[i].TrimEnd('/', '\\'), null);
                }
                else
                {
                    archive.AddFile(args[i], null, null);
                }
            }

            foreach (ZipFile z in archive.Files)
            {
                Console.WriteLine("{0,-40} {1,10} {2,10}{3}", z.FullName, z.Length, z.CompressedSize, z.IsDirectory ? "  folder" : "");
            }

            // The library joins paths with '\', so the target folder is given in full.
            string output = Path.GetFullPath(args[1]);
            ZipArchive loaded = new ZipArchive("");
            loaded.Load(args[0]);
            loaded.ExtractAll(output, null);
            Console.WriteLine("{0} entries extracted to {1}", loaded.Files.Length, output);
            return 0;
        }
    }
}
