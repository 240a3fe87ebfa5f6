/*
 * Reads, extracts, adds and removes entries of a Zip or uuencoded archive kept either in a file or
 * in a caller's stream. Load parses the archive through ZipReader or UUEncode into an entry list
 * (m_zfs) and header info (m_gzh). Later calls work from these two and from m_ds, which stays None
 * until a Load or Create succeeds. Extraction copies an opened entry in chunks to a stream, an
 * array or a file, raising progress, overwrite and password events. Adding writes entry data where
 * the central directory began and then rewrites the directory with Zip.ComZipEntries; removal
 * moves later bytes down and fixes offsets and indexes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.CompilerServices;

namespace WelraNo
{
    /// <summary>
    /// Zip archive compress and extract class.
    /// </summary>
    public sealed class ZipArchive
    {
        /// <summary>
        /// All files in archive
        /// </summary>
        private System.Collections.ArrayList m_zfs;

        /// <summary>
        /// Archive total meta info
        /// </summary>
        private ArchiveInfo m_gzh;

        /// <summary>
        /// Archive format
        /// </summary>
        private CompressionFormat m_fmt;

        /// <summary>
        /// Zip archive path
        /// </summary>
        private string m_path = "";

        /// <summary>
        /// Zip archive data source type
        /// </summary>
        private DataSource m_ds = DataSource.File;

        /// <summary>
        /// Zip archive data stream
        /// </summary>
        private System.IO.Stream m_stream = null;

        /// <summary>
        /// Last matched password
        /// </summary>
        private string m_pw = "PASS";

        /// <summary>
        /// Filename string encoding
        /// </summary>
        private string m_fnc = System.Text.Encoding.Default.HeaderName;

        /// <summary>
        /// User data
        /// </summary>
        private object m_ud = null;

        /// <summary>
        /// Key passed to the constructor
        /// </summary>
        private string m_key = "";

        private string m_keyInfo = "";

        /// <summary>
        /// Passed together with m_key to ZipReader.Verify in each of the five initialisation steps.
        /// </summary>
        private string m_productId = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";

        private string m_productId2 = "{4F915954-0C01-4291-B9A3-472E4791871F}";

        /// <summary>
        /// Holds the result of the latest ZipReader.Verify call made by an initialisation step.
        /// When it is true, CheckLicense returns m_ready without checking the key against the type.
        /// </summary>
        private bool m_licensed;

        private bool m_checked;

        /// <summary>
        /// Set by UpdateReady once all five step flags are true. CheckLicense goes on to its type
        /// check only while this is true.
        /// </summary>
        private bool m_ready;

        /// <summary>
        /// Step flags, each set once by its matching initialisation method. Verify receives their
        /// conjunction, and UpdateReady copies the same conjunction into m_ready.
        /// </summary>
        private bool m_step1;

        private bool m_step2;

        private bool m_step3;

        private bool m_step4;

        private bool m_step5;

        private bool m_verified;

        /// <summary>
        /// Archive loading delegate
        /// </summary>
        /// <param name="sender">Archive object</param>
        /// <param name="z">File</param>
        /// <param name="loaded">Loaded size</param>
        /// <param name="total">Total size</param>
        /// <param name="cancel">Cancel flag</param>
        public delegate void OnLoadingEventHandler(
            object sender,
            ZipFile z,
            long loaded,
            long total,
            ref bool cancel
        );

        /// <summary>
        /// Archive Extracting file delegate
        /// </summary>
        /// <param name="sender">Archive object</param>
        /// <param name="z">File</param>
        /// <param name="extracted">Extracted size</param>
        /// <param name="total">Total size</param>
        /// <param name="cancel">Cancel flag</param>
        public delegate void OnExtractingEventHandler(
            object sender,
            ZipFile z,
            long extracted,
            long total,
            ref bool cancel
        );
        
        /// <summary>
        /// Archive compressing file delegate
        /// </summary>
        /// <param name="sender">Archive object</param>
        /// <param name="z">File</param>
        /// <param name="compressed">Compressed size</param>
        /// <param name="total">Total size</param>
        /// <param name="cancel">Cancel flag</param>
        public delegate void OnCompressingEventHandler(
            object sender,
            ZipFile z,
            long compressed,
            long total,
            ref bool cancel
        );
        
        /// <summary>
        /// Archive removing file delegate
        /// </summary>
        /// <param name="sender">Archive object</param>
        /// <param name="z">File</param>
        public delegate void OnRemovingEventHandler(
            object sender,
            ZipFile z
        );
        
        /// <summary>
        /// Extracting delagate on file already exists
        /// </summary>
        /// <param name="sender">Archive object</param>
        /// <param name="z">File</param>
        /// <param name="target">Target path</param>
        /// <param name="overwrite">Overwrite flag</param>
        public delegate void OnOverwriteEventHandler(
            object sender,
            ZipFile z,
            string target,
            ref bool overwrite
        );
        
        /// <summary>
        /// Extracting password wrong delegate
        /// </summary>
        /// <param name="sender">Archive object</param>
        /// <param name="z">File</param>
        /// <param name="password">User input password</param>
        public delegate void OnPasswordErrorEventHandler(
            object sender,
            ZipFile z,
            ref string password
        );

        /// <summary>
        /// Zip loading event
        /// </summary>
        public event OnLoadingEventHandler OnLoading;
        
        /// <summary>
        /// Zip Extracting file event
        /// </summary>
        public event OnExtractingEventHandler OnExtracting;

        /// <summary>
        /// Zip compressing file event
        /// </summary>
        public event OnCompressingEventHandler OnCompressing;
        
        /// <summary>
        /// Zip removing event
        /// </summary>
        public event OnRemovingEventHandler OnRemoving;
        
        /// <summary>
        /// File exists event
        /// </summary>
        public event OnOverwriteEventHandler OnOverwrite;
        
        /// <summary>
        /// File password error event
        /// </summary>
        public event OnPasswordErrorEventHandler OnPasswordError;

        /// <summary>
        /// Archive Zip instance constructor
        /// </summary>
        /// <param name="key">Key checked on initialisation</param>
        public ZipArchive(string key)
        {
            // The key is stored first because every initialisation step passes it to
            // ZipReader.Verify.
            m_key = key;
            
            // The five steps run in a fixed order, each followed by UpdateReady and CheckLicense.
            // m_step5 is set only by InitHeader, so Verify receives false as its third argument in
            // the first four steps and true only in the last. m_ready likewise becomes true only
            // after InitHeader. Every CheckLicense call sets m_ds to None, so a new object refuses
            // extraction, adding and removal until Load or Create sets a data source.
            InitPassword(true, null);
            UpdateReady(m_ds, null);
            CheckLicense();
            UpdateReady(m_ds, null);
            InitFileList(true, false, null);
            UpdateReady(m_ds, null);
            CheckLicense();
            UpdateReady(m_ds, null);
            InitStep3(true, false, true, null);
            UpdateReady(m_ds, null);
            CheckLicense();
            UpdateReady(m_ds, null);
            InitStep4(true, false, true, false, null);
            UpdateReady(m_ds, null);
            CheckLicense();
            UpdateReady(m_ds, null);
            InitHeader(true, false, true, false, true, null);
            UpdateReady(m_ds, null);
            CheckLicense();
        }

        /// <summary>
        /// Initialisation step one: clears the password
        /// </summary>
        private void InitPassword(bool s, Exception e)
        {
            // The object starts with no remembered password. ExtractTo sets m_pw once a password
            // works, and ExtractAll reuses it.
            m_pw = "";

            if (m_step1 == false) {
                m_step1 = true;
            }

            // Steps two to five have not run yet, so the third argument is false here.
            m_licensed = ZipReader.Verify(m_key, m_productId, m_step1 && m_step2 && m_step3 && m_step4 && m_step5);
        }

        /// <summary>
        /// Initialisation step two: creates the file list
        /// </summary>
        private void InitFileList(bool s, bool v, Exception e)
        {
            // ResetEntries and the Files property dereference this list, so both rely on the
            // constructor having reached this step.
            m_zfs = new System.Collections.ArrayList();

            if (m_step2 == false) {
                m_step2 = true;
            }

            m_licensed = ZipReader.Verify(m_key, m_productId, m_step1 && m_step2 && m_step3 && m_step4 && m_step5);
        }

        /// <summary>
        /// Initialisation step three
        /// </summary>
        private void InitStep3(bool s, bool v, bool z, Exception e)
        {
            if (m_step3 == false) {
                m_step3 = true;
            }

            m_licensed = ZipReader.Verify(m_key, m_productId, m_step1 && m_step2 && m_step3 && m_step4 && m_step5);
        }

        /// <summary>
        /// Initialisation step four
        /// </summary>
        private void InitStep4(bool s, bool v, bool z, bool e, Exception s3)
        {
            if (m_step4 == false) {
                m_step4 = true;
            }

            m_licensed = ZipReader.Verify(m_key, m_productId, m_step1 && m_step2 && m_step3 && m_step4 && m_step5);
        }

        /// <summary>
        /// Initialisation step five: creates the archive meta info
        /// </summary>
        private void InitHeader(bool s, bool v, bool z, bool e, bool s3, Exception d)
        {
            if (m_step5 == false) {
                m_step5 = true;
            }

            // CreateEntry reads m_gzh.Count and extraction reads m_gzh.Start, so the header object
            // must exist before either runs. ProcessStream fills it when an archive is loaded.
            m_gzh = new ArchiveInfo();

            m_licensed = ZipReader.Verify(m_key, m_productId, m_step1 && m_step2 && m_step3 && m_step4 && m_step5);
        }

        /// <summary>
        /// Resets the data source and checks the key against this type
        /// </summary>
        private bool CheckLicense()
        {
            // The data source is reset on every call, whatever the checks below decide.
            m_ds = DataSource.None;

            // The type check is reached only when every step is done, m_ready is set and the
            // product check failed. Otherwise m_ready is returned unchanged.
            if (!m_ready || !m_step1 || !m_step2 || !m_step3 || !m_step4 || !m_step5 || m_licensed) {
                return m_ready;
            }

            return ZipReader.Verify(m_key, GetType());
        }

        /// <summary>
        /// Updates the ready flag from the initialisation steps
        /// </summary>
        private void UpdateReady(DataSource s, Exception e)
        {
            // Readiness is recomputed from the flags on each call, so it stays false until
            // InitHeader has set m_step5.
            m_ready = m_step1 && m_step2 && m_step3 && m_step4 && m_step5;
        }

        /// <summary>
        /// Archive user data
        /// </summary>
        public object Tag
        {
            get
            {
                object result = m_ud;
                return result;
            }
            set
            {
                m_ud = value;
            }
        }

        /// <summary>
        /// Archive filename charset e.g. "unicode"
        /// </summary>
        public string FileNameCharset
        {
            get
            {
                string result = m_fnc;
                return result;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Charset");
                }

                // GetEncoding is called only to validate the name: an unknown charset throws here
                // and leaves m_fnc unchanged. The name is then stored in lower case, so "UTF-8"
                // becomes "utf-8". CreateEntry looks it up again for every new entry name. Loading
                // a Zip archive may also replace it, since ProcessStream passes it by reference.
                System.Text.Encoding.GetEncoding(value);

                m_fnc = value.ToLower();
            }
        }

        /// <summary>
        /// Archive format
        /// </summary>
        public CompressionFormat Format
        {
            get
            {
                CompressionFormat result = m_fmt;
                return result;
            }
            set
            {
                // ProcessStream, extraction and the add methods all branch on this value, so it
                // must match the archive before Load is called. With UUEncode, Create, AddFile and
                // AddDirectory throw NotSupportedException.
                m_fmt = value;
            }
        }

        /// <summary>
        /// Load Zip archive from stream s
        /// </summary>
        /// <param name="s">Zip stream</param>
        public void Load(System.IO.Stream s)
        {
            // The caller's stream becomes the archive itself. Extraction reads it, adds and
            // removals write it, and this class never closes it. It must therefore stay open and
            // seekable, and also writable if the archive is to be changed.
            m_stream = s;
            m_ds = DataSource.Stream;
            m_path = "";

            // Entries from a previous load are marked invalid before parsing. ZipFile objects the
            // caller still holds are then rejected by ExtractTo and ignored by Remove.
            ResetEntries();

            try
            {
                ProcessStream(s);
            }
            catch (Exception ex)
            {
                // A failed parse leaves the object without a data source, so later calls throw
                // instead of working on a half-built entry list.
                m_ds = DataSource.None;
                throw ex;
            }
        }

        /// <summary>
        /// Load Zip file where fileName is the Zip file path
        /// </summary>
        /// <param name="fileName">Zip Filename</param>
        public void Load(string fileName)
        {
            System.IO.FileStream fs = null;
            // The source is set to File before parsing; the catch below resets it to None.
            m_ds = DataSource.File;

            ResetEntries();

            try
            {
                // The file is held open only while it is parsed. Later operations reopen it
                // through m_path, so that path must stay valid while the object is in use.
                fs = new System.IO.FileStream(
                    fileName,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.Read
                );

                // The path is stored only after the open succeeds, and it is cleared again below
                // if parsing fails.
                m_path = fileName;
                ProcessStream(fs);
                fs.Close();
            }
            catch (Exception ex)
            {
                m_path = "";
                if (fs != null)
                {
                    fs.Close();
                }
                m_ds = DataSource.None;
                throw ex;
            }
        }

        /// <summary>
        /// Create new Zip file specified by fileName
        /// </summary>
        /// <param name="fileName">Zip Filename</param>
        /// <param name="overwrite">Overwrite flag</param>
        public void Create(string fileName, bool overwrite)
        {
            // Only the Zip format can be written.
            if (m_fmt == CompressionFormat.UUEncode)
            {
                throw new NotSupportedException("Creating uuencode file is unsupported, please change Format to CompressionFormat.Zip.");
            }
            
            // The source is cleared first, so a failed create leaves an object that refuses
            // further operations rather than one still pointing at the earlier archive. CreateNew
            // on an existing file is one such failure.
            m_ds = DataSource.None;

            // With overwrite true an existing file is truncated. With false, FileMode.CreateNew
            // throws an IOException if the file already exists.
            System.IO.FileStream fs = new System.IO.FileStream(
                fileName,
                (overwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew),
                System.IO.FileAccess.Write,
                System.IO.FileShare.None
            );

            m_ds = DataSource.File;

            Zip z = new Zip();
            // An empty archive is written first and then loaded, so the entry list and header come
            // from parsing the file just written. The file is closed even when the write fails, so
            // it is not left locked.
            try
            {
                z.ComZip(fs);
            }
            finally
            {
                fs.Close();
            }
            
            // Load reopens the new file read-only, sets m_path and m_ds, and fills the entry list
            // and header from what ComZip wrote.
            Load(fileName);
        }

        /// <summary>
        /// Create new Zip stream in Memory
        /// </summary>
        /// <param name="s"></param>
        public void Create(System.IO.Stream s)
        {
            if (m_fmt == CompressionFormat.UUEncode)
            {
                throw new NotSupportedException("Creating uuencode file is unsupported, please change Format to CompressionFormat.Zip.");
            }

            // An empty archive is written to the caller's stream. Load(Stream) then parses it and
            // makes that stream the archive from here on.
            Zip z = new Zip();
            z.ComZip(s);

            Load(s);
        }
        
        /// <summary>
        /// Decodes an uuencoded entry into stream s.
        /// </summary>
        /// <param name="z"></param>
        /// <param name="s"></param>
        private void ExtractUUEncoded(ZipFile z, System.IO.Stream s)
        {
            System.IO.Stream instanceStream = null;

            try
            {
                // For a file source, a separate read-only FileStream is opened here and closed
                // below. For a stream source, the shared m_stream is used and left open.
                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    )
                );

                // The whole encoded body, RawSize bytes starting at BodyOffset, is read with a
                // single Read call. It is then decoded into a buffer of the entry's ByteSize.
                instanceStream.Seek(z.BodyOffset, System.IO.SeekOrigin.Begin);
                byte[] fileRawData = new byte[z.RawSize];
                instanceStream.Read(fileRawData, 0, fileRawData.Length);

                byte[] encoded = new byte[z.ByteSize];
                // Decode receives the OnExtracting handler so that it can report progress for this
                // entry.
                UUEncode.Decode(
                    this,
                    z,
                    fileRawData,
                    0,
                    fileRawData.Length,
                    ref encoded,
                    OnExtracting
                );

                // Output starts at the target stream's current position; the Zip path, by
                // contrast, rewinds its target first. SetLength then drops any bytes the stream
                // held beyond the decoded data.
                s.Write(
                    encoded,
                    0,
                    encoded.Length
                );
                s.SetLength(s.Position);

                if (m_ds == DataSource.File)
                {
                    instanceStream.Close();
                }
            }
            catch (Exception ex)
            {
                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }

        /// <summary>
        /// Extract Zip file
        /// </summary>
        /// <param name="z">Zip file meta info</param>
        /// <param name="password">Password (if has set)</param>
        /// <param name="os">Target output stream</param>
        public void ExtractTo(ZipFile z, string password, System.IO.Stream os)
        {
            // All three ExtractTo overloads begin with the same guards. Having no loaded archive
            // throws, and so does an entry invalidated by a reload or a removal.
            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            if (z.IsValid == false)
            {
                throw new Exception("Requested ZipFile in invalid context!");
            }

            // Uuencoded entries take a separate path that does not use the password.
            if (m_fmt == CompressionFormat.UUEncode)
            {
                ExtractUUEncoded(z, os);
                return;
            }

            // A directory entry carries no data. Handlers see one call with zero sizes and can
            // cancel by setting the flag, which throws UserTerminatedException. The output stream
            // is left untouched.
            if (z.IsDirectory)
            {
                if ((OnExtracting != null))
                {
                    bool flag = false;
                    OnExtracting(this, z, 0L, 0L, ref flag);

                    if (flag)
                    {
                        throw new UserTerminatedException();
                    }
                }

                return;
            }

            System.IO.Stream instanceStream = null;

            try
            {
                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    )
                );

                // Entry data is copied in chunks of 16384 bytes.
                byte[] bytes = new byte[16384];
                uint num;

                ZipReader archive;
                bool flag;

                long total;
                bool flag2;

                string st;

                // Each pass tries the current password. A wrong password leads to the catch below,
                // which either rethrows or loops again with a new password.
                while (true)
                {
                    try
                    {
                        // A fresh reader is made for each attempt, so a failed attempt leaves no
                        // reader state behind.
                        archive = new ZipReader();

                        // Entry offsets are relative to the archive start kept in the header, and
                        // the reader receives that start through the entry.
                        z.ArchiveStart = m_gzh.Start;

                        // The stream is passed by reference, so Open can replace the variable that
                        // the later Read calls and the final Close use.
                        archive.Open(z, password, ref instanceStream);

                        if ((OnExtracting != null))
                        {
                            flag = false;
                            OnExtracting(this, z, 0L, z.Length, ref flag);

                            if (flag)
                            {
                                throw new UserTerminatedException();
                            }
                        }

                        // Output is rewound on every attempt, so the retry overwrites any bytes
                        // written by an attempt that failed on the password.
                        os.Seek(
                            0L,
                            System.IO.SeekOrigin.Begin
                        );

                        total = 0L;

                        // Read returns the count of decoded bytes placed in the buffer, and 0 once
                        // the entry is done. For a 40000-byte entry whose reads fill the buffer,
                        // progress is reported at 16384, 32768 and 40000 of z.Length. The handler
                        // can cancel after any chunk.
                        while ((num = archive.Read(z, instanceStream, bytes, 0, (uint)bytes.Length)) > 0u)
                        {
                            os.Write(
                                bytes,
                                0,
                                (int)num
                            );

                            total += num;

                            if ((OnExtracting != null))
                            {
                                flag2 = false;
                                OnExtracting(this, z, total, z.Length, ref flag2);

                                if (flag2)
                                {
                                    throw new UserTerminatedException();
                                }
                            }

                        }

                        // The password that worked is remembered, so ExtractAll can pass it on to
                        // the next entry.
                        m_pw = password;

                        break;
                    }
                    catch (InvalidZipPasswordException ex)
                    {
                        // A handler may replace the password through the ref argument. With no
                        // handler, the password stays the same.
                        st = password;

                        if ((OnPasswordError != null))
                        {
                            OnPasswordError(this, z, ref st);
                        }

                        // An unchanged password would fail the same way again, so the original
                        // exception is rethrown instead of looping.
                        if (string.Compare(st, password) == 0)
                        {
                            // same
                            throw ex;
                        }

                        password = st;
                        // loop again using the new password
                    }
                }

                // Cuts the output off after the extracted data, dropping old bytes if the stream
                // was longer than the entry.
                os.SetLength(os.Position);

                if (m_ds == DataSource.File)
                {
                    instanceStream.Close();
                }
            }
            catch (Exception ex)
            {
                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }

        /// <summary>
        /// Decodes an uuencoded entry into memory.
        /// </summary>
        /// <param name="z"></param>
        /// <param name="e"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        private byte[] ExtractUUEncoded(ZipFile z, Exception e, string s)
        {
            System.IO.Stream instanceStream = null;

            try
            {
                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    )
                );

                instanceStream.Seek(z.BodyOffset, System.IO.SeekOrigin.Begin);
                byte[] fileRawData = new byte[z.RawSize];
                instanceStream.Read(fileRawData, 0, fileRawData.Length);


                // The decoded buffer of ByteSize bytes is returned as it is.
                byte[] encoded = new byte[z.ByteSize];
                UUEncode.Decode(
                    this,
                    z,
                    fileRawData,
                    0,
                    fileRawData.Length,
                    ref encoded,
                    OnExtracting
                );

                if (m_ds == DataSource.File)
                {
                    instanceStream.Close();
                }

                return encoded;
            }
            catch (Exception ex)
            {
                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }
        
        /// <summary>
        /// Extract Zip file
        /// </summary>
        /// <param name="z">Zip file meta info</param>
        /// <param name="password">Password (if has set)</param>
        /// <returns>Extraction result (empty if user is extracting directory)</returns>
        public byte[] ExtractTo(ZipFile z, string password)
        {
            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            if (z.IsValid == false)
            {
                throw new Exception("Requested ZipFile in invalid context!");
            }

            if (m_fmt == CompressionFormat.UUEncode)
            {
                return ExtractUUEncoded(z, null, "");
            }
            else
            {
                if (z.IsDirectory)
                {
                    if ((OnExtracting != null))
                    {
                        bool flag = false;
                        OnExtracting(this, z, 0L, 0L, ref flag);

                        if (flag)
                        {
                            throw new UserTerminatedException();
                        }
                    }

                    // A directory entry yields an empty array after its single OnExtracting call.
                    return new byte[0];
                }

                System.IO.MemoryStream outputMemoryStream = null;
                System.IO.Stream instanceStream = null;

                try
                {
                    // Decoded bytes collect in memory and are copied out into an array at the end,
                    // so the whole entry must fit in memory.
                    outputMemoryStream = new System.IO.MemoryStream();
                    instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                            m_path,
                            System.IO.FileMode.Open,
                            System.IO.FileAccess.Read,
                            System.IO.FileShare.Read
                        )
                    );

                    byte[] bytes = new byte[16384];
                    uint num;

                    ZipReader archive;
                    bool flag;

                    long total;
                    bool flag2;

                    string st;

                    while (true)
                    {
                        try
                        {
                            archive = new ZipReader();

                            z.ArchiveStart = m_gzh.Start;

                            archive.Open(z, password, ref instanceStream);

                            if ((OnExtracting != null))
                            {
                                flag = false;
                                OnExtracting(this, z, 0L, z.Length, ref flag);

                                if (flag)
                                {
                                    throw new UserTerminatedException();
                                }
                            }

                            // Rewinding means each attempt writes from the start, over any data
                            // from an attempt that failed on the password.
                            outputMemoryStream.Seek(
                                0L,
                                System.IO.SeekOrigin.Begin
                            );

                            total = 0L;

                            while ((num = archive.Read(z, instanceStream, bytes, 0, (uint)bytes.Length)) > 0u)
                            {
                                outputMemoryStream.Write(
                                    bytes,
                                    0,
                                    (int)num
                                );

                                total += num;

                                if ((OnExtracting != null))
                                {
                                    flag2 = false;
                                    OnExtracting(this, z, total, z.Length, ref flag2);

                                    if (flag2)
                                    {
                                        throw new UserTerminatedException();
                                    }
                                }
                            }

                            m_pw = password;

                            break;
                        }
                        catch (InvalidZipPasswordException ex)
                        {
                            st = password;

                            if ((OnPasswordError != null))
                            {
                                OnPasswordError(this, z, ref st);
                            }

                            if (string.Compare(st, password) == 0)
                            {
                                // same
                                throw ex;
                            }

                            password = st;
                            // loop again using the new password
                        }
                    }

                    // Trims the memory stream to what the final attempt wrote. Otherwise, a retry
                    // that wrote less than a failed attempt would keep that attempt's tail.
                    outputMemoryStream.SetLength(outputMemoryStream.Position);

                    if (m_ds == DataSource.File)
                    {
                        instanceStream.Close();
                    }

                    // ToArray copies the content up to the stream's length, so the returned array
                    // stays usable after the stream is closed.
                    byte[] array = outputMemoryStream.ToArray();
                    outputMemoryStream.Close();

                    return array;
                }
                catch (Exception ex)
                {
                    // On failure, the memory stream and any file opened here are closed before the
                    // exception is rethrown.
                    if (outputMemoryStream != null)
                    {
                        outputMemoryStream.Close();
                    }

                    if (m_ds == DataSource.File && instanceStream != null)
                    {
                        instanceStream.Close();
                    }

                    throw ex;
                }
            }
        }

        /// <summary>
        /// Decodes an uuencoded entry into a file below path.
        /// </summary>
        /// <param name="z"></param>
        /// <param name="keepStructure"></param>
        /// <param name="path"></param>
        /// <param name="overwrite"></param>
        private void ExtractUUEncodedTo(ZipFile z, bool keepStructure, string path, bool overwrite)
        {
            // Trailing backslashes are trimmed so that joining with a backslash gives exactly one
            // separator.
            string fixedPath = path;
            fixedPath = fixedPath.TrimEnd(
                "\\".ToCharArray()
            );

            // The entry's Name is joined to the target path. For example, path "C:\out\" and Name
            // "a.txt" give "C:\out\a.txt".
            string fileDestination = string.Format(
                "{0}\\{1}",
                fixedPath,
                z.Name
            );

            // Rejects a name that would resolve outside the target folder, such as one starting
            // with "..\".
            CheckDestination(fixedPath, fileDestination);

            // The folder to create is everything before the last backslash, which includes any
            // folders that are part of the entry's name.
            int lastSlash = fileDestination.LastIndexOf('\\');
            if (lastSlash != -1)
            {
                fixedPath = fileDestination.Substring(
                    0,
                    lastSlash
                );
            }

            CreateDirectories(fixedPath);

            System.IO.FileStream outputFileStream = null;
            System.IO.Stream instanceStream = null;

            try
            {
                // An OnOverwrite handler is consulted only when the file already exists; setting
                // its flag false skips this entry without an error. Without a handler, the
                // overwrite argument alone decides, and false makes CreateNew throw for an
                // existing file.
                bool fileOverwrite = overwrite;

                if ((OnOverwrite != null))
                {
                    if (System.IO.File.Exists(fileDestination))
                    {
                        OnOverwrite(this, z, fileDestination, ref fileOverwrite);

                        if (fileOverwrite == false)
                        {
                            return;
                        }
                    }
                }

                // FileMode.Create truncates an existing file, while FileMode.CreateNew fails if
                // one exists.
                outputFileStream = new System.IO.FileStream(
                    fileDestination,
                    (fileOverwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew),
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None
                );

                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    )
                );

                instanceStream.Seek(z.BodyOffset, System.IO.SeekOrigin.Begin);
                byte[] fileRawData = new byte[z.RawSize];
                instanceStream.Read(fileRawData, 0, fileRawData.Length);

                byte[] encoded = new byte[z.ByteSize];
                UUEncode.Decode(
                    this,
                    z,
                    fileRawData,
                    0,
                    fileRawData.Length,
                    ref encoded,
                    OnExtracting
                );

                outputFileStream.Write(
                    encoded,
                    0,
                    encoded.Length
                );
                outputFileStream.SetLength(outputFileStream.Position);

                outputFileStream.Close();

                if (m_ds == DataSource.File)
                {
                    instanceStream.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure after the output was opened closes it and deletes the destination
                // file, so no partial output remains. When overwriting, the earlier file at that
                // path is gone as well.
                if (outputFileStream != null)
                {
                    outputFileStream.Close();
                    if (System.IO.File.Exists(fileDestination))
                    {
                        System.IO.File.Delete(fileDestination);
                    }
                }

                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }
        
        /// <summary>
        /// Extract Zip file
        /// </summary>
        /// <param name="z">Zip file meta info</param>
        /// <param name="password">Password (if has set)</param>
        /// <param name="path">Target path</param>
        /// <param name="overwrite">Overwrite flag</param>
        /// <param name="keepStructure">Keep Zip Directory Structure</param>
        public void ExtractTo(ZipFile z, string password, string path, bool overwrite, bool keepStructure)
        {
            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            if (z.IsValid == false)
            {
                throw new Exception("Requested ZipFile in invalid context!");
            }

            // Uuencoded entries go to ExtractUUEncodedTo, which names the output file by z.Name.
            if (m_fmt == CompressionFormat.UUEncode)
            {
                ExtractUUEncodedTo(z, true, path, overwrite);
                return;
            }

            string fixedPath = path;
            fixedPath = fixedPath.TrimEnd("\\".ToCharArray());

            // keepStructure chooses between the entry's full archive path and its name. With path
            // "C:\out" and FullName "docs\a.txt", true gives "C:\out\docs\a.txt"; false joins
            // z.Name to "C:\out" instead.
            string fileDestination = string.Format(
                "{0}\\{1}",
                fixedPath,
                (keepStructure ? z.FullName : z.Name)
            );

            // The check runs before anything is created, so an entry path such as "..\..\x" throws
            // before any folder or file exists.
            CheckDestination(fixedPath, fileDestination);

            if (z.IsDirectory)
            {
                // A directory entry only creates its folder chain and reports one zero-size
                // OnExtracting call.
                CreateDirectories(fileDestination);

                if ((OnExtracting != null))
                {
                    bool flag = false;
                    OnExtracting(this, z, 0L, 0L, ref flag);

                    if (flag)
                    {
                        throw new UserTerminatedException();
                    }
                }

                return;
            }

            // The file's parent folder is created before the file. With a kept structure, that
            // folder includes the entry's own folders.
            int lastSlash = fileDestination.LastIndexOf('\\');
            if (lastSlash != -1)
            {
                fixedPath = fileDestination.Substring(
                    0,
                    lastSlash
                );
            }

            CreateDirectories(fixedPath);

            System.IO.FileStream outputFileStream = null;
            System.IO.Stream instanceStream = null;

            try
            {
                bool fileOverwrite = overwrite;

                if ((OnOverwrite != null))
                {
                    if (System.IO.File.Exists(fileDestination))
                    {
                        OnOverwrite(this, z, fileDestination, ref fileOverwrite);

                        if (fileOverwrite == false)
                        {
                            return;
                        }
                    }
                }

                outputFileStream = new System.IO.FileStream(
                    fileDestination,
                    (fileOverwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew),
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None
                );

                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    )
                );

                byte[] bytes = new byte[16384];
                uint num;

                ZipReader archive;
                long total;
                bool flag;

                bool flag2;

                string st;

                while (true)
                {
                    try
                    {
                        archive = new ZipReader();

                        // Progress restarts from zero on each password attempt.
                        total = 0L;

                        z.ArchiveStart = m_gzh.Start;

                        archive.Open(z, password, ref instanceStream);

                        if ((OnExtracting != null))
                        {
                            flag = false;
                            OnExtracting(this, z, 0L, z.Length, ref flag);

                            if (flag)
                            {
                                throw new UserTerminatedException();
                            }
                        }

                        // The file is rewound for each attempt, so a retry overwrites partial data
                        // from a failed one.
                        outputFileStream.Seek(
                            0L,
                            System.IO.SeekOrigin.Begin
                        );

                        while ((num = archive.Read(z, instanceStream, bytes, 0, (uint)bytes.Length)) > 0u)
                        {
                            outputFileStream.Write(
                                bytes,
                                0,
                                (int)num
                            );

                            total += num;

                            if (((OnExtracting != null)))
                            {
                                flag2 = false;
                                OnExtracting(this, z, total, z.Length, ref flag2);

                                if (flag2)
                                {
                                    throw new UserTerminatedException();
                                }
                            }

                        }

                        m_pw = password;

                        break;
                    }
                    catch (InvalidZipPasswordException ex)
                    {
                        st = password;

                        if ((OnPasswordError != null))
                        {
                            OnPasswordError(this, z, ref st);
                        }

                        if (string.Compare(st, password) == 0)
                        {
                            // same
                            throw ex;
                        }

                        password = st;
                        // loop again using the new password
                    }
                }

                // Trims anything in the file beyond the final attempt's output.
                outputFileStream.SetLength(outputFileStream.Position);

                outputFileStream.Close();

                if (m_ds == DataSource.File)
                {
                    instanceStream.Close();
                }

                // The entry's timestamps are applied only after the output stream is closed, so
                // the writes and the close cannot change them afterwards.
                System.IO.FileInfo fileInformation = new System.IO.FileInfo(fileDestination);
                fileInformation.CreationTime = z.CreationTime;
                fileInformation.LastAccessTime = z.LastAccessTime;
                fileInformation.LastWriteTime = z.LastWriteTime;
            }
            catch (Exception ex)
            {
                // The partly written file is removed on any failure. Such failures include a
                // UserTerminatedException from a cancelling handler and a rethrown password
                // exception.
                if (outputFileStream != null)
                {
                    outputFileStream.Close();
                    if (System.IO.File.Exists(fileDestination))
                    {
                        System.IO.File.Delete(fileDestination);
                    }
                }

                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }
        
        /// <summary>
        /// Extract Zip file
        /// </summary>
        /// <param name="z">Zip file meta info</param>
        /// <param name="password">Password (if has set)</param>
        /// <param name="path">Target path</param>
        /// <param name="overwrite">Overwrite flag</param>
        public void ExtractTo(ZipFile z, string password, string path, bool overwrite)
        {
            // Keeps only the entry's name below the target path, without the entry's folders.
            ExtractTo(
                z,
                password,
                path,
                overwrite,
                false
            );
        }
        
        /// <summary>
        /// Extract all files in archive to path with Archive root folder
        /// </summary>
        /// <param name="path">Target path</param>
        /// <param name="password">Password (if has set)</param>
        /// <param name="createRootFolder">Set this to TRUE will extract all files in archive to path with Archive root folder</param>
        public void ExtractAll(string path, string password, bool createRootFolder)
        {
            // With createRootFolder true, full archive paths are kept below the target path,
            // including the top-level folder.
            if (createRootFolder)
            {
                ExtractAll(
                    path,
                    password
                );

                return;
            }

            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            // m_pw starts as the given password. ExtractTo overwrites it with whichever password
            // worked, including one supplied by OnPasswordError. The loop below passes m_pw to
            // each later entry, so a corrected password has to be supplied only once.
            m_pw = password;
            // Files returns a new array, so the loops below do not depend on later changes to
            // m_zfs.
            ZipFile[] files = Files;

            string fixedPath = path;
            fixedPath = fixedPath.TrimEnd(
                "\\/".ToCharArray()
            );
            
            // If any entry sits at the archive root, with no slash in its FullName, there is no
            // top folder to strip. Extraction then falls back to keeping full paths.
            int num = files.Length - 1;
            for (int fileIndex = 0; fileIndex <= num; fileIndex++)
            {
                ZipFile z = files[fileIndex];
                string fileDestination = z.FullName;


                int lastSlash = fileDestination.LastIndexOfAny(
                    "\\/".ToCharArray()
                );

                if (lastSlash == -1)
                {
                    ExtractAll(
                        path,
                        password
                    );

                    return;
                }
            }

            num = files.Length - 1;
            for (int fileIndex = 0; fileIndex <= num; fileIndex++)
            {
                ZipFile z = files[fileIndex];
                string fileDestination = z.FullName;

                // Drops the first folder of each path: "root\sub\a.txt" becomes "sub\a.txt" and
                // lands below the target path in "sub".
                int lastSlash = fileDestination.IndexOfAny(
                    "\\/".ToCharArray()
                );

                if (lastSlash != -1)
                {
                    fileDestination = fileDestination.Substring(
                        lastSlash + 1
                    );
                }

                fileDestination = string.Format(
                    "{0}\\{1}",
                    fixedPath,
                    fileDestination
                );

                // Checks that the shortened path still resolves inside the target folder.
                CheckDestination(fixedPath, fileDestination);

                lastSlash = fileDestination.LastIndexOfAny(
                    "\\/".ToCharArray()
                );

                if (lastSlash != -1)
                {
                    string folderPath;

                    folderPath = fileDestination.Substring(
                        0,
                        lastSlash
                    );

                    // The destination's folder is created. ExtractTo then joins it with the
                    // entry's name and overwrites any existing file.
                    CreateDirectories(folderPath);

                    password = m_pw;

                    ExtractTo(
                        z,
                        password,
                        folderPath,
                        true,
                        false
                    );
                }
            }
        }
        
        /// <summary>
        /// Extract all files in archive to path
        /// </summary>
        /// <param name="path">Target path</param>
        /// <param name="password">Password (if has set)</param>
        public void ExtractAll(string path, string password)
        {
            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            m_pw = password;
            ZipFile[] files = Files;

            string fixedPath = path;
            fixedPath = fixedPath.TrimEnd(
                "\\/".ToCharArray()
            );
            
            int num = files.Length - 1;
            for (int fileIndex = 0; fileIndex <= num; fileIndex++)
            {
                ZipFile z = files[fileIndex];
                // Every entry keeps its full archive path below the target: "root\a.txt" goes to
                // the target path followed by "root\a.txt".
                string fileDestination = string.Format(
                    "{0}\\{1}",
                    fixedPath,
                    z.FullName
                );

                CheckDestination(fixedPath, fileDestination);

                int lastSlash = fileDestination.LastIndexOfAny(
                    "\\/".ToCharArray()
                );

                if (lastSlash != -1)
                {
                    string folderPath = fileDestination.Substring(
                        0,
                        lastSlash
                    );

                    CreateDirectories(folderPath);

                    password = m_pw;

                    // Overwrite is always true here, so an OnOverwrite handler is the only way to
                    // keep an existing file.
                    ExtractTo(
                        z,
                        password,
                        folderPath,
                        true,
                        false
                    );
                }
            }
        }
        
        /// <summary>
        /// Retrieve all files in archive
        /// </summary>
        public ZipFile[] Files
        {
            get
            {
                // A new array is built on every read, so changing it does not change the archive.
                // The ZipFile objects in it, however, are the live entries.
                int count = m_zfs.Count;
                ZipFile[] result = new ZipFile[count];

                for (int fileIndex = 0; fileIndex < count; fileIndex++)
                {
                    result[fileIndex] = (m_zfs[fileIndex] as ZipFile);
                }

                return result;
            }
        }

        /// <summary>
        /// Compress specific file in stream
        /// </summary>
        /// <param name="fileName">Filename in the stream</param>
        /// <param name="s">Target stream</param>
        /// <param name="password">Password (leave it as blank to disable password)</param>
        /// <param name="attrs">Attribs of file (only in this context)</param>
        /// <param name="dt">Timestamp of the file (only in this context)</param>
        /// <returns>Zip Entry object</returns>
        public ZipFile AddFile(string fileName, System.IO.Stream s, string password, System.IO.FileAttributes attrs, DateTime dt)
        {
            // New data is written into the archive in place, which is supported only for Zip.
            if (m_fmt == CompressionFormat.UUEncode)
            {
                throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");
            }

            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            // A null password becomes empty for CreateEntry, which marks the entry encrypted only
            // when the password is not empty.
            string actualPassword = "";

            if (password != null)
            {
                actualPassword = password;
            }

            // The entry's size is the number of bytes left in s from its current position. s must
            // therefore be positioned at the start of the data and must support Length.
            ZipFile z = CreateEntry(fileName, actualPassword, s, attrs, dt);
            bool fileIsDirectory = z.IsDirectory;

            System.IO.Stream inputStream = null;
            System.IO.Stream outputStream = null;

            try
            {
                // Directory entries, those whose attrs include FileAttributes.Directory, are
                // written without reading s.
                if (fileIsDirectory == false)
                {
                    inputStream = s;
                }

                // A file archive is opened write-only and unshared for the update; a loaded stream
                // is written in place.
                outputStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Write,
                        System.IO.FileShare.None
                    )
                );

                // The entry's data goes where the central directory began, and the entry joins
                // m_zfs.
                CompressEntry(
                    ref
                    z,
                    inputStream,
                    outputStream,
                    password
                );

                // The central directory for all entries, the new one included, is written after
                // the new data, which brings m_gzh up to date.
                Zip x = new Zip();
                x.ComZipEntries(
                    Files,
                    outputStream,
                    ref m_gzh
                );

                // Only a file opened here is closed; the caller's stream s stays open.
                if (m_ds == DataSource.File)
                {
                    outputStream.Close();
                }
            }
            catch (Exception ex)
            {
                if (m_ds == DataSource.File && outputStream != null)
                {
                    outputStream.Close();
                }

                throw ex;
            }

            return z;
        }
        
        /// <summary>
        /// Compress file in memory
        /// </summary>
        /// <param name="fileName">Filename</param>
        /// <param name="data">Data of file</param>
        /// <param name="password">Password (leave it as blank to disable password)</param>
        /// <param name="attrs">Attribs of file (only in this context)</param>
        /// <param name="dt">Timestamp of the file (only in this context)</param>
        /// <returns>Zip Entry object</returns>
        public ZipFile AddFile(string fileName, byte[] data, string password, System.IO.FileAttributes attrs, DateTime dt)
        {
            if (m_fmt == CompressionFormat.UUEncode)
            {
                throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");
            }

            // The MemoryStream wraps the array without copying it. data must not be null, and its
            // content is read during the call.
            System.IO.MemoryStream textStream = new System.IO.MemoryStream(
                data,
                0,
                data.Length
            );

            ZipFile x = AddFile(
                fileName,
                (System.IO.Stream)textStream,
                password,
                attrs,
                dt
                );

            return x;
        }

        /// <summary>
        /// Add file to Zip and compress data of the requested file
        /// </summary>
        /// <param name="fileName">Filename</param>
        /// <param name="alternativeName">Zip Entry Filename e.g. if fileName is data/test.txt, the alternativeName is /test.txt, instead of data/test.txt</param>
        /// <param name="password">Password (leave it as blank to disable password)</param>
        /// <returns>New Zip Entry</returns>
        public ZipFile AddFile(string fileName, string alternativeName, string password)
        {
            if (m_fmt == CompressionFormat.UUEncode)
            {
                throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");
            }

            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            string actualPassword = "";

            if (password != null)
            {
                actualPassword = password;
            }

            string actualAlternativeName = "";

            if (alternativeName != null)
            {
                actualAlternativeName = alternativeName;
            }

            // Size, times and attributes come from the file or directory on disk. A non-empty
            // alternativeName sets the name stored in the archive.
            ZipFile z = CreateEntry(fileName, actualAlternativeName, actualPassword);
            bool fileIsDirectory = z.IsDirectory;

            System.IO.Stream inputStream = null;
            System.IO.Stream outputStream = null;

            try
            {
                if (fileIsDirectory == false)
                {
                    // A directory has no data to read; a file is opened read-only for the
                    // compression step.
                    inputStream = new System.IO.FileStream(
                        fileName,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    );
                }

                outputStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Write,
                        System.IO.FileShare.None
                    )
                );

                CompressEntry(
                    ref
                    z,
                    inputStream,
                    outputStream,
                    password
                );

                Zip x = new Zip();
                x.ComZipEntries(
                    Files,
                    outputStream,
                    ref m_gzh
                );

                if (m_ds == DataSource.File)
                {
                    outputStream.Close();
                }

                // The source file is closed only after the central directory has been written.
                if (inputStream != null)
                {
                    inputStream.Close();
                }
            }
            catch (Exception ex)
            {
                if (inputStream != null)
                {
                    inputStream.Close();
                }

                if (m_ds == DataSource.File && outputStream != null)
                {
                    outputStream.Close();
                }

                throw ex;
            }

            return z;
        }

        /// <summary>
        /// Prepare ZipFile entry data for file in stream
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="password"></param>
        /// <param name="s"></param>
        /// <param name="attrs"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private ZipFile CreateEntry(string fileName, string password, System.IO.Stream s, System.IO.FileAttributes attrs, DateTime dt)
        {
            ZipFile z = new ZipFile();

            // The size is the number of bytes remaining from the stream's position: a 100-byte
            // stream at position 20 gives 80. A null stream gives 0.
            z.ByteSize = s != null ? s.Length - s.Position : 0L;
            z.AccessTime = dt;
            z.CreatedTime = dt;
            z.ModifiedTime = dt;
            z.Attribs = attrs;
            // The header count is the index the new entry will take at the end of the list.
            z.Index = m_gzh.Count;

            if ((z.Attribs & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                z.DirectoryFlag = true;
            }

            if (password.Length > 0)
            {
                z.Encrypted = true;
            }

            // Only the part after the last slash or backslash is kept, so "docs\a.txt" is stored
            // as "a.txt".
            string actualFileName = fileName;
            int recentSlashIndex = actualFileName.LastIndexOfAny("\\/".ToCharArray());

            if (recentSlashIndex != -1)
            {
                actualFileName = actualFileName.Substring(recentSlashIndex + 1);
            }

            z.EntryName = actualFileName;
            z.EntryPath = actualFileName;

            // A directory's stored name gets a trailing backslash. EntryName and EntryPath keep
            // the name without it.
            if (z.DirectoryFlag)
            {
                actualFileName = actualFileName + "\\";
            }

            // The name bytes use the FileNameCharset encoding, and FileNameLen holds their count
            // as a ushort.
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(m_fnc);
            z.FileNameBytes = encoding.GetBytes(actualFileName);
            z.FileNameLen = (ushort)z.FileNameBytes.Length;

            // Each value equals the numeric value of the FileAttributes member at the same index
            // in the next array. The loop thus copies those attribute bits of z.Attributes into
            // Signature.
            uint[] signatures = new uint[14]
            {
            1u,
            2u,
            4u,
            16u,
            32u,
            64u,
            128u,
            256u,
            512u,
            1024u,
            2048u,
            4096u,
            8192u,
            16384u
            };

            System.IO.FileAttributes[] fileAttributes = new System.IO.FileAttributes[14]
            {
            System.IO.FileAttributes.ReadOnly,
            System.IO.FileAttributes.Hidden,
            System.IO.FileAttributes.System,
            System.IO.FileAttributes.Directory,
            System.IO.FileAttributes.Archive,
            System.IO.FileAttributes.Device,
            System.IO.FileAttributes.Normal,
            System.IO.FileAttributes.Temporary,
            System.IO.FileAttributes.SparseFile,
            System.IO.FileAttributes.ReparsePoint,
            System.IO.FileAttributes.Compressed,
            System.IO.FileAttributes.Offline,
            System.IO.FileAttributes.NotContentIndexed,
            System.IO.FileAttributes.Encrypted
            };
            
            int num = 14 - 1;
            for (int sigIndex = 0; sigIndex <= num; sigIndex++)
            {
                // A member counts only if all of its bits are set in z.Attributes.
                if ((z.Attributes & fileAttributes[sigIndex]) == fileAttributes[sigIndex])
                {
                    z.Signature = (z.Signature | signatures[sigIndex]);
                }
            }

            // A directory's Signature is replaced by 1073741824 (bit 30 alone), dropping the bits
            // gathered by the loop. A file keeps those bits and gains 2147483648 (bit 31).
            if ((z.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                z.Signature = 1073741824u;
            }
            else
            {
                z.Signature |= 2147483648u;
            }
            
            // Bit 24 is set for every entry, and bit 23 below when the entry is not read-only. For
            // a file whose attributes are only Archive, Signature goes 32, 2147483680, 2164260896,
            // 2172649504. A writable directory ends at 1098907648.
            z.Signature |= 16777216u;

            if ((z.Attributes & System.IO.FileAttributes.ReadOnly) != System.IO.FileAttributes.ReadOnly)
            {
                z.Signature |= 8388608u;
            }

            if (password.Length > 0)
            {
                z.Encrypted = true;
            }

            return z;
        }

        /// <summary>
        /// Prepare ZipFile entry for file in memory
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="password"></param>
        /// <param name="data"></param>
        /// <param name="attrs"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private ZipFile CreateEntry(string fileName, string password, byte[] data, System.IO.FileAttributes attrs, DateTime dt)
        {
            ZipFile z = new ZipFile();

            // The entry is built as in the stream overload, with its size taken from the array
            // length, or 0 for a null array.
            z.ByteSize = data != null ? data.Length : 0;
            z.AccessTime = dt;
            z.CreatedTime = dt;
            z.ModifiedTime = dt;
            z.Attribs = attrs;
            z.Index = m_gzh.Count;

            if ((z.Attribs & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                z.DirectoryFlag = true;
            }

            if (password.Length > 0)
            {
                z.Encrypted = true;
            }

            string actualFileName = fileName;
            int recentSlashIndex = actualFileName.LastIndexOfAny("\\/".ToCharArray());

            if (recentSlashIndex != -1)
            {
                actualFileName = actualFileName.Substring(recentSlashIndex + 1);
            }

            z.EntryName = actualFileName;
            z.EntryPath = actualFileName;

            if (z.DirectoryFlag)
            {
                actualFileName = actualFileName + "\\";
            }

            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(m_fnc);
            z.FileNameBytes = encoding.GetBytes(actualFileName);
            z.FileNameLen = (ushort)z.FileNameBytes.Length;

            uint[] signatures = new uint[14]
            {
            1u,
            2u,
            4u,
            16u,
            32u,
            64u,
            128u,
            256u,
            512u,
            1024u,
            2048u,
            4096u,
            8192u,
            16384u
            };

            System.IO.FileAttributes[] fileAttributes = new System.IO.FileAttributes[14]
            {
            System.IO.FileAttributes.ReadOnly,
            System.IO.FileAttributes.Hidden,
            System.IO.FileAttributes.System,
            System.IO.FileAttributes.Directory,
            System.IO.FileAttributes.Archive,
            System.IO.FileAttributes.Device,
            System.IO.FileAttributes.Normal,
            System.IO.FileAttributes.Temporary,
            System.IO.FileAttributes.SparseFile,
            System.IO.FileAttributes.ReparsePoint,
            System.IO.FileAttributes.Compressed,
            System.IO.FileAttributes.Offline,
            System.IO.FileAttributes.NotContentIndexed,
            System.IO.FileAttributes.Encrypted
            };
            
            int num = 14 - 1;
            for (int sigIndex = 0; sigIndex <= num; sigIndex++)
            {
                if ((z.Attributes & fileAttributes[sigIndex]) == fileAttributes[sigIndex])
                {
                    z.Signature = (z.Signature | signatures[sigIndex]);
                }
            }

            if ((z.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                z.Signature = 1073741824u;
            }
            else
            {
                z.Signature |= 2147483648u;
            }
            
            z.Signature |= 16777216u;

            if ((z.Attributes & System.IO.FileAttributes.ReadOnly) != System.IO.FileAttributes.ReadOnly)
            {
                z.Signature |= 8388608u;
            }

            if (password.Length > 0)
            {
                z.Encrypted = true;
            }

            return z;
        }

        /// <summary>
        /// Prepare ZipFile entry for file or directory on disk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="alternativeName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private ZipFile CreateEntry(string fileName, string alternativeName, string password)
        {
            System.IO.FileInfo fileInformation = null;
            System.IO.DirectoryInfo directoryInformation = null;

            bool fileIsDirectory = false;

            // Whether the path is a directory decides where the size, times and attributes come
            // from. A path that is neither still gets a FileInfo, and its Length throws when the
            // file does not exist.
            if (System.IO.Directory.Exists(fileName))
            {
                fileIsDirectory = true;
                directoryInformation = new System.IO.DirectoryInfo(fileName);
            }
            else
            {
                fileInformation = new System.IO.FileInfo(fileName);
            }

            ZipFile z = new ZipFile();

            z.ByteSize = (fileIsDirectory ? 0L : fileInformation.Length);
            z.AccessTime = (fileIsDirectory ? directoryInformation.LastAccessTime : fileInformation.LastAccessTime);
            z.CreatedTime = (fileIsDirectory ? directoryInformation.CreationTime : fileInformation.CreationTime);
            z.ModifiedTime = (fileIsDirectory ? directoryInformation.LastWriteTime : fileInformation.LastWriteTime);
            z.Attribs = (fileIsDirectory ? directoryInformation.Attributes : fileInformation.Attributes);
            z.Index = m_gzh.Count;

            // The entry counts as a directory if the path is one or if its attributes say so.
            if ((z.Attribs & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory || fileIsDirectory)
            {
                z.DirectoryFlag = true;
            }

            if (password.Length > 0)
            {
                z.Encrypted = true;
            }


            string actualFileName = fileName;
            string alternativeFileName = "";

            if (alternativeName != null)
            {
                alternativeFileName = alternativeName;
            }

            // A non-empty alternativeName replaces the disk path as the source of the stored name.
            if (alternativeFileName.Length > 0)
            {
                actualFileName = alternativeFileName;
            }

            int recentSlashIndex = actualFileName.LastIndexOfAny("\\/".ToCharArray());
            if (recentSlashIndex != -1)
            {
                actualFileName = actualFileName.Substring(recentSlashIndex + 1);
            }

            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(m_fnc);
            
            // With an alternative name, its full text, folders included, is stored as the name
            // bytes and as EntryPath, while EntryName keeps only the last part. For example,
            // "docs\a.txt" is stored with EntryName "a.txt". Without an alternative name, only the
            // last part of the disk path is stored: "C:\data\a.txt" becomes "a.txt".
            if (alternativeFileName.Length > 0)
            {
                z.EntryName = actualFileName;
                z.EntryPath = alternativeFileName;

                if (z.DirectoryFlag)
                {
                    alternativeFileName = alternativeFileName + "\\";
                }

                z.FileNameBytes = encoding.GetBytes(alternativeFileName);
            }
            else
            {
                z.EntryName = actualFileName;
                z.EntryPath = actualFileName;

                if (z.DirectoryFlag)
                {
                    actualFileName = actualFileName + "\\";
                }

                z.FileNameBytes = encoding.GetBytes(actualFileName);
            }

            z.FileNameLen = (ushort)z.FileNameBytes.Length;
            
            // Attribute bits and flags are built exactly as in the other CreateEntry overloads.
            uint[] signatures = new uint[14]
            {
            1u,
            2u,
            4u,
            16u,
            32u,
            64u,
            128u,
            256u,
            512u,
            1024u,
            2048u,
            4096u,
            8192u,
            16384u
            };

            System.IO.FileAttributes[] fileAttributes = new System.IO.FileAttributes[14]
            {
            System.IO.FileAttributes.ReadOnly,
            System.IO.FileAttributes.Hidden,
            System.IO.FileAttributes.System,
            System.IO.FileAttributes.Directory,
            System.IO.FileAttributes.Archive,
            System.IO.FileAttributes.Device,
            System.IO.FileAttributes.Normal,
            System.IO.FileAttributes.Temporary,
            System.IO.FileAttributes.SparseFile,
            System.IO.FileAttributes.ReparsePoint,
            System.IO.FileAttributes.Compressed,
            System.IO.FileAttributes.Offline,
            System.IO.FileAttributes.NotContentIndexed,
            System.IO.FileAttributes.Encrypted
            };
            
            int num = 14 - 1;
            for (int sigIndex = 0; sigIndex <= num; sigIndex++)
            {
                if ((z.Attributes & fileAttributes[sigIndex]) == fileAttributes[sigIndex])
                {
                    z.Signature = (z.Signature | signatures[sigIndex]);
                }
            }

            if ((z.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                z.Signature = 1073741824u;
            }
            else
            {
                z.Signature |= 2147483648u;
            }
            
            z.Signature |= 16777216u;

            if ((z.Attributes & System.IO.FileAttributes.ReadOnly) != System.IO.FileAttributes.ReadOnly)
            {
                z.Signature |= 8388608u;
            }

            if (password.Length > 0)
            {
                z.Encrypted = true;
            }

            return z;
        }

        /// <summary>
        /// Self File Compression Method
        /// </summary>
        /// <param name="z"></param>
        /// <param name="inputStream"></param>
        /// <param name="outputStream"></param>
        /// <param name="password"></param>
        private void CompressEntry(ref ZipFile z, System.IO.Stream inputStream, System.IO.Stream outputStream, string password)
        {
            // New data starts where the central directory began and overwrites it. Every caller
            // rewrites the directory afterwards with ComZipEntries.
            outputStream.Seek(
                (m_gzh.CCDOffset + m_gzh.Start),
                System.IO.SeekOrigin.Begin
            );

            Zip ZipObject = new Zip();

            // The Zip writer receives the entry, this archive and the OnCompressing handler, so it
            // can report compression progress.
            ZipObject.ZipFiles = z;
            ZipObject.Archive = this;
            ZipObject.OnCompressing = OnCompressing;
            // The entry and the header are passed by reference and updated by the writer; the
            // charset is passed for encoding the name.
            ZipObject.AddFile(
                ref
                z,
                password,
                inputStream,
                outputStream,
                ref
                m_gzh,
                m_fnc
            );

            // The entry joins the list and becomes valid only after its data was written, so a
            // failed write adds nothing to m_zfs.
            m_zfs.Add(z);
            z.IsValid = true;
        }

        /// <summary>
        /// Self Directory Compression Method
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="password"></param>
        public void AddDirectory(string directory, string password)
        {
            if (m_fmt == CompressionFormat.UUEncode)
            {
                throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");
            }

            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            // CreateEntry needs a password; null means none, as in the AddFile overloads.
            if (password == null)
            {
                password = "";
            }

            // Trailing backslashes are trimmed, and the last folder name becomes the top folder in
            // the archive. For example, "C:\data\photos\" is added under "photos".
            string fixedPath = directory.TrimEnd("\\".ToCharArray());
            string fixedFileName = fixedPath;

            int recentSlashIndex = fixedFileName.LastIndexOfAny("\\/".ToCharArray());
            if (recentSlashIndex != -1)
            {
                fixedFileName = fixedFileName.Substring(
                    recentSlashIndex + 1
                );
            }

            System.IO.Stream outputStream = null;

            try
            {
                outputStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Write,
                        System.IO.FileShare.None
                    )
                );

                // Adds every file and subfolder below the folder, then the folder itself, each
                // under a path that starts with the top folder's name.
                AddDirectoryEntries(
                    fixedPath,
                    fixedFileName,
                    password,
                    outputStream
                );

                // The central directory is rewritten once, after all entries have been added.
                Zip x = new Zip();
                x.ComZipEntries(
                    Files,
                    outputStream,
                    ref m_gzh
                );

                // Truncates anything left beyond the new directory, such as the end of a longer
                // old one.
                outputStream.SetLength(outputStream.Position);

                if (m_ds == DataSource.File)
                {
                    outputStream.Close();
                }
            }
            catch (Exception ex)
            {
                // When adding fails part way, the entries already written stay in m_zfs. The
                // central directory is therefore still rewritten to include them before the
                // exception is rethrown.
                Zip x = new Zip();
                if (outputStream != null)
                {
                    x.ComZipEntries(
                        Files,
                        outputStream,
                        ref m_gzh
                    );

                    outputStream.SetLength(outputStream.Position);

                    if (m_ds == DataSource.File)
                    {
                        outputStream.Close();
                    }
                }

                throw ex;
            }
        }
        
        /// <summary>
        /// Re-save archive to fileName, a file must be specified!
        /// </summary>
        /// <param name="fileName">Filename</param>
        /// <param name="overwrite">Overwrite flag</param>
        public void SaveAs(string fileName, bool overwrite)
        {
            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            System.IO.FileStream outputFileStream = null;
            System.IO.Stream instanceStream = null;

            try
            {
                outputFileStream = new System.IO.FileStream(
                    fileName,
                    (overwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew),
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None
                );

                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    )
                );

                // The archive bytes are copied unchanged from the start of the source. This object
                // keeps using its original file or stream afterwards.
                instanceStream.Seek(0L, System.IO.SeekOrigin.Begin);
                long sizeleft = instanceStream.Length;

                // Copies in chunks of up to 8192 bytes: a 20000-byte archive takes 8192, 8192 and
                // 3616.
                long bufferSize = 8192L;
                byte[] buffer = new byte[bufferSize];

                int readCount;

                while (true)
                {
                    if (sizeleft <= 0L)
                    {
                        break;
                    }

                    long toread = sizeleft;
                    if (toread > bufferSize)
                    {
                        toread = bufferSize;
                    }

                    readCount = instanceStream.Read(
                        buffer,
                        0,
                        (int)(toread)
                    );

                    // A read of 0 before sizeleft reaches zero ends the copy early.
                    if (readCount == 0)
                    {
                        break;
                    }

                    sizeleft = sizeleft - readCount;
                    outputFileStream.Write(
                        buffer,
                        0,
                        readCount
                    );
                }

                if (outputFileStream != null)
                {
                    outputFileStream.Close();
                }

                if (m_ds == DataSource.File)
                {
                    instanceStream.Close();
                }
            }
            catch (Exception ex)
            {
                if (outputFileStream != null)
                {
                    outputFileStream.Close();
                }

                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }

        /// <summary>
        /// Remove the Zip file entry in archive
        /// </summary>
        /// <param name="z">Zip file entry</param>
        public void Remove(ZipFile z)
        {
            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            // A null or already invalid entry is ignored without an error.
            if ((z == null))
            {
                return;
            }

            if (z.IsValid == false)
            {
                return;
            }

            System.IO.Stream instanceStream = null;

            try
            {
                // A file archive is opened for reading and writing, because removal both moves
                // data and rewrites the directory.
                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.ReadWrite,
                        System.IO.FileShare.Read
                    )
                );

                RemoveEntry(instanceStream, z);
                
                if (m_ds == DataSource.File)
                {
                    instanceStream.Close();
                }

                // OnRemoving runs only after the data was changed and the file closed.
                if ((OnRemoving != null))
                {
                    OnRemoving(this, z);
                }
            }
            catch (Exception ex)
            {
                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }
        
        /// <summary>
        /// Remove multiple Zip file entries in archive
        /// </summary>
        /// <param name="zfs">Zip file entries</param>
        public void Remove(ZipFile[] zfs)
        {
            if (m_ds == DataSource.None)
            {
                throw new Exception("Object does not contain a valid zip archive!");
            }

            ZipFile[] array = zfs;

            if ((array == null))
            {
                return;
            }

            // Entries already removed, or from an earlier load, are passed over as Remove(ZipFile)
            // passes them, and an entry given twice is removed once; a stale index and offset no
            // longer describe this archive.
            array = array.Where(f => f != null && f.IsValid).Distinct().ToArray();
            int arraySize = array.Length;

            if (arraySize == 0)
            {
                return;
            }

            bool instanceBool;
            int j;

            ZipFile z;
            ZipFile nextZipEntry;

            // A bubble sort orders the entries by ascending Offset, so the pairs below go from the
            // front of the archive to the back.
            do
            {
                instanceBool = false;

                int fileIndex = arraySize - 2;
                for (j = 0; j <= fileIndex; j++)
                {
                    z = array[j];
                    nextZipEntry = array[j + 1];

                    if (z.Offset > nextZipEntry.Offset)
                    {
                        array[j] = nextZipEntry;
                        array[j + 1] = z;
                        instanceBool = true;
                    }
                }
            }
            while (instanceBool);

            System.IO.Stream instanceStream = null;

            try
            {
                instanceStream = (m_ds == DataSource.Stream ? m_stream : new System.IO.FileStream(
                        m_path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.ReadWrite,
                        System.IO.FileShare.Read
                    )
                );

                // A single entry takes the same path as Remove(ZipFile).
                if (arraySize == 1)
                {
                    RemoveEntry(instanceStream, array[0]);

                    if (m_ds == DataSource.File)
                    {
                        instanceStream.Close();
                    }

                    if ((OnRemoving != null))
                    {
                        OnRemoving(this, array[0]);
                    }

                    return;
                }

                // Each pass removes m, the first entry of a pair, by moving the bytes from the
                // entry after m in the list up to n down over it. With m.Offset 100, the following
                // entry at 250 and n.Offset 600, indivSize is 150 and num4 is 600 - 100 - 150 =
                // 350. So 350 bytes move from 250 to 100 (each plus Start), and n now begins at
                // 450.
                int lastIndex = arraySize - 2;
                for (int fileDeleted = 0; fileDeleted <= lastIndex; fileDeleted++)
                {
                    ZipFile m = array[fileDeleted];
                    ZipFile n = array[fileDeleted + 1];
                    uint ccdSize = 30u;
                    long j1 = m.Offset + m_gzh.Start;
                    // The entry after m in list order marks where m's bytes end.
                    ZipFile i1 = m_zfs[(int)m.Index + 1] as ZipFile;
                    long j2 = i1.Offset + m_gzh.Start;
                    uint indivSize = (uint)(j2 - j1);
                    uint num4 = (uint)(n.Offset - m.Offset - (long)indivSize);

                    MoveData(
                        instanceStream,
                        j1,
                        j2,
                        num4
                    );

                    m_gzh.Count--;
                    int realCount = m_zfs.Count;
                    int k2 = (int)m.Index + 1;
                    // Entries after m get their index lowered by one. Entries before n also have
                    // Offset, LCDOffset and, for uuencoded data, BodyOffset lowered by indivSize.
                    // n has its Offset lowered and gains m's LCDSize and CompressedSize, with 30
                    // more added to CompressedSize for Zip. Entries after n only change index.
                    while (k2 < realCount)
                    {
                        ZipFile recentFile = m_zfs[k2] as ZipFile;
                        uint k3 = n.Index;
                        if (k2 < k3)
                        {
                            recentFile.Offset -= indivSize;
                            recentFile.LCDOffset -= indivSize;
                            if (m_fmt == CompressionFormat.UUEncode)
                            {
                                recentFile.BodyOffset -= indivSize;
                            }
                        }
                        else if (k2 == k3)
                        {
                            recentFile.Offset -= indivSize;
                            recentFile.LCDSize += m.LCDSize;
                            recentFile.CompressedSize += m.CompressedSize;
                            if (m_fmt == CompressionFormat.Zip)
                            {
                                recentFile.CompressedSize += ccdSize;
                            }
                        }
                        recentFile.Index--;
                        k2++;
                    }
                    // The loop did not lower m's Index, so it still points at m's place in the
                    // list.
                    m.IsValid = false;
                    m_zfs.RemoveAt((int)m.Index);
                    if ((OnRemoving != null))
                    {
                        OnRemoving(this, m);
                    }
                    // On the last pair, n goes through RemoveEntry, which moves the data, rewrites
                    // the directory for Zip and truncates the stream. The method then returns.
                    if (fileDeleted == arraySize - 2)
                    {
                        RemoveEntry(instanceStream, n);
                        if ((OnRemoving != null))
                        {
                            OnRemoving(this, n);
                        }
                        if (m_ds == DataSource.File)
                        {
                            instanceStream.Close();
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_ds == DataSource.File && instanceStream != null)
                {
                    instanceStream.Close();
                }

                throw ex;
            }
        }

        /// <summary>
        /// Invalidates and clears all loaded entries
        /// </summary>
        private void ResetEntries()
        {
            // Every loaded entry is marked invalid before the list is emptied, so references the
            // caller holds are refused by ExtractTo and skipped by Remove.
            int num = m_zfs.Count - 1;
            for (int i = 0; i <= num; i++)
            {
                ZipFile z = m_zfs[i] as ZipFile;
                z.IsValid = false;
            }

            m_zfs.Clear();
        }

        /// <summary>
        /// Process Zip file where s is the ZipStream object
        /// </summary>
        /// <param name="s"></param>
        private void ProcessStream(System.IO.Stream s)
        {
            ResetEntries();

            // For Zip, ZipReader.GetLCD updates the header first. LoadProcess then builds the
            // entry list from the stream using that header, raises OnLoading, and may change the
            // filename charset through its ref parameter.
            if (m_fmt == CompressionFormat.Zip)
            {
                ZipReader.GetLCD(
                    ref s,
                    ref m_gzh
                );

                // m_zfs is replaced by the list LoadProcess returns.
                m_zfs = ZipReader.LoadProcess(
                    ref s,
                    ref m_gzh,
                    OnLoading,
                    this,
                    ref m_fnc
                );

                return;
            }

            // Otherwise the stream is read as uuencoded data, with the header filled the same way.
            m_zfs = UUEncode.LoadEntries(
                ref s,
                ref m_gzh,
                OnLoading,
                this
            );
        }

        /// <summary>
        /// Adds all subdirectories and files of directory, then the directory itself
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="currentDirectory"></param>
        /// <param name="password"></param>
        /// <param name="outputStream"></param>
        private void AddDirectoryEntries(string directory, string currentDirectory, string password, System.IO.Stream outputStream)
        {
            // Works depth first: each subfolder is added recursively before the files of this
            // folder, and the folder's own entry comes last. currentDirectory is the path inside
            // the archive, for example "photos" in the top call and "photos\trip" for its
            // subfolder "trip".
            string[] subDirectories = System.IO.Directory.GetDirectories(directory);

            int num = subDirectories.Length - 1;
            for (int dirIndex = 0; dirIndex <= num; dirIndex++)
            {
                string dir = subDirectories[dirIndex];
                string dirName = dir;

                int recentSlashIndex = dirName.LastIndexOfAny("\\/".ToCharArray());
                if (recentSlashIndex != -1)
                {

                    dirName = dirName.Substring(
                        recentSlashIndex + 1
                    );
                }


                AddDirectoryEntries(
                    dir,
                    string.Format("{0}\\{1}", currentDirectory, dirName),
                    password,
                    outputStream
                );
            }

            string[] files = System.IO.Directory.GetFiles(directory);

            int fileCount = files.Length - 1;
            for (int fileIndex = 0; fileIndex <= fileCount; fileIndex++)
            {
                string file = files[fileIndex];
                string fileName = file;
                int recentSlashIndex = fileName.LastIndexOfAny("\\/".ToCharArray());

                if (recentSlashIndex != -1)
                {

                    fileName = fileName.Substring(
                        recentSlashIndex + 1
                    );
                }

                // The file is added under its archive path, such as "photos\trip\a.jpg". The path
                // goes in as the alternativeName of CreateEntry, which keeps the folders in the
                // stored name.
                ZipFile z = CreateEntry(
                    file,
                    string.Format(
                        "{0}\\{1}",
                        currentDirectory,
                        fileName
                     ),
                    password
                );

                bool fileIsDirectory = z.IsDirectory;

                System.IO.Stream inputStream = null;

                try
                {
                    if (fileIsDirectory == false)
                    {
                        inputStream = new System.IO.FileStream(
                            file,
                            System.IO.FileMode.Open,
                            System.IO.FileAccess.Read,
                            System.IO.FileShare.Read
                        );
                    }

                    CompressEntry(
                        ref
                        z,
                        inputStream,
                        outputStream,
                        password
                    );

                    if (inputStream != null)
                    {
                        inputStream.Close();
                    }

                    // After each entry, the header count and central directory offset are moved to
                    // the end of the data just written. CompressEntry places the next entry at
                    // CCDOffset + Start, so the next entry follows this one.
                    m_gzh.Count = (uint)m_zfs.Count;
                    m_gzh.CCDOffset = outputStream.Position - m_gzh.Start;
                }
                catch (Exception ex)
                {
                    if (inputStream != null)
                    {
                        inputStream.Close();
                    }

                    throw ex;
                }
            }

            string rootDirectory = directory;
            string name = rootDirectory;

            int parentSlashIndex = name.LastIndexOf('\\');
            if (parentSlashIndex != -1)
            {
                name = name.Substring(parentSlashIndex + 1);
            }

            // The folder itself becomes an entry named by its archive path. CreateEntry sees it as
            // a directory, adds a trailing backslash and gives it no data.
            ZipFile entry = CreateEntry(
                rootDirectory,
                currentDirectory,
                password
            );
            bool IsRootDirectory = entry.IsDirectory;

            System.IO.Stream rootStream = null;

            try
            {
                // A stream is opened here only if the path is not a directory.
                if (IsRootDirectory == false)
                {
                    rootStream = new System.IO.FileStream(
                        rootDirectory,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                    );
                }

                CompressEntry(
                    ref
                    entry,
                    rootStream,
                    outputStream,
                    password
                );

                if (rootStream != null)
                {
                    rootStream.Close();
                }

                m_gzh.Count = (uint)m_zfs.Count;
                m_gzh.CCDOffset = outputStream.Position - m_gzh.Start;
            }
            catch (Exception ex)
            {
                if (rootStream != null)
                {
                    rootStream.Close();
                }

                throw ex;
            }
        }

        /// <summary>
        /// Ensures that destination resolves to a location below basePath
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="destination"></param>
        private static void CheckDestination(string basePath, string destination)
        {
            // The base path gets a trailing backslash so that a sibling such as "C:\out2\x" does
            // not pass as lying below "C:\out". GetFullPath resolves "." and ".." segments: with
            // base "C:\out", "C:\out\..\x.txt" resolves to "C:\x.txt" and throws.
            string root = System.IO.Path.GetFullPath(basePath + "\\");
            string target = System.IO.Path.GetFullPath(destination);

            // The comparison ignores case. The second test lets the destination equal the base
            // folder itself, as when a directory entry resolves to it.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(target + "\\", root, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Archive entry path lies outside the target path!");
            }
        }

        /// <summary>
        /// Creates every missing directory of path
        /// </summary>
        /// <param name="path"></param>
        private void CreateDirectories(string path)
        {
            // Trailing backslashes are removed, and a path left empty throws ArgumentException.
            string fixedPath = path;
            fixedPath = fixedPath.TrimEnd(
                "\\".ToCharArray()
            );

            if (fixedPath.Length == 0)
            {
                throw new ArgumentException("path is a zero-length string, contains only white space, or contains one or more invalid characters as defined by InvalidPathChars.");
            }

            if (System.IO.Directory.Exists(fixedPath))
            {
                return;
            }

            int directoryPos = 0;

            int backSlashPos;
            string partialPath;

            // The scan runs backwards to find the deepest folder that already exists, and creation
            // starts after its separator. For "C:\out\a\b" with only "C:\out" present, "C:\out\a"
            // is missing and "C:\out" exists, so directoryPos becomes 7.
            for (backSlashPos = fixedPath.Length - 1; backSlashPos > 0; backSlashPos--)
            {
                if (fixedPath[backSlashPos] == '\\')
                {
                    partialPath = fixedPath.Substring(
                        0,
                        backSlashPos
                    );

                    if (System.IO.Directory.Exists(partialPath))
                    {
                        directoryPos = backSlashPos + 1;
                        break;
                    }
                }
            }

            // From there, each missing folder up to each later backslash is created. In the
            // example, IndexOf finds 8, "C:\out\a" is created, and directoryPos becomes 9, which
            // reaches Length - 1 and ends the loop.
            while ((directoryPos = fixedPath.IndexOf('\\', directoryPos)) != -1)
            {
                string folder = fixedPath.Substring(
                    0,
                    directoryPos
                );

                if (System.IO.Directory.Exists(folder))
                {
                    directoryPos++;
                    if (directoryPos < (fixedPath.Length - 1))
                    {
                        continue;
                    }
                    break;
                }

                System.IO.Directory.CreateDirectory(folder);

                directoryPos++;
                if (directoryPos >= (fixedPath.Length - 1))
                {
                    break;
                }
            }

            // The full path is created last if the loop did not reach it, here "C:\out\a\b".
            if (System.IO.Directory.Exists(fixedPath) == false)
            {
                System.IO.Directory.CreateDirectory(fixedPath);
            }
        }

        /// <summary>
        /// Moves count bytes inside the stream from sourcePos to destinationTotal
        /// </summary>
        /// <param name="s"></param>
        /// <param name="destinationTotal"></param>
        /// <param name="sourcePos"></param>
        /// <param name="count"></param>
        private void MoveData(System.IO.Stream s, long destinationTotal, long sourcePos, long count)
        {
            // A count of zero moves nothing.
            if (count == 0L)
            {
                return;
            }

            uint bufferSize = 8192u;
            byte[] instanceBytes = new byte[bufferSize];

            uint num = (uint)count;

            // Copies forward in chunks of up to 8192 bytes, seeking to the source before each read
            // and to the destination before each write. Removal calls it with the destination
            // below the source, where each chunk is read before any write can reach it. Moving
            // 20000 bytes takes 8192, 8192 and 3616. The stream ends up positioned just after the
            // last byte written.
            do
            {
                uint readCount = num;

                if (readCount > bufferSize)
                {
                    readCount = bufferSize;
                }

                s.Seek(
                    sourcePos,
                    System.IO.SeekOrigin.Begin
                );

                int read = s.Read(
                    instanceBytes,
                    0,
                    (int)readCount
                );

                // A read of 0 at the end of the stream stops the move early.
                if (read <= 0)
                {
                    return;
                }

                sourcePos += read;
                num -= (uint)read;
                s.Seek(
                    destinationTotal,
                    System.IO.SeekOrigin.Begin
                );
                s.Write(
                    instanceBytes,
                    0,
                    read
                );
                destinationTotal += read;
            }
            while (num > 0u);
        }

        /// <summary>
        /// Removes a single entry from the archive data
        /// </summary>
        /// <param name="outputStream"></param>
        /// <param name="z"></param>
        private void RemoveEntry(System.IO.Stream outputStream, ZipFile z)
        {
            if ((z == null))
            {
                return;
            }

            if (z.IsValid == false)
            {
                return;
            }

            int count = m_zfs.Count;

            Zip x = new Zip();

            // Removing the last entry needs no data moved. The stream is positioned at the entry's
            // start and the entry is dropped from the list. For Zip, ComZipEntries is then called
            // with the stream at that position, and the stream is cut off after it. For uuencoded
            // data, the stream is simply cut at the entry's start.
            if (z.Index == m_gzh.Count - 1u)
            {
                outputStream.Seek(
                    z.Offset + m_gzh.Start,
                    System.IO.SeekOrigin.Begin
                );

                m_zfs.RemoveAt(
                    (int)z.Index
                );

                // The entry leaves this archive. Count is lowered here for uuencoded data, which
                // has no central directory to rewrite it.
                z.IsValid = false;
                m_gzh.Count--;

                if (m_fmt == CompressionFormat.Zip)
                {
                    x.ComZipEntries(
                        Files,
                        outputStream,
                        ref m_gzh
                    );
                }

                outputStream.SetLength(
                    outputStream.Position
                );

                return;
            }

            // num is where z starts, num2 is where the next entry starts, and num3 is the distance
            // between them, for example 100, 250 and 150.
            long num = z.Offset + m_gzh.Start;
            ZipFile z2 = m_zfs[(int)z.Index + 1] as ZipFile;
            long num2 = z2.Offset + m_gzh.Start;
            uint num3 = (uint)(num2 - num);

            int i;

            // Every entry after z moves down by num3, and its index drops by one.
            for (i = (int)z.Index + 1; i < count; i++)
            {
                ZipFile recentFile = m_zfs[i] as ZipFile;
                recentFile.Offset -= num3;
                recentFile.LCDOffset -= num3;

                if (m_fmt == CompressionFormat.UUEncode)
                {
                    recentFile.BodyOffset -= num3;
                }
                
                recentFile.Index--;
            }

            z.IsValid = false;
            m_gzh.Count--;

            // num4 counts the bytes between the end of z and the central directory. With CCDOffset
            // 1000, z.Offset 100 and num3 150, it is 750, moved from 250 to 100. For uuencoded
            // data, everything up to the end of the stream is moved instead.
            uint num4 = (uint)(m_gzh.CCDOffset - z.Offset - (long)num3);

            if (m_fmt == CompressionFormat.UUEncode)
            {
                num4 = (uint)(outputStream.Length - z.Offset - (long)num3);
            }

            MoveData(outputStream, num, num2, num4);

            // The loop left z's own Index unchanged, so it still names z's place in the list.
            m_zfs.RemoveAt(
                (int)z.Index
            );

            // After MoveData, the stream sits just after the moved bytes, and the central
            // directory is rewritten from that position.
            if (m_fmt == CompressionFormat.Zip)
            {
                x.ComZipEntries(
                    Files,
                    outputStream,
                    ref m_gzh
                );
            }

            // Whatever follows is cut off, such as the tail of the old directory.
            outputStream.SetLength(
                outputStream.Position
            );
        }
    }
}
