/*
 * Declares an internal enum naming where an entry's data comes from: none, file or stream.
 */
using System.IO;
using System.IO.Compression;


namespace WelraNo
{
    enum EntrySource
    {
        None,
        File,
        Stream
    }
}
