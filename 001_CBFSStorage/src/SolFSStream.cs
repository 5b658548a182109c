using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;


namespace CBFS_Storage
{
    /// <summary>
    /// Disk files that can be placed in a CBFS storage.
    /// SolFSStream allows accessing files that are stored on the virtual disk.<br />
    /// This class implements behavior of <i>System.IO.Stream</i> of .NET Framework. Please refer to .NET Framework
    /// documentation for that class to learn more about the behavior and details of implementation.<br />
    /// </summary>
    public class SolFSStream : Stream
    {
        /// <summary>
        /// Stream over one file inside an open storage; it keeps its own position and moves the
        /// native file pointer to match before every read or write.
        /// </summary>
        private SolFSStorage m_Storage;
        private bool m_CanRead;
        private bool m_CanWrite;
        private long m_Position;
        private int m_BufferSize;
        private Byte[] m_Buffer;

        /// <summary>
        /// Creates an SolFSStream instance. Called from the constructors.
        /// </summary>
        private void InternalCreate(SolFSStorage storage, String fileName, bool createFile, bool openExisting, bool truncateExisting,
          bool readEnabled, bool writeEnabled, bool shareDenyRead, bool shareDenyWrite, String password, SolFSEncryption encryption,
          SolFSCompression compression, int compressionLevel, int pagesPerCluster)
        {
            m_Storage = storage;
            m_CanRead = readEnabled;
            m_CanWrite = writeEnabled;
            m_Closed = false;
            m_Position = 0;
            // Each stream allocates a 64 KB buffer (0x10000 = 65536 bytes); Close drops it again.
            m_BufferSize = 0x10000;
            m_Buffer = new Byte[m_BufferSize];

            if (createFile)
            {
                // The password length is passed in bytes, two per UTF-16 character, so a
                // 5-character password gives 10. An empty password gives 0, but a null password
                // throws before the native call is made.
                SolFSStorage.CheckStorageResult(SolFSImport.Storage6CreateFile(storage.Handle, fileName,
                  readEnabled, writeEnabled, shareDenyRead, shareDenyWrite,
                  openExisting, truncateExisting, 1, 0, 0, 0,
                  (Byte)encryption, password, (uint)(password.Length * 2), (Byte)compression, (Byte)compressionLevel, (Byte)pagesPerCluster, out m_Stream));
            }
            else
            {
                // This path only opens; if the file is missing, the native result code is turned
                // into an exception by CheckStorageResult.
                SolFSStorage.CheckStorageResult(SolFSImport.Storage6OpenFile(storage.Handle, fileName,
                  readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, truncateExisting, password,
                  (uint)(password.Length * 2), out m_Stream));
            }
        }

        /// <summary>
        /// Raises an exception if the storage is closed
        /// </summary>
        private void CheckClosed()
        {
            // Every public member except Close calls this first, so any use after Close throws
            // ObjectDisposedException.
            if (m_Closed)
            {
                throw new ObjectDisposedException("The stream has been already closed.");
            }
        }

        /// <summary>
        /// Parses and validates file mode for the respective constructor
        /// </summary>
        private void ParseFileMode(SolFSStorage storage, String fileName, FileMode mode,
          out bool createFile, out bool openExisting, out bool truncateExisting)
        {
            // Append is counted as create-or-open here; the constructors then move the position to
            // the end afterwards.
            createFile = (mode == FileMode.CreateNew) || (mode == FileMode.Create) ||
              (mode == FileMode.OpenOrCreate) || (mode == FileMode.Append);
            // Only CreateNew refuses an existing file; every other mode may open one that is
            // already there.
            openExisting = mode != FileMode.CreateNew;
            // Both Create and Truncate cut an existing file to zero length.
            truncateExisting = (mode == FileMode.Truncate) || (mode == FileMode.Create);
            // some checks
            if (mode == FileMode.CreateNew)
            {
                // The existence check is done in managed code before the native call, so CreateNew
                // on an existing name throws IOException rather than a storage error.
                if (storage.FileExists(fileName))
                {
                    throw new System.IO.IOException(String.Format("{0} already exists", fileName));
                }
            }
            if ((mode == FileMode.Truncate) || (mode == FileMode.Open))
            {
                // Open and Truncate need the file to exist already; for Truncate this check
                // matters because createFile is false for it.
                if (!storage.FileExists(fileName))
                {
                    throw new System.IO.FileNotFoundException(String.Format("{0} does not exist", fileName));
                }
            }
        }

        /// <summary>
        /// This mutex is created with every instance, but none of the members here take it.
        /// </summary>
        private System.Threading.Mutex m_Lock = new System.Threading.Mutex();

        /// <summary>
        /// A handle to the corresponding file (filled in by the constructor)
        /// </summary>
        private IntPtr m_Stream = IntPtr.Zero;

        /// <summary>
        /// <b>False</b> if the storage is open and ready for operations
        /// </summary>
        private bool m_Closed = true;

        /// <summary>
        /// Creates a wrapper around the provided TCBFSStoragePartialStream pointer.
        /// Note that the stream object will take ownership over the stream handle, so it will be closed
        /// when the wrapping SolFSStream object is closed.
        /// </summary>
        internal SolFSStream(SolFSStorage storage, IntPtr stream)
        {
            // The stream takes over this handle, so Close or the finalizer closes it.
            m_Storage = storage;
            m_Stream = stream;

            // A stream wrapped around a handle is always reported as readable and writable,
            // whatever access the handle was opened with.
            m_CanRead = true;
            m_CanWrite = true;
            m_Closed = false;
            m_Position = 0;
            m_BufferSize = 0x10000;
            m_Buffer = new Byte[m_BufferSize];
        }

        /// <summary>
        /// Opens specified file using the common settings to create the respective disk stream.
        /// This object is never created explicitly; it is returned by the respective methods of SolFSStorage ancestor class.
        /// </summary>
        /// <param name="storage">The virtual drive where the file should be created</param>
        /// <param name="fileName">File name (not including path)</param>
        /// <param name="mode">File opening mode</param>
        /// <param name="access">Read/write access to the file</param>
        /// <param name="share">How the file can be shared with other streams</param>
        public SolFSStream(SolFSStorage storage, String fileName, FileMode mode, FileAccess access = FileAccess.ReadWrite, FileShare share = FileShare.Read)
        {
            bool createFile, openExisting, truncateExisting;
            ParseFileMode(storage, fileName, mode, out createFile, out openExisting, out truncateExisting);
            bool readEnabled = ((access == FileAccess.Read) || (access == FileAccess.ReadWrite));
            bool writeEnabled = ((access == FileAccess.Write) || (access == FileAccess.ReadWrite));
            // Only None and Write deny reading to others. Flag combinations such as
            // ReadWrite|Delete match neither test, so they deny nothing.
            bool shareDenyRead = ((share == FileShare.None) || (share == FileShare.Write));
            bool shareDenyWrite = ((share == FileShare.None) || (share == FileShare.Read));

            // This constructor uses the storage-wide password, encryption and compression
            // settings, with a fixed value of 16 for pagesPerCluster.
            InternalCreate(storage, fileName, createFile, openExisting, truncateExisting, readEnabled, writeEnabled,
              shareDenyRead, shareDenyWrite, storage.FilesPassword, storage.FilesEncryption, storage.Compression, storage.CompressionLevel, 16);
            // Setting Position to Length moves the write point to the end of the file without
            // changing the file.
            if (mode == FileMode.Append)
            {
                Position = Length;
            }
        }

        /// <summary>
        /// Opens specified file using common settings to create the respective disk stream.
        /// This object is never created explicitly; it is returned by the respective methods of SolFSStorage ancestor class.<br />
        /// </summary>
        /// <param name="storage">The virtual drive where the file should be created</param>
        /// <param name="fileName">File name (not including path)</param>
        /// <param name="mode">File opening mode; some constants from the FileMode enum are not allowed</param>
        /// <param name="access">Read/write access to the file</param>
        /// <param name="share">How the file can be shared with other streams</param>
        /// <param name="password">A text password, used for encryption; the file can only be opened with the matching password</param>
        /// <param name="encryption">The encryption method used to encrypt the file inside the virtual drive</param>
        /// <param name="compression">The compression method used to save disk space for the file</param>
        /// <param name="compressionLevel">An additional compression parameter, whose meaning depends on the actual compression method used</param>
        /// <param name="pagesPerCluster">An additional compression parameter, whose meaning depends on the actual compression method used</param>
        public SolFSStream(SolFSStorage storage, String fileName, FileMode mode,
          FileAccess access, FileShare share, String password,
          SolFSEncryption encryption = SolFSEncryption.ecDefault,
          SolFSCompression compression = SolFSCompression.crNoCompression, int compressionLevel = 0, 
          int pagesPerCluster = 0)
        {
            bool createFile, openExisting, truncateExisting;
            ParseFileMode(storage, fileName, mode, out createFile, out openExisting, out truncateExisting);
            bool readEnabled = ((access == FileAccess.Read) || (access == FileAccess.ReadWrite));
            bool writeEnabled = ((access == FileAccess.Write) || (access == FileAccess.ReadWrite));
            bool shareDenyRead = ((share == FileShare.None) || (share == FileShare.Write));
            bool shareDenyWrite = ((share == FileShare.None) || (share == FileShare.Read));

            InternalCreate(storage, fileName, createFile, openExisting, truncateExisting, readEnabled, writeEnabled, 
              shareDenyRead, shareDenyWrite, password, encryption, compression, compressionLevel, pagesPerCluster);
            if (mode == FileMode.Append)
            {
                Position = Length;
            }
        }

        /// <summary>
        /// Opens specified file using given settings to create the respective disk stream.
        /// This constructor is designed for small data files, which could be located on encrypted virtual drives.<br />
        /// This object is never created explicitly; it is returned by the respective methods of SolFSStorage ancestor class.
        /// </summary>
        /// <param name="storage">The virtual drive where the file should be created</param>
        /// <param name="fileName">File name (not including path)</param>
        /// <param name="createNew">Allow creation of a new file in this stream</param>
        /// <param name="readEnabled">Allow read access via the created stream</param>
        /// <param name="writeEnabled">Allow write access via the created stream</param>
        /// <param name="shareDenyRead">Deny other streams to read this file for the duration of using this stream</param>
        /// <param name="shareDenyWrite">Deny other streams to write to this file for the duration of using this stream</param>
        /// <param name="password">A text password, used for encryption; the file can only be opened with the matching password</param>
        /// <param name="encryption">The encryption method used to encrypt the file inside the virtual drive</param>
        /// <param name="compression">The compression method used to save disk space for the file</param>
        /// <param name="compressionLevel">An additional compression parameter, whose meaning depends on the actual compression method used</param>
        /// <param name="pagesPerCluster">An additional compression parameter, whose meaning depends on the actual compression method used</param>
        public SolFSStream(SolFSStorage storage,
          String fileName,
          bool createNew,
          bool readEnabled,
          bool writeEnabled,
          bool shareDenyRead,
          bool shareDenyWrite,
          String password = "",
          SolFSEncryption encryption = SolFSEncryption.ecNoEncryption,
          SolFSCompression compression = SolFSCompression.crNoCompression,
          int compressionLevel = 0,
          int pagesPerCluster = 0)
        {
            // createNew also switches on truncation, so an existing file is emptied. When
            // createNew is false, the file is only opened, and opening fails if it is missing.
            InternalCreate(storage, fileName, createNew, !createNew, createNew, readEnabled, writeEnabled, 
              shareDenyRead, shareDenyWrite, password, encryption, compression, compressionLevel, pagesPerCluster);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SolFSStream()
        {
            // The finalizer closes only when the handle is still set. Close can throw here if the
            // native close reports an error.
            if (m_Stream != IntPtr.Zero)
            {
                Close();
            }
        }

        /// <summary>
        /// Seek only changes the managed position; the native pointer is moved on the next Read or
        /// Write. Negative results are not rejected.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            ulong size;

            CheckClosed();
            switch (origin)
            {
                case SeekOrigin.Begin:
                    {
                        m_Position = offset;
                        break;
                    }
                case SeekOrigin.Current:
                    {
                        m_Position += offset;
                        break;
                    }
                case SeekOrigin.End:
                    {
                        size = 0;
                        SolFSStorage.CheckStorageResult(SolFSImport.Storage6GetFileSize(m_Stream, out size));
                        // For End, the offset is relative to the current file size; for example, a
                        // size of 100 and an offset of -10 gives position 90.
                        m_Position = (long)size + offset;
                        break;
                    }
            }
            return m_Position;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int result;
            uint bytesRead;
            ulong position;
            GCHandle mmBuffer;

            CheckClosed();
            position = 0;
            SolFSStorage.CheckStorageResult(SolFSImport.Storage6TellFile(m_Stream, out position));
            // The native pointer can be moved by other code, so it is compared and resynced before
            // each access. m_Position then takes the value the seek actually reached.
            if (m_Position != (long)position)
            {
                position = 0;
                SolFSStorage.CheckStorageResult(SolFSImport.Storage6SeekFile(m_Stream, m_Position, 0, out position));
                m_Position = (long)position;
            }
            // The array is pinned so that the native code can write into it directly at the given
            // offset. The pin is always released in the finally block.
            mmBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                result = SolFSImport.Storage6ReadFile(m_Stream, Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset), count, out bytesRead);
            }
            finally
            {
                mmBuffer.Free();
            }
            // A short read at end of file is not an error; reaching EOF and code 38 just return
            // the byte count, which can be 0.
            if ((result != 0) && (result != SolFSErrorCode.errSeekBeyondEOF) && (result != 38))
            {
                SolFSStorage.CheckStorageResult(result);
            }
            // The position advances by the bytes actually transferred, not by the requested count.
            m_Position += (long)bytesRead;
            return (int)bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            uint bytesWritten;
            ulong position;
            GCHandle mmBuffer;

            CheckClosed();
            position = 0;
            SolFSStorage.CheckStorageResult(SolFSImport.Storage6TellFile(m_Stream, out position));
            if (m_Position != (long)position)
            {
                position = 0;
                SolFSStorage.CheckStorageResult(SolFSImport.Storage6SeekFile(m_Stream, m_Position, 0, out position));
                m_Position = (long)position;
            }
            mmBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // Any write error throws before the position is advanced.
                SolFSStorage.CheckStorageResult(SolFSImport.Storage6WriteFile(m_Stream, Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset), count, out bytesWritten));
            }
            finally
            {
                mmBuffer.Free();
            }
            m_Position += (long)bytesWritten;
        }

        public override void SetLength(long value)
        {
            CheckClosed();
            SolFSStorage.CheckStorageResult(SolFSImport.Storage6SetFileSize(m_Stream, (ulong)value));
        }

        public override void Flush()
        {
            CheckClosed();
            SolFSStorage.CheckStorageResult(SolFSImport.Storage6FlushFile(m_Stream));
        }

        /// <summary>
        /// Closes the stream object.
        /// </summary>
        public override void Close()
        {
            if (!m_Closed)
            {
                // The native close is skipped once the storage has closed or become inactive. In
                // that case the handle is just dropped here.
                if ((m_Storage != null) && !m_Storage.Closed && m_Storage.Active)
                {
                    SolFSStorage.CheckStorageResult(SolFSImport.Storage6CloseFile(m_Stream));
                }
                // The fields are cleared only after a native close succeeds. If that close throws,
                // the stream stays open, and Close can be called again.
                m_Storage = null;
                m_Stream = IntPtr.Zero;
                m_BufferSize = 0;
                m_Buffer = null;
                m_Closed = true;
            }
        }

        public override bool CanRead
        {
            get
            {
                CheckClosed();
                return m_CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                CheckClosed();
                // The stream is always seekable while it is open.
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                CheckClosed();
                return m_CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                ulong result;

                CheckClosed();
                result = 0;
                SolFSStorage.CheckStorageResult(SolFSImport.Storage6GetFileSize(m_Stream, out result));
                return (long)result;
            }
        }

        public override long Position
        {

            get
            {
                CheckClosed();
                return m_Position;
            }
            // Setting a position past the end grows the file to that size immediately, unlike
            // Seek, which never changes the size.
            set
            {
                ulong fileSize;

                CheckClosed();
                fileSize = 0;
                SolFSStorage.CheckStorageResult(SolFSImport.Storage6GetFileSize(m_Stream, out fileSize));
                if (value > (long)fileSize)
                {
                    SolFSStorage.CheckStorageResult(SolFSImport.Storage6SetFileSize(m_Stream, (ulong)value));
                }
                m_Position = value;
            }
        }
    }
}
