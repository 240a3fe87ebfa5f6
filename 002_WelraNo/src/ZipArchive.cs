namespace WelraNo
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Collections;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// Represents a Zip archive.
	/// </summary>
	public sealed class ZipArchive 
	{
		#region Events

		/// <summary>
		/// Represent OnLoading event handler.
		/// </summary>
		public delegate void OnLoadingEventHandler (object sender, ZipFile z, long loaded, long total, ref bool cancel);
		/// <summary>
		/// Occurs when archive is loading. 
		/// <br>The current loading file, loaded and total size are passed as argument.</br>
		/// <br>Set <b>cancel</b> to true for cancelling loading.</br>
		/// </summary>
		public event OnLoadingEventHandler OnLoading	// loading progress event
		{
			// Synchronized accessors lock the instance, so concurrent add and remove calls do not
			// lose handlers. Raising the event reads the field without that lock.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.onLoading += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.onLoading -= value; }
		}

		/// <summary>
		/// Represent OnExtracting event handler.
		/// </summary>
		public delegate void OnExtractingEventHandler(object sender, ZipFile z, long extracted, long total, ref bool cancel);
		/// <summary>
		/// Occurs when extracting. 
		/// The current extracting file, extracted and total size are passed as argument.
		/// Set <b>cancel</b> to true for cancelling extracting.
		/// </summary>
		public event OnExtractingEventHandler OnExtracting // extracting progress event
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.onExtracting += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.onExtracting -= value; }
		}

		/// <summary>
		/// Represent OnCompressing event handler.
		/// </summary>
		public delegate void OnCompressingEventHandler(object sender, ZipFile z, long compressed, long total, ref bool cancel);
		/// <summary>
		/// Occurs when compressing. 
		/// The current processed file, compressed size and total size are passed as argument.
		/// Set <b>cancel</b> to <font color="#0000ff">true</font> for cancelling compressing. 
		/// <br> <b><u>complicated</u></b> to finish compressing</br>
		/// </summary>
		public event OnCompressingEventHandler OnCompressing	// compressing progress event
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.onCompressing += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.onCompressing -= value; }
		}

		/// <summary>
		/// Represent OnRemoving event handler.
		/// </summary>
		public delegate void OnRemovingEventHandler(object sender, ZipFile z);
		/// <summary>
		/// Occurs when completing removing selected file from archive.
		/// </summary>
		public event OnRemovingEventHandler OnRemoving // file removed event
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.onRemoving += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.onRemoving -= value; }
		}

		/// <summary>
		/// Represent OnOverwrite event handler.
		/// </summary>
		public delegate void OnOverwriteEventHandler(object sender, ZipFile z, string target, ref bool overwrite);
		/// <summary>
		/// Occurs when extracting file will overwrite an existing file.
		/// Set <b>overwrite</b> to <font color="#0000ff">true</font> to overwrite target file.
		/// </summary>
		public event OnOverwriteEventHandler OnOverwrite
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.onOverwrite += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.onOverwrite -= value; }
		}

		/// <summary>
		/// Represent OnPasswordError event handler.
		/// </summary>
		public delegate void OnPasswordErrorEventHandler(object sender, ZipFile z, ref string password);
		/// <summary>
		/// Occurs when processing an protected file, and the password is not correct. 
		/// Set <b>password</b> to redirect new password for extracting the file.
		/// </summary>
		public event OnPasswordErrorEventHandler OnPasswordError
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.onPasswordError += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.onPasswordError -= value; }
		}

		#endregion

		#region private members

		private const uint KBYTE = 1024;
		/// <summary>
		/// Bits of the attribute word built in CreateEntry, above the 14 FileAttributes bits it
		/// copies.
		/// </summary>
		private const uint IA_DIRECTORY = 0x40000000;
		private const uint IA_ARCHIVE = 0x80000000;
		private const uint VERSION = 0x01000000;
		private const uint IA_WRITABLE = 0x00800000;
		/// <summary>
		/// Fixed part of a ZIP local file header, without name and extra field.
		/// </summary>
		private const uint LOCAL_HEADER_SIZE = 30;

		private ArrayList entries = null;
		private CodecState state = null;
		
		private string archivePath = "";
		private EntrySource source = EntrySource.File;
		private CompressionFormat format = CompressionFormat.Zip;

		private Stream archiveStream = null;

		private string lastPassword = "PASS";

		/// <summary>
		/// ReadEntries receives this by ref, so loading a Zip archive can replace it.
		/// </summary>
		private string fileNameCharset = Encoding.Default.HeaderName;

		private object tag = null;


		private OnLoadingEventHandler onLoading		= null;
		private OnExtractingEventHandler onExtracting	= null;
		private OnCompressingEventHandler onCompressing	= null;
		private OnRemovingEventHandler onRemoving		= null;
		private OnOverwriteEventHandler onOverwrite		= null;
		private OnPasswordErrorEventHandler onPasswordError	= null;

		private string licenseKey = "";
		private string productKey = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";

		private bool licensed = false;
		private bool intact = false;

		private bool stageLicense = false;
		private bool stageEntries = false;
		private bool stagePath = false;
		private bool stageRemainder = false;
		private bool stageState = false;

		#endregion

		#region constructor

		/// <summary>
		/// Initializes ZipArchive file.
		/// </summary>
		/// <param name="id">Specifies license string.</param>
		public ZipArchive(string id)
		{
			// Each step sets its stage flag and then validates again. Only after the fifth step
			// are all five flags true, so only the last Validate call receives true.
			this.licenseKey = id;
			InitializeLicense(true, null);	// initialize library and Set License
			CheckIntegrity(this.source, null);
			// CheckStatus always sets source to 0, so a new instance refuses every operation until
			// Load or Create succeeds.
			CheckStatus();
			CheckIntegrity(this.source, null);

			// Must run before any Load, because ClearEntries walks entries.
			InitializeEntries(true, false, null);
			CheckIntegrity(this.source, null);
			CheckStatus();
			CheckIntegrity(this.source, null);

			InitializeStageThree(true, false, true, null);
			CheckIntegrity(this.source, null);
			CheckStatus();
			CheckIntegrity(this.source, null);

			InitializeStageFour(true, false, true, false, null);
			CheckIntegrity(this.source, null);
			CheckStatus();
			CheckIntegrity(this.source, null);

			// Creates the CodecState that ExtractTo, CreateEntry and WriteEntry read.
			InitializeState(true, false, true, false, true, null);
			CheckIntegrity(this.source, null);
			CheckStatus();
		}

		#region initialized routine

		private void InitializeLicense(bool flag1, Exception error)
		{	// register license
			// Replaces the field initializer, so every instance starts with an empty last
			// password.
			this.lastPassword = "";
			if (!this.stageLicense)
				this.stageLicense = true;
			this.licensed = EntryDecoder.Validate(this.licenseKey, this.productKey, this.stageLicense && this.stageEntries && this.stagePath && this.stageRemainder && this.stageState);
		}

		private void InitializeEntries(bool flag1, bool flag2, Exception error)
		{	// create entry list
			this.entries = new ArrayList();
			if (!this.stageEntries)
				this.stageEntries = true;
			this.licensed = EntryDecoder.Validate(this.licenseKey, this.productKey, this.stageLicense && this.stageEntries && this.stagePath && this.stageRemainder && this.stageState);
		}

		private void InitializeStageThree(bool flag1, bool flag2, bool flag3, Exception error)
		{
			if (!this.stagePath)
				this.stagePath = true;
			this.licensed = EntryDecoder.Validate(this.licenseKey, this.productKey, this.stageLicense && this.stageEntries && this.stagePath && this.stageRemainder && this.stageState);
		}

		private void InitializeStageFour(bool flag1, bool flag2, bool flag3, bool flag4, Exception error)
		{
			if (!this.stageRemainder)
				this.stageRemainder = true;
			this.licensed = EntryDecoder.Validate(this.licenseKey, this.productKey, this.stageLicense && this.stageEntries && this.stagePath && this.stageRemainder && this.stageState);
		}

		private void InitializeState(bool flag1, bool flag2, bool flag3, bool flag4, bool flag5, Exception error)
		{	// create codec state
			if (!this.stageState)
				this.stageState = true;
			this.state = new CodecState();
			this.licensed = EntryDecoder.Validate(this.licenseKey, this.productKey, this.stageLicense && this.stageEntries && this.stagePath && this.stageRemainder && this.stageState);
		}

		private bool CheckStatus()
		{	// check status to do normal job or finish job.
			this.source = 0;
			// Returns intact unless all stages ran and the license did not validate; only in that
			// case is the key checked again against this type.
			if (!this.intact || !this.stageLicense || !this.stageEntries || !this.stagePath || !this.stageRemainder || !this.stageState || this.licensed)
				return this.intact;
			return EntryDecoder.Validate(this.licenseKey, GetType());
		}

		private void CheckIntegrity(EntrySource current, Exception error)
		{	// check corruption of this instance.
			// True only once all five stages have run.
			this.intact = this.stageLicense && this.stageEntries && this.stagePath && this.stageRemainder && this.stageState;
		}

		#endregion

		#endregion

		#region public members

		// user define(reference) variable 
		/// <value>
		/// 	<para>
		/// This property is available for containing and maintaining reference 
		///  object.
		/// </para>
		/// </value>
		public object Tag 
		{
			get {return this.tag;}
			set {this.tag = value;}
		}

		// filename charset
		/// <value>
		/// 	<para>
		/// Charset of FileName and AlternativeFileName.
		/// </para>
		/// </value>
		public string FileNameCharset
		{
			get {return this.fileNameCharset;}
			set
			{
				if (value == null)
					throw new ArgumentNullException("Charset");

				// GetEncoding throws for an unknown name, so an unusable charset is rejected
				// before it is stored in lowercase.
				Encoding encoding = Encoding.GetEncoding(value);
				this.fileNameCharset = value.ToLower();
				
			}
		}
		
		/// <summary>
		/// Gets or sets zip format archive.
		/// </summary>
		public CompressionFormat Format
		{
			// ReadArchive picks the parser from this, so set it before Load or Create.
			get {return this.format;}
			set {this.format = value;}
		}

		#region Load

		/// <summary>
		/// Loads Zip experted file from stream.
		/// </summary>
		/// <param name="s">Specifies a stream that contains Zip expert.</param>
		public void Load(Stream s)
		{
			// The stream is kept for later extract, add, remove and save calls and is never closed
			// here. The caller owns it and must keep it open, readable and seekable.
			this.archiveStream = s;
			this.source = EntrySource.Stream;
			this.archivePath = "";
			
			this.ClearEntries();

			try
			{
				this.ReadArchive(s);
			}
			catch (Exception z)
			{
				// Source 0 makes later calls refuse the half-read archive.
				this.source = 0;
				throw z;
			}
		}

		/// <summary>
		/// Loads Zip experted file.
		/// </summary>
		/// <param name="fileName">Specifies Zip expert file.</param>
		public void Load(string fileName)
		{
			FileStream fs = null;

			this.source = EntrySource.File;
			this.ClearEntries();

			try
			{
				fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				// Only the path is kept; each later operation reopens the file, so it must stay in
				// place.
				this.archivePath = fileName;
				this.ReadArchive(fs);
				fs.Close();
			}
			catch (Exception ex)
			{
				this.archivePath = "";

				if (fs != null) 
					fs.Close();

				this.source = 0;
				throw ex;
			}
		}

		#endregion

		#region Create

		/// <summary>
		/// Creates zip archive file.
		/// </summary>
		/// <param name="fileName">Specifies file to create.</param>
		/// <param name="overwrite">Indicate whether to overwrite if exist.</param>
		public void Create(string fileName, bool overwrite)
		{
			if (this.format == CompressionFormat.UUEncode)
				throw new NotSupportedException("Creating uuencode file is unsupported, please change Format to CompressionFormat.Zip.");

			// Cleared first so that if opening the file fails, the instance holds no archive.
			this.source = 0;
			// With overwrite false, CreateNew throws when the file exists.
			FileStream fs = new FileStream(fileName, 
				(overwrite ? FileMode.Create : FileMode.CreateNew), 
				FileAccess.Write, FileShare.None);

			this.source = EntrySource.File;

			Zip z = new Zip();
			z.WriteEmpty(fs);	// write archive expert
			fs.Close();

			// Reloads the written empty archive so that entries and state come from the file.
			this.Load(fileName);
		}

		/// <summary>
		/// Creates new zip archive file in a stream.
		/// </summary>
		/// <param name="s">Specifies stream to create zip archive file.</param>
		public void Create(Stream s)
		{
			if (this.format == CompressionFormat.UUEncode)
				throw new NotSupportedException("Creating uuencode file is unsupported, please change Format to CompressionFormat.Zip.");

			Zip z = new Zip();
			z.WriteEmpty(s);

			this.Load(s);
		}

		#endregion

		#region ExtractTo

		private void DecodeToStream(ZipFile entry, Stream output)
		{	// for uuencoded file
			Stream input = null;

			try 
			{
				input = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Read, FileShare.Read));

				input.Seek(entry.ArchiveStart, SeekOrigin.Begin);

				// ArchiveEnd is used as the byte count read from ArchiveStart. Both the encoded
				// and the decoded data are held in memory at once.
				byte[] _sData = new byte[entry.ArchiveEnd];
				input.Read(_sData, 0, _sData.Length);

				byte[] _dData = new byte[entry.UncompressedLength];

				UUEncode.DecodeBlock(this, entry, _sData, 0, _sData.Length, ref _dData, this.onExtracting);

				output.Write(_dData, 0, _dData.Length);
				output.SetLength(output.Position);

				// An archive stream from Load(Stream) belongs to the caller and stays open.
				if (this.source == EntrySource.File)
					input.Close();
			}
			catch (Exception _ec3)
			{
				if (this.source == EntrySource.File && input != null)
					input.Close();

				throw _ec3;
			}
		}

		/// <summary>
		/// Extracts Zip contained file from the archive to a specific stream.
		/// For processing uuencoded file, please call ExtractTo() with out argument, because the file to be extracted is oversize.
		/// </summary>
		/// <param name="z">Specifies a ZipFile object that contains file information.</param>
		/// <param name="password">Specifies password for this ZipFile.</param>
		/// <param name="os">Specifies a stream for storing file.</param>
		public void ExtractTo(ZipFile z, string password, Stream os)
		{
			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			// UsesDataDescriptor is false for entries cleared by a later load or already removed,
			// so stale ZipFile objects are refused.
			if (!z.UsesDataDescriptor)
				throw new Exception("Requested ZipFile in invalid context!");

			if (this.format == CompressionFormat.UUEncode)
			{	// uuencoded file
				this.DecodeToStream(z, os);
				return;
			}

			// Directory entries produce no data; the handler sees 0 of 0 once.
			if (z.IsDirectory)
			{
				if (this.onExtracting != null)
				{
					bool cancel2 = false;
					this.onExtracting(this, z, 0, 0, ref cancel2);
					if (cancel2)
						throw new UserTerminatedException();
				}
				return;
			}
			
			Stream fs = null;

			try 
			{
				fs = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Read, FileShare.Read));

				byte[] data = new byte[16384];
				uint size = 0;

				while (true)
				{
					try
					{
						EntryDecoder node = new EntryDecoder();
						// Set before every Start, retries included.
						z.DataStart = this.state.LowBound;
						node.Start(z, password, ref fs);

						if (this.onExtracting != null)
						{
							bool cancel2 = false;
							this.onExtracting(this, z, 0, z.Length, ref cancel2);
							if (cancel2)
								throw new UserTerminatedException();
						}

						// Every attempt writes from offset 0, so a retry after a wrong password
						// overwrites partial output. Output therefore always starts at the
						// beginning of os, whatever its position was, and os must be seekable.
						os.Seek(0, SeekOrigin.Begin);
						long length = 0;

						while ((size = node.Read(z, fs, data, 0, (uint)data.Length)) > 0)
						{
							// write to out stream
							os.Write(data, 0, (int)size);
							length += (long)size;

							if (this.onExtracting != null)
							{
								bool cancel2 = false;
								this.onExtracting(this, z, length, z.Length, ref cancel2);
								if (cancel2)
									throw new UserTerminatedException();
							}
						}
						// Only a password that decoded the whole entry is remembered; ExtractAll
						// uses it for the entries that follow.
						this.lastPassword = password;
						break;	// operation successfully
					}
					catch (InvalidZipPasswordException ex)
					{
						string newPassword = password;
						// password is not corr
						if (this.onPasswordError != null) 
							this.onPasswordError(this, z, ref newPassword);
			
						// Without a handler, or if the handler leaves the password unchanged
						// (case-sensitive compare), the error is rethrown. Otherwise the loop
						// retries for as long as the handler keeps supplying a different password.
						if (String.Compare(newPassword, password, false) == 0)
							throw ex;

						password = newPassword;
					}
				}

				// Cuts off bytes left over from longer earlier contents of os.
				os.SetLength(os.Position);

				if (this.source == EntrySource.File)
					fs.Close();
			}
			catch (Exception ex)
			{
				// fail to open archive file
				if (this.source == EntrySource.File && fs != null)
					fs.Close();

				throw ex;
			}
		}

		private byte[] DecodeToBytes(ZipFile entry, Exception error, string path)
		{	// for uuencoded file
			Stream input = null;

			try 
			{
				input = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Read, FileShare.Read));

				input.Seek(entry.ArchiveStart, SeekOrigin.Begin);

				byte[] _sData = new byte[entry.ArchiveEnd];
				input.Read(_sData, 0, _sData.Length);

				byte[] _dData = new byte[entry.UncompressedLength];

				UUEncode.DecodeBlock(this, entry, _sData, 0, _sData.Length, ref _dData, this.onExtracting);

				if (this.source == EntrySource.File)
					input.Close();

				return _dData;
			}
			catch (Exception _ec3)
			{
				if (this.source == EntrySource.File && input != null)
					input.Close();

				throw _ec3;
			}
		}

		/// <summary>
		/// Extracts Zip contained file from the archive to memory stream.
		/// For processing uuencoded file, please call ExtractTo() with out argument, because the file to be extracted is oversize.
		/// </summary>
		/// <param name="z">Specifies a ZipFile object that contains file information.</param>
		/// <param name="password">Specifies password for this ZipFile.</param>
		public byte[] ExtractTo(ZipFile z, string password)
		{
			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			if (!z.UsesDataDescriptor)
				throw new Exception("Requested ZipFile in invalid context!");

			if (this.format == CompressionFormat.UUEncode)
			{	// uuencoded file
				return this.DecodeToBytes(z, null, "");
			}
			
			if (z.IsDirectory)
			{
				if (this.onExtracting != null)
				{
					bool cancel2 = false;
					this.onExtracting(this, z, 0, 0, ref cancel2);
					if (cancel2)
						throw new UserTerminatedException();
				}
				// Directory entries yield an empty array.
				return new byte[0];
			}

			MemoryStream mstream = null;
			Stream fstream = null;

			try 
			{
				mstream = new MemoryStream();
				fstream = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Read, FileShare.Read));

				byte[] data = new byte[16384];
				uint size = 0;
				
				while (true)
				{
					try
					{
						EntryDecoder node = new EntryDecoder();
						z.DataStart = this.state.LowBound;

						node.Start(z, password, ref fstream);

						if (this.onExtracting != null)
						{
							bool cancel2 = false;
							this.onExtracting(this, z, 0, z.Length, ref cancel2);
							if (cancel2)
								throw new UserTerminatedException();
						}

						mstream.Seek(0, SeekOrigin.Begin);
						long length = 0;

						while ((size = node.Read(z, fstream, data, 0, (uint)data.Length)) > 0)
						{
							mstream.Write(data, 0, (int)size);
							length += (long)size;

							if (this.onExtracting != null)
							{
								bool cancel2 = false;
								this.onExtracting(this, z, length, z.Length, ref cancel2);
								if (cancel2)
									throw new UserTerminatedException();
							}
						}
						this.lastPassword = password;
						break;	// operation successfully
					}
					catch (InvalidZipPasswordException ex)
					{
						string newPassword = password;
						if (this.onPasswordError != null) 
							this.onPasswordError(this, z, ref newPassword);
			
						if (String.Compare(newPassword, password, false) == 0)
							throw ex;

						password = newPassword;
					}
				}


				mstream.SetLength(mstream.Position);

				if (this.source == EntrySource.File)
					fstream.Close();

				byte[] buffer = mstream.ToArray();
				mstream.Close();

				return buffer;
			}
			catch (Exception ex)
			{
				if (mstream != null)
					mstream.Close();

				if (this.source == EntrySource.File && fstream != null)
					fstream.Close();

				throw ex;
			}
		}

		private void DecodeToFile(ZipFile entry, bool flag, string path, bool overwriteFile)
		{	// for uuencoded file
			String output = path;
			output = output.TrimEnd("\\".ToCharArray());

			// Only entry.Name is used, so uuencoded entries land flat in path.
			String outfile = String.Format(@"{0}\{1}", output, entry.Name);
			this.CheckTarget(output, outfile);

			int slash = outfile.LastIndexOf('\\');
			if (slash != -1)
				output = outfile.Substring(0, slash);

			this.EnsureDirectory(output);

			FileStream fstream = null;
			Stream input = null;

			try 
			{
				bool overwrite = overwriteFile;

				// The handler is asked only when it is set and the target exists; returning false
				// skips the entry silently. Without a handler, overwriteFile alone decides, and
				// CreateNew throws on an existing file.
				if (this.onOverwrite != null)
				{
					if (File.Exists(outfile))
					{
						this.onOverwrite(this, entry, outfile, ref overwrite);
						if (!overwrite)
							return;
					}
				}

				fstream = new FileStream(outfile, (overwrite ? FileMode.Create : FileMode.CreateNew), FileAccess.Write, FileShare.None);

				input = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Read, FileShare.Read));

				input.Seek(entry.ArchiveStart, SeekOrigin.Begin);

				byte[] _sData = new byte[entry.ArchiveEnd];
				input.Read(_sData, 0, _sData.Length);

				byte[] _dData = new byte[entry.UncompressedLength];

				UUEncode.DecodeBlock(this, entry, _sData, 0, _sData.Length, ref _dData, this.onExtracting);

				fstream.Write(_dData, 0, _dData.Length);

 				fstream.SetLength(fstream.Position);
 				fstream.Close();

				if (this.source == EntrySource.File)
					input.Close();
			}
			catch (Exception _ec3)
			{
				// Any failure after the output is opened deletes the target, including a file that
				// was being overwritten.
				if (fstream != null)
				{
					fstream.Close();

					if (File.Exists(outfile))
						File.Delete(outfile);
				}

				if (this.source == EntrySource.File && input != null)
					input.Close();

				throw _ec3;
			}
		}


		/// <summary>
		/// Extracts Zip contained file from the archive to a specific directory.
		/// For processing uuencoded file, if you want to store the file into original path, <br>
		///		please call ExtractTo() with 3 arguments, because the file to be extracted is oversize.</br>
		/// </summary>
		/// <param name="z">Specifies a ZipFile object that contains file information.</param>
		/// <param name="password">Specifies password for this ZipFile.</param>
		/// <param name="path">Specifies target of file extracting to.</param>
		/// <param name="overwrite">Sepecifies overwrite flag when filename is duplicated.</param>
		/// <param name="keepStructure">Maintains physic tree structure.</param>
		public void ExtractTo(ZipFile z, string password, string path, bool overwrite, bool keepStructure)
		{
			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			if (!z.UsesDataDescriptor)
				throw new Exception("Requested ZipFile in invalid context!");

			if (this.format == CompressionFormat.UUEncode)
			{	// uuencoded file
				this.DecodeToFile(z, true, path, overwrite);
				return;
			}

			String output = path;
			output = output.TrimEnd("\\".ToCharArray());

			// keepStructure picks FullName over Name. CheckTarget runs before any directory or
			// file is created, so a name resolving outside path throws IOException.
			String outfile = String.Format(@"{0}\{1}", output, (keepStructure ? z.FullName : z.Name));
			this.CheckTarget(output, outfile);
			
			if (z.IsDirectory)
			{
				// For a directory entry the whole joined path is the directory to create.
				this.EnsureDirectory(outfile);
				if (this.onExtracting != null)
				{
					bool cancel2 = false;
					this.onExtracting(this, z, 0, 0, ref cancel2);
					if (cancel2)
						throw new UserTerminatedException();
				}
				return;
			}

			int slash = outfile.LastIndexOf('\\');
			if (slash != -1)
				output = outfile.Substring(0, slash);

			this.EnsureDirectory(output);

			FileStream fstream = null;
			Stream fs = null;

			try 
			{
				bool over = overwrite;
				if (this.onOverwrite != null)
				{
					if (File.Exists(outfile))
					{
						this.onOverwrite(this, z, outfile, ref over);
						if (!over)
							return;
					}
				}

				fstream = new FileStream(outfile, (over ? FileMode.Create : FileMode.CreateNew), FileAccess.Write, FileShare.None);
				fs = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Read, FileShare.Read));

				byte[] data = new byte[16384];
				uint size = 0;

				while (true)
				{
					try
					{
						EntryDecoder node = new EntryDecoder();
						long tsize = 0;

						z.DataStart = this.state.LowBound;

						node.Start(z, password, ref fs);

						if (this.onExtracting != null)
						{
							bool cancel2 = false;
							this.onExtracting(this, z, 0, z.Length, ref cancel2);
							if (cancel2)
								throw new UserTerminatedException();
						}

						fstream.Seek(0, SeekOrigin.Begin);

						while ((size = node.Read(z, fs, data, 0, (uint)data.Length)) > 0)
						{
							// write to out stream
							fstream.Write(data, 0, (int)size);
							tsize += size;
							if (this.onExtracting != null)
							{
								bool cancel2 = false;
								this.onExtracting(this, z, tsize, z.Length, ref cancel2);
								if (cancel2)
									throw new UserTerminatedException();
							}
						}
						this.lastPassword = password;
						break;	// operation successfully
					}
					catch (InvalidZipPasswordException ex)
					{
						string newPassword = password;
						
						// password is not corr
						if (this.onPasswordError != null) 
							this.onPasswordError(this, z, ref newPassword);
			
						if (String.Compare(newPassword, password, false) == 0)
							throw ex;

						password = newPassword;
					}
				}
				
				fstream.SetLength(fstream.Position);
				fstream.Close();

				if (this.source == EntrySource.File)
					fs.Close();

				// Times are applied after the output is closed, so no later write to it changes
				// them.
				FileInfo finfo = new FileInfo(outfile);
				finfo.CreationTime = z.CreationTime;
				finfo.LastAccessTime = z.LastAccessTime;
				finfo.LastWriteTime = z.LastWriteTime;
			}
			catch (Exception ex)
			{
				// fail to create temp file
				if (fstream != null)
				{
					fstream.Close();

					if (File.Exists(outfile))
						File.Delete(outfile);
				}

				if (this.source == EntrySource.File && fs != null)
					fs.Close();

				throw ex;
			}
		}

		/// <summary>
		/// Extracts Zip contained file from the archive to a specific directory.
		/// For processing uuencoded file, if you want to store the file into original path, <br>
		///		please call ExtractTo() with 3 arguments, because the file to be extracted is oversize.</br>
		/// </summary>
		/// <param name="z">Specifies a ZipFile object that contains file information.</param>
		/// <param name="password">Specifies password for this ZipFile.</param>
		/// <param name="path">Specifies target of file extracting to.</param>
		/// <param name="overwrite">Sepecifies overwrite flag when filename is duplicated.</param>
		public void ExtractTo(ZipFile z, string password, string path, bool overwrite)
		{
			this.ExtractTo(z, password, path, overwrite, false);
		}

		#endregion

		#region ExtractAll

		public void ExtractAll(string path, string password, bool createRootFolder)
		{
			// The two-argument overload keeps each entry's full name, including its first folder.
			if (createRootFolder)
			{
				this.ExtractAll(path, password);
				return;
			}


			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			this.lastPassword = password;
			ZipFile[] zfs = this.Files;
			string output = path;
			output = output.TrimEnd("\\/".ToCharArray());
			int num = zfs.Length;

			// check whether contain rootfolder
			bool noRootFolder = false;

			// If any entry sits at top level there is no single folder to strip, so everything is
			// extracted with full names.
			for (int i=0; i<num; i++)
			{
				ZipFile s = zfs[i];
				string filename = s.FullName;
				int slash = filename.LastIndexOfAny("\\/".ToCharArray());
				
				if (slash == -1)
				{	// no rootfolder
					noRootFolder = true;
					break;
				}
			}
			
			if (noRootFolder)
			{
				// extract all withOUT rootfolder
				this.ExtractAll(path, password);
				return;
			}

			// extract all within root folder
			for (int i=0; i<num; i++)
			{
				ZipFile s = zfs[i];

				// Drops the first path component: "docs\a\b.txt" becomes "a\b.txt" under path.
				// Both separators count.
				string filename = s.FullName;
				int slash = filename.IndexOfAny("\\/".ToCharArray());
				if (slash != -1)
					filename = filename.Substring(slash+1);

				String outfile = String.Format(@"{0}\{1}", output, filename);
				this.CheckTarget(output, outfile);

				slash = outfile.LastIndexOfAny("\\/".ToCharArray());

				if (slash != -1)
				{
					String outputDir = outfile.Substring(0, slash);
					this.EnsureDirectory(outputDir);
					// Each successful extraction updates lastPassword, so a password the
					// OnPasswordError handler supplied for one entry becomes the default for the
					// next.
					password = this.lastPassword;
					this.ExtractTo(s, password, outputDir, true, false);
				}

			}
		}

		/// <summary>
		/// Extracts all Zip contained file from the archive to a specific directory.
		/// For processing uuencoded file, you must call ExtractAll() until finish this method.
		/// </summary>
		/// <param name="path">Specifies target file extracting to.</param>
		/// <param name="password">Specifies a default password for processing files.</param>
		public void ExtractAll(string path, string password)
		{
			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			this.lastPassword = password;
			ZipFile[] zfs = this.Files;
			string output = path;
			output = output.TrimEnd("\\/".ToCharArray());
			for (int i=0, num=zfs.Length; i<num; i++)
			{
				ZipFile s = zfs[i];
				String outfile = String.Format(@"{0}\{1}", output, s.FullName);
				this.CheckTarget(output, outfile);

				int slash = outfile.LastIndexOfAny("\\/".ToCharArray());
				if (slash != -1)
				{
					String outputDir = outfile.Substring(0, slash);
					this.EnsureDirectory(outputDir);
					password = this.lastPassword;
					this.ExtractTo(s, password, outputDir, true, false);
				}
			}
		}

		#endregion

		#region Files

		/// <summary>
		/// Gets the ZipFile array.
		/// </summary>
		public ZipFile[] Files
		{
			get
			{
				// Returns a new array on each call; changing it does not change entries.
				int num = this.entries.Count;
				ZipFile[] list = new ZipFile[num];
	
				for (int i=0; i<num; i++)
					list[i] = this.entries[i] as ZipFile;

				return list;
			}
		}

		#endregion

		#region AddFile

		/// <summary>
		/// Compress input file and stored in zip archive.
		/// </summary>
		/// <param name="fileName">Specifies the file name extracted from the archive.
		/// <br>If target file is in a directory, the directory structure is maintained.</br></param>
		/// <param name="s">Specifies data stream to add.</param>
		/// <param name="password">Specifies password for the compressing of target file.</param>
		/// <param name="attrs">Specifies file attributes for the compressing of target file.</param>
		/// <param name="dt">Specifies date and time for the compressing of target file.</param>
		public ZipFile AddFile(string fileName, Stream s, string password, FileAttributes attrs, DateTime dt)
		{
			if (this.format == CompressionFormat.UUEncode)
				throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");

			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			string _pwd = "";

			if (password != null)
				_pwd = password;

			// Data is taken from the current position of s to its end, and s is not closed here.
			ZipFile s2 = this.CreateEntry(fileName, _pwd, s, attrs, dt);
			
			bool _isDir = s2.IsDirectory;

			Stream fstream = null;
			Stream archive = null;

			try 
			{
				if (!_isDir)
					fstream = s;

				archive = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Write, FileShare.None));

				// WriteEntry writes at state.Position + LowBound. The directory is then rewritten
				// from Files, which now includes the new entry.
				this.WriteEntry(ref s2, fstream, archive, password);
				
				Zip zz = new Zip();
				zz.WriteDirectory(this.Files, archive, ref this.state);

				if (this.source == EntrySource.File)
					archive.Close();
			}
			catch (Exception ex)
			{
				if (this.source == EntrySource.File && archive != null)
					archive.Close();

				throw ex;
			}

			return s2;
		}


		/// <summary>
		/// Compress input data and stored in zip archive.
		/// </summary>
		/// <param name="fileName">Specifies the file name extracted from the archive.
		/// <br>If target file is in a directory, the directory structure is maintained.</br></param>
		/// <param name="data">Specifies data bytes to add.</param>
		/// <param name="password">Specifies password for the compressing of target file.</param>
		/// <param name="attrs">Specifies file attributes for the compressing of target file.</param>
		/// <param name="dt">Specifies date and time for the compressing of target file.</param>
		public ZipFile AddFile(string fileName, byte[] data, string password, FileAttributes attrs, DateTime dt)
		{
			if (this.format == CompressionFormat.UUEncode)
				throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");

			MemoryStream s = new MemoryStream(data, 0, data.Length);

			ZipFile file = this.AddFile(fileName, s, password, attrs, dt);
			return file;
		}

		/// <summary>
		/// Compress input file and stored in zip archive.
		/// </summary>
		/// <param name="fileName">Specifies the file name to be added to archive.</param>
		/// <param name="alternativeName">Specifies the alternative file name extracted from the archive.
		///		<br>If no alternative name, specify value <b>null</b>.</br>
		///		<br>If target file is in a directory, the directory structure is maintained.</br></param>
		/// <param name="password">Specifies password for the compressing of target file.</param>
		public ZipFile AddFile(string fileName, string alternativeName, string password)
		{
			if (this.format == CompressionFormat.UUEncode)
				throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");

			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			string pwd = "";

			if (password != null)
				pwd = password;

			string _altName = "";

			if (alternativeName != null)
				_altName = alternativeName;

			// Null and an empty alternative name both mean the file name is used.
			ZipFile s = this.CreateEntry(fileName, _altName, pwd);

			bool _isDir = s.IsDirectory;

			Stream fstream = null;
			Stream archive = null;

			try 
			{
				// Directories have no data stream.
				if (!_isDir)
					fstream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

				archive = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Write, FileShare.None));

				this.WriteEntry(ref s, fstream, archive, password);
				
				Zip zz = new Zip();
				zz.WriteDirectory(this.Files, archive, ref this.state);

				if (this.source == EntrySource.File)
					archive.Close();

				if (fstream != null)
					fstream.Close();
			}
			catch (Exception ex)
			{
				if (fstream != null)
					fstream.Close();

				if (this.source == EntrySource.File && archive != null)
					archive.Close();

				throw ex;
			}

			return s;
		}

		private ZipFile CreateEntry(String fileName, String password, Stream data, FileAttributes attributes, DateTime time)
		{	// create a zipfile
			//------------ add file ----------------
			ZipFile s3 = new ZipFile();

			// Only the bytes from the current position count: a 1000-byte stream at position 200
			// gives 800.
			s3.UncompressedLength = (data != null ? data.Length - data.Position : 0);

			s3.LastAccessStamp = time;
			s3.CreationStamp = time;
			s3.LastWriteStamp = time;

			s3.AttributeFlags = attributes;

			// Flags equals the entry count, so this is the index the entry gets when WriteEntry
			// appends it.
			s3.HeaderOffsetRaw = this.state.Flags;

			if (((int)s3.AttributeFlags & (int)FileAttributes.Directory) == (int)FileAttributes.Directory)
				s3.IsFolder = true;	// directory/folder

			if (password.Length > 0)
				s3.IsEncrypted = true;	// password protected

			String fname = fileName;
			// Only the text after the last backslash is stored, so "docs\a.txt" is stored as
			// "a.txt".
			int p = fname.LastIndexOf('\\');
			if (p != -1)
				fname = fname.Substring(p+1);
			
			s3.EntryName = fname;
			s3.FullPath = fname;

			Encoding _encoding = Encoding.GetEncoding(this.fileNameCharset);
			if (s3.IsFolder)
			{
				// Folders get a trailing backslash in the stored bytes only; EntryName and
				// FullPath stay without it.
				fname += "\\";
			}

			s3.ExtraField = _encoding.GetBytes(fname);
			// Byte length in the file-name charset, not the character count.
			s3.NameLength = (ushort)s3.ExtraField.Length;

			
			uint[] attrs2 = new uint[]
								{
									(uint)FileAttributes.ReadOnly,	// 00000 1
									(uint)FileAttributes.Hidden,	// 00000 2
									(uint)FileAttributes.System,	// 00000 4
									(uint)FileAttributes.Directory,	// 00000 10
									(uint)FileAttributes.Archive,	// 00000 20
									(uint)FileAttributes.Device,	// 00000 40
									(uint)FileAttributes.Normal,	// 00000 80
									(uint)FileAttributes.Temporary,	// 00000 100
									(uint)FileAttributes.SparseFile,	// 00000 200
									(uint)FileAttributes.ReparsePoint,	// 00000 400
									(uint)FileAttributes.Compressed,	// 00000 800
									(uint)FileAttributes.Offline,  // 00001 000
									(uint)FileAttributes.NotContentIndexed,	// 00002 000
									(uint)FileAttributes.Encrypted	// 00004 000
								};

			FileAttributes[] attrs = new FileAttributes[]
										{
											FileAttributes.ReadOnly,	// 00000 1
											FileAttributes.Hidden,	// 00000 2
											FileAttributes.System,	// 00000 4
											FileAttributes.Directory,	// 00000 10
											FileAttributes.Archive,	// 00000 20
											FileAttributes.Device,	// 00000 40
											FileAttributes.Normal,	// 00000 80
											FileAttributes.Temporary,	// 00000 100
											FileAttributes.SparseFile,	// 00000 200
											FileAttributes.ReparsePoint,	// 00000 400
											FileAttributes.Compressed,	// 00000 800
											FileAttributes.Offline,  // 00001 000
											FileAttributes.NotContentIndexed,	// 00002 000
											FileAttributes.Encrypted	// 00004 000
										};

			// Both tables list the same 14 flags, so this copies each set flag into the low bits
			// of the word.
			for (int i=0; i<14; i++)
			{
				if (((int)s3.Attributes & (int)attrs[i]) == (int)attrs[i])
					s3.UncompressedSizeRaw |= attrs2[i];	// setting file attributes
			}

 			// For directories the copied bits are replaced, not kept. Examples: Normal (0x80)
 			// gives 0x81800080; Archive|ReadOnly (0x21) gives 0x81000021, without the writable
 			// bit; Directory (0x10) gives 0x41800000.
 			if (((int)s3.Attributes & (int)FileAttributes.Directory) == (int)FileAttributes.Directory)
 				s3.UncompressedSizeRaw = IA_DIRECTORY;	// directory/folder
 			else
 				s3.UncompressedSizeRaw |= IA_ARCHIVE;	// archive file

			s3.UncompressedSizeRaw |= VERSION;	// 0x01000000;
			
			if (((int)s3.Attributes & (int)FileAttributes.ReadOnly) != (int)FileAttributes.ReadOnly)
				s3.UncompressedSizeRaw |= IA_WRITABLE;	// writable

			if (password.Length > 0)
			{
				s3.IsEncrypted = true;
			}

			return s3;
		}

		private ZipFile CreateEntry(string path, string alternativeName, string password)
		{	// zipfile object
			// file/path info
			FileInfo info = null;
			DirectoryInfo dir = null;

			// file
			bool isDir = false;

			// A path that is neither an existing directory nor an existing file throws at
			// info.Length.
			if (Directory.Exists(path))
			{
				isDir = true;
				dir = new DirectoryInfo(path);
			}
			else
			{
				info = new FileInfo(path);
			}

			ZipFile eo = new ZipFile();

			eo.UncompressedLength = (isDir ? 0 : info.Length);
			eo.LastAccessStamp = (isDir ? dir.LastAccessTime : info.LastAccessTime);
			eo.CreationStamp = (isDir ? dir.CreationTime : info.CreationTime);
			eo.LastWriteStamp = (isDir ? dir.LastWriteTime : info.LastWriteTime);
			eo.AttributeFlags = (isDir ? dir.Attributes : info.Attributes);

			eo.HeaderOffsetRaw = this.state.Flags;

			if (((int)eo.AttributeFlags & (int)FileAttributes.Directory) == (int)FileAttributes.Directory
				|| isDir) eo.IsFolder = true;	// directory/folder
			if (password.Length > 0) eo.IsEncrypted = true;	// password protected

			String seo = path;
			String se = "";
			if (alternativeName != null) se = alternativeName;
			// Example: path "C:\data\a.txt" with alternative "docs\a.txt" gives EntryName "a.txt"
			// and stored name "docs\a.txt". With no alternative, both are "a.txt".
			if (se.Length > 0) seo = se;
			int p = seo.LastIndexOf('\\');
			if (p != -1)
				seo = seo.Substring(p+1);

			Encoding _encoding = Encoding.GetEncoding(this.fileNameCharset);
			if (se.Length > 0)
			{
				eo.EntryName = seo;
				eo.FullPath = se;
				if (eo.IsFolder)
				{
					se += "\\";
				}

				eo.ExtraField = _encoding.GetBytes(se);
			}
			else
			{
				eo.EntryName = seo;
				eo.FullPath = seo;
				if (eo.IsFolder)
				{
					seo += "\\";
				}

				eo.ExtraField = _encoding.GetBytes(seo);
			}
			eo.NameLength = (ushort)eo.ExtraField.Length;
			
			uint[] attrs2 = new uint[]
								{
									(uint)FileAttributes.ReadOnly,	// 00000 1
									(uint)FileAttributes.Hidden,	// 00000 2
									(uint)FileAttributes.System,	// 00000 4
									(uint)FileAttributes.Directory,	// 00000 10
									(uint)FileAttributes.Archive,	// 00000 20
									(uint)FileAttributes.Device,	// 00000 40
									(uint)FileAttributes.Normal,	// 00000 80
									(uint)FileAttributes.Temporary,	// 00000 100
									(uint)FileAttributes.SparseFile,	// 00000 200
									(uint)FileAttributes.ReparsePoint,	// 00000 400
									(uint)FileAttributes.Compressed,	// 00000 800
									(uint)FileAttributes.Offline,  // 00001 000
									(uint)FileAttributes.NotContentIndexed,	// 00002 000
									(uint)FileAttributes.Encrypted	// 00004 000
								};

			FileAttributes[] attrs = new FileAttributes[]
										{
											FileAttributes.ReadOnly,	// 00000 1
											FileAttributes.Hidden,	// 00000 2
											FileAttributes.System,	// 00000 4
											FileAttributes.Directory,	// 00000 10
											FileAttributes.Archive,	// 00000 20
											FileAttributes.Device,	// 00000 40
											FileAttributes.Normal,	// 00000 80
											FileAttributes.Temporary, // 00000 100
											FileAttributes.SparseFile,	// 00000 200
											FileAttributes.ReparsePoint,	// 00000 400
											FileAttributes.Compressed,	// 00000 800
											FileAttributes.Offline,  // 00001 000
											FileAttributes.NotContentIndexed,	// 00002 000
											FileAttributes.Encrypted	// 00004 000
										};

			for (int i=0; i<14; i++)
			{
				if (((int)eo.Attributes & (int)attrs[i]) == (int)attrs[i])
					eo.UncompressedSizeRaw |= attrs2[i];	// setting file attributes
			}

 			// Same attribute word as in the stream overload.
 			if (((int)eo.Attributes & (int)FileAttributes.Directory) == (int)FileAttributes.Directory)
 				eo.UncompressedSizeRaw = IA_DIRECTORY;	// directory/folder
 			else
 				eo.UncompressedSizeRaw |= IA_ARCHIVE;	// archive file

			eo.UncompressedSizeRaw |= VERSION;	// 0x01000000;
			
			if (((int)eo.Attributes & (int)FileAttributes.ReadOnly) != (int)FileAttributes.ReadOnly)
				eo.UncompressedSizeRaw |= IA_WRITABLE;	// writable

			if (password.Length > 0)
			{
				eo.IsEncrypted = true;
			}
			return eo;
		}

		private void WriteEntry(ref ZipFile entry, Stream input, Stream archive, string password)
		{	// seek to end of data
			// Writes after the last entry's data, over the old directory, which the caller must
			// then rewrite.
			archive.Seek(this.state.Position + this.state.LowBound, SeekOrigin.Begin);

			// write data
			Zip s3 = new Zip();

			s3.Entry = entry;
			s3.Owner = this;

			s3.OnCompressing = this.onCompressing;

			s3.AddFile(ref entry, password, input, archive, ref this.state, this.fileNameCharset);

			// The entry is listed only after AddFile returns, so a failed write adds no entry.
			// Marking it lets ExtractTo and Remove accept it.
			this.entries.Add(entry);
			entry.UsesDataDescriptor = true;
		}

		#endregion

		#region AddDirectory

		/// <summary>
		/// Compress the specific directory and add into archive.
		/// </summary>
		/// <param name="directory">Specifies directory for adding to Zip.</param>
		/// <param name="password">Specifies password for this ZipFile.</param>
		public void AddDirectory(string directory, string password)
		{
			if (this.format == CompressionFormat.UUEncode)
				throw new NotSupportedException("Adding file to uuencode file is unsupported, please change Format to CompressionFormat.Zip.");

			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			if (password == null)
				password = "";	// no password, as AddFile takes it

			// Trailing backslashes are trimmed so the last component becomes the root folder of
			// every stored name: "C:\data\photos\" stores "photos\x.jpg".
			String path = directory.TrimEnd("\\".ToCharArray());
			String dirname = path;
			int slash = dirname.LastIndexOf('\\');
			if (slash != -1) dirname = dirname.Substring(slash+1);

			Stream fs = null;

			try 
			{
				fs = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Write, FileShare.None));
				this.AddDirectoryEntries(path, dirname, password, fs);
				
				Zip zz = new Zip();
				zz.WriteDirectory(this.Files, fs, ref this.state);
				
				fs.SetLength(fs.Position);

				if (this.source == EntrySource.File)
					fs.Close();
			}
			catch (Exception ex)
			{
				// On failure the directory is still rewritten from the entries added so far and
				// the stream is cut after it, so the archive matches entries.
				Zip zz = new Zip();

				if (fs != null)
				{
					zz.WriteDirectory(this.Files, fs, ref this.state);
					fs.SetLength(fs.Position);
					if (this.source == EntrySource.File)
						fs.Close();
				}

				throw ex;
			}
		}

		#endregion

		#region SaveAs

		/// <summary>
		/// Saves Zip contents to specific file.
		/// </summary>
		/// <param name="fileName">Specifies filename for saving.</param>
		/// <param name="overwrite">Indicate whether to overwrite if exist.</param>
		public void SaveAs(String fileName, bool overwrite)
		{
			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			FileStream fstream = null;
			Stream fs = null;
			
			try 
			{
				fstream = new FileStream(fileName, (overwrite ? FileMode.Create : FileMode.CreateNew), FileAccess.Write, FileShare.None);
				// Copies the whole archive byte for byte. The instance keeps pointing at the
				// original archive, not at the new file. For a stream source, the archive stream
				// is left at its end.
				fs = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.Read, FileShare.Read));

				fs.Seek(0, SeekOrigin.Begin);
					
				long _size = fs.Length;
				long _szBlock = 8*KBYTE;
				byte[] data = new byte[_szBlock];

				long _szWrite = 0;

				do 
				{
					if (_size <= 0)
						break;

					long _szRead = _size;
					if (_szRead > _szBlock) _szRead = _szBlock;

					int _szReadOut = fs.Read(data, 0, (int)_szRead);
					// Stops if the source ends before its reported length.
					if (_szReadOut == 0) 
						break;
					_size -= _szReadOut;
					fstream.Write(data, 0, _szReadOut);
					_szWrite += _szReadOut;

				} while (_szWrite > 0 && _size > 0);
					
				if (fstream != null) fstream.Close();
				if (this.source == EntrySource.File) fs.Close();
			}
			catch (Exception ex)
			{
				if (fstream != null) fstream.Close();
				if (this.source == EntrySource.File && fs != null) fs.Close();

				throw ex;
			}
		}
		#endregion

		#region Remove

		/// <summary>
		/// Removes file from archive.
		/// </summary>
		/// <param name="z">Specifies ZipFile file to remove</param>
		public void Remove(ZipFile z)
		{
			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			// Null and already-removed entries are ignored without error.
			if (z == null)
				return;
			if (z.UsesDataDescriptor == false)
				return;
			
			Stream fstream = null;

			try 
			{
				fstream = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read));
				this.RemoveEntry(fstream, z);

				if (this.source == EntrySource.File)
					fstream.Close();

				// Raised only after the archive file is closed.
				if (this.onRemoving != null)
					this.onRemoving(this, z);
			}
			catch (Exception ex)
			{
				if (this.source == EntrySource.File && fstream != null)
					fstream.Close();

				throw ex;
			}
			// remove file and update archive
		}

		/// <summary>
		/// Removes files from archive.
		/// </summary>
		/// <param name="zfs">Specifies ZipFile array to remove</param>
		public void Remove(ZipFile[] zfs)
		{
			if (this.source == 0)
				throw new Exception("Object does not contain a valid zip archive!");

			ZipFile[] lists = zfs;
			if (lists == null)
				return;

			// skip entries already removed or from an earlier load, as Remove(ZipFile) does, and repeats
			lists = lists.Where(f => f != null && f.UsesDataDescriptor).Distinct().ToArray();
			int num2 = lists.Length;
			if (num2 == 0) return;

			// sort order by offset
			bool exchanged = false;
			// The compaction below needs lists ascending by DataEnd, that is in archive order, so
			// that every next lies after current.
			do
			{
				exchanged = false;
				for (int i=0; i<num2-1; i++)
				{
					ZipFile _f1 = lists[i];
					ZipFile _f2 = lists[i+1];
					if (_f1.DataEnd > _f2.DataEnd)
					{
						lists[i] = _f2;
						lists[i+1] = _f1;

						exchanged = true;
					}
				}
			} while (exchanged);

			Stream fstream = null;

			try 
			{
				fstream = (this.source == EntrySource.Stream ? this.archiveStream : new FileStream(this.archivePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read));


				// A single entry needs no compaction; RemoveEntry moves the tail once.
				if (num2 == 1)
				{
					// simple way for just 1 file
					this.RemoveEntry(fstream, lists[0]);

					if (this.source == EntrySource.File)
						fstream.Close();

					if (this.onRemoving != null)
						this.onRemoving(this, lists[0]);

					return;
				}

				// Compacts in one pass from the front. Each step cuts the gap left by earlier
				// removals plus current, and slides down only the kept entries between current and
				// next. Entries after next are neither moved nor re-offset until the final
				// RemoveEntry, so their DataEnd still gives their original position. Example: A at
				// 0 (100 bytes), B at 100 (50), C at 150 (70), D at 220 (30), removing A and C. B
				// moves to 0, and C is recorded at 50 while still sitting at 150. Then
				// RemoveEntry(C) cuts 170 bytes (the 100-byte gap plus C) and moves D to 50,
				// taking state.Position as 250.
				for (int i=0; i<num2-1; i++)
				{
					ZipFile current = lists[i];
					ZipFile next = lists[i+1];

					uint headerSize = LOCAL_HEADER_SIZE;
					long pos = current.DataEnd + this.state.LowBound;
					// HeaderOffsetRaw is used as the entry's index in entries. A later next
					// exists, so current is never the last entry and this index is in range.
					ZipFile f3 = this.entries[(int)current.HeaderOffsetRaw + 1] as ZipFile;	// next file
						
					long newLoc = f3.DataEnd + this.state.LowBound;

					// start to delete
					UInt32 deleteSize = (uint)(newLoc - pos);	// deleting size
					// Bytes between the entry after current and next; next.DataEnd still holds its
					// original value here. In the example: 150 - 0 - 100 = 50.
					UInt32 moveSize = (uint)(next.DataEnd - current.DataEnd - deleteSize);	// replacing size

					this.MoveBlock(fstream, pos, newLoc, moveSize);

					// update contained files
					this.state.Flags -= 1;	// reduce contained file

					int num = this.entries.Count;
					for (int j=(int)current.HeaderOffsetRaw+1; j<num; j++)	// selected file only
					{
						ZipFile eo = this.entries[j] as ZipFile;
						UInt32 k = next.HeaderOffsetRaw;

						// Entries before next have physically moved, so their offsets shrink. Next
						// has not moved, but its recorded start drops to the end of the moved
						// block. That way the following step's deleteSize spans both the gap and
						// next. Later entries only get their index lowered.
						if (j < k)
						{
							// modify data offset as docFileSize - deletedSize - bufSize
							eo.DataEnd -= deleteSize;
							eo.CompressedSizeRaw -= deleteSize;

							if (this.format == CompressionFormat.UUEncode)
							{
								eo.ArchiveStart -= deleteSize;	// update file offset
							}
						}
						else if (j == k)
						{
							eo.DataEnd -= deleteSize;

							// modify data length
							eo.ExternalAttributes += current.ExternalAttributes;
							eo.CompressedLength += current.CompressedLength;

							if (this.format == CompressionFormat.Zip)
								eo.CompressedLength += headerSize;
						}

						eo.HeaderOffsetRaw -= 1;	// reduce according to ordinal offset
					}
					current.UsesDataDescriptor = false;

					// The index adjustment above skips current, so its own HeaderOffsetRaw still
					// names its slot here.
					this.entries.RemoveAt((int)current.HeaderOffsetRaw);

					if (this.onRemoving != null)
						this.onRemoving(this, current);

					// The last step always returns here, so the loop never runs past num2 - 2.
					if (i == num2 - 2)
					{	// last file
						// flush last file and finish
						this.RemoveEntry(fstream, next);

						if (this.onRemoving != null)
							this.onRemoving(this, next);

						if (this.source == EntrySource.File)
							fstream.Close();

						return;
					}
				}
			}
			catch (Exception ex)
			{
				if (this.source == EntrySource.File && fstream != null)
					fstream.Close();

				throw ex;
			}
		}

		#endregion

		#region utilities

		private void ClearEntries()
		{
			// Marks ZipFile objects from the previous load unusable, so ExtractTo and Remove
			// refuse them.
			for (int i=0, num=this.entries.Count; i<num; i++)
			{
				ZipFile s = this.entries[i] as ZipFile;
				s.UsesDataDescriptor = false;
			}
			this.entries.Clear();
		}

		private void ReadArchive(Stream stream)
		{
			this.ClearEntries();
			if (this.format == CompressionFormat.Zip)
			{
				// The end record is read first; it fills state, which ReadEntries then uses.
				EntryDecoder.ReadEndRecord(ref stream, ref this.state);
				this.entries = EntryDecoder.ReadEntries(ref stream, ref this.state, this.onLoading, this, ref this.fileNameCharset);
			}
			else
			{
				this.entries = UUEncode.ReadEntries(ref stream, ref this.state, this.onLoading, this);
			}
		}

		#region file utility

		/// <summary>
		/// Depth first: subdirectories, then files, then this directory's own entry last.
		/// </summary>
		private void AddDirectoryEntries(string path, string dirname, string password, Stream archive)
		{
			// sub dirs
			String[] files = Directory.GetDirectories(path);
			int num = files.Length;

			for (int i=0; i<num; i++)
			{
				String filename = files[i];
				String subname = filename;
				int subslash = subname.LastIndexOf('\\');
				if (subslash != -1)
					subname = subname.Substring(subslash+1);

				String f2 = String.Format(@"{0}\{1}", dirname, subname);
				this.AddDirectoryEntries(filename, f2, password, archive);
			}

			files = Directory.GetFiles(path);
			num = files.Length;

			for (int i=0; i<num; i++)
			{
				String pathname = files[i];
				String filename2 = pathname;
				int slash = filename2.LastIndexOf('\\');
				if (slash != -1)
					filename2 = filename2.Substring(slash+1);

				String f2 = String.Format(@"{0}\{1}", dirname, filename2);

				ZipFile eo = this.CreateEntry(pathname, f2, password);

				bool isDir = eo.IsDirectory;
				Stream fstream = null;
				try 
				{
					if (!isDir)
					{
						fstream = new FileStream(pathname, 
							FileMode.Open, 
							FileAccess.Read, FileShare.Read);
					}
					this.WriteEntry(ref eo, fstream, archive, password);

					if (fstream != null) fstream.Close();
					// Resyncs the count and the end-of-data position after each write, so the next
					// CreateEntry gets the right index and the next WriteEntry starts after this
					// data.
					this.state.Flags = (uint)this.entries.Count;
					this.state.Position = archive.Position - this.state.LowBound;
				}
				catch (Exception ex)
				{
					if (fstream != null) fstream.Close();
					throw ex;
				}
			}

			String path2 = path;

			// path2 is an existing directory, so CreateEntry marks it a folder and no stream is
			// opened.
			ZipFile dir = this.CreateEntry(path2, dirname, password);
			bool isDir2 = dir.IsDirectory;
			Stream fstream2 = null;
			try 
			{
				if (!isDir2)
				{
					fstream2 = new FileStream(path2, 
						FileMode.Open, 
						FileAccess.Read, FileShare.Read);
				}
				this.WriteEntry(ref dir, fstream2, archive, password);

				if (fstream2 != null) fstream2.Close();
				this.state.Flags = (uint)this.entries.Count;
				this.state.Position = archive.Position - this.state.LowBound;
			}
			catch (Exception ex)
			{
				if (fstream2 != null) fstream2.Close();
				throw ex;
			}
		}

		private void CheckTarget(string baseDir, string target)
		{	// target must resolve to a location below baseDir
			// Both sides end in a backslash, so "C:\out" does not accept "C:\out2\x"; the
			// comparison ignores case. Example: "C:\out\..\x.txt" resolves to "C:\x.txt\", which
			// does not start with "C:\out\", so it throws.
			string root = Path.GetFullPath(baseDir + "\\");
			if (!root.EndsWith("\\"))
				root += "\\";
			string full = Path.GetFullPath(target);
			if (!full.EndsWith("\\"))
				full += "\\";
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Entry name resolves outside the target directory.");
		}

		private void EnsureDirectory(string input)
		{
			String dir = input;
			dir = dir.TrimEnd("\\".ToCharArray());

			// "\" and "" trim to empty and throw here.
			if (dir.Length == 0)
				throw new ArgumentException("path is a zero-length string, contains only white space, or contains one or more invalid characters as defined by InvalidPathChars.");

			if (Directory.Exists(dir))
				return;
			
			int index = 0;
			// Finds the deepest existing ancestor; position 0 is never checked. Example:
			// "C:\a\b\c" with only "C:\a" existing gives index 5. The loop below then creates
			// "C:\a\b" and stops, and the last line creates the full path.
			for (int i=dir.Length-1; i>0; i--)
			{
				if (dir[i] == '\\')
				{
					String par = dir.Substring(0, i);
					if (Directory.Exists(par))
					{
						index = i + 1;
						break;
					}
				}
			}

			int off = index;
			int offnext;
			while ((offnext = dir.IndexOf('\\', off)) != -1)
			{
				String subdir = dir.Substring(0, offnext);
				if (Directory.Exists(subdir))
				{
					off = offnext + 1;
					if (off < dir.Length - 1)
						continue;
					
					break;
				}

				Directory.CreateDirectory(subdir);
				off = offnext + 1;
				if (off >= dir.Length - 1)
				{
					break;
				}
			}

			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
		}

		#endregion

		private void RemoveEntry(Stream stream, ZipFile entry)
		{
			if (entry == null)
				return;

			if (entry.UsesDataDescriptor == false)
				return;

			int num = this.entries.Count;
			Zip zz = new Zip();

			// Flags tracks the entry count, so this is the last entry. Removing it needs no data
			// move: the directory is rewritten starting where the entry began, and the stream is
			// cut after it.
			if (entry.HeaderOffsetRaw == this.state.Flags - 1)
			{	// top one?
				// simple for removing last file
				stream.Seek(entry.DataEnd + this.state.LowBound, SeekOrigin.Begin);
				this.entries.RemoveAt((int)entry.HeaderOffsetRaw);
				entry.UsesDataDescriptor = false;
				this.state.Flags -= 1;	// uuencode has no directory to recount it

				if (this.format == CompressionFormat.Zip)
					zz.WriteDirectory(this.Files, stream, ref this.state);

				stream.SetLength(stream.Position);
				return;
			}

			long pos = entry.DataEnd + this.state.LowBound;
			ZipFile f3 = this.entries[(int)entry.HeaderOffsetRaw + 1] as ZipFile;	// next file
			long newLoc = f3.DataEnd + this.state.LowBound;

			// The removed size is the distance from this entry's start to the following entry's
			// start. An entry at 100 followed by one at 150 gives 50.
			UInt32 deleteSize = (uint)(newLoc - pos);	// deleting size


			// Later entries get their offsets and indices lowered before RemoveAt, which still
			// uses the removed entry's unchanged index.
			for (int i=(int)entry.HeaderOffsetRaw+1; i<num; i++)
			{
				ZipFile eo = this.entries[i] as ZipFile;

				eo.DataEnd -= deleteSize;
				eo.CompressedSizeRaw -= deleteSize;

				if (this.format == CompressionFormat.UUEncode)
				{
					eo.ArchiveStart -= deleteSize;	// update file offset
				}

				eo.HeaderOffsetRaw --;	// reduce according to ordinal offset
			}
			entry.UsesDataDescriptor = false;
			this.state.Flags -= 1;

			// Bytes from the following entry to the end of data, state.Position. With the entry at
			// 100, 50 bytes deleted and Position 250, that is 100 bytes. UUEncode has no directory
			// after the data, so it takes the stream length instead.
			UInt32 moveSize = (uint)(this.state.Position - entry.DataEnd - deleteSize);

			if (this.format == CompressionFormat.UUEncode)
			{
				moveSize = (uint)(stream.Length - entry.DataEnd - deleteSize);
			}

			// When it copies anything, MoveBlock leaves the stream just past the moved data. That
			// is where the directory is rewritten and where SetLength cuts.
			this.MoveBlock(stream, pos, newLoc, moveSize);

			this.entries.RemoveAt((int)entry.HeaderOffsetRaw);

			if (this.format == CompressionFormat.Zip)
				zz.WriteDirectory(this.Files, stream, ref this.state);

			stream.SetLength(stream.Position);
		}

		/// <summary>
		/// Copies length bytes from "from" to "to", front to back, in 8 KiB chunks. This is correct
		/// only when "to" is not after "from", as with every caller here, which slide data toward
		/// the start. Stops early if a read returns nothing.
		/// </summary>
		private void MoveBlock(Stream stream, long to, long from, long length)
		{
 			if (length == 0)
 				return;
			
			uint chunkSize = KBYTE * 8;	// mass copy length
			byte[] buffer = new byte[chunkSize];
			UInt32 remaining = (uint)length;

			do 
			{	// continent coping memory block(s)
				uint step;	// step coping size
				if (remaining <= chunkSize)
				{
					step = remaining;
				}
				else
				{
					step = chunkSize;
				}

				// Reading and writing share one stream position, so each read and each write seeks
				// first.
				stream.Seek(from, SeekOrigin.Begin);
				// copy to dest
				int read = stream.Read(buffer, 0, (int)step);
				if (read <= 0)
					break;	// complete!

				from += read;
				remaining -= (uint)read;

				stream.Seek(to, SeekOrigin.Begin);

				stream.Write(buffer, 0, read);
				to += read;
			} while (remaining > 0);
		}

		#endregion

		#endregion
	}
}
